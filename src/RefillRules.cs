/*
 * Pure day-stamp rules for refilling world chests, plus their hover countdown. An empty chest is
 * stamped with the current day, Decide reports when enough days passed, and OwnerStep turns that
 * into one action for the container's owner; RemainingForHover and HoverCache turn the same stamp
 * into a cached countdown line.
 */
using System.Collections.Generic;

namespace CyriBex.Dungeons
{
    public enum RefillStep { Stamp, Wait, Refill }

    public enum OwnerAct { None, ClearStamp, WriteStamp, Refill }

    /// <summary>
    /// The day-stamp decision, pure. An empty chest waits refill.days after it was
    /// stamped, and then refills.
    /// </summary>
    public static class RefillRules
    {
        /// <summary>No day stamp recorded.</summary>
        public const int NoStamp = -1;

        public const int MinDays = 1;
        public const int MaxDays = 30;
        public const float DefaultDays = 10f;

        /// <summary>
        /// Floor and cap on refill.days: a float from the cfg must never reach
        /// the hover text ("refills in 0 hours") or make the day gate negative.
        /// </summary>
        public static int ClampDays(float days)
        {
            // 0.4 rounds to 0 and is floored to 1, 45 is capped to 30, and 2.5 rounds to even,
            // giving 2.
            var whole = (int)System.Math.Round(days);
            return whole < MinDays ? MinDays : (whole > MaxDays ? MaxDays : whole);
        }

        public static RefillStep Decide(int stamp, int today, int days)
        {
            // A missing stamp or one later than today is replaced by a fresh stamp.
            if (stamp < 0 || stamp > today)
                return RefillStep.Stamp;
            // Stamp 3 with 10 days refills on day 13 and waits on day 12.
            return today - stamp >= ClampDays(days) ? RefillStep.Refill : RefillStep.Wait;
        }

        public static bool IsPlayerBuilt(long creator, bool pieceHasCreator)
        {
            return creator != 0L | pieceHasCreator;
        }

        /// <summary>Tombstones, wagons, containers with a root override, and containers that are not public.</summary>
        public static bool IsSpecial(bool isTombStone, bool isWagon, bool hasRootOverride, bool isPublic)
        {
            // Parsed as (tombstone | wagon | override) || not public, so any one condition makes
            // the container special.
            return isTombStone | isWagon | hasRootOverride || !isPublic;
        }

        public static bool KeepEmpty(bool enabled, bool owner, bool worldChest)
        {
            return enabled && owner && worldChest;
        }

        public static bool IsWorldChest(bool playerBuilt, bool special, bool hasDefaults)
        {
            return !playerBuilt && !special && hasDefaults;
        }

        /// <summary>Hover footer remaining days: never negative, zero only when ready, -1 hides it.</summary>
        public static double RemainingForHover(bool enabled, bool worldChest, bool addedDefaultItems,
            int itemCount, int stamp, double worldDays, int days)
        {
            // Hidden unless the chest is an emptied world chest with a valid stamp and a finite
            // world time not before it.
            if (!enabled || !worldChest || !addedDefaultItems || itemCount != 0 || stamp < 0
                || double.IsNaN(worldDays) || double.IsInfinity(worldDays) || worldDays < stamp)
                return -1.0;
            // Stamp 4, 10 days, world day 11.5 leaves 2.5 days; past the due day it stays at 0.
            return System.Math.Max(0.0, stamp + ClampDays(days) - worldDays);
        }

        /// <summary>Whether the owner still has to tick this container.</summary>
        public static bool OwnerTick(int stamp, int today, int days, bool worldChest, int itemCount, bool addedDefaults)
        {
            // A stamp later than a known today (a rolled-back day counter) needs a tick to be
            // written afresh.
            if (Decide(stamp, today, days) == RefillStep.Refill || (today >= 0 && stamp > today)) return true;
            // An emptied world chest that was never stamped still needs a tick so it gets its
            // first stamp.
            return stamp == NoStamp && worldChest && itemCount == 0 && addedDefaults;
        }

        /// <summary>One transition recommendation for one container.</summary>
        public static OwnerAct OwnerStep(bool isOwner, bool inUse, int itemCount, int stamp, int today, int days,
            bool dungeonOccupied = false)
        {
            // Non-owners, open containers and an unknown day do nothing; a chest with items only
            // drops a leftover stamp.
            if (!isOwner || inUse || today < 0) return OwnerAct.None;
            if (itemCount > 0) return stamp != NoStamp ? OwnerAct.ClearStamp : OwnerAct.None;
            var act = Decide(stamp, today, days);
            if (act == RefillStep.Stamp) return OwnerAct.WriteStamp;
            // A due refill waits while the dungeon is occupied.
            return (act == RefillStep.Refill && !dungeonOccupied) ? OwnerAct.Refill : OwnerAct.None;
        }

        public static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            { "mwdungeons_refill_day", "Refills in $1 day"}, { "mwdungeons_refill_days", "Refills in $1 days"},
            { "mwdungeons_refill_hour", "Refills in $1 h"}, { "mwdungeons_refill_hours", "Refills in $1 h"},
            { "mwdungeons_refill_ready", "Ready to refill"}, { "mwdungeons_refill_pending", "Refill pending"}
        };

        /// <summary>Keeps the last hover line so it is only rebuilt when it changes.</summary>
        public sealed class HoverCache
        {
            string _prefix;
            string _key;
            string _text;
            int _count;
            public void Clear() { _prefix = _key = _text = null; }

            /// <summary>Remaining days become one translated line below the prefix.</summary>
            public string Format(string prefix, double remaining, bool canRefill, System.Func<string, string, string> localize = null)
            {
                // A negative remaining hides the line and leaves the cache untouched.
                if (remaining < 0d) return prefix;
                string key;
                int count;
                // 2.3 days shows 3 days; 0.5 days shows 12 h; 0.01 days rounds up to 1 h; only
                // exactly 0 gives ready or pending.
                if (remaining >= 1d)
                {
                    count = (int)System.Math.Ceiling(remaining);
                    key = count == 1 ? "mwdungeons_refill_day" : "mwdungeons_refill_days";
                }
                else
                {
                    count = (int)System.Math.Ceiling(remaining * 24d);
                    key = count == 1 ? "mwdungeons_refill_hour"
                        : (count == 0 ? (canRefill ? "mwdungeons_refill_ready" : "mwdungeons_refill_pending") : "mwdungeons_refill_hours");
                }
                // The cache compares prefix, key and count; Clear nulls the key, which forces the
                // next rebuild.
                if (_key == key && _count == count && _prefix == prefix) return _text;

                var english = RefillRules.Words[key];
                var text = localize != null ? localize(key, english) : null;
                // An empty or missing translation falls back to the English text.
                if (string.IsNullOrEmpty(text)) text = english;
                var remainderText = count == 0 ? text : text.Replace("$1", count.ToString());
                _text = string.IsNullOrEmpty(prefix) ? remainderText : prefix + "\n" + remainderText;
                _prefix = prefix; _key = key; _count = count;
                return _text;
            }
        }
    }
}
