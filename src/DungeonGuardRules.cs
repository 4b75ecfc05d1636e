/*
 * Boolean checks used by the guard: whether a position blocks, and whether a query or reply comes
 * from the right peer.
 */
namespace CyriBex.Dungeons;

public static class DungeonGuardRules
{
    public static bool Blocks(bool targetInterior, bool locationKnown, bool playerInterior,
        bool sameLocation) => targetInterior && (!locationKnown || playerInterior && sameLocation);
    /// <summary>
    /// A zero sender is rejected, so a ZDO with owner 0 can never be queried.
    /// </summary>
    public static bool AcceptRequest(bool server, long sender, long owner) => server && sender != 0 && sender == owner;
    public static bool AcceptReply(long sender, long server, int token, int pendingToken) =>
        server != 0 && sender == server && token == pendingToken;
}
