using System.Collections.Generic;
using CyriBex.Dungeons;
using UnityEngine;
using Xunit;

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
        var chest = TestWorld.Prefab("chest_hildir2"); var coins = TestWorld.Prefab("Coins");
        List<KeyValuePair<GameObject, int>> Kill()
        {
            var boss = new GameObject("boss");
            boss.transform.position = site.transform.position;
            boss.AddComponent<Character>().m_health = 0f;
            var drop = boss.AddComponent<CharacterDrop>();
            drop.m_drops.AddRange(new[] { new KeyValuePair<GameObject, int>(chest, 3), new KeyValuePair<GameObject, int>(coins, 5), new KeyValuePair<GameObject, int>(chest, 1) });
            return drop.GenerateDropList();
        }
        Assert.Equal(new[] { new KeyValuePair<GameObject, int>(chest, 1), new KeyValuePair<GameObject, int>(coins, 5) }, Kill());
        Assert.Equal(new[] { new KeyValuePair<GameObject, int>(coins, 5) }, Kill());
        Assert.True(ZoneSystem.instance.GetGlobalKey(DungeonRewardRules.WorldKey(-20, 1)));
    }

    static Container Chest(Vector3 at)
    {
        var gem = TestWorld.Prefab("Ruby", typeof(ItemDrop));
        if (!ObjectDB.instance.m_items.Contains(gem)) ObjectDB.instance.m_items.Add(gem);
        var prefab = TestWorld.Prefab("TreasureChest_forest", typeof(ZNetView), typeof(Container));
        prefab.GetComponent<Container>().m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = gem, m_stackMin = 1 });
        return Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Container>();
    }

    [Fact]
    public void EmptiedWorldChestRefillsAfterTheSetDays()
    {
        TestWorld.SetDay(40);
        var chest = Chest(new Vector3(2000, 0, 0));
        chest.RPC_RequestTakeAll(0, 0);
        Assert.Equal(40, ChestRefill.Stamp(chest));
        Assert.Contains("Refills in", chest.GetHoverText());
        TestWorld.SetDay(49); chest.RPC_RequestOpen(0, 0);
        Assert.Equal(0, chest.m_inventory.NrOfItems());
        TestWorld.SetDay(50); chest.RPC_RequestOpen(0, 0);
        Assert.Equal(1, chest.m_inventory.NrOfItems());
        Assert.Equal(-1, ChestRefill.Stamp(chest));
    }

    [Fact]
    public void PlayerPlacedChestIsNeverRefilled()
    {
        TestWorld.SetDay(60);
        var chest = Chest(new Vector3(2100, 0, 0));
        chest.m_nview.GetZDO().Set(ZDOVars.s_creator, 7L);
        chest.RPC_RequestTakeAll(0, 0);
        TestWorld.SetDay(90); chest.RPC_RequestOpen(0, 0);
        Assert.Equal(-1, ChestRefill.Stamp(chest));
        Assert.Equal(0, chest.m_inventory.NrOfItems());
    }

    [Fact]
    public void ClearedCampSpawnerRespawnsAfterTheSetDays()
    {
        TestWorld.SetDay(100);
        var creature = TestWorld.Prefab("Boar", typeof(ZNetView), typeof(Character));
        var spawner = Object.Instantiate(TestWorld.Prefab("Spawner_Boar", typeof(ZNetView), typeof(CreatureSpawner)), new Vector3(-2000, 0, 0), Quaternion.identity).GetComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = creature; spawner.m_respawnTimeMinuts = 0f;
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = spawner.transform.position + new Vector3(40, 0, 0);
        try
        {
            spawner.UpdateSpawner();
            var first = spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(first));
            spawner.UpdateSpawner();
            Assert.Equal(100, CampRespawn.Stamp(spawner));
            TestWorld.SetDay(109); spawner.UpdateSpawner();
            Assert.Equal(first, spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
            TestWorld.SetDay(110); spawner.UpdateSpawner();
            var second = spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            Assert.NotEqual(first, second);
            Assert.NotNull(ZDOMan.instance.GetZDO(second));
            Assert.Equal(-1, CampRespawn.Stamp(spawner));
        }
        finally { Object.Destroy(player.gameObject); }
    }
}
