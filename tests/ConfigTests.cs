/*
 * Checks the plug-in's configuration through a Game object, whose Log, Run, Edit and ConfigFile
 * the tests use, and directly through Settings, LiveConfig, ConfigLayout and UpgradeRecipe. It
 * covers section names and order, edits from the file and from set commands, fallback to defaults,
 * the quiet period before a reload, reordering of the Wisplight section, and range and recipe
 * checks.
 */
using System;
using System.IO;
using System.Linq;
using MistlandsControl;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        [Fact]
        public void StartBindsEighteenSettingsWithSectionFiveInDisplayOrder()
        {
            using var game = new Game();
            Assert.Contains("MistlandsControl 1.0.0 loaded.", game.Log);
            // Counts the lines of the settings dump, so 18 lines means 18 bound entries if each
            // setting prints one line.
            Assert.Equal(18, game.Run("settings").Trim().Split('\n').Length);
            string[] lines = File.ReadAllLines(game.ConfigFile);
            Assert.Equal(new[] { "[1 - Settings]", "[2 - Black Marble]", "[3 - Cultivate]", "[4 - De-Misting Items]", "[5 - Wisplight]" },
                lines.Where(l => l.StartsWith("[")));
            // Takes the keys of section 5, without comments, by cutting each line at " = "; no
            // section follows it, so the SkipWhile tail holds only Wisplight.
            string[] wisplight = lines.SkipWhile(l => l != "[5 - Wisplight]").Where(l => l.Contains(" = ") && !l.StartsWith("#"))
                .Select(l => l.Substring(0, l.IndexOf(" = "))).ToArray();
            Assert.Equal(new[] { "Enable Section", "Level 2 Title", "Level 2 Description", "Level 2 Recipe", "Level 3 Title", "Level 3 Description", "Level 3 Recipe" }, wisplight);
        }

        [Fact]
        public void SavedFileEditsApplyAndAnInvalidOneIsRefusedOnce()
        {
            using var game = new Game();
            game.Edit("Black Marble Yield", "5");
            // The edit shows only after the wait command, so a file change is applied on later
            // frames rather than at once.
            Assert.Contains("Black Marble Yield = 5", game.Run("wait 1", "settings"));
            game.Edit("Wisp Tower Recipe", "Wisp[x]");
            string settings = game.Run("wait 2", "settings");
            Assert.Contains("Wisp Tower Recipe = Wisp[5],Eitr[10],BlackMarble[30]", settings);
            // The bad recipe leaves the default in place, and the refusal is logged once, not on
            // every poll during the wait.
            Assert.Single(game.Log.Split('\n'), l => l.Contains("Config reload not applied"));
        }

        [Fact]
        public void ConfigManagerEditsSaveAndInvalidOnesRevert()
        {
            using var game = new Game();
            Assert.Contains("Black Marble Yield = 3", game.Run("set 2 - Black Marble | Black Marble Yield | 3"));
            Assert.Contains("Black Marble Yield = 3", File.ReadAllText(game.ConfigFile));
            Assert.Contains("Wisp Tower Recipe = Wisp[5],Eitr[10],BlackMarble[30]", game.Run("set 4 - De-Misting Items | Wisp Tower Recipe | Wisp[x]"));
            Assert.Contains("Config edit not applied", game.Log);
            // A multiplier of 11 throws in the range theory below, so 50 is refused and the value
            // stays at 10.
            Assert.Contains("Demist Multiplier = 10", game.Run("set 4 - De-Misting Items | Demist Multiplier | 50"));
        }

        [Fact]
        public void AnInvalidStoredFileFallsBackToSafeDefaults()
        {
            // Level 2 Recipe holds the invalid value; sections 4 and 5 fall back to their safe
            // defaults, while the valid Mine from any stone = false in section 2 is kept.
            using var game = new Game("[5 - Wisplight]\nLevel 2 Recipe = Wisp[0]\n[2 - Black Marble]\nMine from any stone = false\n");
            Assert.Contains("Invalid settings; using safe section defaults", game.Log);
            string settings = game.Run("settings");
            Assert.Contains("5 - Wisplight | Enable Section = false", settings);
            Assert.Contains("Wisp Tower = false", settings);
            Assert.Contains("Level 2 Recipe = Demister[1],Wisp[1],Silver[2]", settings);
            Assert.Contains("Mine from any stone = false", settings);
        }

        [Fact]
        public void FileReloadWaitsForAQuietPeriod()
        {
            using var game = new Game();
            LiveConfig live = LiveConfig.Instance;
            // MarbleYield starts at 1. Edits are seen at now and at now+0.3, and 6 is applied at
            // now+0.6. So the quiet period is longer than 0.1 s and at most 0.3 s, each change
            // restarts it, and 4 is never applied.
            float now = Time.realtimeSinceStartup + 100f;
            game.Edit("Black Marble Yield", "4");
            live.PollFile(now);
            Assert.Equal(1f, live.Current.MarbleYield);
            live.PollFile(now + 0.1f);
            Assert.Equal(1f, live.Current.MarbleYield);
            game.Edit("Black Marble Yield", "6");
            // Moves the write time 9 s ahead so the poll sees a different stamp from the first
            // edit even if both writes fall in one clock tick.
            File.SetLastWriteTimeUtc(game.ConfigFile, DateTime.UtcNow.AddSeconds(9));
            live.PollFile(now + 0.3f);
            Assert.Equal(1f, live.Current.MarbleYield);
            live.PollFile(now + 0.6f);
            Assert.Equal(6f, live.Current.MarbleYield);
        }

        [Fact]
        public void WisplightSectionIsReorderedAndAnOrderedFileIsLeftAlone()
        {
            string path = Path.GetTempFileName();
            // The Level 3 block and its comment come before Enable Section and Level 2. Unknown
            // stays after the Level 3 entry it follows, and section 6 is untouched.
            File.WriteAllLines(path, new[] { "[5 - Wisplight]", "", "## t3", "Level 3 Title = c", "Unknown = u", "Enable Section = true", "Level 2 Title = b", "", "[6 - Other]", "A = 1" });
            ConfigLayout.OrderWisplight(path);
            Assert.Equal(new[] { "[5 - Wisplight]", "Enable Section = true", "Level 2 Title = b", "", "## t3", "Level 3 Title = c", "Unknown = u", "", "[6 - Other]", "A = 1" },
                File.ReadAllLines(path));
            DateTime written = File.GetLastWriteTimeUtc(path);
            // Moves the write time back a day; a second run on the now-ordered file must not
            // rewrite it, so the stamp stays unchanged.
            File.SetLastWriteTimeUtc(path, written.AddDays(-1));
            ConfigLayout.OrderWisplight(path);
            Assert.Equal(written.AddDays(-1), File.GetLastWriteTimeUtc(path));
            File.Delete(path);
        }

        [Theory]
        [InlineData(0.5f, 5f, 1f)]
        [InlineData(1f, 11f, 1f)]
        [InlineData(1f, 5f, 3.5f)]
        public void SettingsRefuseValuesOutOfRange(float yield, float multiplier, float light)
        {
            // Each row has one value out of range: yield 0.5, multiplier 11 or light intensity
            // 3.5, with the other two in range.
            Assert.Throws<FormatException>(() => new Settings(true, true, marbleYield: yield, towerMultiplier: multiplier, lightIntensity: light));
        }

        [Fact]
        public void RecipesAreCheckedOnlyWhileTheirFeatureIsOn()
        {
            // A trailing comma, a repeated item and a recipe of 2049 characters are each refused.
            Assert.Throws<FormatException>(() => new Settings(true, true, upgrade2: "Wisp[1],"));
            Assert.Throws<FormatException>(() => new Settings(true, true, towerRecipe: "Wisp[1],Wisp[2]"));
            // The length limit applies even while the Wisplight feature is off.
            Assert.Throws<FormatException>(() => new Settings(true, true, wisplight: false, upgrade3: new string('a', 2049)));
            // A malformed recipe is kept as written when its feature is off, whether Wisplight or
            // Wisp Tower.
            Assert.Equal("Wisp[2]x", new Settings(true, true, wisplight: false, upgrade2: "Wisp[2]x").Upgrade2);
            Assert.Equal("-", new Settings(true, true, wispTower: false, towerRecipe: "-").TowerRecipe);
            // Parse refuses a signed amount such as +3 but accepts spaces around the name and
            // brackets.
            Assert.Throws<FormatException>(() => UpgradeRecipe.Parse("Wisp[+3]"));
            Assert.Equal(2, UpgradeRecipe.Parse(" Wisp [ 2 ] ")[0].Amount);
        }
    }
}
