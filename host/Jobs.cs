// The jobs the example host runs, each on input of its own through the stand-in's patched game
// methods, printing what the plug-in did.
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Dungeons;
using UnityEngine;

/// <summary>
/// Each public job builds its own objects, runs the game calls in a fixed order and prints one
/// console line per state it checks. SetDay and Toggle are shared with the other job classes below,
/// so a job's day and switch settings stay in force for whatever runs after it.
/// </summary>
static class Jobs
{
    /// <summary>Moves world time to the given (fractional) day.</summary>
    internal static void SetDay(double day) => ZNet.instance.m_netTime = day * EnvMan.instance.m_dayLengthSec;
    /// <summary>
    /// Formats each drop pair as name, " x" and count, joined with ", ". For example, (Coins, 30)
    /// becomes "Coins x30".
    /// </summary>
    static string Names(List<KeyValuePair<GameObject, int>> drops) => string.Join(", ", drops.Select(d => d.Key.name + " x" + d.Value));

    /// <summary>
    /// Two bosses die at the same crypt, and each is offered the same list of two reward chests and
    /// thirty coins. The two printed lists can then be compared for a first and a second kill in
    /// one zone. The final line reads the world key for zone (10, 10), the zone the site at (640,
    /// 640) falls in with the game's 64-unit zones (640 / 64 = 10 on both axes).
    /// </summary>
    public static void Reward()
    {
        // The site sits exactly where both bosses are placed, so each kill happens at this
        // location.
        var site = new GameObject("Hildir_crypt").AddComponent<Location>();
        site.transform.position = new Vector3(640, 0, 640);
        // Both prefabs are fetched once, outside the loop, so the two kills offer drops that refer
        // to the same GameObjects.
        var chest = Site.Prefab("chest_hildir1"); var coins = Site.Prefab("Coins");
        for (int kill = 1; kill <= 2; kill++)
        {
            // A fresh boss is made on each pass, so the second kill does not reuse the first one's
            // CharacterDrop.
            var boss = new GameObject("Skeleton_Hildir");
            boss.transform.position = site.transform.position;
            // Health 0 plays a dead boss. RewardJobs uses health 10 for the living case.
            boss.AddComponent<Character>().m_health = 0f;
            var drop = boss.AddComponent<CharacterDrop>();
            drop.m_drops.AddRange(new[] { new KeyValuePair<GameObject, int>(chest, 2), new KeyValuePair<GameObject, int>(coins, 30) });
            // The printed list is whatever GenerateDropList returns once the patched method has
            // run.
            Console.WriteLine($"reward: kill {kill} drops [{Names(drop.GenerateDropList())}]");
        }
        Console.WriteLine("reward: zone key set " + ZoneSystem.instance.GetGlobalKey(DungeonRewardRules.WorldKey(10, 10)));
    }

    /// <summary>
    /// Builds an Amber item with a stack limit of 20 and adds it to the chest prefab's default drop
    /// table with a minimum stack of 2. It then places an instance of the chest at the given point
    /// and returns its Container.
    /// </summary>
    public static Container LootChest(string name, Vector3 at)
    {
        var gem = Site.Prefab("Amber", typeof(ItemDrop));
        gem.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 20;
        // The Contains check keeps repeated calls from registering Amber in ObjectDB more than
        // once.
        if (!ObjectDB.instance.m_items.Contains(gem)) ObjectDB.instance.m_items.Add(gem);
        var prefab = Site.Prefab(name, typeof(ZNetView), typeof(Container));
        prefab.GetComponent<Container>().m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = gem, m_stackMin = 2 });
        // The Container of the new instance is returned, not the prefab's, so changes the job
        // makes stay with this one chest.
        return UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Container>();
    }

    /// <summary>
    /// The chest is emptied on day 3 and opened on days 8 and 13, that is 5 and 10 days later.
    /// Comparing the two stack counts shows on which open it had been filled again.
    /// </summary>
    public static void ChestRefill()
    {
        SetDay(3);
        var chest = LootChest("TreasureChest_meadows", new Vector3(-300, 0, 200));
        Console.WriteLine($"chest refill: {chest.name} starts with {chest.m_inventory.NrOfItems()} stacks");
        // Sender and player id are both passed as 0, so no real peer takes part in the take-all.
        chest.RPC_RequestTakeAll(0, 0);
        // Hover text is joined with '|' in place of newlines so it stays on one console line.
        Console.WriteLine($"chest refill: emptied on day 3, stamp {CyriBex.Dungeons.ChestRefill.Stamp(chest)}, hover '{chest.GetHoverText().Replace('\n', '|')}'");
        SetDay(8); chest.RPC_RequestOpen(0, 0);
        Console.WriteLine($"chest refill: opened on day 8, {chest.m_inventory.NrOfItems()} stacks");
        SetDay(13); chest.RPC_RequestOpen(0, 0);
        Console.WriteLine($"chest refill: opened on day 13, {chest.m_inventory.NrOfItems()} stacks, stamp {CyriBex.Dungeons.ChestRefill.Stamp(chest)}");
    }

    /// <summary>
    /// Takes the first entry with this key on the "dungeons" settings page and casts its setting to
    /// a bool setting. First throws InvalidOperationException when no entry has the key.
    /// </summary>
    internal static CyriBex.Core.Setting<bool> Toggle(string key) => (CyriBex.Core.Setting<bool>)CyriBex.Core.Settings.Pages["dungeons"].Entries.First(e => e.Key == key).Setting;

    /// <summary>
    /// Two rules are checked at day 100. The first is a world chest flagged to destroy itself when
    /// empty. The second is a chest that carries a creator id, which marks it as placed by a
    /// player. Both are then opened with the refill switch off, and again with it on.
    /// </summary>
    public static void ChestRules()
    {
        SetDay(100);
        var chest = LootChest("TreasureChest_blackforest", new Vector3(-400, 0, 200));
        // The flag is set before the emptying, so the game's CheckForChanges finds an empty chest
        // that is marked for destruction.
        chest.m_autoDestroyEmpty = true;
        chest.RPC_RequestTakeAll(0, 0);
        chest.CheckForChanges();
        // The line reports whether the chest's ZDO still exists after the check, and whether the
        // destroy flag still reads true.
        Console.WriteLine($"chest refill: emptied world chest set to destroy when empty, kept {ZDOMan.instance.GetZDO(chest.m_nview.GetZDO().m_uid) != null}, flag back {chest.m_autoDestroyEmpty}");
        var placed = LootChest("piece_chest_wood", new Vector3(-420, 0, 200));
        // Creator 7 is a nonzero id, which is how this chest stands for one a player built.
        placed.m_nview.GetZDO().Set(ZDOVars.s_creator, 7L);
        placed.RPC_RequestTakeAll(0, 0);
        // The switch is turned off before day 110, ten days after the emptying, so the first opens
        // happen while refill is disabled.
        Toggle("chest_refill").Value = false;
        SetDay(110); chest.RPC_RequestOpen(0, 0); placed.RPC_RequestOpen(0, 0);
        Console.WriteLine($"chest refill: toggle off, day 110 world chest {chest.m_inventory.NrOfItems()} stacks");
        // The day is not advanced again; the second pair of opens differs from the first only in
        // the switch being back on.
        Toggle("chest_refill").Value = true;
        chest.RPC_RequestOpen(0, 0); placed.RPC_RequestOpen(0, 0);
        Console.WriteLine($"chest refill: toggle on, world chest {chest.m_inventory.NrOfItems()} stacks, the chest a player placed {placed.m_inventory.NrOfItems()} stacks (stamp {CyriBex.Dungeons.ChestRefill.Stamp(placed)})");
    }

    /// <summary>
    /// Makes a creature prefab and a spawner for it, lets the spawner spawn once, then destroys the
    /// spawned creature's ZDO. A second update lets the spawner see that its creature is gone. The
    /// spawner comes back in that cleared state.
    /// </summary>
    static CreatureSpawner Spawner(string creature, Vector3 at, Action<GameObject> setup = null)
    {
        var prefab = Site.Prefab(creature, typeof(ZNetView), typeof(Character));
        // Setup runs on the prefab before the spawner exists, so every creature the spawner makes
        // carries the change. The boss flag below is set this way.
        setup?.Invoke(prefab);
        var spawner = UnityEngine.Object.Instantiate(Site.Prefab("Spawner_" + creature, typeof(ZNetView), typeof(CreatureSpawner)), at, Quaternion.identity).GetComponent<CreatureSpawner>();
        // A respawn time of 0 means the game's own timer adds no wait between spawns.
        spawner.m_creaturePrefab = prefab; spawner.m_respawnTimeMinuts = 0f;
        spawner.UpdateSpawner();
        var zdos = ZDOMan.instance;
        // The Spawned connection links the spawner's ZDO to its creature's ZDO. Destroying the
        // linked ZDO plays the creature being killed.
        zdos.DestroyZDO(zdos.GetZDO(spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)));
        spawner.UpdateSpawner();
        return spawner;
    }
    /// <summary>
    /// True while the ZDO that the spawner's Spawned link points at still exists.
    /// </summary>
    static bool Spawned(CreatureSpawner spawner) => ZDOMan.instance.GetZDO(spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)) != null;

    /// <summary>
    /// At day 200 four cleared camps are set up: one beside a player-built wall, one that spawns a
    /// boss, a plain one sharing a spawn group, and one whose creature cannot be made. Their stamps
    /// and spawns are then checked with the camp switch off, on, and after the wall is removed.
    /// </summary>
    public static void CampRules()
    {
        SetDay(200);
        // The player stands 30 units from the goblin, boss and skeleton spawners, and about 42
        // from the troll one (√(30² + 30²)).
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = new Vector3(-900, 0, 900);
        var based = Spawner("Goblin", new Vector3(-900, 0, 930));
        var wall = new GameObject("wood_wall").AddComponent<Piece>();
        // Creator 42 marks the wall as player-built. It sits 10 units east of the goblin spawner.
        wall.m_creator = 42; wall.transform.position = based.transform.position + new Vector3(10, 0, 0);
        var boss = Spawner("Bonemass", new Vector3(-930, 0, 900), p => p.GetComponent<Character>().m_boss = true);
        var plain = Spawner("Skeleton", new Vector3(-900, 0, 870));
        // The plain spawner shares a weighted spawn group with a partner whose creature lives.
        var partner = UnityEngine.Object.Instantiate(Site.Prefab("Spawner_Skeleton", typeof(ZNetView), typeof(CreatureSpawner)), new Vector3(-905, 0, 870), Quaternion.identity).GetComponent<CreatureSpawner>();
        // The partner spawns its own creature before it joins the group. Its link is kept in
        // partnerLink so the job can later check it was left alone.
        partner.m_creaturePrefab = plain.m_creaturePrefab; partner.m_respawnTimeMinuts = 0f; partner.UpdateSpawner();
        var partnerLink = partner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        // One Group object is shared by both spawners, and its member list names both of them.
        plain.m_spawnGroup = partner.m_spawnGroup = new CreatureSpawner.Group();
        plain.m_spawnGroup.m_members.AddRange(new[] { plain, partner });
        // A spawner whose creature can't be made this time: its release is undone.
        var broken = Spawner("Troll", new Vector3(-930, 0, 870));
        // The current link is saved so the job can tell afterwards whether the failed respawn
        // replaced it.
        var old = broken.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        // Unlike the prefabs that Spawner builds, this one is given no ZNetView.
        broken.m_creaturePrefab = Site.Prefab("Troll_unmade", typeof(Character));
        Console.WriteLine($"camp respawn: day 200 cleared, stamps: beside a base {CyriBex.Dungeons.CampRespawn.Stamp(based)}, boss {CyriBex.Dungeons.CampRespawn.Stamp(boss)}, plain {CyriBex.Dungeons.CampRespawn.Stamp(plain)}");
        Toggle("respawn_camps").Value = false;
        // With the switch off, each spawner gets an update on day 215, 15 days after clearing.
        SetDay(215); based.UpdateSpawner(); boss.UpdateSpawner(); plain.UpdateSpawner();
        Console.WriteLine($"camp respawn: camps toggled off, day 215 spawned: beside a base {Spawned(based)}, boss {Spawned(boss)}, plain {Spawned(plain)}");
        Toggle("respawn_camps").Value = true;
        // The day stays at 215, so only the switch differs from the updates above.
        based.UpdateSpawner(); boss.UpdateSpawner(); plain.UpdateSpawner();
        Console.WriteLine($"camp respawn: camps on again, spawned: beside a base {Spawned(based)}, boss {Spawned(boss)}, plain {Spawned(plain)} (its group partner kept its own creature {partner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == partnerLink})");
        broken.UpdateSpawner();
        Console.WriteLine($"camp respawn: a due spawner whose creature could not be made keeps its old link {broken.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned) == old} and its stamp {CyriBex.Dungeons.CampRespawn.Stamp(broken)}");
        // Only the wall changes before this last update, so the spawn printed next depends on the
        // base piece being gone.
        UnityEngine.Object.Destroy(wall.gameObject); based.UpdateSpawner();
        Console.WriteLine($"camp respawn: the base piece removed, beside it spawned {Spawned(based)}");
        // The player is removed so later jobs, which make their own players, don't find this one
        // in the scene.
        UnityEngine.Object.Destroy(player.gameObject);
    }

    /// <summary>
    /// A Greydwarf camp spawns, loses its creature on day 20, and is updated again on day 30. The
    /// line prints whether a new creature link replaced the first.
    /// </summary>
    public static void CampRespawn(ZDOMan zdos)
    {
        SetDay(20);
        var creature = Site.Prefab("Greydwarf", typeof(ZNetView), typeof(Character));
        var spawner = UnityEngine.Object.Instantiate(Site.Prefab("Spawner_Greydwarf", typeof(ZNetView), typeof(CreatureSpawner)), new Vector3(900, 0, -900), Quaternion.identity).GetComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = creature; spawner.m_respawnTimeMinuts = 0f;
        var player = new GameObject("Player").AddComponent<Player>();
        // The player stands 30 units east of the spawner.
        player.transform.position = spawner.transform.position + new Vector3(30, 0, 0);
        spawner.UpdateSpawner();
        var first = spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        Console.WriteLine($"camp respawn: first spawn {first}");
        zdos.DestroyZDO(zdos.GetZDO(first));
        // Updating on the same day as the kill gives the spawner the chance to record its stamp
        // before any time passes.
        spawner.UpdateSpawner();
        Console.WriteLine($"camp respawn: creature gone on day 20, stamp {CyriBex.Dungeons.CampRespawn.Stamp(spawner)}");
        // The next update comes ten days after the kill.
        SetDay(30); spawner.UpdateSpawner();
        var second = spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        // A different link means a new creature ZDO was spawned.
        Console.WriteLine($"camp respawn: day 30 spawned {second} (new: {second != first}), stamp {CyriBex.Dungeons.CampRespawn.Stamp(spawner)}");
        UnityEngine.Object.Destroy(player.gameObject);
    }
}

/// <summary>
/// Checks DungeonReward on two points: a drop list generated inside another one, and what its
/// private Given set and _depth counter hold after a new zone's kill and after world shutdown. Both
/// are read by reflection.
/// </summary>
static class RewardJobs
{
    /// <summary>
    /// Set before an outer call, and taken exactly once by Companion.
    /// </summary>
    static CharacterDrop _companion;
    /// <summary>
    /// Holds the inner list Companion produced, so it can be printed after the outer call returns.
    /// </summary>
    static List<KeyValuePair<GameObject, int>> _nested;
    /// <summary>Another plug-in's postfix, generating a companion's list while the outer one is still open.</summary>
    [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    static void Companion() { var inner = _companion; _companion = null; if (inner != null) _nested = inner.GenerateDropList(); }
    /// <summary>
    /// Given and _depth are private statics of DungeonReward, read here by name and reflection.
    /// </summary>
    static readonly System.Reflection.FieldInfo Given = typeof(DungeonReward).GetField("Given", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
    static readonly System.Reflection.FieldInfo Depth = typeof(DungeonReward).GetField("_depth", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

    /// <summary>
    /// Makes a boss with the given health at the Hildir_cave spot. It drops one chest_hildir3.
    /// </summary>
    static CharacterDrop Drop(float health)
    {
        var go = new GameObject("Skeleton_Hildir");
        go.transform.position = new Vector3(-2560, 0, 2560);
        go.AddComponent<Character>().m_health = health;
        var drop = go.AddComponent<CharacterDrop>();
        drop.m_drops.Add(new KeyValuePair<GameObject, int>(Site.Prefab("chest_hildir3"), 1));
        return drop;
    }

    /// <summary>
    /// A companion postfix is patched onto GenerateDropList so that a second list is produced while
    /// the first is still being built. The job then prints both lists and the depth counter, and
    /// tests Given and shutdown.
    /// </summary>
    public static void Nested()
    {
        // The cave is placed at the same point Drop uses, so every boss here belongs to this site.
        new GameObject("Hildir_cave").AddComponent<Location>().transform.position = new Vector3(-2560, 0, 2560);
        var harmony = new HarmonyLib.Harmony("example.companion");
        harmony.Patch(typeof(CharacterDrop).GetMethod(nameof(CharacterDrop.GenerateDropList)), postfix: new HarmonyLib.HarmonyMethod(typeof(RewardJobs), nameof(Companion)));
        // The companion is armed before the outer call, so the postfix's inner call happens during
        // the outer one.
        _companion = Drop(10f);
        // The outer boss has health 10, a living boss.
        var outer = Drop(10f).GenerateDropList();
        Console.WriteLine($"reward: living boss keeps [{string.Join(", ", outer.Select(d => d.Key.name + " x" + d.Value))}], the companion list nested inside it keeps [{string.Join(", ", _nested.Select(d => d.Key.name))}], depth after {Depth.GetValue(null)}");
        // After unpatching, later GenerateDropList calls no longer run Companion.
        harmony.UnpatchAll(harmony.Id);
        var given = (HashSet<string>)Given.GetValue(null);
        // The set's count is taken before the kill so the change can be printed.
        int before = given.Count;
        // Health 0 plays a kill in the cave's zone, the first death there in this run.
        Drop(0f).GenerateDropList();
        Console.WriteLine($"reward: zones granted in memory {before} -> {given.Count} after a kill in a new zone");
        // The counts after ShutDown show what the reward state keeps once the world closes.
        ZDOMan.instance.ShutDown();
        Console.WriteLine($"reward: world shut down, zones granted in memory {given.Count}, depth {Depth.GetValue(null)}");
    }
}

static class GuardJobs
{
    /// <summary>
    /// Makes a networked door object. Its ZDO position matches the transform and it carries the
    /// given owner id.
    /// </summary>
    public static ZNetView Door(Vector3 at, long owner)
    {
        var view = new GameObject("dungeon_door").AddComponent<ZNetView>();
        // The ZDO's position is set as well as the transform's, so both agree on where the door
        // is.
        view.transform.position = at; view.GetZDO().SetPosition(at); view.GetZDO().SetOwner(owner);
        return view;
    }

    /// <summary>Plays this process as client 2 or as server 1 of the routed calls.</summary>
    public static void Role(bool server) { ZNet.instance.m_isServer = server; ZRoutedRpc.instance.m_id = server ? 1 : 2; ZRoutedRpc.instance.m_serverPeerID = 1; }

    /// <summary>
    /// On the server the guard answers at once for a player inside and then outside the site. As a
    /// client it sends a query, which the job routes to the server and routes back. A second query
    /// is answered only after more than five seconds of frames.
    /// </summary>
    public static void Guard(Action frame)
    {
        var site = new GameObject("Crypt2").AddComponent<Location>();
        // m_hasInterior marks the site as one with an interior below the door.
        site.m_hasInterior = true; site.transform.position = new Vector3(1280, 0, -1280);
        // The door sits at interior height 5000. Its owner is 2, the id Role gives the client.
        var door = Door(new Vector3(1280, 5000, -1270), 2);
        var player = new GameObject("Player").AddComponent<Player>();
        // At y 5000 the player is in the interior, 5 units from the site centre.
        player.transform.position = new Vector3(1285, 5000, -1280);
        Role(server: true);
        Console.WriteLine("guard: server, player inside, door blocked " + DungeonGuard.Blocked(door, () => { }));
        // Back at ground level and 20 units south, the player is outside.
        player.transform.position = new Vector3(1285, 0, -1300);
        Console.WriteLine("guard: server, player outside, door blocked " + DungeonGuard.Blocked(door, () => { }));
        Role(server: false);
        // The send count is noted so the client's query is the first message added after this
        // point.
        var rpc = ZRoutedRpc.instance; int sent = rpc.m_sent.Count; bool retried = false;
        // The callback checks Blocked again when it runs; retried is true only if that second
        // check passes.
        Console.WriteLine("guard: client asks, blocked meanwhile " + DungeonGuard.Blocked(door, () => retried = !DungeonGuard.Blocked(door, () => { })));
        var query = rpc.m_sent[sent];
        // The query is delivered as coming from client 2 while in the server role. The handler's
        // reply is the last message sent.
        Role(server: true); rpc.Deliver(query, 2);
        var reply = rpc.m_sent[^1];
        // The reply is delivered to the client as coming from server peer 1.
        Role(server: false); rpc.Deliver(reply, 1);
        // Args[2] of the reply is printed as the clear flag.
        Console.WriteLine($"guard: {query.Method} answered by {reply.Method} clear={reply.Args[2]}, retried and passed {retried}");
        retried = false;
        // A fresh query whose callback records whether it ran at all.
        DungeonGuard.Blocked(door, () => retried = true);
        query = rpc.m_sent[^1];
        // The 6-second step between the two frames passes the five seconds the printed line refers
        // to.
        frame(); UnityEngine.Time.Advance(6f); frame();
        Role(server: true); rpc.Deliver(query, 2); reply = rpc.m_sent[^1];
        Role(server: false); rpc.Deliver(reply, 1);
        Console.WriteLine("guard: a reply after five seconds finds its query dropped, retried " + retried);
        // The server role is restored for the jobs that follow.
        Role(server: true);
        UnityEngine.Object.Destroy(player.gameObject);
    }

    /// <summary>
    /// The three lines check DungeonRoutes against a table where Job_B is taken, then an empty
    /// table, then a Job_B entry replaced after attaching.
    /// </summary>
    public static void Routes()
    {
        // A new ZRoutedRpc becomes the global instance, so later jobs that read
        // ZRoutedRpc.instance use this one.
        var rpc = new ZRoutedRpc(); ZRoutedRpc.instance = rpc;
        var routes = new DungeonRoutes();
        var mine = new RoutedMethod<int, int>((_, _, _) => { });
        routes.Add("Job_A", mine); routes.Add("Job_B", new RoutedMethod<int, int>((_, _, _) => { }));
        // Filling Job_B's hash slot ahead of time makes the first attach collide.
        rpc.m_functions["Job_B".GetStableHashCode()] = new RoutedMethod<int, int>((_, _, _) => { });
        // The table size shows whether the failed attach left Job_A behind.
        Console.WriteLine($"routes: with Job_B taken attach={routes.TryAttach(rpc)}, table holds {rpc.m_functions.Count}");
        rpc.m_functions.Clear();
        Console.WriteLine($"routes: free table attach={routes.TryAttach(rpc)}, table holds {rpc.m_functions.Count}");
        var other = new RoutedMethod<int, int>((_, _, _) => { });
        // After a successful attach, Job_B's slot is given a handler DungeonRoutes did not add.
        // The printed flag shows whether Detach removes it.
        rpc.m_functions["Job_B".GetStableHashCode()] = other;
        routes.Detach(rpc);
        Console.WriteLine($"routes: after detach table holds {rpc.m_functions.Count}, the replaced Job_B kept {rpc.m_functions.ContainsValue(other)}");
    }
}

static class SiteJobs
{
    /// <summary>
    /// On day 30 a site is placed at zone (5, 5) with seed 1234. The job prints its reset record
    /// and how many objects carry its generator's generation stamp. The proxy it returns is passed
    /// to later jobs.
    /// </summary>
    public static LocationProxy Reset()
    {
        Jobs.SetDay(30);
        var proxy = Site.Place(new Vector2s(5, 5), 1234);
        var zdo = proxy.m_nview.GetZDO();
        // TryRead's result is not checked; the record is printed as read.
        DungeonReset.TryRead(zdo, out var record);
        Console.WriteLine($"reset: proxy {zdo.m_uid} enrolled, last day {record.LastDay}, due day {record.DueDay}, hold {record.Hold}");
        // The generator is looked for 5000 units above the proxy, at interior height.
        var generator = DungeonReset.FindGenerator(proxy.transform.position + new Vector3(0, 5000, 0));
        long generation = generator.GetLong("cyribex.dungeons.reset.generation".GetStableHashCode());
        // Scans every ZDO by id and counts those whose origin key equals the generator's
        // generation.
        int stamped = ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetLong("cyribex.dungeons.reset.origin".GetStableHashCode()) == generation);
        Console.WriteLine($"contents: generator {generator.m_uid} generation {generation}, {stamped} objects carry it, rooms {generator.GetInt(ZDOVars.s_rooms)}");
        return proxy;
    }
}

static class SwapJobs
{
    static readonly System.Reflection.FieldInfo Job = typeof(DungeonSwap).GetField("_job", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
    /// <summary>Runs the server's daily pass on the given day, then frames until no reset job is left.</summary>
    public static int RunDay(int day, int frames = 2000)
    {
        // The day is set first, so the time sent next carries the new day.
        Jobs.SetDay(day);
        ZNet.instance.SendNetTime();
        int ran = 0;
        // Each frame advances 1/60 s and runs ZNet.Update. The loop runs at least once and stops
        // when _job is null or after the frame cap. The default of 2000 frames is about 33 s of
        // game time.
        do { Time.Advance(1f / 60f); ZNet.instance.Update(); ran++; } while (Job.GetValue(null) != null && ran < frames);
        // The result equals the cap when the job never finished.
        return ran;
    }

    /// <summary>
    /// Runs daily ticks from the given day until the site's generator is replaced (at most 60
    /// ticks), and returns the day it was. A tick renews one due site, so ticks repeat on a day; a
    /// renewal whose candidates do not beat the game's own layout waits for the next day.
    /// </summary>
    public static int RenewedOn(LocationProxy site, int day)
    {
        // Interior height above the site, where the generator is found.
        var inside = site.transform.position + new Vector3(0, 5000, 0);
        var generator = DungeonReset.FindGenerator(inside);
        // The loop ends once the generator found there differs from the first, or after 60 ticks.
        for (int tick = 0; tick < 60 && DungeonReset.FindGenerator(inside) == generator; tick++)
        {
            // Only a pending retry moves to the next day; otherwise the same day runs again. For
            // example, from day 50 two ticks with nothing pending both run day 50, while a pending
            // retry runs day 51.
            if (DungeonSwap.RetryPending(site.m_nview.GetZDO(), day)) day++;
            RunDay(day);
        }
        // When 60 ticks pass unchanged, the last day tried is returned.
        return day;
    }

    /// <summary>
    /// Runs the daily pass on day 39 and then day 40, 9 and 10 days after Reset placed the site on
    /// day 30. The generator is compared before and after.
    /// </summary>
    public static void Swap(LocationProxy proxy)
    {
        var player = new GameObject("Player").AddComponent<Player>();
        // The player stands far from the site, at (-3000, -3000).
        player.transform.position = new Vector3(-3000, 0, -3000);
        Player.m_localPlayer = player;
        var inside = proxy.transform.position + new Vector3(0, 5000, 0);
        var before = DungeonReset.FindGenerator(inside);
        int frames = RunDay(39);
        Console.WriteLine($"swap: day 39 not due, generator {before.m_uid} kept ({frames} frames)");
        frames = RunDay(40);
        var after = DungeonReset.FindGenerator(inside);
        DungeonReset.TryRead(proxy.m_nview.GetZDO(), out var record);
        // The ?. guards cover a day-40 lookup that finds no generator.
        Console.WriteLine($"swap: day 40 due, generator {before.m_uid} -> {after?.m_uid} with {after?.GetInt(ZDOVars.s_rooms)} rooms in {frames} frames, old record gone {ZDOMan.instance.GetZDO(before.m_uid) == null}, next due day {record.DueDay}");
    }
}

static class FenceJobs
{
    /// <summary>Holds the swap's save fence as a rebuild does, and calls the game's save and replication meanwhile.</summary>
    public static void Fence()
    {
        // SaveFence is a private static of DungeonSwap, read by reflection.
        var fence = (DungeonSaveFence)typeof(DungeonSwap).GetField("SaveFence", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        // The list is cleared so its count reflects only the saves asked for below.
        var saves = ZNet.instance.m_saves; saves.Clear();
        var peer = new ZDOMan.ZDOPeer { m_peer = new ZNetPeer { m_uid = 9 } };
        var change = ZDOMan.instance.CreateNewZDO(new Vector3(2000, 0, 2000), "Pickable_Item".GetStableHashCode());
        // A new ZDO is queued as a client change, so replication has something to send.
        ZDOMan.instance.m_clientChangeQueue.Add(change.m_uid);
        // Three saves (async, sync, async), one replication pass and one snapshot are asked for
        // while the fence is open.
        fence.Begin();
        ZNet.instance.SaveWorld(false); ZNet.instance.SaveWorld(true); ZNet.instance.SaveWorld(false);
        ZDOMan.instance.SendZDOs(peer, true);
        string snapshot;
        // PrepareSave may throw InvalidOperationException; its message is printed in place of the
        // snapshot.
        try { ZDOMan.instance.PrepareSave(); snapshot = "taken"; } catch (InvalidOperationException e) { snapshot = "refused: " + e.Message; }
        Console.WriteLine($"swap: during a rebuild 3 saves asked, {saves.Count} ran; replication sent {peer.m_zdos.Count}; snapshot {snapshot}");
        // Complete gets a save callback that passes each replayed save's sync flag to SaveWorld.
        // The printed order shows which saves were replayed.
        fence.Complete(() => { }, sync => ZNet.instance.SaveWorld(sync));
        ZDOMan.instance.SendZDOs(peer, true);
        Console.WriteLine($"swap: after it, saves replayed [{string.Join(", ", saves.Select(sync => sync ? "sync" : "async"))}], replication sent {peer.m_zdos.Count}, busy {DungeonSwap.Busy}");
    }
}

static class ReturnJobs
{
    /// <summary>
    /// Spawns a player at the point with the given prefab, records its position and teleport
    /// cooldown, and destroys it, so no player is left behind.
    /// </summary>
    static string Spawn(Vector3 at, GameObject prefab = null)
    {
        Game.instance.m_playerPrefab = prefab;
        var player = Game.instance.SpawnPlayer(at);
        var line = $"at {player.transform.position}, cooldown {player.m_teleportCooldown}";
        UnityEngine.Object.Destroy(player.gameObject);
        return line;
    }

    public static void Return(LocationProxy proxy)
    {
        var site = proxy.transform.position;
        // Three spawns are tried: 100 units above interior height, where there is no room; in the
        // entrance room, 4 units from the centre; and on the surface.
        Console.WriteLine("return: spawn inside, no room there -> " + Spawn(site + new Vector3(20, 5100, 20)));
        Console.WriteLine("return: spawn inside the entrance room -> " + Spawn(site + new Vector3(0, 5000, 4)));
        Console.WriteLine("return: spawn on the surface -> " + Spawn(site + new Vector3(40, 0, 40)));
        // A player already teleporting refuses the move, and keeps its own cooldown.
        var busy = new GameObject("Player").AddComponent<Player>();
        // The busy player starts with a 0.5 s cooldown, so the printed cooldown shows whether the
        // move changed it.
        busy.m_teleporting = true; busy.m_teleportCooldown = 0.5f;
        // The busy player is taken out of the list GetAllPlayers returns, so it is used only as
        // the prefab passed below.
        Player.GetAllPlayers().Remove(busy);
        Console.WriteLine("return: spawn inside while teleporting -> " + Spawn(site + new Vector3(20, 5100, 20), busy.gameObject));
        // The prefab is reset so later spawns use no set prefab.
        Game.instance.m_playerPrefab = null;
    }
}

static class OccupancyJobs
{
    static readonly int AwayKey = "cyribex.dungeons.reset.away".GetStableHashCode();
    /// <summary>
    /// Decodes the proxy's away bytes and joins the ids with commas.
    /// </summary>
    public static string Away(ZDO proxy) => string.Join(",", DungeonOccupancyRules.ReadAway(proxy.GetByteArray(AwayKey)));

    /// <summary>
    /// One character (7007) leaves inside the site through a disconnect, comes back inside on a new
    /// connection, and then moves outside. After that the host logs out inside and comes back
    /// outside. Each step prints the proxy's away list.
    /// </summary>
    public static void Occupancy(LocationProxy site)
    {
        var proxy = site.m_nview.GetZDO();
        var inside = site.transform.position + new Vector3(0, 5000, 4);
        // Peer 77 carries character 7007 and is placed inside the entrance room.
        var peer = Site.Peer(77, 7007, inside);
        ZNet.instance.Disconnect(peer);
        Console.WriteLine($"occupancy: peer 77 disconnected inside, away on the proxy [{Away(proxy)}], reset held {DungeonOccupancy.HasAway(proxy)}");
        // A new connection, 78, with the same character 7007 plays the same player returning.
        var back = Site.Peer(78, 7007, inside);
        ZNet.instance.RPC_ServerSyncedPlayerData(back.m_rpc, new ZPackage());
        Console.WriteLine($"occupancy: back inside [{Away(proxy)}]");
        // The reference position and the character's ZDO are both moved outside, so the two agree.
        back.m_refPos = site.transform.position + new Vector3(30, 0, 30);
        ZDOMan.instance.GetZDO(back.m_characterID).SetPosition(back.m_refPos);
        ZNet.instance.RPC_ServerSyncedPlayerData(back.m_rpc, new ZPackage());
        Console.WriteLine($"occupancy: character and reference outside [{Away(proxy)}]");
        // The peer is taken out of the list without a disconnect, so no second departure is
        // recorded.
        ZNet.instance.m_peers.Remove(back);
        var local = new GameObject("Player").AddComponent<Player>();
        local.m_playerID = 8008; local.transform.position = inside; Player.m_localPlayer = local;
        // m_shuttingDown is set only around the profile save to play a logout, then cleared so
        // later jobs don't see a shutting-down game.
        Game.instance.m_shuttingDown = true;
        Game.instance.SavePlayerProfile(true);
        Game.instance.m_shuttingDown = false;
        Console.WriteLine($"occupancy: host logged out inside [{Away(proxy)}]");
        local.transform.position = site.transform.position + new Vector3(30, 0, 30);
        // Sending net time is the tick after which the away list is read again.
        ZNet.instance.SendNetTime();
        Console.WriteLine($"occupancy: host back outside, net time tick [{Away(proxy)}]");
        UnityEngine.Object.Destroy(local.gameObject);
    }
}

static class ExitJobs
{
    public static void Exit(LocationProxy site)
    {
        // The exit is the first teleport child whose position counts as interior.
        var exit = site.GetComponentsInChildren<Teleport>().First(t => Character.InInterior(t.transform.position));
        // Server peer 1 is registered with both ZNet and ZDOMan, so the client's syncs have a
        // target.
        var server = new ZNetPeer { m_uid = 1, m_server = true };
        ZNet.instance.m_peers.Add(server);
        ZDOMan.instance.m_peers.Add(new ZDOMan.ZDOPeer { m_peer = server });
        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        // The player stands 1 unit from the exit with a 10 s cooldown.
        player.transform.position = exit.transform.position + new Vector3(1, 0, 0); player.m_teleportCooldown = 10f;
        GuardJobs.Role(server: false);
        // Three new ZDOs near the exit are queued as client changes made in the interior.
        for (int i = 0; i < 3; i++) ZDOMan.instance.m_clientChangeQueue.Add(ZDOMan.instance.CreateNewZDO(exit.transform.position + new Vector3(i, 0, 2), "Pickable_Item".GetStableHashCode()).m_uid);
        bool used = exit.Interact(player, false, false);
        Console.WriteLine($"admission: client leaves through the exit -> used {used}, on the surface {!Character.InInterior(player.transform.position)}, 3 interior changes queued");
        // Four player-data syncs in a row, each printing whether a message went out and how many
        // changes remain queued.
        for (int sync = 1; sync <= 4; sync++)
        {
            int sent = server.m_rpc.m_sent.Count;
            ZNet.instance.SendServerSyncPlayerData(server);
            Console.WriteLine($"admission: player-data sync {sync}: sent {server.m_rpc.m_sent.Count > sent}, changes still queued {ZDOMan.instance.m_clientChangeQueue.Count}");
        }
        GuardJobs.Role(server: true);
        // Roles and peer lists are restored for later jobs.
        ZNet.instance.m_peers.Remove(server); ZDOMan.instance.m_peers.Clear();
        UnityEngine.Object.Destroy(player.gameObject);
    }
}

static class UnknownJobs
{
    /// <summary>
    /// UnknownDeadlines is a private static of DungeonOccupancy, counted through ICollection.
    /// </summary>
    static readonly System.Reflection.FieldInfo Deadlines = typeof(DungeonOccupancy).GetField("UnknownDeadlines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
    static int Tracked => ((System.Collections.ICollection)Deadlines.GetValue(null)).Count;

    public static void Unknown(LocationProxy site)
    {
        var proxy = site.m_nview.GetZDO();
        var inside = site.transform.position + new Vector3(0, 5000, 4);
        // The peer carries only an id and a reference position, and is not in m_peers.
        ZNet.instance.Disconnect(new ZNetPeer { m_uid = 90, m_refPos = inside });
        Console.WriteLine($"occupancy: an unidentified peer left inside, away on the proxy [{OccupancyJobs.Away(proxy)}], deadlines tracked {Tracked}, reset held {DungeonOccupancy.HasAway(proxy)}");
        // Time jumps Interval + 1 whole days, converted to seconds with the day length.
        ZNet.instance.m_netTime += (DungeonReset.Interval + 1) * (double)EnvMan.instance.m_dayLengthSec;
        ZNet.instance.SendNetTime();
        Console.WriteLine($"occupancy: {DungeonReset.Interval + 1} days later, away [{OccupancyJobs.Away(proxy)}], deadlines tracked {Tracked}");
        // A second unidentified peer leaves before shutdown, so the count can be compared across
        // ShutDown.
        ZNet.instance.Disconnect(new ZNetPeer { m_uid = 91, m_refPos = inside });
        int before = Tracked;
        ZDOMan.instance.ShutDown();
        Console.WriteLine($"occupancy: world shut down, deadlines tracked {before} -> {Tracked}");
    }
}

static class AdmissionJobs
{
    public static void Admission(LocationProxy site)
    {
        // The entrance is the first teleport child whose position is not interior.
        var door = site.GetComponentsInChildren<Teleport>().First(t => !Character.InInterior(t.transform.position));
        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        // Each attempt resets the player 1 unit from the entrance with a 10 s cooldown, because a
        // successful use moves the player.
        void Stand() { player.transform.position = door.transform.position + new Vector3(1, 0, 0); player.m_teleportCooldown = 10f; }
        Stand();
        GuardJobs.Role(server: true);
        // As the server, the host uses the entrance directly.
        bool used = door.Interact(player, false, false);
        Console.WriteLine($"admission: host uses the entrance -> used {used}, inside {Character.InInterior(player.transform.position)}");
        Stand();
        GuardJobs.Role(server: false);
        var rpc = ZRoutedRpc.instance;
        used = door.Interact(player, false, false);
        // The client's use leaves a request as the last sent message. Args[1] is printed as its
        // token.
        var request = rpc.m_sent[^1];
        Console.WriteLine($"admission: client uses it -> used {used}, sent {request.Method} token {request.Args[1]}");
        GuardJobs.Role(server: true);
        // Peer 2, with character 2002, is registered at the player's spot, so the request comes
        // from someone at the entrance.
        Site.Peer(2, 2002, player.transform.position);
        rpc.Deliver(request, 2);
        var reply = rpc.m_sent[^1];
        GuardJobs.Role(server: false);
        // Delivering the reply from server 1 lets the client replay the use.
        rpc.Deliver(reply, 1);
        Console.WriteLine($"admission: server answers {reply.Method} granted {reply.Args[2]}; replayed, inside {Character.InInterior(player.transform.position)}");
        // Five seconds pass before the next attempt.
        Stand(); UnityEngine.Time.Advance(5f);
        door.Interact(player, false, false);
        request = rpc.m_sent[^1];
        GuardJobs.Role(server: true);
        // Peer 3 is 200 units off on both axes, about 283 units from the site.
        Site.Peer(3, 3003, site.transform.position + new Vector3(200, 0, 200));
        // The same request is credited to peer 3, so the server judges a sender far from the
        // entrance.
        rpc.Deliver(request, 3);
        reply = rpc.m_sent[^1];
        GuardJobs.Role(server: false);
        rpc.Deliver(reply, 1);
        Console.WriteLine($"admission: a request from a peer far from the entrance is granted {reply.Args[2]}; inside {Character.InInterior(player.transform.position)}");
        GuardJobs.Role(server: true);
        var id = site.m_nview.GetZDO().m_uid;
        Console.WriteLine($"admission: reservations hold the site {DungeonAdmission.Blocks(id)}");
        // Disconnect runs over a copy of the peer list.
        foreach (var peer in ZNet.instance.m_peers.ToArray()) ZNet.instance.Disconnect(peer);
        player.transform.position = site.transform.position + new Vector3(40, 0, 40);
        // The host stands outside while 13 seconds pass, and net time is sent once after that.
        UnityEngine.Time.Advance(13f);
        ZNet.instance.SendNetTime();
        Console.WriteLine($"admission: peers departed and the host's lease ended outside, site held {DungeonAdmission.Blocks(id)}, departed holder recorded away {DungeonOccupancy.HasAway(site.m_nview.GetZDO())}");
        UnityEngine.Object.Destroy(player.gameObject);
    }
}

static class SweepJobs
{
    /// <summary>
    /// A socket that always reports connected, so the sweep's requester looks online.
    /// </summary>
    sealed class Connected : ISocket { public bool IsConnected() => true; }

    /// <summary>Frames until the sweep ends, printing each new status line of the dialog.</summary>
    static void Run(CyriBex.UI.KitDialog dialog)
    {
        // Null means no line has been printed yet, which keeps the loop going until the first one.
        string last = null;
        // The loop is capped at 20000 frames, about 333 s at 1/60 s each.
        for (int frame = 0; frame < 20000 && (DungeonSweep.Active || last == null); frame++)
        {
            // Only changed lines are printed.
            if (dialog.Texts[0].text != last) Console.WriteLine("sweep: dialog line '" + (last = dialog.Texts[0].text) + "'");
            Time.Advance(1f / 60f); ZNet.instance.Update();
        }
        // Prints the line the dialog shows after the last frame, if it changed.
        if (dialog.Texts[0].text != last) Console.WriteLine("sweep: dialog line '" + dialog.Texts[0].text + "'");
    }

    /// <summary>
    /// The reset_all button is used twice by the host, once run to the end and once cancelled at
    /// once. The same request is then sent by a remote peer, first without admin rights, then with
    /// them, then cancelled.
    /// </summary>
    public static void Sweep()
    {
        GuardJobs.Role(server: true);
        // The button is searched across all settings pages.
        var button = CyriBex.Core.Settings.Pages.Values.SelectMany(p => p.Buttons).First(b => b.Key == "reset_all");
        Player.m_localPlayer = null;
        Console.WriteLine($"sweep: button shown without a local player {button.Visible}");
        var player = new GameObject("Player").AddComponent<Player>(); Player.m_localPlayer = player;
        player.transform.position = new Vector3(-3000, 0, -3000);
        Console.WriteLine($"sweep: button shown to the host {button.Visible}");
        // Clicking opens the dialog, which Kit.Current then holds.
        button.Click();
        var dialog = CyriBex.UI.Kit.Current;
        Console.WriteLine($"sweep: dialog '{dialog.Title}' buttons [{string.Join(", ", dialog.Buttons.Select(b => b.Label))}]");
        dialog.Buttons.First(b => b.Primary).Click();
        Run(dialog);
        Console.WriteLine($"sweep: button now labelled {dialog.Buttons[0].Label}");
        // Clicks the first button, whose label was printed just above.
        dialog.Buttons[0].Click();
        button.Click(); dialog = CyriBex.UI.Kit.Current;
        dialog.Buttons.First(b => b.Primary).Click();
        // Cancels right after confirming, before any frame runs.
        dialog.Buttons[0].Click();
        Console.WriteLine("sweep: cancelled at once");
        Run(dialog);
        dialog.Buttons[0].Click();
        var rpc = ZRoutedRpc.instance;
        var peer = Site.Peer(4, 4004, new Vector3(-2900, 0, -2900));
        // Peer 4 is named "guest", which is not yet on the admin list.
        peer.m_socket = new Connected(); peer.m_rpc.m_hostName = "guest";
        int sent = rpc.m_sent.Count;
        // The request targets peer 1 and is delivered as coming from peer 4. Its second argument
        // is false here and true in the cancel below.
        rpc.Deliver((1, "MW_Dungeons_ResetAll", new object[] { 7, false }), 4);
        // The reply count is taken from the send count noted before delivery.
        Console.WriteLine($"sweep: request from non-admin peer 4 -> running {DungeonSweep.Active}, replies {rpc.m_sent.Count - sent}");
        // Adding "guest" to the admin list is the only change before the second request.
        ZNet.instance.m_adminList.Add("guest");
        rpc.Deliver((1, "MW_Dungeons_ResetAll", new object[] { 7, false }), 4);
        var status = rpc.m_sent[^1];
        Console.WriteLine($"sweep: request from admin peer 4 -> running {DungeonSweep.Active}, {status.Method} to {status.Target} [{string.Join(", ", status.Args)}]");
        rpc.Deliver((1, "MW_Dungeons_ResetAll", new object[] { 7, true }), 4);
        // Frames run until the sweep ends, capped at 20000.
        for (int frame = 0; frame < 20000 && DungeonSweep.Active; frame++) { Time.Advance(1f / 60f); ZNet.instance.Update(); }
        status = rpc.m_sent[^1];
        Console.WriteLine($"sweep: peer 4 cancels -> running {DungeonSweep.Active}, last {status.Method} [{string.Join(", ", status.Args)}]");
        ZNet.instance.m_peers.Remove(peer);
        UnityEngine.Object.Destroy(player.gameObject);
    }
}

static class MapJobs
{
    /// <summary>
    /// The server looks up a note before and after Send, and again for a pin 30 units off. A client
    /// then asks, and the server's answer is routed back to it.
    /// </summary>
    public static void Notes(LocationProxy site)
    {
        // The pin is 5 units from the site (√(3² + 4²) = 5).
        var pin = site.transform.position + new Vector3(3, 0, 4);
        GuardJobs.Role(server: true);
        // Forget clears what was known, so the first lookup starts empty.
        DungeonMapNotes.Forget();
        var first = DungeonMapNotes.Note(pin.x, pin.z);
        DungeonMapNotes.Send();
        var note = DungeonMapNotes.Note(pin.x, pin.z);
        Console.WriteLine($"map notes: server, first look '{first.Line}', after Send '{note.Line}' for proxy {note.UserId}:{note.LocalId}");
        Console.WriteLine($"map notes: server, a pin 30 units off '{DungeonMapNotes.Note(pin.x + 30, pin.z).Line}'");
        var server = new ZNetPeer { m_uid = 1, m_server = true }; var client = new ZNetPeer { m_uid = 2 };
        // Server 1 and client 2 are registered so the routed ask and answer have peers.
        ZNet.instance.m_peers.AddRange(new[] { server, client });
        var rpc = ZRoutedRpc.instance;
        GuardJobs.Role(server: false);
        // The client forgets and 3 seconds pass before it asks.
        DungeonMapNotes.Forget(); Time.Advance(3f);
        DungeonMapNotes.Note(pin.x, pin.z); DungeonMapNotes.Send();
        var ask = rpc.m_sent[^1];
        // The ask is delivered from client 2 in the server role; the answer comes back from server
        // 1.
        GuardJobs.Role(server: true); rpc.Deliver(ask, 2);
        var answer = rpc.m_sent[^1];
        GuardJobs.Role(server: false); rpc.Deliver(answer, 1);
        Console.WriteLine($"map notes: client asks {ask.Method}, server answers {answer.Method}, line '{DungeonMapNotes.Note(pin.x, pin.z).Line}'");
        GuardJobs.Role(server: true);
        // The two peers are removed for later jobs.
        ZNet.instance.m_peers.Remove(server); ZNet.instance.m_peers.Remove(client);
    }
}

static class HoldJobs
{
    /// <summary>
    /// Hover text on one line, with '|' for newlines.
    /// </summary>
    static string Hover(Teleport door) => door.GetHoverText().Replace('\n', '|');

    /// <summary>
    /// The entrance is the first teleport child outside the interior.
    /// </summary>
    static Teleport Door(LocationProxy site) => site.GetComponentsInChildren<Teleport>().First(t => !Character.InInterior(t.transform.position));

    public static void Countdown(LocationProxy site)
    {
        // Hover text is printed on day 40 and at 48.25 and 49.5, a quarter and a half day into
        // days 48 and 49.
        foreach (var day in new[] { 40.0, 48.25, 49.5 }) { Jobs.SetDay(day); Console.WriteLine($"hover: day {day} '{Hover(Door(site))}'"); }
        Jobs.SetDay(40);
        // A surface site at zone (-7, -7), with the player 5 units off on each axis.
        var fortress = Site.Surface(new Vector2s(-7, -7));
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = fortress.transform.position + new Vector3(5, 0, 5); Player.m_localPlayer = player;
        var hud = new GameObject("Hud").AddComponent<Hud>();
        // The crosshair update is what fills m_hoverName, which is printed next.
        hud.UpdateCrosshair(player, 0f);
        Console.WriteLine($"hover: standing in a surface site, crosshair '{hud.m_hoverName.text}'");
        UnityEngine.Object.Destroy(player.gameObject);
    }

    /// <summary>
    /// On day 50 the site is due while a departed player is away. That player returns outside, and
    /// the job ticks until the site renews. It then prints hover text for written hold states and
    /// checks owner handling with reset_layouts off and on. It returns a second site placed while
    /// the switch was off.
    /// </summary>
    public static LocationProxy Hold(LocationProxy site)
    {
        var door = Door(site);
        var zdo = site.m_nview.GetZDO();
        var inside = site.transform.position + new Vector3(0, 5000, 0);
        var player = new GameObject("Player").AddComponent<Player>();
        // The local player stands far away, so it doesn't hold the site.
        player.transform.position = new Vector3(-3000, 0, -3000); Player.m_localPlayer = player;
        var before = DungeonReset.FindGenerator(inside);
        SwapJobs.RunDay(50);
        DungeonReset.TryRead(zdo, out var record);
        Console.WriteLine($"reset: day 50 due, a departed player away -> hold {record.Hold}, generator kept {DungeonReset.FindGenerator(inside) == before}, hover '{Hover(door)}'");
        // Peer 5 carries character 2002, the peer admitted earlier, and is now 300 units off on
        // each axis.
        var peer = Site.Peer(5, 2002, site.transform.position + new Vector3(300, 0, 300));
        ZNet.instance.RPC_ServerSyncedPlayerData(peer.m_rpc, new ZPackage());
        // Each tick drains one due site; the surface site the sweep marked due may go first.
        SwapJobs.RenewedOn(site, 50);
        DungeonReset.TryRead(zdo, out record);
        Console.WriteLine($"reset: the player came back outside, recheck -> hold {record.Hold}, generator renewed {DungeonReset.FindGenerator(inside) != before}, next due day {record.DueDay}");
        ZNet.instance.m_peers.Remove(peer);
        // Each write swaps in one hold or due day just for the hover line that follows.
        DungeonReset.Write(zdo, new DungeonRecord(record.LastDay, record.DueDay, DungeonHold.Paused, record.Layout));
        Console.WriteLine($"hover: paused '{Hover(door)}'");
        DungeonReset.Write(zdo, new DungeonRecord(record.LastDay, 50, DungeonHold.Occupied, record.Layout));
        Console.WriteLine($"hover: past due and occupied '{Hover(door)}'");
        DungeonReset.Write(zdo, new DungeonRecord(record.LastDay, 50, DungeonHold.None, record.Layout));
        Console.WriteLine($"hover: past due '{Hover(door)}'");
        // The real record is written back.
        DungeonReset.Write(zdo, record);
        // With the switch on, the client takes the proxy; the owner is printed.
        zdo.SetOwner(2);
        Console.WriteLine($"reset: toggle on, a client takes the proxy -> owner {zdo.GetOwner()}");
        var toggle = Jobs.Toggle("reset_layouts");
        toggle.Value = false;
        // The same ownership change is repeated with the switch off.
        zdo.SetOwner(2);
        // A second site at zone (-6, 4), seed 99, is placed while the switch is off.
        var other = Site.Place(new Vector2s(-6, 4), 99);
        before = DungeonReset.FindGenerator(inside);
        SwapJobs.RunDay(80);
        Console.WriteLine($"reset: toggle off, owner {zdo.GetOwner()}, new site enrolled {DungeonReset.TryRead(other.m_nview.GetZDO(), out _)}, day 80 generator kept {DungeonReset.FindGenerator(inside) == before}, hover '{Hover(door)}'");
        toggle.Value = true;
        // The visit comes on day 80 with the switch back on.
        Jobs.SetDay(80); DungeonReset.Visit(site.transform.position);
        Console.WriteLine($"reset: toggle on again, visited proxy owner {zdo.GetOwner()}");
        UnityEngine.Object.Destroy(player.gameObject);
        return other;
    }
}

static class ContentsJobs
{
    /// <summary>A site whose generator zone only fits a few rooms: its first layout stays below the goal.</summary>
    public static void Small()
    {
        // The crypt prefab's generator zone is shrunk to 34 × 64 × 34 only while this site is
        // placed, and is restored right after so later sites use the normal size.
        var generator = Site.Crypt().m_prefab.Asset.GetComponentInChildren<DungeonGenerator>();
        var size = generator.m_zoneSize;
        generator.m_zoneSize = new Vector3(34, 64, 34);
        var site = Site.Place(new Vector2s(8, -5), 77);
        generator.m_zoneSize = size;
        var placed = DungeonReset.FindGenerator(site.transform.position + new Vector3(0, 5000, 0));
        DungeonReset.TryRead(site.m_nview.GetZDO(), out var record);
        // Prints the playable rooms of the first layout, its growth flag, and its due day and
        // manual flag.
        Console.WriteLine($"contents: a first layout in a small zone has {DungeonLayout.Playable(DungeonLayout.Read(placed))} playable rooms; marked for growth {placed.GetBool(DungeonContents.GrowKey)}, due day {record.DueDay} (manual {record.Manual})");
    }

    static readonly int GenerationKey = "cyribex.dungeons.reset.generation".GetStableHashCode();
    /// <summary>
    /// Sums up a plan as its interior, property, loose-item and open-chest flags plus how many
    /// objects it retires.
    /// </summary>
    static string Holds(DungeonContents.Plan plan) => $"interior {plan.InteriorContents}, property {plan.PlayerProperty}, loose {plan.LooseItem}, open chest {plan.OpenChest}, retire {plan.Retire.Count}";

    /// <summary>
    /// Creates a ZDO for the prefab at the point and lets the caller set its fields.
    /// </summary>
    static ZDO Placed(Vector3 at, string prefab, Action<ZDO> set)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
        set(zdo);
        return zdo;
    }

    /// <summary>
    /// The interior plan is inspected as found, with a built wall and a tamed wolf inside, and with
    /// the wolf alone. The surface plan is inspected with a reward chest and a wall, and the layout
    /// is inspected without its generation. The room list is then read from keys, from packed
    /// bytes, from truncated bytes, and compared with the other site.
    /// </summary>
    public static void Inspect(LocationProxy site, LocationProxy other)
    {
        var proxy = site.m_nview.GetZDO();
        var generator = DungeonReset.FindGenerator(site.transform.position + new Vector3(0, 5000, 0));
        Console.WriteLine("contents: interior plan " + Holds(DungeonContents.InspectLayout(generator)));
        // A wall with creator 42 and a tamed wolf are placed 4 units into the entrance room, at
        // interior height.
        var piece = Placed(site.transform.position + new Vector3(0, 5000, 4), "wood_wall", z => z.Set(ZDOVars.s_creator, 42L));
        var wolf = Placed(site.transform.position + new Vector3(2, 5000, 4), "Wolf", z => z.Set(ZDOVars.s_tamed, true));
        Console.WriteLine("contents: with a built wall and a tamed wolf inside, plan " + Holds(DungeonContents.InspectLayout(generator)));
        // Only the wall is removed before the site plan, so the wolf is the one thing left inside.
        ZDOMan.instance.DestroyZDO(piece);
        Console.WriteLine("contents: the wolf alone, site plan " + Holds(DungeonContents.InspectSite(proxy, false)));
        ZDOMan.instance.DestroyZDO(wolf);
        // The chest_hildir2 prefab is made with an ItemDrop before a ZDO of it is placed.
        Site.Prefab("chest_hildir2", typeof(ItemDrop));
        var reward = Placed(site.transform.position + new Vector3(6, 0, 6), "chest_hildir2", _ => { });
        var wall = Placed(site.transform.position + new Vector3(-6, 0, 6), "wood_wall", z => z.Set(ZDOVars.s_creator, 42L));
        Console.WriteLine("contents: surface plan with a reward chest and a built wall " + Holds(DungeonContents.InspectSite(proxy, true)));
        ZDOMan.instance.DestroyZDO(reward); ZDOMan.instance.DestroyZDO(wall);
        long generation = generator.GetLong(GenerationKey);
        // Generation is zeroed only for the next inspection, then restored.
        generator.Set(GenerationKey, 0L);
        Console.WriteLine("contents: the same generator without a generation (legacy fixtures) " + Holds(DungeonContents.InspectLayout(generator)));
        generator.Set(GenerationKey, generation);

        var rooms = DungeonLayout.Read(generator, out var reason);
        Console.WriteLine($"layout: per-room keys read {rooms?.Count} rooms (reason '{reason}'), {DungeonLayout.Playable(rooms)} playable");
        var packed = new System.IO.MemoryStream(); var writer = new System.IO.BinaryWriter(packed);
        // The packed form is a room count followed, for each room, by its hash, its position x, y,
        // z and its Euler angles x, y, z.
        writer.Write(rooms.Count);
        foreach (var room in rooms)
        {
            var angles = room.Rotation.eulerAngles;
            writer.Write(room.Hash); writer.Write(room.Position.x); writer.Write(room.Position.y); writer.Write(room.Position.z);
            writer.Write(angles.x); writer.Write(angles.y); writer.Write(angles.z);
        }
        // The copy shares the generator's position and prefab, but holds only the packed room
        // data.
        var copy = ZDOMan.instance.CreateNewZDO(generator.GetPosition(), generator.GetPrefab());
        copy.Set(ZDOVars.s_roomData, packed.ToArray());
        var unpacked = DungeonLayout.Read(copy, out reason);
        Console.WriteLine($"layout: packed room data read {unpacked?.Count} rooms, same as the keys {DungeonLayout.Same(rooms, unpacked)}");
        // The last three bytes are cut off, so the last room is incomplete.
        copy.Set(ZDOVars.s_roomData, packed.ToArray()[..^3]);
        Console.WriteLine($"layout: truncated packed data -> {DungeonLayout.Read(copy, out reason)?.Count.ToString() ?? "refused"} ({reason})");
        ZDOMan.instance.DestroyZDO(copy);
        var otherRooms = DungeonLayout.Read(DungeonReset.FindGenerator(other.transform.position + new Vector3(0, 5000, 0)));
        // An empty list stands in for a failed read, so Same is always given two lists.
        Console.WriteLine($"layout: the other site's {otherRooms?.Count} rooms same as this one's {DungeonLayout.Same(rooms, otherRooms ?? new())}");
    }
}
