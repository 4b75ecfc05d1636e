/*
 * Checks DungeonGuard's door check in the server and client roles that GuardJobs switches between,
 * with queries and replies carried by hand through ZRoutedRpc's sent list. It also checks that
 * DungeonRoutes attaches all of its handlers or none, and that detaching removes only the handlers
 * it added.
 */
using CyriBex.Dungeons;
using UnityEngine;
using Xunit;

[Collection("world")]
public class GuardTests
{
    readonly TestWorld _world;
    public GuardTests(TestWorld world) { _world = world; }


    [Fact]
    public void DoorIsBlockedWhileAPlayerIsInsideAndAClientRetriesOnceCleared()
    {
        var site = new GameObject("crypt").AddComponent<Location>();
        site.m_hasInterior = true; site.transform.position = new Vector3(-640, 0, -1920);
        var door = new GameObject("door").AddComponent<ZNetView>();
        door.transform.position = new Vector3(-640, 5000, -1910); door.GetZDO().SetPosition(door.transform.position); door.GetZDO().SetOwner(2);
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = new Vector3(-630, 5000, -1920);
        var rpc = ZRoutedRpc.instance;
        try
        {
            GuardJobs.Role(server: true);
            // The player is 10 units from the door along x and at its height, so the door is
            // blocked.
            Assert.True(DungeonGuard.Blocked(door, () => { }));
            player.transform.position = new Vector3(-630, 0, -1950);
            Assert.False(DungeonGuard.Blocked(door, () => { }));
            GuardJobs.Role(server: false);
            int retries = 0;
            // As a client, the call answers blocked at once and sends a query; the callback, run
            // when a reply comes, checks again and counts a retry only if the door is now clear.
            Assert.True(DungeonGuard.Blocked(door, () => { if (!DungeonGuard.Blocked(door, () => { })) retries++; }));
            var query = rpc.m_sent[^1];
            GuardJobs.Role(server: true); rpc.Deliver(query, 2);
            var reply = rpc.m_sent[^1];
            // The reply is delivered twice, yet retries stays at 1, so a repeated reply does not
            // run the callback again.
            GuardJobs.Role(server: false); rpc.Deliver(reply, 1); rpc.Deliver(reply, 1);
            Assert.Equal(1, retries);
            DungeonGuard.Blocked(door, () => retries++);
            query = rpc.m_sent[^1];
            // Six seconds pass before this query is answered, and the late reply leaves the count
            // unchanged.
            Time.Advance(6f); _world.Frame();
            GuardJobs.Role(server: true); rpc.Deliver(query, 2); reply = rpc.m_sent[^1];
            GuardJobs.Role(server: false); rpc.Deliver(reply, 1);
            Assert.Equal(1, retries);
        }
        finally { GuardJobs.Role(server: true); Object.Destroy(player.gameObject); }
    }

    [Fact]
    public void RoutesAttachAsOneBlockAndDetachOnlyTheirOwn()
    {
        var rpc = new ZRoutedRpc();
        try
        {
            var routes = new DungeonRoutes();
            routes.Add("T_A", new RoutedMethod<int, int>((_, _, _) => { }));
            routes.Add("T_B", new RoutedMethod<int, int>((_, _, _) => { }));
            var other = new RoutedMethod<int, int>((_, _, _) => { });
            rpc.m_functions["T_B".GetStableHashCode()] = other;
            // One taken name makes the whole attach fail, and only the foreign handler stays
            // registered.
            Assert.False(routes.TryAttach(rpc));
            Assert.Single(rpc.m_functions);
            rpc.m_functions.Clear();
            Assert.True(routes.TryAttach(rpc));
            rpc.m_functions["T_B".GetStableHashCode()] = other;
            routes.Detach(rpc);
            Assert.Same(other, Assert.Single(rpc.m_functions).Value);
        }
        finally { ZRoutedRpc.instance = _world.Router; }
    }
}
