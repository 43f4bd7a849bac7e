// The game's part: a small world, and the plugin loaded as BepInEx loads it.
using BepInEx;
using SaveStructure;
using UnityEngine;

/// <summary>
/// Builds a scene by hand: inactive item and piece prefabs, a hammer whose piece table lists both
/// pieces, the ZNetScene and ObjectDB registries, a local player holding the hammer, and last the
/// plugin, so that Place drives the calls a hammer swing would.
/// </summary>
public sealed class World
{
    public readonly Player Player;
    public readonly PieceTable Hammer;
    private readonly GameObject loader;

    public World(string configPath)
    {
        // Destroys the root of each active hierarchy already in the process-wide scene before this
        // one is built.
        foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent is null)) UnityEngine.Object.Destroy(root.gameObject);
        // Set before the plugin is added, since its Awake builds the store's folder from this
        // path.
        Paths.ConfigPath = configPath;
        var prefabs = new GameObject("prefabs");
        // An inactive root keeps the prefabs out of FindObjectsOfType and Update; the clones that
        // Instantiate makes have no parent and so are active.
        prefabs.SetActive(false);
        var wood = Item(prefabs, "Wood", "Wood");
        var stone = Item(prefabs, "Stone", "Stone");
        var hammer = Item(prefabs, "Hammer", "$item_hammer");
        Hammer = hammer.gameObject.AddComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = Hammer;
        Hammer.m_pieces.Add(Piece(prefabs, "wood_floor", "Wood floor", (wood, 2)));
        Hammer.m_pieces.Add(Piece(prefabs, "stone_wall", "Stone wall", (stone, 6), (wood, 1)));
        Hammer.m_pieces[1].GetComponent<Piece>().m_noInWater = true;
        var items = new[] { wood.gameObject, stone.gameObject, hammer.gameObject };
        var game = new GameObject("game");
        var scene = game.AddComponent<ZNetScene>();
        // Keys are the stable hash of each prefab name, the same key ZNetScene.GetPrefab computes
        // from a name.
        foreach (var prefab in items.Concat(Hammer.m_pieces)) scene.m_namedPrefabs.Add(prefab.name.GetStableHashCode(), prefab);
        game.AddComponent<ObjectDB>().m_items.AddRange(items);
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.m_rightItem = hammer.m_itemData;
        // Recipes are piece display names, which PieceTable.UpdateAvailable compares with m_name.
        Player.m_knownRecipes.UnionWith(new[] { "Wood floor", "Stone wall" });
        loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<SaveStructurePlugin>();
        // One pass of Update reaches the plugin's Update, which asks the catalog to register; it
        // must come after the plugin is added.
        GameObject.Update();
    }

    public List<Piece> Menu()
    {
        Player.UpdateAvailablePiecesList();
        return Hammer.m_availablePieces;
    }

    /// <summary>
    /// Places as a hammer swing would: a ghost at the target pose marked valid, then HammerAttack,
    /// whose PlacePiece the plugin may take over; the ghost is destroyed afterwards so it does not
    /// stay in the scene.
    /// </summary>
    public void Place(Piece piece, Vector3 position, Quaternion rotation)
    {
        Player.m_placementGhost = UnityEngine.Object.Instantiate(piece.gameObject, position, rotation);
        Player.m_placementStatus = Player.PlacementStatus.Valid;
        Player.HammerAttack(piece);
        UnityEngine.Object.Destroy(Player.m_placementGhost);
    }

    public void Unload() => UnityEngine.Object.Destroy(loader);

    private static ItemDrop Item(GameObject prefabs, string name, string itemName)
    {
        var item = Prefab(prefabs, name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = itemName;
        return item;
    }

    private static GameObject Piece(GameObject prefabs, string name, string pieceName, params (ItemDrop Item, int Amount)[] costs)
    {
        var prefab = Prefab(prefabs, name);
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = pieceName;
        piece.m_resources = costs.Select(c => new Piece.Requirement { m_resItem = c.Item, m_amount = c.Amount }).ToArray();
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<WearNTear>();
        prefab.AddComponent<Collider>();
        prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        return prefab;
    }

    private static GameObject Prefab(GameObject prefabs, string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(prefabs.transform, false);
        return prefab;
    }
}
