/*
 * Drives the example game through console commands and direct calls to check cultivation in the
 * Mistlands. Cultivating there is allowed, and cultivated paint there shows at alpha 1 where other
 * ground keeps the colour's stored 0.5. Toggling the section or the whole mod repaints terrain
 * that is already loaded. The placement-mask override is queried only between FarmingRules.Begin
 * and End. FarmingPaint.Rewrite is checked to throw unless it finds exactly one colour store.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MistlandsControl;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FarmingTests
    {
        /// <summary>
        /// The stored cultivated colour with alpha 0.5; a value equal to it means the paint came
        /// back exactly as stored, with no alpha change.
        /// </summary>
        private static readonly Color Cultivated = new(0f, 0.8f, 0f, 0.5f);

        [Fact]
        public void TheCultivatorWorksMistlandsGroundAndItsPaintShows()
        {
            using var game = new Game();
            Assert.Equal("cultivate in Mistlands: allowed\npaint: 0 0.8 0 1", game.Run("cultivate").Trim());
            Assert.Equal("cultivate in Meadows: allowed\npaint: 0 0.8 0 0.5", game.Run("cultivate Meadows").Trim());
            // Index 1 skips the line the set command writes before the cultivate output.
            Assert.Equal("cultivate in Mistlands: refused", game.Run("set 3 - Cultivate | Allow cultivation everywhere | false", "cultivate").Trim().Split('\n')[1]);
            Assert.Contains("allowed", game.Run("set 3 - Cultivate | Allow cultivation everywhere | true", "cultivate"));
        }

        [Fact]
        public void LoadedTerrainIsRepaintedOnEachToggle()
        {
            using var game = new Game();
            // The terrain operation runs with the section off, so its paint is stored and shown at
            // 0.5.
            game.Run("set 3 - Cultivate | Enable Section | false");
            Heightmap map = World.LoadTerrain(Heightmap.Biome.Mistlands);
            Vector3 point = map.transform.position + new Vector3(-9f, 0f, 9f);
            TerrainComp.FindTerrainCompiler(point).DoOperation(point, new TerrainOp.Settings());
            Assert.Equal(0.5f, map.GetPaint(point).a);
            // Re-enabling the section must repaint the already-loaded map to alpha 1 without any
            // new terrain operation.
            game.Run("set 3 - Cultivate | Enable Section | true");
            Assert.Equal(1f, map.GetPaint(point).a);
            // With the whole mod off, the full stored colour must come back, not just its alpha.
            game.Run("set 1 - Settings | Enable Mod | false");
            Assert.Equal(Cultivated, map.GetPaint(point));
        }

        [Fact]
        public void TheOlderTerrainModifierPaintShowsToo()
        {
            using var game = new Game();
            Heightmap map = World.LoadTerrain(Heightmap.Biome.Mistlands);
            Vector3 point = map.transform.position + new Vector3(9f, 0f, -9f);
            // A standalone TerrainModifier covers the other paint source; Poke(false) refreshes
            // the map so the modifier's paint is read.
            var modifier = new GameObject("modifier");
            modifier.transform.position = point;
            TerrainModifier paint = modifier.AddComponent<TerrainModifier>();
            paint.m_paintType = TerrainModifier.PaintType.Cultivate;
            map.Poke(false);
            Assert.Equal(1f, map.GetPaint(point).a);
            UnityEngine.Object.Destroy(modifier);
        }

        [Fact]
        public void OnlyTheLocalPlayersCultivateGhostLiftsTheMistlandsMask()
        {
            using var game = new Game();
            Heightmap map = World.LoadTerrain(Heightmap.Biome.Mistlands);
            GameObject ghost = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces[0];
            Player other = new GameObject("other").AddComponent<Player>();
            // Runs one mask query between Begin and End and hands End the value Begin returned; a
            // result of 0.25 means the override applied for that player and held piece.
            bool Lifted(Player player, GameObject held)
            {
                bool previous = FarmingRules.Begin(player, held);
                float mask = FarmingRules.PlacementMask(map, map.transform.position, 0.1f);
                FarmingRules.End(previous);
                return mask == 0.25f;
            }
            Assert.True(Lifted(Player.m_localPlayer, ghost));
            // Outside a Begin/End pair the query returns the passed-in value unchanged, here 0.3.
            Assert.Equal(0.3f, FarmingRules.PlacementMask(map, map.transform.position, 0.3f));
            Assert.False(Lifted(other, ghost));
            // The ghost is the shared Cultivator prefab, so its paint type is set back to
            // Cultivate on the next step to keep later assertions and tests valid.
            ghost.GetComponent<TerrainOp>().m_settings.m_paintType = TerrainModifier.PaintType.Dirt;
            Assert.False(Lifted(Player.m_localPlayer, ghost));
            ghost.GetComponent<TerrainOp>().m_settings.m_paintType = TerrainModifier.PaintType.Cultivate;
            // In client mode the override is expected not to apply.
            LiveConfig.Instance.SetClient(true);
            Assert.False(Lifted(Player.m_localPlayer, ghost));
            LiveConfig.Instance.SetClient(false);
            // Meadows ground at its biome centre must not get the override value.
            Assert.NotEqual(0.25f, FarmingRules.PlacementMask(World.LoadTerrain(Heightmap.Biome.Meadows), WorldGenerator.BiomeCenter(Heightmap.Biome.Meadows), 0.1f));
            // Clears the rules' shared state before the next test.
            FarmingRules.Clear();
            UnityEngine.Object.Destroy(other.gameObject);
        }

        [Fact]
        public void PaintMapsPixelsToTheWorldAroundTheMapCentre()
        {
            using var game = new Game();
            // A map on the Mistlands/Ashlands border at x = 600: its low pixels lie in the Mistlands.
            var border = new GameObject("border");
            border.transform.position = new Vector3(600f, 0f, 0f);
            Heightmap map = border.AddComponent<Heightmap>();
            // Pixel 16 still reads as Mistlands and gets alpha 1, pixel 17 keeps 0.5, and Paved
            // paint is left at 0.5 even on a Mistlands pixel.
            Assert.Equal(1f, FarmingPaint.VisibleCultivation(map, 16, 0, Cultivated, TerrainModifier.PaintType.Cultivate).a);
            Assert.Equal(0.5f, FarmingPaint.VisibleCultivation(map, 17, 0, Cultivated, TerrainModifier.PaintType.Cultivate).a);
            Assert.Equal(0.5f, FarmingPaint.VisibleCultivation(map, 3, 0, Cultivated, TerrainModifier.PaintType.Paved).a);
            // Two rows of 33 entries; the flat index 33 + 16 is row 1, column 16, the same column
            // that showed alpha 1 above.
            var mask = new Color[33 * 2];
            FarmingPaint.Store(mask, 33 + 16, Cultivated, map, 32, TerrainModifier.PaintType.Cultivate);
            Assert.Equal(1f, mask[33 + 16].a);
            UnityEngine.Object.Destroy(border);
        }

        [Fact]
        public void APaintPathWithoutExactlyOneWriteIsRefused()
        {
            // A list holding only Ret has no colour store, so Rewrite throws
            // InvalidOperationException.
            MethodBase method = AccessTools.Method(typeof(TerrainComp), "ApplyToHeightmap");
            var noWrite = new List<CodeInstruction> { new(OpCodes.Ret) };
            Assert.Throws<InvalidOperationException>(() => FarmingPaint.Rewrite(noWrite, method, false, true));
            var store = new CodeInstruction(OpCodes.Stelem, typeof(Color));
            MethodBase compiled = AccessTools.Method(typeof(TerrainComp), "PaintCleared");
            // Two stores are refused the same way.
            Assert.Throws<InvalidOperationException>(() => FarmingPaint.Rewrite(new[] { store, store }, compiled, true, false));
            // A single store with these flags on ApplyToHeightmap throws MissingMemberException
            // instead.
            Assert.Throws<MissingMemberException>(() => FarmingPaint.Rewrite(new[] { store }, method, true, false));
        }
    }
}
