/*
 * Loads the mod under BepInEx. It checks by reflection that the game members the patches need
 * exist, installs the patches that stay on, and switches feature patch groups on or off from the
 * live settings. Each new peer connection runs a version handshake over three custom RPCs, and the
 * server pushes its settings to matching clients. The game's peer-info step is held back until
 * that handshake succeeds, and failing peers are disconnected shortly afterwards. Update drives
 * the rest: it follows ZNet changes, polls the settings file, refreshes registrations when
 * flagged, throttles broadcasts and sweeps connections once per second.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace MistlandsControl;

[BepInPlugin(Guid, ModName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "lanvara.mistlandscontrol";
    public const string ModName = "MistlandsControl";
    public const string PluginVersion = "1.0.0";
    public const string ModVersion = "1.0.0";
    internal static Plugin Instance;
    private const string HelloRpc = Guid + ".Hello";
    private const string SettingsRpc = Guid + ".Settings";
    private const string RejectedRpc = Guid + ".Rejected";
    /// <summary>
    /// This is the first int of every settings packet; ReceiveSettings rejects a packet that
    /// carries a different value, so both ends must change it together whenever the field layout
    /// changes.
    /// </summary>
    private const int Protocol = 6;
    /// <summary>
    /// Handshake state is keyed by each peer's RPC object. BeginNetwork clears it when the ZNet
    /// instance changes, and PumpConnections removes entries that have disconnected or been closed.
    /// </summary>
    private readonly Dictionary<ZRpc, Connection> connections = new();
    /// <summary>
    /// This is a reused buffer, because entries cannot be removed from connections while it is
    /// being enumerated.
    /// </summary>
    private readonly List<ZRpc> removedConnections = new();
    /// <summary>
    /// It is static because the static ShowError postfix reads it to replace the game's connection
    /// error text.
    /// </summary>
    private static string connectionError;
    private static readonly FieldInfo ConnectionStatus = AccessTools.Field(typeof(ZNet), "m_connectionStatus");
    private static readonly FieldInfo ErrorText = AccessTools.Field(typeof(FejdStartup), "m_connectionFailedError");
    private HarmonyLib.Harmony harmony;
    private SectionPatches sections;
    private LiveConfig settings;
    private ZNet network;
    /// <summary>
    /// wisplightDirty starts true so the first Update performs the initial section refresh and
    /// registration.
    /// </summary>
    private bool dirty, wisplightDirty = true, firstRefresh = true;
    /// <summary>
    /// These values remember the previous refresh, so registration runs once more after a feature
    /// is switched off.
    /// </summary>
    private bool wasWisplightEnabled, wasTowerEnabled;
    private string towerRecipeApplied;
    private WisplightItems wisplights;
    private WispTowerPieces towers;
    private float nextPublish, nextPeerCheck;
    /// <summary>
    /// This is an exact string match, so a null or blanked version never matches.
    /// </summary>
    internal static bool VersionMatches(string received) => received == PluginVersion;

    /// <summary>
    /// Holds per-peer handshake state. Version stays null until the first Hello arrives, and
    /// CloseAt is read only once Rejected is set.
    /// </summary>
    private sealed class Connection
    {
        internal ZNetPeer Peer;
        internal string Version;
        internal float StartedAt;
        internal bool Rejected;
        internal float CloseAt;
    }

    /// <summary>
    /// Runs from the OnNewConnection prefix before the game handles the peer. BeginNetwork runs
    /// first so the entry belongs to the current ZNet, and a second call for the same RPC does
    /// nothing. Both sides register the three handlers and then send their own version, so each
    /// side receives a Hello.
    /// </summary>
    private void RegisterConnection(ZNet net, ZNetPeer peer)
    {
        if (net == null || peer == null || peer.m_rpc == null)
            return;
        BeginNetwork(net);
        if (connections.ContainsKey(peer.m_rpc))
            return;
        // A client that opens its server connection drops any earlier error text and calls
        // WaitForServer before the handshake starts.
        if (!net.IsServer() && peer.m_server)
        {
            connectionError = null;
            settings.WaitForServer();
        }
        connections[peer.m_rpc] = new Connection { Peer = peer, StartedAt = Time.realtimeSinceStartup };
        peer.m_rpc.Register<string>(HelloRpc, ReceiveHello);
        peer.m_rpc.Register<ZPackage>(SettingsRpc, ReceiveSettings);
        peer.m_rpc.Register<string>(RejectedRpc, ReceiveRejection);
        peer.m_rpc.Invoke(HelloRpc, PluginVersion);
    }

    private bool IsServerConnection(ZRpc rpc) =>
        network && !network.IsServer() && connections.TryGetValue(rpc, out Connection current) && current.Peer.m_server;

    /// <summary>
    /// Only the first Hello from a peer counts. A null version, or one longer than 32 characters,
    /// is stored as "" and therefore fails to match. On a mismatch the server rejects the peer,
    /// while a client fails only when the sender is its server. After a match, only the side
    /// holding authority replies with its settings.
    /// </summary>
    private void ReceiveHello(ZRpc rpc, string version)
    {
        if (!network || !connections.TryGetValue(rpc, out Connection peer) || peer.Rejected)
            return;
        if (peer.Version != null)
            return;
        peer.Version = version is { Length: <= 32 } ? version : "";
        if (!VersionMatches(peer.Version))
        {
            if (network.IsServer())
                Reject(rpc, peer, Requirement(version));
            else if (IsServerConnection(rpc))
                FailClient("This server requires MistlandsControl " + SafeVersion(version) + ". You have " + PluginVersion + ". Install the matching version to join.");
            return;
        }
        if (authority)
            SendSettings(rpc);
    }

    /// <summary>
    /// This is a character whitelist for text from the peer. For example, "1.0.0-beta" is returned
    /// as is, while anything with spaces or angle brackets becomes "(unknown version)".
    /// </summary>
    private static string SafeVersion(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 32)
            return "(unknown version)";
        foreach (char c in value)
            if (!char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '+' && c != '_')
                return "(unknown version)";
        return value;
    }

    /// <summary>
    /// A null or empty found value produces the sentence saying the mod is missing instead of
    /// naming a version.
    /// </summary>
    private static string Requirement(string found) => "This server requires MistlandsControl " + PluginVersion + ". " + (string.IsNullOrEmpty(found) ? "The mod is missing. " : "Your version is " + SafeVersion(found) + ". ") + "Install the matching version to join.";

    /// <summary>
    /// Calling this twice has no further effect. The disconnect is delayed by 2 seconds, to be
    /// performed by PumpConnections, so the messages can go out first. The explanatory RPC is sent
    /// only to peers that sent a Hello. The game's Error RPC follows, with code 3 when a version
    /// was received and 5 otherwise.
    /// </summary>
    private void Reject(ZRpc rpc, Connection connection, string message)
    {
        if (connection.Rejected)
            return;
        connection.Rejected = true;
        connection.CloseAt = Time.realtimeSinceStartup + 2f;
        Logger.LogWarning(message);
        bool detected = connection.Version != null;
        if (detected)
            rpc.Invoke(RejectedRpc, message);
        rpc.Invoke("Error", detected ? 3 : 5);
    }

    /// <summary>
    /// Only a rejection from the server connection is accepted, and only once. Empty text or text
    /// over 512 characters is replaced by the generic requirement. Angle brackets are removed so
    /// the text cannot carry markup into the error label.
    /// </summary>
    private void ReceiveRejection(ZRpc rpc, string message)
    {
        if (!IsServerConnection(rpc) || connections[rpc].Rejected)
            return;
        if (string.IsNullOrEmpty(message) || message.Length > 512)
            message = Requirement(null);
        FailClient(message.Replace("<", "").Replace(">", ""));
    }

    /// <summary>
    /// Marks every connection as rejected with CloseAt set to now, so the next sweep disconnects
    /// them all. The static ZNet status is set to ErrorVersion through reflection, which is the
    /// condition ShowError checks before it shows connectionError.
    /// </summary>
    private void FailClient(string message)
    {
        connectionError = message;
        settings.WaitForServer();
        foreach (Connection connection in connections.Values)
        {
            connection.Rejected = true;
            connection.CloseAt = Time.realtimeSinceStartup;
        }
        ConnectionStatus.SetValue(null, ZNet.ConnectionStatus.ErrorVersion);
        Logger.LogError(message);
    }

    /// <summary>
    /// The return value decides whether the game's RPC_PeerInfo runs. An RPC that was never
    /// registered is refused. A server passes a peer with a matching version; a client also needs
    /// the server's settings to be ready. Otherwise the server rejects the peer, or the client
    /// fails, and in the client case only the first error is kept.
    /// </summary>
    private bool GatePeerInfo(ZRpc rpc)
    {
        if (!connections.TryGetValue(rpc, out Connection connection))
        {
            if (network && network.IsServer())
            {
                Logger.LogWarning(Requirement(null) + " Connection registration was not verified.");
                rpc.Invoke("Error", 5);
            }
            else
                FailClient("The connection could not verify MistlandsControl " + PluginVersion + ".");
            return false;
        }
        if (connection.Rejected)
            return false;
        if (VersionMatches(connection.Version) && (network.IsServer() || settingsReady))
            return true;
        if (network.IsServer())
            Reject(rpc, connection, Requirement(connection.Version));
        else if (connectionError == null)
            FailClient("The server must also run MistlandsControl "+PluginVersion+" and send its settings before you can join.");
        return false;
    }

    /// <summary>
    /// The write order must equal the read order in ReceiveSettings: the protocol int, four bools,
    /// six strings, four bools, a float, a string and two floats. That same order is the parameter
    /// order of the Settings constructor.
    /// </summary>
    private void SendSettings(ZRpc rpc)
    {
        ZPackage package = new();
        package.Write(Protocol);
        Settings current = settings.Current;
        package.Write(current.Enabled);
        package.Write(current.MarbleDrops);
        package.Write(current.Farming);
        package.Write(current.Wisplight);
        package.Write(current.Upgrade2);
        package.Write(current.Upgrade3);
        package.Write(current.Title2);
        package.Write(current.Description2);
        package.Write(current.Title3);
        package.Write(current.Description3);
        package.Write(current.WispTower);
        package.Write(current.MarbleSection);
        package.Write(current.FarmingSection);
        package.Write(current.DemistingSection);
        package.Write(current.MarbleYield);
        package.Write(current.TowerRecipe);
        package.Write(current.TowerMultiplier);
        package.Write(current.LightIntensity);
        rpc.Invoke(SettingsRpc, package);
    }

    /// <summary>
    /// Only the server sends. Peers still waiting for Hello, rejected peers and dropped peers are
    /// skipped.
    /// </summary>
    private void BroadcastSettings()
    {
        if (!network || !network.IsServer() || connections.Count == 0)
            return;
        foreach (KeyValuePair<ZRpc, Connection> pair in connections)
            if (VersionMatches(pair.Value.Version) && !pair.Value.Rejected && pair.Key.IsConnected())
                SendSettings(pair.Key);
    }

    /// <summary>
    /// Accepted only from a verified server connection. Packets outside 15 to 32768 bytes, with a
    /// different protocol, or with bytes left over after the last field are refused. The Settings
    /// constructor also throws on out-of-range values, and every failure ends in FailClient with
    /// the exception text.
    /// </summary>
    private void ReceiveSettings(ZRpc rpc, ZPackage data)
    {
        if (!IsServerConnection(rpc))
            return;
        Connection connection = connections[rpc];
        if (!VersionMatches(connection.Version) || connection.Rejected) return;
        try
        {
            if (data == null || data.Size() < 15 || data.Size() > 32768 || data.ReadInt() != Protocol)
                throw new FormatException("Invalid settings packet or protocol.");
            Settings received = new(data.ReadBool(), data.ReadBool(), data.ReadBool(), data.ReadBool(),
                data.ReadString(), data.ReadString(), data.ReadString(), data.ReadString(), data.ReadString(), data.ReadString(),
                data.ReadBool(), data.ReadBool(), data.ReadBool(), data.ReadBool(), data.ReadSingle(), data.ReadString(),
                data.ReadSingle(), data.ReadSingle());
            if (data.GetPos() != data.Size())
                throw new FormatException("Unexpected data in settings packet.");
            settings.Receive(received);
            LogSettings();
        }
        catch (Exception exception)
        {
            FailClient(ModName + " " + PluginVersion + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Called once per second from Update. Dropped RPCs are only queued for removal. A server
    /// rejects peers that have not sent Hello after 30 seconds, and a client fails if its server
    /// has not delivered settings within 30 seconds. For example, a rejection at t=100 sets CloseAt
    /// to 102, so the peer is disconnected at the first sweep at or after 102.
    /// </summary>
    private void PumpConnections(float now)
    {
        if (connections.Count == 0)
            return;
        removedConnections.Clear();
        bool server = network.IsServer();
        foreach (KeyValuePair<ZRpc, Connection> pair in connections)
        {
            Connection connection = pair.Value;
            if (!pair.Key.IsConnected())
            {
                removedConnections.Add(pair.Key);
                continue;
            }
            if (server && !connection.Rejected && connection.Version == null &&
                now - connection.StartedAt > 30f)
                Reject(pair.Key, connection, Requirement(null));
            else if (!server && connection.Peer.m_server && !settingsReady &&
                connectionError == null && now - connection.StartedAt > 30f)
                FailClient("The server did not complete the MistlandsControl " + PluginVersion + " handshake.");
            if (connection.Rejected && now >= connection.CloseAt)
            {
                network.Disconnect(connection.Peer);
                removedConnections.Add(pair.Key);
            }
        }
        foreach (ZRpc rpc in removedConnections)
            connections.Remove(rpc);
        removedConnections.Clear();
    }

    /// <summary>
    /// Runs first so the handshake handlers exist before other patches or the game use the peer.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class NewConnection
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ZNet __instance, ZNetPeer peer) => Instance?.RegisterConnection(__instance, peer);
    }

    /// <summary>
    /// When no plugin instance exists, the prefix returns true and the game proceeds unchecked.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    private static class PeerInfo
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ZRpc rpc) => Instance == null || Instance.GatePeerInfo(rpc);
    }

    /// <summary>
    /// Replaces the game's text only for this mod's own version error, leaving other connection
    /// errors untouched.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    private static class ShowError
    {
        private static void Postfix(FejdStartup __instance)
        {
            if (connectionError == null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.ErrorVersion)
                return;
            TMP_Text text = ErrorText.GetValue(__instance) as TMP_Text;
            if (text != null)
                text.text = connectionError;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class NetworkAwake
    {
        private static void Postfix(ZNet __instance) => Instance?.BeginNetwork(__instance);
    }

    /// <summary>
    /// Resets only when the ZNet being shut down is the tracked one, which also clears its
    /// connections.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class NetworkShutdown
    {
        private static void Postfix(ZNet __instance)
        {
            if (Instance != null && ReferenceEquals(Instance.network, __instance))
                Instance.BeginNetwork(null);
        }
    }

    /// <summary>
    /// The side holding authority publishes settings; a client connected to a server is not the
    /// authority after BeginNetwork.
    /// </summary>
    private bool authority => !settings.Client;
    private bool settingsReady => settings.Ready;

    /// <summary>
    /// Throwing here aborts Awake before Instance, settings or any patch exist. An incompatible
    /// game build therefore leaves the mod inactive instead of partly patched.
    /// </summary>
    private static void ValidateApi()
    {
        WisplightItems.ValidateApi();
        WisplightEffects.ValidateApi();
        WispTowerPieces.ValidateApi();
        FarmingPaint.ValidateApi();
        if (ConnectionStatus == null || ConnectionStatus.FieldType != typeof(ZNet.ConnectionStatus) ||
            ErrorText == null ||
            AccessTools.Field(typeof(MineRock5), "m_nview")?.FieldType != typeof(ZNetView) ||
            AccessTools.Field(typeof(Destructible), "m_nview")?.FieldType != typeof(ZNetView) ||
            AccessTools.Field(typeof(Destructible), "m_spawnWhenDestroyed")?.FieldType != typeof(GameObject) ||
            AccessTools.Field(typeof(Player), "m_placementGhost")?.FieldType != typeof(GameObject))
            throw new MissingMemberException("This Valheim build is incompatible with MistlandsControl.");
        MethodInfo damage = AccessTools.Method(typeof(MineRock5), "DamageArea",
            new[] { typeof(int), typeof(HitData) });
        if (damage == null || damage.ReturnType != typeof(bool) ||
            AccessTools.Method(typeof(Destructible), "Destroy",
                new[] { typeof(HitData) }) == null ||
            AccessTools.Method(typeof(Player), "UpdatePlacementGhost",
                new[] { typeof(bool) }) == null ||
            AccessTools.Method(typeof(Heightmap), nameof(Heightmap.GetVegetationMask),
                new[] { typeof(Vector3) }) == null ||
            AccessTools.Method(typeof(ZNet), "OnNewConnection",
                new[] { typeof(ZNetPeer) }) == null ||
            AccessTools.Method(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) }) == null)
            throw new MissingMethodException("This Valheim build is incompatible with MistlandsControl.");
    }

    /// <summary>
    /// Order matters here. Validation comes first, and settings must exist before the handlers
    /// subscribe. SectionPatches applies the lasting patches and then Refresh sets the groups.
    /// BeginNetwork picks up a ZNet that may already exist.
    /// </summary>
    private void Awake()
    {
        ValidateApi();
        Instance = this;
        settings = new LiveConfig(Config);
        settings.AuthorityChanged += Changed;
        settings.Refresh += QueueWisplight;
        wisplights = new WisplightItems(Paths.ConfigPath);
        towers = new WispTowerPieces();
        harmony = new HarmonyLib.Harmony(Guid);
        sections = new SectionPatches(harmony);
        sections.Refresh();
        BeginNetwork(ZNet.instance);
        Logger.LogInfo(ModName + " " + PluginVersion + " loaded.");
    }

    internal static void Warn(string message) => Instance?.Logger.LogWarning(message);
    internal static void MiningInfo(string message) => Instance?.Logger.LogInfo(message);
    /// <summary>
    /// Settings change; the broadcast happens on a later Update, subject to the throttle.
    /// </summary>
    private void Changed() => dirty = true;
    internal void QueueWisplight() => wisplightDirty = true;

    /// <summary>
    /// Does nothing for the same instance. Otherwise it unregisters the handlers from the old
    /// connections and forgets them. The error text is kept when the network goes to null, so the
    /// menu can still show it. SetClient receives false before the real value, so each change
    /// passes through the non-client state.
    /// </summary>
    private void BeginNetwork(ZNet value)
    {
        if (ReferenceEquals(network, value))
            return;
        foreach (ZRpc rpc in connections.Keys)
        {
            rpc.Unregister(HelloRpc);
            rpc.Unregister(SettingsRpc);
            rpc.Unregister(RejectedRpc);
        }
        connections.Clear();
        network = value;
        if (value != null)
            connectionError = null;
        MarbleDrops.Clear();
        FarmingRules.Clear();
        dirty = false;
        nextPublish = nextPeerCheck = 0f;
        settings.SetClient(false);
        settings.SetClient(value != null && !value.IsServer());
    }

    /// <summary>
    /// BeginNetwork runs every frame, which catches ZNet changes the patches did not report.
    /// </summary>
    private void Update()
    {
        BeginNetwork(ZNet.instance);
        settings.PollFile(Time.realtimeSinceStartup);
        if (WisplightEffects.Enabled && wisplights != null && wisplights.PollIcons(Time.realtimeSinceStartup))
            wisplightDirty = true;
        if (wisplightDirty)
        {
            wisplightDirty = false;
            sections?.Refresh();
            bool wisplightEnabled = WisplightEffects.Enabled;
            bool towerEnabled = WispTowerPieces.Enabled;
            // A feature's registration also runs on the first refresh after it is switched off, so
            // the previous registration can be undone.
            if (firstRefresh || wisplightEnabled || wasWisplightEnabled)
                wisplights?.RegisterDB(ObjectDB.instance);
            string recipe = settings.Current.TowerRecipe;
            // A changed recipe forces tower registration even while the tower is disabled.
            if (firstRefresh || towerEnabled || wasTowerEnabled || towerRecipeApplied != recipe)
            {
                towers?.Register(ZNetScene.instance, ObjectDB.instance, false);
                towers?.Refresh();
            }
            towerRecipeApplied = recipe;
            wasWisplightEnabled = wisplightEnabled;
            wasTowerEnabled = towerEnabled;
            firstRefresh = false;
            FarmingPaint.RefreshLoadedTerrain();
        }
        if (!network)
            return;
        float now = Time.realtimeSinceStartup;
        // Broadcasts are throttled to at most four per second. For example, a change at t=10.0
        // sends at once and sets nextPublish to 10.25, so a change at 10.1 waits until 10.25.
        if (dirty && authority && now >= nextPublish)
        {
            dirty = false;
            nextPublish = now + .25f;
            BroadcastSettings();
        }
        if (now >= nextPeerCheck)
        {
            nextPeerCheck = now + 1f;
            PumpConnections(now);
        }
    }

    private void LogSettings()
    {
        Settings current = settings.Current;
        // The suffix shows whether these values came from this machine or are locked by the
        // server.
        Logger.LogInfo("Enable Mod=" + current.Enabled + "; Black Marble Enable Section=" + current.MarbleSection + "; Mine from any stone=" + current.MarbleDrops + "; Black Marble Yield=" + current.MarbleYield + "; Cultivate Enable Section=" + current.FarmingSection + "; Allow cultivation everywhere=" + current.Farming + "; Wisplight Enable Section=" + current.Wisplight + "; De-Misting Items Enable Section=" + current.DemistingSection + "; Wisp Tower=" + current.WispTower + "; Demist Multiplier=" + current.TowerMultiplier + "; Light Intensity=" + current.LightIntensity + (authority ? " (local/server settings)" : " (server locked)"));
    }

    /// <summary>
    /// BeginNetwork(null) unregisters the RPC handlers while settings still exist. The core patches
    /// are then removed by UnpatchSelf, and the feature groups, which use their own Harmony ids,
    /// are removed by disposing sections.
    /// </summary>
    private void OnDestroy()
    {
        if (settings != null)
        {
            BeginNetwork(null);
            settings.AuthorityChanged -= Changed;
            settings.Refresh -= QueueWisplight;
            settings.Dispose();
        }
        wisplights?.Dispose();
        towers?.Dispose();
        sections?.Dispose();
        WisplightEffects.Restore();
        harmony?.UnpatchSelf();
        if (Instance == this)
            Instance = null;
    }
}

/// <summary>
/// Each feature group owns a Harmony instance with its own id, so switching a group off with
/// UnpatchSelf removes only that group's patches.
/// </summary>
internal sealed class SectionPatches : IDisposable
{
    private bool wisplightActive;

    private sealed class Group
    {
        private readonly HarmonyLib.Harmony harmony;
        private readonly Type[] types;
        private bool active;
        internal Group(string name, params Type[] patches)
        {
            harmony = new HarmonyLib.Harmony(Plugin.Guid + "." + name);
            types = patches;
        }
        /// <summary>
        /// Calling Set with the current state does nothing, so Refresh can run on every settings
        /// change without patching twice.
        /// </summary>
        internal void Set(bool enabled)
        {
            if (active == enabled)
                return;
            if (enabled)
                foreach (Type type in types)
                    harmony.CreateClassProcessor(type).Patch();
            else
                harmony.UnpatchSelf();
            active = enabled;
        }
    }

    private readonly Group mining = new(
        "Mining", typeof(MinedSection), typeof(WholeRock), typeof(LegacyMinedSection));
    private readonly Group yield = new(
        "Yield",
        typeof(MarbleSectionYield), typeof(MarbleLegacyYield),
        typeof(MarbleDestroyedYield), typeof(MarbleStructureYield));
    private readonly Group farming = new(
        "Farming",
        typeof(CultivatePlacement), typeof(CultivableMistlandsGround),
        typeof(CompiledCultivationPaint), typeof(LegacyCultivationPaint),
        typeof(SavedCultivationPaint));
    private readonly Group wisplight = new(
        "Wisplight",
        typeof(WisplightEffectUpdate));

    /// <summary>
    /// The core patches are applied once and stay until the plugin's own Harmony is unpatched. They
    /// are every non-public nested Plugin type that has a HarmonyPatch attribute, plus a fixed
    /// list.
    /// </summary>
    internal SectionPatches(HarmonyLib.Harmony core)
    {
        foreach (Type type in typeof(Plugin).GetNestedTypes(BindingFlags.NonPublic))
            if (Attribute.IsDefined(type, typeof(HarmonyPatch)))
                core.CreateClassProcessor(type).Patch();
        foreach (Type type in new[]
                 {
                     typeof(SaveLocalPreferences), typeof(ReloadLocalPreferences),
                     typeof(WisplightDatabaseAwake), typeof(WisplightDatabaseCopy), typeof(WisplightSceneAwake),
                     typeof(WisplightInventoryLoad), typeof(WisplightTranslation), typeof(WisplightDemisterAwake),
                     typeof(WispTowerPlacement)
                 })
            core.CreateClassProcessor(type).Patch();
    }

    /// <summary>
    /// Everything is off until LiveConfig reports Ready with Enabled set; Defaults are used only
    /// when no LiveConfig exists. A yield of exactly 1 leaves the yield group off.
    /// WisplightEffects.Refresh runs only when the wisplight state actually changes.
    /// </summary>
    internal void Refresh()
    {
        LiveConfig shared = LiveConfig.Instance;
        bool enabled = shared is { Ready: true, Current.Enabled: true };
        Settings current = shared?.Current ?? Settings.Defaults;
        mining.Set(enabled && current.MarbleSection && current.MarbleDrops);
        yield.Set(enabled && current.MarbleSection && current.MarbleYield != 1f);
        farming.Set(enabled && current.FarmingSection && current.Farming);
        wisplight.Set(enabled && current.Wisplight);
        if (!enabled || !current.FarmingSection || !current.Farming)
            FarmingRules.Clear();
        bool wisplightEnabled = enabled && current.Wisplight;
        if (wisplightEnabled != wisplightActive)
        {
            wisplightActive = wisplightEnabled;
            WisplightEffects.Refresh();
        }
    }

    public void Dispose()
    {
        mining.Set(false);
        yield.Set(false);
        farming.Set(false);
        wisplight.Set(false);
    }
}

/// <summary>
/// Holds one immutable, validated set of values. The constructor throws a FormatException for
/// anything out of range, which is how both file input and network packets get checked.
/// </summary>
internal sealed class Settings
{
    internal readonly bool Enabled;
    internal readonly bool MarbleDrops;
    internal readonly bool Farming;
    internal readonly bool Wisplight;
    internal readonly bool WispTower;
    internal readonly bool MarbleSection;
    internal readonly bool FarmingSection;
    internal readonly bool DemistingSection;
    internal readonly float MarbleYield;
    internal readonly float TowerMultiplier;
    internal readonly float LightIntensity;
    internal readonly string TowerRecipe;
    internal readonly string Upgrade2;
    internal readonly string Upgrade3;
    internal readonly string Title2;
    internal readonly string Description2;
    internal readonly string Title3;
    internal readonly string Description3;
    internal const string DefaultTitle2 = "Energized Wisplight";
    internal const string DefaultTitle3 = "Ancient Wisplight";
    internal const string DefaultDescription2 = "An energized wisplight that pushes the mist back twice as far.";
    internal const string DefaultDescription3 = "An ancient wisplight that pushes the mist back three times as far.";
    internal static readonly Settings Defaults = new(
        true, true, true, true,
        UpgradeRecipe.Level2Default, UpgradeRecipe.Level3Default,
        DefaultTitle2, DefaultDescription2, DefaultTitle3, DefaultDescription3, true,
        true, true, true, 1f, WispTowerPieces.DefaultRecipe, 5f, 1f);

    internal Settings(bool enabled, bool marbleDrops, bool farming = true, bool wisplight = true,
        string upgrade2 = UpgradeRecipe.Level2Default, string upgrade3 = UpgradeRecipe.Level3Default,
        string title2 = DefaultTitle2, string description2 = DefaultDescription2,
        string title3 = DefaultTitle3, string description3 = DefaultDescription3, bool wispTower = true,
        bool marbleSection = true, bool farmingSection = true, bool demistingSection = true,
        float marbleYield = 1f, string towerRecipe = WispTowerPieces.DefaultRecipe,
        float towerMultiplier = 5f, float lightIntensity = 1f)
    {
        // Each recipe is validated with a flag for whether its feature is active.
        UpgradeRecipe.Validate(upgrade2, enabled && wisplight);
        UpgradeRecipe.Validate(upgrade3, enabled && wisplight);
        ValidateText(title2, 128, true);
        ValidateText(title3, 128, true);
        ValidateText(description2, 2048, false);
        ValidateText(description3, 2048, false);
        // Each float range rejects NaN and infinity: yield 1 to 10, multiplier 1 to 10, light
        // intensity 0 to 3.
        if (float.IsNaN(marbleYield) || float.IsInfinity(marbleYield) || marbleYield < 1f || marbleYield > 10f)
            throw new FormatException("Black Marble Yield must be between 1 and 10.");
        if (float.IsNaN(towerMultiplier) || float.IsInfinity(towerMultiplier) || towerMultiplier < 1f || towerMultiplier > 10f)
            throw new FormatException("Demist Multiplier must be between 1 and 10.");
        UpgradeRecipe.Validate(towerRecipe, enabled && demistingSection && wispTower);
        if (float.IsNaN(lightIntensity) || float.IsInfinity(lightIntensity) || lightIntensity < 0f || lightIntensity > 3f)
            throw new FormatException("Light Intensity must be between 0 and 3.");
        Enabled = enabled;
        MarbleDrops = marbleDrops;
        Farming = farming;
        Wisplight = wisplight;
        WispTower = wispTower;
        MarbleSection = marbleSection;
        FarmingSection = farmingSection;
        DemistingSection = demistingSection;
        MarbleYield = marbleYield;
        TowerRecipe = towerRecipe;
        TowerMultiplier = towerMultiplier;
        LightIntensity = lightIntensity;
        Upgrade2 = upgrade2;
        Upgrade3 = upgrade3;
        Title2 = title2;
        Description2 = description2;
        Title3 = title3;
        Description3 = description3;
    }

    /// <summary>
    /// Compares all eighteen fields; strings are compared by value and floats with exact equality.
    /// </summary>
    internal bool Same(Settings other) =>
        other != null && Enabled == other.Enabled && MarbleDrops == other.MarbleDrops &&
        Farming == other.Farming && Wisplight == other.Wisplight &&
        WispTower == other.WispTower && Upgrade2 == other.Upgrade2 && Upgrade3 == other.Upgrade3 &&
        Title2 == other.Title2 && Description2 == other.Description2 &&
        Title3 == other.Title3 && Description3 == other.Description3 &&
        MarbleSection == other.MarbleSection && FarmingSection == other.FarmingSection &&
        DemistingSection == other.DemistingSection && MarbleYield == other.MarbleYield &&
        TowerRecipe == other.TowerRecipe &&
        TowerMultiplier == other.TowerMultiplier && LightIntensity == other.LightIntensity;

    private static void ValidateText(string text, int max, bool title)
    {
        // Titles must contain non-whitespace text and be at most 128 characters. Descriptions may
        // be empty but not null, and may be up to 2048 characters.
        if (text == null || text.Length > max || (title && string.IsNullOrWhiteSpace(text)))
            throw new FormatException("Wisplight titles must be nonempty and at most 128 characters; descriptions at most 2048 characters.");
    }
}
