// The plugin that BepInEx loads, and its Harmony patches into the game.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace SaveStructure;

[BepInPlugin("savestructure", "SaveStructure", "1.0.0")]
public sealed class SaveStructurePlugin : BaseUnityPlugin
{
    private Harmony harmony;
    internal static SaveStructurePlugin Instance { get; private set; }
    internal ConfigEntry<int> MaxPieces { get; private set; }
    internal BlueprintStore Store { get; private set; }
    internal StructureCatalog Catalog { get; private set; }
    internal SelectionSession Selection { get; private set; }

    /// <summary>
    /// Sets Instance first, since the store logs warnings through it, and patches last, once the
    /// catalog that the patches read exists.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        MaxPieces = Config.Bind("General", "MaxPieces", 500, "The most pieces of one structure.");
        // Structures live in a SaveStructure folder under the config path.
        Store = new BlueprintStore(Path.Combine(Paths.ConfigPath, "SaveStructure"));
        Catalog = new StructureCatalog(this);
        Selection = new SelectionSession();
        harmony = new Harmony("savestructure");
        harmony.PatchAll(typeof(Patches).Assembly);
    }

    private void Update() => Catalog.EnsureRegistered();

    private void OnDestroy()
    {
        // Removes only the patches made under this plugin's Harmony id, before the catalog is
        // disposed.
        harmony.UnpatchAll(harmony.Id);
        Catalog.Dispose();
    }

    internal void Warn(string message) => Logger.LogWarning(message);
    internal void Error(Exception ex) => Logger.LogError(ex);
    /// <summary>
    /// Does nothing when there is no local player or it has been destroyed.
    /// </summary>
    internal static void Tell(string message) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message); }
}

[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// Returning false skips the game's PlacePiece and hands back the builder's result; pieces the
    /// catalog doesn't know return true and are placed normally.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "PlacePiece")]
    private static bool PlacePiece(Player __instance, Piece piece, ref bool __result)
    {
        if (!SaveStructurePlugin.Instance.Catalog.TryGet(piece, out var entry)) return true;
        __result = StructureBuilder.TryBuild(__instance, entry);
        return false;
    }

    /// <summary>
    /// A void prefix never skips the original, so the catalog's names are added to knownRecipes
    /// before the game filters the table.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    private static void UpdateAvailable(PieceTable __instance, HashSet<string> knownRecipes) => SaveStructurePlugin.Instance.Catalog.AddKnownNames(__instance, knownRecipes);
}
