/*
 * Keeps a day-based reset schedule for each enabled location proxy, stored as values on the
 * proxy's ZDO, and decides on the server when a due site is handed to DungeonSwap. Proxies are
 * enrolled when a location is assigned, spawned or visited. Check then reads the record, computes
 * the due day, and inspects contents, occupancy, admission and away players to pick a hold. Held
 * sites go into surface or interior waiting sets, which are rechecked later until they clear.
 * Zone-keyed caches map zones to proxy ids and are dropped on unload and in ClearWorld. Harmony
 * patches add countdown text to entrance and site hovers, and keep enrolled proxies owned by the
 * server.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Dungeons;

internal static class DungeonReset
{
    private static readonly bool LayoutReplacementReady = true;
    private static Setting<bool> _on;
    private static Setting<float> _days;
    /// <summary>
    /// Each key is the stable hash of a fixed name, so every peer reads and writes the same ZDO
    /// field. A VersionKey value of 1 is what Write stamps and what the ownership patch treats as
    /// an enrolled proxy.
    /// </summary>
    private static readonly int VersionKey = "cyribex.dungeons.reset.version".GetStableHashCode();
    private static readonly int LastDayKey = "cyribex.dungeons.reset.last".GetStableHashCode();
    private static readonly int DueDayKey = "cyribex.dungeons.reset.due".GetStableHashCode();
    private static readonly int GrowthOnlyKey = "cyribex.dungeons.reset.growth_only".GetStableHashCode();
    private static readonly int ManualKey = "cyribex.dungeons.reset.manual".GetStableHashCode();
    private static readonly int HoldKey = "cyribex.dungeons.reset.hold".GetStableHashCode();
    private static readonly int InteriorHoldKey = "cyribex.dungeons.reset.interior_hold".GetStableHashCode();
    private static readonly int LayoutKey = "cyribex.dungeons.reset.layout".GetStableHashCode();
    /// <summary>
    /// Stays null until ZoneSystem exposes the proxy prefab; once found, the hash is kept for the
    /// rest of the world session.
    /// </summary>
    private static int? _proxyHash;
    /// <summary>
    /// Formats countdown text through HoverText. It is cleared when the language changes, when the
    /// hovered entrance changes, and when hover state is reset.
    /// </summary>
    private static readonly DungeonResetRules.HoverCache CountdownHover = new(HoverText);
    /// <summary>
    /// Shared scratch list for FindProxy and FindGenerator. Both clear it before filling it and
    /// again in finally, so no ZDO references are held between calls.
    /// </summary>
    private static readonly List<ZDO> SectorObjects = [];
    /// <summary>
    /// Ids of proxies spawned on the server, walked by CheckLoaded.
    /// </summary>
    private static readonly HashSet<ZDOID> LoadedProxies = [];
    /// <summary>
    /// Zone to proxy id. ZDOID.None records a zone where FindProxy found no single proxy, so the
    /// sector scan isn't repeated.
    /// </summary>
    private static readonly Dictionary<Vector2s, ZDOID> RenewalProxies = [];
    /// <summary>
    /// Subset of RenewalProxies for sites whose renewal is SurfaceContents. SurfaceProxy searches
    /// it and skips all work when it is empty.
    /// </summary>
    private static readonly Dictionary<Vector2s, ZDOID> SurfaceProxies = [];
    private static readonly HashSet<ZDOID> SurfaceWaiting = [];
    /// <summary>
    /// Queue of interior sites waiting on a hold. InteriorQueued mirrors its members so a proxy is
    /// never enqueued twice.
    /// </summary>
    private static readonly Queue<ZDOID> InteriorWaiting = new();
    private static readonly HashSet<ZDOID> InteriorQueued = [];
    /// <summary>
    /// Proxies whose generator grow flag has already been read this session, so FindGenerator runs
    /// at most once per proxy for that check.
    /// </summary>
    private static readonly HashSet<ZDOID> GrowthChecked = [];
    /// <summary>
    /// Remembers the last hovered entrance and its LocationProxy, so GetComponentInParent isn't
    /// called on every hover frame.
    /// </summary>
    private static Teleport _hoverEntrance;
    private static LocationProxy _hoverParent;

    /// <summary>
    /// False before Init assigns _on and again after the ledger cleanup nulls it. The patches test
    /// it before touching settings.
    /// </summary>
    internal static bool Available => LayoutReplacementReady && _on is not null;
    /// <summary>
    /// Also requires the server's dungeons module to report Enabled, not just the local toggle.
    /// </summary>
    internal static bool Enabled => Available && _on.Value && ModuleSetParity.ServerModule("dungeons") == ModulePresence.Enabled;
    internal static int Interval => RefillRules.ClampDays(_days.Value);

    /// <summary>
    /// Creates the synchronized toggle and a 1–30 day slider (default 10), then applies the
    /// patches. The settings must exist first because the patches read them. The ledger entry
    /// undoes the subscriptions and nulls the settings, which makes Available false.
    /// </summary>
    internal static void Init(SettingsPage page)
    {
        _on = page.Toggle("reset_layouts", "Reset dungeon layouts", true, SettingPolicy.Synchronized);
        _days = page.Slider("reset_days", "Dungeon reset days", RefillRules.DefaultDays, RefillRules.MinDays,
            RefillRules.MaxDays, 1, SettingPolicy.Synchronized);
        DungeonSweep.Init(page, _on);
        _on.Changed += ResetSettingChanged;
        _days.Changed += DungeonOccupancy.RecheckClock;
        Lang.Changed += CountdownHover.Clear;
        Harmony harmony = new("miteren.cyribex.dungeons.dungeonreset");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "dungeons reset");
        Ledger.Add("dungeons reset state", () =>
        {
            _on.Changed -= ResetSettingChanged;
            _days.Changed -= DungeonOccupancy.RecheckClock;
            Lang.Changed -= CountdownHover.Clear;
            _on = null;
            _days = null;
            SectorObjects.Clear();
            ClearWorld();
        });
    }

    private static void ResetSettingChanged()
    {
        DungeonOccupancy.RecheckClock();
    }

    /// <summary>
    /// Drops every per-world cache and hover state, and has the admission, sweep, swap and reward
    /// parts drop theirs. Proxies are re-learned as they load or are visited.
    /// </summary>
    internal static void ClearWorld()
    {
        _proxyHash = null;
        LoadedProxies.Clear();
        RenewalProxies.Clear();
        GrowthChecked.Clear();
        SurfaceWaiting.Clear();
        InteriorWaiting.Clear();
        InteriorQueued.Clear();
        SurfaceProxies.Clear();
        ClearEntranceHover();
        DungeonAdmission.ClearWorld();
        DungeonSweep.ClearWorld();
        DungeonSwap.ClearWorld();
        DungeonReward.ClearWorld();
    }

    /// <summary>
    /// Missing day, hold and layout values read as -1 and missing flags as false, and
    /// DungeonResetRules.TryRead decides whether that forms a valid record. A null proxy returns
    /// false with a default record.
    /// </summary>
    internal static bool TryRead(ZDO proxy, out DungeonRecord record)
    {
        record = default;
        return proxy is not null && DungeonResetRules.TryRead(
            proxy.GetInt(VersionKey),
            proxy.GetInt(LastDayKey, -1),
            proxy.GetInt(DueDayKey, -1),
            DungeonResetRules.ReadHold(proxy.GetInt(HoldKey, -1), proxy.GetInt(InteriorHoldKey)),
            proxy.GetInt(LayoutKey, -1),
            out record,
            proxy.GetBool(ManualKey),
            proxy.GetBool(GrowthOnlyKey));
    }

    /// <summary>
    /// Writes only on the server and takes ownership first. VersionKey is set last, after every
    /// record field.
    /// </summary>
    internal static void Write(ZDO proxy, DungeonRecord record)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        proxy.SetOwner(ZDOMan.GetSessionID());
        proxy.Set(LastDayKey, record.LastDay);
        proxy.Set(DueDayKey, record.DueDay);
        var (holdValue, interiorValue) = DungeonResetRules.WriteHold(record.Hold);
        proxy.Set(HoldKey, holdValue);
        proxy.Set(InteriorHoldKey, interiorValue);
        proxy.Set(ManualKey, record.Manual);
        proxy.Set(GrowthOnlyKey, record.GrowthOnly);
        proxy.Set(LayoutKey, record.Layout);
        proxy.Set(VersionKey, 1);
    }

    internal static ZoneSystem.ZoneLocation LocationOf(ZDO proxy) =>
        ZoneSystem.instance?.GetLocation(proxy.GetInt(ZDOVars.s_location));

    /// <summary>
    /// Passes whether the site is a surface-contents site so the rules can adjust the record for
    /// display.
    /// </summary>
    internal static DungeonRecord DisplayRecord(ZDO proxy, DungeonRecord record) =>
        DungeonResetRules.ForDisplay(record, Targets(proxy).Renewal == DungeonRenewal.SurfaceContents);

    /// <summary>
    /// Returns default targets when the location hash doesn't resolve.
    /// </summary>
    internal static DungeonRoomTargets Targets(ZDO proxy)
    {
        var location = LocationOf(proxy);
        return location is null ? default : DungeonResetRules.Targets(location.m_prefabName);
    }

    private static int? LocationProxyHash()
    {
        if (_proxyHash.HasValue) return _proxyHash;
        var prefab = ZoneSystem.instance == null ? null : ZoneSystem.instance.m_locationProxyPrefab;
        if (prefab != null) _proxyHash = prefab.name.GetStableHashCode();
        return _proxyHash;
    }

    internal static bool IsLocationProxy(ZDO zdo) => zdo.GetPrefab() == LocationProxyHash();

    /// <summary>
    /// Accepts only an entrance that stands outside and leads inside. The proxy comes from the
    /// entrance's parent, or else from the zone cache at the target point. It must be in the same
    /// zone as the target, within 24 units of the entrance (squared distance 576 or less), enabled,
    /// and not a surface-contents site.
    /// </summary>
    internal static bool TryEntrance(Teleport entrance, out ZDO proxy, bool forHover = false)
    {
        proxy = null;
        if (Character.InInterior(entrance.transform.position) || entrance.m_targetPoint == null) return false;
        var target = entrance.m_targetPoint.GetTeleportPoint();
        if (!Character.InInterior(target)) return false;
        var parent = forHover ? HoverParent(entrance) : entrance.GetComponentInParent<LocationProxy>();
        proxy = parent == null ? null : parent.m_nview?.GetZDO();
        proxy ??= CachedProxy(target);
        return proxy is not null && ZoneSystem.GetZone(target) == ZoneSystem.GetZone(proxy.GetPosition())
            && (entrance.transform.position - proxy.GetPosition()).sqrMagnitude <= 24f * 24f
            && Targets(proxy).Enabled && Targets(proxy).Renewal != DungeonRenewal.SurfaceContents;
    }

    /// <summary>
    /// A new entrance also clears the countdown cache, so text cached for the previous entrance
    /// isn't shown.
    /// </summary>
    private static LocationProxy HoverParent(Teleport entrance)
    {
        if (!ReferenceEquals(_hoverEntrance, entrance))
        {
            _hoverEntrance = entrance;
            _hoverParent = entrance.GetComponentInParent<LocationProxy>();
            CountdownHover.Clear();
        }
        return _hoverParent;
    }

    private static void ClearEntranceHover()
    {
        _hoverEntrance = null;
        _hoverParent = null;
        CountdownHover.Clear();
    }

    /// <summary>
    /// Scans the zone's sector objects for enabled proxies and returns one only if exactly one is
    /// found. For example, two enabled proxies in the zone give null, as does none. Positions that
    /// DungeonOccupancy doesn't treat as known return null at once.
    /// </summary>
    internal static ZDO FindProxy(Vector3 position)
    {
        var zdos = ZDOMan.instance;
        if (zdos is null || !DungeonOccupancy.Known(position)) return null;
        var proxyHash = LocationProxyHash();
        if (proxyHash is null) return null;
        Vector2s zone = ZoneSystem.GetZone(position);
        SectorObjects.Clear();
        try
        {
            zdos.FindSectorObjects(zone, new SimulationDistance(), SectorObjects);
            ZDO match = null;
            foreach (ZDO candidate in SectorObjects)
            {
                if (candidate.GetPrefab() != proxyHash.Value) continue;
                if (!Targets(candidate).Enabled) continue;
                if (match is not null) return null;
                match = candidate;
            }
            return match;
        }
        finally
        {
            SectorObjects.Clear();
        }
    }

    /// <summary>
    /// Same single-match rule for objects inside the zone whose prefab has a DungeonGenerator using
    /// the Dungeon algorithm. More than one such generator gives null.
    /// </summary>
    internal static ZDO FindGenerator(Vector3 position)
    {
        var zdos = ZDOMan.instance;
        var scene = ZNetScene.instance;
        if (zdos is null || scene == null) return null;
        Vector2s zone = ZoneSystem.GetZone(position);
        SectorObjects.Clear();
        try
        {
            zdos.FindSectorObjects(zone, new SimulationDistance(), SectorObjects);
            ZDO match = null;
            foreach (var candidate in SectorObjects)
            {
                if (!DungeonOccupancy.Inside(candidate.GetPosition(), zone)) continue;
                var prefab = scene.GetPrefab(candidate.GetPrefab());
                var generator = prefab == null ? null : prefab.GetComponent<DungeonGenerator>();
                if (generator == null || generator.m_algorithm != DungeonGenerator.Algorithm.Dungeon) continue;
                if (match is not null) return null;
                match = candidate;
            }
            return match;
        }
        finally
        {
            SectorObjects.Clear();
        }
    }

    /// <summary>
    /// Outside, a position counts when a nearby surface proxy holds a valid record. Inside, the
    /// zone's proxy must hold a record and must not be a surface-contents site.
    /// </summary>
    internal static bool OwnsRenewal(Vector3 position)
    {
        if (!Enabled || !DungeonOccupancy.Known(position)) return false;
        if (!Character.InInterior(position))
            return TryRead(SurfaceProxy(position), out _);
        ZDO proxy = CachedProxy(position);
        return proxy is not null && Targets(proxy).Renewal != DungeonRenewal.SurfaceContents
            && TryRead(proxy, out _);
    }

    /// <summary>
    /// Outside interiors, owning renewal is enough. Inside, the record itself must also satisfy
    /// DungeonResetRules.PausesTimers.
    /// </summary>
    internal static bool PausesTimers(Vector3 position)
    {
        if (!OwnsRenewal(position)) return false;
        return !Character.InInterior(position) || TryRead(CachedProxy(position), out DungeonRecord record)
            && DungeonResetRules.PausesTimers(record);
    }

    /// <summary>
    /// Searches the 3×3 zones around the position, or 5×5 with guard (25 zones), and returns the
    /// first proxy whose site contains the position under that guard mode.
    /// </summary>
    internal static ZDO SurfaceProxy(Vector3 position, bool guard = false)
    {
        if (SurfaceProxies.Count == 0 || !DungeonOccupancy.Known(position) || Character.InInterior(position))
            return null;
        Vector2s zone = ZoneSystem.GetZone(position);
        int radius = guard ? 2 : 1;
        for (int y = zone.y - radius; y <= zone.y + radius; y++)
        {
            for (int x = zone.x - radius; x <= zone.x + radius; x++)
            {
                if (!SurfaceProxies.TryGetValue(new Vector2s((short)x, (short)y), out var uid)) continue;
                ZDO proxy = ZDOMan.instance?.GetZDO(uid);
                if (proxy is not null && DungeonContents.SurfaceContains(proxy.GetPosition(), position, guard))
                    return proxy;
            }
        }
        return null;
    }

    /// <summary>
    /// Caches misses as ZDOID.None, so a zone with no proxy costs one sector scan until the cache
    /// entry is removed.
    /// </summary>
    private static ZDO CachedProxy(Vector3 position)
    {
        Vector2s zone = ZoneSystem.GetZone(position);
        if (RenewalProxies.TryGetValue(zone, out ZDOID uid))
            return uid.IsNone() ? null : ZDOMan.instance?.GetZDO(uid);
        ZDO proxy = FindProxy(position);
        RenewalProxies[zone] = proxy is null ? ZDOID.None : proxy.m_uid;
        return proxy;
    }

    /// <summary>
    /// A proxy that already has a record is re-owned by the server and cached. Otherwise a fresh
    /// record starts from today. A negative day means the day is not yet known, and the proxy is
    /// left unenrolled for a later call.
    /// </summary>
    internal static bool Enroll(ZDO proxy)
    {
        if (!Enabled || !ZNet.instance.IsServer() || proxy is null) return false;
        if (!Targets(proxy).Enabled) return false;
        if (TryRead(proxy, out _))
        {
            proxy.SetOwner(ZDOMan.GetSessionID());
            RememberProxy(proxy);
            return true;
        }
        int today = ChestRefill.Today();
        if (today < 0) return false;
        Write(proxy, DungeonResetRules.Start(today, Interval));
        RememberProxy(proxy);
        return true;
    }

    /// <summary>
    /// Surface-contents proxies go into both maps, so SurfaceProxy can find them without a sector
    /// scan.
    /// </summary>
    private static void RememberProxy(ZDO proxy)
    {
        Vector2s zone = ZoneSystem.GetZone(proxy.GetPosition());
        RenewalProxies[zone] = proxy.m_uid;
        if (Targets(proxy).Renewal == DungeonRenewal.SurfaceContents) SurfaceProxies[zone] = proxy.m_uid;
    }

    internal static void Visit(Vector3 position)
    {
        ZDO proxy = FindProxy(position);
        if (Enroll(proxy)) Check(proxy);
    }

    /// <summary>
    /// Visits the centre of every zone within the near simulation distance that holds a placed,
    /// enabled location. For example, a distance of 2 covers a 5×5 block of 25 zones.
    /// </summary>
    internal static void VisitNear(Vector3 position)
    {
        var zoneSystem = ZoneSystem.instance;
        if (zoneSystem == null) return;
        Vector2s center = ZoneSystem.GetZone(position);
        int distance = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        for (int y = center.y - distance; y <= center.y + distance; y++)
        {
            for (int x = center.x - distance; x <= center.x + distance; x++)
            {
                var zone = new Vector2s((short)x, (short)y);
                if (!zoneSystem.m_locationInstances.TryGetValue(zone, out var instance) || !instance.m_placed)
                    continue;
                if (DungeonResetRules.Targets(instance.m_location.m_prefabName).Enabled)
                    Visit(ZoneSystem.GetZonePos(zone));
            }
        }
    }

    /// <summary>
    /// Re-enrolls and checks every loaded proxy, then the zone the local player stands in.
    /// </summary>
    internal static void CheckLoaded()
    {
        ZDOMan zdos = ZDOMan.instance;
        if (zdos is null) return;
        foreach (ZDOID uid in LoadedProxies)
        {
            ZDO proxy = zdos.GetZDO(uid);
            if (Enroll(proxy)) Check(proxy);
        }
        if (Player.m_localPlayer != null)
            Visit(Player.m_localPlayer.transform.position);
    }

    /// <summary>
    /// Runs only on the server, outside sweeps and swaps, and not for paused records. Without a
    /// manual date, the due day is recomputed from LastDay and the current Interval, so a changed
    /// slider moves existing schedules.
    /// </summary>
    internal static void Check(ZDO proxy)
    {
        if (!Enabled || DungeonSweep.Active || DungeonSwap.Busy || !ZNet.instance.IsServer()
            || !TryRead(proxy, out DungeonRecord record) || record.Hold == DungeonHold.Paused) return;
        int today = ChestRefill.Today();
        if (today < 0) return;
        int scheduledDue = DungeonResetRules.Start(record.LastDay, Interval).DueDay;
        var targets = Targets(proxy);
        // The generator is looked up once per proxy and only for automatic layout sites. A set
        // grow flag marks the site due today if it isn't due yet, and the flag is then cleared so
        // it is handled once.
        var generator = targets.Layout && !record.Manual && !GrowthChecked.Contains(proxy.m_uid)
            ? FindGenerator(proxy.GetPosition())
            : null;
        if (generator is not null)
        {
            GrowthChecked.Add(proxy.m_uid);
            bool grew = generator.GetBool(DungeonContents.GrowKey);
            if (grew && today < scheduledDue)
            {
                record = DungeonResetRules.MarkDue(record, today, true);
                Write(proxy, record);
                MwLog.Debug($"dungeons reset due at {ZoneSystem.GetZone(proxy.GetPosition())}: small first layout");
            }
            if (grew) generator.Set(DungeonContents.GrowKey, false);
        }
        // Manual records keep their stored due day and are inspected at once. Others are inspected
        // only once today reaches the due day, for example day 30 when due is 30 but not day 29.
        int due = record.Manual ? record.DueDay : scheduledDue;
        bool inspect = record.Manual || today >= due;
        // When the site isn't inspected, the hold becomes None, which clears any hold stored
        // earlier and removes the site from SurfaceWaiting.
        DungeonHold hold = DungeonHold.None;
        if (inspect)
        {
            hold = EvaluateHold(proxy, Inspect(proxy, targets, out _));
        }
        // The record is written only when the due day or the hold changed, so unchanged sites cost
        // no ZDO writes.
        if (due != record.DueDay || hold != record.Hold)
        {
            Write(proxy,
                new DungeonRecord(record.LastDay, due, hold, record.Layout, record.Manual, record.GrowthOnly));
        }
        TrackWait(proxy, targets, hold);
        // A due site with no hold is handed to DungeonSwap for today.
        if (inspect && hold == DungeonHold.None) DungeonSwap.Schedule(proxy, today);
    }

    internal static void CheckSurfaceWaiting()
    {
        if (SurfaceWaiting.Count == 0 || DungeonSwap.Busy || DungeonSweep.Active) return;
        // Iterates a copy because Check reaches TrackWait, which can change SurfaceWaiting during
        // the loop. Ids whose ZDO is gone are dropped, and sites still away or occupied are
        // skipped.
        foreach (ZDOID uid in new List<ZDOID>(SurfaceWaiting))
        {
            ZDO proxy = ZDOMan.instance.GetZDO(uid);
            if (proxy is null) { SurfaceWaiting.Remove(uid); continue; }
            if (DungeonOccupancy.HasAway(proxy) || Occupied(proxy)) continue;
            Check(proxy);
        }
    }

    internal static void CheckInteriorWaiting(ZNet net)
    {
        if (InteriorWaiting.Count == 0 || DungeonSwap.Busy || DungeonSweep.Active) return;
        // Rotates the queue at most once per call. Entries without a hold, or paused ones, leave
        // the queue and InteriorQueued so they can be queued again. Others go to the back, and at
        // most one Check runs per call.
        for (int remaining = InteriorWaiting.Count; remaining-- > 0;)
        {
            ZDOID uid = InteriorWaiting.Dequeue();
            ZDO proxy = ZDOMan.instance.GetZDO(uid);
            if (!TryRead(proxy, out DungeonRecord record) || record.Hold == DungeonHold.None
                || record.Hold == DungeonHold.Paused)
            {
                InteriorQueued.Remove(uid);
                continue;
            }
            InteriorWaiting.Enqueue(uid);
            Vector3 position = proxy.GetPosition();
            bool loaded = ZoneSystem.instance.IsZoneLoaded(position);
            // A site counts as watched when its zone isn't loaded but lies in the active area of
            // the local player or of a ready peer with a known position.
            bool watched = !loaded
                && ((Player.m_localPlayer != null && ZNetScene.InActiveArea(position, Player.m_localPlayer.transform.position))
                    || net.GetPeers().Exists(peer =>
                        peer.IsReady() && DungeonOccupancy.Known(peer.m_refPos)
                        && ZNetScene.InActiveArea(position, peer.m_refPos)));
            if (!DungeonResetRules.RecheckInterior(loaded, watched, record.Hold)) continue;
            if (DungeonAdmission.Blocks(uid) || DungeonOccupancy.HasAway(proxy) || Occupied(proxy)) continue;
            Check(proxy);
            break;
        }
    }

    /// <summary>
    /// Returns null when targets are disabled or a required generator is missing, and EvaluateHold
    /// treats null as uncertain. A site is retired only when retireSite is asked for and the
    /// targets have no layout.
    /// </summary>
    internal static DungeonContents.Plan Inspect(ZDO proxy, DungeonRoomTargets targets, out ZDO generator,
        bool retireSite = false)
    {
        generator = targets.NeedsGenerator ? FindGenerator(proxy.GetPosition()) : null;
        if (!targets.Enabled || targets.NeedsGenerator && generator is null) return null;
        return DungeonContents.InspectSite(proxy,
            targets.Renewal == DungeonRenewal.SurfaceContents, retireSite && !targets.Layout);
    }

    internal static bool Occupied(ZDO proxy)
    {
        // Only surface-contents sites pass their own position; interior sites are judged by zone
        // alone.
        return DungeonGuard.OccupiedForReset(ZoneSystem.GetZone(proxy.GetPosition()),
            Targets(proxy).Renewal == DungeonRenewal.SurfaceContents ? proxy.GetPosition() : null);
    }

    /// <summary>
    /// Contents are uncertain when unknown, blocked by admission, occupied, or still waiting on
    /// chest writes. Interior and surface sites then use separate rules to turn the flags into a
    /// hold.
    /// </summary>
    internal static DungeonHold EvaluateHold(ZDO proxy, DungeonContents.Plan contents)
    {
        bool admission = DungeonAdmission.Blocks(proxy.m_uid);
        bool occupied = Occupied(proxy);
        bool uncertain = contents is null || admission || occupied
            || contents.WaitingForChestWrites;
        if (uncertain || contents.OpenChest || contents.WaitingForDrop)
        {
            MwLog.Debug($"dungeons reset occupied at {ZoneSystem.GetZone(proxy.GetPosition())}: " +
                $"{(contents is null ? "contents unknown " : "")}{(contents is not null && contents.OpenChest ? "open chest " : "")}" +
                $"{(contents is not null && contents.WaitingForDrop ? "fresh drop " : "")}{(admission ? "admission " : "")}{(occupied ? "occupant" : "")}");
        }
        if (Targets(proxy).Renewal != DungeonRenewal.SurfaceContents)
        {
            return DungeonResetRules.InteriorHold(
                contents is null ? DungeonHold.None : contents.InteriorContents,
                uncertain,
                DungeonOccupancy.HasAway(proxy),
                contents is not null && contents.OpenChest);
        }
        return DungeonResetRules.Hold(
            contents is not null && contents.PlayerProperty,
            uncertain,
            DungeonOccupancy.HasAway(proxy),
            contents is not null && contents.LooseItem,
            contents is not null && contents.OpenChest);
    }

    /// <summary>
    /// Writes the hold only when it changed, but always refreshes the waiting sets.
    /// </summary>
    internal static void UpdateHold(ZDO proxy, DungeonRecord record, DungeonHold hold)
    {
        if (record.Hold != hold)
        {
            Write(proxy, new DungeonRecord(record.LastDay, record.DueDay, hold,
                record.Layout, record.Manual, record.GrowthOnly));
        }
        TrackWait(proxy, Targets(proxy), hold);
    }

    /// <summary>
    /// Interior sites with any hold other than None or Paused are queued once, and
    /// CheckInteriorWaiting removes them. Surface sites stay in SurfaceWaiting only for Occupied,
    /// Away, LooseItem or OpenChest; any other hold, including None, removes them.
    /// </summary>
    private static void TrackWait(ZDO proxy, DungeonRoomTargets targets, DungeonHold hold)
    {
        if (targets.Renewal != DungeonRenewal.SurfaceContents)
        {
            switch (hold)
            {
                case DungeonHold.None:
                case DungeonHold.Paused:
                    break;
                default:
                    if (InteriorQueued.Add(proxy.m_uid)) InteriorWaiting.Enqueue(proxy.m_uid);
                    break;
            }
            return;
        }
        switch (hold)
        {
            case DungeonHold.Occupied:
            case DungeonHold.Away:
            case DungeonHold.LooseItem:
            case DungeonHold.OpenChest:
                SurfaceWaiting.Add(proxy.m_uid);
                break;
            default:
                SurfaceWaiting.Remove(proxy.m_uid);
                break;
        }
    }

    /// <summary>
    /// Maps each countdown kind to localized text with the count filled in. DaysHours is first
    /// formatted through MapLine, and an unlisted kind gives an empty string.
    /// </summary>
    private static string HoverText(DungeonCountdown kind, int count)
    {
        return kind switch
        {
            DungeonCountdown.Day => Lang.T("dungeons.reset.day", "Resets in {0} day", count),
            DungeonCountdown.Days => Lang.T("dungeons.reset.days", "Resets in {0} days", count),
            DungeonCountdown.Hour => Lang.T("dungeons.reset.hour", "Resets in {0} hour", count),
            DungeonCountdown.Hours => Lang.T("dungeons.reset.hours", "Resets in {0} hours", count),
            DungeonCountdown.DaysHours => Lang.T("dungeons.reset.time", "Resets in {0}",
                DungeonResetRules.MapLine(kind, count)),
            DungeonCountdown.Empty => Lang.T("dungeons.reset.empty", "Resets when the area is clear"),
            DungeonCountdown.Property => Lang.T("dungeons.reset.property", "Will not reset: player property inside"),
            DungeonCountdown.Away => Lang.T("dungeons.reset.away", "Waiting for logged-out players to return and leave"),
            DungeonCountdown.LooseItem => Lang.T("dungeons.reset.loose_item", "Waiting for loose items to clear"),
            DungeonCountdown.OpenChest => Lang.T("dungeons.reset.open_chest", "Waiting for an open chest to close"),
            DungeonCountdown.Grave => Lang.T("dungeons.reset.grave", "Waiting for a gravestone to be emptied"),
            DungeonCountdown.Pet => Lang.T("dungeons.reset.pet", "Waiting for a tamed creature to leave"),
            DungeonCountdown.Progression => Lang.T("dungeons.reset.progression", "Waiting for a quest item to be collected"),
            DungeonCountdown.SharedChest => Lang.T("dungeons.reset.shared_chest", "Waiting for a protected chest to be removed"),
            DungeonCountdown.Paused => Lang.T("dungeons.reset.paused", "Reset paused"),
            DungeonCountdown.Due => Lang.T("dungeons.reset.due", "Ready to reset"),
            _ => ""
        };
    }

    private static class Patches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SetLocation))]
        private static void LocationAssigned(LocationProxy __instance) => Enroll(__instance.m_nview?.GetZDO());

        [HarmonyPostfix, HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
        private static void LocationLoaded(LocationProxy __instance, bool __result)
        {
            if (!__result || !Available || ZNet.instance == null) return;
            if (_hoverParent == null) ClearEntranceHover();
            ZDO proxy = __instance.m_nview?.GetZDO();
            if (proxy is null || !Targets(proxy).Enabled) return;
            RememberProxy(proxy);
            if (!ZNet.instance.IsServer()) return;
            LoadedProxies.Add(proxy.m_uid);
            if (Enroll(proxy)) Check(proxy);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.OnDestroy))]
        private static void LocationUnloaded(LocationProxy __instance)
        {
            if (ReferenceEquals(_hoverParent, __instance)) ClearEntranceHover();
            ZDO proxy = __instance.m_nview?.GetZDO();
            if (proxy is null) return;
            LoadedProxies.Remove(proxy.m_uid);
            Vector2s zone = ZoneSystem.GetZone(proxy.GetPosition());
            RenewalProxies.Remove(zone);
            SurfaceProxies.Remove(zone);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
        private static bool ProxyOwnership(ZDO __instance, long uid, bool __runOriginal)
            => __runOriginal && (!Available || uid == ZDOMan.GetSessionID()
                || __instance.GetInt(VersionKey) != 1
                || !Enabled || !ZNet.instance.IsServer() || !IsLocationProxy(__instance));

        [HarmonyPostfix, HarmonyPatch(typeof(Teleport), nameof(Teleport.GetHoverText))]
        private static void EntranceHover(Teleport __instance, ref string __result)
        {
            ZNet net = ZNet.instance;
            if (!Enabled || net == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0L
                || !TryEntrance(__instance, out ZDO proxy, forHover: true) || !TryRead(proxy, out DungeonRecord record)) return;
            __result = FormatCountdown(__result, DisplayRecord(proxy, record));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
        [HarmonyAfter("miteren.cyribex.farming.resource_health")]
        private static void SiteHover(Hud __instance, Player player)
        {
            ZNet net = ZNet.instance;
            if (!Enabled || net == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0L || player == null
                || Character.InInterior(player.transform.position) || WindowInput.Active
                || TextViewer.instance != null && TextViewer.instance.IsVisible()) return;
            Vector3 position = player.transform.position;
            ZDO proxy = SurfaceProxy(position);
            if (proxy is null)
            {
                if (__instance.m_hoverName.text.Length != 0) return;
                proxy = CachedProxy(position);
                if (proxy is null || LocationOf(proxy)?.m_prefabName != "TheHole01"
                    || (proxy.GetPosition() - position).sqrMagnitude > 18f * 18f) return;
            }
            if (!DungeonResetRules.SiteHoverShows(__instance.m_hoverName.text, HoveredPrefab(player))) return;
            if (TryRead(proxy, out DungeonRecord record))
                __instance.m_hoverName.text = FormatCountdown(__instance.m_hoverName.text, DisplayRecord(proxy, record));
        }

        private static string HoveredPrefab(Player player)
        {
            GameObject hover = player.GetHoverObject();
            ZNetView view = hover != null ? hover.GetComponentInParent<ZNetView>() : null;
            return view == null ? null : Utils.GetPrefabName(view.gameObject);
        }

        /// <summary>
        /// Elapsed seconds divided by day length give a fractional day, for example 3000 s at 1200
        /// s per day gives 2.5. The rules turn that day into a kind and a count.
        /// </summary>
        private static string FormatCountdown(string original, DungeonRecord record)
        {
            (DungeonCountdown kind, int count) = DungeonResetRules.Countdown(
                record, ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec);
            return CountdownHover.Format(original, (kind, count));
        }
    }
}
