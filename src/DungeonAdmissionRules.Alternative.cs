/*
 * Pure decisions behind admission: whether a peer may take a reservation, and when it is released.
 */
namespace CyriBex.Dungeons
{
    public static class DungeonAdmissionRules
    {
        public const float ReplySeconds = 4f;
        public const float LeaseSeconds = 12f;
        public const float EntranceRange = 24f;
        public const float UseRange = 6f;

        public static bool MayReserve(bool hasReservation, bool sameDungeon) => !hasReservation || sameDungeon;

        /// <summary>
        /// Both positions inside releases at once; both outside waits for the lease to end.
        /// </summary>
        public static bool Release(bool known, bool characterInside, bool referenceInside, bool leaseEnded) =>
            known && characterInside == referenceInside && (characterInside || leaseEnded);
    }
}
