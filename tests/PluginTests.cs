// The plugin's jobs, run through World as the game joins them.
using SaveStructure.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own instance and temporary folder, and Dispose unloads the world and deletes
/// that folder; the assembly-wide setting runs tests one at a time because Built reads every Piece
/// in the scene.
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The floor keeps default placement, while the wall sits at offset (0, 1, 2) with the same
    /// quarter turn about Y as QuarterTurn.
    /// </summary>
    private const string Hut = """
        {"Name": "Hut", "Pieces": [{"Prefab": "wood_floor"},
          {"Prefab": "stone_wall", "Position": {"X": 0, "Y": 1, "Z": 2}, "Rotation": {"X": 0, "Y": 0.70710677, "Z": 0, "W": 0.70710677}}]}
        """;
    private static readonly Quaternion QuarterTurn = new(0f, MathF.Sqrt(0.5f), 0f, MathF.Sqrt(0.5f));
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private World world;

    /// <summary>
    /// The files go into the SaveStructure subfolder before the World is constructed, so they are
    /// already on disk when it is created.
    /// </summary>
    private void Load(params (string File, string Json)[] files)
    {
        Directory.CreateDirectory(Path.Combine(folder, "SaveStructure"));
        foreach (var (file, json) in files) File.WriteAllText(Path.Combine(folder, "SaveStructure", file), json);
        world = new World(folder);
    }

    private Piece Structure() => world.Menu().Single(p => p.m_name == "Structure: Hut");
    private static string[] Built() => UnityEngine.Object.FindObjectsOfType<Piece>().Select(p => $"{Utils.GetPrefabName(p.gameObject)} {p.transform.position}").ToArray();
    private string Inventory() => string.Join(", ", world.Player.m_inventory.Select(m => $"{m.Value} {m.Key}"));

    public void Dispose()
    {
        // The null check covers tests that never call Load, such as the Validate test.
        world?.Unload();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void OffersOnlyTheStructuresMadeOfHammerPiecesAndTakesThemBackOnUnload()
    {
        // Besides the valid hut, these files are unparsable JSON, an unknown prefab, and an item
        // prefab that is not a hammer piece.
        Load(("hut.json", Hut), ("broken.json", "{ not json"),
            ("lost.json", """{"Name": "Lost", "Pieces": [{"Prefab": "no_such_piece"}]}"""),
            ("item.json", """{"Name": "Item", "Pieces": [{"Prefab": "Wood"}]}"""));
        // Only Hut is added, after the two built-in hammer pieces.
        Assert.Equal(new[] { "Wood floor", "Stone wall", "Structure: Hut" }, world.Menu().Select(p => p.m_name));
        Assert.Equal(new[] { (6, "Stone"), (3, "Wood") }, Structure().m_resources.Select(r => (r.m_amount, r.m_resItem.m_itemData.m_shared.m_name)));
        world.Unload();
        Assert.Equal(new[] { "Wood floor", "Stone wall" }, world.Menu().Select(p => p.m_name));
    }

    [Fact]
    public void BuildsEveryPieceAtItsTurnedPlaceAndTakesTheSummedMaterials()
    {
        Load(("hut.json", Hut));
        world.Player.m_inventory["Wood"] = 5;
        world.Player.m_inventory["Stone"] = 8;
        world.Place(Structure(), new Vector3(20, 30, 0), QuarterTurn);
        // The wall's offset (0, 1, 2), turned a quarter about Y, becomes (2, 1, 0), so it lands at
        // (20 + 2, 30 + 1, 0).
        Assert.Equal(new[] { "wood_floor (20, 30, 0)", "stone_wall (22, 31, 0)" }, Built());
        // From 5 Wood and 8 Stone, the structure's 3 Wood and 6 Stone leave 2 and 2.
        Assert.Equal("2 Wood, 2 Stone", Inventory());
        world.Place(world.Menu()[0], new Vector3(0, 30, 0), Quaternion.identity);
        // Index 2 is the floor placed after the hut's two pieces.
        Assert.Equal("wood_floor (0, 30, 0)", Built()[2]);
        Assert.Equal("0 Wood, 2 Stone", Inventory());
    }

    [Fact]
    public void BuildsNothingAndTakesNothingWithoutTheMaterialsOrBelowTheWater()
    {
        Load(("hut.json", Hut));
        world.Player.m_inventory["Wood"] = 3;
        world.Player.m_inventory["Stone"] = 5;
        // 5 Stone is one short of the 6 needed.
        world.Place(Structure(), new Vector3(0, 30, 0), Quaternion.identity);
        Assert.Empty(Built());
        world.Player.m_inventory["Stone"] = 6;
        // The Stone now suffices, but a height of 28.5 still builds nothing, and no materials are
        // taken either time.
        world.Place(Structure(), new Vector3(0, 28.5f, 0), Quaternion.identity);
        Assert.Empty(Built());
        Assert.Equal("3 Wood, 6 Stone", Inventory());
    }

    [Fact]
    public void ValidateRefusesNoNameAndMorePiecesThanTheLimit()
    {
        var piece = new SavedPiece { Prefab = "wood_floor" };
        Assert.Contains("no name", Assert.Throws<InvalidOperationException>(() => new Blueprint { Id = "hut", Pieces = { piece } }.Validate(5)).Message);
        Assert.Contains("more than 1", Assert.Throws<InvalidOperationException>(() => new Blueprint { Id = "hut", Name = "Hut", Pieces = { piece, piece } }.Validate(1)).Message);
    }
}
