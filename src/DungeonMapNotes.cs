/*
 * Works out, for each map pin position, which reset-tracked dungeon entrance lies within ten units
 * and which countdown line to show for it. Note is the per-pin lookup: it reads a time-limited
 * cache and queues pins that are missing or due a refresh. Send later drains that queue in batches
 * of at most 40. On a server it resolves them directly through FindRecord; on a client it sends
 * one ask, which the server's OnAsk resolves and answers and OnAnswer stores. All state is static
 * and tied to one router and one world id, and SetRouter or a world change wipes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using CyriBex.Core;
using UnityEngine;
using BinaryReader = System.IO.BinaryReader;

namespace CyriBex.Dungeons {
  public static class DungeonMapNotes {
    const string AskRpc = "MW_Dungeons_MapAsk_v1", AnswerRpc = "MW_Dungeons_MapAnswer_v1";
    const string Capability = "map-notes-v1", InteriorHolds = "map-interior-holds";
    /// <summary>
    /// One cached answer per pin. A null Entrance means no single entrance was found there.
    /// RefreshAt and ExpiresAt are in unscaled seconds, and Shown keeps the last countdown so Line
    /// is rebuilt only when that countdown changes.
    /// </summary>
    sealed class Entry {
      internal (DungeonRecord Record, long UserId, uint LocalId)? Entrance;
      internal float RefreshAt, ExpiresAt;
      internal (DungeonCountdown State, int Seconds) Shown;
      internal string Line;
    }
    static ZRoutedRpc _rpc;
    /// <summary>
    /// Per-peer ask budgets. The weak table lets a budget go away together with its peer object,
    /// and SetRouter swaps in a fresh table.
    /// </summary>
    static ConditionalWeakTable<ZNetPeer, DungeonMapRules.RequestBudget> _budgets = new();
    static long _world, _pendingWorld;
    /// <summary>
    /// _request numbers each ask so only the reply to the latest one is accepted; _cursor rotates
    /// the start of each batch across Send calls; _serverRevision of -1 forces the first capability
    /// check.
    /// </summary>
    static int _request, _cursor, _serverRevision = -1;
    static float _until, _next;
    static bool _supported;
    /// <summary>
    /// Wanted dedupes Candidates, the pins queued since the last Send. Pending holds the pins of
    /// the ask that is awaiting a reply, in the same order as the reply's records.
    /// </summary>
    static readonly HashSet<(float X, float Z)> Wanted = new();
    static readonly List<(float X, float Z)> Candidates = new(), Pending = new(DungeonMapRules.MaxPins);
    static readonly Dictionary<(float X, float Z), Entry> Cache = new();
    /// <summary>
    /// Entrance proxy ids per zone, kept across Forget and cleared only on a router or world
    /// change.
    /// </summary>
    static readonly Dictionary<Vector2s, List<ZDOID>> Entrances = new();
    sealed class Route : RoutedMethodBase {
      readonly Action<long, ZPackage> _handle;
      internal Route(Action<long, ZPackage> handle) { _handle = handle; }
      public void Invoke(long sender, ZPackage pkg) => _handle(sender, pkg);
    }
    internal static void RegisterRoutes(DungeonRoutes routes) {
      routes.Add(AskRpc, new Route(OnAsk));
      routes.Add(AnswerRpc, new Route(OnAnswer));
    }
    public static void SetRouter(ZRoutedRpc rpc) {
      _rpc = rpc;
      _budgets = new ConditionalWeakTable<ZNetPeer, DungeonMapRules.RequestBudget>();
      _serverRevision = -1;
      Entrances.Clear();
      Forget();
    }
    /// <summary>
    /// Publishes both protocol tags and records ledger entries that withdraw them again.
    /// </summary>
    internal static void Advertise() {
      ModuleSetParity.RegisterProtocol("dungeons", Capability, "1");
      ModuleSetParity.RegisterProtocol("dungeons", InteriorHolds, "1");
      Ledger.Add("dungeons map capability", () => ModuleSetParity.UnregisterProtocol("dungeons", Capability));
      Ledger.Add("dungeons map holds", () => ModuleSetParity.UnregisterProtocol("dungeons", InteriorHolds));
    }
    /// <summary>
    /// Resets the pin cache and queues but not Entrances; zeroing _next and _until lets the next
    /// Send go out at once.
    /// </summary>
    public static void Forget() { Candidates.Clear(); Wanted.Clear(); Pending.Clear(); Cache.Clear(); _cursor = 0; _next = _until = 0; }
    public static (long UserId, uint LocalId, string Line) Note(float x, float z) {
      var net = ZNet.instance; var env = EnvMan.instance;
      // A positive day length is required because the countdown divides game time by it.
      if (_rpc is null || net is null || ZNet.World is null || env is null || env.m_dayLengthSec <= 0f || !DungeonMapRules.Coordinate(x, z)) return default;
      SetWorld(net.GetWorldUID());
      // A server answers from its own world only while resets are enabled, and a client asks only
      // when the server advertises the notes protocol.
      if (net.IsServer() ? !DungeonReset.Enabled : !ServerSupportsNotes()) return default;
      var pin = (x, z); var now = Time.unscaledTime;
      // A usable hit needs an unexpired entry that holds an entrance. A hit past RefreshAt is
      // still shown while a refresh is queued.
      if (Cache.TryGetValue(pin, out var e) && now < e.ExpiresAt && e.Entrance is { } got) {
        if (now >= e.RefreshAt) Want(pin);
        // Game time in days, e.g. 4500 s with 1800 s days gives day 2.5.
        (DungeonCountdown State, int Seconds) next = DungeonResetRules.Countdown(got.Record, net.GetTimeSeconds() / env.m_dayLengthSec);
        // Rebuilding the text only when the state or the seconds change avoids making a new string
        // on every call.
        var old = e.Shown; if (old.State != next.State || old.Seconds != next.Seconds) { e.Shown = next; e.Line = DungeonResetRules.MapLine(next.State, next.Seconds); }
        return (got.UserId, got.LocalId, e.Line);
      }
      // A pin with no entry is queued now, but a cached miss is asked again only after its 60 s
      // refresh, so nothing is shown for it in between.
      if (e is null || now >= e.RefreshAt) Want(pin);
      return default;
    }
    static bool ServerSupportsNotes() {
      // Rechecks the server's advertised capability only when the module revision changes.
      if (_serverRevision != ModuleSetParity.ModuleRevision) { _serverRevision = ModuleSetParity.ModuleRevision;
        _supported = ModuleSetParity.ServerProtocol("dungeons", Capability) == "1"; }
      return _supported;
    }
    /// <summary>
    /// A new world id drops every cache, so answers from one world never show in another.
    /// </summary>
    static void SetWorld(long world) { if (_world == world) return; Entrances.Clear(); Forget(); _world = world; }
    static void Want((float X, float Z) pin) { if (Wanted.Add(pin)) Candidates.Add(pin); }
    /// <summary>
    /// Queued candidates are discarded after every attempt, whether or not an ask went out; Note
    /// queues them again on its next calls.
    /// </summary>
    public static void Send() {
      try {
        var net = ZNet.instance; if (_rpc is null || net is null || ZNet.World is null || Candidates.Count == 0) return;
        SetWorld(net.GetWorldUID());
        // At most one batch goes out per RequestInterval, and none while an earlier ask is still
        // inside its reply window.
        var now = Time.unscaledTime; if (Candidates.Count == 0 || now < _next || Pending.Count != 0 && now < _until) return;
        bool server = net.IsServer(); var target = server ? null : net.GetServerPeer();
        // A client needs a ready server peer that supports the protocol.
        if (!server && (target is null || !target.IsReady() || !ServerSupportsNotes())) return;
        // Takes up to 40 pins from the rotating cursor, wrapping around. With 100 candidates in
        // the same order, successive calls take 0 to 39, then 40 to 79, then 80 to 99 plus 0 to
        // 19.
        Pending.Clear(); int count = Math.Min(Candidates.Count, DungeonMapRules.MaxPins), start = _cursor % Candidates.Count;
        for (int i = 0; i < count; ++i) Pending.Add(Candidates[(start + i) % Candidates.Count]);
        _cursor = count == Candidates.Count ? 0 : start + count; _next = now + DungeonMapRules.RequestInterval;
        // A server needs no round trip, so each pin is resolved and cached straight away.
        if (server) { foreach (var pin in Pending) Store(pin, FindRecord(pin.X, pin.Z), now); Pending.Clear(); return; }
        // Remembers which world the ask belongs to and opens a 4 s reply window.
        _pendingWorld = _world; _until = now + DungeonMapRules.ReplySeconds;
        // The ask carries the world id and the request number, then x and z floats for each pin, 8
        // bytes per pin.
        var packet = Header(_pendingWorld, _request = _request + 1); foreach (var pin in Pending) { packet.Write(pin.X); packet.Write(pin.Z); }
        _rpc.InvokeRoutedRPC(target.m_uid, AskRpc, packet);
      } finally { Candidates.Clear(); Wanted.Clear(); }
    }
    static ZPackage Header(long world, int request) { var p = new ZPackage(); p.Write(world); p.Write(request); return p; }
    /// <summary>
    /// Server handler. It drops the ask silently if any check fails: per-peer budget, capability,
    /// frame or world.
    /// </summary>
    static void OnAsk(long sender, ZPackage packet) {
      var net = ZNet.instance; if (_rpc is null || net is null || ZNet.World is null || !net.IsServer() || !DungeonReset.Enabled) return;
      var peer = net.GetPeer(sender); if (sender is 0 || peer is null || !peer.IsReady()) return;
      int bytes = packet.Size() - packet.GetPos();
      // The budget is charged before the other checks, so even a malformed ask uses up the peer's
      // 2 s slot.
      if (!_budgets.GetOrCreateValue(peer).Spend(Time.unscaledTime, bytes)
          || !DungeonMapRules.CanAsk(net.IsServer(), sender, peer.IsReady(), ModuleSetParity.ClientProtocol(peer.m_rpc, "dungeons", Capability) == "1")
          || !DungeonMapRules.ReadFrame(packet.m_reader, bytes, DungeonMapRules.CoordinateBytes, out long world, out int request, out int count)
          || world != net.GetWorldUID()) return;
      var pins = new List<(float, float)>(count);
      // Any out-of-range or duplicated pin rejects the whole ask.
      if (!DungeonMapRules.ReadPins(packet.m_reader, count, pins)) return;
      // Clients without the interior-holds protocol get holds above 6 reported as 1.
      var answer = Header(world, request); bool specific = ModuleSetParity.ClientProtocol(peer.m_rpc, "dungeons", InteriorHolds) == "1";
      // Writes one 17-byte record per pin in ask order, so the client can match them by position.
      foreach (var pin in pins) DungeonMapRules.WriteRecord(answer.m_writer, FindRecord(pin.Item1, pin.Item2), specific);
      _rpc.InvokeRoutedRPC(sender, AnswerRpc, answer);
    }
    static void OnAnswer(long sender, ZPackage packet) {
      // Only a reply from the server peer is considered, and only while an ask is pending.
      var net = ZNet.instance; if (_rpc is null || net is null || ZNet.World is null || net.IsServer() || Pending.Count == 0 || sender is 0 || sender != _rpc.GetServerPeerID() || !ServerSupportsNotes()) return;
      float now = Time.unscaledTime;
      // Checks the 17-byte frame and that the record count equals the pending batch. The world,
      // request number and reply window must also still match.
      if (!DungeonMapRules.ReadFrame(packet.m_reader, packet.Size() - packet.GetPos(), DungeonMapRules.RecordBytes, out long world, out int request, out int count)
          || count != Pending.Count || !DungeonMapRules.AcceptReply(net.IsServer(), sender, _rpc.GetServerPeerID(), net.GetWorldUID(), _pendingWorld, world, _request, request, now, _until)) return;
      // Records pair with Pending by index.
      for (int i = 0; i < count; ++i) Store(Pending[i], DungeonMapRules.ReadRecord(packet.m_reader), now);
      Pending.Clear();
    }
    static void Store((float X, float Z) pin, (DungeonRecord Record, long UserId, uint LocalId)? entrance, float now) {
      if (!Cache.TryGetValue(pin, out var e)) Cache.Add(pin, e = new Entry());
      // Updates the entry in place so its cached display state survives. Found entrances refresh
      // after 8 s and misses after 60 s, and either kind expires 16 s after it is stored.
      e.Entrance = entrance; e.RefreshAt = now + DungeonMapRules.RefreshAfter(entrance.HasValue); e.ExpiresAt = now + DungeonMapRules.ExpirySeconds;
    }
    /// <summary>
    /// Looks for exactly one enabled entrance proxy within 10 units of the pin. It searches only
    /// zones whose placed, enabled location instance is itself that near. Two matches make the
    /// answer ambiguous and return null.
    /// </summary>
    static (DungeonRecord Record, long UserId, uint LocalId)? FindRecord(float x, float z) {
      var zones = ZoneSystem.instance; var manager = ZDOMan.instance; if (zones is null || manager is null) return null;
      // Covers every zone touched by the 20-unit square around the pin.
      const float radius = DungeonMapRules.EntranceDistance; var min = ZoneSystem.GetZone(new Vector3(x - radius, 0f, z - radius)); var max = ZoneSystem.GetZone(new Vector3(x + radius, 0f, z + radius));
      ZDO best = null;
      for (short zy = min.y; zy <= max.y; ++zy) for (short zx = min.x; zx <= max.x; ++zx) {
        var id = new Vector2s(zx, zy);
        if (!zones.m_locationInstances.TryGetValue(id, out var inst) || !inst.m_placed || !DungeonResetRules.Targets(inst.m_location.m_prefabName).Enabled || !DungeonMapRules.AtEntrance(x - inst.m_position.x, z - inst.m_position.z)) continue;
        foreach (var zid in EntrancesIn(id, manager)) {
          var zdo = manager.GetZDO(zid); if (zdo is null) continue; var p = zdo.GetPosition(); if (!DungeonMapRules.AtEntrance(x - p.x, z - p.z)) continue;
          if (best is not null) return null; best = zdo;
        }
      }
      // Returns the record converted for display, together with the proxy's id, only when
      // DungeonReset can read it.
      return DungeonReset.TryRead(best, out var record)
        ? (DungeonReset.DisplayRecord(best, record), best.m_uid.UserID, best.m_uid.ID) : null;
    }
    static List<ZDOID> EntrancesIn(Vector2s zone, ZDOMan manager) {
      // Reuses the cached list only while every listed ZDO still exists, and rescans the sector
      // otherwise.
      if (Entrances.TryGetValue(zone, out var cached) && cached.TrueForAll(id => manager.GetZDO(id) is not null)) return cached;
      cached = new(1); var sector = manager.m_objectsBySector[ZoneSystem.SectorToIndex(zone).Sector];
      if (sector is not null) foreach (var zdo in sector) if (DungeonReset.IsLocationProxy(zdo) && DungeonReset.Targets(zdo).Enabled) cached.Add(zdo.m_uid);
      // Empty results aren't stored, so such zones are rescanned on every lookup.
      if (cached.Count != 0) Entrances[zone] = cached;
      return cached;
    }
  }
  /// <summary>
  /// Wire sizes, frame checks and record packing shared by asks and answers.
  /// </summary>
  public static class DungeonMapRules {
    /// <summary>
    /// A record is a 4-byte due day, 1 packed byte, an 8-byte user id and a 4-byte local id, 17
    /// bytes in all.
    /// </summary>
    public const int MaxPins = 40, CoordinateBytes = 8, RecordBytes = 17;
    public const float RequestInterval = 2f, ReplySeconds = 4f, RefreshSeconds = 8f,
      MissSeconds = 60f, ExpirySeconds = 16f, EntranceDistance = 10f;
    const byte Missing = 0xff;
    /// <summary>
    /// The header is an 8-byte world id plus a 4-byte request number.
    /// </summary>
    const int HeaderBytes = 12;
    public sealed class RequestBudget {
      float _next;
      /// <summary>
      /// Allows one ask per 2 s per peer and charges the slot even when the size turns out invalid.
      /// </summary>
      public bool Spend(float now, int bytes) {
        if (now < _next) return false;
        _next = now + RequestInterval;
        return FrameCount(bytes, CoordinateBytes) > 0;
      }
    }
    public static float RefreshAfter(bool found) => found ? RefreshSeconds : MissSeconds;
    public static bool CanAsk(bool server, long sender, bool ready, bool supported)
      => server && sender != 0 && ready && supported;
    public static bool AcceptReply(bool server, long sender, long serverPeer,
        long currentWorld, long requestWorld, long replyWorld, int request, int reply,
        float now, float until)
      => !server && sender != 0 && sender == serverPeer
        && currentWorld == requestWorld && currentWorld == replyWorld && request == reply && now < until;
    static int FrameCount(int bytes, int width) {
      // The payload after the 4-byte length and 12-byte header must be a whole, nonzero number of
      // items, at most 40. With width 8, 336 bytes gives 320 / 8 = 40, while 337 gives 0.
      int payload = bytes - 4 - HeaderBytes;
      return payload >= width && payload <= MaxPins * width && payload % width == 0 ? payload / width : 0;
    }
    public static bool ReadFrame(BinaryReader reader, int bytes, int width, out long world, out int request, out int count) {
      world = 0; request = 0;
      count = FrameCount(bytes, width);
      // The leading int32 must equal the number of bytes after it.
      if (count == 0 || reader.ReadInt32() != bytes - 4) return false;
      world = reader.ReadInt64(); request = reader.ReadInt32();
      return true;
    }
    public static bool Coordinate(float x, float z) => Math.Abs(x) <= 16000 && Math.Abs(z) <= 16000;
    public static bool ReadPins(BinaryReader reader, int count, List<(float, float)> pins) {
      for (int i = 0; i < count; ++i) {
        var pin = (reader.ReadSingle(), reader.ReadSingle());
        if (!Coordinate(pin.Item1, pin.Item2) || pins.Contains(pin)) return false;
        pins.Add(pin);
      }
      return true;
    }
    /// <summary>
    /// 100 is EntranceDistance squared.
    /// </summary>
    public static bool AtEntrance(float dx, float dz) => dx * dx + dz * dz <= 100f;
    public static void WriteRecord(BinaryWriter writer, (DungeonRecord Record, long UserId, uint LocalId)? entry, bool specificHolds = true) {
      var record = entry?.Record;
      writer.Write(record?.DueDay ?? 0);
      int hold = record is null ? 0 : (int)record.Value.Hold;
      if (!specificHolds && hold > 6) hold = 1;
      // Bits 0 to 2 carry the low hold bits, bit 3 the manual flag, and the higher hold bits move
      // up one place. Hold 9 with the manual flag gives 0x01 | 0x10 | 0x08 = 0x19. A missing
      // record writes 0xff.
      writer.Write(record is null ? Missing : (byte)((hold & 0x07) | ((hold & ~0x07) << 1) | (record.Value.Manual ? 0x08 : 0)));
      writer.Write(entry?.UserId ?? 0);
      writer.Write(entry?.LocalId ?? 0);
    }
    public static (DungeonRecord Record, long UserId, uint LocalId)? ReadRecord(BinaryReader reader) {
      int due = reader.ReadInt32();
      byte packed = reader.ReadByte();
      long user = reader.ReadInt64();
      uint local = reader.ReadUInt32();
      // Reverses the packing, so 0x19 gives 1 | (0x10 >> 1) = 9.
      int hold = (packed & 0x07) | ((packed & 0xf0) >> 1);
      // An invalid hold, a negative day, or zero ids, as written for a missing record, give null.
      return !DungeonResetRules.ValidHold(hold) || due < 0 || user == 0 && local == 0 ? null
        : (new DungeonRecord(0, due, (DungeonHold)hold, 0, (packed & 0x08) != 0, false), user, local);
    }
  }
}
