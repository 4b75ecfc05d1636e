// Stand-in for the game's own classes (not rebuilt): world objects, zones, networking, players,
// containers, spawners and dungeon generation, with only the members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;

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
    public long GetLong(int key, long def = 0) => Get(key, def);
    public float GetFloat(int key, float def = 0) => Get(key, def);
    public bool GetBool(int key, bool def = false) => _values.TryGetValue(key, out var v) && v is int i ? i != 0 : def;
    public string GetString(int key, string def = "") => Get(key, def);
    public byte[] GetByteArray(int key, byte[] def = null) => Get(key, def);
    public Vector3 GetVec3(int key, Vector3 def) => Get(key, def);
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

public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1;
    public static long GetSessionID() => s_sessionID;
    public void InitialAddToSector(ZDO zdo) { }
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg) { }
    public void ResetBeforeLoad() { }
    public void ShutDown() { }
    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => new ZDO();
    public void PrepareSave() { }
    public void SendZDOs(ZNetPeer peer, bool flush) { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_localAdmin;
    public readonly HashSet<string> m_adminList = new();
    public bool IsServer() => m_isServer;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localAdmin;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public void Update() { }
    public void Disconnect(ZNetPeer peer) { }
    public void Shutdown(bool save = true) { }
    public void SaveWorld(bool sync) { }
    public void StopAll() { }
    public void SendNetTime() { }
    public void SendServerSyncPlayerData(ZNetPeer peer) { }
    public void RPC_ServerSyncedPlayerData(ZRpc rpc, ZPackage data) { }
}

public class ZNetPeer {}
public class ZNetView : MonoBehaviour {}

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
}

public class ZRoutedRpc {}

public class ZRpc { public string m_hostName; }
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }
    public struct SectorIndex { public uint Sector; }
    public const float ZoneSize = 64f;
    public const int WorldZones = 160;
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new();
    public static Vector2s GetZone(Vector3 p) => new(Mathf.FloorToInt((p.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2) / ZoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new(zone.x * ZoneSize, 0, zone.y * ZoneSize);
    public static SectorIndex SectorToIndex(Vector2s s) => new SectorIndex { Sector = (uint)((s.y + WorldZones) * (WorldZones * 2 + 1) + s.x + WorldZones) };
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(string key) => m_globalKeys.Add(key);
    public class ZoneLocation { public string m_prefabName; public GameObject m_prefab; public float m_exteriorRadius, m_interiorRadius; }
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
    public void Awake() { }
    public void AddDefaultItems() { }
    public string GetHoverText() => "";
    public void Save() { }
    public void CheckForChanges() { }
    public void RPC_RequestOpen(long uid, long playerID) { }
    public void RPC_RequestStack(long uid, long playerID) { }
    public void RPC_RequestTakeAll(long uid, long playerID) { }
}

public class DungeonGenerator : MonoBehaviour {}

public class DungeonDB : MonoBehaviour
{
    public class RoomData { public Room m_room; }
}
public class CreatureSpawner : MonoBehaviour
{
    public class Group { public bool SpawnWeighted() => false; }
    public void UpdateSpawner() { }
}

public class CharacterDrop : MonoBehaviour
{
    public List<KeyValuePair<GameObject, int>> GenerateDropList() => new();
}

public class Character : MonoBehaviour {}
public class Humanoid : Character {}

public class Player : Humanoid {}

public class Game : MonoBehaviour
{
    public static Game instance;
    public void SavePlayerProfile(bool setLogoutPoint) { }
    public Player SpawnPlayer(Vector3 spawnPoint) => null;
}

public class Hud : MonoBehaviour
{
    public void UpdateCrosshair(Player player, float bowDrawPercentage) { }
}
public class Inventory {}

public class InventoryGrid : MonoBehaviour {}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class Location : MonoBehaviour {}
public class LocationProxy : MonoBehaviour
{
    public void SetLocation(int location, int seed, bool spawnNow) { }
    public bool SpawnLocation() => false;
    public void OnDestroy() { }
}

public class Piece : MonoBehaviour {}

public class Room : MonoBehaviour {}

public class RoomConnection : MonoBehaviour {}
public class SnapToGround : MonoBehaviour {}

public class Teleport : MonoBehaviour
{
    public string GetHoverText() => "";
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
}

public class WearNTear : MonoBehaviour {}

public class DropTable {}
public interface RoutedMethodBase {}

public class EnvMan : MonoBehaviour {}

public class Localization {}
namespace SoftReferenceableAssets { public struct SoftReference<T> {} }
