/*
 * Checks that section and mod switches add and remove Harmony patches while the game runs, each
 * section under its own Harmony id. Host.Unload is checked to leave no patch owned by an id
 * starting with lanvara., to set the tower field and wisplight radius back to 30 and 6, and to
 * keep the user's saved value.
 */
using System.IO;
using System.Linq;
using Example;
using MistlandsControl;
using Xunit;

namespace Tests
{
    public class SectionTests
    {
        [Fact]
        public void TurningTheModOffRemovesEverySectionsPatchesLive()
        {
            using var game = new Game();
            Assert.Contains("lanvara.mistlandscontrol.Mining", Game.Owners(typeof(MineRock5), "DamageArea"));
            Assert.Contains("lanvara.mistlandscontrol.Farming", Game.Owners(typeof(TerrainComp), "PaintCleared"));
            Assert.Contains("lanvara.mistlandscontrol.Wisplight", Game.Owners(typeof(SE_Demister), "UpdateStatusEffect"));
            game.Run("set 1 - Settings | Enable Mod | false");
            Assert.Empty(Game.Owners(typeof(MineRock5), "DamageArea"));
            Assert.Empty(Game.Owners(typeof(Heightmap), "GetVegetationMask"));
            Assert.Empty(Game.Owners(typeof(SE_Demister), "UpdateStatusEffect"));
            // The base id's patch on ObjectDB.Awake stays even with the mod off.
            Assert.Contains("lanvara.mistlandscontrol", Game.Owners(typeof(ObjectDB), "Awake"));
            game.Run("set 1 - Settings | Enable Mod | true", "set 2 - Black Marble | Black Marble Yield | 2");
            // Re-enabling with yield 2 adds the Yield patch beside Mining on the same method.
            Assert.Equal(new[] { "lanvara.mistlandscontrol.Mining", "lanvara.mistlandscontrol.Yield" }, Game.Owners(typeof(MineRock5), "DamageArea").OrderBy(o => o));
            game.Run("set 3 - Cultivate | Enable Section | false");
            // Turning Cultivate off removes its ApplyToHeightmap patch.
            Assert.Empty(Game.Owners(typeof(TerrainComp), "ApplyToHeightmap"));
        }

        [Fact]
        public void UnloadRemovesEveryPatchRestoresRadiiAndKeepsTheUsersFile()
        {
            using var game = new Game();
            game.Run("set 4 - De-Misting Items | Demist Multiplier | 2", "equip dbmc_wisp3", "build dbmc_wisp_tower");
            // Picks the tower's field either by a WispTowerRadius parent or by its grandparent's
            // clone name, taking the newest match.
            Demister tower = Demister.m_instances.Last(d => d.GetComponentInParent<WispTowerRadius>() || d.transform.parent?.parent?.name == "dbmc_wisp_tower(Clone)");
            Assert.Equal(16f, tower.m_forceField.endRange);
            Assert.Equal(18f, Host.MistRadius(Player.m_localPlayer));
            game.Host.Unload();
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith("lanvara.")));
            // After unload the field and radius are back at 30 and 6, while the file keeps
            // multiplier 2.
            Assert.Equal(30f, tower.m_forceField.endRange);
            Assert.Equal(6f, Host.MistRadius(Player.m_localPlayer));
            Assert.Contains("Demist Multiplier = 2", File.ReadAllText(game.ConfigFile));
        }
    }
}
