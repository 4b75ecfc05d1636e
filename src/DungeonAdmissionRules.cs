/*
 * Timing, range and decision rules for dungeon admission, expressed over plain bools and numbers.
 */
namespace CyriBex.Dungeons;

public static class DungeonAdmissionRules
{
    public const float ReplySeconds = 4;
    public const float LeaseSeconds = 12;
    public const float EntranceRange = 24;
    public const float UseRange = 6;

    public static bool MayReserve(bool hasReservation, bool sameDungeon)
    {
        return !hasReservation || sameDungeon;
    }

    public static bool ExitWriteDelivered(bool exists, bool queued, bool sent, uint sentRevision,
        uint queuedRevision)
    {
        return !exists || !queued || (sent && !(sentRevision < queuedRevision));
    }

    /// <summary>
    /// Example: both positions outside while the lease runs gives false. Both outside after the
    /// lease ends, or both inside, gives true.
    /// </summary>
    public static bool Release(bool known, bool characterInside, bool referenceInside, bool leaseEnded)
    {
        return known && characterInside == referenceInside && (characterInside || leaseEnded);
    }
}
