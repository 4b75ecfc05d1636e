/*
 * Stops door use and dungeon resets while a player may be inside the interior in question. The
 * server answers from its own view of players, character ZDOs and peer reference positions. A
 * client first checks what it can see, then blocks, stores the retry action in Requests and sends
 * a query over a routed RPC. When the server replies that the interior is clear, the retry runs
 * once with _permitted set, so the repeated Blocked call for that ZDO passes. Tick attaches the
 * shared route table to the current router and drops queries older than five seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Dungeons;

internal static class DungeonGuard
{
    const string QueryRpc = "MW_Dungeons_ClearQuery";
    const string ReplyRpc = "MW_Dungeons_ClearReply";
    /// <summary>
    /// Holds the outstanding client queries keyed by door ZDO, with at most one per ZDO and 128 in
    /// total.
    /// </summary>
    static readonly Dictionary<ZDOID, Pending> Requests = new();
    /// <summary>
    /// Tick reuses this scratch list so that expired keys are removed after the enumeration rather
    /// than during it.
    /// </summary>
    static readonly List<ZDOID> Expired = new();
    static readonly DungeonRoutes Routes = BuildRoutes();
    static ZRoutedRpc _rpc;
    /// <summary>
    /// One-shot pass for the ZDO whose reply is being replayed; Blocked clears it on use, and Reply
    /// clears it afterwards in any case.
    /// </summary>
    static ZDOID _permitted;
    /// <summary>
    /// Incremented for each query so a reply can be matched to the request it answers.
    /// </summary>
    static int _token;
    static bool _enabled;

    sealed class Pending { public int Token; public float Until; public Action Retry; }
    public static void Init()
    {
        _enabled = true;
        DungeonMapNotes.Advertise();
        // Teardown disables Tick first, then detaches the routes and clears world state.
        Core.Ledger.Add("dungeons occupancy", () => { _enabled = false; Unregister(); });
    }
    static DungeonRoutes BuildRoutes()
    {
        var routes = new DungeonRoutes();
        DungeonAdmission.RegisterRoutes(routes);
        DungeonSweep.RegisterRoutes(routes);
        DungeonMapNotes.RegisterRoutes(routes);
        // The admission, sweep and map-note routes share one table with this guard's query and
        // reply, so they attach and detach together.
        routes.Add(QueryRpc, new RoutedMethod<ZDOID, int>(Query));
        routes.Add(ReplyRpc, new RoutedMethod<ZDOID, int, bool>(Reply));
        return routes;
    }
    static void Unregister()
    {
        if (_rpc != null) Routes.Detach(_rpc);
        SetRouter(null);
        // With pending requests cleared, a late reply through the previous router finds no match.
        Requests.Clear();
        _permitted = ZDOID.None;
        DungeonAdmission.ClearWorld();
        DungeonSweep.ClearWorld();
    }
    static void SetRouter(ZRoutedRpc rpc)
    {
        _rpc = rpc;
        DungeonAdmission.SetRouter(rpc);
        DungeonSweep.SetRouter(rpc);
        DungeonMapNotes.SetRouter(rpc);
    }
    public static void Tick()
    {
        if (!_enabled) return;
        Attach(ZRoutedRpc.instance);
        Expired.Clear();
        // A request is expired once game time passes Until, which is five seconds after the query
        // was sent.
        foreach (var pending in Requests)
            if (Time.time > pending.Value.Until) Expired.Add(pending.Key);
        foreach (var id in Expired) Requests.Remove(id);
    }
    // The queue is a world resource. Reinitialize when a dedicated server keeps
    // its process across world changes, but never clear the same router twice.
    internal static void Attach(ZRoutedRpc rpc)
    {
        if (rpc == _rpc) return;
        if (_rpc != null) Unregister();
        // SetRouter runs only when TryAttach succeeds; otherwise _rpc stays null, Attach tries
        // again on the next Tick, and client Blocked calls keep returning true.
        if (rpc != null && Routes.TryAttach(rpc)) SetRouter(rpc);
    }
    static bool KnownInterior(Vector3 position, bool server)
    {
        // A loaded location answers directly; otherwise only the server can fall back to a placed
        // location instance for that zone.
        var location = Location.GetLocation(position, true);
        if (location) return location.m_hasInterior;
        var zoneSystem = ZoneSystem.instance;
        return server && zoneSystem != null && zoneSystem.m_locationInstances.TryGetValue(ZoneSystem.GetZone(position),
            out var instance) && instance.m_placed;
    }
    /// <summary>
    /// With the target and location flags fixed to true, this reduces to the player position being
    /// in an interior and in the same zone.
    /// </summary>
    static bool PlayerInside(Vector3 interior, Vector3 position) => DungeonGuardRules.Blocks(
        true, true, Character.InInterior(position), ZoneSystem.GetZone(position) == ZoneSystem.GetZone(interior));
    static bool Occupied(Vector3 position, bool server)
    {
        // An interior that cannot be confirmed counts as occupied, so doubt always blocks.
        if (!KnownInterior(position, server)) return true;
        foreach (var player in Player.GetAllPlayers())
            if (player && PlayerInside(position, player.transform.position)) return true;
        // Clients see only loaded players; the server also scans every character ZDO and the
        // reference position of every ready peer.
        if (!server) return false;
        foreach (var zdo in ZNet.instance.GetAllCharacterZDOS())
            if (PlayerInside(position, zdo.GetPosition())) return true;
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && PlayerInside(position, peer.m_refPos)) return true;
        return false;
    }
    struct ResetArea { public Vector3? surface; public Vector2s zone; }
    static bool InArea(Vector3 position, ref ResetArea area)
    {
        // Without a surface the area is the zone; with one, DungeonContents.SurfaceContains
        // decides whether the position lies around the surface point.
        if (!area.surface.HasValue) return DungeonOccupancy.Inside(position, area.zone);
        return DungeonContents.SurfaceContains(area.surface.Value, position, true);
    }

    /// <summary>
    /// Used before a reset. It returns true when any source places a player in the area, and also
    /// when authority, a local position or a peer identity is unknown.
    /// </summary>
    internal static bool OccupiedForReset(Vector2s zone, Vector3? surface = null)
    {
        var area = default(ResetArea); area.surface = surface; area.zone = zone;
        var server = ZNet.instance;
        if (server == null || !server.IsServer()) return true; // lost even host authority
        var local = Player.m_localPlayer;
        // A dedicated identity connection has no visual avatar; its character
        // ZDO is handled by the server-side scan below.
        if (!server.IsDedicated() && (local == null || local.IsTeleporting() ||
            !DungeonOccupancy.Known(local.transform.position))) return true;
        // Loaded players are checked first, then the local attach point, the local character ZDO,
        // and each peer's character, reference position and connected object.
        foreach (var player in Player.GetAllPlayers())
            if (player && InArea(player.transform.position, ref area)) return true;
        ZNetView surfaceReference = null;
        // For a zone reset, a local player attached to something is judged by the ZDO position of
        // the networked object that the attach point belongs to.
        if (!area.surface.HasValue && local != null)
        {
            var attachPoint = local.GetAttachPoint();
            surfaceReference = attachPoint != null ? attachPoint.GetComponentInParent<ZNetView>() : null;
        }
        if (surfaceReference != null && surfaceReference.IsValid() &&
            InArea(surfaceReference.GetZDO().GetPosition(), ref area)) return true;
        var manager = ZDOMan.instance;
        var characterID = server.LocalPlayerCharacterID;
        var localZDO = manager?.GetZDO(characterID);
        if (localZDO != null && InArea(localZDO.GetPosition(), ref area)) return true;
        foreach (var peer in server.GetPeers())
        {
            var zdo = DungeonOccupancy.PeerCharacter(peer);
            if (zdo == null) return true; // do not guess at an opaque peer identity
            var ownerKnown = DungeonOccupancy.Known(zdo.GetPosition()) && DungeonOccupancy.Known(peer.m_refPos);
            // Both the peer's character position and its reference position are tested, and
            // DungeonOccupancyRules decides how an unknown position counts.
            if (DungeonOccupancyRules.Blocks(ownerKnown, InArea(zdo.GetPosition(), ref area), InArea(peer.m_refPos, ref area)))
                return true;
            if (!area.surface.HasValue)
            {
                // For zone resets, the object the character is synced to through a transform
                // connection is checked too.
                var shipZDO = manager?.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform));
                if (shipZDO != null && InArea(shipZDO.GetPosition(), ref area)) return true;
            }
        }
        return false;
    }
    internal static bool CanConfirmClear(Vector3 position)
    {
        // Outside an interior there is nothing to guard; inside, only the server may confirm, and
        // only when the interior is unoccupied.
        if (!Character.InInterior(position)) return true;
        var server = ZNet.instance;
        return server != null && server.IsServer() && !Occupied(position, true);
    }
    public static bool Blocked(ZNetView view, Action retry)
    {
        var position = view.transform.position;
        // Doors outside interiors never block.
        if (!Character.InInterior(position)) return false;
        var server = ZNet.instance;
        // Without networking there is no way to check, so the use is blocked.
        if (server == null) return true;
        if (server.IsServer()) return Occupied(position, true);
        // A client blocks on what it can see before asking the server.
        if (Occupied(position, false)) return true;
        var id = view.GetZDO().m_uid;
        // This is the retried call coming from Reply, so it passes once.
        if (_permitted == id)
        {
            _permitted = ZDOID.None; return false;
        }
        // Controller ticks cannot be trusted alone while the game is paused.
        Tick();
        // With no router, a query already pending for this door, or 128 queries outstanding, the
        // call blocks without sending anything.
        if (_rpc == null || Requests.ContainsKey(id) || Requests.Count >= 128) return true;
        // Example: with _token at 7, this query carries 8 and expires five seconds of game time
        // later.
        var pending = new Pending { Token = ++_token, Until = Time.time + 5F, Retry = retry };
        Requests.Add(id, pending);
        _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), QueryRpc, id, pending.Token);
        return true;
    }
    static void Query(long sender, ZDOID id, int token)
    {
        var server = ZNet.instance; if (ZDOMan.instance?.GetZDO(id) is not { } zdo ||
            !DungeonGuardRules.AcceptRequest(server != null && server.IsServer(), sender, zdo.GetOwner())) return;
        var position = zdo.GetPosition();
        // Respond even for a door left since the request, preventing client timeout.
        _rpc.InvokeRoutedRPC(sender, ReplyRpc, id, token, Character.InInterior(position) &&
            !Occupied(position, true));
    }
    static void Reply(long sender, ZDOID id, int token, bool clear)
    {
        if (_rpc == null || !Requests.TryGetValue(id, out var pending) ||
            !DungeonGuardRules.AcceptReply(sender, _rpc.GetServerPeerID(), token, pending.Token)) return;
        Requests.Remove(id);
        // Replays carry their original token; only a live sender may continue.
        if (!clear || Time.time > pending.Until) return;
        // The permit is set before Retry so the re-entered Blocked passes; finally clears it even
        // if Retry throws or never calls Blocked.
        _permitted = id;
        try { pending.Retry(); } finally { _permitted = ZDOID.None; }
    }
}
