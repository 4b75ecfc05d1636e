/*
 * Timing, seed and size rules for swapping a dungeon layout. Run drives a swap through
 * caller-supplied steps (stage, validate, recheck, retire each old piece, record, verify) and
 * rolls back on any failure; the other methods are pure decisions about waiting, build budget,
 * seed retries and weighted ordering.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Dungeons
{
    public static class DungeonSwapRules
    {
        public const double LoadSeconds = 30.0;
        public const double BuildMilliseconds = 5.0;
        public const double SupportSettleSeconds = LoadSeconds;
        public const float LevelBias = 0.35f;
        public const int SeedTries = 4;

        public enum SeedStep { Keep, Next, Best }

        /// <summary>
        /// A false step or an exception after staging undoes work in reverse: restoreRecord if
        /// recording began, restore for each retired index from last to first, then discard;
        /// exceptions still propagate after that rollback.
        /// </summary>
        public static bool Run(
            Func<bool> stage,
            Func<bool> validate,
            Func<bool> recheck,
            int count,
            Action<int> retire,
            Action<int> restore,
            Action record,
            Action restoreRecord,
            Action discard,
            Action<DungeonSwapBoundary, int> boundary = null,
            Func<bool> verify = null)
        {
            var retired = 0;
            var recorded = false;
            var complete = false;
            try
            {
                if (!stage()) return false;
                boundary?.Invoke(DungeonSwapBoundary.Staged, -1);
                if (!validate()) return false;
                boundary?.Invoke(DungeonSwapBoundary.Validated, -1);
                if (!recheck()) return false;
                boundary?.Invoke(DungeonSwapBoundary.Rechecked, -1);
                for (var index = 0; index < count; index++)
                {
                    // Counted before retire runs, so a retire that throws part way is also
                    // restored.
                    retired = index + 1;
                    retire(index);
                    boundary?.Invoke(DungeonSwapBoundary.Retired, index);
                }
                // Set first so a record that throws is still undone.
                recorded = true;
                record();
                boundary?.Invoke(DungeonSwapBoundary.Recorded, -1);
                if (verify != null && !verify()) return false;
                complete = true;
                return true;
            }
            finally
            {
                if (!complete)
                {
                    if (recorded) restoreRecord();
                    for (var index = retired - 1; index >= 0; index--) restore(index);
                    discard();
                }
            }
        }

        public static bool SupportWearHeld(bool armed, bool interior, bool roomsReady, int uncreated, double elapsed)
        {
            return armed && interior && elapsed < SupportSettleSeconds && (!roomsReady || uncreated > 0);
        }

        public static bool WithinBuildBudget(double elapsedMilliseconds)
        {
            return elapsedMilliseconds < BuildMilliseconds;
        }

        public static DungeonResetStep NextStep(int stage, int waiting, bool loadFailed, double seconds)
        {
            if (stage >= 1) return DungeonResetStep.Replace;
            if (loadFailed) return DungeonResetStep.Abandon;
            if (waiting <= 0) return DungeonResetStep.Baseline;
            // A NaN time fails the comparison and keeps waiting; from 30 seconds on the load is
            // abandoned.
            return !(seconds >= LoadSeconds) ? DungeonResetStep.Wait : DungeonResetStep.Abandon;
        }

        public static bool Larger(int candidate, int native)
        {
            return native > 0 && candidate > native;
        }

        public static bool Reached(int rooms, int goal, bool requiredPlaced)
        {
            return requiredPlaced && rooms > goal;
        }

        public static bool RequiredFirst(bool requiredPlaced, int rooms, int goal, int freePorts)
        {
            return !requiredPlaced && (rooms * 3 >= goal || freePorts <= 2);
        }

        /// <summary>The pieces a stack of count splits into when each holds at most maximum.</summary>
        public static int SplitCount(int count, int maximum) => (count + maximum - 1) / maximum;

        /// <summary>Good enough to keep: at least one room and at least four fifths of the goal.</summary>
        public static bool GoodSize(int rooms, int goal)
        {
            // 20 rooms for a goal of 24 gives 100 against 96 and passes; 19 gives 95 and fails.
            return rooms > 0 && rooms * 5L >= goal * 4L;
        }

        public static int NextFirst(int rooms, int goal, int tried, int best, int bestSeed)
        {
            // Returns a seed index or -1 to stop: stop at half the goal or past four tries; below
            // four the try count is the next seed; at exactly four fall back to the best seed only
            // if this one is smaller.
            if (rooms * 2L >= goal || tried > SeedTries) return -1;
            if (tried < SeedTries) return tried;
            return rooms < best ? bestSeed : -1;
        }

        public static SeedStep AfterCandidate(int rooms, int goal, int tried, bool best, bool rebuilt, int roomFloor = 0, int bestRooms = 1)
        {
            // Keep a rebuilt or good-sized candidate above the floor; otherwise try more seeds,
            // and after four fall back to the best unless this candidate already is the best or
            // the best is no larger than the floor.
            if (rebuilt || (rooms > roomFloor && GoodSize(rooms, goal))) return SeedStep.Keep;
            if (tried < SeedTries) return SeedStep.Next;
            return !best && bestRooms > roomFloor ? SeedStep.Best : SeedStep.Keep;
        }

        public static void Shuffle<T>(IList<T> items, Func<T, float> weight, Func<float, float, float> range)
        {
            // Weighted order without replacement, negative weights counting as zero: with weights
            // 1 and 3 a pick of 2.5 passes the first running sum and lands on the second item; a
            // pick beyond every sum leaves the last item chosen.
            for (var index = 0; index < items.Count - 1; index++)
            {
                var total = 0f;
                for (var value = index; value < items.Count; value++) total += Math.Max(0f, weight(items[value]));
                var pick = range(0f, total);
                var chosen = items.Count - 1;
                var sum = 0f;
                for (var value = index; value < items.Count; value++)
                {
                    sum += Math.Max(0f, weight(items[value]));
                    if (!(pick <= sum)) continue;
                    chosen = value;
                    break;
                }
                var current = items[chosen];
                items[chosen] = items[index];
                items[index] = current;
            }
        }

        public static bool UnknownAway(double deadline, double now)
        {
            // Away stays unknown unless a positive finite deadline has passed at a finite current
            // time.
            return !(deadline > 0.0) || double.IsInfinity(deadline) || !(now >= deadline) || double.IsInfinity(now);
        }

        public static bool SkipEncounter(bool oneEncounter, bool requiredPlaced, bool roomRequired)
        {
            return oneEncounter && requiredPlaced && roomRequired;
        }
    }

    public enum DungeonResetStep
    {
        Wait,
        Abandon,
        Baseline,
        Replace,
    }
}
