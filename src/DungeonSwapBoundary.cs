/*
 * Checkpoints that DungeonSwapRules.Run reports, in the order reached.
 */
namespace CyriBex.Dungeons
{
    public enum DungeonSwapBoundary
    {
        Staged, Validated, Rechecked, Retired, Recorded
    }
}
