/*
 * Places a saved structure at the hammer's placement ghost. Each blueprint offset and rotation is
 * turned by the ghost's rotation and added to its position. Every part is checked against build
 * rules and collisions, then the pieces are spawned from lowest to highest. An exception while
 * checking or spawning destroys everything created so far and reports the message to the player.
 * After success, crafting stations are registered with the player and the build animation plays.
 * The ghost's children that are not snap points must line up with entry.Pieces by index, because
 * they supply each part's preview colliders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SaveStructure;

internal static class StructureBuilder
{
    /// <summary>
    /// Returns true only once every piece has been spawned. It returns false silently when there is
    /// no hammer or a selection is active, and returns false with a message when placement fails.
    /// </summary>
    internal static bool TryBuild(Player player, StructureEntry entry)
    {
        // Declared outside the try so the catch block can roll back whatever was spawned before
        // the failure.
        var created = new List<GameObject>();
        try
        {
            if (!SelectionSession.HasHammer(player) || SaveStructurePlugin.Instance.Selection.Active) return false;
            // Refreshes the ghost and m_placementStatus so the checks below read current values.
            player.UpdatePlacementGhost(true);
            if (!player.m_placementGhost || !player.m_placementGhost.activeSelf || player.m_placementStatus != Player.PlacementStatus.Valid)
                throw new InvalidOperationException("Choose a valid position for the structure's anchor.");
            var origin = player.m_placementGhost.transform.position;
            var heading = player.m_placementGhost.transform.rotation;
            // Index i pairs entry.Pieces with entry.Blueprint.Pieces, so both lists must have
            // matching order and length. Example: offset (1,0,0) under a 90° yaw at origin
            // (10,0,5) gives (10,0,4).
            var plan = entry.Pieces.Select((piece, i) => new BuildPart
            {
                Piece = piece,
                Position = origin + heading * VectorConversions.Unity(entry.Blueprint.Pieces[i].Position),
                Rotation = heading * VectorConversions.Unity(entry.Blueprint.Pieces[i].Rotation)
            }).ToArray();
            // Snap-point children are skipped so the remaining children match plan indices. Too
            // few previews throws IndexOutOfRange, which is caught, reported and returns false.
            var previews = player.m_placementGhost.transform.Cast<Transform>().Where(t => !t.CompareTag("snappoint")).ToArray();
            for (var i = 0; i < plan.Length; i++) plan[i].Preview = previews[i];
            // Pushes the ghost's transforms into the physics scene so the overlap queries in
            // ValidateCollisions see the preview where it is now drawn.
            Physics.SyncTransforms();
            Validate(player, entry, plan);
            // Lower pieces are created before the pieces above them.
            foreach (var part in plan.OrderBy(p => p.Position.y))
            {
                var go = UnityEngine.Object.Instantiate(part.Piece.gameObject, part.Position, part.Rotation);
                // Recorded immediately after instantiation so a failure in the setup steps below
                // still destroys this object.
                created.Add(go);
                var nview = go.GetComponent<ZNetView>();
                if (!nview || !nview.IsValid()) throw new InvalidOperationException("A building piece failed to initialise on the network.");
                var piece = go.GetComponent<Piece>();
                piece.SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                go.GetComponent<PrivateArea>()?.Setup(Game.instance.GetPlayerProfile().GetName());
                go.GetComponent<WearNTear>()?.OnPlaced();
                foreach (var behaviour in go.GetComponents<MonoBehaviour>().OfType<IPlaced>()) behaviour.OnPlaced();
            }
        }
        catch (Exception ex)
        {
            // Destroys in reverse creation order. Each destroy has its own try so one failure does
            // not stop the rest, and the Unity bool check skips objects that are already gone.
            for (var i = created.Count - 1; i >= 0; i--)
                try { if (created[i]) ZNetScene.instance.Destroy(created[i]); } catch (Exception inner) { SaveStructurePlugin.Instance.Error(inner); }
            SaveStructurePlugin.Instance.Warn("Structure placement failed: " + ex.Message);
            SaveStructurePlugin.Tell(ex.Message);
            return false;
        }
        // Everything is placed by this point. Failures here are only logged, and the method still
        // returns true.
        try
        {
            foreach (var item in created)
            {
                var station = item.GetComponentInChildren<CraftingStation>();
                if (station) player.AddKnownStation(station);
            }
            player.FaceLookDirection();
            // Plays the attack animation of the item in the right hand.
            player.m_zanim.SetTrigger(player.GetRightItem().m_shared.m_attack.m_attackAnimation);
            SaveStructurePlugin.Tell($"Built '{entry.Blueprint.Name}' ({created.Count} pieces).");
        }
        catch (Exception ex) { SaveStructurePlugin.Instance.Error(ex); }
        return true;
    }

    /// <summary>
    /// Throws on the first rule a part breaks, and that message is shown to the player. Materials
    /// are checked once, against entry.Prefab's Piece, and not piece by piece.
    /// </summary>
    private static void Validate(Player player, StructureEntry entry, BuildPart[] plan)
    {
        // When set, the material, recipe-knowledge and workbench checks below are skipped.
        var noCost = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
        if (!noCost && !player.HaveRequirements(entry.Prefab.GetComponent<Piece>(), Player.RequirementMode.CanBuild))
            throw new InvalidOperationException("You need all the structure's materials in your inventory.");
        foreach (var part in plan)
        {
            var piece = part.Piece;
            SaveStructurePlugin.Instance.Catalog.ValidatePrefab(piece.gameObject);
            // A disabled piece is still allowed if the current season lists its prefab.
            if (!piece.m_enabled)
            {
                var season = player.CurrentSeason;
                if (season == null || !season.Pieces.Contains(piece.gameObject))
                    throw new InvalidOperationException("A piece in this structure is currently disabled: " + Label(piece));
            }
            if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) throw new InvalidOperationException("Required DLC is unavailable for " + Label(piece));
            if (!noCost && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllPiecesUnlocked) && !player.HaveRequirements(piece, Player.RequirementMode.IsKnown))
                throw new InvalidOperationException("Discover the recipe for " + Label(piece) + " first.");
            var position = part.Position;
            var ward = piece.GetComponent<PrivateArea>();
            // A ward radius is passed only when the piece being placed is itself a ward. Other
            // pieces are checked as a point.
            if (!PrivateArea.CheckAccess(position, ward ? ward.m_radius : 0f, true, ward != null)) throw new InvalidOperationException("Part of the structure is inside a protected ward.");
            if (Location.IsInsideNoBuildLocation(position)) throw new InvalidOperationException("Part of the structure is inside a no-build area.");
            if (!ZoneSystem.instance.IsZoneLoaded(position)) throw new InvalidOperationException("Part of the structure is in unloaded terrain. Move closer before placing it.");
            if (!piece.m_allowedInDungeons && Character.InInterior(position) && !EnvMan.instance.CheckInteriorBuildingOverride() && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild))
                throw new InvalidOperationException(Label(piece) + " cannot be built in a dungeon.");
            if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(position) & piece.m_onlyInBiome) == Heightmap.Biome.None) throw new InvalidOperationException("Wrong biome for " + Label(piece));
            if (piece.m_onlyInTeleportArea && !EffectArea.IsPointInsideArea(position, EffectArea.Type.Teleport)) throw new InvalidOperationException(Label(piece) + " needs a teleport area.");
            var snowTerrain = Heightmap.FindHeightmap(position);
            if (!piece.m_allowedInDeepSnow && snowTerrain && Heightmap.FindBiome(position) == Heightmap.Biome.DeepNorth && snowTerrain.GetCultivationMask(position) > player.m_deepSnowBuildHeight)
                throw new InvalidOperationException("Snow is too deep for " + Label(piece));
            if (piece.m_noInWater && position.y < ZoneSystem.instance.m_waterLevel) throw new InvalidOperationException(Label(piece) + " cannot be built under water.");
            // Tolerance is 0.75 units. Example: a part at y 10.5 over ground at 9.6 is 0.9 off, so
            // it is rejected.
            if ((piece.m_groundOnly || piece.m_groundPiece) && (!ZoneSystem.instance.GetGroundHeight(position, out var groundHeight) || Mathf.Abs(position.y - groundHeight) > 0.75f))
                throw new InvalidOperationException(Label(piece) + " must touch the ground. Choose flatter terrain.");
            // Passing 0 makes HasStation use build range. Stations planned in this same structure
            // also count.
            if (!noCost && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench) && piece.m_craftingStation && !HasStation(piece.m_craftingStation.m_name, position, 0f, plan))
                throw new InvalidOperationException("A " + Label(piece.m_craftingStation) + " must cover " + Label(piece) + ".");
            var extension = piece.GetComponent<StationExtension>();
            if (extension)
            {
                // Uses the extension's m_maxStationDistance instead of a station's build range.
                if (!HasStation(extension.m_craftingStation.m_name, position, extension.m_maxStationDistance, plan))
                    throw new InvalidOperationException("Station extension is too far from its crafting station.");
                // Checks extensions already in the world within m_spaceRequirement of this part.
                if (piece.m_spaceRequirement > 0f && Physics.OverlapSphere(position, piece.m_spaceRequirement,
                    LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore).Any(c => c.GetComponentInParent<StationExtension>()))
                    throw new InvalidOperationException("A station extension needs more space.");
                // Checks the other extensions in this plan. Parts are compared by reference, so a
                // part never conflicts with itself.
                if (plan.Any(p => p != part && p.Piece.GetComponent<StationExtension>() && Vector3.Distance(p.Position, position) < piece.m_spaceRequirement))
                    throw new InvalidOperationException("Two station extensions are too close together.");
            }
            ValidateCollisions(part, player);
        }
    }

    /// <summary>
    /// Tests each solid collider of the part's preview against world colliders. It throws on an
    /// exact duplicate piece, on a character inside the preview, or on clipping deeper than 0.2
    /// units when the piece forbids clipping.
    /// </summary>
    private static void ValidateCollisions(BuildPart part, Player player)
    {
        var colliders = part.Preview.GetComponentsInChildren<Collider>();
        var mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "character", "character_net", "character_ghost");
        foreach (var collider in colliders)
        {
            if (!collider.enabled || collider.isTrigger) continue;
            var bounds = collider.bounds;
            // Queries the collider's world-axis bounds, with each half-extent grown by 0.05, so
            // the box is 0.1 larger on each axis.
            foreach (var other in Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 0.05f, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
            {
                // Skips the ghost's own preview colliders.
                if (other.transform.IsChildOf(player.m_placementGhost.transform)) continue;
                var existing = other.GetComponentInParent<Piece>();
                // A duplicate means the same prefab name within 0.08 units and under 1° of
                // rotation.
                if (existing && Utils.GetPrefabName(existing.gameObject) == part.Piece.gameObject.name
                    && Vector3.Distance(existing.transform.position, part.Position) < 0.08f
                    && Quaternion.Angle(existing.transform.rotation, part.Rotation) < 1f)
                    throw new InvalidOperationException("An identical piece already occupies part of this structure.");
                // Uses Unity's implicit object-to-bool test, so true means a Character sits
                // somewhere in the collider's parent chain.
                bool character = other.GetComponentInParent<Character>();
                if (character || part.Piece.m_noClipping)
                {
                    var overlaps = Physics.ComputePenetration(collider, collider.transform.position, collider.transform.rotation,
                        other, other.transform.position, other.transform.rotation, out _, out var depth);
                    // Characters block on any penetration. Other objects block only past 0.2
                    // units, and only when the piece sets m_noClipping.
                    if (overlaps && depth > (character ? 0f : 0.2f))
                        throw new InvalidOperationException(character ? "A character is blocking part of the structure." : "Part of the structure clips an existing object.");
                }
            }
        }
    }

    /// <summary>
    /// A positive range means extension mode, which looks for the closest station within that
    /// range. Otherwise it looks for a station whose build range covers the position. If none
    /// exists in the world, it falls back to planned stations of the same name: within
    /// extensionRange, or within that planned station's own m_rangeBuild.
    /// </summary>
    private static bool HasStation(string name, Vector3 position, float extensionRange, BuildPart[] plan)
    {
        if (extensionRange > 0
            ? CraftingStation.FindClosestStationInRange(name, position, extensionRange)
            : CraftingStation.HaveBuildStationInRange(name, position)) return true;
        return plan.Any(p =>
        {
            var station = p.Piece.GetComponentInChildren<CraftingStation>();
            return station && station.m_name == name && Vector3.Distance(position, p.Position) < (extensionRange > 0f ? extensionRange : station.m_rangeBuild);
        });
    }

    private static string Label(Piece piece) => Localization.instance.Localize(piece.m_name);
    private static string Label(CraftingStation station) => Localization.instance.Localize(station.m_name);

    /// <summary>
    /// One placement per piece. Preview is the matching ghost child whose colliders are used for
    /// the collision checks.
    /// </summary>
    private sealed class BuildPart
    {
        internal Piece Piece;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Transform Preview;
    }
}
