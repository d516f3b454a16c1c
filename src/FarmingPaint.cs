/*
 * Forces full alpha on cultivate paint in the Mistlands by rewriting native terrain paint code
 * through three Harmony transpilers. Rewrite finds the one instruction that writes a paint color:
 * either a Color array store in TerrainComp.PaintCleared, or a Texture2D.SetPixel call in the
 * other two methods. It replaces that instruction with a call to Store, Pixel or RenderPixel,
 * which pass the color through VisibleCultivation before writing it. ValidateApi checks the
 * reflected members, and RefreshLoadedTerrain repaints loaded heightmaps when Enabled flips.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MistlandsControl
{
    internal static class FarmingPaint
    {
        private static readonly FieldInfo CompilerMap =
            AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo CompilerWidth =
            AccessTools.Field(typeof(TerrainComp), "m_width");
        /// <summary>
        /// Prefers the Poke(int, bool) overload and falls back to Poke(bool); RefreshLoadedTerrain
        /// picks its arguments by whichever was found.
        /// </summary>
        private static readonly MethodInfo Poke = AccessTools.Method(
            typeof(Heightmap), "Poke", new Type[] { typeof(int), typeof(bool) }) ??
            AccessTools.Method(typeof(Heightmap), "Poke", new Type[] { typeof(bool) });
        private static readonly MethodInfo StoreMethod =
            typeof(FarmingPaint).GetMethod("Store", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo PixelMethod =
            typeof(FarmingPaint).GetMethod("Pixel", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo RenderMethod =
            typeof(FarmingPaint).GetMethod(
                "RenderPixel", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Last Enabled value seen by RefreshLoadedTerrain; it starts false, so a first call while
        /// disabled does nothing.
        /// </summary>
        private static bool wasEnabled;

        internal static bool Enabled
        {
            get
            {
                return LiveConfig.Instance != null && LiveConfig.Instance.Ready &&
                       LiveConfig.Instance.Current.Enabled &&
                       LiveConfig.Instance.Current.FarmingSection &&
                       LiveConfig.Instance.Current.Farming;
            }
        }

        internal static Color VisibleCultivation(
            Heightmap map, int x, int y, Color color, TerrainModifier.PaintType type)
        {
            // Only cultivate paint with green above 0.5 and alpha below 1 is considered; anything
            // else passes through unchanged.
            if (!Enabled || !map || type != TerrainModifier.PaintType.Cultivate ||
                color.g <= 0.5f || color.a >= 1f)
                return color;

            // Converts the pixel to a world point offset from the heightmap centre; with m_width
            // 64 and x 32, integer division gives (32 - 32 - 0.5) * m_scale, half a cell toward
            // negative x.
            Vector3 point = map.transform.position;
            point.x += (x - map.m_width / 2 - 0.5f) * map.m_scale;
            point.z += (y - map.m_width / 2 - 0.5f) * map.m_scale;
            if (map.GetBiome(point, 0.02f, false) == Heightmap.Biome.Mistlands)
                color.a = 1f;
            return color;
        }

        internal static void Store(
            Color[] mask, int index, Color color, Heightmap map, int width,
            TerrainModifier.PaintType type)
        {
            // The mask has width + 1 columns, so with width 64, index 130 maps to x 0, y 2.
            mask[index] = VisibleCultivation(
                map, index % (width + 1), index / (width + 1), color, type);
        }

        internal static void Pixel(
            Texture2D texture, int x, int y, Color color, Heightmap map,
            TerrainModifier.PaintType type)
        {
            texture.SetPixel(x, y, VisibleCultivation(map, x, y, color, type));
        }

        internal static void RenderPixel(
            Texture2D texture, int x, int y, Color color, Heightmap map)
        {
            // The render path has no paint type to pass, so Cultivate is assumed and
            // VisibleCultivation's other checks decide.
            Pixel(texture, x, y, color, map, TerrainModifier.PaintType.Cultivate);
        }

        /// <summary>
        /// Pushes the patched method's paint type from the first parameter that is either a
        /// PaintType or a TerrainOp.Settings, reading the latter's m_paintType field. Argument 0 is
        /// the instance, so parameter i loads as argument i + 1.
        /// </summary>
        private static void AddType(
            List<CodeInstruction> output, MethodBase method)
        {
            ParameterInfo[] parameters = method.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType == typeof(TerrainModifier.PaintType))
                {
                    output.Add(new CodeInstruction(OpCodes.Ldarg, (short)(i + 1)));
                    return;
                }
                if (parameters[i].ParameterType == typeof(TerrainOp.Settings))
                {
                    output.Add(new CodeInstruction(OpCodes.Ldarg, (short)(i + 1)));
                    output.Add(new CodeInstruction(
                        OpCodes.Ldfld,
                        AccessTools.Field(typeof(TerrainOp.Settings), "m_paintType")));
                    return;
                }
            }
            throw new MissingMemberException("Native terrain paint type was not found.");
        }

        internal static void RefreshLoadedTerrain()
        {
            bool enabled = Enabled;
            // Repaints only when Enabled has changed since the last call.
            if (enabled == wasEnabled)
                return;
            wasEnabled = enabled;

            object[] arguments = Poke.GetParameters().Length == 2 ?
                new object[] { 2, false } : new object[] { false };
            foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
            {
                if (heightmap)
                    Poke.Invoke(heightmap, arguments);
            }
        }

        internal static void ValidateApi()
        {
            // Both fields must exist with these types, because the compiled rewrite loads them
            // directly as Store's arguments.
            if (CompilerMap == null || CompilerMap.FieldType != typeof(Heightmap) ||
                CompilerWidth == null || CompilerWidth.FieldType != typeof(int) ||
                Poke == null)
                throw new MissingMemberException(
                    "Mistlands cultivation painting is incompatible with this Valheim build.");
        }

        /// <summary>
        /// The matched write leaves its operands on the stack (array, index and color for the
        /// store; texture, x, y and color for SetPixel). The added loads push the helper's
        /// remaining arguments in parameter order, so the call consumes exactly what the original
        /// instruction would have.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions, MethodBase method,
            bool compiled, bool rendering)
        {
            List<CodeInstruction> input = new List<CodeInstruction>(instructions);
            List<CodeInstruction> output = new List<CodeInstruction>();
            int matches = 0;
            foreach (CodeInstruction instruction in input)
            {
                bool storage = compiled &&
                    instruction.opcode == OpCodes.Stelem &&
                    Equals(instruction.operand, typeof(Color));
                MethodInfo direct = instruction.operand as MethodInfo;
                bool pixel = !compiled && direct != null &&
                    direct.DeclaringType == typeof(Texture2D) &&
                    direct.Name == "SetPixel" && direct.GetParameters().Length == 3;
                if (!storage && !pixel)
                {
                    output.Add(instruction);
                    continue;
                }

                // Copying the matched instruction keeps its labels and exception blocks on the
                // first added load, so branches into the original write still land here.
                CodeInstruction owner = new CodeInstruction(instruction);
                owner.opcode = OpCodes.Ldarg_0;
                owner.operand = null;
                if (rendering)
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    int heightmap = -1;
                    // If several parameters are Heightmaps, the last one is used.
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (parameters[i].ParameterType == typeof(Heightmap))
                            heightmap = i + 1;
                    }
                    if (heightmap < 0)
                        throw new MissingMemberException(
                            "Native terrain render heightmap argument was not found.");
                    owner.opcode = OpCodes.Ldarg;
                    owner.operand = (short)heightmap;
                }
                output.Add(owner);
                if (compiled)
                {
                    // Store receives this TerrainComp's m_hmap and m_width fields.
                    output.Add(new CodeInstruction(OpCodes.Ldfld, CompilerMap));
                    output.Add(new CodeInstruction(OpCodes.Ldarg_0, null));
                    output.Add(new CodeInstruction(OpCodes.Ldfld, CompilerWidth));
                }
                if (!rendering)
                    AddType(output, method);
                output.Add(new CodeInstruction(OpCodes.Call,
                    compiled ? StoreMethod : (rendering ? RenderMethod : PixelMethod)));
                matches++;
            }

            // Zero or several matching writes mean the native code no longer has the expected
            // shape, so patching fails rather than guessing.
            if (matches != 1)
                throw new InvalidOperationException(
                    "Native " + method.DeclaringType.Name + "." + method.Name +
                    " paint write changed; expected one, found " + matches + ".");
            return output;
        }
    }

    /// <summary>
    /// Compiled path: the Color array store in TerrainComp.PaintCleared becomes a call to Store.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
    internal static class CompiledCultivationPaint
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return FarmingPaint.Rewrite(instructions, __originalMethod, true, false);
        }
    }

    /// <summary>
    /// Legacy path: SetPixel inside Heightmap.PaintCleared, where argument 0 is the Heightmap
    /// itself.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), "PaintCleared")]
    internal static class LegacyCultivationPaint
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return FarmingPaint.Rewrite(instructions, __originalMethod, false, false);
        }
    }

    /// <summary>
    /// Render path: SetPixel inside ApplyToHeightmap, where the Heightmap comes from a parameter
    /// and no paint type is read.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
    internal static class SavedCultivationPaint
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            return FarmingPaint.Rewrite(instructions, __originalMethod, false, true);
        }
    }
}
