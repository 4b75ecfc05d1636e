/*
 * Pure decision rules for dungeon resets that need no live objects: a random coverage period, drop
 * age and hold checks, the per-object action, and deposit detection over item totals.
 */
using System.Collections.Generic;

namespace CyriBex.Dungeons;

public sealed class DungeonLootCoverage
{
    private long _period;
    public void End() => _period = 0;
    public long Current()
    { while (_period == 0) _period = System.BitConverter.ToInt64(System.Guid.NewGuid().ToByteArray(), 0); return _period; }
    public bool CarryUnmarked(long layoutPeriod) => layoutPeriod != Current();
}

public static class DungeonContentsRules
{
    /// <summary>
    /// In 100-nanosecond ticks this is one hour.
    /// </summary>
    public const long DespawnAge = 36000000000L;
    public static bool IsOldDrop(long spawnedAt, long now) =>
        spawnedAt > 0 && now >= spawnedAt && now - spawnedAt >= DespawnAge;

    public static DungeonHold LooseItemHold(bool ageEligible, bool zoneLoaded, bool hasInstance, bool nativeCanDespawn)
    {
        // Example: an age-eligible drop with no instance in an unloaded zone returns None. In a
        // loaded zone it returns Occupied instead.
        if (ageEligible && (hasInstance ? nativeCanDespawn : !zoneLoaded)) return DungeonHold.None;
        return zoneLoaded && (!ageEligible || hasInstance) ? DungeonHold.Property : DungeonHold.Occupied;
    }

    public static DungeonContentAction Decide(bool playerProperty, bool looseItem, bool canDespawn,
        bool layoutOwned, bool lootChest, bool hasItems, bool playerFilled, bool legacyLayout)
    {
        if (playerProperty) return DungeonContentAction.Block;
        if (looseItem) return canDespawn ? DungeonContentAction.Retire : DungeonContentAction.Block;
        if (!layoutOwned) return DungeonContentAction.Keep;
        if (!lootChest || !hasItems || !(playerFilled || legacyLayout))
            return DungeonContentAction.Retire;
        return DungeonContentAction.Carry;
    }

    /// <summary>Portable comparison at the inventory-operation layer, including payload and quality markers.</summary>
    public static bool HasDeposit<T>(IReadOnlyDictionary<T, long> before, IReadOnlyDictionary<T, long> after)
    {
        // Any key that is new or larger after the write counts as a deposit. Decreases are
        // ignored.
        foreach (var item in after)
            if (!before.TryGetValue(item.Key, out var old) || item.Value > old) return true;
        return false;
    }
}
