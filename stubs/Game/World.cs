// Stand-in for the game's content and scenes: the named prefabs the plug-in looks up (built here in
// plain values, with blank placeholder art), the main menu, and entering and leaving a world.
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    private static GameObject content;
    private static readonly List<GameObject> items = new();
    private static readonly List<GameObject> prefabs = new();
    private static readonly List<Recipe> recipes = new();
    private static GameObject scene;

    /// <summary>The main menu: the connect-error screen, and the world's content, made once.</summary>
    public static void MainMenu()
    {
        if (!FejdStartup.instance)
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
        if (content)
            return;
        content = new GameObject("GameContent");
        content.SetActive(false);
        Build();
    }

    /// <summary>
    /// Enters the world as the game does: its ObjectDB wakes (and copies the database it is given),
    /// then ZNetScene, ZNet and the local player at the spawn point.
    /// </summary>
    public static Player Enter(ObjectDB copyFrom = null)
    {
        MainMenu();
        scene = new GameObject("_GameMain");
        scene.SetActive(false);
        ObjectDB db = scene.AddComponent<ObjectDB>();
        db.m_items = new List<GameObject>(items);
        db.m_recipes = new List<Recipe>(recipes);
        ZNetScene netScene = scene.AddComponent<ZNetScene>();
        netScene.m_prefabs = new List<GameObject>(prefabs);
        scene.AddComponent<ZNet>();
        scene.SetActive(true);
        if (copyFrom)
        {
            db.CopyOtherDB(copyFrom);
            Object.Destroy(copyFrom.gameObject);
        }
        GameObject body = new GameObject("Player");
        // The player is set at the middle of the Mistlands band, x = 5 · 100 + 50 = 550. The game
        // instead puts a new character at its start point in the Meadows, not in a chosen biome.
        body.transform.position = WorldGenerator.BiomeCenter(Heightmap.Biome.Mistlands);
        Player.m_localPlayer = body.AddComponent<Player>();
        return Player.m_localPlayer;
    }

    /// <summary>Back to the main menu: the player and the networked scene go; the database is handed back.</summary>
    public static ObjectDB Leave()
    {
        ObjectDB db = ObjectDB.instance;
        if (Player.m_localPlayer)
            Object.Destroy(Player.m_localPlayer.gameObject);
        ZNet.instance?.Shutdown();
        if (scene)
        {
            foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
                Object.Destroy(drop.gameObject);
            // Only ZNet and ZNetScene are removed, and the ObjectDB survives to be handed back.
            // The game leaves a world by loading its start scene, which drops the whole game
            // scene.
            Object.Destroy(scene.GetComponent<ZNet>());
            Object.Destroy(scene.GetComponent<ZNetScene>());
        }
        return db;
    }

    /// <summary>The ground of a biome, loaded: a heightmap at the middle of its band.</summary>
    public static Heightmap LoadTerrain(Heightmap.Biome biome)
    {
        Vector3 center = WorldGenerator.BiomeCenter(biome);
        Heightmap map = Heightmap.FindHeightmap(center);
        if (map)
            return map;
        GameObject ground = new GameObject("Terrain " + biome);
        ground.transform.position = center;
        return ground.AddComponent<Heightmap>();
    }

    private static GameObject Prefab(string name, bool networked = true)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(content.transform, false);
        if (networked)
            prefab.AddComponent<ZNetView>();
        prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        return child;
    }

    private static Sprite Icon(string name)
    {
        return Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }

    private static ItemDrop Item(string name, string title, ItemDrop.SharedData.ItemType type = ItemDrop.SharedData.ItemType.Material)
    {
        ItemDrop item = Prefab(name).AddComponent<ItemDrop>();
        string token = "item_" + name.ToLowerInvariant();
        Localization.instance.AddWord(token, title);
        Localization.instance.AddWord(token + "_description", "A " + title + ".");
        item.m_itemData.m_shared.m_name = "$" + token;
        item.m_itemData.m_shared.m_description = "$" + token + "_description";
        item.m_itemData.m_shared.m_itemType = type;
        item.m_itemData.m_shared.m_icons = new[] { Icon(name) };
        items.Add(item.gameObject);
        return item;
    }

    private static Piece.Requirement[] Cost(params (ItemDrop item, int amount)[] parts)
    {
        var result = new Piece.Requirement[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            result[i] = new Piece.Requirement { m_resItem = parts[i].item, m_amount = parts[i].amount };
        return result;
    }

    private static DropTable Table(int min, int max, params (ItemDrop item, int stackMin, int stackMax, float weight)[] drops)
    {
        var table = new DropTable { m_dropMin = min, m_dropMax = max };
        foreach (var drop in drops)
            table.m_drops.Add(new DropTable.DropData { m_item = drop.item.gameObject, m_stackMin = drop.stackMin, m_stackMax = drop.stackMax, m_weight = drop.weight });
        return table;
    }

    private static Piece Piece(string name, string title, Piece.Requirement[] cost)
    {
        GameObject prefab = Prefab(name);
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        Localization.instance.AddWord("piece_" + name, title);
        piece.m_resources = cost;
        prefab.AddComponent<WearNTear>();
        return piece;
    }

    private static EffectList Effects(string name) =>
        new() { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(name, false) } } };

    private static void Demister(GameObject parent, float radius)
    {
        GameObject field = Child(parent, "demister", new Vector3(0f, 1f, 0f));
        field.AddComponent<ParticleSystemForceField>().endRange = radius;
        field.AddComponent<Demister>();
    }

    private static void Build()
    {
        ItemDrop stone = Item("Stone", "Stone"), grausten = Item("Grausten", "Grausten");
        ItemDrop marble = Item("BlackMarble", "Black marble"), copper = Item("Copper", "Copper");
        ItemDrop wisp = Item("Wisp", "Wisp"), silver = Item("Silver", "Silver"), eitr = Item("Eitr", "Refined eitr");

        // The Wisplight: a utility item whose equip effect keeps a mist ball beside the player.
        GameObject ball = Prefab("demister_ball");
        Demister(ball, 6f);
        var effect = new SE_Demister { name = "Demister", m_ballPrefab = ball };
        ItemDrop wisplight = Item("Demister", "Wisplight", ItemDrop.SharedData.ItemType.Utility);
        wisplight.m_itemData.m_shared.m_equipStatusEffect = effect;
        CraftingStation galdr = Prefab("piece_magetable").AddComponent<CraftingStation>();
        galdr.m_name = "$piece_magetable";
        Localization.instance.AddWord("piece_magetable", "Galdr table");
        recipes.Add(new Recipe { name = "Recipe_Demister", m_item = wisplight, m_craftingStation = galdr, m_resources = Cost((wisp, 1), (silver, 1)) });

        // The Hammer's build table.
        PieceTable hammerTable = Prefab("_HammerPieceTable", false).AddComponent<PieceTable>();
        ItemDrop hammer = Item("Hammer", "Hammer", ItemDrop.SharedData.ItemType.Tool);
        hammer.m_itemData.m_shared.m_buildPieces = hammerTable;
        Piece torch = Piece("piece_groundtorch_mist", "Wisp torch", Cost((wisp, 2), (stone, 2)));
        torch.m_groundOnly = true;
        torch.m_blockingPieces.Add(torch);
        Demister(torch.gameObject, 8f);
        Piece column = Piece("blackmarble_column_1", "Small black marble column", Cost((marble, 2)));
        Child(column.gameObject, "snap_bottom", new Vector3(0f, -1f, 0f)).tag = "snappoint";
        Child(column.gameObject, "snap_top", new Vector3(0f, 1f, 0f)).tag = "snappoint";
        column.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "column", bounds = new Bounds(new Vector3(-0.5f, -1f, -0.5f), new Vector3(0.5f, 1f, 0.5f)) };
        column.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        Piece wall = Piece("stone_wall_1x1", "Stone wall", Cost((stone, 6)));
        wall.m_placeEffect = Effects("vfx_Place_stone_wall_2x1");
        WearNTear wallWear = wall.GetComponent<WearNTear>();
        wallWear.m_hitEffect = Effects("vfx_RockHit");
        wallWear.m_destroyedEffect = Effects("vfx_RockDestroyed");
        wallWear.m_switchEffect = Effects("fx_stone_switch");
        hammerTable.m_pieces.AddRange(new[] { torch.gameObject, column.gameObject, wall.gameObject });

        // The Cultivator's build table: its cultivate ghost paints cleared ground with Cultivate.
        PieceTable cultivatorTable = Prefab("_CultivatorPieceTable", false).AddComponent<PieceTable>();
        ItemDrop cultivator = Item("Cultivator", "Cultivator", ItemDrop.SharedData.ItemType.Tool);
        cultivator.m_itemData.m_shared.m_buildPieces = cultivatorTable;
        GameObject cultivate = Prefab("cultivate_v2", false);
        cultivate.AddComponent<Piece>().m_vegetationGroundOnly = true;
        cultivate.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings { m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Cultivate };
        cultivatorTable.m_pieces.Add(cultivate);

        // The Dvergr mist tower: a wide mist field and two lights, one flickering.
        GameObject tower = Prefab("dverger_demister_large");
        tower.AddComponent<WearNTear>();
        tower.AddComponent<BoxCollider>().size = new Vector3(2f, 6f, 2f);
        tower.AddComponent<LODGroup>();
        Demister(tower, 30f);
        GameObject flame = Child(tower, "light", new Vector3(0f, 5f, 0f));
        flame.AddComponent<Light>().intensity = 2f;
        flame.AddComponent<LightFlicker>();
        Child(tower, "glow", new Vector3(0f, 3f, 0f)).AddComponent<Light>().intensity = 1.5f;

        // Rocks: Mistlands targets, a Stone-only Mistlands rock, exclusions and the Ashlands table.
        Prefab("cliff_mistlands1").AddComponent<MineRock5>().m_dropItems = Table(1, 2, (stone, 4, 8, 1f));
        Prefab("cliff_mistlands1_creep").AddComponent<MineRock5>().m_dropItems = Table(1, 2, (stone, 4, 8, 1f));
        Prefab("rock3_mistlands").AddComponent<MineRock5>().m_dropItems = Table(1, 2, (stone, 4, 8, 1f));
        Prefab("rock1_mistlands").AddComponent<MineRock>().m_dropItems = Table(1, 2, (stone, 4, 8, 1f));
        GameObject whole = Prefab("rock_mistlands1");
        whole.AddComponent<Destructible>();
        whole.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Table(1, 2, (stone, 4, 8, 1f));
        Prefab("MineRock_Copper").AddComponent<MineRock5>().m_dropItems = Table(1, 2, (copper, 2, 4, 1f), (stone, 1, 3, 1f));
        Prefab("cliff_ashlands2_frac").AddComponent<MineRock5>().m_dropItems = Table(2, 3, (stone, 4, 8, 1f), (grausten, 4, 8, 1f));

        // A natural Dvergr piece built of Black Marble.
        Piece ruin = Piece("dvergrprops_blackmarble_pillar", "Black marble pillar", Cost((marble, 6)));
        ruin.m_destroyedLootPrefab = Prefab("dvergr_loot_pile", false);
    }
}
