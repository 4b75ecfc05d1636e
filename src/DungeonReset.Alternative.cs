/*
 * Keeps a reset schedule for selected dungeon locations on each location proxy's ZDO, and on the
 * server decides when a dungeon is ready to be rebuilt. Harmony patches on LocationProxy enroll
 * proxies as they are placed or spawned. Enrolling writes a start record when none is valid, and
 * Check then compares the stored days with ChestRefill.Today, works out a hold and writes any
 * changed record. Dungeons that are ready and not held are passed to DungeonSwap.Schedule. A
 * per-zone cache turns positions into proxy IDs, and a SetOwner prefix keeps enrolled proxies
 * owned by the server. Init must run before Enabled, Interval or any patch reads the settings.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Dungeons
{
    internal static class DungeonReset
    {
        private static readonly bool LayoutReplacementReady = true;
        /// <summary>
        /// Keys for the record fields stored on the proxy ZDO, each hashed once from a fixed string
        /// with GetStableHashCode.
        /// </summary>
        private static readonly int VersionKey = "cyribex.dungeons.reset.version".GetStableHashCode();
        private static readonly int LastDayKey = "cyribex.dungeons.reset.last".GetStableHashCode();
        private static readonly int DueDayKey = "cyribex.dungeons.reset.due".GetStableHashCode();
        private static readonly int ManualKey = "cyribex.dungeons.reset.manual".GetStableHashCode();
        private static readonly int HoldKey = "cyribex.dungeons.reset.hold".GetStableHashCode();
        private static readonly int LayoutKey = "cyribex.dungeons.reset.layout".GetStableHashCode();
        /// <summary>
        /// Shared result buffer for FindSectorObjects, cleared before each search and again in a
        /// finally block so no ZDO references carry over between calls.
        /// </summary>
        private static readonly List<ZDO> SectorObjects = new List<ZDO>();
        /// <summary>
        /// IDs of proxies whose location spawned on this server, added in LocationLoaded and
        /// removed in LocationUnloaded, so CheckLoaded can recheck them.
        /// </summary>
        private static readonly HashSet<ZDOID> LoadedProxies = new HashSet<ZDOID>();
        /// <summary>
        /// Per-zone proxy cache; ZDOID.None means the zone was searched and had no single eligible
        /// proxy, so the search is not repeated until the entry is removed or ClearWorld runs.
        /// </summary>
        private static readonly Dictionary<Vector2s, ZDOID> RenewalProxies = new Dictionary<Vector2s, ZDOID>();
        private static Setting<bool> _on;
        private static Setting<float> _days;
        /// <summary>
        /// Hash of the location proxy prefab, resolved lazily because ZoneSystem may not exist yet,
        /// and reset by ClearWorld.
        /// </summary>
        private static int? _proxyHash;

        /// <summary>
        /// Becomes true once Init has set _on and turns false again when the ledger teardown nulls
        /// it.
        /// </summary>
        internal static bool Available => LayoutReplacementReady && _on != null;
        /// <summary>
        /// Also needs the synced toggle on and the server reporting the dungeons module as present.
        /// </summary>
        internal static bool Enabled => Available && _on.Value &&
            ModuleSetParity.ServerModule("dungeons") == ModulePresence.Present;
        /// <summary>
        /// Reset period in days after RefillRules.ClampDays; it reads _days, so it throws before
        /// Init or after teardown.
        /// </summary>
        internal static int Interval => RefillRules.ClampDays(_days.Value);

        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("reset_layouts", "Reset dungeon layouts", true,
                SettingPolicy.ServerSynced, false);
            _days = page.Slider("reset_days", "Dungeon reset days", 10f, 1f, 30f, 1f,
                SettingPolicy.ServerSynced, false);
            DungeonSweep.Init(page, _on);
            // Either setting change makes DungeonOccupancy recheck its clock; a toggle change
            // first runs ResetSettingChanged.
            _on.Changed += ResetSettingChanged;
            _days.Changed += DungeonOccupancy.RecheckClock;
            var harmony = new Harmony("miteren.cyribex.dungeons.dungeonreset");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "dungeons reset");
            // The registered teardown undoes both subscriptions, drops the settings so Available
            // turns false, and clears all cached world state.
            Ledger.Add("dungeons reset state", () =>
            {
                _on.Changed -= ResetSettingChanged;
                _days.Changed -= DungeonOccupancy.RecheckClock;
                _on = null;
                _days = null;
                SectorObjects.Clear();
                ClearWorld();
            });
        }

        private static void ResetSettingChanged()
        {
            // Turning resets off also ends DungeonContents coverage before the clock recheck.
            if (!_on.Value) DungeonContents.EndCoverage();
            DungeonOccupancy.RecheckClock();
        }

        /// <summary>
        /// Clears this class's per-world caches and those of admission, sweep and swap; the proxy
        /// hash is looked up again from the next ZoneSystem.
        /// </summary>
        internal static void ClearWorld()
        {
            _proxyHash = null;
            LoadedProxies.Clear();
            RenewalProxies.Clear();
            DungeonAdmission.ClearWorld();
            DungeonSweep.ClearWorld();
            DungeonSwap.ClearWorld();
        }

        /// <summary>
        /// Missing fields read as version 0 and -1 for days, hold and layout, so a proxy that was
        /// never written fails DungeonResetRules.TryRead; a null proxy returns false with a default
        /// record.
        /// </summary>
        internal static bool TryRead(ZDO proxy, out DungeonRecord record)
        {
            record = default(DungeonRecord);
            return proxy != null && DungeonResetRules.TryRead(
                proxy.GetInt(VersionKey, 0),
                proxy.GetInt(LastDayKey, -1),
                proxy.GetInt(DueDayKey, -1),
                proxy.GetInt(HoldKey, -1),
                proxy.GetInt(LayoutKey, -1),
                out record,
                proxy.GetBool(ManualKey, false));
        }

        /// <summary>
        /// Does nothing off the server or without ZNet; it claims ownership for this session before
        /// setting the fields.
        /// </summary>
        internal static void Write(ZDO proxy, DungeonRecord record)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            proxy.SetOwner(ZDOMan.GetSessionID());
            proxy.Set(LastDayKey, record.LastDay, false);
            proxy.Set(DueDayKey, record.DueDay, false);
            proxy.Set(HoldKey, (int)record.Hold, false);
            proxy.Set(ManualKey, record.Manual);
            proxy.Set(LayoutKey, record.Layout, false);
            proxy.Set(VersionKey, DungeonRecord.Version, false);
        }

        /// <summary>
        /// Looks up the location by the hash stored in s_location; no ZoneSystem or an unknown
        /// location gives default targets, whose Enabled is false.
        /// </summary>
        internal static DungeonRoomTargets Targets(ZDO proxy)
        {
            var location = ZoneSystem.instance?.GetLocation(proxy.GetInt(ZDOVars.s_location, 0));
            if (location != null) return DungeonResetRules.Targets(location.m_prefab.Name);
            return default(DungeonRoomTargets);
        }

        private static int? LocationProxyHash()
        {
            if (_proxyHash.HasValue) return _proxyHash;
            var zoneSystem = ZoneSystem.instance;
            GameObject prefab = zoneSystem == null ? null : zoneSystem.m_locationProxyPrefab;
            if (prefab != null) _proxyHash = prefab.name.GetStableHashCode();
            return _proxyHash;
        }

        /// <summary>
        /// While the hash cannot be resolved, comparing an int with a null int? is false, so
        /// nothing counts as a proxy.
        /// </summary>
        internal static bool IsLocationProxy(ZDO zdo)
        {
            return zdo.GetPrefab() == LocationProxyHash();
        }

        /// <summary>
        /// Only an outdoor teleport whose target point is indoors counts as an entrance. The proxy
        /// comes from the parent LocationProxy, or else from the zone cache. It must share a zone
        /// with the target point and lie within 24 units of the entrance: at 20 units, 400 is at
        /// most 576 and passes, while at 25 units, 625 fails. The result is whether that location
        /// resets.
        /// </summary>
        internal static bool TryEntrance(Teleport entrance, out ZDO proxy)
        {
            proxy = null;
            if (Character.InInterior(entrance.transform.position) || entrance.m_targetPoint == null)
                return false;
            Vector3 inside = entrance.m_targetPoint.GetTeleportPoint();
            if (!Character.InInterior(inside)) return false;
            var locationProxy = entrance.GetComponentInParent<LocationProxy>();
            proxy = locationProxy == null ? null : locationProxy.m_nview?.GetZDO();
            if (proxy == null) proxy = CachedProxy(inside);
            if (proxy != null && ZoneSystem.GetZone(inside) == ZoneSystem.GetZone(proxy.GetPosition()) &&
                (entrance.transform.position - proxy.GetPosition()).sqrMagnitude <= 24f * 24f)
                return Targets(proxy).Enabled;
            return false;
        }

        /// <summary>
        /// Returns the single proxy in the position's zone whose location has enabled targets, and
        /// null when the position is not known to DungeonOccupancy or the proxy hash is unresolved.
        /// </summary>
        internal static ZDO FindProxy(Vector3 position)
        {
            var zdoMan = ZDOMan.instance;
            if (zdoMan == null || !DungeonOccupancy.Known(position)) return null;
            int? proxyHash = LocationProxyHash();
            if (!proxyHash.HasValue) return null;
            Vector2s zone = ZoneSystem.GetZone(position);
            SectorObjects.Clear();
            try
            {
                // A zero simulation distance keeps the search to the zone's own sector objects.
                zdoMan.FindSectorObjects(zone, new SimulationDistance(0, 0, false), SectorObjects, null);
                ZDO found = null;
                foreach (ZDO zdo in SectorObjects)
                {
                    if (zdo.GetPrefab() != proxyHash.Value || !Targets(zdo).Enabled) continue;
                    // A second match makes the zone ambiguous, so null is returned rather than
                    // either proxy.
                    if (found != null) return null;
                    found = zdo;
                }
                return found;
            }
            finally
            {
                SectorObjects.Clear();
            }
        }

        /// <summary>
        /// Returns the single ZDO in the zone whose prefab has a DungeonGenerator using
        /// Algorithm.Dungeon and whose position DungeonOccupancy.Inside accepts; none or several
        /// give null.
        /// </summary>
        internal static ZDO FindGenerator(Vector3 position)
        {
            var zdoMan = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (zdoMan == null || scene == null) return null;
            Vector2s zone = ZoneSystem.GetZone(position);
            SectorObjects.Clear();
            try
            {
                zdoMan.FindSectorObjects(zone, new SimulationDistance(0, 0, false), SectorObjects, null);
                ZDO found = null;
                foreach (ZDO zdo in SectorObjects)
                {
                    if (!DungeonOccupancy.Inside(zdo.GetPosition(), zone)) continue;
                    GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                    DungeonGenerator generator = prefab == null ? null : prefab.GetComponent<DungeonGenerator>();
                    if (generator == null || generator.m_algorithm != DungeonGenerator.Algorithm.Dungeon)
                        continue;
                    if (found != null) return null;
                    found = zdo;
                }
                return found;
            }
            finally
            {
                SectorObjects.Clear();
            }
        }

        /// <summary>
        /// True only for an enabled, known interior position whose zone proxy already holds a valid
        /// record.
        /// </summary>
        internal static bool OwnsRenewal(Vector3 position)
        {
            if (!Enabled || !Character.InInterior(position) || !DungeonOccupancy.Known(position))
                return false;
            return TryRead(CachedProxy(position), out _);
        }

        /// <summary>
        /// Unlike OwnsRenewal, this ignores the toggle and enrollment, and asks only for an
        /// eligible proxy. It searches afresh when the cache holds None or the cached ZDO is gone.
        /// </summary>
        internal static bool TracksDeposits(Vector3 position)
        {
            return Available && Character.InInterior(position) && DungeonOccupancy.Known(position) &&
                ModuleSetParity.ServerModule("dungeons") == ModulePresence.Present &&
                (CachedProxy(position) != null || FindProxy(position) != null);
        }

        /// <summary>
        /// The first lookup for a zone runs FindProxy and stores its ID or None. Later lookups only
        /// resolve the stored ID through ZDOMan, which can give null for a vanished ZDO.
        /// </summary>
        private static ZDO CachedProxy(Vector3 position)
        {
            Vector2s zone = ZoneSystem.GetZone(position);
            if (!RenewalProxies.TryGetValue(zone, out var id))
            {
                ZDO proxy = FindProxy(position);
                RenewalProxies[zone] = proxy == null ? ZDOID.None : proxy.m_uid;
                return proxy;
            }
            if (!id.IsNone()) return ZDOMan.instance?.GetZDO(id);
            return null;
        }

        internal static bool Enroll(ZDO proxy)
        {
            if (!Enabled || !ZNet.instance.IsServer() || proxy == null || !Targets(proxy).Enabled)
                return false;
            // A proxy that already has a valid record keeps it; the server only reclaims ownership
            // and caches the zone.
            if (TryRead(proxy, out _))
            {
                proxy.SetOwner(ZDOMan.GetSessionID());
                RenewalProxies[ZoneSystem.GetZone(proxy.GetPosition())] = proxy.m_uid;
                return true;
            }
            // A negative day means the day is not known yet, and the proxy stays unenrolled;
            // otherwise, with today 5 and interval 10, the start record is LastDay 5, DueDay 15,
            // no hold, layout 0.
            int today = ChestRefill.Today();
            if (today < 0) return false;
            Write(proxy, DungeonResetRules.Start(today, Interval, 0));
            RenewalProxies[ZoneSystem.GetZone(proxy.GetPosition())] = proxy.m_uid;
            return true;
        }

        internal static void Visit(Vector3 position)
        {
            ZDO proxy = FindProxy(position);
            if (Enroll(proxy)) Check(proxy);
        }

        /// <summary>
        /// Visits every placed, resetting location in the square of zones around the position; a
        /// near range of 2 covers 5 by 5, or 25 zones, each visited at its zone centre.
        /// </summary>
        internal static void VisitNear(Vector3 position)
        {
            var zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null) return;
            Vector2s center = ZoneSystem.GetZone(position);
            int range = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
            for (int y = center.y - range; y <= center.y + range; y++)
            {
                for (int x = center.x - range; x <= center.x + range; x++)
                {
                    var zone = new Vector2s((short)x, (short)y);
                    if (zoneSystem.m_locationInstances.TryGetValue(zone, out var instance) &&
                        instance.m_placed &&
                        DungeonResetRules.Targets(instance.m_location.m_prefab.Name).Enabled)
                        Visit(ZoneSystem.GetZonePos(zone));
                }
            }
        }

        /// <summary>
        /// Rechecks each proxy loaded on this server and then the zone under the local player.
        /// </summary>
        internal static void CheckLoaded()
        {
            var zdoMan = ZDOMan.instance;
            if (zdoMan == null) return;
            foreach (ZDOID id in LoadedProxies)
            {
                ZDO proxy = zdoMan.GetZDO(id);
                if (Enroll(proxy)) Check(proxy);
            }
            if (Player.m_localPlayer != null) Visit(Player.m_localPlayer.transform.position);
        }

        internal static void Check(ZDO proxy)
        {
            // Skips while a sweep is active or a swap is busy, off the server, without a valid
            // record, or while the record is paused.
            if (!Enabled || DungeonSweep.Active || DungeonSwap.Busy || !ZNet.instance.IsServer() ||
                !TryRead(proxy, out var record) || record.Hold == DungeonHold.Paused)
                return;
            int today = ChestRefill.Today();
            if (today < 0) return;
            // A manual record keeps its stored due day; otherwise the due day is recomputed from
            // LastDay and the current interval, so with LastDay 5, changing the interval from 10
            // to 7 moves the due day from 15 to 12 and makes day 13 ready.
            int due = record.Manual
                ? record.DueDay
                : DungeonResetRules.Start(record.LastDay, Interval, 0).DueDay;
            bool ready = record.Manual || today >= due;
            // Holds are evaluated only when ready, so a record that is not ready has any earlier
            // hold cleared to None.
            DungeonHold hold = DungeonHold.None;
            if (ready)
            {
                ZDO generator = FindGenerator(proxy.GetPosition());
                DungeonContents.Plan contents = generator == null
                    ? null
                    : DungeonContents.Inspect(generator, null);
                hold = EvaluateHold(proxy, contents);
                // While DungeonSwap reports a pending retry, the stored hold is kept, and if that
                // hold is not None it also stops the Schedule call below.
                if (hold == DungeonHold.None && DungeonSwap.RetryPending(proxy, today))
                    hold = record.Hold;
            }
            // Writes only when the due day or hold changed.
            if (due != record.DueDay || hold != record.Hold)
                Write(proxy, new DungeonRecord(record.LastDay, due, hold, record.Layout, record.Manual));
            if (ready && hold == DungeonHold.None) DungeonSwap.Schedule(proxy, today);
        }

        internal static DungeonHold EvaluateHold(ZDO proxy, DungeonContents.Plan contents)
        {
            bool admission = DungeonAdmission.Blocks(proxy.m_uid);
            bool occupant = DungeonGuard.OccupiedForReset(ZoneSystem.GetZone(proxy.GetPosition()));
            // An unknown content plan counts as occupied, as do an open chest, a fresh drop, an
            // admission block or an occupant in the zone.
            bool occupied = (contents == null || contents.OpenChest || contents.WaitingForDrop) |
                admission | occupant;
            if (occupied)
                MwLog.Debug("dungeons reset occupied at " + ZoneSystem.GetZone(proxy.GetPosition()) + ": " +
                    (contents == null ? "contents unknown " : "") +
                    (contents != null && contents.OpenChest ? "open chest " : "") +
                    (contents != null && contents.WaitingForDrop ? "fresh drop " : "") +
                    (admission ? "admission " : "") +
                    (occupant ? "occupant" : ""));
            // DungeonResetRules.Hold ranks player property over away over occupied.
            return DungeonResetRules.Hold(contents != null && contents.PlayerProperty, occupied,
                DungeonOccupancy.HasAway(proxy));
        }

        /// <summary>
        /// Writes only when the hold differs, keeping the other fields as they are.
        /// </summary>
        internal static void UpdateHold(ZDO proxy, DungeonRecord record, DungeonHold hold)
        {
            if (record.Hold != hold) Write(proxy, new DungeonRecord(record.LastDay,
                record.DueDay, hold, record.Layout, record.Manual));
        }

        /// <summary>
        /// Maps the countdown state to localized text; states not listed give an empty string,
        /// which EntranceHover does not append.
        /// </summary>
        private static string HoverText(DungeonRecord record, double worldDays)
        {
            var text = DungeonResetRules.Countdown(record, worldDays);
            int amount = text.Item2;
            switch (text.Item1)
            {
                case DungeonCountdown.Day:
                    return Lang.T("dungeons.reset.day", "Resets in {0} day", amount);
                case DungeonCountdown.Days:
                    return Lang.T("dungeons.reset.days", "Resets in {0} days", amount);
                case DungeonCountdown.Hour:
                    return Lang.T("dungeons.reset.hour", "Resets in {0} hour", amount);
                case DungeonCountdown.Hours:
                    return Lang.T("dungeons.reset.hours", "Resets in {0} hours", amount);
                case DungeonCountdown.Empty:
                    return Lang.T("dungeons.reset.empty", "Resets when empty");
                case DungeonCountdown.Property:
                    return Lang.T("dungeons.reset.property", "Will not reset: player structures inside");
                case DungeonCountdown.Paused:
                    return Lang.T("dungeons.reset.paused", "Reset paused");
                case DungeonCountdown.Due:
                    return Lang.T("dungeons.reset.due", "Ready to reset");
                default:
                    return "";
            }
        }

        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(LocationProxy), "SetLocation")]
            private static void LocationAssigned(LocationProxy __instance)
            {
                Enroll(__instance.m_nview?.GetZDO());
            }

            /// <summary>
            /// Only successful spawns of resetting locations count; every peer caches the zone, but
            /// load tracking and enrollment happen on the server only.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(LocationProxy), "SpawnLocation")]
            private static void LocationLoaded(LocationProxy __instance, bool __result)
            {
                if (!__result || !Available || ZNet.instance == null) return;
                ZDO proxy = __instance.m_nview?.GetZDO();
                if (proxy == null || !Targets(proxy).Enabled) return;
                RenewalProxies[ZoneSystem.GetZone(proxy.GetPosition())] = proxy.m_uid;
                if (!ZNet.instance.IsServer()) return;
                LoadedProxies.Add(proxy.m_uid);
                if (Enroll(proxy)) Check(proxy);
            }

            /// <summary>
            /// As a prefix, it reads the ZDO before the original OnDestroy runs.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(LocationProxy), "OnDestroy")]
            private static void LocationUnloaded(LocationProxy __instance)
            {
                ZDO proxy = __instance.m_nview?.GetZDO();
                if (proxy == null) return;
                LoadedProxies.Remove(proxy.m_uid);
                RenewalProxies.Remove(ZoneSystem.GetZone(proxy.GetPosition()));
            }

            /// <summary>
            /// Returning false skips SetOwner. On an enabled server, a location proxy carrying the
            /// current record version can then pass only to this session. With session S and a
            /// client C asking for a versioned proxy, the call is skipped and S stays owner.
            /// Earlier prefixes that skipped the call are respected through __runOriginal.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(ZDO), "SetOwner")]
            private static bool ProxyOwnership(ZDO __instance, long uid, bool __runOriginal)
            {
                return __runOriginal && (!Available || uid == ZDOMan.GetSessionID() ||
                    __instance.GetInt(VersionKey, 0) != DungeonRecord.Version || !Enabled ||
                    !ZNet.instance.IsServer() || !IsLocationProxy(__instance));
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Teleport), "GetHoverText")]
            private static void EntranceHover(Teleport __instance, ref string __result)
            {
                // The day-length check guards the division below; world days are elapsed seconds
                // over day length, so fractional days drive the countdown.
                if (!Enabled || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0L ||
                    !TryEntrance(__instance, out var proxy) || !TryRead(proxy, out var record))
                    return;
                string text = HoverText(record,
                    ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec);
                if (text.Length != 0) __result = __result + "\n" + text;
            }
        }
    }
}
