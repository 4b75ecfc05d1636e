/*
 * Keeps, per dungeon location proxy, the set of player IDs who left the world while inside that
 * dungeon, so that DungeonReset can hold off resetting it until they are seen outside again.
 * Departures from disconnects, saving shutdowns and host logouts write the set as packed longs
 * onto the proxy ZDO. The in-memory AwayByPlayer index is rebuilt as proxies load, and position
 * reports clear entries once a player is seen out of that zone's interior. A departure whose
 * identity disagrees is stored as UnknownPlayer with a deadline, and the server's net-time tick
 * expires it. The same tick also runs the daily recheck and drains one swap.
 */
using System.IO;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Dungeons;

internal static class DungeonOccupancy {
    /// <summary>
    /// ZDO keys for the packed away set and for the unknown entry's deadline, which is stored as
    /// the bit pattern of a double.
    /// </summary>
    private static readonly int AwayKey = "cyribex.dungeons.reset.away".GetStableHashCode();
    private static readonly int UnknownDeadlineKey =
        "cyribex.dungeons.reset.unknown_deadline".GetStableHashCode();
    /// <summary>
    /// Reverse index from player ID to the proxies that list them, so a position update only checks
    /// that player's proxies; UnknownPlayer is never indexed.
    /// </summary>
    private static readonly Dictionary<long, HashSet<ZDOID>> AwayByPlayer = new();
    /// <summary>
    /// Last reference position seen for each peer; comparing against it detects zone changes and
    /// interior exits.
    /// </summary>
    private static readonly Dictionary<ZNetPeer, Vector3> PeerPositions = new();
    /// <summary>
    /// Interior position a peer was last at before its reference point left that zone; kept until
    /// the character has left too, and used as a fallback location on disconnect.
    /// </summary>
    private static readonly Dictionary<ZNetPeer, Vector3> PeerExits = new();
    /// <summary>
    /// Mirror of the unknown deadlines written to proxies, scanned each tick by ExpireUnknown.
    /// </summary>
    private static readonly Dictionary<ZDOID, double> UnknownDeadlines = new();
    private static Vector3? _localPosition;
    /// <summary>
    /// Last day the daily recheck ran; -1 makes the next tick run it.
    /// </summary>
    private static int _day = -1;

    internal static void Init() {
        Harmony harmony = new("miteren.cyribex.dungeons.dungeonoccupancy");
        harmony.PatchAll(typeof(Patches));
        CyriBex.Core.LedgerTrack.Patch(harmony, "dungeons reset occupancy");
        CyriBex.Core.Ledger.Add("dungeons occupancy state", Clear);
    }

    /// <summary>
    /// Wipes every cache and the world state of DungeonReset and DungeonContents, so nothing
    /// carries over between worlds.
    /// </summary>
    private static void Clear() {
        AwayByPlayer.Clear();
        PeerPositions.Clear();
        PeerExits.Clear();
        UnknownDeadlines.Clear();
        _localPosition = null;
        _day = -1;
        DungeonReset.ClearWorld();
        DungeonContents.ClearWorld();
    }

    /// <summary>
    /// Forces the next net-time tick to rerun the daily recheck, even within the same day.
    /// </summary>
    internal static void RecheckClock() => _day = -1;

    /// <summary>
    /// Rejects positions outside ±16352 on x or z or with a non-finite y; a NaN x or z also fails,
    /// because a comparison with NaN is false.
    /// </summary>
    internal static bool Known(Vector3 position) =>
        System.Math.Abs(position.x) < 16352f && System.Math.Abs(position.z) < 16352f
            && !float.IsNaN(position.y) && !float.IsInfinity(position.y);

    internal static bool Inside(Vector3 position, Vector2s zone) =>
        Known(position) && Character.InInterior(position)
            && ZoneSystem.GetZone(position) == zone;

    /// <summary>
    /// Returns the peer's character ZDO only if the peer owns it and it carries the player prefab
    /// hash, so a stale or foreign ID yields null.
    /// </summary>
    internal static ZDO PeerCharacter(ZNetPeer peer) {
        if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
            return null;
        ZDO proxy = ZDOMan.instance?.GetZDO(peer.m_characterID);
        GameObject prefab = Game.instance == null ? null : Game.instance.m_playerPrefab;
        return proxy == null || prefab == null
            || proxy.GetOwner() != peer.m_uid
            || proxy.GetPrefab() != prefab.name.GetStableHashCode()
                ? null : proxy;
    }

    /// <summary>
    /// A nonzero ID always counts as away; UnknownPlayer counts only while
    /// DungeonSwapRules.UnknownAway accepts the stored deadline at the current time.
    /// </summary>
    internal static bool HasAway(ZDO proxy) {
        byte[] bytes = proxy.GetByteArray(AwayKey, null);
        if (bytes == null || bytes.Length == 0)
            return false;
        foreach (long id in DungeonOccupancyRules.ReadAway(bytes))
            if (id != 0 || DungeonSwapRules.UnknownAway(
                    UnknownDeadline(proxy), ZNet.instance.GetTimeSeconds()))
                return true;
        return false;
    }

    /// <summary>
    /// An absent key reads as 0 bits, which is the double 0.0.
    /// </summary>
    private static double UnknownDeadline(ZDO proxy) =>
        System.BitConverter.Int64BitsToDouble(proxy.GetLong(UnknownDeadlineKey, 0L));

    /// <summary>
    /// Expired IDs are collected first because the dictionary cannot be changed while it is
    /// enumerated; each proxy then loses its UnknownPlayer entry and is rechecked, even if the
    /// entry was already gone.
    /// </summary>
    private static void ExpireUnknown() {
        double now = ZNet.instance.GetTimeSeconds();
        List<ZDOID> expired = new();
        foreach (KeyValuePair<ZDOID, double> entry in UnknownDeadlines)
            if (!DungeonSwapRules.UnknownAway(entry.Value, now))
                expired.Add(entry.Key);
        foreach (ZDOID id in expired) {
            UnknownDeadlines.Remove(id);
            ZDO proxy = ZDOMan.instance.GetZDO(id);
            if (proxy == null)
                continue;
            HashSet<long> away = DungeonOccupancyRules.ReadAway(
                proxy.GetByteArray(AwayKey, null));
            if (away.Remove(DungeonOccupancyRules.UnknownPlayer))
                proxy.Set(AwayKey, DungeonOccupancyRules.WriteAway(away));
            DungeonReset.Check(proxy);
        }
    }

    private static void Index(ZDO proxy, long player) {
        if (player == DungeonOccupancyRules.UnknownPlayer)
            return;
        if (!AwayByPlayer.TryGetValue(player, out HashSet<ZDOID> set))
            AwayByPlayer.Add(player, set = new HashSet<ZDOID>());
        set.Add(proxy.m_uid);
    }

    private static void RecordAway(Vector3 position, long player) {
        if (!Known(position) || !Character.InInterior(position))
            return;
        RecordAway(DungeonReset.FindProxy(position), player);
    }

    /// <summary>
    /// Enroll must succeed before the set is touched; the ZDO is rewritten and indexed only when
    /// the ID is new.
    /// </summary>
    private static void RecordAway(ZDO proxy, long player) {
        if (proxy == null || !DungeonReset.Enroll(proxy))
            return;
        HashSet<long> away = DungeonOccupancyRules.ReadAway(
            proxy.GetByteArray(AwayKey, null));
        if (away.Add(player)) {
            proxy.Set(AwayKey, DungeonOccupancyRules.WriteAway(away));
            Index(proxy, player);
        }
        // Each unknown departure pushes the deadline forward, for example to now + 5400 s when
        // Interval is 3 and a day lasts 1800 s; a missing or zero day length leaves no deadline.
        if (player == DungeonOccupancyRules.UnknownPlayer
                && EnvMan.instance != null
                && EnvMan.instance.m_dayLengthSec > 0L) {
            double deadline = ZNet.instance.GetTimeSeconds()
                + DungeonReset.Interval * EnvMan.instance.m_dayLengthSec;
            proxy.Set(UnknownDeadlineKey, System.BitConverter.DoubleToInt64Bits(deadline));
            UnknownDeadlines[proxy.m_uid] = deadline;
        }
        DungeonReset.Check(proxy);
    }

    /// <summary>
    /// The identity comes from the character ZDO, falls back to the peer's ID, and turns into
    /// UnknownPlayer when the two disagree, for example peer 42 with character 7.
    /// </summary>
    private static void RecordDeparture(ZNetPeer peer) {
        if (!peer.IsReady())
            return;
        ZDO character = PeerCharacter(peer);
        long player = character == null
            ? peer.m_playerID
            : character.GetLong(ZDOVars.s_playerID, DungeonOccupancyRules.UnknownPlayer);
        if (player == DungeonOccupancyRules.UnknownPlayer)
            player = peer.m_playerID;
        if (peer.m_playerID != DungeonOccupancyRules.UnknownPlayer
                && peer.m_playerID != player)
            player = DungeonOccupancyRules.UnknownPlayer;
        // Records at several candidate spots: the reference point, the character or its remembered
        // exit, and the location DungeonAdmission reports; only interior positions or non-null
        // proxies count.
        RecordAway(peer.m_refPos, player);
        if (character != null)
            RecordAway(character.GetPosition(), player);
        else if (PeerExits.TryGetValue(peer, out Vector3 fallback))
            RecordAway(fallback, player);
        RecordAway(DungeonAdmission.OnDeparture(peer.m_uid), player);
    }

    /// <summary>
    /// Clears the player from each indexed proxy whose zone interior contains neither position; a
    /// proxy whose ZDO is gone is dropped from the index, and one still blocked stays.
    /// </summary>
    private static void ObserveOutside(long player, Vector3 position,
            Vector3 reference) {
        if (!Known(position) || !Known(reference)
                || !AwayByPlayer.TryGetValue(player, out HashSet<ZDOID> ids))
            return;
        List<ZDOID> cleared = new();
        foreach (ZDOID id in ids) {
            ZDO proxy = ZDOMan.instance.GetZDO(id);
            if (proxy == null) {
                cleared.Add(id);
                continue;
            }
            Vector2s zone = ZoneSystem.GetZone(proxy.GetPosition());
            if (!DungeonOccupancyRules.CanClearAway(player, player, true,
                    Inside(position, zone), Inside(reference, zone)))
                continue;
            HashSet<long> away = DungeonOccupancyRules.ReadAway(
                proxy.GetByteArray(AwayKey, null));
            if (away.Remove(player))
                proxy.Set(AwayKey, DungeonOccupancyRules.WriteAway(away));
            cleared.Add(id);
            DungeonReset.Check(proxy);
        }
        // Removal happens after the loop because the set is being enumerated.
        foreach (ZDOID id in cleared)
            ids.Remove(id);
        if (ids.Count == 0)
            AwayByPlayer.Remove(player);
    }

    /// <summary>
    /// Handles one peer position report: it triggers visits on zone changes, remembers interior
    /// exits, then clears away entries.
    /// </summary>
    private static void ObservePeer(ZNetPeer peer) {
        if (peer == null || !peer.IsReady() || !Known(peer.m_refPos))
            return;
        Vector3 position = peer.m_refPos;
        Vector2s zone = ZoneSystem.GetZone(position);
        bool remembered = PeerPositions.TryGetValue(peer, out Vector3 previous);
        // A first report or a zone change makes DungeonReset visit the area around the new
        // position.
        if (!remembered || zone != ZoneSystem.GetZone(previous))
            DungeonReset.VisitNear(position);
        // Leaving an interior is noted as an exit, not visited at once; the visit waits until the
        // character has also left.
        if (remembered && Character.InInterior(previous)) {
            Vector2s old = ZoneSystem.GetZone(previous);
            if (!Inside(position, old))
                PeerExits[peer] = previous;
        }
        PeerPositions[peer] = position;
        ZDO character = PeerCharacter(peer);
        if (character == null || !Known(character.GetPosition()))
            return;
        Vector3 reference = character.GetPosition();
        DungeonAdmission.Observe(peer.m_uid, reference, position);
        long player = character.GetLong(ZDOVars.s_playerID,
            DungeonOccupancyRules.UnknownPlayer);
        // Clears only when the character's ID matches the peer's, so a mismatched character cannot
        // clear someone else's entry.
        if (player == peer.m_playerID)
            ObserveOutside(player, reference, position);
        if (PeerExits.TryGetValue(peer, out Vector3 exit)
                && !Inside(reference, ZoneSystem.GetZone(exit))
                && !Inside(position, ZoneSystem.GetZone(exit))) {
            PeerExits.Remove(peer);
            DungeonReset.Visit(exit);
        }
    }

    /// <summary>
    /// Host-player counterpart of ObservePeer, where one position serves as both the character and
    /// the reference position.
    /// </summary>
    private static void ObserveLocal() {
        Player local = Player.m_localPlayer;
        if (local == null || local.IsTeleporting())
            return;
        Vector3 position = local.transform.position;
        if (!Known(position))
            return;
        Vector2s zone = ZoneSystem.GetZone(position);
        if (!_localPosition.HasValue
                || ZoneSystem.GetZone(_localPosition.Value) != zone)
            DungeonReset.Visit(position);
        // On leaving an interior, the old zone's centre position is visited immediately.
        if (_localPosition.HasValue && Character.InInterior(_localPosition.Value)) {
            Vector2s old = ZoneSystem.GetZone(_localPosition.Value);
            if (!Inside(position, old))
                DungeonReset.Visit(ZoneSystem.GetZonePos(old));
        }
        _localPosition = position;
        DungeonAdmission.Observe(ZNet.GetUID(), position, position);
        ObserveOutside(local.GetPlayerID(), position, position);
    }

    private static class Patches {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), "InitialAddToSector")]
        private static void LoadedRecord(ZDO zdo) {
            if (!DungeonReset.Available)
                return;
            DungeonContents.IndexMember(zdo);
            if (!DungeonReset.IsLocationProxy(zdo)
                    || !DungeonReset.TryRead(zdo, out DungeonRecord _))
                return;
            HashSet<long> away = DungeonOccupancyRules.ReadAway(
                zdo.GetByteArray(DungeonOccupancy.AwayKey, null));
            foreach (long id in away) {
                Index(zdo, id);
                if (id == DungeonOccupancyRules.UnknownPlayer) {
                    double deadline = UnknownDeadline(zdo);
                    if (deadline > 0 && !double.IsInfinity(deadline))
                        UnknownDeadlines[zdo.m_uid] = deadline;
                }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDOMan), "ResetBeforeLoad")]
        private static void WorldLoading() => Clear();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDOMan), "ShutDown")]
        private static void WorldEnded() => Clear();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static void Disconnect(ZNet __instance, ZNetPeer peer) {
            if (!__instance.IsServer())
                return;
            if (DungeonReset.Enabled)
                RecordDeparture(peer);
            else
                DungeonAdmission.OnDeparture(peer.m_uid);
            PeerPositions.Remove(peer);
            PeerExits.Remove(peer);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Shutdown(ZNet __instance, bool save) {
            // Only a saving server shutdown records every remaining peer as away.
            if (!save || !DungeonReset.Enabled || !__instance.IsServer())
                return;
            foreach (ZNetPeer peer in __instance.GetPeers())
                RecordDeparture(peer);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        private static void LocalLogout(Game __instance, bool setLogoutPoint) {
            // Records the host's own player when its profile is saved with a logout point during
            // shutdown.
            if (!setLogoutPoint || !__instance.IsShuttingDown()
                    || !DungeonReset.Enabled || !ZNet.instance.IsServer()
                    || Player.m_localPlayer == null)
                return;
            Player local = Player.m_localPlayer;
            RecordAway(local.transform.position, local.GetPlayerID());
            RecordAway(DungeonAdmission.OnDeparture(ZNet.GetUID()), local.GetPlayerID());
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_ServerSyncedPlayerData")]
        private static void PeerPosition(ZNet __instance, ZRpc rpc) {
            if (DungeonReset.Enabled && __instance.IsServer())
                ObservePeer(__instance.GetPeer(rpc));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "SendNetTime")]
        private static void NetTime(ZNet __instance) {
            if (!DungeonReset.Enabled || !__instance.IsServer())
                return;
            ObserveLocal();
            ExpireUnknown();
            int today = ChestRefill.Today();
            if (today >= 0 && today != _day) {
                _day = today;
                DungeonReset.CheckLoaded();
                foreach (ZNetPeer peer in __instance.GetPeers())
                    if (peer.IsReady() && Known(peer.m_refPos))
                        DungeonReset.VisitNear(peer.m_refPos);
            }
            DungeonSwap.DrainOne();
        }
    }
}

/// <summary>
/// Pure rules and encoding for away sets, with no game state.
/// </summary>
public static class DungeonOccupancyRules {
    public const long UnknownPlayer = 0L;

    /// <summary>
    /// Without evidence the entry always blocks; with evidence it blocks while either position is
    /// inside.
    /// </summary>
    public static bool Blocks(bool evidence, bool characterInside,
            bool referenceInside)
        => !evidence || characterInside || referenceInside;

    /// <summary>
    /// UnknownPlayer can never be cleared this way; it leaves only through deadline expiry.
    /// </summary>
    public static bool CanClearAway(long recorded, long observed,
            bool evidence, bool characterInside, bool referenceInside)
        => recorded != UnknownPlayer && recorded == observed
            && !Blocks(evidence, characterInside, referenceInside);

    /// <summary>
    /// Tests a point against a box of the given size with a 1-unit margin, plus extra headroom
    /// above; for example, width 10 accepts |x| ≤ 6.
    /// </summary>
    public static bool RoomCovers(float x, float y, float z,
            float width, float height, float depth)
        => System.Math.Abs(x) <= width * 0.5f + 1f
            && System.Math.Abs(z) <= depth * 0.5f + 1f
            && y >= -height * 0.5f - 1f && y <= height * 0.5f + 4f;

    /// <summary>
    /// Packs each ID as 8 bytes with BinaryWriter, so {42, 7} becomes 16 bytes; the order follows
    /// the collection's enumeration.
    /// </summary>
    public static byte[] WriteAway(ICollection<long> ids) {
        using MemoryStream stream = new(ids.Count * sizeof(long));
        using BinaryWriter writer = new(stream);
        foreach (long id in ids)
            writer.Write(id);
        return stream.ToArray();
    }

    /// <summary>
    /// A null array gives an empty set, and so does an empty one.
    /// </summary>
    public static HashSet<long> ReadAway(byte[] bytes) {
        HashSet<long> ids = new();
        if (bytes == null)
            return ids;
        // A length that is not a multiple of 8, such as 12 bytes, is treated as a single unknown
        // occupant instead of being partly read.
        if (bytes.Length % sizeof(long) != 0) {
            ids.Add(UnknownPlayer);
            return ids;
        }
        using BinaryReader reader = new(new MemoryStream(bytes));
        for (int i = 0; i < bytes.Length / sizeof(long); i++)
            ids.Add(reader.ReadInt64());
        return ids;
    }
}
