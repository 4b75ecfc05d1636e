/*
 * Records which network objects each dungeon generator creates and decides whether a dungeon site
 * may be reset. On the server, a qualifying DungeonGenerator.Generate call starts a capture list
 * that the CreateNewZDO postfix fills with every new ZDO id. The Generate postfix stamps those
 * objects and the generator with one shared random generation number, which the in-memory
 * Generations index also records. InspectLayout and InspectSite gather nearby ZDOs and pass them
 * to BuildInteriorPlan or BuildSurfacePlan, which fill a Plan with the reasons that hold a reset
 * and, for interiors, the objects to retire. The Generate prefix, Save prefix, postfix and
 * finalizer share the static _first fields, which measure the first layout and reroll it larger
 * until it is big enough.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons
{
    internal static class DungeonContents
    {
        /// <summary>
        /// Custom ZDO keys: GenerationKey is set on the generator and OriginKey on each object it
        /// created, and both hold the same generation number so that members can be matched back to
        /// their generator.
        /// </summary>
        private static readonly int GenerationKey = StringExtensionMethods.GetStableHashCode("cyribex.dungeons.reset.generation");
        private static readonly int OriginKey = StringExtensionMethods.GetStableHashCode("cyribex.dungeons.reset.origin");
        private static readonly int WoodenChestHash = StringExtensionMethods.GetStableHashCode("piece_chest_wood");
        /// <summary>
        /// Both flags are read only through IsLegacyCarryChest and decide, together with whether
        /// the chest was built, if a wooden chest counts as a legacy carry copy.
        /// </summary>
        internal static readonly int PlayerFilledKey = StringExtensionMethods.GetStableHashCode("cyribex.dungeons.reset.player_filled");
        private static readonly int CarryFloorKey = StringExtensionMethods.GetStableHashCode("cyribex.dungeons.reset.carry_floor");
        /// <summary>
        /// These five keys are read only by HasChestCustody; a non-zero, true or non-empty value in
        /// any one of them counts as custody of the chest.
        /// </summary>
        private static readonly int SharedChestIdentity = StringExtensionMethods.GetStableHashCode("mw_chest_identity_user");
        private static readonly int SharedChestEpoch = StringExtensionMethods.GetStableHashCode("mw_chest_epoch");
        private static readonly int SharedChestSequence = StringExtensionMethods.GetStableHashCode("mw_chest_sequence");
        private static readonly int SharedChestFence = StringExtensionMethods.GetStableHashCode("mw_chest_fence");
        private static readonly int SharedChestRecovery = StringExtensionMethods.GetStableHashCode("mw_chest_recovery");
        /// <summary>
        /// Set to true by the ItemDrop.DropItem postfix on debris drops, and read by
        /// BuildSurfacePlan when it decides whether a loose drop holds the surface.
        /// </summary>
        private static readonly int InventoryDropKey =
            StringExtensionMethods.GetStableHashCode("cyribex.dungeons.reset.inventory_drop");
        /// <summary>
        /// Set on the generator ZDO by FinishGeneration when the first layout came out too small
        /// and had no lurker; it is internal, so other code reads it.
        /// </summary>
        internal static readonly int GrowKey =
            StringExtensionMethods.GetStableHashCode("cyribex.dungeons.reset.grow");
        /// <summary>
        /// Maps a generation number to the ids stamped with it. It lives only in memory, is rebuilt
        /// through IndexMember and is emptied by ClearWorld.
        /// </summary>
        private static readonly Dictionary<long, HashSet<ZDOID>> Generations = new Dictionary<long, HashSet<ZDOID>>();

        /// <summary>
        /// True only between BeginLocation and EndLocation for a location spawned on the server in
        /// Full or Ghost mode whose targets are enabled; nested SpawnLocation calls restore the
        /// outer value.
        /// </summary>
        private static bool _qualifiedLocation;
        // Replayed from ZoneSystem.SpawnLocation's own arguments, not from a proxy found inside
        // the location afterwards.
        private static DungeonRoomTargets _locationTargets;
        /// <summary>
        /// Non-null only during a Generate call that BeginGeneration accepted; RememberCreated then
        /// appends each new ZDO id, and EndGeneration puts back the list of any outer call.
        /// </summary>
        private static List<ZDOID> _capture;

        // The floor's own cost.
        private static Stopwatch _firstLayout;
        /// <summary>
        /// State for a single first layout: the steering object, its targets, the measured room
        /// count, how many seeds were rolled, whether Save already checked it, the fault name when
        /// the larger layout was rejected, and the spawn mode used for rebuilds.
        /// </summary>
        private static DungeonSwap.Steering _firstSteer;
        private static DungeonRoomTargets _firstTargets;
        private static int _firstRooms;
        private static int _firstSeeds;
        private static bool _firstChecked;
        private static string _firstFault;
        private static ZoneSystem.SpawnMode _firstMode;

        /// <summary>
        /// Patches every hook in Patches, hands the same Harmony instance to LedgerTrack, and
        /// registers ClearWorld with Ledger under a label so that the in-memory state can be
        /// dropped on a world change.
        /// </summary>
        internal static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.dungeons.dungeoncontents");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "dungeons reset contents");
            Ledger.Add("dungeons contents state", ClearWorld);
        }

        // The capture list and generation index belong to a ZDO manager that the
        // world change just destroyed, and a first layout cannot straddle it.
        internal static void ClearWorld()
        {
            Generations.Clear();
            _capture = null;
            _qualifiedLocation = false;
            _locationTargets = default;
            _firstSteer = null;
        }

        /// <summary>
        /// Adds one ZDO to the Generations index under its OriginKey value. Objects without a stamp
        /// read 0 and are skipped, so key 0 never appears in the index; adding the same id twice
        /// has no effect because members is a set.
        /// </summary>
        internal static void IndexMember(ZDO zdo)
        {
            long generation = zdo.GetLong(OriginKey, 0L);
            if (generation == 0)
            {
                return;
            }
            if (!Generations.TryGetValue(generation, out HashSet<ZDOID> members))
            {
                Generations.Add(generation, members = new HashSet<ZDOID>());
            }
            members.Add(zdo.m_uid);
        }

        /// <summary>
        /// Draws a random 64-bit number from the first eight bytes of a new Guid and rerolls while
        /// it is 0 or already used. Zero must stay free because it means an unstamped or legacy
        /// generator, and a collision would merge two generations. Ids whose ZDO no longer exists
        /// are skipped, each surviving member is stamped and indexed, and the generator gets only
        /// GenerationKey.
        /// </summary>
        internal static void WriteMembers(ZDO generator, List<ZDOID> members)
        {
            long generation;
            do
            {
                generation = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            } while (generation == 0 || Generations.ContainsKey(generation));
            foreach (ZDOID id in members)
            {
                ZDO member = ZDOMan.instance.GetZDO(id);
                if (member != null)
                {
                    member.Set(OriginKey, generation);
                    IndexMember(member);
                }
            }
            generator.Set(GenerationKey, generation);
        }

        /// <summary>
        /// Drops this generator's entry from the index. A generator with no GenerationKey reads 0,
        /// and since IndexMember never adds 0, the removal changes nothing.
        /// </summary>
        internal static void ForgetMembers(ZDO generator)
        {
            Generations.Remove(generator.GetLong(GenerationKey, 0L));
        }

        private static readonly int LurkerHash = StringExtensionMethods.GetStableHashCode("MW_CofferLurker");

        /// <summary>
        /// Checks whether any captured object still exists and has the lurker prefab;
        /// FinishGeneration skips the regrow request when one is found.
        /// </summary>
        private static bool HasLurker(List<ZDOID> created)
        {
            foreach (ZDOID id in created)
            {
                ZDO member = ZDOMan.instance.GetZDO(id);
                if (member != null && member.GetPrefab() == LurkerHash)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the prefab name when the scene knows the prefab, otherwise the raw prefab hash, so
        /// that log lines still identify unknown objects.
        /// </summary>
        private static string PrefabLabel(GameObject prefab, ZDO zdo)
        {
            return prefab != null ? prefab.name : zdo.GetPrefab().ToString();
        }

        /// <summary>
        /// Builds a retiring interior plan for the dungeon that a generator laid out. It returns
        /// null off the server, when a manager or scene is missing, or when a legacy generator's
        /// native contents cannot be read. cleared collects every object the plan weighs, and
        /// proven collects the ones tied to this generator, which BuildInteriorPlan may retire. Ids
        /// in staged are left out of the sector scan.
        /// </summary>
        internal static Plan InspectLayout(ZDO generator,
            HashSet<ZDOID> staged = null)
        {
            ZNet net = ZNet.instance;
            ZDOMan manager = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            if (net == null || !net.IsServer() || manager == null || scene == null)
            {
                return null;
            }
            List<ZDO> found = new List<ZDO>();
            Vector2s zone = ZoneSystem.GetZone(generator.GetPosition());
            // A distance of 0 limits the scan to the generator's own zone sector, and the zone
            // check below also drops anything that has drifted into a neighbouring zone.
            manager.FindSectorObjects(zone, new SimulationDistance(0, 0, false), found);
            long generation = generator.GetLong(GenerationKey, 0L);
            // A generator without GenerationKey predates the stamping, so membership comes from
            // the native contents that DungeonLegacyContents reads from the generator instead of
            // from OriginKey.
            bool legacy = generation == 0L;
            DungeonLegacyContents legacyIds = legacy ? DungeonLegacyContents.Read(generator) : null;
            if (legacy && legacyIds == null)
            {
                MwLog.Debug("dungeons reset cannot read the native contents of the generator at " +
                    zone.ToString());
                return null;
            }
            HashSet<ZDO> cleared = new HashSet<ZDO>();
            HashSet<ZDO> proven = new HashSet<ZDO>();
            foreach (ZDO zdo in found)
            {
                if (zdo == generator)
                {
                    continue;
                }
                if (staged != null && staged.Contains(zdo.m_uid))
                {
                    continue;
                }
                Vector3 position = zdo.GetPosition();
                if (!Character.InInterior(position))
                {
                    continue;
                }
                if (ZoneSystem.GetZone(position) != zone)
                {
                    continue;
                }
                // Every interior object in the zone is weighed for holds, even if it is not proven
                // to belong to this generator.
                cleared.Add(zdo);
                if (legacy && legacyIds.Contains(zdo))
                {
                    proven.Add(zdo);
                }
                if (!legacy && zdo.GetLong(OriginKey, 0L) == generation)
                {
                    proven.Add(zdo);
                }
                // A staged lurker records its origin as a vector.
                Vector3 back;
                // This counts as proven only when the backfill source vector equals the
                // generator's position exactly.
                if (zdo.GetPrefab() == LurkerHash &&
                    zdo.GetVec3(DungeonResetBuild.BackfillSource, out back) &&
                    back.Equals(generator.GetPosition()))
                {
                    proven.Add(zdo);
                }
            }
            // And every id a generation of ours has handed out, found wherever it sits now.
            HashSet<ZDOID> members;
            // This pass reaches members that have left the zone but are still inside an interior.
            // It rechecks OriginKey because an id in the index may now belong to an object whose
            // stamp changed.
            if (!legacy && Generations.TryGetValue(generation, out members))
            {
                foreach (ZDOID id in members)
                {
                    ZDO zdo = manager.GetZDO(id);
                    if (zdo == null || zdo == generator ||
                        zdo.GetLong(OriginKey, 0L) != generation)
                    {
                        continue;
                    }
                    Vector3 position = zdo.GetPosition();
                    if (!Character.InInterior(position))
                    {
                        continue;
                    }
                    cleared.Add(zdo);
                    proven.Add(zdo);
                }
            }
            // The creatures their spawners made have no record tying them to this generator,
            // so they ride along with it.
            foreach (ZDO zdo in new List<ZDO>(proven))
            {
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<CreatureSpawner>() == null)
                {
                    continue;
                }
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                {
                    continue;
                }
                ZDO owner = manager.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
                if (owner == null)
                {
                    continue;
                }
                GameObject ownerPrefab = scene.GetPrefab(owner.GetPrefab());
                Character ownerCharacter = ownerPrefab == null ? null : ownerPrefab.GetComponent<Character>();
                if (DungeonContentsRules.LayoutSpawn(ownerCharacter != null, ownerCharacter is Player,
                        ownerPrefab != null && ownerPrefab.GetComponent<Fish>() != null) &&
                    DungeonOccupancy.Inside(owner.GetPosition(), zone))
                {
                    cleared.Add(owner);
                    proven.Add(owner);
                }
            }
            // Passing proven as the owned set limits retirement to objects tied to this generator,
            // while every object in cleared can still hold the reset.
            return BuildInteriorPlan(cleared, proven, true);
        }

        /// <summary>
        /// A position belongs to the surface site only if occupancy knows it, it is not in an
        /// interior, and its offset from origin on each axis passes WithinSurface; guard is passed
        /// through unchanged.
        /// </summary>
        internal static bool SurfaceContains(Vector3 origin, Vector3 position, bool guard = false)
        {
            return DungeonOccupancy.Known(position) && !Character.InInterior(position) &&
                DungeonContentsRules.WithinSurface(position.x - origin.x, position.y - origin.y,
                    position.z - origin.z, guard);
        }

        /// <summary>
        /// A surface query widens the sector scan to distance 1 around the proxy's zone and keeps
        /// objects that SurfaceContains measures from the proxy position; an interior query scans
        /// only the zone and keeps what DungeonOccupancy.Inside accepts.
        /// </summary>
        internal static List<ZDO> SiteObjects(ZDO proxy, bool surface)
        {
            Vector3 position = proxy.GetPosition();
            Vector2s zone = ZoneSystem.GetZone(position);
            List<ZDO> found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(zone,
                new SimulationDistance(surface ? 1 : 0, 0, surface), found);
            found.RemoveAll(zdo => surface
                ? !SurfaceContains(position, zdo.GetPosition())
                : !DungeonOccupancy.Inside(zdo.GetPosition(), zone));
            return found;
        }

        /// <summary>
        /// Returns null under the same server and manager checks as InspectLayout. An interior plan
        /// here has no owned set, so RetireInterior is always told the object is not owned, and
        /// retire defaults to false, so by default only holds are reported.
        /// </summary>
        internal static Plan InspectSite(ZDO proxy, bool surface, bool retire = false)
        {
            ZNet net = ZNet.instance;
            ZDOMan manager = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            if (net == null || !net.IsServer() || manager == null || scene == null)
            {
                return null;
            }
            List<ZDO> found = SiteObjects(proxy, surface);
            return surface ? BuildSurfacePlan(found) : BuildInteriorPlan(found, null, retire);
        }

        /// <summary>
        /// Only the wooden chest prefab can qualify; DungeonContentsRules decides from the built
        /// flag and the two stored markers.
        /// </summary>
        private static bool IsLegacyCarryChest(ZDO zdo, bool built)
        {
            return zdo.GetPrefab() == WoodenChestHash &&
                DungeonContentsRules.IsLegacyCarryChest(built,
                    zdo.GetBool(PlayerFilledKey, false), zdo.GetBool(CarryFloorKey, false));
        }

        /// <summary>
        /// Sets OpenChest for any container that is in use, even one that is skipped later. A
        /// container whose writes have not settled sets WaitingForChestWrites and is skipped
        /// entirely, so it can neither hold nor be retired. Any other object that holds is logged
        /// and never retired, and retirement is considered only when retire is true.
        /// </summary>
        private static Plan BuildInteriorPlan(IEnumerable<ZDO> objects, HashSet<ZDO> owned, bool retire)
        {
            Plan plan = new Plan();
            ZNetScene scene = ZNetScene.instance;
            foreach (ZDO zdo in objects)
            {
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                bool built = zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
                bool carryCopy = IsLegacyCarryChest(zdo, built);
                bool hasContainer = prefab != null && prefab.GetComponentInChildren<Container>(true) != null;
                bool grave = prefab != null && prefab.GetComponent<TombStone>() != null;
                bool progression = prefab != null && DungeonContentsRules.ProgressionFixture(
                    prefab.name, prefab.GetComponent<Pickable>()?.m_itemPrefab?.name);
                if (hasContainer && zdo.GetBool(ZDOVars.s_inUse, false))
                {
                    plan.OpenChest = true;
                }
                if (hasContainer && !DungeonOccupancy.InteriorChestWritesSettled(zdo))
                {
                    plan.WaitingForChestWrites = true;
                    continue;
                }
                bool chestState = false;
                // Non-containers and graves count as readable. For other chests, TryFindItem scans
                // the stored item data and sets chestState when ProtectedItemHash matches an item;
                // when the data cannot be read, the chest holds as unreadable.
                bool chestReadable = !hasContainer || grave ||
                    ContainerProjectionRules.TryFindItem(zdo.GetByteArray(ZDOVars.s_items, null),
                        zdo.GetString(ZDOVars.s_items, ""), ProtectedItemHash, ref chestState);
                // The arguments are: a grave that is not empty yet, a tamed creature, progression
                // contents in an object that is not a carry copy, grave or progression fixture,
                // and an object treated as player property. By C# precedence the last argument is
                // an unreadable chest, or a built object that is neither a carry copy nor a grave,
                // or a container with custody.
                DungeonHold hold = DungeonContentsRules.InteriorContentsHold(
                    grave && !InventoryPersistence.GraveEmptyForReset(zdo),
                    zdo.GetBool(ZDOVars.s_tamed, false),
                    !carryCopy && !grave && !progression && (chestState || HasProgressionItem(zdo, prefab)),
                    !chestReadable || (!carryCopy && !grave && built || (hasContainer && HasChestCustody(zdo))));
                if (hold != DungeonHold.None)
                {
                    // Keeps the smallest non-None hold value seen so far. If one object yields a
                    // hold ranked 3 and a later one a hold ranked 1, the plan ends with the one
                    // ranked 1.
                    if (plan.InteriorContents == DungeonHold.None || hold < plan.InteriorContents)
                    {
                        plan.InteriorContents = hold;
                    }
                    MwLog.Debug("dungeons reset held by " + PrefabLabel(prefab, zdo) + " at " +
                        zdo.GetPosition().ToString() + " (" + hold.ToString() + ")");
                    continue;
                }
                if (!retire)
                {
                    continue;
                }
                if (DungeonContentsRules.RetireInterior(carryCopy, grave,
                    prefab != null && prefab.GetComponent<Player>() != null, progression, built,
                    prefab != null && prefab.GetComponent<ItemDrop>() != null,
                    prefab != null && (owned?.Contains(zdo) ?? false)))
                {
                    plan.Retire.Add(zdo);
                }
            }
            return plan;
        }

        /// <summary>
        /// An object carries progression when its own prefab name is protected, when it is an item
        /// stand showing a protected item, or when any armor stand slot holds one. Slot keys are
        /// the stable hash of the slot index plus "_item", so slot 0 reads "0_item", and the slot
        /// count comes from the prefab.
        /// </summary>
        private static bool HasProgressionItem(ZDO zdo, GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            if (DungeonContentsRules.ProtectedItem(prefab.name))
            {
                return true;
            }
            if (prefab.GetComponent<ItemStand>() != null &&
                ProtectedItemHash(zdo.GetInt(ZDOVars.s_item, 0)))
            {
                return true;
            }
            ArmorStand stand = prefab.GetComponent<ArmorStand>();
            if (stand != null)
            {
                for (int slot = 0; slot < stand.m_slots.Count; slot++)
                {
                    if (ProtectedItemHash(zdo.GetInt((slot.ToString() + "_item").GetStableHashCode(), 0)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A hash of 0 means an empty slot and never counts. The item database is asked first and
        /// the scene prefab list second; an unknown hash passes null to ProtectedItem.
        /// </summary>
        private static bool ProtectedItemHash(int hash)
        {
            if (hash == 0)
            {
                return false;
            }
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(hash) ?? ZNetScene.instance.GetPrefab(hash);
            return DungeonContentsRules.ProtectedItem(prefab == null ? null : prefab.name);
        }

        private static bool HasChestCustody(ZDO zdo)
        {
            return zdo.GetLong(SharedChestIdentity, 0L) != 0L ||
                zdo.GetLong(SharedChestEpoch, 0L) != 0L ||
                zdo.GetBool(SharedChestSequence, false) || zdo.GetInt(SharedChestFence, 0) != 0 ||
                (zdo.GetByteArray(SharedChestRecovery, null)?.Length ?? 0) != 0 ||
                ContainerWorldProjection.HasDetachedCustody(zdo);
        }

        /// <summary>
        /// Legacy carry chests are ignored outright. Built objects, tamed creatures and graves
        /// count as player property. A debris drop that is not a piece can be excused by
        /// SurfaceDrop. Rewards and progression items always hold as LooseItem, and other drops go
        /// through LooseItemHold. Only an object for which DecideSurface returns Block sets a flag.
        /// </summary>
        private static Plan BuildSurfacePlan(IEnumerable<ZDO> objects)
        {
            Plan plan = new Plan();
            ZNetScene scene = ZNetScene.instance;
            // The current network time in ticks, which IsOldDrop compares against each drop's
            // stored spawn time.
            long now = ZNet.instance.GetTime().Ticks;
            foreach (ZDO zdo in objects)
            {
                bool built = zdo.GetLong(ZDOVars.s_creator, 0L) != 0L;
                if (IsLegacyCarryChest(zdo, built))
                {
                    continue;
                }
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                bool player = built || zdo.GetBool(ZDOVars.s_tamed, false) ||
                    (prefab != null && prefab.GetComponent<TombStone>() != null);
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                // InventoryDropKey marks a drop seen leaving an inventory; see the
                // ItemDrop.DropItem postfix below.
                if (!player && drop != null && DungeonContentsRules.SiteDebrisPrefab(prefab.name) &&
                    !zdo.GetBool(ZDOVars.s_piece, false))
                {
                    // The facts come from the serialized item data when it exists, otherwise from
                    // a loaded instance; with neither, Known stays false.
                    DropFacts legacyDrop = ReadDrop(zdo);
                    if (DungeonContentsRules.SurfaceDrop(legacyDrop.Known, legacyDrop.Stack,
                            zdo.GetBool(InventoryDropKey, false), legacyDrop.Carried,
                            legacyDrop.Crafter, legacyDrop.Custom))
                    {
                        continue;
                    }
                }
                DungeonHold loose = drop == null ? DungeonHold.None
                    : DungeonRewardRules.IsReward(prefab.name) ||
                        DungeonContentsRules.ProgressionItem(prefab.name)
                        ? DungeonHold.LooseItem : LooseItemHold(zdo, drop, now,
                            ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(zdo.GetPosition())));
                if (prefab != null && prefab.GetComponent<Container>() != null && zdo.GetBool(ZDOVars.s_inUse, false))
                {
                    plan.OpenChest = true;
                }
                if (DungeonContentsRules.DecideSurface(player, drop != null, loose == DungeonHold.None)
                    != DungeonContentAction.Block)
                {
                    continue;
                }
                if (player)
                {
                    plan.PlayerProperty = true;
                }
                else
                {
                    plan.LooseItem = true;
                    // An Occupied hold marks the loose item as something to wait on rather than
                    // only a block.
                    if (loose == DungeonHold.Occupied)
                    {
                        plan.WaitingForDrop = true;
                    }
                }
                MwLog.Debug("dungeons reset held by " + PrefabLabel(prefab, zdo) + " at " +
                    zdo.GetPosition().ToString() + (player ? " (player property)" : " (loose item)"));
            }
            return plan;
        }

        /// <summary>
        /// The default value has Known false and every other field zero or false, which is what any
        /// unreadable drop returns.
        /// </summary>
        private struct DropFacts
        {
            internal bool Known;
            internal int Stack;
            internal bool Crafter;
            internal bool Custom;
            internal bool Carried;
        }

        /// <summary>
        /// Without stored item data it falls back to the loaded ItemDrop, if the scene has an
        /// instance. Data shorter than two bytes is unknown. Otherwise the first byte is read as
        /// the item version and the rest is loaded with it; only the listed parse exceptions become
        /// an unknown result, and any other exception propagates to the caller.
        /// </summary>
        private static DropFacts ReadDrop(ZDO zdo)
        {
            byte[] bytes = zdo.GetByteArray(ZDOVars.s_itemData, null);
            if (bytes == null)
            {
                ZNetScene scene = ZNetScene.instance;
                ZNetView instance = scene == null ? null : scene.FindInstance(zdo);
                ItemDrop drop = instance == null ? null : instance.GetComponent<ItemDrop>();
                return drop != null && drop.m_itemData != null ? Facts(drop.m_itemData) : default;
            }
            DropFacts known = default;
            if (bytes.Length < 2)
            {
                return known;
            }
            try
            {
                ZPackage package = new ZPackage(bytes);
                Version.Item version = (Version.Item)package.ReadByte();
                ItemDrop.ItemData item = ItemDrop.ItemData.Load(package, version).Item2;
                return item == null ? known : Facts(item);
            }
            catch (Exception error) when (error is ArgumentException || error is System.IO.IOException ||
                error is OverflowException || error is FormatException)
            {
                return known;
            }
        }

        /// <summary>
        /// A crafter counts when either the crafter id is non-zero or a crafter name is set, and
        /// Custom counts when any custom data entry exists.
        /// </summary>
        private static DropFacts Facts(ItemDrop.ItemData item)
        {
            return new DropFacts {
                Known = true, Stack = item.m_stack,
                Crafter = item.m_crafterID != 0L || !string.IsNullOrEmpty(item.m_crafterName),
                Custom = item.m_customData != null && item.m_customData.Count != 0,
                Carried = item.m_pickedUp };
        }

        /// <summary>
        /// Only a drop whose prefab auto-destroys, that IsOldDrop rates as old and that is not a
        /// piece is checked further; every other drop goes to the rules with the first argument
        /// false. For the rest, the live instance must be outside a base, have no player within 25
        /// units, and be neither in tar nor a piece for recent to be true.
        /// </summary>
        private static DungeonHold LooseItemHold(ZDO zdo, ItemDrop prefab, long now, bool zoneLoaded)
        {
            if (!(prefab.m_autoDestroy && DungeonContentsRules.IsOldDrop(zdo.GetLong(ZDOVars.s_spawnTime, 0L), now) && !zdo.GetBool(ZDOVars.s_piece, false)))
            {
                return DungeonContentsRules.LooseItemHold(false, zoneLoaded, false, false);
            }
            ZNetView instance = ZNetScene.instance.FindInstance(zdo);
            ItemDrop drop = instance == null ? null : instance.GetComponent<ItemDrop>();
            bool recent = drop != null && !drop.IsInsideBase() &&
                !Player.IsPlayerInRange(zdo.GetPosition(), 25f) && !drop.InTar() && !drop.IsPiece();
            return DungeonContentsRules.LooseItemHold(true, zoneLoaded, drop != null, recent);
        }

        /// <summary>
        /// Accepts only public chests that are not graves, wagons or root-override containers and
        /// that have at least one default drop entry.
        /// </summary>
        internal static bool IsLootChest(Container chest)
        {
            return chest != null && chest.GetComponent<TombStone>() == null && chest.m_wagon == null &&
                chest.m_rootObjectOverride == null && chest.m_privacy == Container.PrivacySetting.Public &&
                chest.m_defaultItems != null && chest.m_defaultItems.m_drops != null &&
                chest.m_defaultItems.m_drops.Count > 0;
        }

        /// <summary>
        /// InteriorContents stays None unless some interior object holds. The bool flags mark the
        /// reasons found, and Retire is filled only by an interior plan built with retire true.
        /// </summary>
        internal sealed class Plan
        {
            internal DungeonHold InteriorContents;
            internal bool PlayerProperty;
            internal bool LooseItem;
            internal bool OpenChest;
            internal bool WaitingForDrop;
            internal bool WaitingForChestWrites;
            internal readonly List<ZDO> Retire = new List<ZDO>();
            internal readonly List<(ZDO Zdo, byte[] Contents)> Carry = new();
        }

        private static class Patches
        {
            /// <summary>
            /// Runs after DropItem on the owning client. It marks the ZDO of debris prefabs,
            /// matched by the prefab name derived from the object's name, so that BuildSurfacePlan
            /// can tell them apart from other drops.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ItemDrop), "DropItem")]
            private static void MarkInventoryDrop(ItemDrop __result)
            {
                ZNetView view;
                if (__result == null ||
                    !DungeonContentsRules.SiteDebrisPrefab(Utils.GetPrefabName(__result.gameObject.name)) || (view = __result.m_nview) == null ||
                    !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                view.GetZDO().Set(InventoryDropKey, true);
            }

            /// <summary>
            /// Stores the outer values in __state so a nested SpawnLocation restores them. Targets
            /// are looked up even for a location that does not qualify, but BeginGeneration uses
            /// them directly only when _qualifiedLocation is true.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
            private static void BeginLocation(ZoneSystem.ZoneLocation location,
                ZoneSystem.SpawnMode mode, out Tuple<bool, DungeonRoomTargets> __state)
            {
                __state = new Tuple<bool, DungeonRoomTargets>(_qualifiedLocation, _locationTargets);
                _locationTargets = DungeonResetRules.Targets(location.m_prefabName);
                _qualifiedLocation = DungeonReset.Enabled && ZNet.instance.IsServer() &&
                    (mode == ZoneSystem.SpawnMode.Full || mode == ZoneSystem.SpawnMode.Ghost) &&
                    _locationTargets.Enabled;
            }

            /// <summary>
            /// As a finalizer it runs even when SpawnLocation throws, so the flag and targets never
            /// outlive the call.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
            private static void EndLocation(Tuple<bool, DungeonRoomTargets> __state)
            {
                _qualifiedLocation = __state.Item1;
                _locationTargets = __state.Item2;
            }

            /// <summary>
            /// Saves the outer capture list and clears it, so a nested or rejected Generate records
            /// nothing. It accepts only a server, a dungeon-algorithm generator placed in an
            /// interior, Full or Ghost mode, and no DungeonSwap in progress. Outside a qualifying
            /// location a proxy at the origin supplies the targets; with no proxy, or with layout
            /// turned off, nothing is captured.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(DungeonGenerator), "Generate",
                new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
            private static void BeginGeneration(DungeonGenerator __instance, ZoneSystem.SpawnMode mode,
                out List<ZDOID> __state)
            {
                __state = _capture;
                _capture = null;
                Vector3 origin = __instance.transform.position;
                if (DungeonSwap.Busy || !DungeonReset.Enabled || !ZNet.instance.IsServer() ||
                    !Character.InInterior(origin) ||
                    __instance.m_algorithm != DungeonGenerator.Algorithm.Dungeon ||
                    (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost))
                {
                    return;
                }
                DungeonRoomTargets targets = _locationTargets;
                // A generator with no proxy was placed normally and is left alone.
                if (!_qualifiedLocation)
                {
                    ZDO source = DungeonReset.FindProxy(origin);
                    if (source == null)
                    {
                        return;
                    }
                    targets = DungeonReset.Targets(source);
                }
                if (!targets.Layout)
                {
                    return;
                }
                // From here RememberCreated appends every ZDO that Generate creates.
                _capture = new List<ZDOID>();
                _firstTargets = targets;
                _firstRooms = 0;
                // Counting starts at 1 because the game's own seed is the first roll;
                // CheckFirstLayout raises the count with each larger rebuild.
                _firstSeeds = 1;
                _firstChecked = false;
                _firstFault = null;
                _firstMode = mode;
                _firstSteer = DungeonSwap.Enlarge(__instance, targets);
                DungeonSwap.BeginSteering(_firstSteer);
                _firstLayout = Stopwatch.StartNew();
            }

            /// <summary>
            /// When another prefix skipped Generate, __runOriginal is false and nothing is stamped.
            /// The room count comes from the Save check if it ran, otherwise from the steering
            /// object. A layout smaller than the minimum, with no lurker among the captures, gets
            /// GrowKey set on the generator.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(DungeonGenerator), "Generate",
                new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
            private static void FinishGeneration(DungeonGenerator __instance, bool __runOriginal)
            {
                if (!__runOriginal || _capture == null)
                {
                    return;
                }
                ZDO generator = __instance.m_nview.GetZDO();
                WriteMembers(generator, _capture);
                byte[] data = generator.GetByteArray(ZDOVars.s_roomData);
                int rooms = _firstChecked ? _firstRooms
                    : _firstSteer == null ? 0 : _firstSteer.Rooms;
                bool retry = _firstSteer != null &&
                    !DungeonSwapRules.GoodSize(rooms, _firstTargets.Minimum) && !HasLurker(_capture);
                if (retry)
                {
                    generator.Set(GrowKey, true);
                }
                MwLog.Debug("dungeons first layout at " + ZoneSystem.GetZone(generator.GetPosition()).ToString() +
                    " rooms " + rooms.ToString() + " of " + _firstTargets.Minimum.ToString() +
                    (_firstFault == null ? "" : " (the game's own layout; the larger one was rejected: " + _firstFault + ")") +
                    (_firstSeeds > 1 ? " after " + _firstSeeds.ToString() + " seeds" : "") +
                    (retry ? " (more seeds queued)" : "") +
                    " placed " + (data == null || data.Length < 4 ? 0 : BitConverter.ToInt32(data, 0)).ToString() +
                    " objects " + _capture.Count.ToString() + " in " +
                    (_firstLayout == null ? 0L : _firstLayout.ElapsedMilliseconds).ToString() + "ms");
            }

            // The layout computed for the native seed writes nothing until Save.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(DungeonGenerator), "Save")]
            private static void CheckFirstLayout(DungeonGenerator __instance)
            {
                // Runs once per steered generation, and only for the generator that steering is
                // aimed at.
                DungeonSwap.Steering steer = _firstSteer;
                if (steer == null || steer.Native != __instance || _capture == null || _firstChecked)
                {
                    return;
                }
                _firstChecked = true;
                string fault;
                int bestRooms = 0;
                int bestSeed = 0;
                _firstSeeds = 1;
                while (true)
                {
                    try
                    {
                        // Each pass measures the traversable rooms of the current layout and
                        // remembers the best count along with its zero-based roll index: the first
                        // roll, at _firstSeeds 1, is stored as seed 0.
                        _firstRooms = DungeonLayout.Traversable(__instance,
                            DungeonGenerator.m_placedRooms, out fault);
                        if (_firstRooms > bestRooms)
                        {
                            bestRooms = _firstRooms;
                            bestSeed = _firstSeeds - 1;
                        }
                        int next = DungeonSwapRules.NextFirst(_firstRooms, _firstTargets.Minimum,
                            _firstSeeds, bestRooms, bestSeed);
                        // NextFirst returns a negative value to stop; any other value is passed to
                        // RebuildLarger as the next roll.
                        if (next < 0)
                        {
                            break;
                        }
                        // Another roll at the larger size.
                        _firstRooms = 0;
                        _firstSteer = DungeonSwap.RebuildLarger(_firstSteer, _firstTargets, _capture,
                            _firstMode, next);
                    }
                    catch (Exception error)
                    {
                        // Any exception during measuring or rebuilding abandons the larger layout
                        // and records the exception type's name as the fault.
                        _firstRooms = 0;
                        fault = error.GetType().Name;
                        break;
                    }
                    _firstSeeds++;
                }
                // A non-zero room count means the last measured layout is kept. Otherwise the
                // generator is rebuilt with the game's own layout and its placed rooms are counted
                // instead, and a zero count without an exception records the fault as "invalid".
                if (_firstRooms != 0)
                {
                    return;
                }
                _firstFault = fault ?? "invalid";
                try
                {
                    DungeonSwap.RebuildNative(_firstSteer, _capture, _firstMode);
                }
                catch (Exception error)
                {
                    MwLog.Warn("dungeons first layout rebuild " + error.GetType().Name +
                        " " + error.Message);
                }
                _firstRooms = DungeonLayout.Placed(DungeonGenerator.m_placedRooms);
            }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(DungeonGenerator), "Generate",
                new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
            private static void EndGeneration(List<ZDOID> __state)
            {
                // As a finalizer it ends steering and restores the outer capture list even when
                // Generate throws, so that a failed generation cannot keep recording ids into a
                // stale list.
                if (_firstSteer != null)
                {
                    DungeonSwap.EndSteering();
                }
                _firstSteer = null;
                _capture = __state;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(Vector3), typeof(int) })]
            private static void RememberCreated(ZDO __result)
            {
                // Every new ZDO is passed to DungeonSwap, but ids are captured only while a
                // qualifying Generate is running.
                if (__result == null)
                {
                    return;
                }
                DungeonSwap.RememberCreated(__result);
                if (_capture != null)
                {
                    _capture.Add(__result.m_uid);
                }
            }
        }
    }
}
