/*
 * Reads a dungeon's saved room list from its generator ZDO and checks a freshly placed set of
 * rooms for completeness and walkability. Read and Rooms turn either the packed room-data byte
 * array or the per-room keys into Placements. Same compares two such lists, and Playable counts
 * the entries that load as real rooms. Placed, Floors and Traversable pull geometry from Unity
 * Room objects and pass the numbers to DungeonLayoutRules, which does the counting and the graph
 * search.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Dungeons;

internal static class DungeonLayout
{
    internal readonly struct Placement
    {
        internal readonly int Hash;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        internal Placement(int hash, Vector3 position, Quaternion rotation)
        {
            Hash = hash; Position = position; Rotation = rotation;
        }
    }

    const string RoomPrefix = "room";
    const int MaximumRooms = 512;
    const float GradeTolerance = 0.05F;
    const float AngleTolerance = 1F;

    internal static List<Placement> Read(ZDO generator) { return Read(generator, out _); }
    internal static List<Placement> Read(ZDO generator, out string reason)
    {
        var placements = Rooms(generator, out reason);
        if (placements == null) return null;
        for (int index = 0; index < placements.Count; index++)
        {
            var placement = placements[index];
            // A zero hash or a position DungeonOccupancy does not recognise fails the whole list,
            // and reason records the index and values.
            if (placement.Hash == 0 || !DungeonOccupancy.Known(placement.Position))
            {
                reason = "room " + index + " of " + placements.Count + " hash " +
                    placement.Hash + " at " + placement.Position;
                return null;
            }
        }
        return placements;
    }
    internal static List<Placement> Rooms(ZDO generator, out string reason)
    {
        var data = generator.GetByteArray(ZDOVars.s_roomData);
        // Packed data takes precedence when present; DecodeRooms supplies its own reason, and a
        // null result stays null.
        if (data != null)
            return DungeonLayoutRules.DecodeRooms(data, out reason)?
                .Select(r => new Placement(r.Hash, new Vector3(r.X, r.Y, r.Z),
                    Quaternion.Euler(r.Pitch, r.Yaw, r.Roll))).ToList();
        int count = generator.GetInt(ZDOVars.s_rooms);
        // Without packed data, the count key must be between 1 and 512.
        if (count <= 0 || count > MaximumRooms)
        {
            reason = "room count " + count + " (no room data)";
            return null;
        }
        var placements = new List<Placement>(count);
        for (int index = 0; index < count; index++)
        {
            string prefix = RoomPrefix + index;
            // Missing keys read as hash 0, the origin and no rotation; Read rejects the zero hash
            // afterwards.
            placements.Add(new Placement(generator.GetInt(prefix), generator.GetVec3(prefix + "_pos", Vector3.zero),
                generator.GetQuaternion(prefix + "_rot", Quaternion.identity)));
        }
        reason = null;
        return placements;
    }
    internal static bool Same(IReadOnlyList<Placement> left, IReadOnlyList<Placement> right)
    {
        if (left.Count != right.Count) return false;
        // Order is ignored: each left room consumes the first unused right room with the same
        // hash, within 0.05 units and under 1 degree, so duplicates must pair one to one.
        var remaining = new List<Placement>(right);
        foreach (var first in left)
        {
            int match = remaining.FindIndex(second => first.Hash == second.Hash &&
                (first.Position - second.Position).sqrMagnitude < GradeTolerance * GradeTolerance &&
                Quaternion.Angle(first.Rotation, second.Rotation) < AngleTolerance);
            if (match < 0) return false;
            remaining.RemoveAt(match);
        }
        return true;
    }
    internal static int Playable(IReadOnlyList<Placement> placements) { return Playable(placements, out _); }
    internal static int Playable(IReadOnlyList<Placement> placements, out int unreadable)
    {
        int playable = 0; unreadable = 0;
        foreach (var placement in placements)
        {
            // Hashes the room database does not know are counted as unreadable rather than failing
            // the count.
            var asset = DungeonDB.instance.GetRoom(placement.Hash);
            if (asset == null) { unreadable++; continue; }
            // Release runs in finally, so every Load is matched even when inspecting the asset
            // throws.
            asset.m_prefab.Load();
            try
            {
                var room = (asset.m_prefab.Asset == null ? null : asset.m_prefab.Asset
                    .GetComponent<Room>());
                // End caps and dividers are not counted.
                if (room && !room.m_endCap && !room.m_divider) playable++;
            }
            finally { asset.m_prefab.Release(); }
        }
        return playable;
    }

    // Extract only Unity geometry. Bounded graph mathematics and refusal wording
    // live in DungeonLayoutRules.
    internal static int Placed(List<Room> placed)
    {
        // Example: 10 placed rooms with 3 caps or dividers gives 7.
        return DungeonLayoutRules.PlacedRooms(placed.Count,
            placed.Count(r => r.m_endCap || r.m_divider));
    }
    internal static int Floors(List<Room> placed)
    {
        // Heights come from every connection of each room that is neither a cap nor a divider.
        return DungeonLayoutRules.Floors(placed.Where(r => !r.m_endCap && !r.m_divider)
            .SelectMany(r => r.GetConnections()).Select(port => port.transform.position.y));
    }
    internal static int Traversable(DungeonGenerator generator, List<Room> placed) { return Traversable(generator, placed, out _); }
    internal static int Traversable(DungeonGenerator generator, List<Room> placed, out string fault)
    {
        fault = null;
        // A layout needs 2 to 512 placed rooms, and the first must be an entrance room.
        if (placed.Count < 2 || placed.Count > MaximumRooms || !placed[0].m_entrance)
        { fault = "placed " + placed.Count + (placed.Count > 0 && !placed[0].m_entrance ? ", first not entrance" : ""); return 0; }

        var start = placed[0].GetEntrance();
        // The entrance must sit within 0.1 units of the generator.
        if (!start || (start.transform.position - generator.transform.position).sqrMagnitude > 0.01F)
        { fault = start ? "entrance at " + start.transform.position + " generator at " + generator.transform.position : "no entrance"; return 0; }

        // Adding 0.02 to the full size leaves 0.01 of slack on each side of the zone bounds.
        var bounds = new Bounds(generator.m_zoneCenter, generator.m_zoneSize + Vector3.one * 0.02F);
        var zone = ZoneSystem.GetZone(generator.transform.position);
        foreach (var room in placed)
            if (!DungeonOccupancy.Inside(room.transform.position, zone) || !Inside(bounds, room)) { fault = "room " + room.name + " at " + room.transform.position + " outside " + (!DungeonOccupancy.Inside(room.transform.position, zone) ? "zone" : "bounds " + bounds); return 0; }

        var rooms = placed.Where(r => !r.m_endCap && !r.m_divider).ToArray();
        // The first real room must still be the entrance, because the reachability search starts
        // from index 0.
        if (rooms.Length < 2 || rooms[0] != placed[0]) { fault = "rooms " + rooms.Length; return 0; }
        // Room names are compared with the required list ignoring case.
        if (generator.m_minRequiredRooms > 0 && rooms.Count(r =>
            DungeonLayoutRules.Required(generator.m_requiredRooms, r.gameObject.name)) < generator.m_minRequiredRooms)
        { fault = "required rooms missing"; return 0; }

        var links = new List<(int A, int B)>();
        var connections = rooms.Select(room => room.GetConnections()).ToArray();
        // Two rooms link when a non-entrance port of the first touches a same-type non-entrance
        // port of the second while facing nearly opposite (dot below -0.9); one link per pair is
        // enough, hence the break.
        for (int a = 0; a < rooms.Length; a++)
            for (int b = a + 1; b < rooms.Length; b++)
                foreach (var port in connections[a])
                    if (!port.m_entrance && connections[b].Any(other => !other.m_entrance &&
                        other.m_type == port.m_type && port.TestContact(other) &&
                        Vector3.Dot(port.transform.forward, other.transform.forward) < -0.9F)) { links.Add((a, b)); break; }
        // Every real room must be reachable from the entrance; otherwise the result is 0, and
        // fault records the reached count.
        int reached = DungeonLayoutRules.Reachable(rooms.Length, links);
        if (reached != rooms.Length) fault = "reached " + reached + " of " + rooms.Length;
        return reached == rooms.Length ? reached : 0;
    }
    static bool Inside(Bounds bounds, Room room)
    {
        // A room with zero width or depth is tested by its pivot alone; otherwise all eight
        // corners of its rotated box must lie inside the bounds.
        if (DungeonLayoutRules.PivotOnly(room.m_size.x, room.m_size.z))
            return bounds.Contains(room.transform.position);
        var half = new Vector3(room.m_size.x, room.m_size.y, room.m_size.z) * 0.5F;
        for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                {
                    var corner = room.transform.TransformPoint(
                        new Vector3(half.x * x, half.y * y, half.z * z));
                    if (!bounds.Contains(corner)) return false;
                }
        return true;
    }
}
