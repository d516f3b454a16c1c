// Stand-in for the game's items, databases and crafting: ObjectDB, ZNetScene, ItemDrop, Inventory,
// Recipe, Localization and the prefab hash that ties them together.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit FNV-1a hash of the text, the same on every machine and run.</summary>
    public static int GetStableHashCode(this string text)
    {
        // The game's own stable hash uses a different formula, so hashes from this stub do not
        // equal the game's. Lookups work here only because both sides hash names with this method.
        uint hash = 2166136261;
        foreach (char c in text)
            hash = (hash ^ c) * 16777619;
        return (int)hash;
    }

    /// <summary>The prefab name behind an instance's name: every "(Clone)" removed.</summary>
    public static string PrefabName(this string name) => name.Replace("(Clone)", "");
}

public class ZDO
{
    private readonly int m_prefab;
    /// <summary>
    /// Every ZDO here starts owned by this peer, and only SetOwner changes that. In the game,
    /// ownership follows the network.
    /// </summary>
    private bool m_owner = true;
    public ZDO(int prefab) => m_prefab = prefab;
    public int GetPrefab() => m_prefab;
    public bool IsOwner() => m_owner;
    public void SetOwner(bool owner) => m_owner = owner;
}

/// <summary>A networked object: its ZDO carries the prefab hash and who owns it (this peer, here).</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO(name.PrefabName().GetStableHashCode());
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab)
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>Takes the other database's items and recipes, as a new world's database does from the menu's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item)
                m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>Every item lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();

    private void Awake()
    {
        m_itemData.m_dropPrefab ??= ObjectDB.instance?.GetItemPrefab(name.PrefabName());
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Spawns each listed item as its own drop at the point.</summary>
    public static void DropItems(List<GameObject> items, Vector3 point)
    {
        foreach (GameObject item in items)
            Drop(item, 1, point);
    }

    public static void Drop(GameObject item, int stack, Vector3 point)
    {
        if (!item || stack <= 0)
            return;
        GameObject drop = Instantiate(item, point, Quaternion.identity);
        drop.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public ItemType m_itemType = ItemType.Material;
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
        public StatusEffect m_equipStatusEffect;

        public enum ItemType { Material = 1, Utility = 18, Tool = 19 }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        // This always appends a new entry holding the full amount. It applies no grid, no stack
        // limit and no merging into a like stack, all of which the game's inventory applies.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        // Each item is written as only its prefab name and stack. The game's format begins with a
        // version and also stores durability, grid position, quality and more.
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            package.Write(item.m_dropPrefab.name);
            package.Write(item.m_stack);
        }
    }

    /// <summary>Reads a saved inventory; an item whose prefab the ObjectDB lacks is dropped from it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = package.ReadString();
            int stack = package.ReadInt();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab)
                AddItem(prefab, stack);
            else
                Console.WriteLine("Inventory: unknown item " + name + " removed");
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>Turns $tokens into the player's language (English here).</summary>
public class Localization
{
    public static Localization instance { get; } = new();
    private readonly Dictionary<string, string> m_translations = new();

    public void AddWord(string key, string value) => m_translations[key] = value;
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", match => Translate(match.Groups[1].Value));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Translate(string word) => m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
}
