/*
 * Pure reset rules with no game state. They cover which location prefabs reset and with what room
 * targets, checks on stored record fields, the first due day, manual marking, choice of hold, and
 * turning a record and the fractional world day into a countdown state for display. DungeonReset
 * reads and writes the record fields on proxy ZDOs and calls these rules.
 */
using System;
using UnityEngine;

namespace CyriBex.Dungeons
{
    /// <summary>
    /// The default value has Enabled false, which callers treat as a location that does not reset.
    /// </summary>
    public readonly struct DungeonRoomTargets
    {
        public DungeonRoomTargets(int minimum, int attempts, bool enabled = true)
        {
            Minimum = minimum;
            Attempts = attempts;
            Enabled = enabled;
        }

        public int Minimum { get; }
        public int Attempts { get; }
        public bool Enabled { get; }
    }

    /// <summary>
    /// Version is written with each record, and records stored with any other version fail TryRead.
    /// </summary>
    public readonly struct DungeonRecord
    {
        public const int Version = 1;

        public DungeonRecord(int lastDay, int dueDay, DungeonHold hold,
            int layout, bool manual = false)
        {
            LastDay = lastDay;
            DueDay = dueDay;
            Hold = hold;
            Layout = layout;
            Manual = manual;
        }

        public int LastDay { get; }
        public int DueDay { get; }
        public DungeonHold Hold { get; }
        public int Layout { get; }
        public bool Manual { get; }
    }

    public static class DungeonResetRules
    {
        /// <summary>
        /// With FrostCaves false, MountainCave02 returns disabled targets.
        /// </summary>
        private const bool FrostCaves = false;
        private const bool InfestedMines = true;

        /// <summary>
        /// Matches exact prefab names; any other name gets default, disabled targets.
        /// </summary>
        public static DungeonRoomTargets Targets(string location)
        {
            switch (location)
            {
                case "Crypt2": case "Crypt3": case "Crypt4":
                    return new DungeonRoomTargets(24, 48, true);
                case "SunkenCrypt4":
                    return new DungeonRoomTargets(24, 38, true);
                case "MountainCave02":
                    return new DungeonRoomTargets(8, 64, FrostCaves);
                case "Mistlands_DvergrTownEntrance1":
                case "Mistlands_DvergrTownEntrance2":
                    return new DungeonRoomTargets(20, 96, true);
                case "TheHole01":
                    return new DungeonRoomTargets(36, 56, true);
                default:
                    return default(DungeonRoomTargets);
            }
        }

        public static bool TryRead(int version, int lastDay, int dueDay,
            int hold, int layout, out DungeonRecord record, bool manual = false)
        {
            record = default(DungeonRecord);
            // Rejects a version mismatch, a negative last day or layout, a due day before the last
            // day, and hold values outside 0 to 4.
            if (version != DungeonRecord.Version || lastDay < 0 ||
                dueDay < lastDay || layout < 0 || hold < 0 || hold > 4)
                return false;
            record = new DungeonRecord(lastDay, dueDay, (DungeonHold)hold,
                layout, manual);
            return true;
        }

        public static DungeonRecord Start(int today, int days, int layout = 0)
        {
            // The sum is taken in long and capped at int.MaxValue, so a last day near the top
            // cannot overflow into a negative due day.
            int due = (int)Math.Min(int.MaxValue, (long)today +
                RefillRules.ClampDays(days));
            return new DungeonRecord(today, due, DungeonHold.None, layout);
        }

        public static DungeonRecord MarkDue(DungeonRecord record, int today)
        {
            // Sets Manual and makes the due day today, but never earlier than LastDay: last 8 and
            // today 5 give due day 8.
            return new DungeonRecord(record.LastDay, Math.Max(record.LastDay, today),
                record.Hold, record.Layout, true);
        }

        public static bool Due(DungeonRecord record, int today)
        {
            // Unknown days, which are negative, are never due.
            return today >= 0 && (record.Manual || today >= record.DueDay);
        }

        public static DungeonHold Hold(bool property, bool occupied, bool away)
        {
            if (property) return DungeonHold.Property;
            if (away) return DungeonHold.Away;
            return occupied ? DungeonHold.Occupied : DungeonHold.None;
        }

        public static (DungeonCountdown State, int Amount) Countdown(
            DungeonRecord record, double worldDays)
        {
            // NaN, infinite or negative world days give the default tuple.
            if (double.IsNaN(worldDays) || double.IsInfinity(worldDays) ||
                worldDays < 0d)
                return default((DungeonCountdown, int));
            if (record.Hold == DungeonHold.Paused)
                return (DungeonCountdown.Paused, 0);
            if (record.Hold == DungeonHold.Property)
                return (DungeonCountdown.Property, 0);
            double remaining = record.DueDay - worldDays;
            // A manual or overdue record reads as Empty while held as occupied or away, and as Due
            // otherwise.
            if (record.Manual || remaining <= 0d)
                return (record.Hold == DungeonHold.Occupied ||
                    record.Hold == DungeonHold.Away
                    ? DungeonCountdown.Empty : DungeonCountdown.Due, 0);
            // Whole days round up: 2.3 remaining gives 3 Days, and exactly 1.0 gives 1 Day.
            if (remaining >= 1d)
            {
                int days = (int)Math.Ceiling(remaining);
                return (days == 1 ? DungeonCountdown.Day : DungeonCountdown.Days,
                    days);
            }
            // Under a day, hours round up: 0.5 gives 12 Hours, and 0.03 gives 0.72, shown as 1
            // Hour.
            int hours = (int)Math.Ceiling(remaining * 24d);
            return (hours == 1 ? DungeonCountdown.Hour : DungeonCountdown.Hours,
                hours);
        }
    }
}
