/*
 * Keeps the BepInEx config entries as a live view of the settings in force: locally edited values
 * while hosting or offline, and server-sent values while connected as a client. Entry edits arrive
 * through Changed, which captures them into Local and raises AuthorityChanged; on a client it
 * snaps the entries back to the shown values. PollFile watches the file on disk and reloads it
 * after a debounce. Saves and reloads, including those run by other code through the two Harmony
 * patches, go through scope objects that first write Local into the entries, so the file never
 * stores server values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;

namespace MistlandsControl
{
    internal sealed class LiveConfig : IDisposable
    {
        /// <summary>
        /// Set only at the end of the constructor and cleared by Dispose. The Save and Reload
        /// patches use it to recognise which ConfigFile they should intercept.
        /// </summary>
        internal static LiveConfig Instance;

        internal readonly ConfigFile File;
        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<bool> Marble;
        internal readonly ConfigEntry<bool> Farming;
        internal readonly ConfigEntry<bool> Wisplight;
        internal readonly ConfigEntry<bool> WispTower;
        internal readonly ConfigEntry<bool> MarbleSection;
        internal readonly ConfigEntry<bool> FarmingSection;
        internal readonly ConfigEntry<bool> DemistingSection;
        internal readonly ConfigEntry<float> MarbleYield;
        internal readonly ConfigEntry<float> TowerMultiplier;
        internal readonly ConfigEntry<float> LightIntensity;
        internal readonly ConfigEntry<string> TowerRecipe;
        internal readonly ConfigEntry<string> Upgrade2;
        internal readonly ConfigEntry<string> Upgrade3;
        internal readonly ConfigEntry<string> Title2;
        internal readonly ConfigEntry<string> Description2;
        internal readonly ConfigEntry<string> Title3;
        internal readonly ConfigEntry<string> Description3;
        /// <summary>
        /// Attributes of the Enable Mod entry. Overlay locks and unlocks it together with every tag
        /// made by Describe.
        /// </summary>
        internal readonly ConfigurationManagerAttributes SettingsTag =
            new ConfigurationManagerAttributes();
        /// <summary>
        /// Holds each attribute made by Describe, so Overlay can switch all section entries to
        /// read-only on a client and back again.
        /// </summary>
        private readonly List<ConfigurationManagerAttributes> tags =
            new List<ConfigurationManagerAttributes>();

        internal bool Client { get; private set; }
        /// <summary>
        /// Local holds the values captured from this machine's entries. Remote holds the last copy
        /// received from the server and stays null until Receive runs on a client.
        /// </summary>
        internal Settings Local;
        internal Settings Remote;
        /// <summary>
        /// Raised only on a host or offline game, when a local edit or a file reload produces
        /// Settings that differ from the previous Local.
        /// </summary>
        internal event Action AuthorityChanged;
        /// <summary>
        /// Raised after every Overlay and after each finished reload, whether or not any value
        /// changed.
        /// </summary>
        internal event Action Refresh;
        /// <summary>
        /// Builds a section entry's description and records its attribute in tags. The order value
        /// sorts the entries within their section.
        /// </summary>
        private ConfigDescription Describe(string text, int order,
            AcceptableValueBase acceptable = null)
        {
            ConfigurationManagerAttributes tag = new ConfigurationManagerAttributes
            {
                Order = order,
                ShowRangeAsPercent = false
            };
            tags.Add(tag);
            return new ConfigDescription(text, acceptable, tag);
        }
        /// <summary>
        /// True offline or when hosting. On a client it becomes true only once Receive has stored
        /// server values, so a client that has just joined reports false until they arrive.
        /// </summary>
        internal bool Ready { get { return !Client || Remote != null; } }
        /// <summary>
        /// Counts writes made by this class that are still in progress. While it is above zero,
        /// Changed ignores setting events, and BeforeSave and BeforeReload return null instead of
        /// opening another scope.
        /// </summary>
        private int applying;
        /// <summary>
        /// The file's original SaveOnConfigSet flag, which Dispose restores. Meanwhile the flag
        /// stays off so that ApplyValues overlays never write to disk.
        /// </summary>
        private readonly bool autoSave;
        private bool disposed;
        /// <summary>
        /// Snapshot used by PollFile. It holds the write time and length of the last known version,
        /// the poll and reload deadlines on the caller's clock, whether a detected edit still
        /// awaits reload, and the last reload error message so each error is logged once.
        /// </summary>
        private readonly FileInfo configInfo;
        private DateTime observedWrite;
        private long observedLength;
        private float nextPoll;
        private float reloadAt;
        private bool filePending;
        private string fileError;

        /// <summary>
        /// Binds every entry, then captures them into Local before subscribing to SettingChanged,
        /// so the writes made here raise no Changed calls.
        /// </summary>
        internal LiveConfig(ConfigFile file)
        {
            File = file;
            configInfo = new FileInfo(file.ConfigFilePath);
            autoSave = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            Enabled = file.Bind("1 - Settings", "Enable Mod", true,
                new ConfigDescription(
                    "Enable MistlandsControl. The server/host controls this " +
                    "toggle in multiplayer; offline play uses local settings. " +
                    "All config-manager changes apply immediately. Saved " +
                    "config-file edits reload automatically after a short " +
                    "debounce; no restart is required.",
                    null, SettingsTag));
            MarbleSection = file.Bind("2 - Black Marble",
                "Enable Section", true,
                Describe(
                    "Enable Black Marble features. Disabling removes this " +
                    "section's gameplay patches, including mining conversion " +
                    "and yield scaling. Server-synced and locked in " +
                    "multiplayer.", 100));
            Marble = file.Bind("2 - Black Marble", "Mine from any stone",
                true,
                Describe(
                    "Use the native Ashlands Grausten/Stone mining drop " +
                    "table for natural Mistlands cliffs and Stone-only rocks, " +
                    "replacing Grausten with Black Marble. Other biomes and " +
                    "ore deposits are unchanged. Amounts, weights, chances, " +
                    "and world resource scaling follow the Ashlands table. " +
                    "False restores native Stone drops; Black Marble Yield " +
                    "still applies to natural marble sources while this " +
                    "section is enabled. Server-synced and locked in " +
                    "multiplayer.", 90));
            MarbleYield = file.Bind("2 - Black Marble", "Black Marble Yield",
                1f,
                Describe(
                    "Multiply Black Marble from natural mining/destruction, " +
                    "including Dvergr structures, giant bones, and added " +
                    "rock/cliff drops. Slider range 1–10; default 1 keeps " +
                    "native amounts. Fractional results use probabilistic " +
                    "rounding. Stone/other materials and player-built " +
                    "resource refunds are unchanged. Server-synced and locked " +
                    "in multiplayer.", 80,
                    new AcceptableValueRange<float>(1f, 10f)));
            FarmingSection = file.Bind("3 - Cultivate", "Enable Section",
                true,
                Describe(
                    "Enable Cultivate features. Disabling removes " +
                    "cultivation placement and paint patches. Existing " +
                    "cultivation remains saved. Server-synced and locked in " +
                    "multiplayer.", 100));
            Farming = file.Bind("3 - Cultivate", "Allow cultivation everywhere",
                true,
                Describe(
                    "Allow the Cultivator's Cultivate action on Mistlands " +
                    "ground normally blocked by the vegetation-ground " +
                    "restriction. Other placement checks and plant growth " +
                    "rules remain native. False restores the restriction " +
                    "for new cultivation; existing cultivated terrain is " +
                    "preserved. Server-synced and locked in multiplayer.",
                    90));
            DemistingSection = file.Bind("4 - De-Misting Items",
                "Enable Section", true,
                Describe(
                    "Enable De-Misting Items features. Disabling bypasses " +
                    "building and enhanced clearing; saved towers still " +
                    "load at Wisp Torch radius. Minimal saved-prefab/refund " +
                    "definitions remain available. Server-synced and locked " +
                    "in multiplayer.", 100));
            WispTower = file.Bind("4 - De-Misting Items", "Wisp Tower",
                true,
                Describe(
                    "Enable the Wisp Tower in the Hammer menu: three Small " +
                    "Black Marble columns topped with the large Dvergr mist " +
                    "tower, built as one piece with its own snap points and " +
                    "stone effects. No crafting station is required; can " +
                    "snap to building foundations. Disabling prevents new " +
                    "builds and reduces existing towers to Wisp Torch radius " +
                    "without deleting them. Server-synced and locked in " +
                    "multiplayer.", 90));
            TowerRecipe = file.Bind("4 - De-Misting Items", "Wisp Tower Recipe",
                WispTowerPieces.DefaultRecipe,
                Describe(
                    "Wisp Tower materials using exact prefab names: " +
                    "Item1[amount],Item2[amount]. Positive whole amounts; " +
                    "duplicate items are not allowed. Server-synced and " +
                    "locked in multiplayer.", 80));
            TowerMultiplier = file.Bind("4 - De-Misting Items",
                "Demist Multiplier", 5f,
                Describe(
                    "Wisp Tower clearing radius as a multiplier of the " +
                    "native Wisp Torch radius. Range 1–10. Applies to " +
                    "existing towers live. Server-synced and locked in " +
                    "multiplayer.", 70, new AcceptableValueRange<float>(1f, 10f)));
            LightIntensity = file.Bind("4 - De-Misting Items",
                "Light Intensity", 1f,
                Describe(
                    "Wisp Tower light intensity relative to its native " +
                    "brightness. Slider range 0–3, default 1. 0 turns off " +
                    "emitted light; decimals such as 2.1 are supported. " +
                    "Applies live to existing towers and is independent of " +
                    "Demist Multiplier. Native light range, flicker/fades, " +
                    "and accessibility settings remain unchanged. Disabling " +
                    "this section, Wisp Tower, or the mod restores native " +
                    "brightness. Server-synced and locked in multiplayer.",
                    60, new AcceptableValueRange<float>(0f, 3f)));
            Wisplight = file.Bind("5 - Wisplight", "Enable Section", true,
                Describe(
                    "Enable the Energized and Ancient Wisplight items. Level 2 " +
                    "clears mist at twice the native radius (+100%); level 3 at " +
                    "three times the native radius (+200%). Disabling stops " +
                    "effect hooks, radius/icon polling, and crafting, restores " +
                    "native radius, and retains saved item identities. " +
                    "Server-synced and locked in multiplayer.", 100));
            Title2 = file.Bind("5 - Wisplight", "Level 2 Title",
                Settings.DefaultTitle2,
                Describe("Title of dbmc_wisp2. Server-synced and locked in " +
                    "multiplayer.", 90));
            Description2 = file.Bind("5 - Wisplight", "Level 2 Description",
                Settings.DefaultDescription2,
                Describe("Description of dbmc_wisp2. Server-synced and " +
                    "locked in multiplayer.", 80));
            Upgrade2 = file.Bind("5 - Wisplight", "Level 2 Recipe",
                UpgradeRecipe.Level2Default,
                Describe("Materials for crafting dbmc_wisp2. A regular " +
                    "Wisplight (Demister) is always required; one is added " +
                    "if omitted. Exact prefab names using Item1[amount]," +
                    "Item2[amount]. Positive whole amounts; duplicate items " +
                    "are not allowed. Server-synced and locked in " +
                    "multiplayer.", 70));
            Title3 = file.Bind("5 - Wisplight", "Level 3 Title",
                Settings.DefaultTitle3,
                Describe("Title of dbmc_wisp3. Server-synced and locked in " +
                    "multiplayer.", 60));
            Description3 = file.Bind("5 - Wisplight", "Level 3 Description",
                Settings.DefaultDescription3,
                Describe("Description of dbmc_wisp3. Server-synced and " +
                    "locked in multiplayer.", 50));
            Upgrade3 = file.Bind("5 - Wisplight", "Level 3 Recipe",
                UpgradeRecipe.Level3Default,
                Describe("Materials for crafting dbmc_wisp3. dbmc_wisp2 is "
                    + "always required; one is added if omitted. Uses "
                    + "Item1[amount],Item2[amount]. Independent of the level "
                    + "2 recipe. Server-synced and locked in multiplayer.", 40));
            // Capture throws FormatException when the stored values cannot form Settings.
            try
            {
                Local = Capture();
            }
            catch (FormatException e)
            {
                Plugin.Warn("Invalid settings; using safe section defaults: " +
                    e.Message);
                // The fallback keeps the master switch, the section toggles and the marble and
                // farming switches. It turns off Wisplight and Wisp Tower, and resets the recipes
                // and texts to their defaults, the yield to 1, the multiplier to 5 and the light
                // to 1.
                Local = new Settings(Enabled.Value, Marble.Value,
                    Farming.Value, false, UpgradeRecipe.Level2Default,
                    UpgradeRecipe.Level3Default,
                    Settings.DefaultTitle2,
                    Settings.DefaultDescription2, Settings.DefaultTitle3,
                    Settings.DefaultDescription3, false, MarbleSection.Value,
                    FarmingSection.Value, DemistingSection.Value, 1f,
                    WispTowerPieces.DefaultRecipe, 5f, 1f);
                // Writes the fallback back into the entries so the file saved below holds usable
                // values.
                ApplyValues(Local);
                Wisplight.Value = false;
            }
            // Instance is not set yet, so the Save patch opens no scope here. RememberFile then
            // takes this save as the baseline, so PollFile does not reload it as an outside edit.
            file.Save();
            ConfigLayout.OrderWisplight(file.ConfigFilePath);
            RememberFile();
            file.SettingChanged += Changed;
            Instance = this;
        }

        /// <summary>
        /// Records the current file as seen and clears any pending reload. A missing file leaves
        /// the previous snapshot and the pending flag unchanged.
        /// </summary>
        internal void RememberFile()
        {
            configInfo.Refresh();
            if (!configInfo.Exists)
            {
                return;
            }
            observedWrite = configInfo.LastWriteTimeUtc;
            observedLength = configInfo.Length;
            filePending = false;
        }

        /// <summary>
        /// Reloads the file once outside edits settle, checking the disk at most once per 0.25 of
        /// the passed time. Each poll that finds a new write time or length restarts a 0.25 delay.
        /// The reload runs only on a later poll that sees no further change after that delay has
        /// passed. For example, a save seen at now 10.0 sets reloadAt to 10.25; if the poll at
        /// 10.25 finds the file unchanged, it reloads. Errors are logged once per distinct message
        /// and retried one unit later, because filePending stays set.
        /// </summary>
        internal void PollFile(float now)
        {
            if (disposed || now < nextPoll)
            {
                return;
            }
            nextPoll = now + 0.25f;
            try
            {
                configInfo.Refresh();
                if (!configInfo.Exists)
                {
                    return;
                }
                if (configInfo.LastWriteTimeUtc != observedWrite ||
                    configInfo.Length != observedLength)
                {
                    observedWrite = configInfo.LastWriteTimeUtc;
                    observedLength = configInfo.Length;
                    filePending = true;
                    reloadAt = now + 0.25f;
                    return;
                }
                if (!filePending || now < reloadAt)
                {
                    return;
                }
                // Puts Local into the entries before reading. The Reload patch's own prefix then
                // sees applying above zero and gets a null scope, so only this scope finishes the
                // reload.
                ReloadScope scope = BeforeReload();
                try
                {
                    File.Reload();
                    if (scope != null)
                    {
                        scope.Finish(null);
                    }
                }
                catch (Exception error)
                {
                    if (scope != null)
                    {
                        // Restores the previous Local and the overlay before the error reaches the
                        // outer catch.
                        scope.Finish(error);
                    }
                    throw;
                }
                // Only a successful reload marks the file as seen and clears the stored error.
                RememberFile();
                fileError = null;
            }
            catch (Exception e)
            {
                if (fileError != e.Message)
                {
                    Plugin.Warn("Config file reload not applied: " + e.Message);
                }
                fileError = e.Message;
                reloadAt = now + 1f;
            }
        }

        /// <summary>
        /// The argument order must match the Settings constructor. This can throw FormatException,
        /// and all three callers catch it.
        /// </summary>
        private Settings Capture()
        {
            return new Settings(Enabled.Value, Marble.Value, Farming.Value,
                Wisplight.Value, Upgrade2.Value, Upgrade3.Value, Title2.Value,
                Description2.Value, Title3.Value, Description3.Value,
                WispTower.Value,
                MarbleSection.Value, FarmingSection.Value,
                DemistingSection.Value, MarbleYield.Value, TowerRecipe.Value,
                TowerMultiplier.Value, LightIntensity.Value);
        }

        /// <summary>
        /// A client still waiting for the server reports Local here. Ready tells callers whether
        /// that value may be used.
        /// </summary>
        internal Settings Current { get { return Client && Remote != null ? Remote : Local; } }

        /// <summary>
        /// Writes every field into its entry. Each changed value raises SettingChanged, so callers
        /// either hold the applying counter or have not subscribed Changed. Because SaveOnConfigSet
        /// is off, nothing reaches the disk.
        /// </summary>
        private void ApplyValues(Settings values)
        {
            Enabled.Value = values.Enabled;
            Marble.Value = values.MarbleDrops;
            Farming.Value = values.Farming;
            Wisplight.Value = values.Wisplight;
            Upgrade2.Value = values.Upgrade2;
            Upgrade3.Value = values.Upgrade3;
            Title2.Value = values.Title2;
            Description2.Value = values.Description2;
            Title3.Value = values.Title3;
            Description3.Value = values.Description3;
            WispTower.Value = values.WispTower;
            MarbleSection.Value = values.MarbleSection;
            FarmingSection.Value = values.FarmingSection;
            DemistingSection.Value = values.DemistingSection;
            MarbleYield.Value = values.MarbleYield;
            TowerRecipe.Value = values.TowerRecipe;
            TowerMultiplier.Value = values.TowerMultiplier;
            LightIntensity.Value = values.LightIntensity;
        }

        /// <summary>
        /// Shows Current in the entries, locks every entry on a client and unlocks them otherwise,
        /// then raises Refresh.
        /// </summary>
        private void Overlay()
        {
            applying++;
            try
            {
                ApplyValues(Current);
            }
            finally
            {
                applying--;
            }
            SettingsTag.ReadOnly = Client;
            foreach (ConfigurationManagerAttributes tag in tags)
            {
                tag.ReadOnly = Client;
            }
            if (Refresh != null)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Switching between client and host/offline drops any server copy. A new client therefore
        /// shows Local, reports not Ready until Receive runs, and has its entries locked.
        /// </summary>
        internal void SetClient(bool client)
        {
            if (Client == client)
            {
                return;
            }
            Client = client;
            Remote = null;
            Overlay();
        }

        /// <summary>
        /// On a client, discards the old server copy and shows Local until new values arrive. It
        /// does nothing offline or when hosting.
        /// </summary>
        internal void WaitForServer()
        {
            if (!Client)
            {
                return;
            }
            Remote = null;
            Overlay();
        }

        /// <summary>
        /// Ignored unless this is a client, so a host never replaces its own values. A null payload
        /// keeps the current state.
        /// </summary>
        internal void Receive(Settings values)
        {
            if (!Client || values == null)
            {
                return;
            }
            Remote = values;
            Overlay();
        }

        /// <summary>
        /// Handles edits made through the config manager or by code. Events raised while applying,
        /// or after Dispose, are ignored.
        /// </summary>
        private void Changed(object sender, SettingChangedEventArgs args)
        {
            if (applying != 0 || disposed)
            {
                return;
            }
            // A client may not change synced values, so the overlay writes the shown values back
            // over the edit.
            if (Client)
            {
                Overlay();
                return;
            }
            Settings before = Local;
            try
            {
                Local = Capture();
            }
            catch (FormatException e)
            {
                // Local keeps its previous value, and Overlay rewrites the entries from it, which
                // undoes the invalid edit.
                Plugin.Warn("Config edit not applied: " + e.Message);
                Overlay();
                return;
            }
            Overlay();
            // Only a real difference, as judged by Same, raises AuthorityChanged.
            if (!Client && !Local.Same(before) && AuthorityChanged != null)
            {
                AuthorityChanged();
            }
            try
            {
                // This save replaces the disabled auto-save, and RememberFile keeps PollFile from
                // reloading this write. A failed save is only logged; the new values stay in
                // effect.
                File.Save();
                RememberFile();
            }
            catch (Exception e)
            {
                Plugin.Warn("Could not save local config: " + e.Message);
            }
        }

        /// <summary>
        /// Opens a save scope only on a client that is showing server values. It writes Local into
        /// the entries so the file keeps this machine's own choices rather than the server's. It
        /// returns null otherwise or when nested. If ApplyValues throws, the counter is released
        /// before the exception is rethrown.
        /// </summary>
        internal SaveScope BeforeSave()
        {
            if (applying != 0 || !Client || Remote == null)
            {
                return null;
            }
            applying++;
            try
            {
                ApplyValues(Local);
                return new SaveScope(this);
            }
            catch
            {
                applying--;
                throw;
            }
        }

        /// <summary>
        /// Writes Local into the entries and keeps the counter raised until ReloadScope.Finish, so
        /// Changed ignores setting events during the reload. If the reload fails, Local is restored
        /// as it was. Returns null when already inside another scope.
        /// </summary>
        internal ReloadScope BeforeReload()
        {
            if (applying != 0)
            {
                return null;
            }
            applying++;
            try
            {
                ApplyValues(Local);
                return new ReloadScope(this, Local);
            }
            catch
            {
                applying--;
                throw;
            }
        }

        /// <summary>
        /// A second call does nothing. It unsubscribes first so the final Overlay, which shows
        /// Local with every entry unlocked, is not treated as an edit. It then hands auto-save back
        /// to the file's original flag.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            File.SettingChanged -= Changed;
            Client = false;
            Remote = null;
            Overlay();
            File.SaveOnConfigSet = autoSave;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Returned by BeforeSave. Finish writes Current back into the entries and releases the
        /// counter. Clearing owner makes later calls do nothing, because on a normal save both the
        /// Postfix and the Finalizer of the Save patch call Finish.
        /// </summary>
        internal sealed class SaveScope
        {
            private LiveConfig owner;
            internal SaveScope(LiveConfig value) { owner = value; }
            internal void Finish()
            {
                if (owner == null) { return; }
                LiveConfig current = owner;
                owner = null;
                try { current.ApplyValues(current.Current); }
                finally { current.applying--; }
            }
        }

        internal sealed class ReloadScope
        {
            private LiveConfig owner;
            private readonly Settings before;
            internal ReloadScope(LiveConfig value, Settings previous)
            {
                owner = value;
                before = previous;
            }

            /// <summary>
            /// Ends a reload once. On success, Local becomes the freshly captured values; an error
            /// or an invalid capture keeps the values from before the reload. Current is then
            /// written back, which restores a client's server overlay. The counter is released
            /// before Refresh runs, and before AuthorityChanged runs for a host or offline game
            /// whose values changed.
            /// </summary>
            internal void Finish(Exception error)
            {
                if (owner == null)
                {
                    return;
                }
                LiveConfig current = owner;
                owner = null;
                try
                {
                    try
                    {
                        current.Local = error == null ? current.Capture() : before;
                    }
                    catch (FormatException e)
                    {
                        current.Local = before;
                        Plugin.Warn("Config reload not applied: " + e.Message);
                    }
                    current.ApplyValues(current.Current);
                }
                finally
                {
                    current.applying--;
                }
                if (current.Refresh != null)
                {
                    current.Refresh();
                }
                if (!current.Client && !current.Local.Same(before) &&
                    current.AuthorityChanged != null)
                {
                    current.AuthorityChanged();
                }
            }
        }
    }

    /// <summary>
    /// Wraps every ConfigFile.Save but acts only on the file owned by LiveConfig.Instance, so saves
    /// of other files pass straight through.
    /// </summary>
    [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Save))]
    internal static class SaveLocalPreferences
    {
        private static void Prefix(ConfigFile __instance,
            out LiveConfig.SaveScope __state)
        {
            LiveConfig live = LiveConfig.Instance;
            __state = live != null && live.File == __instance ? live
                      .BeforeSave() : null;
        }

        private static void Postfix(ConfigFile __instance,
            LiveConfig.SaveScope __state)
        {
            if (__state != null)
            {
                __state.Finish();
            }
            LiveConfig live = LiveConfig.Instance;
            if (live != null && live.File == __instance)
            {
                // Runs ConfigLayout.OrderWisplight on the file, then records the file as seen, so
                // PollFile does not reload this save.
                ConfigLayout.OrderWisplight(__instance.ConfigFilePath);
                live.RememberFile();
            }
        }

        /// <summary>
        /// Runs even when Save throws and Postfix is skipped, so the scope still restores the
        /// overlay and releases the counter. The exception is passed on unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception,
            LiveConfig.SaveScope __state)
        {
            if (__state != null)
            {
                __state.Finish();
            }
            return __exception;
        }
    }

    /// <summary>
    /// Keeps Local correct for reloads started by other code. A reload started by PollFile already
    /// holds a scope, so the prefix here gets null.
    /// </summary>
    [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Reload))]
    internal static class ReloadLocalPreferences
    {
        private static void Prefix(ConfigFile __instance,
            out LiveConfig.ReloadScope __state)
        {
            LiveConfig live = LiveConfig.Instance;
            __state = live != null && live.File == __instance ? live.BeforeReload() : null;
        }

        private static void Postfix(LiveConfig.ReloadScope __state)
        {
            if (__state != null) { __state.Finish(null); }
        }

        /// <summary>
        /// On a normal reload, Postfix has already finished the scope, so this call does nothing.
        /// On an exception, the scope restores the values from before the reload, and the exception
        /// is passed on unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception,
            LiveConfig.ReloadScope __state)
        {
            if (__state != null) { __state.Finish(__exception); }
            return __exception;
        }
    }
}
