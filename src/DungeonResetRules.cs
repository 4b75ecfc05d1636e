/*
 * Holds the rules behind dungeon renewal: a per-location table of targets, checks and storage for
 * each dungeon's saved record, the timer's start and due tests, the choice of what holds a reset
 * back, and the countdown with its map text. Start builds a record, Due tests it, MarkDue forces
 * it due, and Countdown turns it into a kind and count that MapLine or a HoverCache renders
 * through Lang.T. Apart from that text lookup and the fixed table, the methods read only their
 * arguments. HoverCache alone keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Dungeons
{
    public readonly struct DungeonRoomTargets
    {
        public DungeonRoomTargets(int minimum, int attempts, bool enabled = true, float levels = DungeonSwapRules.LevelBias,
            bool oneEncounter = false, bool strictFrostCave = false, DungeonRenewal renewal = DungeonRenewal.Layout)
        {
            StrictFrostCave = strictFrostCave;
            OneEncounter = oneEncounter;
            Minimum = minimum; Attempts = attempts;
            // Passing enabled: false forces Renewal to None whatever renewal was asked for, which
            // also makes Enabled, Layout and NeedsGenerator false.
            Renewal = enabled ? renewal : DungeonRenewal.None;
            Levels = levels;
        }
        public bool StrictFrostCave { get; }
        public bool OneEncounter { get; }
        public float Levels { get; }
        public int Minimum { get; }
        public int Attempts { get; }
        public DungeonRenewal Renewal { get; }
        public bool Enabled => Renewal != DungeonRenewal.None;
        public bool Layout => Renewal == DungeonRenewal.Layout;
        /// <summary>
        /// True for Layout and RoomContents renewal; FixedContents, SurfaceContents and None need
        /// no generator.
        /// </summary>
        public bool NeedsGenerator =>
            Layout || Renewal == DungeonRenewal.RoomContents;
    }

    /// <summary>
    /// One dungeon's saved reset state: the start day, the day the timer falls due, what holds it
    /// back, and a layout value; TryRead rejects any stored version other than Version.
    /// </summary>
    public readonly struct DungeonRecord
    {
        public const int Version = 1;
        public DungeonRecord(int lastDay, int dueDay, DungeonHold hold, int layout,
            bool manual = false, bool growthOnly = false)
        {
            LastDay = lastDay; DueDay = dueDay; Hold = hold; Layout = layout;
            // GrowthOnly can only be true on a manual record, so new DungeonRecord(0, 0, hold, 0,
            // manual: false, growthOnly: true) stores false.
            Manual = manual; GrowthOnly = manual && growthOnly;
        }
        public int LastDay { get; }
        public int DueDay { get; }
        public DungeonHold Hold { get; }
        public int Layout { get; }
        public bool Manual { get; }
        public bool GrowthOnly { get; }
    }

    public static class DungeonResetRules
    {
        private const bool FrostCaves = true;
        private const bool InfestedMines = true;
        private const bool HildirDungeons = true;
        private static readonly DungeonRoomTargets Fixed = new DungeonRoomTargets(
            0, 0, enabled: true, levels: DungeonSwapRules.LevelBias, strictFrostCave: false,
            renewal: DungeonRenewal.FixedContents);
        private static readonly DungeonRoomTargets Rooms = new DungeonRoomTargets(
            0, 0, enabled: true, levels: DungeonSwapRules.LevelBias, strictFrostCave: false,
            renewal: DungeonRenewal.RoomContents);

        /// <summary>
        /// Keys are location prefab names compared ordinally; the Fixed, Rooms and CharredFortress
        /// entries carry zero Minimum and Attempts, and only SunkenCrypt4 sets Levels to zero.
        /// </summary>
        private static readonly Dictionary<string, DungeonRoomTargets> Locations =
            new Dictionary<string, DungeonRoomTargets>(StringComparer.Ordinal)
        {
            ["Crypt2"] = new DungeonRoomTargets(36, 160), ["Crypt3"] = new DungeonRoomTargets(36, 160),
            ["Crypt4"] = new DungeonRoomTargets(36, 160), ["SunkenCrypt4"] = new DungeonRoomTargets(
                26, 120, levels: 0), ["MountainCave02"] = new DungeonRoomTargets(
                24, 160, strictFrostCave: true),
            ["Mistlands_DvergrTownEntrance1"] = new DungeonRoomTargets(40, 192),
            ["Mistlands_DvergrTownEntrance2"] = new DungeonRoomTargets(40, 192),
            ["TheHole01"] = new DungeonRoomTargets(32, 160),
            ["Hildir_crypt"] = new DungeonRoomTargets(36, 160, oneEncounter: true),
            ["Hildir_cave"] = new DungeonRoomTargets(24, 160, oneEncounter: true),
            ["BearCave"] = Fixed, ["TrollCave02"] = Fixed,
            ["MorgenHole1"] = Fixed, ["MorgenHole2"] = Fixed, ["MorgenHole3"] = Fixed,
            ["PlaceofMystery3"] = Fixed, ["TheDarkestHole"] = Fixed,
            ["DN_Bossroom"] = Fixed,
            ["MorkBorg"] = Rooms,
            ["Mistlands_DvergrBossEntrance1"] = Rooms,
            ["CharredFortress"] = new DungeonRoomTargets(0, 0, renewal: DungeonRenewal.SurfaceContents)
        };

        public static IEnumerable<string> LocationNames
        {
            // Yields only entries whose Renewal is not None, in the dictionary's enumeration
            // order.
            get { foreach (KeyValuePair<string, DungeonRoomTargets> location in Locations)
                    if (location.Value.Enabled) yield return location.Key; }
        }

        public static DungeonRoomTargets Targets(string location)
        {
            // A null or unlisted name yields the default struct, with zero Minimum, Attempts and
            // Levels, so callers need no separate lookup check.
            return location != null && Locations.TryGetValue(location, out DungeonRoomTargets targets)
                ? targets : default;
        }
        public static bool TryRead(int version, int lastDay, int dueDay, int hold, int layout,
            out DungeonRecord record, bool manual = false, bool growthOnly = false)
        {
            record = default;
            // Rejects a wrong version, a negative start day or layout, a due day before the start
            // day, and a hold code outside 0 to 10; record stays default on failure.
            if (version != DungeonRecord.Version || lastDay < 0 || dueDay < lastDay || layout < 0 || !ValidHold(hold)) return false;
            record = new DungeonRecord(lastDay, dueDay, (DungeonHold)hold, layout, manual, growthOnly);
            return true;
        }
        internal static bool ValidHold(int hold) { return hold >= 0 && hold <= (int)DungeonHold.SharedChest; }

        /// <summary>
        /// Hold codes 7 to 10 are stored as legacy 1 with the real code in detail, other codes as
        /// themselves with detail 0: hold 8 writes (1, 8), hold 3 writes (3, 0).
        /// </summary>
        public static (int legacy, int detail) WriteHold(DungeonHold hold)
        {
            return SpecificHold((int)hold) ? (1, (int)hold) : ((int)hold, 0);
        }
        public static int ReadHold(int legacy, int detail)
        {
            // Reverses WriteHold: (1, 8) reads back as 8, while (1, 0) or (1, 5) read as 1 and (3,
            // 0) reads as 3.
            return legacy == 1 && SpecificHold(detail) ? detail : legacy;
        }
        private static bool SpecificHold(int hold)
        {
            return hold >= (int)DungeonHold.Grave && hold <= (int)DungeonHold.SharedChest;
        }
        public static DungeonRecord ForDisplay(DungeonRecord record, bool surface)
        {
            // Surface sites, and holds other than Property and LooseItem, pass through unchanged;
            // inside a dungeon those two show as Occupied with every other field kept.
            if (surface || record.Hold != DungeonHold.Property && record.Hold != DungeonHold.LooseItem)
                return record;
            return new DungeonRecord(record.LastDay, record.DueDay, DungeonHold.Occupied,
                record.Layout, record.Manual, record.GrowthOnly);
        }

        /// <summary>
        /// Any positive layout value pauses timers; zero does not.
        /// </summary>
        public static bool PausesTimers(DungeonRecord record) { return record.Layout > 0; }
        public static DungeonRecord Start(int today, int days, int layout = 0)
        {
            // The sum is taken in long and capped at int.MaxValue, so a start near the top of the
            // int range cannot wrap into a negative due day.
            int due = (int)Math.Min(int.MaxValue, today + (long)RefillRules.ClampDays(days));
            return new DungeonRecord(today, due, DungeonHold.None, layout);
        }
        public static DungeonRecord MarkDue(DungeonRecord record, int today, bool growthOnly = false)
        {
            // Sets Manual, and the due day never falls before LastDay, keeping TryRead's rule that
            // the due day not precede the start day: for LastDay 12 and today 9 the due day
            // becomes 12.
            return new DungeonRecord(record.LastDay, Math.Max(record.LastDay, today),
                record.Hold, record.Layout, true, growthOnly);
        }
        public static bool Due(DungeonRecord record, int today)
        {
            // A negative day is never due; a manual record is due on any other day, whatever its
            // DueDay.
            return today >= 0 && (record.Manual || today >= record.DueDay);
        }

        public static DungeonHold Hold(bool property, bool occupied, bool away,
            bool looseItem = false, bool openChest = false)
        {
            // Checks run in a fixed priority: property first, then players away, loose items, an
            // open chest, and finally occupancy.
            if (property) return DungeonHold.Property;
            if (away) return DungeonHold.Away;
            if (looseItem) return DungeonHold.LooseItem;
            if (openChest) return DungeonHold.OpenChest;
            return occupied ? DungeonHold.Occupied : DungeonHold.None;
        }

        public static DungeonHold InteriorHold(DungeonHold contents, bool occupied, bool away, bool openChest)
        {
            // Unlike Hold, players away outrank the contents hold, and any contents hold other
            // than None outranks an open chest or occupancy.
            if (away) return DungeonHold.Away;
            if (contents != DungeonHold.None) return contents;
            if (openChest) return DungeonHold.OpenChest;
            return occupied ? DungeonHold.Occupied : DungeonHold.None;
        }
        public static bool RecheckInterior(bool loaded, bool nearby, DungeonHold hold)
        {
            // An interior is rechecked only when it is loaded or near, and only while its hold is
            // neither None nor Paused.
            return (loaded || nearby) && hold != DungeonHold.None && hold != DungeonHold.Paused;
        }

        public static bool SiteHoverShows(string hover, string hoveredPrefab)
        {
            // Shows the hover when there is no other hover text, or when the hovered prefab's name
            // starts with Ashlands_Fortress_Gate.
            return string.IsNullOrEmpty(hover) || hoveredPrefab != null
                && hoveredPrefab.StartsWith("Ashlands_Fortress_Gate", StringComparison.Ordinal);
        }

        public static (DungeonCountdown kind, int count) Countdown(DungeonRecord record, double worldDays)
        {
            // A NaN, infinite or negative world time gives the default countdown.
            if (double.IsNaN(worldDays) || double.IsInfinity(worldDays) || worldDays < 0) return default;
            // Blocking holds are reported with count 0 before any timer math, so they show even
            // while the timer is still running.
            if (record.Hold == DungeonHold.Paused) return (DungeonCountdown.Paused, 0);
            if (record.Hold == DungeonHold.Property) return (DungeonCountdown.Property, 0);
            if (record.Hold == DungeonHold.LooseItem) return (DungeonCountdown.LooseItem, 0);
            if (record.Hold == DungeonHold.OpenChest) return (DungeonCountdown.OpenChest, 0);
            if (record.Hold == DungeonHold.Grave) return (DungeonCountdown.Grave, 0);
            if (record.Hold == DungeonHold.Pet) return (DungeonCountdown.Pet, 0);
            if (record.Hold == DungeonHold.Progression) return (DungeonCountdown.Progression, 0);
            if (record.Hold == DungeonHold.SharedChest) return (DungeonCountdown.SharedChest, 0);
            double remainingDays = record.DueDay - worldDays;
            if (!record.Manual && remainingDays > 0)
            {
                // Rounds up to whole hours: DueDay 10 at worldDays 8.25 leaves 1.75 days, or 42
                // hours, and since 42 is not a multiple of 24 the result is (DaysHours, 42), shown
                // as 1 d 18 h.
                double hours = Math.Ceiling(remainingDays * 24);
                if (hours >= 24)
                {
                    if (hours <= int.MaxValue && hours % 24 != 0)
                        return (DungeonCountdown.DaysHours, (int)hours);
                    // Exact whole days show as days alone: 2.0 days left gives 48 hours and (Days,
                    // 2), and 1.0 day gives (Day, 1); hour counts above int.MaxValue also land
                    // here.
                    int days = (int)Math.Ceiling(hours / 24);
                    return (days == 1 ? DungeonCountdown.Day : DungeonCountdown.Days, days);
                }
                int shownHours = (int)hours;
                // Under a day, even a sliver rounds up: 0.01 days is 0.24 hours, ceiling 1, giving
                // (Hour, 1).
                return (shownHours == 1 ? DungeonCountdown.Hour : DungeonCountdown.Hours, shownHours);
            }
            // Away is reported only once the timer has run out or the record is manual.
            if (record.Hold == DungeonHold.Away) return (DungeonCountdown.Away, 0);
            // An occupied dungeon maps to Empty, whose map text reads Occupied; any other
            // remaining hold, None included, maps to Due.
            return (record.Hold == DungeonHold.Occupied ? DungeonCountdown.Empty : DungeonCountdown.Due, 0);
        }

        public static string MapLine(DungeonCountdown kind, int count)
        {
            // Negative counts print as 0, in invariant digits so the text does not depend on the
            // player's culture.
            string number = Math.Max(0, count).ToString(CultureInfo.InvariantCulture);
            switch (kind)
            {
                case DungeonCountdown.Day: case DungeonCountdown.Days:
                    return Lang.T("dungeons.map.days", "{0} d", number);
                case DungeonCountdown.Hour: case DungeonCountdown.Hours:
                    return Lang.T("dungeons.map.hours", "{0} h", number);
                case DungeonCountdown.DaysHours:
                    // Here count is total hours, split into whole days and the hours left over: 42
                    // gives 1 and 18.
                    return Lang.T("dungeons.map.days_hours", "{0} d {1} h",
                        (count / 24).ToString(CultureInfo.InvariantCulture),
                        (count % 24).ToString(CultureInfo.InvariantCulture));
                case DungeonCountdown.Due: return Lang.T("dungeons.map.reset_due", "Reset due");
                case DungeonCountdown.Empty: return Lang.T("dungeons.map.occupied", "Occupied");
                case DungeonCountdown.Property: return Lang.T("dungeons.map.property", "Player property");
                case DungeonCountdown.Away: return Lang.T("dungeons.map.away", "Players away");
                case DungeonCountdown.LooseItem: return Lang.T("dungeons.map.loose_item", "Loose items");
                case DungeonCountdown.OpenChest: return Lang.T("dungeons.map.open_chest", "Chest open");
                case DungeonCountdown.Grave: return Lang.T("dungeons.map.grave", "Gravestone");
                case DungeonCountdown.Pet: return Lang.T("dungeons.map.pet", "Tamed creature");
                case DungeonCountdown.Progression: return Lang.T("dungeons.map.progression", "Quest item");
                case DungeonCountdown.SharedChest: return Lang.T("dungeons.map.shared_chest", "Protected chest");
                case DungeonCountdown.Paused: return Lang.T("dungeons.reset.paused", "Reset paused");
                // Any kind without a case gives null.
                default: return null;
            }
        }

        /// <summary>
        /// Remembers the last text built for a prefix and countdown, so an unchanged hover reuses
        /// that string without calling describe again.
        /// </summary>
        public sealed class HoverCache
        {
            private readonly Func<DungeonCountdown, int, string> _describe;
            private (DungeonCountdown kind, int count) _countdown;
            private string _prefix, _text;
            public HoverCache(Func<DungeonCountdown, int, string> describe) { _describe = describe; }
            public void Clear() { _prefix = _text = null; }
            public string Format(string prefix, (DungeonCountdown kind, int count) countdown)
            {
                // A None countdown returns the prefix as is and leaves the cache untouched.
                if (countdown.kind == DungeonCountdown.Hidden) return prefix;
                // A null _text, after construction or Clear, forces a rebuild even when prefix and
                // countdown match.
                if (_text != null && _prefix == prefix && _countdown == countdown) return _text;
                // A null or empty prefix drops the leading line instead of leaving a blank one.
                _text = (string.IsNullOrEmpty(prefix) ? "" : prefix + "\n")
                    + _describe(countdown.kind, countdown.count);
                _countdown = countdown; _prefix = prefix;
                return _text;
            }
        }
    }
}
