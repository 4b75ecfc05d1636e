// Reset, occupancy, admission, map notes and sweep jobs on placed stand-in sites.
using System.Linq;
using CyriBex.Dungeons;
using UnityEngine;
using Xunit;

/// <summary>
/// Shares the TestWorld fixture with the other "world" tests; xUnit runs tests in one collection
/// one at a time, so the global day, roles and peer lists these tests change are not touched
/// concurrently.
/// </summary>
[Collection("world")]
public class ResetTests
{
    /// <summary>
    /// Stable hash of the key under which a site proxy keeps its raw away list; tests decode it
    /// with DungeonOccupancyRules.ReadAway.
    /// </summary>
    static readonly int AwayKey = "cyribex.dungeons.reset.away".GetStableHashCode();
    readonly TestWorld _world;
    public ResetTests(TestWorld world) { _world = world; }

    /// <summary>
    /// The outside door is the first teleport whose position is not interior; the exit is found the
    /// opposite way.
    /// </summary>
    static Teleport Entrance(LocationProxy site) => site.GetComponentsInChildren<Teleport>().First(t => !Character.InInterior(t.transform.position));
    /// <summary>
    /// A point 5000 units above the site and 4 along z, used to find the interior generator and to
    /// place peers and creatures inside.
    /// </summary>
    static Vector3 Inside(LocationProxy site) => site.transform.position + new Vector3(0, 5000, 4);

    [Fact]
    public void EntranceHoverCountsDownAndShowsHolds()
    {
        Jobs.SetDay(400);
        var site = Site.Place(new Vector2s(9, -9), 7);
        var door = Entrance(site);
        // Placed on day 400, the site is due on day 410, so the door shows 10 days.
        Assert.Equal("Enter\nResets in 10 days", door.GetHoverText());
        var fortress = Site.Surface(new Vector2s(19, 14));
        // The player stands 5 units off a surface fortress site, so the crosshair shows its
        // countdown on the HUD.
        var player = TestWorld.Local(fortress.transform.position + new Vector3(5, 0, 5));
        var hud = new GameObject("Hud").AddComponent<Hud>();
        hud.UpdateCrosshair(player, 0f);
        Object.Destroy(player.gameObject);
        // The player is destroyed before this check; the text set by UpdateCrosshair stays on the
        // HUD.
        Assert.Equal("Resets in 10 days", hud.m_hoverName.text);
        Jobs.SetDay(408.25);
        // At day 408.25 there are 1.75 days left, which is 42 hours, shown as 1 d 18 h.
        Assert.Equal("Enter\nResets in 1 d 18 h", door.GetHoverText());
        // Writing a record with a Paused hold replaces the countdown with the paused text.
        DungeonReset.Write(site.m_nview.GetZDO(), new DungeonRecord(400, 410, DungeonHold.Paused, 0));
        Assert.Equal("Enter\nReset paused", door.GetHoverText());
    }

    [Fact]
    public void DueSiteIsHeldWhileAPlayerIsAwayAndRenewedOnceTheyLeave()
    {
        Jobs.SetDay(500);
        // Puts the local player at a point far from the site.
        var local = TestWorld.Local(new Vector3(-3000, 0, 3000));
        var site = Site.Place(new Vector2s(11, 3), 8);
        var proxy = site.m_nview.GetZDO();
        try
        {
            // Disconnecting a peer that stands inside the site records its player id, 6006, on the
            // proxy's away list.
            ZNet.instance.Disconnect(Site.Peer(60, 6006, Inside(site)));
            Assert.Equal(new[] { 6006L }, DungeonOccupancyRules.ReadAway(proxy.GetByteArray(AwayKey)));
            var generator = DungeonReset.FindGenerator(Inside(site));
            // Running day 510 would renew the site, but the Away hold keeps the same interior
            // generator in place.
            SwapJobs.RunDay(510);
            Assert.True(DungeonReset.TryRead(proxy, out var record));
            Assert.Equal(DungeonHold.Away, record.Hold);
            Assert.Same(generator, DungeonReset.FindGenerator(Inside(site)));
            // A new connection with the same player id 6006 syncs its player data from outside the
            // site, which clears the away entry.
            var back = Site.Peer(61, 6006, site.transform.position + new Vector3(300, 0, 300));
            ZNet.instance.RPC_ServerSyncedPlayerData(back.m_rpc, new ZPackage());
            ZNet.instance.m_peers.Remove(back);
            Assert.False(DungeonOccupancy.HasAway(proxy));
            // Once nobody is away the site is renewed with a new generator, and its next due day
            // is 10 days after the renewal day.
            int day = SwapJobs.RenewedOn(site, 510);
            Assert.NotSame(generator, DungeonReset.FindGenerator(Inside(site)));
            Assert.True(DungeonReset.TryRead(proxy, out record));
            Assert.Equal(day + 10, record.DueDay);
        }
        finally { Object.Destroy(local.gameObject); }
    }

    [Fact]
    public void UnidentifiedDepartureHoldsUntilItsDeadline()
    {
        Jobs.SetDay(600);
        var site = Site.Place(new Vector2s(-12, 5), 9);
        var proxy = site.m_nview.GetZDO();
        // This peer carries only a connection id and no player id, yet leaving from inside still
        // marks the site as having someone away.
        ZNet.instance.Disconnect(new ZNetPeer { m_uid = 62, m_refPos = Inside(site) });
        Assert.True(DungeonOccupancy.HasAway(proxy));
        // Moves network time past DungeonReset.Interval plus one day, in seconds, so the away
        // entry passes its deadline when the time is sent.
        ZNet.instance.m_netTime += (DungeonReset.Interval + 1) * (double)EnvMan.instance.m_dayLengthSec;
        ZNet.instance.SendNetTime();
        Assert.False(DungeonOccupancy.HasAway(proxy));
        Assert.Empty(DungeonOccupancyRules.ReadAway(proxy.GetByteArray(AwayKey)));
    }

    [Fact]
    public void ClientEntranceUseIsGrantedAndReplayedAndAFarPeerIsRefused()
    {
        Jobs.SetDay(700);
        var site = Site.Place(new Vector2s(13, -2), 10);
        var door = Entrance(site);
        var player = TestWorld.Local(door.transform.position + new Vector3(1, 0, 0));
        var rpc = ZRoutedRpc.instance;
        try
        {
            // The same cooldown value is set again before the second interaction.
            player.m_teleportCooldown = 10f;
            GuardJobs.Role(server: false);
            // As a client, using the door does not teleport at once; it returns false and sends a
            // request, the last RPC sent.
            Assert.False(door.Interact(player, false, false));
            var request = rpc.m_sent[^1];
            GuardJobs.Role(server: true);
            // The server accepts the request from peer 2 because that peer stands at the player's
            // position next to the door.
            var near = Site.Peer(2, 2002, player.transform.position);
            rpc.Deliver(request, 2);
            GuardJobs.Role(server: false);
            // Delivering the server's reply on the client moves the player inside.
            rpc.Deliver(rpc.m_sent[^1], 1);
            Assert.True(Character.InInterior(player.transform.position));
            player.transform.position = door.transform.position + new Vector3(1, 0, 0); player.m_teleportCooldown = 10f;
            // Moves the test clock on 5 seconds before the door is used again.
            Time.Advance(5f);
            door.Interact(player, false, false);
            request = rpc.m_sent[^1];
            GuardJobs.Role(server: true);
            // Peer 3 stands 200 units off on both axes, so the server answers its request with a
            // refusal in the reply's third argument.
            var far = Site.Peer(3, 3003, site.transform.position + new Vector3(200, 0, 200));
            rpc.Deliver(request, 3);
            Assert.False((bool)rpc.m_sent[^1].Args[2]);
            ZNet.instance.m_peers.Remove(near); ZNet.instance.m_peers.Remove(far);
        }
        finally { GuardJobs.Role(server: true); Object.Destroy(player.gameObject); }
    }

    [Fact]
    public void ClientLeavingWithholdsPlayerSyncsUntilQueuedChangesAreSent()
    {
        Jobs.SetDay(800);
        var site = Site.Place(new Vector2s(-14, -3), 11);
        var exit = site.GetComponentsInChildren<Teleport>().First(t => Character.InInterior(t.transform.position));
        // A server peer is registered with both ZNet and ZDOMan so that player data syncs have
        // somewhere to go.
        var server = new ZNetPeer { m_uid = 1, m_server = true };
        ZNet.instance.m_peers.Add(server);
        ZDOMan.instance.m_peers.Add(new ZDOMan.ZDOPeer { m_peer = server });
        var player = TestWorld.Local(exit.transform.position + new Vector3(1, 0, 0));
        player.m_teleportCooldown = 10f;
        try
        {
            GuardJobs.Role(server: false);
            // Queues two new objects as client changes before the player steps through the exit.
            for (int i = 0; i < 2; i++) ZDOMan.instance.m_clientChangeQueue.Add(ZDOMan.instance.CreateNewZDO(exit.transform.position + new Vector3(i, 0, 2), 5).m_uid);
            Assert.True(exit.Interact(player, false, false));
            // The first player data sync after leaving sends nothing, and the next one sends a
            // single message.
            ZNet.instance.SendServerSyncPlayerData(server);
            Assert.Empty(server.m_rpc.m_sent);
            ZNet.instance.SendServerSyncPlayerData(server);
            Assert.Single(server.m_rpc.m_sent);
        }
        finally
        {
            GuardJobs.Role(server: true);
            ZNet.instance.m_peers.Remove(server); ZDOMan.instance.m_peers.Clear();
            Object.Destroy(player.gameObject);
        }
    }

    [Fact]
    public void MapPinNearAnEntranceGetsItsCountdownOnServerAndClient()
    {
        Jobs.SetDay(900);
        var site = Site.Place(new Vector2s(15, 8), 12);
        // The pin lies 3 and 4 units off the site, so 5 units from its centre.
        var pin = site.transform.position + new Vector3(3, 0, 4);
        DungeonMapNotes.Forget();
        DungeonMapNotes.Note(pin.x, pin.z); DungeonMapNotes.Send();
        // On the server the note is answered locally, showing the 10 days left for a site placed
        // on day 900.
        Assert.Equal("10 d", DungeonMapNotes.Note(pin.x, pin.z).Line);
        var server = new ZNetPeer { m_uid = 1, m_server = true }; var client = new ZNetPeer { m_uid = 2 };
        ZNet.instance.m_peers.AddRange(new[] { server, client });
        var rpc = ZRoutedRpc.instance;
        try
        {
            GuardJobs.Role(server: false);
            // The client drops its cached notes and moves the clock on 3 seconds before asking the
            // server.
            DungeonMapNotes.Forget(); Time.Advance(3f);
            DungeonMapNotes.Note(pin.x, pin.z); DungeonMapNotes.Send();
            var ask = rpc.m_sent[^1];
            // The ask is handled on the server as coming from peer 2, then the reply is handled on
            // the client as coming from peer 1.
            GuardJobs.Role(server: true); rpc.Deliver(ask, 2);
            GuardJobs.Role(server: false); rpc.Deliver(rpc.m_sent[^1], 1);
            Assert.Equal("10 d", DungeonMapNotes.Note(pin.x, pin.z).Line);
        }
        finally { GuardJobs.Role(server: true); ZNet.instance.m_peers.Remove(server); ZNet.instance.m_peers.Remove(client); }
    }

    [Fact]
    public void ResetAllIsRefusedToNonAdminsAndReportedToAdmins()
    {
        var peer = Site.Peer(4, 4004, new Vector3(-2900, 0, -2900));
        // The stub socket reports the peer as connected, and the host name is what the admin list
        // is checked against.
        peer.m_socket = new Connected(); peer.m_rpc.m_hostName = "guest";
        var rpc = ZRoutedRpc.instance;
        try
        {
            int sent = rpc.m_sent.Count;
            // From a peer not on the admin list the request starts no sweep and sends no status
            // back.
            rpc.Deliver((1, "MW_Dungeons_ResetAll", new object[] { 7, false }), 4);
            Assert.False(DungeonSweep.Active);
            Assert.Equal(sent, rpc.m_sent.Count);
            ZNet.instance.m_adminList.Add("guest");
            rpc.Deliver((1, "MW_Dungeons_ResetAll", new object[] { 7, false }), 4);
            Assert.True(DungeonSweep.Active);
            // An admin's request starts the sweep and is answered to peer 4 with a status whose
            // second argument is 0.
            Assert.Equal(("MW_Dungeons_ResetAllStatus", 4L, 0), (rpc.m_sent[^1].Method, rpc.m_sent[^1].Target, (int)rpc.m_sent[^1].Args[1]));
            rpc.Deliver((1, "MW_Dungeons_ResetAll", new object[] { 7, true }), 4);
            // A second admin request with true as second argument is followed by up to 20000
            // frames at 60 per second, stopping as soon as the sweep ends.
            for (int frame = 0; frame < 20000 && DungeonSweep.Active; frame++) { Time.Advance(1f / 60f); ZNet.instance.Update(); }
            Assert.False(DungeonSweep.Active);
            // The last status sent after the sweep carries -1 in its second argument.
            Assert.Equal(-1, (int)rpc.m_sent[^1].Args[1]);
        }
        finally { ZNet.instance.m_peers.Remove(peer); ZNet.instance.m_adminList.Remove("guest"); }
    }

    sealed class Connected : ISocket { public bool IsConnected() => true; }

    [Fact]
    public void TamedCreatureInsideHoldsTheInteriorPlan()
    {
        Jobs.SetDay(1000);
        var site = Site.Place(new Vector2s(-16, 9), 13);
        var generator = DungeonReset.FindGenerator(Inside(site));
        var plan = DungeonContents.InspectLayout(generator);
        // Without creatures inside, the plan holds nothing back and lists objects to retire.
        Assert.Equal(DungeonHold.None, plan.InteriorContents);
        Assert.NotEmpty(plan.Retire);
        // Adding a tamed wolf object at the interior point makes the same inspection report a Pet
        // hold.
        var wolf = ZDOMan.instance.CreateNewZDO(Inside(site), "Wolf".GetStableHashCode());
        wolf.Set(ZDOVars.s_tamed, true);
        Assert.Equal(DungeonHold.Pet, DungeonContents.InspectLayout(generator).InteriorContents);
        ZDOMan.instance.DestroyZDO(wolf);
    }

    [Fact]
    public void FirstLayoutTooSmallForItsGoalIsRerolledThenMarkedDueToGrow()
    {
        Jobs.SetDay(1300);
        var generator = Site.Crypt().m_prefab.Asset.GetComponentInChildren<DungeonGenerator>();
        var size = generator.m_zoneSize;
        // Shrinks the shared crypt prefab's zone only while placing, and restores it in finally so
        // other tests keep the prefab's own size.
        generator.m_zoneSize = new Vector3(34, 64, 34);
        LocationProxy site;
        try { site = Site.Place(new Vector2s(21, -15), 77); } finally { generator.m_zoneSize = size; }
        var placed = DungeonReset.FindGenerator(Inside(site));
        // The placed layout ends with between 2 and 35 playable rooms.
        Assert.InRange(DungeonLayout.Playable(DungeonLayout.Read(placed)), 2, 35);
        Assert.False(placed.GetBool(DungeonContents.GrowKey));
        Assert.True(DungeonReset.TryRead(site.m_nview.GetZDO(), out var record));
        // Instead of growing the layout now, the site gets a manual, growth-only record due at
        // once, on day 1300.
        Assert.True(record.Manual && record.GrowthOnly && record.DueDay == 1300);
    }

    [Fact]
    public void SavedRoomsReadTheSameFromKeysAndFromPackedData()
    {
        Jobs.SetDay(1100);
        var generator = DungeonReset.FindGenerator(Inside(Site.Place(new Vector2s(17, -11), 14)));
        var rooms = DungeonLayout.Read(generator);
        var packed = new System.IO.MemoryStream(); var writer = new System.IO.BinaryWriter(packed);
        // Packs the rooms as a room count, then for each room its hash and six floats: position x,
        // y and z, then the Euler angles.
        writer.Write(rooms.Count);
        foreach (var room in rooms)
        {
            var angles = room.Rotation.eulerAngles;
            writer.Write(room.Hash);
            foreach (var value in new[] { room.Position.x, room.Position.y, room.Position.z, angles.x, angles.y, angles.z }) writer.Write(value);
        }
        var copy = ZDOMan.instance.CreateNewZDO(generator.GetPosition(), generator.GetPrefab());
        copy.Set(ZDOVars.s_roomData, packed.ToArray());
        // Rooms read from the packed copy must match those read from the generator's own keys.
        Assert.True(DungeonLayout.Same(rooms, DungeonLayout.Read(copy)));
        // Dropping the last byte leaves the count asking for more data than there is, so the read
        // yields null.
        copy.Set(ZDOVars.s_roomData, packed.ToArray()[..^1]);
        Assert.Null(DungeonLayout.Read(copy));
        ZDOMan.instance.DestroyZDO(copy);
    }

    [Fact]
    public void ToggleOffStopsEnrolmentAndTheServerTakesItsProxiesBack()
    {
        Jobs.SetDay(1200);
        var site = Site.Place(new Vector2s(-18, -12), 15);
        var proxy = site.m_nview.GetZDO();
        proxy.SetOwner(2);
        // While resets are on, handing the proxy to owner 2 is undone and the local session owns
        // it again.
        Assert.Equal(ZDOMan.GetSessionID(), proxy.GetOwner());
        var toggle = Jobs.Toggle("reset_layouts");
        toggle.Value = false;
        try
        {
            proxy.SetOwner(2);
            // With the toggle off the proxy keeps owner 2, and a newly placed site gets no reset
            // record.
            Assert.Equal(2, proxy.GetOwner());
            Assert.False(DungeonReset.TryRead(Site.Place(new Vector2s(-20, -12), 16).m_nview.GetZDO(), out _));
        }
        finally { toggle.Value = true; }
        // After the toggle is back on, visiting the site is enough for the server to take the
        // proxy back.
        DungeonReset.Visit(site.transform.position);
        Assert.Equal(ZDOMan.GetSessionID(), proxy.GetOwner());
    }

    [Fact]
    public void SavesAskedDuringARebuildAreHeldAndReplayedOnce()
    {
        // Reads DungeonSwap's private static SaveFence by reflection to drive the same fence a
        // rebuild uses.
        var fence = (DungeonSaveFence)typeof(DungeonSwap).GetField("SaveFence", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        ZNet.instance.m_saves.Clear();
        fence.Begin();
        ZNet.instance.SaveWorld(false); ZNet.instance.SaveWorld(true);
        // Both save requests are held while the fence is up, and preparing a save throws.
        Assert.Empty(ZNet.instance.m_saves);
        Assert.Throws<System.InvalidOperationException>(() => ZDOMan.instance.PrepareSave());
        fence.Complete(() => { }, sync => ZNet.instance.SaveWorld(sync));
        // Completing the fence replays one save, synchronous, though two were asked with false and
        // true.
        Assert.Equal(new[] { true }, ZNet.instance.m_saves);
    }
}
