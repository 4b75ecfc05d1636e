// Stand-in for the game's own classes (not rebuilt): world objects, zones, networking, players,
// containers, spawners and dungeon generation, with only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[assembly: System.Diagnostics.Debuggable(System.Diagnostics.DebuggableAttribute.DebuggingModes.Default | System.Diagnostics.DebuggableAttribute.DebuggingModes.DisableOptimizations)]

/// <summary>A world object's synced record: values stored under stable name hashes.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public bool Persistent = true, Distant;
    public ObjectType Type;
    public uint DataRevision, OwnerRevision;
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }
    readonly Dictionary<int, object> _values = new();
    int _prefab;
    Vector3 _position;
    Quaternion _rotation = Quaternion.identity;
    ZDOExtraData.ConnectionType _connectionType;
    ZDOID _connection = ZDOID.None;
    public bool IsValid() => !m_uid.IsNone();
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { m_owner = uid; OwnerRevision++; }
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 p) => _position = p;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion r) => _rotation = r;
    public Vector2s GetSector() => ZoneSystem.GetZone(_position);
    public ZoneSystem.SectorIndex GetSectorIndex() => ZoneSystem.SectorToIndex(GetSector());
    public bool OutsideZones => GetSector().x < -ZoneSystem.WorldZones || GetSector().x > ZoneSystem.WorldZones;
    T Get<T>(int key, T def) => _values.TryGetValue(key, out var v) && v is T t ? t : def;
    void Put(int key, object value) { _values[key] = value; DataRevision++; }
    public void Set(int key, int value, bool okForNotOwner = false) => Put(key, value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(int key, bool value) => Put(key, value ? 1 : 0);
    public void Set(int key, string value) => Put(key, value);
    public void Set(int key, byte[] value) => Put(key, value);
    public void Set(int key, Vector3 value) => Put(key, value);
    public void Set(int key, Quaternion value) => Put(key, value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public int GetInt(int key, int def = 0) => Get(key, def);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public Vector3 GetVec3(string name, Vector3 def) => GetVec3(name.GetStableHashCode(), def);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public long GetLong(int key, long def = 0) => Get(key, def);
    public float GetFloat(int key, float def = 0) => Get(key, def);
    public bool GetBool(int key, bool def = false) => _values.TryGetValue(key, out var v) && v is int i ? i != 0 : def;
    public string GetString(int key, string def = "") => Get(key, def);
    public byte[] GetByteArray(int key, byte[] def = null) => Get(key, def);
    public Vector3 GetVec3(int key, Vector3 def) => Get(key, def);
    public bool GetVec3(int key, out Vector3 value) { bool found = _values.TryGetValue(key, out var v) && v is Vector3; value = found ? (Vector3)v : default; return found; }
    public Quaternion GetQuaternion(int key, Quaternion def) => Get(key, def);
    public Quaternion GetQuaternion(string name, Quaternion def) => GetQuaternion(name.GetStableHashCode(), def);
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { _connectionType = type; _connection = target; }
    public ZDOExtraData.ConnectionType GetConnectionType() => _connectionType;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => _connectionType == type ? _connection : ZDOID.None;
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(_prefab); pkg.Write(_position); pkg.Write(_rotation); pkg.Write(_values.Count);
        foreach (var pair in _values) { pkg.Write(pair.Key); pkg.Write(pair.Value?.ToString() ?? ""); }
    }
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the string that is the same on every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_preSnow = "preSnow".GetStableHashCode();
    public static readonly int s_roomData = "roomData".GetStableHashCode();
    public static readonly int s_rooms = "rooms".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

/// <summary>Holds every world object record, indexed by id and by zone sector.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1;
    public static long GetSessionID() => s_sessionID;
    uint m_nextUid = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[(ZoneSystem.WorldZones * 2 + 1) * (ZoneSystem.WorldZones * 2 + 1)];
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new();
    public List<ZDOPeer> m_peers = new();
    public List<ZDOID> m_destroySendList = new();
    public Dictionary<ZDOID, long> m_deadZDOs = new();
    public HashSet<ZDOID> m_clientChangeQueue = new();
    public int m_zdosSent;
    public ZDOMan() { instance = this; }
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new();
        public struct PeerZDOInfo
        {
            public uint m_dataRevision, m_ownerRevision; public float m_syncTime;
            public PeerZDOInfo(uint dataRevision, uint ownerRevision, float syncTime) { m_dataRevision = dataRevision; m_ownerRevision = ownerRevision; m_syncTime = syncTime; }
        }
    }
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_owner = s_sessionID };
        zdo.SetPosition(position); zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        InitialAddToSector(zdo);
        return zdo;
    }
    public void InitialAddToSector(ZDO zdo) => AddToSector(zdo, zdo.GetSector());
    public void AddToSector(ZDO zdo, Vector2s sector) => AddToSector(zdo, ZoneSystem.SectorToIndex(sector));
    public void RemoveFromSector(ZDO zdo, Vector2s sector) => RemoveFromSector(zdo, ZoneSystem.SectorToIndex(sector));
    public void AddToSector(ZDO zdo, ZoneSystem.SectorIndex sector)
    {
        uint index = sector.Sector;
        if (index >= m_objectsBySector.Length) return;
        (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
    }
    public void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sector)
    {
        uint index = sector.Sector;
        if (index < m_objectsBySector.Length) m_objectsBySector[index]?.Remove(zdo);
    }
    /// <summary>Objects of the zones within the near distance of the sector.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = distance.NearSimulationDistance;
        for (int y = sector.y - area; y <= sector.y + area; y++)
            for (int x = sector.x - area; x <= sector.x + area; x++)
            {
                uint index = ZoneSystem.SectorToIndex(new Vector2s(x, y)).Sector;
                if (index < m_objectsBySector.Length && m_objectsBySector[index] != null) sectorObjects.AddRange(m_objectsBySector[index]);
            }
    }
    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo, zdo.GetSector());
        m_destroySendList.Add(zdo.m_uid);
    }
    public void HandleDestroyedZDO(ZDOID id)
    {
        var zdo = GetZDO(id);
        if (zdo != null) { m_objectsByID.Remove(id); RemoveFromSector(zdo, zdo.GetSector()); }
        m_deadZDOs[id] = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0;
    }
    public void SendDestroyed() => m_destroySendList.Clear();
    public void SetDirtyPortals() { }
    public ZDOPeer FindPeer(ZRpc rpc) => m_peers.Find(p => p.m_peer.m_rpc == rpc);
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg) { }
    public void ResetBeforeLoad() { m_objectsByID.Clear(); Array.Clear(m_objectsBySector); m_portalObjects.Clear(); }
    public void ShutDown() { }
    public void PrepareSave() { }
    /// <summary>Sends one queued object per call, as one packet would.</summary>
    public void SendZDOs(ZDOPeer peer, bool flush)
    {
        foreach (var id in m_clientChangeQueue.Take(1).ToList())
        {
            if (GetZDO(id) is { } zdo) peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, Time.time);
            m_clientChangeQueue.Remove(id);
        }
    }
}

public static class ZDOPool { public static void Release(ZDO zdo) { } }

/// <summary>How many zones around a peer are simulated.</summary>
public struct SimulationDistance
{
    public int NearSimulationDistance, FarSimulationDistance; public bool IsClassic;
    public SimulationDistance(int near, int far, bool classic) { NearSimulationDistance = near; FarSimulationDistance = far; IsClassic = classic; }
    public int TotalSimulationDistance => NearSimulationDistance + FarSimulationDistance;
}

public class World { public string m_name = "world"; public long m_uid = 1; }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    public bool m_isServer = true, m_dedicated;
    public bool m_localAdmin;
    public double m_netTime;
    public Vector3 m_referencePosition;
    public ZDOID LocalPlayerCharacterID;
    public SimulationDistance m_simulationDistance = new(2, 2, false);
    public readonly List<ZNetPeer> m_peers = new();
    public readonly HashSet<string> m_adminList = new();
    public void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localAdmin;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public static long GetUID() => ZDOMan.GetSessionID();
    public long GetWorldUID() => World?.m_uid ?? 0;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        if (ZDOMan.instance?.GetZDO(LocalPlayerCharacterID) is { } own) list.Add(own);
        foreach (var peer in m_peers) if (ZDOMan.instance?.GetZDO(peer.m_characterID) is { } zdo) list.Add(zdo);
        return list;
    }
    public void Update() { m_netTime += Time.deltaTime; }
    public void Disconnect(ZNetPeer peer) { m_peers.Remove(peer); }
    public void Shutdown(bool save = true) { }
    public readonly List<bool> m_saves = new();
    public void SaveWorld(bool sync) => m_saves.Add(sync);
    public void StopAll() { }
    public void SendNetTime() { }
    public void SendServerSyncPlayerData(ZNetPeer peer) => peer.m_rpc.Invoke("ServerSyncedPlayerData", new ZPackage());
    public void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data) { }
}

public interface ISocket { bool IsConnected(); }

public class ZNetPeer
{
    public long m_uid;
    public bool m_server, m_ready = true;
    public ZRpc m_rpc = new();
    public ISocket m_socket;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
    public long m_playerID;
    public SimulationDistance m_simulationDistance = new(2, 2, false);
    public bool IsReady() => m_ready;
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>Links a spawned object to its record.</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_useInitZDO, m_ghostInit, m_forceDisableInit;
    public ZDO m_zdo;
    public bool m_persistent = true, m_ghost, m_distant;
    public ZDO.ObjectType m_type;
    /// <summary>A new object gets its own record unless init is switched off (as for prefabs).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_ghost = m_ghostInit;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent; m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public static void StartGhostInit() => m_ghostInit = true;
    public static void FinishGhostInit() => m_ghostInit = false;
}

/// <summary>The scene's prefabs by name hash and the live objects of records.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();
    public void Awake() => instance = this;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var view) ? view : null;
    public static bool InActiveArea(Vector3 position, Vector3 reference) => InActiveArea(ZoneSystem.GetZone(position), reference);
    public static bool InActiveArea(Vector2s zone, Vector3 reference)
    {
        var center = ZoneSystem.GetZone(reference);
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 2;
        return Math.Abs(zone.x - center.x) <= area && Math.Abs(zone.y - center.y) <= area;
    }
    public bool OutsideActiveArea(Vector3 position) => !InActiveArea(position, ZNet.instance.GetReferencePosition());
    public void OnZDODestroyed(ZDO zdo) { if (m_instances.Remove(zdo, out var view)) Destroy(view.gameObject); }
}

public static class Utils
{
    /// <summary>The prefab name of a clone: the name up to "(Clone)".</summary>
    public static string GetPrefabName(string name) { int cut = name.IndexOf("(Clone)", StringComparison.Ordinal); return cut < 0 ? name : name.Substring(0, cut); }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static T[] GetEnabledComponentsInChildren<T>(GameObject root) where T : Behaviour => Array.FindAll(root.GetComponentsInChildren<T>(), c => c.enabled);
}

/// <summary>A byte buffer written and read in order.</summary>
public class ZPackage
{
    public System.IO.MemoryStream m_stream = new();
    public System.IO.BinaryWriter m_writer;
    public System.IO.BinaryReader m_reader;
    public ZPackage() { m_writer = new(m_stream); m_reader = new(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
    public byte[] GetArray() => m_stream.ToArray();
    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage p) => Write(p.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new(ReadLong(), ReadUInt());
    public Vector2i ReadVector2i() => new(ReadInt(), ReadInt());
}

/// <summary>Calls named handlers by name hash; a call to this peer, or to everybody, runs here.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    public long m_id = ZDOMan.GetSessionID(), m_serverPeerID = ZDOMan.GetSessionID();
    public Dictionary<int, RoutedMethodBase> m_functions = new();
    public readonly List<(long Target, string Method, object[] Args)> m_sent = new();
    public ZRoutedRpc() { instance = this; }
    public long GetServerPeerID() => m_serverPeerID;
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        m_sent.Add((target, method, args));
        if ((target != m_id && target != Everybody) || !m_functions.TryGetValue(method.GetStableHashCode(), out var handler)) return;
        var pkg = new ZPackage();
        foreach (var arg in args) RoutedArgs.Write(pkg, arg);
        pkg.SetPos(0);
        handler.Invoke(m_id, pkg);
    }
    public void InvokeRoutedRPC(string method, params object[] args) => InvokeRoutedRPC(Everybody, method, args);
    /// <summary>Runs a call that another peer sent, as that peer would receive it here.</summary>
    public void Deliver((long Target, string Method, object[] Args) call, long sender)
    {
        if (!m_functions.TryGetValue(call.Method.GetStableHashCode(), out var handler)) return;
        var pkg = new ZPackage();
        foreach (var arg in call.Args) RoutedArgs.Write(pkg, arg);
        pkg.SetPos(0);
        handler.Invoke(sender, pkg);
    }
}

public interface RoutedMethodBase { void Invoke(long sender, ZPackage pkg); }

static class RoutedArgs
{
    public static void Write(ZPackage pkg, object arg)
    {
        switch (arg)
        {
            case int v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            default: throw new ArgumentException("unsupported routed argument " + arg?.GetType());
        }
    }
    public static T Read<T>(ZPackage pkg)
    {
        object v = typeof(T) == typeof(int) ? pkg.ReadInt() : typeof(T) == typeof(long) ? pkg.ReadLong() : typeof(T) == typeof(bool) ? pkg.ReadBool()
            : typeof(T) == typeof(float) ? pkg.ReadSingle() : typeof(T) == typeof(string) ? pkg.ReadString() : typeof(T) == typeof(ZDOID) ? pkg.ReadZDOID()
            : typeof(T) == typeof(Vector3) ? pkg.ReadVector3() : typeof(T) == typeof(ZPackage) ? pkg.ReadPackage() : throw new ArgumentException("unsupported routed argument " + typeof(T));
        return (T)v;
    }
}

public class RoutedMethod<T1, T2> : RoutedMethodBase
{
    readonly Action<long, T1, T2> m_action;
    public RoutedMethod(Action<long, T1, T2> action) { m_action = action; }
    public void Invoke(long sender, ZPackage pkg) => m_action(sender, RoutedArgs.Read<T1>(pkg), RoutedArgs.Read<T2>(pkg));
}

public class RoutedMethod<T1, T2, T3> : RoutedMethodBase
{
    readonly Action<long, T1, T2, T3> m_action;
    public RoutedMethod(Action<long, T1, T2, T3> action) { m_action = action; }
    public void Invoke(long sender, ZPackage pkg) => m_action(sender, RoutedArgs.Read<T1>(pkg), RoutedArgs.Read<T2>(pkg), RoutedArgs.Read<T3>(pkg));
}

public class RoutedMethod<T1, T2, T3, T4> : RoutedMethodBase
{
    readonly Action<long, T1, T2, T3, T4> m_action;
    public RoutedMethod(Action<long, T1, T2, T3, T4> action) { m_action = action; }
    public void Invoke(long sender, ZPackage pkg) => m_action(sender, RoutedArgs.Read<T1>(pkg), RoutedArgs.Read<T2>(pkg), RoutedArgs.Read<T3>(pkg), RoutedArgs.Read<T4>(pkg));
}

public class ZRpc
{
    public string m_hostName;
    public bool m_connected = true;
    public readonly List<(string Method, object[] Args)> m_sent = new();
    public bool IsConnected() => m_connected;
    public void Invoke(string method, params object[] args) => m_sent.Add((method, args));
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }
    public struct SectorIndex { public uint Sector; }
    public const float ZoneSize = 64f;
    public const int WorldZones = 160;
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new();
    public readonly Dictionary<int, ZoneLocation> m_locationsByHash = new();
    public readonly HashSet<Vector2s> m_loadedZones = new();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    public GameObject m_locationProxyPrefab;
    public void Awake() => instance = this;
    public static Vector2s GetZone(Vector3 p) => new(Mathf.FloorToInt((p.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2) / ZoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new(zone.x * ZoneSize, 0, zone.y * ZoneSize);
    public static SectorIndex SectorToIndex(Vector2s s) => new SectorIndex { Sector = (uint)((s.y + WorldZones) * (WorldZones * 2 + 1) + s.x + WorldZones) };
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(string key) => m_globalKeys.Add(key);
    public ZoneLocation GetLocation(int hash) => m_locationsByHash.TryGetValue(hash, out var location) ? location : null;
    public bool IsZoneLoaded(Vector2s zone) => m_loadedZones.Contains(zone);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool circular) => Math.Abs(a.x - b.x) <= radius && Math.Abs(a.y - b.y) <= radius;
    public bool GetLocationIcon(string name, out Vector3 position)
    {
        foreach (var pair in m_locationInstances)
            if (pair.Value.m_location.m_prefabName == name) { position = pair.Value.m_position; return true; }
        position = Vector3.zero;
        return false;
    }
    /// <summary>
    /// Places a location: in Full mode, as when its zone is first generated, a proxy is created and
    /// assigned the location, and the objects get records; otherwise only the objects are placed.
    /// </summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode)
    {
        LocationProxy proxy = null;
        if (mode == SpawnMode.Full)
        {
            proxy = Instantiate(m_locationProxyPrefab, pos, rot).GetComponent<LocationProxy>();
            proxy.SetLocation(location.Hash, seed, false);
        }
        ZNetView.m_forceDisableInit = mode == SpawnMode.Client;
        try
        {
            var root = Instantiate(location.m_prefab.Asset, pos, rot);
            foreach (var generator in root.GetComponentsInChildren<DungeonGenerator>()) generator.Generate(seed, mode);
            if (proxy != null) { root.transform.SetParent(proxy.transform); proxy.m_instance = root; }
            return root;
        }
        finally { ZNetView.m_forceDisableInit = false; }
    }
    public class ZoneLocation
    {
        public string m_prefabName;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public float m_exteriorRadius, m_interiorRadius;
        public int Hash => m_prefabName.GetStableHashCode();
    }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public Vector2s(Vector2i v) : this(v.x, v.y) { }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}
public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public ZNetView m_nview;
    public Inventory m_inventory = new();
    public DropTable m_defaultItems = new();
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public GameObject m_wagon, m_rootObjectOverride;
    public bool m_autoDestroyEmpty, m_inUse;
    public int m_width = 5, m_height = 2;
    public uint m_lastRevision = uint.MaxValue;
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems)) { AddDefaultItems(); m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true); }
        Load();
    }
    /// <summary>Rolls the default table into the inventory and saves.</summary>
    public void AddDefaultItems()
    {
        foreach (var drop in m_defaultItems.GetDropList()) m_inventory.AddItem(drop);
        Save();
    }
    public string GetHoverText() => name + (m_inventory.NrOfItems() == 0 ? " (empty)" : "");
    public bool IsInUse() => m_inUse;
    public void Save()
    {
        var zdo = m_nview?.GetZDO();
        if (zdo == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
        m_lastRevision = zdo.DataRevision;
    }
    public void Load()
    {
        var zdo = m_nview?.GetZDO();
        if (zdo == null || zdo.DataRevision == m_lastRevision) return;
        string data = zdo.GetString(ZDOVars.s_items);
        m_lastRevision = zdo.DataRevision;
        if (data.Length != 0) m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        else m_inventory.RemoveAll();
    }
    public void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        // An empty chest set to destroy itself when empty is removed by its owner.
        if (m_autoDestroyEmpty && m_nview.IsOwner() && m_inventory.NrOfItems() == 0) { ZDOMan.instance.DestroyZDO(m_nview.GetZDO()); UnityEngine.Object.Destroy(gameObject); }
    }
    /// <summary>
    /// Empty in this stub, so no open or stack request gets a reply, whereas the game's container
    /// answers the requesting peer.
    /// </summary>
    public void RPC_RequestOpen(long uid, long playerID) { }
    public void RPC_RequestStack(long uid, long playerID) { }
    public void RPC_RequestTakeAll(long uid, long playerID) { if (!m_nview.IsOwner()) return; m_inventory.RemoveAll(); Save(); }
}

/// <summary>Items dropped by weighted picks.</summary>
public class DropTable
{
    public struct DropData { public GameObject m_item; public int m_stackMin, m_stackMax; public float m_weight; }
    public List<DropData> m_drops = new();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public DropTable Clone() { var copy = (DropTable)MemberwiseClone(); copy.m_drops = new(m_drops); return copy; }
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count; i++)
        {
            // Each pick here is uniform over m_drops, and every pick adds exactly m_stackMin
            // copies (at least one), so m_weight and m_stackMax have no effect. The game's drop
            // table instead weights its picks and rolls a stack size within the range.
            var drop = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            for (int n = Math.Max(1, drop.m_stackMin); n > 0; n--) result.Add(drop.m_item);
        }
        return result;
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new();
    public int NrOfItems() => m_inventory.Count;
    public void RemoveAll() => m_inventory.Clear();
    public void AddItem(GameObject prefab)
    {
        var data = prefab.GetComponent<ItemDrop>()?.m_itemData;
        if (data == null) return;
        var same = m_inventory.Find(i => i.m_dropPrefab == prefab && i.m_stack < i.m_shared.m_maxStackSize);
        if (same != null) { same.m_stack++; return; }
        var item = data.Clone(); item.m_dropPrefab = prefab; item.m_stack = 1;
        item.m_gridPos = new Vector2i(m_inventory.Count % 8, m_inventory.Count / 8);
        m_inventory.Add(item);
    }
    /// <summary>
    /// Only the prefab name and stack count of each item are written here. The game's inventory
    /// format also stores a version, grid position, durability, quality and other item fields.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory) { pkg.Write(item.m_dropPrefab?.name ?? ""); pkg.Write(item.m_stack); }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt();
            if (prefab == null) continue;
            AddItem(prefab);
            m_inventory[^1].m_stack = stack;
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public void DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) { }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public void Awake() => instance = this;
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemData m_itemData = new();
    public bool m_autoDestroy = true;
    public void Awake() => m_nview = GetComponent<ZNetView>();
    public bool IsInsideBase() => EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.PlayerBase, 0f) != null;
    /// <summary>
    /// Always false in this stub, where the game checks whether the item lies in tar.
    /// </summary>
    public bool InTar() => false;
    public bool IsPiece() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_piece);
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount;
        return drop;
    }
    public class ItemData
    {
        public class SharedData { public string m_name = ""; public int m_maxStackSize = 1; }
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public bool m_pickedUp;
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new(m_customData); return copy; }
        /// <summary>
        /// Reads one compact item record: prefab hash, grid column and row as bytes, a quality byte,
        /// a flag byte, then a ushort durability when flag 4 is set and a ushort count when flag 8
        /// is set; flag 16 adds the crafter id and name, flag 1 marks a picked-up item.
        /// </summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            int hash = pkg.ReadInt();
            var item = new ItemData { m_gridPos = new Vector2i(pkg.ReadByte(), pkg.ReadByte()) };
            pkg.ReadByte();
            byte flags = pkg.ReadByte();
            if ((flags & 4) != 0) pkg.ReadUShort();
            if ((flags & 8) != 0) item.m_stack = pkg.ReadUShort();
            if ((flags & 16) != 0) { item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString(); }
            item.m_pickedUp = (flags & 1) != 0;
            return (hash, item);
        }
    }
}

public static class Version { public enum Item : byte { Compact = 108, Current = 110 } }

public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm { Dungeon, CampGrid, CampRadial }
    public class DoorDef { public GameObject m_prefab; public string m_connectionType = ""; }
    public ZNetView m_nview;
    public Algorithm m_algorithm;
    public int m_minRooms = 3, m_maxRooms = 10, m_minRequiredRooms, m_generatedSeed;
    public List<string> m_requiredRooms = new();
    public Room.Theme m_themes = Room.Theme.Crypt;
    public Vector3 m_zoneCenter, m_zoneSize = new(64, 64, 64), m_originalPosition;
    public bool m_useCustomInteriorTransform, m_alternativeFunctionality, m_addBaseSeedToRandomSpawn;
    public List<DoorDef> m_doorTypes = new();
    public static List<Room> m_placedRooms = new();
    public static List<RoomConnection> m_openConnections = new(), m_doorConnections = new();
    public static List<DungeonDB.RoomData> m_availableRooms = new(), m_tempRooms = new();
    public static int m_forceSeed = int.MinValue;
    public void Awake() { m_nview = GetComponentInParent<ZNetView>(); m_originalPosition = transform.localPosition; }
    public int GetSeed() => m_forceSeed != int.MinValue ? m_forceSeed : (int)transform.position.x * 7919 + (int)transform.position.z * 104729;
    public void Generate(ZoneSystem.SpawnMode mode) => Generate(GetSeed(), mode);
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        m_generatedSeed = seed;
        m_zoneCenter = transform.position;
        SetupColliders();
        SetupAvailableRooms();
        var state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);
        GenerateRooms(mode);
        UnityEngine.Random.state = state;
        Save();
        LoadRoomPrefabsAsync();
        Spawn();
    }
    public void GenerateRooms(ZoneSystem.SpawnMode mode)
    {
        m_placedRooms.Clear(); m_openConnections.Clear(); m_doorConnections.Clear();
        PlaceStartRoom(mode);
        for (int i = 0; i < m_maxRooms; i++)
        {
            PlaceOneRoom(mode);
            if (CheckRequiredRooms() && m_placedRooms.Count > m_minRooms) break;
        }
        PlaceEndCaps(mode);
        PlaceDoors(mode);
    }
    public void SetupColliders() { }
    public void SetupAvailableRooms()
    {
        m_availableRooms.Clear();
        foreach (var room in DungeonDB.GetRooms()) if ((room.m_theme & m_themes) != 0 && room.m_enabled) m_availableRooms.Add(room);
    }
    public bool CheckRequiredRooms()
    {
        if (m_minRequiredRooms == 0 || m_requiredRooms.Count == 0) return true;
        int count = 0;
        foreach (var room in m_placedRooms) if (m_requiredRooms.Contains(Utils.GetPrefabName(room.gameObject))) count++;
        return count >= m_minRequiredRooms;
    }
    public bool PlaceStartRoom(ZoneSystem.SpawnMode mode)
    {
        var start = m_availableRooms.Find(r => r.RoomInPrefab.m_entrance);
        if (start == null) return false;
        var entrance = start.RoomInPrefab.GetEntrance();
        PlaceRoom(start, transform.position - transform.rotation * entrance.transform.localPosition, transform.rotation, null, mode);
        return true;
    }
    /// <summary>Joins a random fitting room to a random open connection.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool PlaceOneRoom(ZoneSystem.SpawnMode mode)
    {
        if (m_openConnections.Count == 0) return false;
        var open = m_openConnections[UnityEngine.Random.Range(0, m_openConnections.Count)];
        m_tempRooms.Clear();
        foreach (var data in m_availableRooms)
        {
            var room = data.RoomInPrefab;
            if (!room.m_entrance && !room.m_endCap && Array.Exists(room.GetConnections(), c => c.m_type == open.m_type)) m_tempRooms.Add(data);
        }
        if (m_tempRooms.Count == 0) return false;
        var pick = m_tempRooms[UnityEngine.Random.Range(0, m_tempRooms.Count)];
        return TryJoin(pick, open, mode);
    }
    bool TryJoin(DungeonDB.RoomData data, RoomConnection open, ZoneSystem.SpawnMode mode)
    {
        var room = data.RoomInPrefab;
        var joint = Array.Find(room.GetConnections(), c => c.m_type == open.m_type);
        var rot = open.transform.rotation * Quaternion.Euler(0, 180, 0) * Quaternion.Inverse(joint.transform.localRotation);
        var pos = open.transform.position - rot * joint.transform.localPosition;
        if (TestCollision(room, pos, rot)) return false;
        var placed = PlaceRoom(data, pos, rot, open, mode);
        m_openConnections.Remove(open);
        if (open.m_allowDoor) m_doorConnections.Add(open);
        return placed != null;
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlaceEndCaps(ZoneSystem.SpawnMode mode)
    {
        for (int i = 0; i < m_openConnections.Count; i++)
        {
            RoomConnection open = m_openConnections[i];
            foreach (DungeonDB.RoomData data in m_availableRooms)
            {
                Room cap = data.RoomInPrefab;
                if (!cap.m_endCap || !cap.HaveConnection(open)) continue;
                if (TestCollision(cap, open.transform.position, open.transform.rotation)) continue;
                PlaceRoom(data, open.transform.position, open.transform.rotation, open, mode);
                break;
            }
        }
    }
    public void PlaceDoors(ZoneSystem.SpawnMode mode)
    {
        foreach (var connection in m_doorConnections)
        {
            var door = m_doorTypes.Find(d => d.m_connectionType == connection.m_type);
            if (door?.m_prefab != null) Instantiate(door.m_prefab, connection.transform.position, connection.transform.rotation).transform.SetParent(transform);
        }
    }
    /// <summary>True when the room's box at the pose leaves the zone or overlaps a placed room's box.</summary>
    public bool TestCollision(Room room, Vector3 pos, Quaternion rot)
    {
        var box = new Bounds(pos, Extent(room, rot) - Vector3.one * 0.2f);
        var zone = new Bounds(m_zoneCenter, m_zoneSize);
        if (!zone.Contains(box.min) || !zone.Contains(box.max)) return true;
        foreach (var placed in m_placedRooms)
        {
            var other = new Bounds(placed.transform.position, Extent(placed, placed.transform.rotation));
            if (box.Intersects(other)) return true;
        }
        return false;
    }
    static Vector3 Extent(Room room, Quaternion rot)
    {
        var v = rot * new Vector3(room.m_size.x, room.m_size.y, room.m_size.z);
        return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }
    public Room PlaceRoom(DungeonDB.RoomData data, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        var go = Instantiate(data.RoomInPrefab.gameObject, pos, rot);
        go.name = data.RoomInPrefab.gameObject.name;
        go.transform.SetParent(transform);
        var room = go.GetComponent<Room>();
        m_placedRooms.Add(room);
        foreach (var connection in room.GetConnections())
            if (fromConnection == null || !connection.TestContact(fromConnection)) m_openConnections.Add(connection);
        return room;
    }
    /// <summary>Writes the placed rooms to the generator's record.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Save()
    {
        var zdo = m_nview?.GetZDO();
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_rooms, m_placedRooms.Count);
        for (int i = 0; i < m_placedRooms.Count; i++)
        {
            var room = m_placedRooms[i].transform;
            zdo.Set("room" + i, Utils.GetPrefabName(room.gameObject).GetStableHashCode());
            zdo.Set("room" + i + "_pos", room.position);
            zdo.Set("room" + i + "_rot", room.rotation);
        }
    }
    /// <summary>
    /// This method and Spawn are empty in this stub, so no room prefab is loaded and no room
    /// content is spawned after generation, as the game's generator does.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LoadRoomPrefabsAsync() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Spawn() { }
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public readonly List<RoomData> m_rooms = new();
    public void Awake() => instance = this;
    public static List<RoomData> GetRooms() => instance == null ? new List<RoomData>() : instance.m_rooms;
    public RoomData GetRoom(int hash) => m_rooms.Find(r => r.Hash == hash);
    public class RoomData
    {
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Room.Theme m_theme;
        public bool m_enabled = true;
        public Room RoomInPrefab => m_prefab.Asset.GetComponent<Room>();
        public Room m_room => RoomInPrefab;
        public int Hash => m_prefab.Asset.name.GetStableHashCode();
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public class Group
    {
        public readonly List<CreatureSpawner> m_members = new();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SpawnWeighted()
        {
            if (m_members.Count == 0) return false;
            m_members[UnityEngine.Random.Range(0, m_members.Count)].Spawn();
            return true;
        }
    }
    public ZNetView m_nview;
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f, m_triggerDistance = 60f, m_triggerNoise;
    public bool m_spawnAtDay = true, m_spawnAtNight = true;
    public Group m_spawnGroup;
    public void Awake() => m_nview = GetComponent<ZNetView>();
    public bool HasSpawned() => m_nview.GetZDO().GetConnectionType() == ZDOExtraData.ConnectionType.Spawned;
    /// <summary>Spawns the creature when the spawner has no living link and a player is in range.</summary>
    public void UpdateSpawner()
    {
        if (!m_nview.IsOwner()) return;
        var linked = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        if (!linked.IsNone() || HasSpawned() && m_respawnTimeMinuts <= 0f) return;
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        if (m_spawnGroup != null) m_spawnGroup.SpawnWeighted(); else Spawn();
    }
    public ZNetView Spawn()
    {
        var creature = Instantiate(m_creaturePrefab, transform.position, transform.rotation).GetComponent<ZNetView>();
        if (creature?.GetZDO() != null) m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, creature.GetZDO().m_uid);
        return creature;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public Character m_character;
    public List<KeyValuePair<GameObject, int>> m_drops = new();
    public void Awake() => m_character = GetComponent<Character>();
    public List<KeyValuePair<GameObject, int>> GenerateDropList() => new(m_drops);
}

public class Character : MonoBehaviour
{
    /// <summary>Interiors are built far above the world.</summary>
    public const float InteriorHeight = 4000f;
    public string m_bossEvent = "", m_defeatSetGlobalKey = "";
    public bool m_boss;
    public float m_health = 10f;
    public static bool InInterior(Vector3 position) => position.y > InteriorHeight;
    public bool IsBoss() => m_boss;
    public float GetHealth() => m_health;
}
public class Humanoid : Character {}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    public long m_playerID;
    public bool m_teleporting;
    public float m_teleportCooldown, m_teleportTimer;
    public GameObject m_hovering;
    public void Awake() => s_players.Add(this);
    public void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players;
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Exists(p => Vector3.Distance(p.transform.position, point) < range);
    /// <summary>
    /// This stub ignores minNoise and checks distance only, while the game's overload also takes
    /// the player's noise into account.
    /// </summary>
    public static bool IsPlayerInRange(Vector3 point, float range, float minNoise) => IsPlayerInRange(point, range);
    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;
    public GameObject GetHoverObject() => m_hovering;
    public Transform m_attached;
    public Transform GetAttachPoint() => m_attached;
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        transform.position = pos; transform.rotation = rot;
        m_teleportCooldown = 0f;
        return true;
    }
}

public class PlayerProfile
{
    public Vector3? m_customSpawnPoint;
    public Vector3 m_homePoint;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public Vector3 GetHomePoint() => m_homePoint;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public HashSet<int> PortalPrefabHash = new();
    public GameObject m_playerPrefab;
    public string m_StartLocation = "StartTemple";
    public PlayerProfile m_playerProfile = new();
    public bool m_shuttingDown;
    public void Awake() => instance = this;
    public bool IsShuttingDown() => m_shuttingDown;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SavePlayerProfile(bool setLogoutPoint) { }
    /// <summary>Creates the local player at the spawn point.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player;
        if (m_playerPrefab != null) player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        else { player = new GameObject("Player").AddComponent<Player>(); player.transform.position = spawnPoint; }
        Player.m_localPlayer = player;
        return player;
    }
}

public class Hud : MonoBehaviour
{
    public TMPro.TextMeshProUGUI m_hoverName = new() { text = "" };
    /// <summary>
    /// In this stub the player and draw percentage are ignored and the hover name is only cleared.
    /// The game fills the hover name from the hovered object and updates the crosshair.
    /// </summary>
    public void UpdateCrosshair(Player player, float bowDrawPercentage) { m_hoverName.text = ""; }
}

public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new();
    public DungeonGenerator m_generator;
    public Heightmap.Biome m_biome;
    public bool m_hasInterior;
    public float m_exteriorRadius = 20f;
    public void Awake() { s_allLocations.Add(this); m_generator = GetComponentInChildren<DungeonGenerator>(); }
    public void OnDestroy() => s_allLocations.Remove(this);
    /// <summary>The location whose exterior, or interior zone, holds the point.</summary>
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (var location in s_allLocations)
        {
            var p = location.transform.position;
            if (new Vector3(point.x - p.x, 0f, point.z - p.z).magnitude < location.m_exteriorRadius) return location;
            if (checkDungeons && location.m_hasInterior && Character.InInterior(point) && ZoneSystem.GetZone(point) == ZoneSystem.GetZone(p)) return location;
        }
        return null;
    }
    public static Location GetZoneLocation(Vector3 point) => s_allLocations.Find(l => ZoneSystem.GetZone(l.transform.position) == ZoneSystem.GetZone(point));
}

public class LocationProxy : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_instance;
    public void Awake() => m_nview = GetComponent<ZNetView>();
    public void SetLocation(int location, int seed, bool spawnNow)
    {
        m_nview.GetZDO().Set(ZDOVars.s_location, location);
        m_nview.GetZDO().Set(ZDOVars.s_seed, seed);
        if (spawnNow) SpawnLocation();
    }
    /// <summary>Makes the location stand (placing it when the zone was not generated here); true when it stands.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        var zdo = m_nview.GetZDO();
        var location = ZoneSystem.instance.GetLocation(zdo.GetInt(ZDOVars.s_location));
        if (location == null) return false;
        if (m_instance != null) return true;
        m_instance = ZoneSystem.instance.SpawnLocation(location, zdo.GetInt(ZDOVars.s_seed), transform.position, transform.rotation, ZoneSystem.SpawnMode.Client);
        m_instance.transform.SetParent(transform);
        return true;
    }
    public void OnDestroy() { }
}

public class Piece : MonoBehaviour
{
    static readonly List<Piece> s_allPieces = new();
    public long m_creator;
    public void Awake() => s_allPieces.Add(this);
    public void OnDestroy() => s_allPieces.Remove(this);
    public long GetCreator() => m_creator;
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) => pieces.AddRange(s_allPieces.FindAll(x => Vector3.Distance(x.transform.position, p) < radius));
}

public class Room : MonoBehaviour
{
    [Flags] public enum Theme { None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, MeadowsVillage = 32, MeadowsFarm = 64, DvergerTown = 128, DvergerBoss = 256, ForestCryptHildir = 512, CaveHildir = 1024, PlainsFortHildir = 2048, AshlandRuins = 4096, FortressRuins = 8192 }
    public Vector3Int m_size = new(8, 4, 8);
    public bool m_entrance, m_endCap, m_divider;
    public int m_minPlaceOrder;
    public float m_weight = 1f;
    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(true);
    public bool HaveConnection(RoomConnection other) => Array.Exists(GetConnections(), c => c.m_type == other.m_type);
    public RoomConnection GetEntrance() => Array.Find(GetConnections(), c => c.m_entrance);
}

public class RoomConnection : MonoBehaviour
{
    public string m_type = "";
    public bool m_entrance, m_allowDoor = true, m_doorOnlyIfOtherAlsoAllowsDoor;
    public int m_placeOrder;
    public bool TestContact(RoomConnection other) => Vector3.Distance(transform.position, other.transform.position) < 0.1f;
}

public class SnapToGround : MonoBehaviour
{
    public static List<SnapToGround> m_allSnappers = new();
    public bool m_inList;
    public void Awake() { m_allSnappers.Add(this); m_inList = true; }
    public void Snap() { var p = transform.position; p.y = 0f; transform.position = p; }
    public static void SnappAll() { foreach (var snapper in m_allSnappers) { snapper.Snap(); snapper.m_inList = false; } m_allSnappers.Clear(); }
}

public class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;
    public string m_hoverText = "Enter";
    public string GetHoverText() => m_hoverText;
    public Vector3 GetTeleportPoint() => transform.position + transform.forward;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || character is not Player player) return false;
        return player.TeleportTo(m_targetPoint.GetTeleportPoint(), m_targetPoint.transform.rotation, false);
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public void UpdateWear(float time) { }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    public void Awake() => instance = this;
    static double DayFraction => instance == null || ZNet.instance == null ? 0.5 : ZNet.instance.GetTimeSeconds() % instance.m_dayLengthSec / instance.m_dayLengthSec;
    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);
    public static bool IsNight() => DayFraction < 0.25 || DayFraction > 0.75;
    public static bool IsDay() => !IsNight();
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8 }
    static readonly List<EffectArea> s_allAreas = new();
    public Type m_type;
    public float m_radius = 10f;
    public void Awake() => s_allAreas.Add(this);
    public void OnDestroy() => s_allAreas.Remove(this);
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) => s_allAreas.Find(a => (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

public class Localization
{
    public static Localization m_instance = new();
    public static event Action OnLanguageChange;
    public Dictionary<string, string> m_translations = new();
    public Cache m_cache = new();
    public class Cache { readonly Dictionary<string, string> m_entries = new(); public void EvictAll() => m_entries.Clear(); }
    public void AddWord(string key, string value) => m_translations[key] = value;
    /// <summary>
    /// Only a text that is wholly one $ token gets translated here. The game replaces every $ token
    /// inside a longer text as well.
    /// </summary>
    public string Localize(string text) => text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out var word) ? word : text;
    public static void SetLanguage(string language) => OnLanguageChange?.Invoke();
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public static void ForceGenerateAll() { }
}

public class WorldGenerator { public static WorldGenerator instance = new(); public int m_seed; public int GetSeed() => m_seed; }
public class TextViewer : MonoBehaviour { public static TextViewer instance; public bool IsVisible() => false; }
public class TombStone : MonoBehaviour {}
public class SpawnArea : MonoBehaviour { public class SpawnData { public GameObject m_prefab; } public List<SpawnData> m_prefabs = new(); }
public class TriggerSpawner : MonoBehaviour { public GameObject[] m_creaturePrefabs = Array.Empty<GameObject>(); }
public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; }
public class PickableItem : MonoBehaviour {}
public class Door : MonoBehaviour { public bool m_consumeKey, m_canNotBeClosed; }
public class Destructible : MonoBehaviour { public float m_health = 10f; }
public class StaticPhysics : MonoBehaviour {}
public class OfferingBowl : MonoBehaviour {}
public class ItemStand : MonoBehaviour {}
public class ArmorStand : MonoBehaviour { public List<string> m_slots = new(); }
public class Fish : MonoBehaviour {}
public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
    public void Prepare() { }
    public void Randomize(Vector3 position, Location location, DungeonGenerator generator) => gameObject.SetActive(UnityEngine.Random.Range(0f, 100f) <= m_chanceToSpawn);
}
public class RandomObject : MonoBehaviour
{
    public void Randomize(Vector3 position, Location location, DungeonGenerator generator)
    {
        var children = transform.childCount;
        int keep = children == 0 ? -1 : UnityEngine.Random.Range(0, children);
        for (int i = 0; i < children; i++) transform.GetChild(i).gameObject.SetActive(i == keep);
    }
}

namespace SoftReferenceableAssets
{
    public struct AssetID { public uint m_value; }
    public enum LoadResult { Succeeded, Failed }
    /// <summary>A reference to an asset that the engine streams in on demand; here the asset is in memory.</summary>
    public struct SoftReference<T> where T : class
    {
        readonly T m_asset;
        public SoftReference(T asset) { m_asset = asset; }
        public T Asset => m_asset;
        public bool IsValid => m_asset != null;
        public void Load() { }
        /// <summary>
        /// Here the callback runs at once, before LoadAsync returns, with a default AssetID. The
        /// game's asset loader can finish on a later frame.
        /// </summary>
        public void LoadAsync(Action<AssetID, LoadResult> done) => done(default, m_asset != null ? LoadResult.Succeeded : LoadResult.Failed);
        public void Release() { }
    }
}
