// The jobs the example host runs, each on input of its own through the stand-in's patched game
// methods, printing what the plug-in did.
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Dungeons;
using UnityEngine;

static class Jobs
{
    static GameObject Prefab(string name, params Type[] components)
    {
        ZNetView.m_forceDisableInit = true;
        var go = new GameObject(name);
        foreach (var type in components) go.AddComponent(type);
        ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
        ZNetView.m_forceDisableInit = false;
        return go;
    }
    static void SetDay(int day) => ZNet.instance.m_netTime = day * (double)EnvMan.instance.m_dayLengthSec;
    static string Names(List<KeyValuePair<GameObject, int>> drops) => string.Join(", ", drops.Select(d => d.Key.name + " x" + d.Value));

    public static void Reward()
    {
        var site = new GameObject("Hildir_crypt").AddComponent<Location>();
        site.transform.position = new Vector3(640, 0, 640);
        var chest = Prefab("chest_hildir1"); var coins = Prefab("Coins");
        for (int kill = 1; kill <= 2; kill++)
        {
            var boss = new GameObject("Skeleton_Hildir");
            boss.transform.position = site.transform.position;
            boss.AddComponent<Character>().m_health = 0f;
            var drop = boss.AddComponent<CharacterDrop>();
            drop.m_drops.AddRange(new[] { new KeyValuePair<GameObject, int>(chest, 2), new KeyValuePair<GameObject, int>(coins, 30) });
            Console.WriteLine($"reward: kill {kill} drops [{Names(drop.GenerateDropList())}]");
        }
        Console.WriteLine("reward: zone key set " + ZoneSystem.instance.GetGlobalKey(DungeonRewardRules.WorldKey(10, 10)));
    }

    public static Container LootChest(string name, Vector3 at)
    {
        var gem = Prefab("Amber", typeof(ItemDrop));
        gem.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 20;
        if (!ObjectDB.instance.m_items.Contains(gem)) ObjectDB.instance.m_items.Add(gem);
        var prefab = Prefab(name, typeof(ZNetView), typeof(Container));
        prefab.GetComponent<Container>().m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = gem, m_stackMin = 2 });
        return UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Container>();
    }

    public static void ChestRefill()
    {
        SetDay(3);
        var chest = LootChest("TreasureChest_meadows", new Vector3(-300, 0, 200));
        Console.WriteLine($"chest refill: {chest.name} starts with {chest.m_inventory.NrOfItems()} stacks");
        chest.RPC_RequestTakeAll(0, 0);
        Console.WriteLine($"chest refill: emptied on day 3, stamp {CyriBex.Dungeons.ChestRefill.Stamp(chest)}, hover '{chest.GetHoverText().Replace('\n', '|')}'");
        SetDay(8); chest.RPC_RequestOpen(0, 0);
        Console.WriteLine($"chest refill: opened on day 8, {chest.m_inventory.NrOfItems()} stacks");
        SetDay(13); chest.RPC_RequestOpen(0, 0);
        Console.WriteLine($"chest refill: opened on day 13, {chest.m_inventory.NrOfItems()} stacks, stamp {CyriBex.Dungeons.ChestRefill.Stamp(chest)}");
    }

    public static void CampRespawn(ZDOMan zdos)
    {
        SetDay(20);
        var creature = Prefab("Greydwarf", typeof(ZNetView), typeof(Character));
        var spawner = UnityEngine.Object.Instantiate(Prefab("Spawner_Greydwarf", typeof(ZNetView), typeof(CreatureSpawner)), new Vector3(900, 0, -900), Quaternion.identity).GetComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = creature; spawner.m_respawnTimeMinuts = 0f;
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = spawner.transform.position + new Vector3(30, 0, 0);
        spawner.UpdateSpawner();
        var first = spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        Console.WriteLine($"camp respawn: first spawn {first}");
        zdos.DestroyZDO(zdos.GetZDO(first));
        spawner.UpdateSpawner();
        Console.WriteLine($"camp respawn: creature gone on day 20, stamp {CyriBex.Dungeons.CampRespawn.Stamp(spawner)}");
        SetDay(30); spawner.UpdateSpawner();
        var second = spawner.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        Console.WriteLine($"camp respawn: day 30 spawned {second} (new: {second != first}), stamp {CyriBex.Dungeons.CampRespawn.Stamp(spawner)}");
        UnityEngine.Object.Destroy(player.gameObject);
    }
}
