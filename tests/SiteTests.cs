/*
 * These xUnit tests check that a dungeon site placed through Site.Place joins the reset schedule,
 * and that the generator and rooms found above it are replaced only once its due day arrives. All
 * tests share the TestWorld fixture and its day counter set through Jobs.SetDay. Each test places
 * its sites at its own zone and day so that state left behind by the others does not interfere.
 * The last test checks where Game.SpawnPlayer puts a player who appears at interior height.
 */
using System.Linq;
using CyriBex.Dungeons;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so they can share the single TestWorld
/// without interleaving.
/// </summary>
[Collection("world")]
public class SiteTests
{
    /// <summary>
    /// Both are ZDO keys: the generator stores its generation under the first, and every object it
    /// produced repeats that value under the second.
    /// </summary>
    static readonly int Generation = "cyribex.dungeons.reset.generation".GetStableHashCode(), Origin = "cyribex.dungeons.reset.origin".GetStableHashCode();
    readonly TestWorld _world;
    public SiteTests(TestWorld world) { _world = world; }

    [Fact]
    public void GeneratedSiteIsEnrolledStampedGrownAndRenewedWhenDue()
    {
        // Day 200 with a DueDay of 210 means the reset interval here is 10 days.
        Jobs.SetDay(200);
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = new Vector3(3000, 0, 3000);
        Player.m_localPlayer = player;
        // The finally block destroys the local player so that later tests in the shared world do
        // not find it.
        try
        {
            var proxy = Site.Place(new Vector2s(-6, 7), 99);
            Assert.True(DungeonReset.TryRead(proxy.m_nview.GetZDO(), out var record));
            Assert.Equal(210, record.DueDay);
            // The interior lies 5000 units above the entrance proxy, and FindGenerator looks the
            // generator up by this position.
            var inside = proxy.transform.position + new Vector3(0, 5000, 0);
            var generator = DungeonReset.FindGenerator(inside);
            long generation = generator.GetLong(Generation);
            Assert.NotEqual(0L, generation);
            // At least 36 objects carry the generator's generation, so the contents were stamped
            // as they were built.
            Assert.True(ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetLong(Origin) == generation) >= 36);
            // Day 209 is one day before the due day, so the same generator must survive.
            SwapJobs.RunDay(209);
            Assert.Same(generator, DungeonReset.FindGenerator(inside));
            int day = SwapJobs.RenewedOn(proxy, 210);
            var renewed = DungeonReset.FindGenerator(inside);
            Assert.NotSame(generator, renewed);
            // The old generator's ZDO is gone from ZDOMan, not just superseded.
            Assert.Null(ZDOMan.instance.GetZDO(generator.m_uid));
            Assert.Equal(DungeonReset.Targets(proxy.m_nview.GetZDO()).Minimum + 1, Rooms(renewed));
            Assert.True(DungeonReset.TryRead(proxy.m_nview.GetZDO(), out record));
            // The next due day is counted from the actual renewal day, e.g. 210 + 10 = 220.
            Assert.Equal(day + 10, record.DueDay);
        }
        finally { Object.Destroy(player.gameObject); }
    }

    [Fact]
    public void LurkerIsStagedInTheRenewedSiteAfterAnotherSiteWasGenerated()
    {
        Jobs.SetDay(700);
        var player = TestWorld.Local(new Vector3(3000, 0, -3000));
        int lurker = "MW_CofferLurker".GetStableHashCode();
        // The lurker prefab is registered under its hash; the finally block removes it from
        // m_namedPrefabs again.
        Site.Prefab("MW_CofferLurker", typeof(ZNetView));
        try
        {
            var proxy = Site.Place(new Vector2s(13, -4), 11);
            // A second due site means another renewal runs before or with this one.
            Site.Place(new Vector2s(-13, 4), 12);
            var inside = proxy.transform.position + new Vector3(0, 5000, 0);
            var generator = DungeonReset.FindGenerator(inside);
            SwapJobs.RenewedOn(proxy, 710);
            var renewed = DungeonReset.FindGenerator(inside);
            Assert.NotSame(generator, renewed);
            // Other due sites renewed meanwhile get their own lurker; this site's stands in its zone.
            var staged = ZDOMan.instance.m_objectsByID.Values.Single(z => z.GetPrefab() == lurker && ZoneSystem.GetZone(z.GetPosition()) == ZoneSystem.GetZone(inside));
            // The lurker is in the layout's Retire set, so the next renewal clears it away.
            Assert.Contains(staged, DungeonContents.InspectLayout(renewed).Retire);
            Assert.Equal(DungeonReset.Targets(proxy.m_nview.GetZDO()).Minimum + 1, Rooms(renewed));
        }
        finally { ZNetScene.instance.m_namedPrefabs.Remove(lurker); Object.Destroy(player.gameObject); }
    }

    /// <summary>Rooms of a saved layout without its end caps: a steered renewal stops one past its goal, counting the entrance.</summary>
    static int Rooms(ZDO generator) => DungeonLayout.Rooms(generator, out _).Count(r => r.Hash != "crypt_cap".GetStableHashCode());

    static Player Spawn(Vector3 at, GameObject prefab = null)
    {
        Game.instance.m_playerPrefab = prefab;
        // The prefab override is reset to null even if spawning throws.
        try { return Game.instance.SpawnPlayer(at); } finally { Game.instance.m_playerPrefab = null; }
    }

    [Fact]
    public void PlayerSpawningInsideOutsideAnyRoomIsMovedToTheEntrancePortal()
    {
        Jobs.SetDay(300);
        var site = Site.Place(new Vector2s(-8, -8), 5).transform.position;
        var moved = Spawn(site + new Vector3(20, 5100, 20));
        // A player at interior height but outside every room lands at the entrance portal, 7 units
        // along z from the site.
        Assert.Equal(site + new Vector3(0, 0, 7), moved.transform.position);
        Object.Destroy(moved.gameObject);
        var inRoom = Spawn(site + new Vector3(0, 5000, 4));
        Assert.Equal(site + new Vector3(0, 5000, 4), inRoom.transform.position);
        Object.Destroy(inRoom.gameObject);
        var busy = new GameObject("Player").AddComponent<Player>();
        busy.m_teleporting = true; busy.m_teleportCooldown = 0.5f;
        Player.GetAllPlayers().Remove(busy);
        // A player copied from a template that is mid-teleport is left alone: its cooldown stays
        // 0.5 and it stays at interior height.
        var refused = Spawn(site + new Vector3(20, 5100, 20), busy.gameObject);
        Assert.Equal(0.5f, refused.m_teleportCooldown);
        Assert.True(Character.InInterior(refused.transform.position));
        Object.Destroy(refused.gameObject);
    }
}
