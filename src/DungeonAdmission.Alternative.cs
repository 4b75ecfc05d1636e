/*
 * Gates entry into reset-enabled dungeons so that each peer holds at most one reservation on a
 * dungeon's location proxy. On a client, using a door blocks the door and sends a request instead.
 * The server reserves the proxy with a lease and replies, and the client then replays the door
 * with the prefix bypassed; a host reserves locally. The server drops a reservation once the
 * peer's body and reference position agree inside the dungeon zone, or agree outside after the
 * lease ends, then calls DungeonReset.Check. A client leaving an interior holds back its
 * player-data sync until changed objects there have been sent.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons
{
    /// <summary>
    /// One entering source reserves the dungeon and receives one outgoing lease. The owner
    /// returns it only when active and admitted source bodies are all inside or all outside.
    /// </summary>
    internal static class DungeonAdmission
    {
        private const string Request = "MW_Dungeons_Enter";
        private const string Reply = "MW_Dungeons_EnterReply";

        private static ZRoutedRpc _rpc;
        /// <summary>
        /// Client side: the one outstanding request. A new one is refused until this one's reply
        /// window ends.
        /// </summary>
        private static Pending _pending;
        /// <summary>
        /// The door being replayed after a grant. The Enter prefix lets exactly this door through,
        /// so the replay does not become another request.
        /// </summary>
        private static Teleport _passing;
        /// <summary>
        /// Client side: the interior zone the player stands in or last left through a tracked door.
        /// It is kept until queued changes there have gone out ahead of the player-data sync.
        /// </summary>
        private static Vector2s? _clientInterior;
        /// <summary>
        /// Incremented for each request, so a late reply to an older request no longer matches the
        /// current token.
        /// </summary>
        private static int _serial;

        /// <summary>
        /// Server side, keyed by peer UID: the proxy each peer reserved and the time its lease
        /// ends.
        /// </summary>
        private static readonly Dictionary<long, Reservation> Reservations = new Dictionary<long, Reservation>();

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
            internal Reservation(ZDOID proxy, float until) { Proxy = proxy; Until = until; }
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
            private static bool Enter(Teleport __instance, Humanoid character, bool hold, bool __runOriginal)
            {
                // Another prefix already skipped the original, so keep it skipped.
                if (!__runOriginal) return false;
                if (hold || !DungeonReset.Enabled || !character || character != Player.m_localPlayer || _passing == __instance)
                    return true;

                // A door with no proxy that leads from outside into a dungeon whose rules are
                // enabled is blocked. Every other such door works as usual.
                if (!DungeonReset.TryEntrance(__instance, out ZDO proxy))
                {
                    if (Character.InInterior(__instance.transform.position) || !__instance.m_targetPoint ||
                        !Character.InInterior(__instance.m_targetPoint.transform.position)) return true;
                    Location dungeon = Location.GetZoneLocation(__instance.m_targetPoint.transform.position);
                    return dungeon == null || !DungeonResetRules.Targets(Utils.GetPrefabName(dungeon.gameObject)).Enabled;
                }

                ZNet zn = ZNet.instance; Vector3 body = character.transform.position;
                // The host reserves directly, using the body position as both position and
                // reference. The door works only if the reservation succeeds.
                if (zn.IsServer()) return Reserve(ZNet.GetUID(), proxy, body, body);
                // With no RPC yet, or a request still inside its reply window, the door is blocked
                // and no duplicate request is sent.
                if (_rpc == null || (_pending != null && Time.realtimeSinceStartup < _pending.Until)) return false;
                _pending = new Pending
                {
                    Door = __instance, Proxy = proxy.m_uid, Token = ++_serial,
                    Until = Time.realtimeSinceStartup + DungeonAdmissionRules.ReplySeconds,
                };
                _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), Request, proxy.m_uid, _pending.Token);
                // The door stays blocked for now; OnReply replays it if the server grants the
                // request.
                return false;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
            private static void TrackExit(Teleport __instance, Humanoid character, bool __result)
            {
                // Runs only on clients, and only after a door actually moved the local player.
                if (!__result || !DungeonReset.Enabled || ZNet.instance.IsServer() ||
                    character != Player.m_localPlayer || !__instance.m_targetPoint) return;
                // For a door from an interior out to a tracked entrance, remember the interior
                // zone so FlushBeforeExit can hold the next sync.
                if (Character.InInterior(__instance.transform.position) && !Character.InInterior(__instance.m_targetPoint.transform.position) &&
                    DungeonReset.TryEntrance(__instance.m_targetPoint, out _))
                {
                    _clientInterior = ZoneSystem.GetZone(__instance.transform.position);
                }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "SendServerSyncPlayerData")]
            private static bool FlushBeforeExit(ZNet __instance, ZNetPeer peer, bool __runOriginal)
            {
                // Runs only on clients; the return value decides whether ZNet sends the player
                // data now.
                if (!__runOriginal || !DungeonReset.Enabled || __instance.IsServer()) return __runOriginal;
                Vector3 anchor = __instance.GetReferencePosition();
                // While the player stands in an interior whose renewal this client owns, keep
                // refreshing the remembered zone and sync normally.
                if (Character.InInterior(anchor) && DungeonReset.OwnsRenewal(anchor))
                {
                    _clientInterior = ZoneSystem.GetZone(anchor);
                    return true;
                }
                if (_clientInterior == null) return true;
                // If the server's ZDO peer is not found, this sync is skipped.
                ZDOMan zdos = ZDOMan.instance; var owner = zdos.FindPeer(peer.m_rpc);
                if (owner == null) return false;
                // Pending object changes are pushed first. If any queued changed object still lies
                // in the remembered zone, the sync is skipped, so the server gets those changes
                // before the player's new position.
                zdos.SendZDOs(owner, true);
                Vector2s zone = _clientInterior.Value;
                foreach (var id in zdos.m_clientChangeQueue)
                {
                    ZDO modified = zdos.GetZDO(id);
                    if (modified != null && DungeonOccupancy.Inside(modified.GetPosition(), zone)) return false;
                }
                // Only once none remain are destroyed objects sent and the zone forgotten.
                zdos.SendDestroyed(); _clientInterior = null;
                return true;
            }
        }

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.dungeons.dungeonadmission");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "dungeons entrance admission");
            // Registers a callback that detaches by calling Attach(null).
            Ledger.Add("dungeons entrance state", () => { Attach(null); });
        }

        internal static void Attach(ZRoutedRpc rpc)
        {
            // Attaching the same RPC again does nothing, so handlers are never registered twice.
            if (_rpc == rpc) return;
            if (_rpc != null)
            {
                _rpc.m_functions.Remove(Request.GetStableHashCode());
                _rpc.m_functions.Remove(Reply.GetStableHashCode());
            }
            // Any change of RPC, detaching included, discards the reservations and client state of
            // the previous world.
            ClearWorld();
            _rpc = rpc;
            if (rpc == null) return;
            RoutedRpcGuard.Register(Request, Reply);
            rpc.Register<ZDOID, int>(Request, OnRequest);
            rpc.Register<ZDOID, int, bool>(Reply, OnReply);
        }

        internal static void ClearWorld() { Reservations.Clear(); _pending = null; _passing = null; _clientInterior = null; }
        internal static bool Blocks(ZDOID proxy)
        {
            // Linear scan: a proxy counts as blocked while any peer's reservation names it.
            foreach (Reservation reservation in Reservations.Values) if (reservation.Proxy == proxy) return true;
            return false;
        }

        /// <summary>
        /// Removes a leaving peer's reservation and returns its proxy ZDO. Returns null when the
        /// peer had none or the ZDO is gone.
        /// </summary>
        internal static ZDO OnDeparture(long peer)
        {
            if (!Reservations.TryGetValue(peer, out Reservation reservation)) return null;
            Reservations.Remove(peer);
            return ZDOMan.instance?.GetZDO(reservation.Proxy);
        }

        internal static void Observe(long peer, Vector3 position, Vector3 reference)
        {
            if (!Reservations.TryGetValue(peer, out Reservation reservation)) return;
            ZDO zdo = ZDOMan.instance.GetZDO(reservation.Proxy);
            // If the proxy no longer exists there is nothing to check, so the reservation is
            // simply dropped.
            if (zdo == null) { Reservations.Remove(peer); return; }
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            // Example with the lease ending at 112: at 105 with both positions outside, the
            // reservation is kept. Body inside but reference outside keeps it at any time. At 106
            // with both inside, it is released; with both outside at 113, it is released.
            if (!DungeonAdmissionRules.Release(DungeonOccupancy.Known(position) && DungeonOccupancy.Known(reference),
                DungeonOccupancy.Inside(position, zone), DungeonOccupancy.Inside(reference, zone),
                Time.realtimeSinceStartup >= reservation.Until)) return;
            Reservations.Remove(peer);
            DungeonReset.Check(zdo);
        }

        private static bool Reserve(long peer, ZDO proxy, Vector3 position, Vector3 reference)
        {
            // Refused while a swap is busy, and unless both the body and the reference position
            // are known, outside any interior and near the proxy.
            if (proxy == null || !DungeonReset.IsLocationProxy(proxy) || !DungeonReset.Targets(proxy).Enabled ||
                DungeonSwap.Busy || !AtEntrance(position, proxy) || !AtEntrance(reference, proxy)) return false;
            bool existing = Reservations.TryGetValue(peer, out Reservation current);
            // A peer that already holds a reservation may only renew it for the same proxy, which
            // restarts the 12-second lease.
            if (!DungeonAdmissionRules.MayReserve(existing, existing && current.Proxy == proxy.m_uid)) return false;
            if (!DungeonReset.Enroll(proxy)) return false;
            Reservations[peer] = new Reservation(proxy.m_uid, Time.realtimeSinceStartup + DungeonAdmissionRules.LeaseSeconds);
            return true;
        }

        /// <summary>
        /// Squared 3D distance, so height counts toward the 24-unit limit.
        /// </summary>
        private static bool AtEntrance(Vector3 position, ZDO proxy) =>
            DungeonOccupancy.Known(position) && !Character.InInterior(position) &&
            (position - proxy.GetPosition()).sqrMagnitude <= 24f * 24f;

        private static void OnRequest(long sender, ZDOID id, int token)
        {
            ZNet zn = ZNet.instance;
            if (!DungeonReset.Enabled || !zn || !zn.IsServer()) return;
            ZNetPeer peer = zn.GetPeer(sender);
            ZDO body = DungeonOccupancy.PeerCharacter(peer);
            // The body comes from the peer's character ZDO and the reference from its refPos. With
            // no character, the request is refused.
            bool granted = body != null && Reserve(sender, ZDOMan.instance.GetZDO(id), body.GetPosition(), peer.m_refPos);
            // A reply is sent even on refusal, so the client clears its pending request. When
            // disabled, or not on the server, none is sent and the client waits out its 4-second
            // window.
            _rpc.InvokeRoutedRPC(sender, Reply, id, token, granted);
        }

        private static void OnReply(long sender, ZDOID id, int token, bool granted)
        {
            Pending pending = _pending; Player player = Player.m_localPlayer;
            // A reply from anyone but the server, or for another proxy or token, is ignored and
            // leaves the pending request in place.
            if (_rpc == null || pending == null || sender != _rpc.GetServerPeerID() ||
                pending.Proxy != id || pending.Token != token) return;
            _pending = null;
            // Even a grant is dropped when the window has passed, the player is teleporting or
            // more than 6 units from the door, or the door now resolves to a different proxy.
            if (!granted || !DungeonReset.Enabled || Time.realtimeSinceStartup >= pending.Until ||
                player == null || pending.Door == null || player.IsTeleporting() ||
                (player.transform.position - pending.Door.transform.position).sqrMagnitude > 6f * 6f ||
                !DungeonReset.TryEntrance(pending.Door, out ZDO current) || current.m_uid != id) return;
            // _passing lets the Enter prefix run the original for this call; finally clears it
            // even if Interact throws.
            _passing = pending.Door;
            try { pending.Door.Interact(player, false, false); }
            finally { _passing = null; }
        }
    }
}
