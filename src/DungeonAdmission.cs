/*
 * Gates entry to resettable-dungeon entrances behind a reservation held on the server, and delays
 * a client's departure sync until its dungeon writes arrive. The Teleport.Interact prefix
 * intercepts a client's door use and sends it to the server as a request tagged with a token.
 * OnReply replays the use once it is granted, and a host reserves directly. The server keeps one
 * reservation per peer, which Observe releases once the player has settled inside or outside, or
 * which OnDeparture drops. On the client, TrackExit and FlushBeforeExit record the area being left
 * and withhold player-data syncs until the queued object changes there are sent.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons;

internal static class DungeonAdmission
{
    /// <summary>
    /// Both handlers are bound under these names in RegisterRoutes, so client and server must agree
    /// on them.
    /// </summary>
    private const string Request = "MW_Dungeons_Enter", Reply = "MW_Dungeons_EnterReply";
    private static ZRoutedRpc _rpc;
    /// <summary>
    /// Client only: the single outstanding entrance request. A reply is matched against its proxy
    /// and token.
    /// </summary>
    private static Pending _pending;
    /// <summary>
    /// Server side, one reservation per peer id. A retry for the same dungeon overwrites it with a
    /// fresh lease.
    /// </summary>
    private static readonly Dictionary<long, Reservation> Reservations = new();
    /// <summary>
    /// Set only while OnReply replays an approved interaction, so the Interact prefix lets that one
    /// call through instead of sending another request.
    /// </summary>
    private static Teleport _passing;
    /// <summary>
    /// The interior zone or surface entrance the client last occupied. While either is set, leaving
    /// it holds syncs back until writes land.
    /// </summary>
    private static Vector2s? _clientInterior;
    private static Vector3? _clientSurface;
    /// <summary>
    /// Data revisions of queued changes inside the area being left, captured once per departure.
    /// Null means no snapshot has been taken yet.
    /// </summary>
    private static Dictionary<ZDOID, uint> _exitWrites;
    /// <summary>
    /// Counts held syncs for the current snapshot so the debug message fires once, on the fifth.
    /// </summary>
    private static int _exitHolds;
    /// <summary>
    /// Incremented per request, so a late reply to an earlier request fails the token check.
    /// </summary>
    private static int _serial;

    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.dungeons.dungeonadmission");
        LedgerTrack.Patch(harmony, "dungeons entrance admission");
        harmony.PatchAll(typeof(Patches));
    }

    internal static void SetRouter(ZRoutedRpc rpc)
    {
        _rpc = rpc;
    }

    internal static void RegisterRoutes(DungeonRoutes routes)
    {
        routes.Add(Request, new RoutedMethod<ZDOID, int>(OnRequest));
        routes.Add(Reply, new RoutedMethod<ZDOID, int, bool>(OnReply));
    }

    internal static void ClearWorld()
    {
        Reservations.Clear();
        _pending = null;
        _passing = null;
        _clientInterior = null;
        _clientSurface = null;
        _exitWrites = null;
    }

    /// <summary>
    /// Linear scan over every peer's reservation. It returns true while any of them holds this
    /// proxy.
    /// </summary>
    internal static bool Blocks(ZDOID proxy)
    {
        foreach (var reservation in Reservations.Values)
        {
            if (reservation.Proxy == proxy)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the proxy object, or null when the peer had no reservation or the object is not
    /// loaded.
    /// </summary>
    internal static ZDO OnDeparture(long peer)
    {
        if (!Reservations.TryGetValue(peer, out var reservation))
        {
            return null;
        }

        Reservations.Remove(peer);
        return ZDOMan.instance?.GetZDO(reservation.Proxy);
    }

    internal static void Observe(long peer, Vector3 position, Vector3 reference)
    {
        if (!Reservations.TryGetValue(peer, out var reservation))
        {
            return;
        }

        // A reservation whose proxy object has vanished is discarded outright.
        var proxy = ZDOMan.instance.GetZDO(reservation.Proxy);
        if (proxy == null)
        {
            Reservations.Remove(peer);
            return;
        }

        var zone = ZoneSystem.GetZone(proxy.GetPosition());
        // Example: with the character inside and the reference still outside, the reservation
        // stays. If both are inside, it is released at once. If both are outside, it is released
        // only after the lease ends.
        var release = DungeonAdmissionRules.Release(
            DungeonOccupancy.Known(position) && DungeonOccupancy.Known(reference),
            DungeonOccupancy.Inside(position, zone),
            DungeonOccupancy.Inside(reference, zone),
            Time.realtimeSinceStartup >= reservation.Until);
        if (!release)
        {
            return;
        }

        Reservations.Remove(peer);
        DungeonReset.Check(proxy);
    }

    /// <summary>
    /// The proxy must be an enabled location proxy, no swap may be busy, and both the character and
    /// the reference position must stand at the entrance.
    /// </summary>
    private static bool Reserve(long peer, ZDO proxy, Vector3 position, Vector3 reference)
    {
        if (proxy == null || !DungeonReset.IsLocationProxy(proxy) || !DungeonReset.Targets(proxy).Enabled ||
            DungeonSwap.Busy || !AtEntrance(position, proxy) || !AtEntrance(reference, proxy))
        {
            return false;
        }

        // A peer already holding a reservation may only renew it for the same proxy. A request for
        // another dungeon is refused until the first one is released.
        var retried = Reservations.TryGetValue(peer, out var held);
        if (!DungeonAdmissionRules.MayReserve(retried, retried && held.Proxy == proxy.m_uid) ||
            !DungeonReset.Enroll(proxy))
        {
            return false;
        }

        // Example: a grant at realtime 100 gives an Until of 112.
        Reservations[peer] = new Reservation(proxy.m_uid, Time.realtimeSinceStartup +
            DungeonAdmissionRules.LeaseSeconds);
        return true;
    }

    /// <summary>
    /// The distance is compared squared: within 24 units means a squared magnitude of at most 576.
    /// </summary>
    private static bool AtEntrance(Vector3 position, ZDO proxy)
    {
        return DungeonOccupancy.Known(position) && !Character.InInterior(position) &&
               (position - proxy.GetPosition()).sqrMagnitude <=
               DungeonAdmissionRules.EntranceRange * DungeonAdmissionRules.EntranceRange;
    }

    private static void OnRequest(long sender, ZDOID id, int token)
    {
        var net = ZNet.instance;
        if (!DungeonReset.Enabled || net == null || !net.IsServer())
        {
            return;
        }

        var peer = net.GetPeer(sender);
        var character = DungeonOccupancy.PeerCharacter(peer);
        // Both the live character position and the peer's reference position must pass the
        // entrance checks.
        var granted = character != null &&
                      Reserve(sender, ZDOMan.instance.GetZDO(id), character.GetPosition(), peer.m_refPos);
        // Each request that passes the server checks gets a reply, and the reply echoes id and
        // token for matching.
        _rpc.InvokeRoutedRPC(sender, Reply, id, token, granted);
    }

    private static void OnReply(long sender, ZDOID id, int token, bool granted)
    {
        var pending = _pending;
        var player = Player.m_localPlayer;
        // Anything other than the server's reply to the current request is ignored, and the
        // pending state is left intact.
        if (_rpc == null || pending == null || sender != _rpc.GetServerPeerID() || pending.Proxy != id ||
            pending.Token != token)
        {
            return;
        }

        // The pending state is cleared before the rechecks, so a denied or stale reply still frees
        // the client to ask again.
        _pending = null;
        // The rechecks cover the wait of up to 4 seconds: the reply must beat Until, the player
        // must be within 6 units and not teleporting, and the door must still resolve to the same
        // proxy.
        if (!granted || !DungeonReset.Enabled || Time.realtimeSinceStartup >= pending.Until || player == null ||
            pending.Door == null || player.IsTeleporting() ||
            (player.transform.position - pending.Door.transform.position).sqrMagnitude >
            DungeonAdmissionRules.UseRange * DungeonAdmissionRules.UseRange ||
            !DungeonReset.TryEntrance(pending.Door, out var fresh, false) || fresh.m_uid != id)
        {
            return;
        }

        _passing = pending.Door;
        try
        {
            pending.Door.Interact(player, false, false);
        }
        finally
        {
            // This is cleared even if Interact throws, so later uses of the door are intercepted
            // again.
            _passing = null;
        }
    }

    private sealed class Pending
    {
        internal ZDOID Proxy;
        internal Teleport Door;
        internal int Token;
        internal float Until;
    }

    private readonly struct Reservation
    {
        internal readonly ZDOID Proxy;
        internal readonly float Until;

        internal Reservation(ZDOID proxy, float until)
        {
            Proxy = proxy;
            Until = until;
        }
    }

    private static class Patches
    {
        /// <summary>
        /// Returning false swallows the interaction. Unmarked doors that lead from the surface into
        /// an interior with resets enabled are blocked; an unknown destination is let through.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
        private static bool Enter(Teleport __instance, Humanoid character, bool hold, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return false;
            }

            // Holds, other characters, disabled resets and the replayed call from OnReply pass
            // through untouched.
            if (hold || !DungeonReset.Enabled || character == null || character != Player.m_localPlayer || _passing == __instance)
            {
                return true;
            }

            if (!DungeonReset.TryEntrance(__instance, out var proxy, false))
            {
                // Unmarked exits, ordinary dungeons and unsupported designs return to origin.
                if (Character.InInterior(__instance.transform.position) || __instance.m_targetPoint == null ||
                    !Character.InInterior(__instance.m_targetPoint.transform.position))
                {
                    return true;
                }

                var destination = Location.GetZoneLocation(__instance.m_targetPoint.transform.position);
                return destination == null || !DungeonResetRules.Targets(Utils.GetPrefabName(destination.gameObject)).Enabled;
            }

            var net = ZNet.instance;
            var position = character.transform.position;
            if (net.IsServer())
            {
                // The host is its own server, so its position serves as both the character and the
                // reference position.
                return Reserve(ZNet.GetUID(), proxy, position, position);
            }

            // While a request is unexpired, further clicks are swallowed without sending another.
            if (_rpc == null || (_pending != null && Time.realtimeSinceStartup < _pending.Until))
            {
                return false;
            }

            _pending = new Pending { Door = __instance, Proxy = proxy.m_uid, Token = ++_serial,
                Until = Time.realtimeSinceStartup + DungeonAdmissionRules.ReplySeconds };
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), Request, proxy.m_uid, _pending.Token);
            return false;
        }

        /// <summary>
        /// Runs after a successful client use of an interior door whose surface target is itself an
        /// entrance. It records the interior zone so that following syncs wait for the writes made
        /// there.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
        private static void TrackExit(Teleport __instance, Humanoid character, bool __result)
        {
            if (!__result || !DungeonReset.Enabled || ZNet.instance.IsServer() ||
                character != Player.m_localPlayer || __instance.m_targetPoint == null ||
                !Character.InInterior(__instance.transform.position) ||
                Character.InInterior(__instance.m_targetPoint.transform.position) ||
                !DungeonReset.TryEntrance(__instance.m_targetPoint, out _, false))
            {
                return;
            }

            _clientInterior = ZoneSystem.GetZone(__instance.transform.position);
            _exitWrites = null;
        }

        /// <summary>
        /// Returning false skips this player-data sync, so the server keeps the old reference
        /// position until the changes the client queued for the area it left have been sent.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SendServerSyncPlayerData))]
        private static bool FlushBeforeExit(ZNet __instance, ZNetPeer peer, bool __runOriginal)
        {
            if (!__runOriginal || !DungeonReset.Enabled || __instance.IsServer())
            {
                return __runOriginal;
            }

            var reference = __instance.GetReferencePosition();
            // Inside an interior this client renews, so no departure is under way. The zone is
            // refreshed and any old snapshot is dropped.
            if (Character.InInterior(reference) && DungeonReset.OwnsRenewal(reference))
            {
                _clientInterior = ZoneSystem.GetZone(reference);
                _exitWrites = null;
                return true;
            }

            var surface = DungeonReset.SurfaceProxy(reference, true);
            if (surface != null)
            {
                _clientSurface = surface.GetPosition();
                _exitWrites = null;
                return true;
            }

            // The client is still within the recorded surface area, or has nothing recorded, so no
            // flush is needed.
            if (_clientSurface.HasValue && DungeonContents.SurfaceContains(_clientSurface.Value, reference, true))
            {
                return true;
            }

            if (!_clientInterior.HasValue && !_clientSurface.HasValue)
            {
                return true;
            }

            var manager = ZDOMan.instance;
            // Without a peer record for the server, delivery can't be confirmed, so the sync is
            // held.
            var owner = manager.FindPeer(peer.m_rpc);
            if (owner == null)
            {
                return false;
            }

            // Pending object data is pushed before checking what is still queued.
            manager.SendZDOs(owner, true);
            var queued = manager.m_clientChangeQueue;
            // On the first held sync, each queued object positioned in the recorded area is
            // snapshotted with its current revision. Later syncs only shrink this set.
            if (_exitWrites == null)
            {
                _exitWrites = new Dictionary<ZDOID, uint>();
                _exitHolds = 0;
                foreach (var id in queued)
                {
                    var zdo = manager.GetZDO(id);
                    if (zdo != null)
                    {
                        var position = zdo.GetPosition();
                        if ((_clientInterior.HasValue && DungeonOccupancy.Inside(position, _clientInterior.Value)) ||
                            (_clientSurface.HasValue && DungeonContents.SurfaceContains(_clientSurface.Value, position, false)))
                        {
                            _exitWrites[id] = zdo.DataRevision;
                        }
                    }
                }
            }
            else
            {
                var delivered = new List<ZDOID>();
                foreach (var write in _exitWrites)
                {
                    var sent = owner.m_zdos.TryGetValue(write.Key, out var info);
                    // An entry counts as delivered when the object is gone, is no longer queued,
                    // or was sent at the snapshotted revision or later.
                    if (DungeonAdmissionRules.ExitWriteDelivered(manager.GetZDO(write.Key) != null,
                            queued.Contains(write.Key), sent, info.m_dataRevision, write.Value))
                    {
                        delivered.Add(write.Key);
                    }
                }

                foreach (var id in delivered)
                {
                    _exitWrites.Remove(id);
                }
            }

            // If anything is outstanding, the sync is skipped and the next call repeats the check.
            if (_exitWrites.Count > 0)
            {
                if (++_exitHolds == 5)
                {
                    MwLog.Debug("dungeons exit still waiting on " + _exitWrites.Count + " interior writes");
                }

                return false;
            }

            _exitHolds = 0;
            // Once everything is delivered, destroyed objects are sent and the recorded areas are
            // cleared, so later syncs pass straight through.
            manager.SendDestroyed();
            _clientInterior = null;
            _clientSurface = null;
            _exitWrites = null;
            return true;
        }
    }
}
