/*
 * Turns saved blueprints into single buildable Hammer pieces. EnsureRegistered waits until the
 * item database and network scene exist, rebuilds everything when the scene instance changes, and
 * registers each stored blueprint, logging any that fail. Register resolves every saved piece to a
 * Hammer prefab, gathers material costs, and builds a root object under a hidden container with
 * copied geometry and snap points. It then adds that root to the Hammer table and the scene's
 * named prefabs. Clear undoes those additions and destroys copied meshes, and Dispose calls it.
 * TryGet and AddKnownNames let other code recognize the generated pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SaveStructure;

internal sealed class StructureEntry
{
    internal Core.Blueprint Blueprint;
    internal GameObject Prefab;
    internal Piece[] Pieces;
    internal Piece.Requirement[] Costs;
    /// <summary>
    /// Meshes copied for this entry, destroyed by Clear or by a failed registration.
    /// </summary>
    internal readonly List<Mesh> OwnedMeshes = new();
}

internal sealed class StructureCatalog : IDisposable
{
    private readonly SaveStructurePlugin plugin;
    /// <summary>
    /// Keyed by the generated prefab name, "SaveStructure_" plus the blueprint Id.
    /// </summary>
    private readonly Dictionary<string, StructureEntry> entries = new(StringComparer.Ordinal);
    private GameObject container;
    private ZNetScene scene;
    private PieceTable hammerTable;
    /// <summary>
    /// Limits rebuild attempts to one every three seconds of unscaled time.
    /// </summary>
    private float retryAt;

    internal StructureCatalog(SaveStructurePlugin plugin) => this.plugin = plugin;

    internal void EnsureRegistered()
    {
        // Already built for the current scene; a new ZNetScene instance falls through and triggers
        // a full rebuild.
        if (scene == ZNetScene.instance && hammerTable) return;
        if (Time.unscaledTime < retryAt || !ObjectDB.instance || !ZNetScene.instance) return;
        // Set before the attempt, so a missing Hammer or table also waits three seconds.
        retryAt = Time.unscaledTime + 3f;
        Clear();
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        if (!hammer) return;
        hammerTable = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        if (!hammerTable) return;
        scene = ZNetScene.instance;
        container = new GameObject("SaveStructure prefab storage");
        // Inactive parent keeps every root inactive in the hierarchy, even after
        // root.SetActive(true), so roots act only as templates.
        container.SetActive(false);
        container.transform.SetParent(plugin.transform, false);
        foreach (var blueprint in plugin.Store.Load())
        {
            // A failing blueprint is logged and skipped; the rest still load.
            try { Register(blueprint); }
            catch (Exception ex) { plugin.Warn($"Could not load '{blueprint.Name}': {ex.Message}"); }
        }
        // Lets the local player's build menu pick up the new pieces.
        RefreshPlayer();
    }

    internal Piece[] Resolve(Core.Blueprint blueprint)
    {
        blueprint.Validate(plugin.MaxPieces.Value);
        return blueprint.Pieces.Select(saved =>
        {
            var prefab = ZNetScene.instance.GetPrefab(saved.Prefab);
            // A single unknown prefab rejects the whole blueprint.
            if (!prefab) throw new InvalidOperationException($"Missing piece '{saved.Prefab}'. Install its original mod first.");
            ValidatePrefab(prefab);
            return prefab.GetComponent<Piece>();
        }).ToArray();
    }

    internal void ValidatePrefab(GameObject prefab)
    {
        var piece = prefab.GetComponent<Piece>();
        // With hammerTable null every prefab is rejected, so validation only works after
        // EnsureRegistered found the table.
        if (!piece || !prefab.GetComponent<ZNetView>() || !hammerTable || !hammerTable.m_pieces.Contains(prefab))
            throw new InvalidOperationException("Only pieces available from the Hammer can be saved.");
        // Counts ZNetViews in inactive children too; exactly one is required.
        if (piece.m_repairPiece || piece.m_removePiece || piece.m_harvest
            || prefab.GetComponent<Ship>() || prefab.GetComponent<Vagon>() || prefab.GetComponent<ItemDrop>()
            || prefab.GetComponentInChildren<TerrainModifier>(true) || prefab.GetComponentInChildren<TerrainOp>(true)
            || prefab.GetComponentsInChildren<ZNetView>(true).Length != 1)
            throw new InvalidOperationException("Terrain tools, vehicles, item displays as items, and pieces with multiple network objects are not supported.");
        if (piece.m_waterPiece || piece.m_cultivatedGroundOnly || piece.m_vegetationGroundOnly || piece.m_mustConnectTo
            || piece.m_blockingPieces.Count > 0 || piece.m_requireDeepSnow)
            throw new InvalidOperationException("This piece uses special terrain or connection rules and is not supported yet.");
    }

    internal void Register(Core.Blueprint blueprint)
    {
        var name = "SaveStructure_" + blueprint.Id;
        // An already registered Id returns quietly instead of throwing.
        if (entries.ContainsKey(name)) return;
        if (!container || !hammerTable || !scene) throw new InvalidOperationException("The Hammer menu is not ready yet.");
        // Refuses to overwrite an unrelated prefab with the same name.
        if (scene.GetPrefab(name)) throw new InvalidOperationException("A prefab with the same ID already exists.");
        var pieces = Resolve(blueprint);
        var resourceItems = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        // Maps each prefab name to its first resolved Piece; pieces shares indexes with
        // blueprint.Pieces.
        var originals = blueprint.Pieces
            .Select((p, i) => (Prefab: p.Prefab, Piece: pieces[i]))
            .GroupBy(p => p.Prefab).ToDictionary(g => g.Key, g => g.First().Piece);
        // Requirements are handed over keyed by item name, then sorted ordinally and mapped back
        // to ItemDrops.
        var costs = Core.StructureMath.TotalCosts(blueprint.Pieces, prefab => originals[prefab].m_resources
            .Select(r =>
            {
                if (!r.m_resItem) throw new InvalidOperationException("A required material is missing for " + prefab);
                var itemName = r.m_resItem.m_itemData.m_shared.m_name;
                // Records the ItemDrop for each item name so the result can be turned back into
                // Requirements.
                resourceItems[itemName] = r.m_resItem;
                return new KeyValuePair<string, int>(itemName, r.m_amount);
            }))
            .OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => new Piece.Requirement { m_resItem = resourceItems[x.Key], m_amount = x.Value, m_amountPerLevel = 0, m_recover = false })
            .ToArray();
        var entry = new StructureEntry { Blueprint = blueprint, Pieces = pieces, Costs = costs };
        var root = new GameObject(name);
        root.SetActive(false);
        root.transform.SetParent(container.transform, false);
        entry.Prefab = root;
        try
        {
            for (var i = 0; i < pieces.Length; i++)
            {
                var part = PreviewFactory.CopyGeometry(pieces[i].gameObject, root.transform, entry.OwnedMeshes);
                part.transform.localPosition = VectorConversions.Unity(blueprint.Pieces[i].Position);
                part.transform.localRotation = VectorConversions.Unity(blueprint.Pieces[i].Rotation);
                var originalSnaps = new List<Transform>();
                pieces[i].GetSnapPoints(originalSnaps);
                foreach (var originalSnap in originalSnaps)
                {
                    var snap = new GameObject("snap") { tag = "snappoint" };
                    snap.transform.SetParent(root.transform, false);
                    // Moves the original snap point into the piece's local space, scales it,
                    // rotates it, then offsets it by the copy's position. For a local snap at
                    // (1,0,0), a 90° Y rotation, scale 1 and position (5,0,0), the result is
                    // (5,0,-1).
                    snap.transform.localPosition = part.transform.localPosition
                        + part.transform.localRotation
                        * Vector3.Scale(pieces[i].transform.InverseTransformPoint(originalSnap.position), part.transform.localScale);
                }
            }
            var rootPiece = root.AddComponent<Piece>();
            rootPiece.m_name = "Structure: " + blueprint.Name;
            rootPiece.m_description = $"{blueprint.Pieces.Count} pieces. Builds the whole structure from your inventory.\nMaterials: "
                + string.Join(", ", costs.Select(c => $"{c.m_amount} {Localization.instance.Localize(c.m_resItem.m_itemData.m_shared.m_name)}"));
            // Uses the icon of the first saved piece.
            rootPiece.m_icon = pieces[0].m_icon;
            rootPiece.m_category = Piece.PieceCategory.Misc;
            rootPiece.m_usage = Piece.UsageTagFlags.SinglePlayerOnly;
            rootPiece.m_resources = costs;
            rootPiece.m_clipEverything = true;
            rootPiece.m_allowedInDungeons = true;
            rootPiece.m_allowedInDeepSnow = true;
            rootPiece.m_canBeRemoved = false;
            root.SetActive(true);
            // entries is updated last, so a throw before this point leaves the dictionary
            // unchanged.
            hammerTable.m_pieces.Add(root);
            // Keyed by the stable hash of the name, matching how Clear later removes it.
            scene.m_namedPrefabs.Add(name.GetStableHashCode(), root);
            entries.Add(name, entry);
        }
        catch
        {
            // Rollback removes the root from the table and destroys it with its meshes, then
            // rethrows to the caller.
            hammerTable.m_pieces.Remove(root);
            UnityEngine.Object.Destroy(root);
            foreach (var mesh in entry.OwnedMeshes)
                UnityEngine.Object.Destroy(mesh);
            throw;
        }
    }

    internal bool TryGet(Piece piece, out StructureEntry entry)
    {
        // Looks up by prefab name, so placed clones of a generated root also match.
        if (piece && entries.TryGetValue(Utils.GetPrefabName(piece.gameObject), out entry)) return true;
        entry = null;
        return false;
    }

    internal void AddKnownNames(PieceTable table, HashSet<string> names)
    {
        // Generated pieces exist only in the Hammer table.
        if (table != hammerTable) return;
        foreach (var entry in entries.Values)
            names.Add(entry.Prefab.GetComponent<Piece>().m_name);
    }

    internal void RefreshPlayer()
    {
        if (Player.m_localPlayer) Player.m_localPlayer.UpdateAvailablePiecesList();
    }

    internal void Clear()
    {
        // Nothing has been built yet, or everything is already cleared.
        if (entries.Count == 0 && !container && !hammerTable) return;
        foreach (var pair in entries)
        {
            if (hammerTable) hammerTable.m_pieces.Remove(pair.Value.Prefab);
            // Removes the scene entry only if it still points at this entry's root.
            if (scene && scene.GetPrefab(pair.Key) == pair.Value.Prefab) scene.m_namedPrefabs.Remove(pair.Key.GetStableHashCode());
            foreach (var mesh in pair.Value.OwnedMeshes)
                if (mesh) UnityEngine.Object.Destroy(mesh);
        }
        entries.Clear();
        // Destroying the container also destroys every root under it.
        if (container) UnityEngine.Object.Destroy(container);
        container = null;
        hammerTable = null;
        scene = null;
    }

    public void Dispose() => Clear();
}
