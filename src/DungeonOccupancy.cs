/*
 * Tracks, on the server, which players are away from each dungeon interior or surface site. Each
 * site's proxy ZDO stores the set of away player IDs, and AwayByPlayer maps each player to their
 * proxies so position updates scan only that player's sites. Disconnects, saving shutdowns and
 * local logouts add the player at their reference position, character position, last interior exit
 * and admission site. Synced positions and net-time ticks remove them once both character and
 * reference are outside. Unknown-player entries carry a persisted deadline that ExpireUnknown
 * enforces, a separate per-peer timer delays chest handling after an owner leaves, and all
 * in-memory state is wiped on world load and shutdown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons;

#region runtime

internal static class DungeonOccupancy
{
    /// <summary>
    /// ZDO key for the serialized away set, written by DungeonOccupancyRules.WriteAway.
    /// </summary>
    static readonly int AwayKey = "cyribex.dungeons.reset.away".GetStableHashCode();

    /// <summary>
    /// ZDO key holding the unknown-player deadline as the raw bits of a double, in network-time
    /// seconds.
    /// </summary>
    static readonly int UnknownDeadlineKey =
        "cyribex.dungeons.reset.unknown_deadline".GetStableHashCode();

    /// <summary>Away proxies indexed under each away player.</summary>
    static readonly Dictionary<long, HashSet<ZDOID>> AwayByPlayer = [];
    /// <summary>
    /// Last known reference position per peer, compared on the next update to spot zone changes and
    /// interior exits.
    /// </summary>
    static readonly Dictionary<ZNetPeer, Vector3> PeerPositions = [];
    /// <summary>
    /// The interior position a peer was last seen at before its reference left that zone. It is
    /// consumed once both positions are outside, and RecordDeparture uses it when the character ZDO
    /// is gone.
    /// </summary>
    static readonly Dictionary<ZNetPeer, Vector3> PeerExits = [];
    /// <summary>Per peer, the time each dungeon zone was first seen with that peer outside it.</summary>
    static readonly Dictionary<ZNetPeer, Dictionary<Vector2s, double>> PlainChestOutside = [];
    /// <summary>
    /// In-memory copy of each proxy's unknown-player deadline, so ExpireUnknown can check expiry
    /// without reading every proxy.
    /// </summary>
    static readonly Dictionary<ZDOID, double> UnknownDeadlines = [];
    /// <summary>
    /// Last day handled by NetTime; -1 forces the daily pass on the next tick.
    /// </summary>
    static int _day = -1;

    internal static void Init()
    {
        Harmony harmony = new("miteren.cyribex.dungeons.dungeonoccupancy");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "dungeons reset occupancy");
        // Registers Clear with Ledger under this name.
        Ledger.Add("dungeons occupancy state", Clear);
    }

    static void Clear()
    {
        AwayByPlayer.Clear();
        PeerPositions.Clear();
        PeerExits.Clear();
        PlainChestOutside.Clear();
        UnknownDeadlines.Clear();
        _localPosition = null;
        _day = -1;
        // Also resets the world-level state held by DungeonReset and DungeonContents.
        DungeonReset.ClearWorld();
        DungeonContents.ClearWorld();
    }

    /// <summary>
    /// With _day at -1, the next NetTime runs CheckLoaded and the VisitNear pass even if the day
    /// has not changed.
    /// </summary>
    internal static void RecheckClock() => _day = -1;

    /// <summary>
    /// Rejects positions whose |x| or |z| is at or above 16352, and any NaN or infinite y; for
    /// example (0, NaN, 0) counts as unknown.
    /// </summary>
    internal static bool Known(Vector3 position) =>
        Math.Abs(position.x) < 16352f
        && Math.Abs(position.z) < 16352f
        && !float.IsNaN(position.y) && !float.IsInfinity(position.y);

    /// <summary>
    /// True only for a known interior point in exactly the given zone; an interior in a
    /// neighbouring zone yields false.
    /// </summary>
    internal static bool Inside(Vector3 position, Vector2s zone) =>
        Known(position) && Character.InInterior(position)
        && ZoneSystem.GetZone(position) == zone;

    /// <summary>A connected peer's character as a live local ZDO, or null.</summary>
    internal static ZDO PeerCharacter(ZNetPeer peer)
    {
        // Without a ready peer and an assigned character ID there is nothing to look up.
        if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) return null;
        ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
        GameObject playerPrefab = Game.instance == null ? null : Game.instance.m_playerPrefab;
        // The ZDO must be owned by this peer and use the player prefab, so a stale or reassigned
        // ID yields null.
        if (zdo == null || playerPrefab == null || zdo.GetOwner() != peer.m_uid
            || zdo.GetPrefab() != playerPrefab.name.GetStableHashCode()) return null;
        return zdo;
    }

    /// <summary>True once no currently outside peer still has in-flight writes for this plain container.</summary>
    internal static bool InteriorChestWritesSettled(ZDO chest)
    {
        ZNet znet = ZNet.instance;
        long owner = chest.GetOwner();
        // A chest that is unowned or owned by this session has no remote writes pending, so it is
        // settled.
        if (owner == 0 || owner == ZDOMan.GetSessionID()) return true;
        ZNetPeer peer = znet.GetPeer(owner);
        // A disconnected peer, or a client known to lack the dungeons module, is not waited on.
        if (peer == null || !peer.m_rpc.IsConnected()
            || ModuleSetParity.ClientModule(peer.m_rpc, "dungeons") == ModulePresence.Missing) return true;
        ZDO character = PeerCharacter(peer);
        bool outsidePeer = character != null && Known(character.GetPosition()) && Known(peer.m_refPos);
        // Without known positions the peer cannot be shown to be outside, so its timers are
        // dropped and the chest waits.
        if (!outsidePeer) { PlainChestOutside.Remove(peer); return false; }
        Vector2s zone = ZoneSystem.GetZone(chest.GetPosition());
        // Either position inside the chest's zone cancels that zone's timer, so it restarts from
        // zero after the next exit.
        if (Inside(character.GetPosition(), zone) || Inside(peer.m_refPos, zone))
        {
            if (PlainChestOutside.TryGetValue(peer, out var local)) local.Remove(zone);
            return false;
        }
        if (!PlainChestOutside.TryGetValue(peer, out Dictionary<Vector2s, double> shadows))
            PlainChestOutside.Add(peer, shadows = []);
        double now = Time.realtimeSinceStartupAsDouble;
        // The first outside sighting starts the timer on the real-time clock. If it was first seen
        // at 100.0, the result is false at 109.9 and true at 110.0.
        if (!shadows.TryGetValue(zone, out double since)) shadows[zone] = since = now;
        return DungeonOccupancyRules.ChestWritesSettled(now, since);
    }

    /// <summary>
    /// Runs only for peers that already have timers, and cancels the timer of any interior zone the
    /// peer is now seen in.
    /// </summary>
    static void ObserveChestOwner(ZNetPeer peer, ZDO character)
    {
        if (!PlainChestOutside.TryGetValue(peer, out Dictionary<Vector2s, double> shadows)) return;
        if (character == null || !Known(character.GetPosition()) || !Known(peer.m_refPos))
        { PlainChestOutside.Remove(peer); return; }
        Vector3 characterPosition = character.GetPosition();
        if (Character.InInterior(characterPosition)) shadows.Remove(ZoneSystem.GetZone(characterPosition));
        if (Character.InInterior(peer.m_refPos)) shadows.Remove(ZoneSystem.GetZone(peer.m_refPos));
    }

    internal static bool HasAway(ZDO proxy)
    {
        byte[] bytes = proxy.GetByteArray(AwayKey);
        if (bytes == null || bytes.Length == 0) return false;
        // Any recorded known player counts as away. An unknown entry counts only while
        // DungeonSwapRules.UnknownAway accepts its stored deadline at the current network time.
        foreach (long player in DungeonOccupancyRules.ReadAway(bytes))
            if (player != DungeonOccupancyRules.UnknownPlayer
                || DungeonSwapRules.UnknownAway(UnknownDeadline(proxy), ZNet.instance.GetTimeSeconds()))
                return true;
        return false;
    }

    static double UnknownDeadline(ZDO proxy) =>
        BitConverter.Int64BitsToDouble(proxy.GetLong(UnknownDeadlineKey));

    static void ExpireUnknown()
    {
        double now = ZNet.instance.GetTimeSeconds();
        // Expired IDs are collected first because the dictionary cannot change while it is being
        // enumerated.
        List<ZDOID> expired = [];
        foreach (KeyValuePair<ZDOID, double> pair in UnknownDeadlines)
            if (!DungeonSwapRules.UnknownAway(pair.Value, now)) expired.Add(pair.Key);
        foreach (ZDOID id in expired)
        {
            UnknownDeadlines.Remove(id);
            ZDO proxy = ZDOMan.instance.GetZDO(id);
            if (proxy != null)
            {
                HashSet<long> away = DungeonOccupancyRules.ReadAway(proxy.GetByteArray(AwayKey));
                // Only the unknown entry is removed; known players stay, and the reset check then
                // runs against the remaining set.
                if (away.Remove(DungeonOccupancyRules.UnknownPlayer)) proxy.Set(AwayKey, DungeonOccupancyRules.WriteAway(away));
                DungeonReset.Check(proxy);
            }
        }
    }

    static void Index(ZDO proxy, long player)
    {
        // The unknown player is never indexed, because CanClearAway refuses it; only its deadline
        // removes it.
        if (player == DungeonOccupancyRules.UnknownPlayer) return;
        if (!AwayByPlayer.TryGetValue(player, out HashSet<ZDOID> ids)) AwayByPlayer.Add(player, ids = []);
        ids.Add(proxy.m_uid);
    }

    static void RecordAway(Vector3 position, long player)
    {
        if (!Known(position)) return;
        // Interior points resolve through FindProxy and surface points through SurfaceProxy; a
        // null result is ignored by the overload below.
        RecordAway(Character.InInterior(position)
            ? DungeonReset.FindProxy(position) : DungeonReset.SurfaceProxy(position, true), player);
    }

    static void RecordAway(ZDO proxy, long player)
    {
        // Only proxies that DungeonReset.Enroll accepts are touched.
        if (proxy == null || !DungeonReset.Enroll(proxy)) return;
        HashSet<long> away = DungeonOccupancyRules.ReadAway(proxy.GetByteArray(AwayKey));
        // The ZDO is rewritten and indexed only when the player is new, so repeated departures
        // stay idempotent.
        if (away.Add(player))
        {
            proxy.Set(AwayKey, DungeonOccupancyRules.WriteAway(away));
            Index(proxy, player);
        }
        // Each unknown recording pushes the deadline to now plus Interval game days. With Interval
        // 3 and a 1800 s day, that is now + 5400. This is skipped when there is no EnvMan or the
        // day length is zero.
        if (player == DungeonOccupancyRules.UnknownPlayer && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
        {
            double deadline = ZNet.instance.GetTimeSeconds()
                + DungeonReset.Interval * EnvMan.instance.m_dayLengthSec;
            proxy.Set(UnknownDeadlineKey, BitConverter.DoubleToInt64Bits(deadline));
            UnknownDeadlines[proxy.m_uid] = deadline;
        }
        DungeonReset.Check(proxy);
    }

    /// <summary>
    /// Records the player at every site that applies; when two sources resolve to the same proxy,
    /// the set keeps one entry.
    /// </summary>
    static void RecordDeparture(ZNetPeer peer)
    {
        if (!peer.IsReady()) return;
        ZDO character = PeerCharacter(peer);
        long playerId = PeerPlayerId(peer, character);
        RecordAway(peer.m_refPos, playerId);
        if (character != null) RecordAway(character.GetPosition(), playerId);
        else if (PeerExits.TryGetValue(peer, out Vector3 exit)) RecordAway(exit, playerId);
        RecordAway(DungeonAdmission.OnDeparture(peer.m_uid), playerId);
    }

    static long PeerPlayerId(ZNetPeer peer, ZDO character) =>
        DungeonOccupancyRules.PeerPlayerId(character?.GetLong(ZDOVars.s_playerID) ?? 0, peer.m_playerID);

    /// <summary>
    /// Clears the player from each indexed proxy once both positions are outside it. Surface sites
    /// test containment with SurfaceContains, and interior sites test with Inside on the proxy's
    /// zone. Proxies that are cleared or no longer exist are dropped from the index.
    /// </summary>
    static void ObserveOutside(long player, Vector3 position, Vector3 reference)
    {
        if (!Known(position) || !Known(reference)
            || !AwayByPlayer.TryGetValue(player, out HashSet<ZDOID> ids)) return;
        List<ZDOID> stale = [];
        foreach (ZDOID id in ids)
        {
            ZDO proxy = ZDOMan.instance.GetZDO(id);
            if (proxy == null) { stale.Add(id); continue; }
            Vector3 origin = proxy.GetPosition();
            Vector2s zone = ZoneSystem.GetZone(origin);
            bool surface = DungeonReset.Targets(proxy).Renewal == DungeonRenewal.SurfaceContents;
            bool Within(Vector3 p) => surface
                ? DungeonContents.SurfaceContains(origin, p, true) : Inside(p, zone);
            if (DungeonOccupancyRules.CanClearAway(player, player,
                    true,
                    Within(position), Within(reference)))
            {
                HashSet<long> away = DungeonOccupancyRules.ReadAway(proxy.GetByteArray(AwayKey));
                if (away.Remove(player)) proxy.Set(AwayKey, DungeonOccupancyRules.WriteAway(away));
                stale.Add(id);
                DungeonReset.Check(proxy);
            }
        }
        // Removal happens after the loop because the set cannot change during enumeration.
        foreach (ZDOID id in stale) ids.Remove(id);
        if (ids.Count == 0) AwayByPlayer.Remove(player);
    }

    static void ObservePeer(ZNetPeer peer)
    {
        if (peer == null || !peer.IsReady()) return;
        ZDO character = PeerCharacter(peer);
        // Chest timers are updated even when the reference position is unusable.
        ObserveChestOwner(peer, character);
        if (!Known(peer.m_refPos)) return;
        Vector3 reference = peer.m_refPos;
        Vector2s zone = ZoneSystem.GetZone(reference);
        bool hadPrevious = PeerPositions.TryGetValue(peer, out Vector3 previous);
        // A site near the reference is visited on the first sighting and whenever the reference
        // changes zone.
        if (!hadPrevious || zone != ZoneSystem.GetZone(previous)) DungeonReset.VisitNear(reference);
        if (hadPrevious && Character.InInterior(previous))
        {
            Vector2s previousZone = ZoneSystem.GetZone(previous);
            // Remembers where the peer left an interior, so that site can be visited once the peer
            // is fully outside.
            if (!Inside(reference, previousZone)) PeerExits[peer] = previous;
        }
        // Stored before the character check, so zone tracking continues even without a character
        // ZDO.
        PeerPositions[peer] = reference;
        if (character == null || !Known(character.GetPosition())) return;
        Vector3 position = character.GetPosition();
        DungeonAdmission.Observe(peer.m_uid, position, reference);
        ObserveOutside(PeerPlayerId(peer, character), position, reference);
        // The exit counts only when neither the character nor the reference is still in that zone.
        if (PeerExits.TryGetValue(peer, out Vector3 exit)
            && !Inside(position, ZoneSystem.GetZone(exit)) && !Inside(reference, ZoneSystem.GetZone(exit)))
        {
            PeerExits.Remove(peer);
            DungeonReset.Visit(exit);
        }
    }

    static Vector3? _localPosition;

    /// <summary>
    /// Applies the same tracking to the host's own player, using one position as both character and
    /// reference.
    /// </summary>
    static void ObserveLocal()
    {
        Player player = Player.m_localPlayer;
        // Positions are skipped mid-teleport.
        if (player == null || player.IsTeleporting()) return;
        Vector3 position = player.transform.position;
        if (!Known(position)) return;
        Vector2s zone = ZoneSystem.GetZone(position);
        if (!_localPosition.HasValue || ZoneSystem.GetZone(_localPosition.Value) != zone) DungeonReset.Visit(position);
        if (_localPosition.HasValue && Character.InInterior(_localPosition.Value))
        {
            Vector2s previousZone = ZoneSystem.GetZone(_localPosition.Value);
            // On leaving an interior, the zone origin of the interior is visited.
            if (!Inside(position, previousZone)) DungeonReset.Visit(ZoneSystem.GetZonePos(previousZone));
        }
        _localPosition = position;
        DungeonAdmission.Observe(ZNet.GetUID(), position, position);
        ObserveOutside(player.GetPlayerID(), position, position);
    }
    #endregion runtime


    /// <summary>The runtime's harmony patches.</summary>
    static class Patches
    {
        /// <summary>Startup loads enrolled proxies once, then maintains only a small away index.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.InitialAddToSector))]
        static void LoadedRecord(ZDO zdo)
        {
            if (!DungeonReset.Available) return;
            // Every loaded ZDO goes to the contents index before filtering for location proxies.
            DungeonContents.IndexMember(zdo);
            if (!DungeonReset.IsLocationProxy(zdo) || !DungeonReset.TryRead(zdo, out _)) return;
            foreach (long player in DungeonOccupancyRules.ReadAway(zdo.GetByteArray(AwayKey)))
            {
                DungeonOccupancy.Index(zdo, player);
                if (player == DungeonOccupancyRules.UnknownPlayer)
                {
                    double deadline = UnknownDeadline(zdo);
                    // A deadline of 0 or infinity is not tracked in memory.
                    if (deadline > 0 && !double.IsInfinity(deadline)) UnknownDeadlines[zdo.m_uid] = deadline;
                }
            }
        }

        [HarmonyPrefix] [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ResetBeforeLoad))]
        static void WorldLoading() => DungeonOccupancy.Clear();

        [HarmonyPostfix] [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ShutDown))]
        static void WorldEnded() => DungeonOccupancy.Clear();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        static void Disconnect(ZNet __instance, ZNetPeer peer)
        {
            if (!__instance.IsServer()) return;
            // With resets disabled, the admission state is still dropped.
            if (DungeonReset.Enabled) DungeonOccupancy.RecordDeparture(peer);
            else DungeonAdmission.OnDeparture(peer.m_uid);
            // Per-peer maps are cleared only after RecordDeparture, because it reads PeerExits.
            DungeonOccupancy.PeerPositions.Remove(peer);
            DungeonOccupancy.PeerExits.Remove(peer);
            DungeonOccupancy.PlainChestOutside.Remove(peer);
        }

        /// <summary>Catch listen-server shutdown when ZNet sends no remote disconnect for self.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static void Shutdown(ZNet __instance, bool save)
        {
            // Only saving shutdowns record departures.
            if (!save || !DungeonReset.Enabled || !__instance.IsServer()) return;
            foreach (ZNetPeer peer in __instance.GetPeers())
                DungeonOccupancy.RecordDeparture(peer);
        }

        /// <summary>Local world-menu logout saves the profile without sending the dedicated RPC.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
        static void LocalLogout(Game __instance, bool setLogoutPoint)
        {
            // Runs only for a logout during shutdown on the hosting server that has a local
            // player.
            if (!setLogoutPoint || !__instance.IsShuttingDown()
                || !DungeonReset.Enabled || !ZNet.instance.IsServer()
                || Player.m_localPlayer == null) return;
            Player player = Player.m_localPlayer;
            DungeonOccupancy.RecordAway(player.transform.position, player.GetPlayerID());
            DungeonOccupancy.RecordAway(DungeonAdmission.OnDeparture(ZNet.GetUID()), player.GetPlayerID());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_ServerSyncedPlayerData))]
        static void PeerPosition(ZNet __instance, ZRpc rpc)
        {
            if (!DungeonReset.Enabled || !__instance.IsServer()) return;
            DungeonOccupancy.ObservePeer(__instance.GetPeer(rpc));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
        static void ChestOwnerPosition(ZRpc rpc)
        {
            // Returns early when no chest timers exist, since this runs on every ZDO data message.
            if (DungeonOccupancy.PlainChestOutside.Count == 0 || ZNet.instance == null
                || !ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            if (peer != null) DungeonOccupancy.ObserveChestOwner(peer, DungeonOccupancy.PeerCharacter(peer));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SendNetTime))]
        static void NetTime(ZNet __instance)
        {
            if (!DungeonReset.Enabled || !__instance.IsServer()) return;
            DungeonOccupancy.ObserveLocal();
            DungeonOccupancy.ExpireUnknown();
            int day = ChestRefill.Today();
            // A negative day is treated as unavailable and skips the daily pass.
            if (day >= 0 && day != DungeonOccupancy._day)
            {
                DungeonOccupancy._day = day;
                DungeonReset.CheckLoaded();
                // Peers already outside a dungeon have no later transition to visit.
                foreach (ZNetPeer peer in __instance.GetPeers())
                    if (peer.IsReady() && DungeonOccupancy.Known(peer.m_refPos))
                        DungeonReset.VisitNear(peer.m_refPos);
            }
            // These checks run on every tick, after the daily pass; each tick drains at most one
            // swap.
            DungeonReset.CheckSurfaceWaiting();
            DungeonReset.CheckInteriorWaiting(__instance);
            DungeonSwap.DrainOne();
        }
    }
}
