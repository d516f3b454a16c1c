using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MistlandsControl
{
    /// <summary>
    /// The level 2 and 3 Wisplights: copies of the Wisplight item prefab with their own names,
    /// recipes and optional icons. They stay registered while the section is off, so saved
    /// inventories keep them; only their recipes stop being craftable.
    /// </summary>
    internal sealed class WisplightItems : IDisposable
    {
        internal const string SourceName = "Demister";
        internal static readonly string[] PrefabNames = { "dbmc_wisp2", "dbmc_wisp3" };
        /// <summary>
        /// The ingredient each level always needs: a Wisplight for level 2, a level 2 for level 3.
        /// </summary>
        private static readonly string[] Required = { SourceName, "dbmc_wisp2" };
        private static readonly FieldInfo ItemHashes =
            AccessTools.Field(typeof(ObjectDB), "m_itemByHash");
        private static readonly FieldInfo SceneHashes =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        internal static WisplightItems Instance;
        private readonly string folder;
        private readonly GameObject root;
        private readonly GameObject[] prefabs = new GameObject[2];
        private readonly string[] lastErrors = new string[2];
        private readonly string[] polled = new string[2];
        private readonly string[] loaded = new string[2];
        private readonly Sprite[] icons = new Sprite[2];
        private readonly List<ObjectDB> databases = new List<ObjectDB>();
        private readonly List<ZNetScene> scenes = new List<ZNetScene>();
        private float nextPoll;

        internal WisplightItems(string configPath)
        {
            folder = configPath;
            for (int i = 0; i < polled.Length; i++)
                polled[i] = Stamp(i);
            root = new GameObject("MistlandsControl_WisplightPrefab");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            Instance = this;
        }

        /// <summary>
        /// The item's name token without its "$"; the description token adds "_description".
        /// </summary>
        internal static string Token(int level)
        {
            return "item_" + PrefabNames[level - 2];
        }

        /// <summary>
        /// Names and descriptions come from the settings in force, so a client shows the server's
        /// texts. Null for any other word.
        /// </summary>
        internal static string Text(string word)
        {
            Settings current = LiveConfig.Instance?.Current ?? Settings.Defaults;
            if (word == Token(2)) return current.Title2;
            if (word == Token(2) + "_description") return current.Description2;
            if (word == Token(3)) return current.Title3;
            if (word == Token(3) + "_description") return current.Description3;
            return null;
        }

        private string IconPath(int index)
        {
            return Path.Combine(folder, PrefabNames[index] + ".png");
        }

        /// <summary>
        /// Write time and size of the icon file, or null when there is none.
        /// </summary>
        private string Stamp(int index)
        {
            FileInfo file = new FileInfo(IconPath(index));
            return file.Exists ?
                file.LastWriteTimeUtc.Ticks + ":" + file.Length : null;
        }

        /// <summary>
        /// Looks at the two icon files at most once a second; true when one appeared, changed or
        /// went away since the last look.
        /// </summary>
        internal bool PollIcons(float now)
        {
            if (now < nextPoll) return false;
            nextPoll = now + 1f;
            bool changed = false;
            for (int i = 0; i < polled.Length; i++)
            {
                string stamp = Stamp(i);
                if (stamp == polled[i]) continue;
                polled[i] = stamp;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// The icon from the file beside the config, read again only when the file changed; the
        /// Wisplight's own icons when there is no readable file.
        /// </summary>
        private Sprite[] Icons(int index, Sprite[] native)
        {
            string stamp = Stamp(index);
            if (stamp != loaded[index])
            {
                loaded[index] = stamp;
                icons[index] = null;
                if (stamp != null)
                {
                    Texture2D texture = new Texture2D(2, 2);
                    texture.name = PrefabNames[index];
                    try
                    {
                        if (texture.LoadImage(File.ReadAllBytes(IconPath(index))))
                            icons[index] = Sprite.Create(texture,
                                new Rect(0f, 0f, texture.width, texture.height),
                                new Vector2(0.5f, 0.5f));
                        else
                            Plugin.Warn("Wisplight icon is not a PNG image: " +
                                IconPath(index));
                    }
                    catch (IOException error)
                    {
                        Plugin.Warn("Wisplight icon could not be read: " +
                            error.Message);
                    }
                }
            }
            return icons[index] ? new Sprite[] { icons[index] } : native;
        }

        /// <summary>
        /// Makes each item once, then puts both items into the database, its name-hash lookup and
        /// the scene, and refreshes their recipes. A db of null does nothing.
        /// </summary>
        internal void RegisterDB(ObjectDB db)
        {
            Register(db, ZNetScene.instance, false);
        }

        /// <summary>
        /// Runs before the scene builds its name-hash table, so with before set only its prefab
        /// list is filled and warnings stay quiet, as in WispTowerPieces.Register.
        /// </summary>
        internal void Register(ObjectDB db, ZNetScene scene, bool before)
        {
            if (!db) return;
            if (!databases.Contains(db)) databases.Add(db);
            GameObject source = db.GetItemPrefab(SourceName);
            ItemDrop native = source ? source.GetComponent<ItemDrop>() : null;
            Recipe nativeRecipe = db.m_recipes.Find(r => r && r.m_item == native);
            for (int i = 0; i < prefabs.Length; i++)
            {
                try
                {
                    if (!native)
                        throw new InvalidOperationException(
                            "Native Wisplight item was not found.");
                    GameObject prefab = Prefab(i, source);
                    ItemDrop item = prefab.GetComponent<ItemDrop>();
                    item.m_itemData.m_shared.m_icons =
                        Icons(i, native.m_itemData.m_shared.m_icons);
                    Add(ItemHashes, db, db.m_items, prefab);
                    if (scene)
                    {
                        if (!scenes.Contains(scene)) scenes.Add(scene);
                        Add(before ? null : SceneHashes, scene, scene.m_prefabs,
                            prefab);
                    }
                    Recipe recipe = db.m_recipes.Find(
                        r => r && r.name == "Recipe_" + PrefabNames[i]);
                    if (!recipe)
                    {
                        recipe = ScriptableObject.CreateInstance<Recipe>();
                        recipe.name = "Recipe_" + PrefabNames[i];
                        recipe.m_enabled = false;
                        db.m_recipes.Add(recipe);
                    }
                    recipe.m_item = item;
                    recipe.m_amount = 1;
                    recipe.m_craftingStation = nativeRecipe ?
                        nativeRecipe.m_craftingStation : null;
                    Refresh(recipe, db, i);
                    lastErrors[i] = null;
                }
                catch (Exception error)
                {
                    // Each distinct error message is logged once per level.
                    if (!before && lastErrors[i] != error.Message)
                        Plugin.Warn(PrefabNames[i] + " unavailable: " +
                            error.Message);
                    if (!before) lastErrors[i] = error.Message;
                }
            }
        }

        /// <summary>
        /// Sets the recipe's requirements from the setting and makes it craftable only while the
        /// section is on. A recipe that cannot be built from the setting is left not craftable.
        /// </summary>
        private static void Refresh(Recipe recipe, ObjectDB db, int index)
        {
            Settings current = LiveConfig.Instance?.Current ?? Settings.Defaults;
            bool enabled = WisplightEffects.Enabled;
            recipe.m_enabled = false;
            string text = index == 0 ? current.Upgrade2 : current.Upgrade3;
            try { recipe.m_resources = Requirements(db, text, Required[index]); }
            catch when (!enabled)
            {
                if (recipe.m_resources == null || recipe.m_resources.Length == 0)
                    recipe.m_resources = Requirements(db, index == 0 ?
                        UpgradeRecipe.Level2Default :
                        UpgradeRecipe.Level3Default, Required[index]);
            }
            recipe.m_enabled = enabled;
        }

        /// <summary>
        /// Parses the recipe text and adds one of the required ingredient when the text omits it.
        /// </summary>
        internal static Piece.Requirement[] Requirements(ObjectDB db,
            string text, string required)
        {
            List<UpgradeRecipe.Ingredient> parsed =
                new List<UpgradeRecipe.Ingredient>(UpgradeRecipe.Parse(text));
            if (!parsed.Exists(p => p.Prefab == required))
                parsed.Add(new UpgradeRecipe.Ingredient(required, 1));
            Piece.Requirement[] result = new Piece.Requirement[parsed.Count];
            for (int i = 0; i < parsed.Count; i++)
            {
                ItemDrop item = db.GetItemPrefab(
                    parsed[i].Prefab)?.GetComponent<ItemDrop>();
                if (!item)
                    throw new InvalidOperationException(
                        "Missing Wisplight recipe item: " + parsed[i].Prefab + ".");
                result[i] = new Piece.Requirement {
                    m_resItem = item,
                    m_amount = parsed[i].Amount,
                    m_amountPerLevel = 0,
                    m_recover = true };
            }
            return result;
        }

        /// <summary>
        /// The item for one level, copied once from the Wisplight under the inactive root, so it
        /// never wakes as a world object.
        /// </summary>
        private GameObject Prefab(int index, GameObject source)
        {
            if (prefabs[index]) return prefabs[index];
            GameObject prefab = UnityEngine.Object.Instantiate(
                source, root.transform, false);
            prefab.name = PrefabNames[index];
            ItemDrop.SharedData shared =
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$" + Token(index + 2);
            shared.m_description = "$" + Token(index + 2) + "_description";
            prefabs[index] = prefab;
            return prefab;
        }

        /// <summary>
        /// Adds the prefab to a list and, when hashes is given, to the name-hash lookup, refusing a
        /// hash that another prefab already holds.
        /// </summary>
        private static void Add(FieldInfo hashes, object owner,
            List<GameObject> list, GameObject prefab)
        {
            if (list.Exists(p => p && p.name == prefab.name &&
                !ReferenceEquals(p, prefab)))
                throw new InvalidOperationException(
                    "Another prefab already uses " + prefab.name + ".");
            if (!list.Contains(prefab)) list.Add(prefab);
            if (hashes == null) return;
            Dictionary<int, GameObject> table =
                (Dictionary<int, GameObject>)hashes.GetValue(owner);
            int hash = prefab.name.GetStableHashCode();
            GameObject existing;
            if (table.TryGetValue(hash, out existing) &&
                !ReferenceEquals(existing, prefab))
                throw new InvalidOperationException(
                    "Prefab hash collision for " + prefab.name + ".");
            table[hash] = prefab;
        }

        /// <summary>
        /// Takes the prefab out of a list and out of the name-hash lookup where it holds its hash;
        /// the Wisp Tower's Dispose uses it too.
        /// </summary>
        internal static void Remove(FieldInfo hashes, object owner,
            List<GameObject> list, GameObject prefab)
        {
            list.Remove(prefab);
            Dictionary<int, GameObject> table =
                (Dictionary<int, GameObject>)hashes.GetValue(owner);
            int hash = prefab.name.GetStableHashCode();
            GameObject existing;
            if (table.TryGetValue(hash, out existing) &&
                ReferenceEquals(existing, prefab))
                table.Remove(hash);
        }

        internal static void ValidateApi()
        {
            if (ItemHashes == null || ItemHashes.FieldType !=
                    typeof(Dictionary<int, GameObject>) ||
                SceneHashes == null || SceneHashes.FieldType !=
                    typeof(Dictionary<int, GameObject>) ||
                AccessTools.Method(typeof(ObjectDB), "Awake",
                    Type.EmptyTypes) == null ||
                AccessTools.Method(typeof(ObjectDB), "CopyOtherDB",
                    new Type[] { typeof(ObjectDB) }) == null ||
                AccessTools.Method(typeof(ZNetScene), "Awake",
                    Type.EmptyTypes) == null ||
                AccessTools.Method(typeof(Inventory), "Load",
                    new Type[] { typeof(ZPackage) }) == null ||
                AccessTools.Method(typeof(Localization), "Translate",
                    new Type[] { typeof(string) }) == null)
                throw new MissingMemberException(
                    "Wisplight item registration is incompatible with " +
                    "this game build.");
        }

        /// <summary>
        /// Takes the items and their recipes out of every database and scene they were added to and
        /// removes the prefabs; clears Instance only if this object is still the registered one.
        /// </summary>
        public void Dispose()
        {
            foreach (ObjectDB db in databases)
            {
                if (!db) continue;
                db.m_recipes.RemoveAll(r => r && Array.Exists(
                    PrefabNames, name => r.name == "Recipe_" + name));
                foreach (GameObject prefab in prefabs)
                    if (prefab) Remove(ItemHashes, db, db.m_items, prefab);
            }
            databases.Clear();
            foreach (ZNetScene scene in scenes)
                foreach (GameObject prefab in prefabs)
                    if (scene && prefab)
                        Remove(SceneHashes, scene, scene.m_prefabs, prefab);
            scenes.Clear();
            if (root) UnityEngine.Object.Destroy(root);
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }

    /// <summary>
    /// Mist radius of the equipped level 2 and 3 Wisplights: their mist ball clears at 2x and 3x
    /// the Wisplight's native radius while the section is on.
    /// </summary>
    internal static class WisplightEffects
    {
        private static readonly FieldInfo Ball =
            AccessTools.Field(typeof(SE_Demister), "m_ballInstance");
        private static readonly FieldInfo Utility =
            AccessTools.Field(typeof(Player), "m_utilityItem");
        /// <summary>
        /// Radius of each demister when it woke, before anything scaled it.
        /// </summary>
        private static readonly Dictionary<ParticleSystemForceField, float> natives =
            new Dictionary<ParticleSystemForceField, float>();
        /// <summary>
        /// The live mist balls of equipped Wisplights, with the level that last scaled them.
        /// </summary>
        private static readonly Dictionary<ParticleSystemForceField, int> balls =
            new Dictionary<ParticleSystemForceField, int>();

        /// <summary>
        /// Must match the Wisplight group's condition in SectionPatches.Refresh.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                return LiveConfig.Instance != null && LiveConfig.Instance.Ready &&
                       LiveConfig.Instance.Current.Enabled &&
                       LiveConfig.Instance.Current.Wisplight;
            }
        }

        internal static void Remember(ParticleSystemForceField field)
        {
            if (!field || natives.ContainsKey(field)) return;
            Prune(natives);
            natives[field] = field.endRange;
        }

        private static void Prune<T>(Dictionary<ParticleSystemForceField, T> table)
        {
            List<ParticleSystemForceField> dead = new List<ParticleSystemForceField>();
            foreach (ParticleSystemForceField key in table.Keys)
                if (!key) dead.Add(key);
            foreach (ParticleSystemForceField key in dead)
                table.Remove(key);
        }

        /// <summary>
        /// The Wisplight level of an item by its name token: 2, 3, or 1 for anything else.
        /// </summary>
        internal static int Level(ItemDrop.ItemData item)
        {
            string name = item?.m_shared?.m_name;
            return name == "$" + WisplightItems.Token(2) ? 2 :
                name == "$" + WisplightItems.Token(3) ? 3 : 1;
        }

        /// <summary>
        /// Scales the mist ball of the wearer's Wisplight by the level of its utility item.
        /// </summary>
        internal static void Apply(Player wearer, GameObject ball)
        {
            if (!wearer || !ball) return;
            int level = Level((ItemDrop.ItemData)Utility.GetValue(wearer));
            foreach (ParticleSystemForceField field in
                ball.GetComponentsInChildren<ParticleSystemForceField>(true))
            {
                Remember(field);
                balls[field] = level;
                Set(field, level);
            }
        }

        private static void Set(ParticleSystemForceField field, int level)
        {
            field.endRange = natives[field] * (Enabled ? level : 1);
        }

        internal static void Refresh()
        {
            Prune(balls);
            foreach (KeyValuePair<ParticleSystemForceField, int> pair in balls)
                Set(pair.Key, pair.Value);
        }

        internal static void Restore()
        {
            Prune(balls);
            foreach (ParticleSystemForceField field in balls.Keys)
                field.endRange = natives[field];
            balls.Clear();
        }

        internal static void ValidateApi()
        {
            if (Ball == null || Ball.FieldType != typeof(GameObject) ||
                Utility == null ||
                Utility.FieldType != typeof(ItemDrop.ItemData) ||
                AccessTools.Method(typeof(SE_Demister), "UpdateStatusEffect",
                    new Type[] { typeof(float) }) == null ||
                AccessTools.Method(typeof(Demister), "Awake",
                    Type.EmptyTypes) == null)
                throw new MissingMemberException(
                    "Wisplight mist radius is incompatible with this " +
                    "game build.");
        }
    }

    [HarmonyPatch(typeof(SE_Demister), "UpdateStatusEffect",
        new Type[] { typeof(float) })]
    internal static class WisplightEffectUpdate
    {
        private static void Postfix(SE_Demister __instance,
            GameObject ___m_ballInstance)
        {
            WisplightEffects.Apply(__instance.m_character, ___m_ballInstance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class WisplightDatabaseAwake
    {
        private static void Postfix(ObjectDB __instance)
        {
            WisplightItems.Instance?.RegisterDB(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class WisplightDatabaseCopy
    {
        private static void Postfix(ObjectDB __instance)
        {
            WisplightItems.Instance?.RegisterDB(__instance);
        }
    }

    /// <summary>
    /// Runs before the scene builds its name-hash table, so saved items and towers find their
    /// prefabs when the world loads.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class WisplightSceneAwake
    {
        private static void Prefix(ZNetScene __instance)
        {
            WisplightItems.Instance?.Register(ObjectDB.instance, __instance, true);
            WispTowerPieces.Instance?.Register(__instance, ObjectDB.instance, true);
        }
    }

    /// <summary>
    /// A saved inventory drops items the database lacks, so the items are registered first.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Load")]
    internal static class WisplightInventoryLoad
    {
        private static void Prefix()
        {
            WisplightItems.Instance?.RegisterDB(ObjectDB.instance);
        }
    }

    [HarmonyPatch(typeof(Localization), "Translate",
        new Type[] { typeof(string) })]
    internal static class WisplightTranslation
    {
        private static bool Prefix(string __0, ref string __result)
        {
            string text = WisplightItems.Text(__0);
            if (text == null) return true;
            __result = text;
            return false;
        }
    }

    /// <summary>
    /// Links tower demisters to the tower radius and records each demister's native radius.
    /// </summary>
    [HarmonyPatch(typeof(Demister), "Awake")]
    internal static class WisplightDemisterAwake
    {
        private static void Postfix(Demister __instance)
        {
            ParticleSystemForceField field =
                __instance.GetComponent<ParticleSystemForceField>();
            WispTowerPieces.Attach(__instance, field);
            WisplightEffects.Remember(field);
        }
    }
}
