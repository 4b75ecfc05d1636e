using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Dungeons;

// Contents check for legacy generators. The generator's saved rooms are read; the network
// objects and door prefabs of each room are then placed by the room's saved transform,
// and a live dungeon piece matches a room if it is one of those at that position. Pieces
// with a creator match nothing. A saved room that does not resolve, does not fit the
// generator's themes or lies outside the generator's interior zone makes the read abstain.
internal sealed class DungeonLegacyContents
{
	private readonly Dictionary<int, List<Vector3>> _positions = new();

	internal bool Contains(ZDO candidate)
	{
		// Pieces with a creator never match. Neither do prefabs that no room produced.
		if (candidate.GetLong(ZDOVars.s_creator, 0L) != 0L ||
			!_positions.TryGetValue(candidate.GetPrefab(), out List<Vector3> expected))
			return false;
		Vector3 position = candidate.GetPosition();
		// Within one unit of an expected spot.
		return expected.Any(p => (p - position).sqrMagnitude <= 1f);
	}

	internal static DungeonLegacyContents Read(ZDO generator)
	{
		GameObject prefab = ZNetScene.instance.GetPrefab(generator.GetPrefab());
		DungeonGenerator template = prefab == null ? null : prefab.GetComponent<DungeonGenerator>();
		if (template == null || template.m_algorithm != DungeonGenerator.Algorithm.Dungeon ||
			DungeonDB.instance == null) return null;
		// Rooms, not Read, so zero hashes are rejected here by GetRoom, and positions by the
		// interior and zone checks below.
		List<DungeonLayout.Placement> saved = DungeonLayout.Rooms(generator, out _);
		if (saved == null) return null;
		DungeonLegacyContents contents = new();
		foreach (DungeonLayout.Placement placement in saved)
		{
			// One bad room voids the whole read rather than giving partial contents.
			if (DungeonDB.instance.GetRoom(placement.Hash) is not { } room ||
				(room.m_theme & template.m_themes) == 0 ||
				!Character.InInterior(placement.Position) ||
				ZoneSystem.GetZone(placement.Position) != ZoneSystem.GetZone(generator.GetPosition())) return null;
			room.m_prefab.Load();
			// The finally releases the prefab even when the asset is missing and the read returns
			// early.
			try
			{
				if (room.m_prefab.Asset == null) return null;
				contents.ReadRoom(room.m_prefab.Asset, template, placement.Position, placement.Rotation);
			}
			finally { room.m_prefab.Release(); }
		}
		return contents;
	}

	private void ReadRoom(GameObject prefab, DungeonGenerator template, Vector3 position, Quaternion rotation)
	{
		Transform source = prefab.transform;
		// Children follow at rotation * relative rotation.
		Quaternion delta = rotation * Quaternion.Inverse(source.rotation);
		foreach (ZNetView view in Utils.GetEnabledComponentsInChildren<ZNetView>(prefab))
			Add(view.gameObject, position + delta * (view.transform.position - source.position));
		foreach (RoomConnection connection in prefab.GetComponentsInChildren<RoomConnection>())
			foreach (DungeonGenerator.DoorDef door in template.m_doorTypes)
				if (door.m_prefab != null && door.m_connectionType == connection.m_type)
					Add(door.m_prefab,
						position + delta * (connection.transform.position - source.position));
	}

	private void Add(GameObject prefab, Vector3 position)
	{
		int hash = Utils.GetPrefabName(prefab).GetStableHashCode();
		// Positions are kept per prefab hash; duplicates stay.
		if (!_positions.TryGetValue(hash, out List<Vector3> list)) _positions.Add(hash, list = new List<Vector3>());
		list.Add(position);
	}
}
