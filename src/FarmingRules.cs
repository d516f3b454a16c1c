/*
 * Raises the vegetation mask on Mistlands ground while the local player's placement ghost is a
 * cultivate-paint terrain tool. A thread-static flag is set by Begin in the UpdatePlacementGhost
 * prefix and restored by End afterward. The GetVegetationMask postfix reads that flag through
 * PlacementMask.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MistlandsControl
{
    internal static class FarmingRules
    {
        [ThreadStatic]
        private static bool cultivating;

        internal static bool Begin(Player player, GameObject ghost)
        {
            // The previous value is returned on every path so End can restore it, and the flag is
            // cleared first so a rejected call leaves it false.
            bool previous = cultivating;
            LiveConfig runtime = LiveConfig.Instance;
            cultivating = false;
            if (runtime == null || !runtime.Ready ||
                !runtime.Current.Enabled || !runtime.Current.FarmingSection ||
                !runtime.Current.Farming || !player || player != Player.m_localPlayer ||
                !ghost)
                return previous;

            TerrainOp op = ghost.GetComponent<TerrainOp>();
            if (op)
            {
                cultivating = op.m_settings != null && op.m_settings.m_paintCleared &&
                              op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate;
            }
            else
            {
                // Ghosts without a TerrainOp are checked through a TerrainModifier instead; a
                // ghost with neither leaves the flag false.
                TerrainModifier modifier = ghost.GetComponent<TerrainModifier>();
                cultivating = modifier && modifier.m_paintCleared &&
                              modifier.m_paintType == TerrainModifier.PaintType.Cultivate;
            }
            return previous;
        }

        internal static void End(bool previous)
        {
            cultivating = previous;
        }

        internal static void Clear()
        {
            cultivating = false;
        }

        internal static float PlacementMask(
            Heightmap heightmap, Vector3 position, float nativeMask)
        {
            // With a native mask of 0.1 the result is 0.25; values of 0.25 or more pass through.
            if (cultivating && nativeMask < 0.25f && heightmap &&
                heightmap.GetBiome(position, 0.02f, false) == Heightmap.Biome.Mistlands)
                return 0.25f;
            return nativeMask;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost", new Type[] { typeof(bool) })]
    internal static class CultivatePlacement
    {
        private static void Prefix(
            Player __instance, GameObject ___m_placementGhost, out bool __state)
        {
            __state = FarmingRules.Begin(__instance, ___m_placementGhost);
        }
        private static void Postfix(bool __state)
        {
            FarmingRules.End(__state);
        }
        // Restores the flag even when the update throws; on a normal return, Postfix and Finalizer
        // both restore the same value.
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            FarmingRules.End(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Heightmap), "GetVegetationMask", new Type[] { typeof(Vector3) })]
    internal static class CultivableMistlandsGround
    {
        private static void Postfix(Heightmap __instance, Vector3 __0, ref float __result)
        {
            __result = FarmingRules.PlacementMask(__instance, __0, __result);
        }
    }
}
