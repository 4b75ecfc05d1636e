/*
 * Pure size and retry rules for rebuilding frost caves: the room count a rebuild must reach from
 * the saved count, which required shrines are still missing, when a connection counts as closed,
 * and whether a failed rebuild is retried or the old layout kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Dungeons
{
    public static class FrostCaveRules
    {
        public const int MinimumRooms = 9;
        public const int Growth = 2;
        public const int RoomGoal = 24;
        public const int CapStepLimit = 512;

        public static int Need(int saved)
        {
            // Saved plus growth, capped at one over the goal and floored at the minimum: saved 10
            // gives 12, saved 30 gives 25, saved 3 gives 9; the long sum keeps int.MaxValue from
            // wrapping.
            return (int)Math.Max(MinimumRooms, Math.Min(saved + (long)Growth, RoomGoal + 1L));
        }

        public static bool MeetsSize(int saved, int candidate)
        {
            return saved >= Growth && candidate >= Need(saved);
        }

        public static int Goal(int familyGoal, int saved)
        {
            return Math.Max(familyGoal, Need(saved) - 1);
        }

        public static IEnumerable<string> MissingShrines(IEnumerable<string> required, IEnumerable<string> placed)
        {
            return required.Except(placed, StringComparer.OrdinalIgnoreCase);
        }

        public static bool Closed(bool placed, bool contact, bool sameKind, float facing, bool dividerBetween)
        {
            if (placed) return true;
            if (!contact) return false;
            if (!sameKind) return dividerBetween;
            return facing < -0.9f;
        }

        public static FrostCaveDecision Decide(int tried, bool valid)
        {
            if (valid) return FrostCaveDecision.Accept;
            return tried < 4 ? FrostCaveDecision.Retry : FrostCaveDecision.KeepOld;
        }
    }

    public enum FrostCaveDecision
    {
        Accept,
        Retry,
        KeepOld,
    }
}
