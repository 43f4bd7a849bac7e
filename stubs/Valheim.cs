// Stand-in for Valheim: the player, pieces, items and a plain, flat world.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    /// <summary>
    /// Prints to the console; the game shows the text on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine(msg);
}

public class Player : Character
{
    public enum PlacementStatus { Valid, Invalid }
    public enum RequirementMode { CanBuild, IsKnown }
    public static Player m_localPlayer;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public float m_deepSnowBuildHeight = 1f;
    public bool m_noPlacementCost;
    public ZSyncAnimation m_zanim = new();
    public ItemDrop.ItemData m_rightItem;
    public readonly Dictionary<string, int> m_inventory = new();
    public readonly HashSet<string> m_knownRecipes = new();
    private readonly long m_playerID = Random.Shared.NextInt64();
    public SeasonalItemGroup CurrentSeason => null;
    public long GetPlayerID() => m_playerID;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public bool NoCostCheat() => m_noPlacementCost;
    public void UpdatePlacementGhost(bool flashGuardStone) { }
    public void FaceLookDirection() { }
    public void AddKnownStation(CraftingStation station) { }
    public void UpdateAvailablePiecesList() => m_rightItem?.m_shared.m_buildPieces?.UpdateAvailable(m_knownRecipes);
    public bool HaveRequirements(Piece piece, RequirementMode mode) => mode == RequirementMode.IsKnown
        ? m_knownRecipes.Contains(piece.m_name)
        : piece.m_resources.All(r => m_inventory.GetValueOrDefault(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    public void HammerAttack(Piece piece)
    {
        if (!PlacePiece(piece) || NoCostCheat()) return;
        foreach (var r in piece.m_resources) m_inventory[r.m_resItem.m_itemData.m_shared.m_name] -= r.m_amount;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece)
    {
        Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }
    [Flags] public enum UsageTagFlags { None, SinglePlayerOnly }
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
        public bool m_recover;
    }
    public string m_name = "", m_description = "", m_dlc = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public bool m_enabled = true, m_canBeRemoved = true, m_repairPiece, m_removePiece, m_harvest, m_waterPiece, m_cultivatedGroundOnly, m_vegetationGroundOnly,
        m_requireDeepSnow, m_clipEverything, m_allowedInDungeons, m_allowedInDeepSnow, m_onlyInTeleportArea, m_noInWater, m_groundOnly, m_groundPiece, m_noClipping;
    public ZNetView m_mustConnectTo;
    public List<Piece> m_blockingPieces = new();
    public Heightmap.Biome m_onlyInBiome;
    public CraftingStation m_craftingStation;
    public float m_spaceRequirement;
    public long m_creator;
    public void GetSnapPoints(List<Transform> points) => points.AddRange(transform.Where(t => t.CompareTag("snappoint")));
    public void SetCreator(long uid, string platformUser) => m_creator = uid;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public List<Piece> m_availablePieces = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipes) =>
        m_availablePieces = m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => knownRecipes.Contains(p.m_name)).ToList();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public class ItemData
    {
        public SharedData m_shared = new();
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
            public Attack m_attack = new();
        }
    }
}

public class Attack { public string m_attackAnimation = "swing"; }
public class ZSyncAnimation { public void SetTrigger(string name) { } }
public class SeasonalItemGroup { public List<GameObject> Pieces = new(); }
public class MessageHud { public enum MessageType { Center = 2 } }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_namedPrefabs.GetValueOrDefault(name.GetStableHashCode());
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZNetView : MonoBehaviour { public bool IsValid() => gameObject.activeInHierarchy; }

public enum GlobalKeys { NoBuildCost, AllPiecesUnlocked, DungeonBuild, NoWorkbench }

public class ZoneSystem
{
    public static ZoneSystem instance = new();
    /// <summary>
    /// One flat ground height and no terrain: GetGroundHeight always reports this value and
    /// IsZoneLoaded is always true, unlike the game's varied, streamed world.
    /// </summary>
    public float m_waterLevel = 30f, m_groundHeight = 30f;
    public HashSet<GlobalKeys> m_globalKeys = new();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool GetGroundHeight(Vector3 p, out float height) { height = m_groundHeight; return true; }
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, DeepNorth = 64 }
    /// <summary>
    /// Every point is in the Meadows here and there is no heightmap; in the game the biome depends
    /// on the place.
    /// </summary>
    public static Biome FindBiome(Vector3 point) => Biome.Meadows;
    public static Heightmap FindHeightmap(Vector3 point) => null;
    public float GetCultivationMask(Vector3 point) => 0f;
}

public class EffectArea : MonoBehaviour
{
    public enum Type { Teleport = 64 }
    public static EffectArea IsPointInsideArea(Vector3 point, Type type) => null;
}

public class Location : MonoBehaviour { public static bool IsInsideNoBuildLocation(Vector3 point) => false; }
public class EnvMan { public static EnvMan instance = new(); public bool CheckInteriorBuildingOverride() => false; }
public class DLCMan { public static DLCMan instance = new(); public bool IsDLCInstalled(string name) => false; }

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public void Setup(string name) { }
    /// <summary>
    /// Access is always granted here; the game refuses building inside a ward the player is not
    /// permitted in.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) => true;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    /// <summary>
    /// No crafting station is ever found in this stub, whereas the game searches placed stations in
    /// range.
    /// </summary>
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range) => null;
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) => null;
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

public interface IPlaced { void OnPlaced(); }
public class WearNTear : MonoBehaviour { public void OnPlaced() { } }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class TerrainOp : MonoBehaviour { }

/// <summary>
/// Returns text unchanged, so tokens such as $item_hammer are not translated as the game would.
/// </summary>
public class Localization { public static Localization instance = new(); public string Localize(string text) => text; }
public class Game { public static Game instance = new(); public PlayerProfile GetPlayerProfile() => new(Player.m_localPlayer.name); }
public record PlayerProfile(string Name) { public string GetName() => Name; }

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Split('(')[0];
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text) => text.Aggregate(5381, (hash, c) => unchecked(hash * 33 ^ c));
}

namespace Splatform
{
    public static class PlatformManager { public static DistributionPlatform DistributionPlatform { get; } = new(); }
    public class DistributionPlatform { public LocalUser LocalUser { get; } = new(); }
    public class LocalUser { public string PlatformUserID => Environment.UserName; }
}
