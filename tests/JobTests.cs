/*
 * Tests the day-based jobs through the game classes they hook. These are a boss drop list keeping
 * one reward chest per zone, emptied world chests refilling, cleared camp spawners respawning, and
 * old respawn settings moving into the new config keys. Jobs.SetDay sets the current day; the
 * chest and camp jobs stamp the day of emptying or clearing, wait ten days in these tests, then
 * act and reset the stamp to -1. Chest and Cleared build a filled chest and a spawner whose first
 * creature is already gone.
 */
using System.Collections.Generic;
using CyriBex.Dungeons;
using UnityEngine;
using Xunit;

/// <summary>
/// The tests in the world collection share one TestWorld and are not run at the same time by xUnit;
/// they rely on this because the day, the toggles and the object stores are shared.
/// </summary>
[Collection("world")]
public class JobTests
{
    readonly TestWorld _world;
    public JobTests(TestWorld world) { _world = world; }

    [Fact]
    public void RewardChestKeptOncePerZone()
    {
        var site = new GameObject("crypt").AddComponent<Location>();
        site.transform.position = new Vector3(-1280, 0, 64);
        var chest = Site.Prefab("chest_hildir2"); var coins = Site.Prefab("Coins");
        List<KeyValuePair<GameObject, int>> Kill()
        {
            var boss = new GameObject("boss");
            boss.transform.position = site.transform.position;
            boss.AddComponent<Character>().m_health = 0f;
            var drop = boss.AddComponent<CharacterDrop>();
            // The chest appears twice, with counts 3 and 1; the first kill must yield one chest
            // with count 1 ahead of the coins, and the second kill in the same zone only the
            // coins.
            drop.m_drops.AddRange(new[] { new KeyValuePair<GameObject, int>(chest, 3), new KeyValuePair<GameObject, int>(coins, 5), new KeyValuePair<GameObject, int>(chest, 1) });
            return drop.GenerateDropList();
        }
        Assert.Equal(new[] { new KeyValuePair<GameObject, int>(chest, 1), new KeyValuePair<GameObject, int>(coins, 5) }, Kill());
        Assert.Equal(new[] { new KeyValuePair<GameObject, int>(coins, 5) }, Kill());
        // Zone (-20, 1) is the site's x of -1280 and z of 64 each divided by 64; the key records
        // that this zone's chest was given.
        Assert.True(ZoneSystem.instance.GetGlobalKey(DungeonRewardRules.WorldKey(-20, 1)));
    }

    static Container Chest(Vector3 at)
    {
        var gem = Site.Prefab("Ruby", typeof(ItemDrop));
        // Chest runs in several tests, so the gem is added only once.
        if (!ObjectDB.instance.m_items.Contains(gem)) ObjectDB.instance.m_items.Add(gem);
        var prefab = Site.Prefab("TreasureChest_forest", typeof(ZNetView), typeof(Container));
        prefab.GetComponent<Container>().m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = gem, m_stackMin = 1 });
        return Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Container>();
    }

    [Fact]
    public void EmptiedWorldChestRefillsAfterTheSetDays()
    {
        Jobs.SetDay(40);
        var chest = Chest(new Vector3(2000, 0, 0));
        var other = Object.Instantiate(ZNetScene.instance.GetPrefab("TreasureChest_forest".GetStableHashCode()), new Vector3(2010, 0, 0), Quaternion.identity).GetComponent<Container>();
        // Taking everything stamps day 40 on this chest, while the chest 10 units away keeps its
        // item.
        chest.RPC_RequestTakeAll(0, 0);
        Assert.Equal(1, other.m_inventory.NrOfItems());
        Assert.Equal(40, ChestRefill.Stamp(chest));
        Assert.Contains("Refills in", chest.GetHoverText());
        // Day 49 is nine days after the stamp, one short of ten, so opening leaves the chest
        // empty; day 50 refills it and clears the stamp.
        Jobs.SetDay(49); chest.RPC_RequestOpen(0, 0);
        Assert.Equal(0, chest.m_inventory.NrOfItems());
        Jobs.SetDay(50); chest.RPC_RequestOpen(0, 0);
        Assert.Equal(1, chest.m_inventory.NrOfItems());
        Assert.Equal(-1, ChestRefill.Stamp(chest));
    }

    [Fact]
    public void PlayerPlacedChestIsNeverRefilled()
    {
        Jobs.SetDay(60);
        var chest = Chest(new Vector3(2100, 0, 0));
        // A nonzero creator marks the chest as player-placed, so emptying it sets no stamp and 30
        // days later it is still empty.
        chest.m_nview.GetZDO().Set(ZDOVars.s_creator, 7L);
        chest.RPC_RequestTakeAll(0, 0);
        Jobs.SetDay(90); chest.RPC_RequestOpen(0, 0);
        Assert.Equal(-1, ChestRefill.Stamp(chest));
        Assert.Equal(0, chest.m_inventory.NrOfItems());
    }

    [Fact]
    public void ClearedCampSpawnerRespawnsAfterTheSetDays()
    {
        Jobs.SetDay(100);
        var creature = Site.Prefab("Boar", typeof(ZNetView), typeof(Character));
        var spawner = Object.Instantiate(Site.Prefab("Spawner_Boar", typeof(ZNetView), typeof(CreatureSpawner)), new Vector3(-2000, 0, 0), Quaternion.identity).GetComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = creature; spawner.m_respawnTimeMinuts = 0f;
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = spawner.transform.position + new Vector3(40, 0, 0);
        try
        {
            spawner.UpdateSpawner();
            var first = spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(first));
            // The first update spawned a creature; with its record destroyed, this update finds
            // the camp cleared and stamps day 100.
            spawner.UpdateSpawner();
            Assert.Equal(100, CampRespawn.Stamp(spawner));
            Jobs.SetDay(109); spawner.UpdateSpawner();
            // At day 109 the connection still names the destroyed creature, so nothing has
            // spawned; at day 110 a new creature with a live record replaces it and the stamp is
            // cleared.
            Assert.Equal(first, spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            Jobs.SetDay(110); spawner.UpdateSpawner();
            var second = spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            Assert.NotEqual(first, second);
            Assert.NotNull(ZDOMan.instance.GetZDO(second));
            Assert.Equal(-1, CampRespawn.Stamp(spawner));
        }
        finally { Object.Destroy(player.gameObject); }
    }

    [Fact]
    public void EmptiedWorldChestIsKeptAndTheToggleStopsRefills()
    {
        Jobs.SetDay(120);
        var chest = Chest(new Vector3(2200, 0, 0));
        chest.m_autoDestroyEmpty = true;
        chest.RPC_RequestTakeAll(0, 0);
        chest.CheckForChanges();
        // Although the chest is flagged to destroy itself when empty, its record survives the
        // change check, and the flag is left set.
        Assert.NotNull(ZDOMan.instance.GetZDO(chest.m_nview.GetZDO().m_uid));
        Assert.True(chest.m_autoDestroyEmpty);
        Jobs.SetDay(130);
        // With the toggle off, day 130, ten days after the stamp, still gives no refill; once it
        // is back on, the same open refills the chest.
        Jobs.Toggle("chest_refill").Value = false;
        try { chest.RPC_RequestOpen(0, 0); Assert.Equal(0, chest.m_inventory.NrOfItems()); }
        finally { Jobs.Toggle("chest_refill").Value = true; }
        chest.RPC_RequestOpen(0, 0);
        Assert.Equal(1, chest.m_inventory.NrOfItems());
    }

    static CreatureSpawner Cleared(string creature, Vector3 at, bool boss = false)
    {
        var prefab = Site.Prefab(creature, typeof(ZNetView), typeof(Character));
        prefab.GetComponent<Character>().m_boss = boss;
        var spawner = Object.Instantiate(Site.Prefab("Spawner_" + creature, typeof(ZNetView), typeof(CreatureSpawner)), at, Quaternion.identity).GetComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = prefab; spawner.m_respawnTimeMinuts = 0f;
        spawner.UpdateSpawner();
        ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)));
        spawner.UpdateSpawner();
        return spawner;
    }
    static bool Spawned(CreatureSpawner spawner) => ZDOMan.instance.GetZDO(spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned)) != null;

    [Fact]
    public void SpawnerBesideABaseOrWithCampsOffWaitsAndBossesAreNeverStamped()
    {
        Jobs.SetDay(140);
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = new Vector3(-2400, 0, 0);
        var based = Cleared("Draugr", new Vector3(-2400, 0, 30));
        var wall = new GameObject("wood_wall").AddComponent<Piece>();
        // A piece with a nonzero creator, 10 units from the spawner, stands for a player's base.
        wall.m_creator = 42; wall.transform.position = based.transform.position + new Vector3(10, 0, 0);
        var boss = Cleared("Eikthyr", new Vector3(-2430, 0, 0), boss: true);
        var plain = Cleared("Neck", new Vector3(-2400, 0, -30));
        var broken = Cleared("Ulv", new Vector3(-2370, 0, -30));
        var old = broken.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        // The swapped prefab has no ZNetView; the test later checks that the failed respawn keeps
        // the old connection and the day-140 stamp.
        broken.m_creaturePrefab = Site.Prefab("Ulv_unmade", typeof(Character));
        try
        {
            // The based and plain spawners are stamped day 140; the boss spawner gets no stamp.
            Assert.Equal((140, -1, 140), (CampRespawn.Stamp(based), CampRespawn.Stamp(boss), CampRespawn.Stamp(plain)));
            Jobs.SetDay(160);
            Jobs.Toggle("respawn_camps").Value = false;
            // Day 160 is twenty days on, past the wait, yet with respawn_camps off the plain
            // spawner stays empty.
            plain.UpdateSpawner();
            Assert.False(Spawned(plain));
            Jobs.Toggle("respawn_camps").Value = true;
            based.UpdateSpawner(); boss.UpdateSpawner(); plain.UpdateSpawner();
            // With the toggle back on, only the plain camp respawns; the one beside the wall
            // waits, and the boss spawner does not respawn.
            Assert.Equal((false, false, true), (Spawned(based), Spawned(boss), Spawned(plain)));
            broken.UpdateSpawner();
            Assert.Equal((old, 140), (broken.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned), CampRespawn.Stamp(broken)));
            Object.Destroy(wall.gameObject); based.UpdateSpawner();
            Assert.True(Spawned(based));
        }
        finally { Jobs.Toggle("respawn_camps").Value = true; Object.Destroy(player.gameObject); }
    }

    [Fact]
    public void OldSharedRespawnValuesAreMigratedOnce()
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dungeons-migrate-" + System.Guid.NewGuid() + ".cfg");
        // Only the old shared keys are in the file: respawn off and 4 days.
        System.IO.File.WriteAllText(path, "[Settings]\nrespawn = false\nrespawn_days = 4\n");
        void Bind(BepInEx.Configuration.ConfigFile config) => RespawnConfig.Bind(config, () =>
        {
            config.Bind("Settings", "respawn_camps", true); config.Bind("Settings", "respawn_camp_days", 10f);
            config.Bind("Settings", "respawn_dungeons", true); config.Bind("Settings", "respawn_dungeon_days", 10f);
        });
        var first = new BepInEx.Configuration.ConfigFile(path, false);
        Bind(first);
        // The first bind copies the old values into the new keys: respawn_camps becomes false and
        // respawn_dungeon_days becomes 4.
        Assert.Equal(("false", "4"), (first[new("Settings", "respawn_camps")].GetSerializedValue(), first[new("Settings", "respawn_dungeon_days")].GetSerializedValue()));
        first[new("Settings", "respawn_camp_days")].SetSerializedValue("12");
        first.Save();
        var second = new BepInEx.Configuration.ConfigFile(path, false);
        Bind(second);
        // After a changed value is saved, a second bind keeps 12, so the old values are not copied
        // again.
        Assert.Equal("12", second[new("Settings", "respawn_camp_days")].GetSerializedValue());
    }
}
