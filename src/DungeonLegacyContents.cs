/*
 * Rebuilds from a dungeon generator's room layout the positions where each room's networked
 * objects and doors first stood, keyed by prefab hash. Contains then tells whether an object
 * without a creator sits at one of those fixture spots. Read builds the whole set, or returns null
 * if any room can't be checked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Dungeons {
  internal sealed class DungeonLegacyContents {
    /// <summary>
    /// Settles marks objects with StaticPhysics, which may have shifted from their placed spot.
    /// </summary>
    readonly Dictionary<int, List<(Vector3 Position, Quaternion Rotation, bool Settles)>> _fixtures = new();

    internal bool Contains(ZDO candidate) {
      // Objects with a creator set never count as fixtures.
      if (candidate.GetLong(ZDOVars.s_creator, 0L) != 0 || !_fixtures.TryGetValue(candidate.GetPrefab(), out var expected)) return false;
      var position = candidate.GetPosition();
      foreach (var fixture in expected) {
        var delta = position - fixture.Position;
        float distanceSqr = delta.sqrMagnitude;
        // Being within 1 unit counts as a match for any fixture.
        if (distanceSqr <= 1f) return true;
        // A settling fixture also matches when FixtureDistance gives a finite value for the
        // offset, the horizontal offset and the rotation difference.
        if (fixture.Settles && !float.IsPositiveInfinity(DungeonContentsRules.FixtureDistance(
          distanceSqr, delta.x * delta.x + delta.z * delta.z,
          Quaternion.Angle(candidate.GetRotation(), fixture.Rotation), true))) return true;
      }
      return false;
    }

    internal static DungeonLegacyContents Read(ZDO generator) {
      var prefab = ZNetScene.instance.GetPrefab(generator.GetPrefab());
      var template = prefab == null ? null : prefab.GetComponent<DungeonGenerator>();
      if (template == null || template.m_algorithm != DungeonGenerator.Algorithm.Dungeon || DungeonDB.instance == null) return null;
      List<DungeonLayout.Placement> rooms = DungeonLayout.Rooms(generator, out _);
      if (rooms == null) return null;
      var result = new DungeonLegacyContents();
      foreach (var placement in rooms) {
        int hash = placement.Hash;
        var position = placement.Position;
        var rotation = placement.Rotation;
        DungeonDB.RoomData room = DungeonDB.instance.GetRoom(hash);
        // A single room with a foreign theme, outside the interior, or in a different zone from
        // the generator invalidates the whole set.
        if (room == null || (room.m_theme & template.m_themes) == 0
            || !Character.InInterior(position)
            || ZoneSystem.GetZone(position) != ZoneSystem.GetZone(generator.GetPosition())) return null;
        room.m_prefab.Load();
        // The asset is released in finally, even on the early return.
        try {
          if (room.m_prefab.Asset == null) return null;
          result.ReadRoom(room.m_prefab.Asset, template, position, rotation);
        } finally { room.m_prefab.Release(); }
      }
      return result;
    }

    void ReadRoom(GameObject prefab, DungeonGenerator template, Vector3 position, Quaternion rotation) {
      Transform source = prefab.transform;
      // This rotation turns the prefab's own orientation into the placed one and is applied to
      // each child's offset from the prefab root.
      Quaternion delta = rotation * Quaternion.Inverse(source.rotation);
      foreach (ZNetView zdo in Utils.GetEnabledComponentsInChildren<ZNetView>(prefab)) Add(zdo.gameObject,
        position + delta * (zdo.transform.position - source.position), delta * zdo.transform.rotation,
        zdo.GetComponent<StaticPhysics>() != null);
      // Each connection gets a candidate for every door type of its connection type. Doors don't
      // settle, so only the 1-unit position check applies to them.
      foreach (RoomConnection connection in prefab.GetComponentsInChildren<RoomConnection>())
        foreach (DungeonGenerator.DoorDef door in template.m_doorTypes)
          if (door.m_prefab != null && door.m_connectionType == connection.m_type)
            Add(door.m_prefab, position + delta * (connection.transform.position - source.position),
              Quaternion.identity, false);
    }

    void Add(GameObject prefab, Vector3 position, Quaternion rotation, bool settles) {
      int hash = StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(prefab));
      if (!_fixtures.TryGetValue(hash, out var list)) _fixtures.Add(hash, list = new List<(Vector3, Quaternion, bool)>());
      list.Add((position, rotation, settles));
    }
  }
}
