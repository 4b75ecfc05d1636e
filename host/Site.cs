// Builds a layout dungeon in the stand-in world: room prefabs, a generator high above the
// location, portals in and out, the location proxy, all registered as the game would hold them;
// also a surface site and a remote player.
using System;
using UnityEngine;
using SoftReferenceableAssets;

public static class Site
{
    public static GameObject Prefab(string name, params Type[] components)
    {
        ZNetView.m_forceDisableInit = true;
        var go = new GameObject(name);
        foreach (var type in components) go.AddComponent(type);
        ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
        ZNetView.m_forceDisableInit = false;
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 local, float yaw, params Type[] components)
    {
        ZNetView.m_forceDisableInit = true;
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.transform.localPosition = local; go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        foreach (var type in components) go.AddComponent(type);
        ZNetView.m_forceDisableInit = false;
        // A networked part is also known to the scene as a prefab of its own name.
        if (go.GetComponent<ZNetView>() != null) ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
        return go;
    }

    /// <summary>An 8 by 8 room with doorways on the given sides (0 north, 90 east, ...).</summary>
    static void Room(string name, bool entrance, bool endCap, params float[] sides)
    {
        var prefab = Prefab(name, typeof(Room));
        var room = prefab.GetComponent<Room>(); room.m_entrance = entrance; room.m_endCap = endCap;
        if (endCap) room.m_size = new Vector3Int(0, 4, 0);
        foreach (var yaw in sides)
        {
            var door = Child(prefab, "door" + yaw, Quaternion.Euler(0, yaw, 0) * new Vector3(0, 0, endCap ? 0 : 4), yaw, typeof(RoomConnection));
            door.GetComponent<RoomConnection>().m_type = "stone";
        }
        if (entrance) { var inside = Child(prefab, "entrance", new Vector3(0, 0, -4), 180, typeof(RoomConnection)); inside.GetComponent<RoomConnection>().m_entrance = true; }
        if (!entrance && !endCap) Child(prefab, "TreasureChest_crypt", Vector3.zero, 0, typeof(ZNetView), typeof(Container));
        DungeonDB.instance.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(prefab), m_theme = global::Room.Theme.Crypt });
    }

    static bool _built;
    /// <summary>The "Crypt2" location, its room set and the proxy prefab, built once.</summary>
    public static ZoneSystem.ZoneLocation Crypt()
    {
        var hash = "Crypt2".GetStableHashCode();
        if (_built) return ZoneSystem.instance.GetLocation(hash);
        _built = true;
        Room("crypt_entrance", true, false, 0);
        Room("crypt_hall", false, false, 0, 90, 180, 270);
        Room("crypt_corridor", false, false, 0, 180);
        Room("crypt_cap", false, true, 180);
        var location = Prefab("Crypt2", typeof(ZNetView), typeof(Location));
        location.GetComponent<Location>().m_hasInterior = true;
        var generator = Child(location, "DG_Crypt2", new Vector3(0, 5000, 0), 0, typeof(ZNetView), typeof(DungeonGenerator));
        generator.GetComponent<DungeonGenerator>().m_zoneSize = new Vector3(60, 64, 60);
        ZNetScene.instance.m_namedPrefabs["DG_Crypt2".GetStableHashCode()] = generator;
        var outside = Child(location, "portal_out", new Vector3(0, 0, 6), 0, typeof(Teleport)).GetComponent<Teleport>();
        var inside = Child(location, "portal_in", new Vector3(0, 5000, -2), 0, typeof(Teleport)).GetComponent<Teleport>();
        outside.m_targetPoint = inside; inside.m_targetPoint = outside;
        ZoneSystem.instance.m_locationProxyPrefab = Prefab("LocationProxy", typeof(ZNetView), typeof(LocationProxy));
        var zoneLocation = new ZoneSystem.ZoneLocation { m_prefabName = "Crypt2", m_prefab = new SoftReference<GameObject>(location), m_exteriorRadius = 20, m_interiorRadius = 30 };
        ZoneSystem.instance.m_locationsByHash[hash] = zoneLocation;
        return zoneLocation;
    }

    /// <summary>Generates a Crypt2 site in the zone as the zone system does when the zone is first made, then loads it.</summary>
    public static LocationProxy Place(Vector2s zone, int seed)
    {
        var location = Crypt();
        var at = ZoneSystem.GetZonePos(zone);
        ZoneSystem.instance.m_loadedZones.Add(zone);
        ZoneSystem.instance.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = location, m_position = at, m_placed = true };
        var proxy = ZoneSystem.instance.SpawnLocation(location, seed, at, Quaternion.identity, ZoneSystem.SpawnMode.Full).GetComponentInParent<LocationProxy>();
        proxy.SpawnLocation();
        return proxy;
    }

    /// <summary>Places a "CharredFortress" surface site, a location with no interior, in the zone and loads it.</summary>
    public static LocationProxy Surface(Vector2s zone)
    {
        var hash = "CharredFortress".GetStableHashCode();
        if (ZoneSystem.instance.GetLocation(hash) is not { } location)
        {
            Crypt();
            location = new ZoneSystem.ZoneLocation { m_prefabName = "CharredFortress", m_prefab = new SoftReference<GameObject>(Prefab("CharredFortress", typeof(ZNetView), typeof(Location))), m_exteriorRadius = 32 };
            ZoneSystem.instance.m_locationsByHash[hash] = location;
        }
        var at = ZoneSystem.GetZonePos(zone);
        ZoneSystem.instance.m_loadedZones.Add(zone);
        ZoneSystem.instance.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = location, m_position = at, m_placed = true };
        var proxy = ZoneSystem.instance.SpawnLocation(location, 1, at, Quaternion.identity, ZoneSystem.SpawnMode.Full).GetComponentInParent<LocationProxy>();
        proxy.SpawnLocation();
        return proxy;
    }

    /// <summary>A remote player: its peer and its character record, both at the position.</summary>
    public static ZNetPeer Peer(long uid, long playerID, Vector3 at)
    {
        if (Game.instance.m_playerPrefab == null) Game.instance.m_playerPrefab = new GameObject("Player");
        var character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        character.SetOwner(uid); character.Set(ZDOVars.s_playerID, playerID);
        var peer = new ZNetPeer { m_uid = uid, m_playerID = playerID, m_refPos = at, m_characterID = character.m_uid };
        ZNet.instance.m_peers.Add(peer);
        return peer;
    }
}
