// Stand-in for the game's world and content, as the game's scene and asset files would hold it:
// the managers (ObjectDB, ZNetScene, ZoneSystem, InventoryGui) with their prefabs, items and recipes,
// one SpawnSystem, and the local player at the origin. Prefabs are assets; art is blank placeholders.
using UnityEngine;

public static class StandInWorld
{
    private const int CharacterLayer = 9;
    private const int PieceLayer = 10;

    /// <summary>Builds the scene and returns the local player.</summary>
    public static Player Create()
    {
        GameObject main = new GameObject("_GameMain");
        // Filled while inactive, so each manager wakes with its content, as a loaded scene does.
        main.SetActive(false);
        ObjectDB db = main.AddComponent<ObjectDB>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<InventoryGui>();

        ItemDrop wood = Item(db, "Wood", "$item_wood", 50);
        ItemDrop stone = Item(db, "Stone", "$item_stone", 50);
        ItemDrop resin = Item(db, "Resin", "$item_resin", 50);
        ItemDrop club = Item(db, "Club", "$item_club", 1);
        ItemDrop torch = Item(db, "Torch", "$item_torch", 1);
        ItemDrop hammer = Item(db, "Hammer", "$item_hammer", 1);
        foreach (string trophy in new[] { "Deer", "Boar", "Neck", "Greydwarf", "Leech" })
            Item(db, "Trophy" + trophy, "$item_trophy_" + trophy.ToLowerInvariant(), 20);

        PieceTable table = new GameObject("_HammerPieceTable", true).AddComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = table;
        BuildPiece(scene, table, "piece_chest_wood", "Chest", Cost(wood, 10)).AddComponent<Container>();
        BuildPiece(scene, table, "wood_wall", "Wood wall", Cost(wood, 2));
        BuildPiece(scene, table, "fire_pit", "Campfire", Cost(stone, 5)).AddComponent<Fireplace>().m_fuelItem = wood;
        BuildPiece(scene, table, "piece_barrel", "Barrel", Cost(wood, 10));

        db.m_recipes.Add(new Recipe { m_item = club, m_resources = new[] { Cost(wood, 6) } });
        db.m_recipes.Add(new Recipe { m_item = torch, m_resources = new[] { Cost(wood, 1), Cost(resin, 2) } });

        SpawnSystemList list = new SpawnSystemList();
        foreach (string creature in new[] { "Deer", "Boar", "Neck", "Greydwarf", "Leech", "Ghost" })
        {
            GameObject prefab = Creature(scene, creature);
            Heightmap.Biome biome = creature == "Greydwarf" ? Heightmap.Biome.BlackForest : creature == "Leech" ? Heightmap.Biome.Swamp : Heightmap.Biome.Meadows;
            if (creature != "Ghost") list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = prefab, m_biome = biome });
        }
        main.SetActive(true);
        new GameObject("SpawnSystem").AddComponent<SpawnSystem>().m_spawnLists.Add(list);

        GameObject playerObject = new GameObject("Player");
        playerObject.layer = CharacterLayer;
        playerObject.AddComponent<SphereCollider>();
        Player player = playerObject.AddComponent<Player>();
        player.m_buildPieces = table;
        Player.m_localPlayer = player;
        return player;
    }

    private static ItemDrop Item(ObjectDB db, string prefabName, string sharedName, int maxStack)
    {
        GameObject prefab = new GameObject(prefabName, true);
        prefab.AddComponent<MeshFilter>();
        prefab.AddComponent<MeshRenderer>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_shared.m_icons = new[] { new Sprite() };
        drop.m_itemData.m_dropPrefab = prefab;
        db.m_items.Add(prefab);
        return drop;
    }

    private static Piece.Requirement Cost(ItemDrop item, int amount)
    {
        return new Piece.Requirement { m_resItem = item, m_amount = amount };
    }

    /// <summary>A networked piece prefab, listed in the hammer's build table.</summary>
    private static GameObject BuildPiece(ZNetScene scene, PieceTable table, string prefabName, string displayName, Piece.Requirement cost)
    {
        GameObject prefab = Networked(scene, prefabName, PieceLayer, 1f);
        prefab.AddComponent<MeshFilter>();
        prefab.AddComponent<MeshRenderer>();
        prefab.AddComponent<WearNTear>();
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = displayName;
        piece.m_resources = new[] { cost };
        table.m_pieces.Add(prefab);
        return prefab;
    }

    private static GameObject Creature(ZNetScene scene, string prefabName)
    {
        GameObject prefab = Networked(scene, prefabName, CharacterLayer, 0.5f);
        prefab.AddComponent<SkinnedMeshRenderer>();
        prefab.AddComponent<Character>().m_name = "$enemy_" + prefabName.ToLowerInvariant();
        return prefab;
    }

    /// <summary>The view comes first, so it has its ZDO when the other components wake.</summary>
    private static GameObject Networked(ZNetScene scene, string prefabName, int layer, float radius)
    {
        GameObject prefab = new GameObject(prefabName, true);
        prefab.layer = layer;
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<SphereCollider>().radius = radius;
        scene.m_prefabs.Add(prefab);
        return prefab;
    }
}
