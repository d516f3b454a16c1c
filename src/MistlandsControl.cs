/*
 * Adds a Wisp Tower build piece, made by setting a copy of the large Dvergr demister prefab on
 * three stacked Black Marble column copies, and parses the "Item[amount],Item[amount]" text used
 * for its materials. WispTowerPieces is the central object: Register builds the prefab once under
 * a hidden root, then on each call updates the torch radius, materials, enabled flag and its
 * entries in the Hammer's piece table and the network scene. Refresh pushes live configuration to
 * every tracked WispTowerRadius and WispTowerLighting, which register themselves through the
 * static Instance. Dispose undoes all of this. A Harmony prefix on Player.TryPlacePiece refuses
 * placement of the tower whenever CanBuild is false.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MistlandsControl
{
    /// <summary>
    /// Checks and parses material text of the form "Name[amount],Name[amount]" into an ordered list
    /// of item names and counts.
    /// </summary>
    internal static class UpgradeRecipe
    {
        internal const string Level2Default = "Demister[1],Wisp[1],Silver[2]";
        internal const string Level3Default = "dbmc_wisp2[1],Wisp[2],Silver[4]";
        /// <summary>
        /// MaxLength caps the whole text in both Validate and Parse. MaxIngredients caps the number
        /// of comma-separated entries.
        /// </summary>
        internal const int MaxLength = 2048;
        internal const int MaxIngredients = 32;
        /// <summary>
        /// Item names may not contain line breaks or '='.
        /// </summary>
        private static readonly char[] InvalidNameCharacters =
            new char[] { '\r', '\n', '=' };

        /// <summary>
        /// Null or overlong text is rejected even when the setting is disabled. The full parse runs
        /// only when enabled, so a disabled setting may hold malformed text that fits the length
        /// limit.
        /// </summary>
        internal static void Validate(string text, bool enabled)
        {
            if (text == null || text.Length > MaxLength)
                throw new FormatException(
                    "Custom recipe must be at most " + MaxLength +
                    " characters.");
            if (enabled) Parse(text);
        }

        /// <summary>
        /// Entries keep their input order. For example, "Wisp[5], Eitr[10]" yields ("Wisp",5) then
        /// ("Eitr",10). The first bad entry throws FormatException, and nothing partial is
        /// returned.
        /// </summary>
        internal static Ingredient[] Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text) ||
                text.Length > MaxLength)
                throw new FormatException(
                    "Custom recipe requires " +
                    "Item1[amount],Item2[amount] entries.");
            // The text is split on every comma before any checks. A trailing comma therefore
            // produces an empty entry, which fails the bracket check below.
            string[] parts = text.Split(',');
            if (parts.Length > MaxIngredients)
                throw new FormatException(
                    "Custom recipe supports at most " +
                    MaxIngredients + " ingredients.");
            Ingredient[] result = new Ingredient[parts.Length];
            HashSet<string> names =
                new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // open <= 0 rejects entries with no '[' and entries with an empty name such as
                // "[5]". The other checks require exactly one '[' and a single ']' as the last
                // character, so "Wisp[5]x" and "Wisp[[5]" both fail.
                int open = part.IndexOf('[');
                if (open <= 0 ||
                    !part.EndsWith("]", StringComparison.Ordinal) ||
                    part.IndexOf('[', open + 1) >= 0 ||
                    part.IndexOf(']') != part.Length - 1)
                    throw new FormatException(
                        "Invalid custom recipe entry: " + part +
                        ". Use Item[amount].");
                // Whitespace around the name is trimmed, so "Wisp [5]" gives "Wisp".
                string name = part.Substring(0, open).Trim();
                int amount;
                // The amount is the text between the brackets. For "Wisp[5]", open is 4 and the
                // length is 7, so Substring(5, 1) gives "5". NumberStyles.None accepts digits
                // only, with no sign or separators. Overflow fails TryParse, and zero fails the
                // amount < 1 test. Names longer than 128 characters are also rejected.
                if (name.Length == 0 ||
                    name.Length > 128 ||
                    name.IndexOfAny(InvalidNameCharacters) >= 0 ||
                    !int.TryParse(part.Substring(
                        open + 1, part.Length - open - 2).Trim(),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out amount) || amount < 1)
                    throw new FormatException(
                        "Custom recipe amounts must be positive whole " +
                        "numbers; use exact item prefab names.");
                // Duplicates are detected with ordinal comparison, so "wisp" and "Wisp" count as
                // different items.
                if (!names.Add(name))
                    throw new FormatException(
                        "Duplicate custom recipe item: " + name);
                result[i] = new Ingredient(name, amount);
            }
            return result;
        }

        /// <summary>
        /// One parsed entry: an exact item prefab name and a positive count.
        /// </summary>
        internal struct Ingredient
        {
            internal readonly string Prefab;
            internal readonly int Amount;
            internal Ingredient(string prefab, int amount)
            {
                Prefab = prefab;
                Amount = amount;
            }
        }
    }

    /// <summary>
    /// Rebuilds a tower prefab instance so that its original parts sit on top of three stacked
    /// copies of the column prefab, and adds snap points along the stack.
    /// </summary>
    internal static class WispTowerGeometry
    {
        internal const string ColumnName = "blackmarble_column_1";

        /// <summary>
        /// Column height is taken from the vertical spread of the column's snap points, scaled by
        /// its local Y scale. For example, snaps at local y -0.5 and 0.5 with scale 2 give low -1,
        /// high 1 and height 2.
        /// </summary>
        internal static void Build(GameObject tower, GameObject columnSource)
        {
            List<Transform> snaps = new List<Transform>();
            float low = float.PositiveInfinity;
            float high = float.NegativeInfinity;
            for (int i = 0; i < columnSource.transform.childCount; i++)
            {
                Transform child = columnSource.transform.GetChild(i);
                if (!child.CompareTag("snappoint")) continue;
                snaps.Add(child);
                float y = child.localPosition.y *
                    columnSource.transform.localScale.y;
                low = Mathf.Min(low, y);
                high = Mathf.Max(high, y);
            }
            // This falls back to mesh bounds when there were no snap points (low stays infinite)
            // or their spread is at most 0.01. The nested if throws only when that fallback also
            // fails. On success, the fallback overwrites low and high.
            if (high - low <= 0.01f || float.IsInfinity(low))
                if (!MeshExtent(columnSource, out low, out high))
                    throw new InvalidOperationException(
                        "Small Black Marble column geometry could not be measured.");
            // The height is checked again because either source can produce it.
            float height = high - low;
            if (height <= 0.01f || float.IsNaN(height) ||
                float.IsInfinity(height))
                throw new InvalidOperationException(
                    "Small Black Marble column height is invalid.");

            // The children are collected before reparenting, because SetParent removes each child
            // from tower.transform and would shift the indices of a loop over childCount.
            List<Transform> existing = new List<Transform>();
            for (int i = 0; i < tower.transform.childCount; i++)
                existing.Add(tower.transform.GetChild(i));
            // The new container is created after the snapshot, so it is not moved into itself.
            GameObject top = new GameObject("DvergrMistTowerTop");
            top.transform.SetParent(tower.transform, false);
            foreach (Transform child in existing)
                child.SetParent(top.transform, false);

            // Each root collider is recreated on the raised container by copying a fixed set of
            // properties through reflection. Names the collider's type lacks return null and are
            // skipped, so a BoxCollider gets center and size while a MeshCollider gets sharedMesh
            // and convex. The original is destroyed immediately so no collider remains at ground
            // level.
            Collider[] colliders = tower.GetComponents<Collider>();
            foreach (Collider source in colliders)
            {
                Component target = top.AddComponent(source.GetType());
                foreach (string name in new string[] {
                    "sharedMesh", "convex", "center", "size", "radius",
                    "height", "direction", "isTrigger", "sharedMaterial",
                    "cookingOptions", "enabled", "contactOffset" })
                {
                    PropertyInfo property =
                        source.GetType().GetProperty(name);
                    if (property != null && property.CanRead &&
                        property.CanWrite)
                        property.SetValue(
                            target, property.GetValue(source, null), null);
                }
                UnityEngine.Object.DestroyImmediate(source);
            }
            // The container is raised by three column heights. With height 2, it sits at y 6, on
            // top of the third column.
            top.transform.localPosition =
                new Vector3(0f, height * 3f, 0f);

            // The LOD reference point moves by the same offset so LOD switching follows the raised
            // parts, and the bounds are recomputed.
            LODGroup lod = tower.GetComponent<LODGroup>();
            if (lod)
            {
                lod.localReferencePoint += top.transform.localPosition;
                lod.RecalculateBounds();
            }

            // Local positions of the snap points created so far. Snap reads this list to skip
            // points that coincide.
            List<Vector3> added = new List<Vector3>();
            for (int tier = 0; tier < 3; tier++)
            {
                GameObject column = UnityEngine.Object.Instantiate(
                    columnSource, tower.transform, false);
                column.name = "BlackMarbleColumn" + (tier + 1);
                // Placing the copy at tier * height - low puts its bottom at tier * height. With
                // low -1 and height 2, tier 0 sits at y 1 with its base at 0, and tier 1 sits at y
                // 3 with its base at 2.
                column.transform.localPosition =
                    new Vector3(0f, tier * height - low, 0f);
                column.transform.localRotation = Quaternion.identity;
                // Scripts and rigidbodies are stripped from each copy, leaving meshes, colliders
                // and other non-script components as part of the tower.
                foreach (MonoBehaviour behaviour in
                    column.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (Rigidbody body in
                    column.GetComponentsInChildren<Rigidbody>(true))
                    UnityEngine.Object.DestroyImmediate(body);
                // Each snap point of the source column is mapped into tower space for this tier.
                // Points shared by adjacent tiers are collapsed by Snap.
                foreach (Transform source in snaps)
                {
                    Vector3 point = tower.transform.InverseTransformPoint(
                        column.transform.TransformPoint(
                            source.localPosition));
                    Snap(tower, added, point);
                }
                column.SetActive(true);
            }
            // Adds centre-line snap points at each tier boundary. With height 2, these are y 0, 2,
            // 4 and 6.
            for (int level = 0; level <= 3; level++)
                Snap(tower, added,
                    new Vector3(0f, level * height, 0f));
            // Every collider, including those on the column copies and the raised container, takes
            // the tower's layer. Register sets that layer to "piece" before calling Build.
            foreach (Collider collider in
                tower.GetComponentsInChildren<Collider>(true))
                collider.gameObject.layer = tower.layer;
        }

        /// <summary>
        /// A point within 0.01 units of an existing one (squared distance under 0.0001) is ignored.
        /// Names are numbered by list size, so they run snap_tower_1, snap_tower_2 and so on.
        /// </summary>
        private static void Snap(GameObject tower,
            List<Vector3> positions, Vector3 position)
        {
            foreach (Vector3 existing in positions)
                if ((existing - position).sqrMagnitude < 0.0001f) return;
            positions.Add(position);
            GameObject point = new GameObject(
                "snap_tower_" + positions.Count);
            point.tag = "snappoint";
            point.transform.SetParent(tower.transform, false);
            point.transform.localPosition = position;
        }

        /// <summary>
        /// Measures the column's vertical extent from all mesh bounds, in the same scaled units as
        /// the snap measurement. It returns false when there are no meshes or the extent has zero
        /// height.
        /// </summary>
        private static bool MeshExtent(GameObject column, out float bottom,
            out float top)
        {
            bottom = float.PositiveInfinity;
            top = float.NegativeInfinity;
            foreach (MeshFilter filter in
                column.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh) continue;
                Bounds bounds = filter.sharedMesh.bounds;
                // The three low bits of i choose min or max per axis, covering all eight corners.
                // For example, i = 5 (binary 101) gives max x, min y and max z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = new Vector3(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                    float y = column.transform.InverseTransformPoint(
                        filter.transform.TransformPoint(point)).y *
                        column.transform.localScale.y;
                    bottom = Mathf.Min(bottom, y);
                    top = Mathf.Max(top, y);
                }
            }
            return !float.IsInfinity(bottom) && top > bottom;
        }
    }

    /// <summary>
    /// Scales a tower's lights by the configured intensity and restores their native intensity on
    /// removal. The arrays are public fields, so Unity copies them into each instantiated tower,
    /// with references remapped to the clone's own lights.
    /// </summary>
    public sealed class WispTowerLighting : MonoBehaviour
    {
        /// <summary>
        /// A private LightFlicker field. ValidateApi checks that it exists and is a float.
        /// </summary>
        private static readonly FieldInfo FlickerBase =
            AccessTools.Field(typeof(LightFlicker), "m_baseIntensity");
        public Light[] NativeLights;
        public float[] NativeIntensities;
        public LightFlicker[] Flickers;
        private WispTowerPieces registry;
        /// <summary>
        /// Set writes the flicker base intensity only once this component's Start has run.
        /// </summary>
        private bool started;

        /// <summary>
        /// Runs on the prefab before activation to record each light's intensity and its
        /// LightFlicker. Flickering lights get a WispTowerLightStart helper that calls Apply again
        /// when that light starts.
        /// </summary>
        internal void Prepare()
        {
            NativeLights = gameObject.GetComponentsInChildren<Light>(true);
            NativeIntensities = new float[NativeLights.Length];
            Flickers = new LightFlicker[NativeLights.Length];
            for (int i = 0; i < NativeLights.Length; i++)
            {
                NativeIntensities[i] = NativeLights[i].intensity;
                Flickers[i] = NativeLights[i].GetComponent<LightFlicker>();
                if (!Flickers[i]) continue;
                WispTowerLightStart start =
                    NativeLights[i].GetComponent<WispTowerLightStart>() ??
                    NativeLights[i].gameObject.AddComponent<
                        WispTowerLightStart>();
                start.Controller = this;
            }
        }

        /// <summary>
        /// Registers with the current WispTowerPieces so that Refresh reaches this tower, then
        /// applies the multiplier at once.
        /// </summary>
        private void Awake()
        {
            registry = WispTowerPieces.Instance;
            if (registry != null) registry.Add(this);
            Apply();
        }

        private void Start()
        {
            started = true;
            Apply();
        }

        /// <summary>
        /// Uses the configured intensity while the feature is enabled, otherwise the native
        /// intensity.
        /// </summary>
        internal void Apply()
        {
            Set(WispTowerPieces.Enabled ?
                LiveConfig.Instance.Current.LightIntensity : 1f);
        }

        /// <summary>
        /// Every light gets native intensity times the multiplier; for example, 2 × 0.5 gives 1.
        /// For a flickering light, only the flicker's base is changed, and the light is written
        /// directly just when the multiplier is zero or the flicker is disabled. Without the arrays
        /// from Prepare, nothing is done.
        /// </summary>
        private void Set(float multiplier)
        {
            if (NativeLights == null || NativeIntensities == null ||
                Flickers == null) return;
            for (int i = 0; i < NativeLights.Length; i++)
            {
                Light light = NativeLights[i];
                if (!light) continue;
                float native = NativeIntensities[i] * multiplier;
                LightFlicker flicker = Flickers[i];
                if (flicker)
                {
                    if (started) FlickerBase.SetValue(flicker, native);
                    if (multiplier == 0f || !flicker.enabled)
                        light.intensity = native;
                }
                else light.intensity = native;
            }
        }

        internal void Restore()
        {
            Set(1f);
        }

        /// <summary>
        /// Lights return to native intensity before the tower leaves the registry.
        /// </summary>
        private void OnDestroy()
        {
            Restore();
            if (registry != null) registry.Remove(this);
        }

        /// <summary>
        /// Throws when the flicker base field cannot be used, so the caller can refuse to run
        /// against an incompatible game build.
        /// </summary>
        internal static void ValidateApi()
        {
            if (FlickerBase == null ||
                FlickerBase.FieldType != typeof(float))
                throw new MissingMemberException(
                    "Wisp Tower light flicker API is incompatible with " +
                    "this Valheim build.");
        }
    }

    /// <summary>
    /// Sits on each flickering light and calls the controller's Apply again from that light's own
    /// Start.
    /// </summary>
    public sealed class WispTowerLightStart : MonoBehaviour
    {
        public WispTowerLighting Controller;
        private void Start()
        {
            if (Controller != null) Controller.Apply();
        }
    }

    /// <summary>
    /// Builds, registers and tracks the Wisp Tower piece. The constructor makes the newest object
    /// the static Instance, and Dispose clears Instance only when this object still holds it.
    /// </summary>
    internal sealed class WispTowerPieces : IDisposable
    {
        internal const string PrefabName = "dbmc_wisp_tower";
        internal const string SourceName = "dverger_demister_large";
        internal const string TorchName = "piece_groundtorch_mist";
        internal const string DefaultRecipe =
            "Wisp[5],Eitr[10],BlackMarble[30]";
        internal const string StoneName = "stone_wall_1x1";
        /// <summary>
        /// Lists all instance fields of Piece except the network view, the list index and the
        /// creator fields. CopyTorchSettings copies these fields from the native torch.
        /// </summary>
        private static readonly FieldInfo[] PieceSettings = PrefabSettings();

        private static FieldInfo[] PrefabSettings()
        {
            List<FieldInfo> result = new List<FieldInfo>();
            foreach (FieldInfo field in typeof(Piece).GetFields(
                BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic))
                if (field.Name != "m_nview" &&
                    field.Name != "m_myListIndex" &&
                    !field.Name.StartsWith(
                        "m_creator", StringComparison.Ordinal))
                    result.Add(field);
            return result.ToArray();
        }
        /// <summary>
        /// These are ZNetScene's private name-hash dictionary and Player's parameterless build-list
        /// refresh. Both are checked by ValidateApi.
        /// </summary>
        private static readonly FieldInfo SceneHashes =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo RefreshPieces =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList",
                Type.EmptyTypes);
        internal static WispTowerPieces Instance;
        private readonly GameObject root;
        private GameObject prefab;
        private Piece piece;
        /// <summary>
        /// lastError stops the same warning from repeating. materialsRecipe holds the text behind
        /// the current resources. available records whether the last Register succeeded.
        /// </summary>
        private string lastError;
        private string materialsRecipe;
        private bool available;
        /// <summary>
        /// These record every table and scene the prefab was added to, so Dispose can remove it
        /// from each of them.
        /// </summary>
        private readonly List<PieceTable> tables = new List<PieceTable>();
        private readonly List<ZNetScene> scenes = new List<ZNetScene>();
        private readonly HashSet<WispTowerRadius> radii =
            new HashSet<WispTowerRadius>();
        private readonly HashSet<WispTowerLighting> lights =
            new HashSet<WispTowerLighting>();

        /// <summary>
        /// The native Wisp Torch's mist radius. Tower fields are set to this value times the tower
        /// multiplier.
        /// </summary>
        internal float TorchRadius { get; private set; }

        internal static bool Enabled
        {
            get
            {
                return LiveConfig.Instance != null &&
                    LiveConfig.Instance.Ready &&
                    LiveConfig.Instance.Current.Enabled &&
                    LiveConfig.Instance.Current.DemistingSection &&
                    LiveConfig.Instance.Current.WispTower;
            }
        }
        /// <summary>
        /// Enabled alone is not enough; the last registration must also have succeeded.
        /// </summary>
        internal static bool CanBuild
        {
            get
            {
                return Enabled && Instance != null && Instance.available;
            }
        }

        /// <summary>
        /// The root is inactive and survives scene loads, so the prefab copy built under it stays
        /// inactive in the hierarchy and remains available across scenes.
        /// </summary>
        internal WispTowerPieces()
        {
            root = new GameObject("MistlandsControl_TowerPrefab");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            Instance = this;
        }

        /// <summary>
        /// Strips one "(Clone)" suffix (7 characters), so both "dbmc_wisp_tower" and
        /// "dbmc_wisp_tower(Clone)" match. Null gives false.
        /// </summary>
        internal static bool IsTower(string name)
        {
            if (name != null && name.EndsWith(
                "(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - 7);
            return name == PrefabName;
        }

        /// <summary>
        /// Safe to call repeatedly: the prefab is built on the first successful call only, and
        /// later calls update the radius, materials, enabled flag and registrations. With before
        /// set, the scene hash dictionary is left alone and failures are not reported.
        /// </summary>
        internal void Register(ZNetScene scene, ObjectDB db, bool before)
        {
            if (!scene || !db) return;
            ItemDrop hammer =
                db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
            PieceTable table = hammer == null ?
                null : hammer.m_itemData.m_shared.m_buildPieces;
            if (!table) return;
            try
            {
                GameObject nativeTorch = table.m_pieces.Find(
                    p => p && p.name == TorchName);
                Piece nativePiece = nativeTorch ?
                    nativeTorch.GetComponent<Piece>() : null;
                if (!nativePiece)
                    throw new InvalidOperationException(
                        "Native Wisp Torch build piece was not found.");
                float radius = NativeRadius(nativeTorch);
                if (radius <= 0f || float.IsNaN(radius) ||
                    float.IsInfinity(radius))
                    throw new InvalidOperationException(
                        "Native Wisp Torch mist-clearing radius was " +
                        "not found.");
                // Without live configuration, the default recipe is used.
                string text = LiveConfig.Instance?.Current.TowerRecipe ??
                    DefaultRecipe;
                Piece.Requirement[] resources;
                // While disabled, an existing piece with unchanged text keeps its resources. If
                // resolving fails while disabled, it falls back to the current resources, or to
                // the default recipe when there is no piece yet. While enabled, a failure reaches
                // the outer catch and makes the tower unavailable.
                if (!Enabled && piece && materialsRecipe == text)
                    resources = piece.m_resources;
                else
                    try { resources = Materials(db, text); }
                    catch when (!Enabled) {
                        resources = piece ? piece.m_resources
                            : Materials(db, DefaultRecipe);
                    }
                // The prefab is built only once. After a failed attempt, prefab stays null and the
                // next call tries again.
                if (!prefab)
                {
                    GameObject source = scene.m_prefabs.Find(
                        p => p && p.name == SourceName) ??
                        scene.GetPrefab(SourceName);
                    // The column is searched for in the Hammer table first, then in the scene
                    // list, then by scene lookup.
                    GameObject column = table.m_pieces.Find(
                        p => p && p.name == WispTowerGeometry.ColumnName) ??
                        scene.m_prefabs.Find(
                            p => p && p.name == WispTowerGeometry.ColumnName) ??
                        scene.GetPrefab(WispTowerGeometry.ColumnName);
                    if (!column)
                        throw new InvalidOperationException(
                            "Native Small Black Marble column was not found.");
                    if (!source ||
                        !source.GetComponent<ZNetView>() ||
                        !source.GetComponent<WearNTear>() ||
                        NativeRadius(source) <= 0f)
                        throw new InvalidOperationException(
                            "The large Dvergr mist tower prefab was not " +
                            "found or has no mist field.");
                    // Refuses to build when the scene already lists another object under the
                    // tower's name.
                    if (scene.m_prefabs.Find(
                        p => p && p.name == PrefabName))
                        throw new InvalidOperationException(
                            "Another prefab already uses " + PrefabName + ".");
                    int layer = LayerMask.NameToLayer("piece");
                    if (layer < 0)
                        throw new InvalidOperationException(
                            "Native building collision layer was not found.");
                    // The copy is made under the inactive root, so it does not become a live
                    // object while it is reshaped.
                    GameObject instance = UnityEngine.Object.Instantiate(
                        source, root.transform, false);
                    try
                    {
                        instance.name = PrefabName;
                        instance.layer = layer;
                        WispTowerGeometry.Build(instance, column);
                        piece = instance.GetComponent<Piece>() ??
                            instance.AddComponent<Piece>();
                        CopyTorchSettings(piece, nativePiece);
                        GameObject stone = table.m_pieces.Find(
                            p => p && p.name == StoneName) ??
                            scene.GetPrefab(StoneName);
                        CopyStoneEffects(
                            piece,
                            instance.GetComponent<WearNTear>(), stone);
                        WispTowerLighting lighting =
                            instance.AddComponent<WispTowerLighting>();
                        lighting.Prepare();
                        instance.SetActive(true);
                        prefab = instance;
                    }
                    catch {
                        UnityEngine.Object.Destroy(instance);
                        piece = null;
                        throw;
                    }
                }
                TorchRadius = radius;
                // The old resources are compared before being overwritten, so the build menu
                // refreshes only on a real change.
                bool resourceChanged = !SameMaterials(
                    piece.m_resources, resources);
                piece.m_resources = resources;
                materialsRecipe = text;
                bool enabledChanged = piece.m_enabled != Enabled;
                piece.m_enabled = Enabled;
                bool added = !table.m_pieces.Contains(prefab);
                if (added) table.m_pieces.Add(prefab);
                if (!tables.Contains(table)) tables.Add(table);
                if (!scenes.Contains(scene)) scenes.Add(scene);
                if (!scene.m_prefabs.Contains(prefab))
                    scene.m_prefabs.Add(prefab);
                if (!before)
                {
                    // After the scene has set up its hash table, the tower's name hash is added. A
                    // different object already under that hash throws instead of being replaced.
                    Dictionary<int, GameObject> hashes =
                        (Dictionary<int, GameObject>)SceneHashes.GetValue(
                            scene);
                    int hash = PrefabName.GetStableHashCode();
                    GameObject existing;
                    if (hashes.TryGetValue(hash, out existing) &&
                        !ReferenceEquals(existing, prefab))
                        throw new InvalidOperationException(
                            "Prefab hash collision for " +
                            PrefabName + ".");
                    hashes[hash] = prefab;
                }
                // The local build menu is refreshed only when something visible to it changed.
                if (added || enabledChanged || resourceChanged) RefreshBuildMenu();
                available = true;
                lastError = null;
            }
            catch (Exception error) {
                available = false;
                if (piece) piece.m_enabled = false;
                if (!before && lastError != error.Message)
                    Plugin.Warn("Wisp Tower unavailable: " + error.Message);
                if (!before) lastError = error.Message;
            }
        }

        /// <summary>
        /// Copies every listed torch field, then gives the target its own blocking list so the two
        /// pieces do not share it. Afterwards it sets the tower's name and description and clears
        /// the crafting station, upgrade and ground-placement flags.
        /// </summary>
        internal static void CopyTorchSettings(Piece target, Piece torch)
        {
            foreach (FieldInfo field in PieceSettings)
                field.SetValue(target, field.GetValue(torch));
            target.m_blockingPieces = torch.m_blockingPieces == null ?
                new List<Piece>() :
                new List<Piece>(torch.m_blockingPieces);
            target.m_name = "Wisp Tower";
            target.m_description =
                "A wisp tower on three Black Marble columns that pushes " +
                "back the mist.";
            target.m_craftingStation = null;
            target.m_isUpgrade = false;
            target.m_groundOnly = false;
            target.m_groundPiece = false;
        }

        /// <summary>
        /// Takes the place, hit, destroyed and switch effects from the 1x1 stone wall. It throws
        /// when that wall or its WearNTear is missing.
        /// </summary>
        internal static void CopyStoneEffects(Piece piece, WearNTear wear,
            GameObject stone)
        {
            Piece wall = stone ? stone.GetComponent<Piece>() : null;
            WearNTear wallWear = stone ?
                stone.GetComponent<WearNTear>() : null;
            if (!wall || !wallWear)
                throw new InvalidOperationException(
                    "Native 1x1 Stone wall effects were not found.");
            piece.m_placeEffect = CopyEffects(wall.m_placeEffect);
            wear.m_hitEffect = CopyEffects(wallWear.m_hitEffect);
            wear.m_destroyedEffect =
                CopyEffects(wallWear.m_destroyedEffect);
            wear.m_switchEffect = CopyEffects(wallWear.m_switchEffect);
        }

        /// <summary>
        /// Returns a new list with a copied array, so adding or removing entries on one list does
        /// not change the other. A null source gives an empty list.
        /// </summary>
        private static EffectList CopyEffects(EffectList source)
        {
            return new EffectList {
                m_effectPrefabs = source == null ||
                    source.m_effectPrefabs == null ?
                    new EffectList.EffectData[0] :
                    (EffectList.EffectData[])
                        source.m_effectPrefabs.Clone() };
        }

        /// <summary>
        /// Resolves each parsed name through ObjectDB into a requirement with a fixed amount, no
        /// per-level amount and recovery on deconstruction. An unknown item name throws.
        /// </summary>
        private static Piece.Requirement[] Materials(
            ObjectDB db, string text)
        {
            UpgradeRecipe.Ingredient[] parsed = UpgradeRecipe.Parse(text);
            Piece.Requirement[] result = new Piece.Requirement[parsed.Length];
            for (int i = 0; i < parsed.Length; i++)
            {
                ItemDrop item = db.GetItemPrefab(
                    parsed[i].Prefab)?.GetComponent<ItemDrop>();
                if (!item)
                    throw new InvalidOperationException(
                        "Missing Wisp Tower material: " +
                        parsed[i].Prefab + ".");
                result[i] = new Piece.Requirement {
                    m_resItem = item,
                    m_amount = parsed[i].Amount,
                    m_amountPerLevel = 0,
                    m_recover = true };
            }
            return result;
        }

        /// <summary>
        /// Order-sensitive: two lists with the same items in a different order count as changed.
        /// Only the item and the amount are compared.
        /// </summary>
        private static bool SameMaterials(Piece.Requirement[] left,
            Piece.Requirement[] right)
        {
            if (left == right) return true;
            if (left == null || right == null || left.Length != right.Length)
                return false;
            for (int i = 0; i < left.Length; i++)
                if (left[i].m_resItem != right[i].m_resItem ||
                    left[i].m_amount != right[i].m_amount)
                    return false;
            return true;
        }

        /// <summary>
        /// Takes the largest end range among the force fields on Demister objects, or 0 when there
        /// are none.
        /// </summary>
        private static float NativeRadius(GameObject value)
        {
            float radius = 0f;
            foreach (Demister demister in
                value.GetComponentsInChildren<Demister>(true))
            {
                ParticleSystemForceField field =
                    demister.GetComponent<ParticleSystemForceField>();
                if (field && field.endRange > radius)
                    radius = field.endRange;
            }
            return radius;
        }

        /// <summary>
        /// Brings the enabled flag in line with the configuration and the last registration, then
        /// reapplies the radius and light multipliers to every tracked tower.
        /// </summary>
        internal void Refresh()
        {
            if (piece)
            {
                bool desired = Enabled && available;
                if (piece.m_enabled != desired)
                {
                    piece.m_enabled = desired;
                    RefreshBuildMenu();
                }
            }
            foreach (WispTowerRadius radius in radii)
                if (radius) radius.Apply();
            foreach (WispTowerLighting lighting in lights)
                if (lighting) lighting.Apply();
        }

        /// <summary>
        /// Does nothing when there is no local player.
        /// </summary>
        private static void RefreshBuildMenu()
        {
            if (Player.m_localPlayer)
                RefreshPieces.Invoke(Player.m_localPlayer, null);
        }

        /// <summary>
        /// Hooks a demister's force field only on objects whose network parent carries the tower
        /// name, and only once Register has found a torch radius. An existing WispTowerRadius is
        /// reused.
        /// </summary>
        internal static void Attach(Demister demister,
            ParticleSystemForceField field)
        {
            WispTowerPieces owner = Instance;
            if (owner == null || !demister || !field ||
                owner.TorchRadius <= 0f) return;
            ZNetView view = demister.GetComponentInParent<ZNetView>();
            if (!view || !IsTower(view.gameObject.name)) return;
            WispTowerRadius component =
                demister.GetComponent<WispTowerRadius>() ??
                demister.gameObject.AddComponent<WispTowerRadius>();
            component.Initialize(field, owner);
            owner.radii.Add(component);
        }

        internal void Remove(WispTowerRadius radius)
        {
            radii.Remove(radius);
        }

        internal void Add(WispTowerLighting light)
        {
            lights.Add(light);
        }

        internal void Remove(WispTowerLighting light)
        {
            lights.Remove(light);
        }

        internal static void ValidateApi()
        {
            WispTowerLighting.ValidateApi();
            if (SceneHashes == null || RefreshPieces == null ||
                PieceSettings.Length == 0)
                throw new MissingMemberException(
                    "Wisp Tower build registration is incompatible with " +
                    "this Valheim build.");
        }

        /// <summary>
        /// Puts radii and lights back to their native values before removing the components, takes
        /// the prefab out of every table and scene it was added to, and clears Instance only if this
        /// object is still the registered one.
        /// </summary>
        public void Dispose()
        {
            foreach (WispTowerRadius radius in radii)
            {
                if (!radius) continue;
                radius.Restore();
                UnityEngine.Object.Destroy(radius);
            }
            radii.Clear();
            foreach (WispTowerLighting lighting in lights)
            {
                if (!lighting) continue;
                lighting.Restore();
                UnityEngine.Object.Destroy(lighting);
            }
            lights.Clear();
            // The prefab is removed by reference from every recorded table.
            foreach (PieceTable table in tables)
                if (table) table.m_pieces.Remove(prefab);
            foreach (ZNetScene scene in scenes)
                if (scene && prefab)
                    WisplightItems.Remove(SceneHashes, scene,
                        scene.m_prefabs, prefab);
            if (root) UnityEngine.Object.Destroy(root);
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }

    /// <summary>
    /// Holds a tower field's radius at TorchRadius times the configured multiplier; with a radius
    /// of 6 and a multiplier of 3, the field gets 18. While disabled it uses TorchRadius itself,
    /// and only Restore brings back the radius captured at Initialize.
    /// </summary>
    public sealed class WispTowerRadius : MonoBehaviour
    {
        private ParticleSystemForceField field;
        private WispTowerPieces registry;
        private float originalRadius;

        internal void Initialize(ParticleSystemForceField value,
            WispTowerPieces owner)
        {
            // Later calls are ignored, so originalRadius keeps the first value seen.
            if (field) return;
            field = value;
            registry = owner;
            originalRadius = value.endRange;
            Apply();
        }

        internal void Apply()
        {
            if (field && registry != null)
                field.endRange = registry.TorchRadius * (
                    WispTowerPieces.Enabled ?
                    LiveConfig.Instance.Current.TowerMultiplier : 1f);
        }

        internal void Restore()
        {
            if (field) field.endRange = originalRadius;
        }

        /// <summary>
        /// This only unregisters the component; the radius is left as it is.
        /// </summary>
        private void OnDestroy()
        {
            if (registry != null) registry.Remove(this);
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece",
        new Type[] { typeof(Piece) })]
    internal static class WispTowerPlacement
    {
        // Lets any other piece, or a buildable tower, go through to the original method. Otherwise
        // it reports failure and skips the original method.
        private static bool Prefix(Piece __0, ref bool __result)
        {
            if (!__0 ||
                !WispTowerPieces.IsTower(__0.gameObject.name) ||
                WispTowerPieces.CanBuild)
                return true;
            __result = false;
            return false;
        }
    }
}
