/*
 * Records which network objects a stock dungeon generation creates, and later plans a reset of
 * that dungeon's zone from those records. Harmony patches open a capture list around dungeon
 * generation and collect every ZDO created during it. Each collected object is then stamped with a
 * fresh random generation id, and the generator gets the same id plus the current loot-coverage
 * period. Inspect later scans the generator's zone and matches interior objects by that id, or by
 * the legacy reader when no id exists, then sorts each object into block, carry, retire or keep
 * through DungeonContentsRules. Separate patches on inventory byte writes flag stock loot chests
 * that gain items as player-filled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons;

/// <summary>
/// Treats stock dungeon generation ownership as the reset boundary.
/// Objects created while a dungeon generates are recorded as its members; deposits made
/// into matching stock chests mark them as player-filled so their contents can be carried.
/// </summary>
internal static class DungeonContents
{
    /// <summary>
    /// Item payloads at or above this version store the item count as an unsigned short after the
    /// version. Older ones store an int and are parsed through a full Inventory load.
    /// </summary>
    private const int LargeChestFormat = 108;
    /// <summary>
    /// Payloads whose version exceeds this are treated as unreadable rather than parsed.
    /// </summary>
    private const int NewestItemFormat = 110;
    /// <summary>
    /// Generation id stamped on the generator ZDO. Zero means the dungeon has no member records,
    /// and the legacy reader is used instead.
    /// </summary>
    private static readonly int GenerationKey = "cyribex.dungeons.reset.generation".GetStableHashCode();
    /// <summary>
    /// The same id is stamped on each member object, which is how IndexMember and Inspect tie
    /// objects back to their generation.
    /// </summary>
    private static readonly int OriginKey = "cyribex.dungeons.reset.origin".GetStableHashCode();
    /// <summary>
    /// Coverage period current when the layout was written. Inspect compares it with the live
    /// period to decide whether unmarked chest contents are carried.
    /// </summary>
    private static readonly int CoverageKey = "cyribex.dungeons.reset.loot_coverage".GetStableHashCode();
    /// <summary>
    /// Set on a chest once a deposit is detected. BeforeInventoryWrite checks it first, so deposit
    /// detection stops for that chest once it is set.
    /// </summary>
    internal static readonly int PlayerFilledKey = "cyribex.dungeons.reset.player_filled".GetStableHashCode();
    /// <summary>
    /// In-memory index from generation id to member ids, filled by IndexMember. It lets Inspect
    /// reach members that have left the generator's zone.
    /// </summary>
    private static readonly Dictionary<long, HashSet<ZDOID>> Generations = new();
    private static readonly DungeonLootCoverage Coverage = new();
    /// <summary>
    /// _qualifiedLocation is true while a location eligible for reset is spawning.
    /// _rearrangingChest is true while an item is dropped within one inventory grid.
    /// </summary>
    private static bool _qualifiedLocation, _rearrangingChest;
    /// <summary>
    /// Non-null only while a qualifying generation runs. It collects the id of every ZDO created in
    /// that window.
    /// </summary>
    private static List<ZDOID> _capture;

    /// <summary>
    /// Installs the nested Patches class and registers ClearWorld with Ledger under a label.
    /// </summary>
    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.dungeons.dungeoncontents");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "dungeons reset contents");
        Ledger.Add("dungeons contents state", ClearWorld);
    }

    internal static void ClearWorld()
    {
        Generations.Clear();
        // The flags are otherwise restored only by the finalizers of calls in progress, so they
        // are reset here explicitly.
        _capture = null; _qualifiedLocation = _rearrangingChest = false;
        EndCoverage();
    }
    /// <summary>
    /// After End the period is zero, so the next Current call draws a new one. Layouts written
    /// before that then compare unequal and carry unmarked chests.
    /// </summary>
    internal static void EndCoverage() => Coverage.End();

    /// <summary>
    /// Objects with no origin id (zero) are ignored. Adding an id twice is harmless because members
    /// is a set.
    /// </summary>
    internal static void IndexMember(ZDO zdo)
    {
        var generation = zdo.GetLong(OriginKey, 0);
        if (generation == 0) return;
        if (!Generations.TryGetValue(generation, out var members)) Generations.Add(generation, members = new());
        members.Add(zdo.m_uid);
    }
    internal static void WriteMembers(ZDO generator, List<ZDOID> members)
    {
        // Draws a random 64-bit id from a Guid's first eight bytes. It retries on zero, the "no
        // generation" marker, or on a collision with an indexed generation.
        long id; do id = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0); while (id == 0 || Generations.ContainsKey(id));
        foreach (var uid in members)
        {
            var zdo = ZDOMan.instance.GetZDO(uid);
            // Objects already destroyed during generation no longer resolve and are skipped.
            if (zdo == null) continue;
            zdo.Set(OriginKey, id);
            IndexMember(zdo);
        }
        // The generator is stamped only after every member carries the id.
        generator.Set(GenerationKey, id); generator.Set(CoverageKey, Coverage.Current());
    }
    /// <summary>
    /// Drops only the in-memory index. The ids stamped on the ZDOs remain.
    /// </summary>
    internal static void ForgetMembers(ZDO generator) => Generations.Remove(generator.GetLong(GenerationKey, 0));

    private static string PrefabLabel(GameObject prefab, ZDO zdo)
    {
        // Falls back to the prefab hash in log lines when the prefab is unknown to the scene.
        return prefab != null ? prefab.name : zdo.GetPrefab().ToString();
    }

    internal sealed class Plan
    {
        /// <summary>
        /// Any of the three flags means the reset should wait or not proceed. Every chest in Carry
        /// is also added to Retire, paired with the raw item bytes read at planning time.
        /// </summary>
        internal bool PlayerProperty, OpenChest, WaitingForDrop;
        internal readonly List<ZDO> Retire = new();
        internal readonly List<(ZDO Zdo, byte[] Contents)> Carry = new();
    }

    /// <summary>Computes a reset without changing anything. Null means do not sweep yet.</summary>
    internal static Plan Inspect(ZDO generator, HashSet<ZDOID> staged = null)
    {
        var znet = ZNet.instance; var manager = ZDOMan.instance; var scene = ZNetScene.instance;
        // Only the server plans resets. A null result tells the caller not to sweep yet.
        if (znet == null || !znet.IsServer() || manager == null || scene == null) return null;
        var sector = new List<ZDO>();
        var center = generator.GetPosition(); Vector2s zone = ZoneSystem.GetZone(center);
        // Only the generator's own zone is scanned. Objects of the same generation elsewhere are
        // reached through the index further down.
        manager.FindSectorObjects(zone, new SimulationDistance(0, 0, false), sector);
        var origin = generator.GetLong(GenerationKey, 0);
        var coveragePeriod = generator.GetLong(CoverageKey, 0);
        // Unmarked chest contents are carried for generators without an id, and whenever the
        // layout was written in a different coverage period than the current one.
        var coverageCarries = origin == 0 || Coverage.CarryUnmarked(coveragePeriod);
        var legacy = origin == 0 ? DungeonLegacyContents.Read(generator) : null;
        // Without a generation id the legacy reader must recognise the native contents. If it
        // cannot, the reset is postponed.
        if (origin == 0 && legacy == null)
        {
            MwLog.Debug("dungeons reset cannot read the native contents of the generator at " + zone);
            return null;
        }
        var candidates = new HashSet<ZDO>(); var matches = new HashSet<ZDO>();
        foreach (var zdo in sector)
        {
            if (zdo == generator) continue;
            // An object this cycle has deliberately pulled aside is not judged here.
            if (staged != null && staged.Contains(zdo.m_uid)) continue;
            var position = zdo.GetPosition();
            // Only interior objects in the generator's zone become candidates. Matches are the
            // ones claimed by the generator's id or by the legacy reader.
            if (!Character.InInterior(position) || ZoneSystem.GetZone(position) != zone) continue;
            candidates.Add(zdo);
            if (origin == 0 && legacy.Contains(zdo)) matches.Add(zdo);
            if (origin != 0 && zdo.GetLong(OriginKey, 0) == origin) matches.Add(zdo);
        }
        // Indexed members are added even if they left the zone, but they count as native only
        // while still in an interior. The origin check skips index entries whose ZDO no longer
        // carries this id.
        if (origin != 0 && Generations.TryGetValue(origin, out var indexed))
            foreach (var uid in indexed)
            {
                var zdo = manager.GetZDO(uid);
                if (zdo != null && zdo != generator && zdo.GetLong(OriginKey, 0) == origin)
                {candidates.Add(zdo); if (Character.InInterior(zdo.GetPosition())) matches.Add(zdo);}
            }
        // Iterates a copy because the loop adds to matches. A matched creature spawner that was
        // not player-built pulls in the creature it spawned, unless that creature is a player or a
        // boss.
        foreach (var connection in new List<ZDO>(matches))
        {
            var kind = connection.GetPrefab();
            var table = scene.GetPrefab(kind);
            if (table == null || table.GetComponent<CreatureSpawner>() == null || connection.GetLong(ZDOVars.s_creator, 0) != 0) continue;
            var subject = manager.GetZDO(connection.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            if (subject == null) continue;
            var subjectKind = scene.GetPrefab(subject.GetPrefab());
            var creature = subjectKind == null ? null : subjectKind.GetComponent<Character>();
            if (creature == null || creature is Player || creature.IsBoss()) continue;
            candidates.Add(subject); if (Character.InInterior(subject.GetPosition())) matches.Add(subject);
        }
        var plan = new Plan();
        // Server time in ticks, compared against stored spawn times in IsOldDrop.
        var now = znet.GetTime().Ticks;
        var zoneLoaded = ZoneSystem.instance.IsZoneLoaded(zone);
        foreach (var zdo in candidates)
        {
            var prefab = scene.GetPrefab(zdo.GetPrefab());
            // Player-built, tamed or tombstone objects block the reset outright.
            bool playerProperty = zdo.GetLong(ZDOVars.s_creator, 0) != 0
                || zdo.GetBool(ZDOVars.s_tamed, false)
                || (prefab != null && prefab.GetComponent<TombStone>() != null);
            var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            var hold = item == null ? DungeonHold.None : LooseItemHold(zdo, item, now, zoneLoaded);
            bool fillProperty = zdo.GetBool(PlayerFilledKey, false);
            // A chest counts as a holder if a deposit was flagged on it or if it is a stock loot
            // chest.
            var holder = prefab != null && (fillProperty || IsLootChest(prefab.GetComponent<Container>()));
            byte[] bytes = holder ? zdo.GetByteArray(ZDOVars.s_items) : null;
            bool native = prefab != null && matches.Contains(zdo);
            // Item data that fails validation, or that is stored as a non-empty string where bytes
            // were expected, marks the plan as player property so the chest is not destroyed.
            if (!ReadItemCount(bytes, out var itemCount) || holder && bytes == null && zdo.GetString(ZDOVars.s_items, "").Length != 0)
            {
                MwLog.Debug("dungeons reset cannot read loot chest " + zdo.m_uid + " prefab=" + zdo.GetPrefab());
                plan.PlayerProperty = true; continue;
            }
            // A native chest that someone currently has open is flagged so the caller can wait.
            if (native && holder && zdo.GetBool(ZDOVars.s_inUse, false)) plan.OpenChest = true;
            // Chests whose contents would be carried must belong to this layout. A non-native one
            // holding items stops the reset.
            if (!playerProperty && holder && itemCount > 0 && (fillProperty || coverageCarries) && !native)
            {
                MwLog.Debug("dungeons reset cannot transfer unmatched loot chest " + zdo.m_uid + " prefab=" + zdo.GetPrefab());
                plan.PlayerProperty = true; continue;
            }
            // Example: a native stock chest holding 3 items, not flagged, with the same coverage
            // period, yields Retire. The same chest flagged as player-filled yields Carry.
            var action = DungeonContentsRules.Decide(
                playerProperty, item != null,
                hold == DungeonHold.None, native, holder, (itemCount > 0), fillProperty, coverageCarries);
            if (action == DungeonContentAction.Block)
            {
                // A non-property loose item whose hold is Occupied only sets WaitingForDrop. Every
                // other block counts as player property.
                if (!playerProperty && hold == DungeonHold.Occupied) plan.WaitingForDrop = true;
                else plan.PlayerProperty = true;
                MwLog.Debug("dungeons reset held by " + PrefabLabel(prefab, zdo) + " at " + zdo.GetPosition() + (playerProperty ? " (player property)" : " (loose item)"));
            }
            else if (action == DungeonContentAction.Carry) { plan.Carry.Add((zdo, bytes)); plan.Retire.Add(zdo); }
            else if (action == DungeonContentAction.Retire) plan.Retire.Add(zdo);
            else if (prefab == null || prefab.GetComponent<Player>() == null)
                MwLog.Debug("dungeons reset retaining object " + zdo.m_uid + " prefab=" + zdo.GetPrefab());
        }
        return plan;
    }

    /// <summary>
    /// An old, unplaced auto-destroying drop is judged by its live instance's own despawn rules.
    /// </summary>
    private static DungeonHold LooseItemHold(ZDO zdo, ItemDrop prefab, long now, bool zoneLoaded)
    {
        // Items that do not auto-destroy, are younger than DespawnAge, or are placed as pieces are
        // not age-eligible.
        if (!prefab.m_autoDestroy || !DungeonContentsRules.IsOldDrop(zdo.GetLong(ZDOVars.s_spawnTime, 0), now)
            || zdo.GetBool(ZDOVars.s_piece, false))
            return DungeonContentsRules.LooseItemHold(false, zoneLoaded, false, false);
        // When a live instance exists, its own despawn conditions decide: outside a base, no
        // player within 25 units, not in tar, and not a piece.
        var instance = ZNetScene.instance.FindInstance(zdo);
        var drop = instance == null ? null : instance.GetComponent<ItemDrop>();
        bool nativeCanDespawn = drop != null && !drop.IsInsideBase()
            && !Player.IsPlayerInRange(zdo.GetPosition(), 25f) && !drop.InTar() && !drop.IsPiece();
        return DungeonContentsRules.LooseItemHold(true, zoneLoaded, drop != null, nativeCanDespawn);
    }

    /// <summary>Randomly refilled stock chests only.</summary>
    private static bool IsLootChest(Container chest) =>
        chest != null && chest.GetComponent<TombStone>() == null && chest.m_wagon == null
        && chest.m_rootObjectOverride == null
        && chest.m_privacy == Container.PrivacySetting.Public && chest.m_defaultItems != null
        && chest.m_defaultItems.m_drops != null && chest.m_defaultItems.m_drops.Count > 0;

    /// <summary>Validates the size fields read by the inventory and does not trust within-limit padding.</summary>
    private static bool ReadItemCount(byte[] data, out int count)
    {
        // A failed read leaves count at zero.
        count = 0;
        // No byte array means an empty chest with zero items.
        if (data == null) return true;
        // Six bytes is the minimum for an int version plus an unsigned short count. The older
        // int-count formats need eight.
        if (data.Length < 6) return false;
        var reader = new ZPackage(data); var version = reader.ReadInt();
        if (version > NewestItemFormat) return false;
        if (version < LargeChestFormat && data.Length < 8) return false;
        count = version >= LargeChestFormat ? reader.ReadUShort() : reader.ReadInt();
        // A count larger than the whole payload length cannot be real, so it is rejected before
        // anything loads items.
        if (count < 0 || count > data.Length) return false;
        return true;
    }

    /// <summary>
    /// Sums stack sizes per item hash, quality, variant and world level, so moving or splitting
    /// stacks leaves the totals unchanged. Example: stacks of 10 and 5 of one item at equal quality
    /// give a single entry of 15.
    /// </summary>
    private static Dictionary<(int, int, int, int), long> Units(byte[] data, Container chest)
    {
        var counts = new Dictionary<(int, int, int, int), long>();
        void Add(int hash, ItemDrop.ItemData item)
        {
            var key = (hash, (int)item.m_quality, item.m_variant, (int)item.m_worldLevel);
            counts.TryGetValue(key, out var old); counts[key] = old + item.m_stack;
        }
        // An empty array, as captured for a chest with no stored items, yields no units.
        if (data.Length == 0) return counts;
        // Throws on bad payloads, so AfterInventoryWrite treats the change as a deposit.
        if (!ReadItemCount(data, out var count)) throw new InvalidDataException();
        var reader = new ZPackage(data); var version = reader.ReadInt();
        if (version < LargeChestFormat)
        {
            // Older formats are parsed by rewinding and loading a throwaway Inventory sized to the
            // chest.
            reader.SetPos(0);
            var inventory = new Inventory("", null, chest.m_width, chest.m_height);
            inventory.Load(reader);
            foreach (var item in inventory.GetAllItems()) Add(item.m_dropPrefab.name.GetStableHashCode(), item);
        }
        else
        {
            // Skips the count already read by ReadItemCount.
            reader.ReadUShort();
            for (var i = 0; i < count; i++) { var (hash, item) = ItemDrop.ItemData.Load(reader, (Version.Item)version); Add(hash, item); }
        }
        return counts;
    }

    private static class Patches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
        private static void BeginLocation(ZoneSystem.ZoneLocation location, ZoneSystem.SpawnMode mode, out bool __state)
        {
            // Saves the outer flag so that a nested location spawn restores it in the finalizer.
            __state = _qualifiedLocation;
            // A location qualifies only on the server, with resets enabled, in a full or ghost
            // spawn, and when its prefab's target rules are enabled.
            _qualifiedLocation = DungeonReset.Enabled && ZNet.instance.IsServer()
                && (mode == ZoneSystem.SpawnMode.Full || mode == ZoneSystem.SpawnMode.Ghost) && DungeonResetRules.Targets(location.m_prefab.Name).Enabled;
        }
        [HarmonyFinalizer, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
        private static void EndLocation(bool __state) => _qualifiedLocation = __state;

        [HarmonyPrefix, HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate), new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
        private static void BeginGeneration(DungeonGenerator __instance, ZoneSystem.SpawnMode mode, out List<ZDOID> __state)
        {
            // The outer capture is saved and cleared so an unrelated generation never records into
            // it. EndGeneration restores it.
            __state = _capture; _capture = null; var position = __instance.transform.position;
            if (DungeonSwap.Busy) return;
            // Capture opens only for interior dungeon-algorithm generations inside a qualifying
            // location or at a position where DungeonReset finds a proxy.
            if (DungeonReset.Enabled && ZNet.instance.IsServer() && Character.InInterior(position)
                && __instance.m_algorithm == DungeonGenerator.Algorithm.Dungeon
                && (mode == ZoneSystem.SpawnMode.Full || mode == ZoneSystem.SpawnMode.Ghost)
                && (_qualifiedLocation || DungeonReset.FindProxy(position) != null)) _capture = new();
        }
        /// <summary>
        /// Members are stamped only if the original Generate actually ran.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate), new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
        private static void FinishGeneration(DungeonGenerator __instance, bool __runOriginal)
        { if (__runOriginal && _capture != null) WriteMembers(__instance.m_nview.GetZDO(), _capture); }
        [HarmonyFinalizer, HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate), new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
        private static void EndGeneration(List<ZDOID> __state) => _capture = __state;

        /// <summary>
        /// Every created ZDO goes to DungeonSwap, and it joins the capture only while one is open.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), new Type[] { typeof(Vector3), typeof(int) })]
        private static void RememberCreated(ZDO __result)
        {
            if (__result == null) return; DungeonSwap.RememberCreated(__result);
            if (_capture != null) _capture.Add(__result.m_uid);
        }

        // Evaluate an inventory write to a stock loot chest and flag a material increase.
        [HarmonyPrefix, HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new Type[] { typeof(int), typeof(byte[]) })]
        private static void BeforeInventoryWrite(ZDO __instance, int hash, out byte[] __state)
        {
            // A null state makes the postfix do nothing. Old bytes are snapshotted only for owned,
            // valid, stock-filled, not player-built, unflagged loot chests, and never during
            // rearranges or automatic loot writes.
            __state = null;
            if (hash != ZDOVars.s_items || _rearrangingChest || AutomaticChestLoot.IsWriting(__instance)
                || ZNetScene.instance == null || !__instance.IsOwner()
                || __instance.GetBool(PlayerFilledKey, false) || !__instance.GetBool(ZDOVars.s_addedDefaultItems, false)
                || __instance.GetLong(ZDOVars.s_creator, 0) != 0 || !__instance.IsValid()) return;
            var prefab = ZNetScene.instance.GetPrefab(__instance.GetPrefab());
            // A missing array is captured as empty, so Units treats the chest as having had no
            // items.
            if (prefab != null && IsLootChest(prefab.GetComponent<Container>()) && DungeonReset.TracksDeposits(__instance.GetPosition()))
                __state = __instance.GetByteArray(hash) ?? Array.Empty<byte>();
        }
        /// <summary>
        /// Runs last among the postfixes so it sees the final stored bytes. Getting the same array
        /// reference back means nothing changed.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new Type[] { typeof(int), typeof(byte[]) })]
        private static void AfterInventoryWrite(ZDO __instance, int hash, byte[] __state, bool __runOriginal)
        {
            if (!__runOriginal || __state == null) return;
            var after = __instance.GetByteArray(hash); if (after == null || after == __state) return;
            var chest = ZNetScene.instance.GetPrefab(__instance.GetPrefab()).GetComponent<Container>();
            // A failed comparison is taken as a deposit, so the chest is flagged rather than risk
            // retiring player items.
            bool material; try
            { material = DungeonContentsRules.HasDeposit(Units(__state, chest), Units(after, chest)); }
            catch (Exception error) { MwLog.Debug("dungeons reset inventory comparison failed " + __instance.m_uid + " " + error.GetType().Name); material = true; }
            // Once set, BeforeInventoryWrite skips this chest on every later write.
            if (material) __instance.Set(PlayerFilledKey, true);
        }

        /// <summary>Rearranging items within one inventory is not a deposit.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        private static void BeginDrag(InventoryGrid __instance, Inventory fromInventory, out bool __state)
            { __state = _rearrangingChest; _rearrangingChest |= __instance.GetInventory() == fromInventory; }
        /// <summary>
        /// BeginDrag ORs in "drop targets the grid's own inventory" for the duration of the call,
        /// and this restores the saved outer value afterwards.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        private static void EndDrag(bool __state) => _rearrangingChest = __state;
    }
}
