/*
 * Checks the two added Wisplight levels, dbmc_wisp2 and dbmc_wisp3: their Galdr table recipes, and
 * mist radii of 12 and 18 beside the native 6. It also covers recipe settings and names taken from
 * the settings in force. An icon PNG dropped beside the config is picked up and then dropped
 * again. Turning the section off returns the radius to 6 and makes level 3 uncraftable, yet both
 * items stay in the inventory after a relog.
 */
using System.IO;
using System.Linq;
using Example;
using MistlandsControl;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WisplightTests
    {
        [Fact]
        public void LevelsTwoAndThreeAreCraftableClearWiderAndSurviveTheSectionOff()
        {
            using var game = new Game();
            string level2 = game.Run("recipe dbmc_wisp2");
            Assert.Contains("name: Energized Wisplight", level2);
            Assert.Contains("craftable: yes at Galdr table", level2);
            Assert.Contains("requirements: Demister 1, Wisp 1, Silver 2", level2);
            Assert.Contains("requirements: dbmc_wisp2 1, Wisp 2, Silver 4", game.Run("recipe dbmc_wisp3"));
            // The radius is the last word of each equip command's output.
            Assert.Equal(new[] { "6", "12", "18" }, new[] { "Demister", "dbmc_wisp2", "dbmc_wisp3" }
                .Select(item => game.Run("equip " + item).Trim().Split(' ').Last()));
            game.Run("set 5 - Wisplight | Enable Section | false");
            Assert.Equal(6f, Host.MistRadius(Player.m_localPlayer));
            Assert.Contains("craftable: no", game.Run("recipe dbmc_wisp3"));
            Assert.Contains("inventory: Demister 1, dbmc_wisp2 1, dbmc_wisp3 1", game.Run("relog"));
        }

        [Fact]
        public void TheRequiredIngredientIsAddedOnce()
        {
            using var game = new Game();
            // A recipe lacking the previous level gets it appended once at the end; one that
            // already names it, here dbmc_wisp2 2, is left as written.
            Assert.Contains("requirements: Wisp 3, Demister 1", game.Run("set 5 - Wisplight | Level 2 Recipe | Wisp[3]", "recipe dbmc_wisp2"));
            Assert.Contains("requirements: Silver 1, dbmc_wisp2 2", game.Run("set 5 - Wisplight | Level 3 Recipe | Silver[1],dbmc_wisp2[2]", "recipe dbmc_wisp3"));
        }

        [Fact]
        public void ARecipeNamingAMissingItemIsNotCraftableAndWarnsOnce()
        {
            using var game = new Game();
            // The later yield edit applies the settings again, yet the missing-item warning must
            // appear only once in the log.
            string recipe = game.Run("set 5 - Wisplight | Level 3 Recipe | Moonstone[1]", "set 2 - Black Marble | Black Marble Yield | 2", "recipe dbmc_wisp3");
            Assert.Contains("craftable: no", recipe);
            Assert.Contains("craftable: yes", game.Run("recipe dbmc_wisp2"));
            Assert.Single(game.Log.Split('\n'), l => l.Contains("dbmc_wisp3 unavailable: Missing Wisplight recipe item: Moonstone."));
        }

        [Fact]
        public void BothLevelsAreNamedFromTheSettingsInForce()
        {
            using var game = new Game();
            game.Run("set 5 - Wisplight | Level 2 Title | Bright Wisplight", "set 5 - Wisplight | Level 3 Description | Old.");
            // Only the overridden title and description change; the other texts and the native
            // Demister's name stay as they were.
            Assert.Equal("Bright Wisplight / Ancient Wisplight / Old.",
                Localization.instance.Localize("$item_dbmc_wisp2 / $item_dbmc_wisp3 / $item_dbmc_wisp3_description"));
            Assert.Equal("Wisplight", Localization.instance.Localize("$item_demister"));
        }

        [Fact]
        public void AnIconFileBesideTheConfigIsPickedUpAndDropped()
        {
            using var game = new Game();
            string path = Path.Combine(game.ConfigDir, "dbmc_wisp2.png");
            File.WriteAllBytes(path, Png(16, 16));
            // Waiting 1.5 s lets the icon be picked up; after deletion the native Demister's 64x64
            // icon returns.
            Assert.Contains("icon: dbmc_wisp2 16x16", game.Run("wait 1.5", "recipe dbmc_wisp2"));
            File.Delete(path);
            Assert.Contains("icon: Demister 64x64", game.Run("wait 1.5", "recipe dbmc_wisp2"));
            File.WriteAllText(path, "not an image");
            game.Run("wait 1.5");
            // A file that is not a PNG only logs a warning.
            Assert.Contains("Wisplight icon is not a PNG image", game.Log);
        }

        /// <summary>
        /// Width and height go into bytes 19 and 23 as one byte each, so only sizes up to 255
        /// survive; the rest of the 33 bytes stays zero.
        /// </summary>
        private static byte[] Png(int width, int height)
        {
            var data = new byte[33];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(data, 0);
            data[19] = (byte)width;
            data[23] = (byte)height;
            return data;
        }
    }
}
