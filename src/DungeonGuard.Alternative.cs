/*
 * Decides whether players occupy a dungeon interior before its objects are retired or reset, and
 * relays that check to the server for clients. Tick rebinds to the routed RPC whenever the
 * instance changes, attaches admission and sweep handlers, registers a query and reply pair, and
 * expires pending requests after five seconds. On a client, Blocked returns true while it sends a
 * query. If the server replies clear in time, Reply sets a one-shot permit and runs the caller's
 * retry, and during that retry Blocked returns false for that id.
 */
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons;

/// <summary>Gatekeeps the sweep clock by one-off Location occupancy query.</summary>
internal static class DungeonGuard
{
    private const string QueryRpc = "MW_Dungeons_ClearQuery";
    private const string ReplyRpc = "MW_Dungeons_ClearReply";
    /// <summary>
    /// Outstanding client queries keyed by object id, at most one per id and 128 in total.
    /// </summary>
    private static readonly Dictionary<ZDOID, Pending> Requests = new();
    private static readonly List<ZDOID> Expired = new();
    private static ZRoutedRpc _rpc;
    /// <summary>
    /// Permit for a single id, valid only while the retry callback in Reply runs.
    /// </summary>
    private static ZDOID _permitted;
    private static int _token;
    private static bool _enabled;
    private sealed class Pending { public int Token; public float Until; public System.Action Retry; }

    public static void Init()
    {
        _enabled = true;
        Ledger.Add("dungeons occupancy", delegate { _enabled = false; Unregister(); Requests.Clear(); _permitted = ZDOID.None; });
    }

    private static void Unregister()
    {
        if (_rpc == null) return;
        DungeonAdmission.Attach(null);
        DungeonSweep.Attach(null);
        _rpc.m_functions.Remove(QueryRpc.GetStableHashCode());
        _rpc.m_functions.Remove(ReplyRpc.GetStableHashCode());
        _rpc = null;
    }

    public static void Tick()
    {
        if (!_enabled) return;
        var rpc = ZRoutedRpc.instance;
        // A changed RPC instance re-registers everything and drops pending requests tied to the
        // old one.
        if (rpc != _rpc)
        {
            Unregister(); Requests.Clear(); _rpc = rpc;
            DungeonAdmission.Attach(rpc);
            DungeonSweep.Attach(rpc);
            if (rpc != null)
            {
                RoutedRpcGuard.Register(QueryRpc, ReplyRpc);
                rpc.Register<ZDOID, int>(QueryRpc, Query);
                rpc.Register<ZDOID, int, bool>(ReplyRpc, Reply);
            }
        }
        Expired.Clear();
        // Expired keys are collected first because the dictionary cannot be modified while it is
        // enumerated.
        foreach (var item in Requests) if (Time.time > item.Value.Until) Expired.Add(item.Key);
        foreach (var id in Expired) Requests.Remove(id);
    }

    private static bool PlayerInside(Location location, Vector3 position) =>
        DungeonGuardRules.Blocks(true, location != null, Character.InInterior(position),
            location != null && ZoneSystem.GetZone(position) == ZoneSystem.GetZone(location.transform.position));

    /// <summary>Same Location, self included.</summary>
    private static bool Occupied(Vector3 position, bool server)
    {
        var location = Location.GetLocation(position, true);
        // An unknown location, or one without an interior, counts as occupied, so nothing there is
        // reset.
        if (location == null || !location.m_hasInterior) return true;
        foreach (var player in Player.GetAllPlayers())
            if (player != null && PlayerInside(location, player.transform.position)) return true;
        // Clients check only the players they have loaded. The server also checks character ZDOs
        // and each ready peer's reference position.
        if (!server) return false;
        foreach (var character in ZNet.instance.GetAllCharacterZDOS())
            if (PlayerInside(location, character.GetPosition())) return true;
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && PlayerInside(location, peer.m_refPos)) return true;
        return false;
    }

    internal static bool OccupiedForReset(Vector2s zone)
    {
        var server = ZNet.instance;
        if (server == null || !server.IsServer()) return true;
        // On a non-dedicated server the host player must exist, must not be teleporting, and must
        // have a known position, or the zone is treated as occupied.
        var player = Player.m_localPlayer; if (!server.IsDedicated()) { if (player == null || player.IsTeleporting() || !DungeonOccupancy.Known(player.transform.position)) return true; }
        foreach (var sample in Player.GetAllPlayers()) if (sample != null && DungeonOccupancy.Inside(sample.transform.position, zone)) return true;
        foreach (var character in server.GetAllCharacterZDOS()) if (DungeonOccupancy.Inside(character.GetPosition(), zone)) return true;
        foreach (var peer in server.GetPeers())
        {
            // A peer whose character cannot be resolved blocks the reset. Otherwise both its
            // character position and its advertised position are weighed.
            var character = DungeonOccupancy.PeerCharacter(peer); if (character == null) return true;
            var position = character.GetPosition(); var advertised = peer.m_refPos;
            if (DungeonOccupancyRules.Blocks(DungeonOccupancy.Known(position) && DungeonOccupancy.Known(advertised), DungeonOccupancy.Inside(position, zone), DungeonOccupancy.Inside(advertised, zone))) return true;
        }
        return false;
    }

    /// <summary>Use before retiring or resetting an object any player may open remotely.</summary>
    public static bool Blocked(ZNetView view, System.Action retry)
    {
        var position = view.transform.position;
        // Objects outside interiors are never blocked.
        if (!Character.InInterior(position)) return false;
        var server = ZNet.instance;
        if (server == null) return true;
        if (server.IsServer()) return Occupied(position, true);
        if (Occupied(position, false)) return true;
        var id = view.GetZDO().m_uid;
        // Consuming the permit here makes it good for exactly one call.
        if (_permitted == id) { _permitted = ZDOID.None; return false; }
        // Refuses without sending when there is no RPC, a query for this id is already pending, or
        // 128 queries are outstanding.
        Tick(); if (_rpc == null || Requests.ContainsKey(id) || Requests.Count >= 128) return true;
        var pending = new Pending { Token = ++_token, Until = Time.time + 5, Retry = retry };
        Requests.Add(id, pending);
        _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), QueryRpc, id, pending.Token);
        return true;
    }

    private static void Query(long sender, ZDOID id, int token)
    {
        var server = ZNet.instance;
        var zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        // Only the server answers, and only to the peer that owns the object.
        if (zdo == null || !DungeonGuardRules.AcceptRequest(server != null && server.IsServer(), sender, zdo.GetOwner())) return;
        var position = zdo.GetPosition();
        bool clear = Character.InInterior(position) && !Occupied(position, true);
        _rpc.InvokeRoutedRPC(sender, ReplyRpc, id, token, clear);
    }

    private static void Reply(long sender, ZDOID id, int token, bool clear)
    {
        if (_rpc == null || !Requests.TryGetValue(id, out var pending) || !DungeonGuardRules.AcceptReply(sender, _rpc.GetServerPeerID(), token, pending.Token)) return;
        Requests.Remove(id);
        // A reply that is not clear, or that arrives after the deadline, just ends the request.
        if (!clear || Time.time > pending.Until) return;
        // The finally clears the permit even if the retry throws.
        _permitted = id; try { pending.Retry(); } finally { _permitted = ZDOID.None; }
    }
}

/// <summary>Pure guardrails independent of Unity and the game.</summary>
public static class DungeonGuardRules
{
    /// <summary>
    /// Example: an interior target whose location is unknown always blocks. With a known location,
    /// only a player who is both in an interior and in the same zone blocks.
    /// </summary>
    public static bool Blocks(bool targetInterior, bool locationKnown, bool playerInterior, bool sameLocation) =>
        targetInterior && (!locationKnown || playerInterior && sameLocation);

    public static bool AcceptRequest(bool server, long sender, long owner) => server && sender != 0 && sender == owner;
    /// <summary>
    /// Replies must come from the nonzero server peer and echo the token of the pending request.
    /// </summary>
    public static bool AcceptReply(long sender, long server, int token, int pendingToken) => server != 0 && sender == server && token == pendingToken;
}
