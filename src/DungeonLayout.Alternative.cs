/*
 * Turns a dungeon generator's saved room rows into placements and checks a live layout. Rows come
 * either from a binary blob (a count followed by fixed 28-byte records) or from numbered per-room
 * keys. The blob is tried first. Read additionally refuses a layout with a zero hash or a position
 * DungeonOccupancy does not know. Traversable checks placed rooms against the generator's zone,
 * bounds and required rooms, then links rooms through facing connections and counts those
 * reachable from the entrance. DungeonLayoutRules keeps the counting, search and decoding steps in
 * plain values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CyriBex.Dungeons;

// Reads a generator's room rows from either ZDO format: the binary room blob or the
// per-room hash, position and rotation keys.
internal static class DungeonLayout
{
	internal readonly struct Placement(int hash, Vector3 position, Quaternion rotation)
	{
		internal readonly int Hash = hash;
		internal readonly Vector3 Position = position;
		internal readonly Quaternion Rotation = rotation;
	}

	internal static List<Placement> Read(ZDO generator) { return Read(generator, out _); }

	// Null plus a reason for a damaged ZDO.
	internal static List<Placement> Read(ZDO generator, out string reason)
	{
		// A null result from Rooms already carries its reason, so it is passed through unchanged.
		List<Placement> rooms = Rooms(generator, out reason);
		if (rooms == null) return null;
		for (int i = 0; i < rooms.Count; ++i)
		{
			Placement room = rooms[i];
			// Stops at the first bad row, and the reason names its index, so later bad rows go
			// unreported.
			if (room.Hash != 0 && DungeonOccupancy.Known(room.Position)) continue;
			reason = $"room {i} of {rooms.Count} hash {room.Hash} at {room.Position}";
			return null;
		}
		return rooms;
	}

	internal static List<Placement> Rooms(ZDO generator, out string reason)
	{
		byte[] blob = generator.GetByteArray(ZDOVars.s_roomData);
		// Once a blob exists the per-room keys are never consulted, even when the blob fails to
		// decode.
		if (blob != null)
		{
			List<DungeonLayoutRules.RoomRecord> records = DungeonLayoutRules.DecodeRooms(blob, out reason);
			if (records == null) return null;
			return records.Select(r => new Placement(r.Hash, new Vector3(r.X, r.Y, r.Z),
					Quaternion.Euler(r.Pitch, r.Yaw, r.Roll)))
				.ToList();
		}
		int count = generator.GetInt(ZDOVars.s_rooms, 0);
		// Same 1 to 512 limit as the blob decoder applies to its header count.
		if (count is <= 0 or > 512)
		{
			reason = $"room count {count} (no room data)";
			return null;
		}
		List<Placement> rooms = new(count);
		for (int i = 0; i < count; ++i)
		{
			// Keys are "room0", "room0_pos", "room0_rot" and so on; a missing position falls back
			// to the origin and a missing rotation to identity.
			string prefix = "room" + i;
			rooms.Add(new Placement(
				generator.GetInt(prefix), generator.GetVec3(prefix + "_pos", Vector3.zero),
				generator.GetQuaternion(prefix + "_rot", Quaternion.identity)));
		}
		reason = null;
		return rooms;
	}

	// Content comparison is identity by hash, position and rotation.
	internal static bool Same(IReadOnlyList<Placement> left, IReadOnlyList<Placement> right)
	{
		if (left.Count != right.Count) return false;
		// Works on a copy of right and removes each match, so a duplicate on the left needs its
		// own duplicate on the right. The tolerances are distance under 0.05 (0.05² = 0.0025) and
		// angle under 1 degree.
		List<Placement> unmatched = new(right);
		foreach (Placement first in left)
		{
			int index = unmatched.FindIndex(second => first.Hash == second.Hash &&
				(first.Position - second.Position).sqrMagnitude < 0.0025f &&
				Quaternion.Angle(first.Rotation, second.Rotation) < 1f);
			if (index < 0) return false;
			unmatched.RemoveAt(index);
		}

		return true;
	}

	internal static int Placed(List<Room> placed)
	{
		// For example, 10 placed with 3 end caps or dividers gives 7, and 600 placed gives 0.
		return DungeonLayoutRules.PlacedRooms(placed.Count, placed.Count(r => r.m_endCap || r.m_divider));
	}

	internal static int Traversable(DungeonGenerator generator, List<Room> placed) { return Traversable(generator, placed, out _); }

	// Zero plus a fault unless every room lies inside the generator's zone and bounds and
	// each one is reachable from the entrance room through matching connections.
	internal static int Traversable(DungeonGenerator generator, List<Room> placed, out string fault)
	{
		fault = null;
		if (placed.Count < 2 || placed.Count > 512 || !placed[0].m_entrance)
		{
			fault = $"placed {placed.Count}" + (placed.Count > 0 && !placed[0].m_entrance ? ", first not entrance" : "");
			return 0;
		}
		RoomConnection entrance = placed[0].GetEntrance();
		// The entrance connection must be within 0.1 of the generator (0.1² = 0.01).
		if (entrance == null || (entrance.transform.position - generator.transform.position).sqrMagnitude > 0.01f)
		{
			fault = entrance != null
				? $"entrance at {entrance.transform.position} generator at {generator.transform.position}"
				: "no entrance";
			return 0;
		}
		// The 0.02 added to the size widens each face by 0.01.
		Bounds bounds = new(generator.m_zoneCenter, generator.m_zoneSize + Vector3.one * 0.02f);
		Vector2s zone = ZoneSystem.GetZone(generator.transform.position);
		foreach (Room room in placed)
		{
			if (DungeonOccupancy.Inside(room.transform.position, zone) && Inside(bounds, room)) continue;
			fault = $"room {room.name} at {room.transform.position} outside " +
				(DungeonOccupancy.Inside(room.transform.position, zone) ? $"bounds {bounds}" : "zone");
			return 0;
		}
		// End caps and dividers take no part in connectivity. The entrance must stay at index 0
		// because Reachable starts its search there.
		Room[] rooms = placed.Where(r => !r.m_endCap && !r.m_divider).ToArray();
		if (rooms.Length < 2 || rooms[0] != placed[0])
		{
			fault = $"rooms {rooms.Length}";
			return 0;
		}
		// Required rooms are matched by game object name, and each copy counts.
		if (generator.m_minRequiredRooms > 0 &&
			rooms.Count(r => generator.m_requiredRooms.Contains(r.gameObject.name)) < generator.m_minRequiredRooms)
		{
			fault = "required rooms missing";
			return 0;
		}
		List<(int a, int b)> links = new();
		RoomConnection[][] connections = rooms.Select(room => room.GetConnections()).ToArray();
		for (int i = 0; i < rooms.Length; ++i)
			for (int j = i + 1; j < rooms.Length; ++j)
				foreach (RoomConnection port in connections[i])
				{
					// A pair is linked when some non-entrance port of i touches a same-type
					// non-entrance port of j facing nearly opposite. A dot below -0.9 means more
					// than about 154 degrees apart. Break keeps one link per pair.
					if (port.m_entrance || !connections[j].Any(other => !other.m_entrance &&
						other.m_type == port.m_type && port.TestContact(other) &&
						Vector3.Dot(port.transform.forward, other.transform.forward) < -0.9f)) continue;
					links.Add((i, j));
					break;
				}
		int reached = DungeonLayoutRules.Reachable(rooms.Length, links);
		if (reached == rooms.Length) return reached;
		fault = $"reached {reached} of {rooms.Length}";
		return 0;
	}

	private static bool Inside(Bounds bounds, Room room)
	{
		// A room with zero width or depth has no box to test, so only its pivot must lie within
		// the bounds.
		if (DungeonLayoutRules.PivotOnly(room.m_size.x, room.m_size.z)) return bounds.Contains(room.transform.position);
		Vector3 half = new Vector3(room.m_size.x, room.m_size.y, room.m_size.z) * 0.5f;
		// Every one of the eight corners of the room's box, taken in its own transform, must lie
		// within the bounds.
		for (int x = -1; x <= 1; x += 2)
			for (int y = -1; y <= 1; y += 2)
				for (int z = -1; z <= 1; z += 2)
					if (!bounds.Contains(room.transform.TransformPoint(new Vector3(half.x * x, half.y * y, half.z * z))))
						return false;
		return true;
	}
}

public static class DungeonLayoutRules
{
	public readonly struct RoomRecord(int hash, float x, float y, float z, float pitch, float yaw, float roll)
	{
		public readonly int Hash = hash;
		public readonly float X = x;
		public readonly float Y = y;
		public readonly float Z = z;
		public readonly float Pitch = pitch;
		public readonly float Yaw = yaw;
		public readonly float Roll = roll;
	}

	/// <summary>
	/// One 4-byte hash plus six 4-byte floats.
	/// </summary>
	public const int RoomBytes = 28;
	// More than 512 placed rooms, or fewer than two besides caps and dividers, counts as 0.
	public static int PlacedRooms(int placed, int capsAndDividers)
	{
		int rooms = placed - capsAndDividers;
		// With placed 5 and 3 caps and dividers, 2 rooms remain and 2 is returned; with 4 caps, 1
		// room remains and 0 is returned.
		return placed <= 512 && rooms >= 2 ? rooms : 0;
	}

	public static bool PivotOnly(float sizeX, float sizeZ) => sizeX == 0f || sizeZ == 0f;

	public static int Reachable(int rooms, IReadOnlyList<(int a, int b)> links)
	{
		if (rooms < 1) return 0;
		// Breadth-first search from room 0 that scans every link on each dequeue.
		HashSet<int> reached = [0];
		Queue<int> open = new();
		open.Enqueue(0);
		while (open.Count > 0)
		{
			int index = open.Dequeue();
			foreach ((int a, int b) in links)
			{
				// Links are undirected, and an endpoint outside 0..rooms-1 is ignored.
				int other = a == index ? b : b == index ? a : -1;
				if (other >= 0 && other < rooms && reached.Add(other)) open.Enqueue(other);
			}
		}

		return reached.Count;
	}

	public static List<RoomRecord> DecodeRooms(byte[] bytes, out string fault)
	{
		// For example, 60 bytes passes (4 + 2×28) but 61 fails.
		if (bytes == null || bytes.Length < 4 || (bytes.Length - 4) % RoomBytes != 0)
		{
			fault = $"room data size {bytes?.Length ?? 0} bytes";
			return null;
		}
		using BinaryReader r = new(new MemoryStream(bytes));
		int count = r.ReadInt32();
		// The header count must account for the whole array, so 60 bytes with a header of 3 is
		// rejected.
		if (count is <= 0 or > 512 || bytes.Length != 4 + count * RoomBytes)
		{
			fault = $"room count {count} in {bytes.Length} bytes";
			return null;
		}
		List<RoomRecord> rooms = new(count);
		for (int i = 0; i < count; ++i)
			rooms.Add(new RoomRecord(r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
				r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
		fault = null;
		return rooms;
	}
}
