/*
 * Pure decisions about what in or around a dungeon site may be cleared, replaced or kept. Each
 * method works only from flags, names or raw values the caller has already gathered. None holds
 * state or touches the game, so each result depends only on its arguments. Several methods return
 * a DungeonHold or DungeonContentAction that says why something is held back. ProtectedItem adds
 * DungeonRewardRules rewards to the progression item names.
 */
using System;

namespace CyriBex.Dungeons;

public static class DungeonContentsRules
{
    public const long DespawnAge = 36000000000L; // Valheim's StandardItemDespawn.
    /// <summary>
    /// A drop is old only when its spawn time is positive, the clock is not behind it, and its age
    /// has reached DespawnAge; a zero spawn time never qualifies.
    /// </summary>
    public static bool IsOldDrop(long spawnedAt, long now) =>
        spawnedAt > 0 && now >= spawnedAt && now - spawnedAt >= DespawnAge;
    public static bool SiteDebrisPrefab(string prefab) => prefab == "Blackwood" ||
        prefab == "Stone" || prefab == "Grausten" || prefab == "BronzeScrap";
    /// <summary>
    /// Only a known single-item stack that is not from an inventory and is not carried, crafted or
    /// custom counts as a surface drop.
    /// </summary>
    public static bool SurfaceDrop(bool known, int stack, bool fromInventory, bool carried,
        bool crafted, bool custom) => known && stack == 1 && !fromInventory && !carried && !crafted && !custom;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so non-player characters qualify, and fish qualify
    /// whatever the other two flags say.
    /// </summary>
    public static bool LayoutSpawn(bool character, bool player, bool fish) => character && !player || fish;
    /// <summary>
    /// Checks run in order: a grave with items wins over a tame, a tame over progression, and
    /// progression over chest custody; None means nothing holds it.
    /// </summary>
    public static DungeonHold InteriorContentsHold(bool graveWithItems, bool tame, bool
        progression, bool chestCustody) => graveWithItems ? DungeonHold.Grave : tame ? DungeonHold.Pet :
        progression ? DungeonHold.Progression : chestCustody ? DungeonHold.SharedChest : DungeonHold.None;
    public static bool RetireInterior(bool legacyChest, bool grave, bool player,
        bool progressionFixture, bool built, bool itemDrop, bool layoutOwned) => !legacyChest &&
        !grave && !player && !progressionFixture && (built || itemDrop || layoutOwned);
    public static DungeonHold LooseItemHold(bool ageEligible, bool zoneLoaded, bool hasInstance,
        bool nativeCanDespawn)
    {
        // A detached instance outlives its ZDO but retains the native age gate.
        if (ageEligible && (hasInstance ? nativeCanDespawn : !zoneLoaded)) return DungeonHold.None;
        // In the remaining cases, a loaded zone holds the item as Property when it is young or has
        // an instance. An eligible item in a loaded zone with no instance is Occupied, and so is
        // any item in an unloaded zone that reaches this line.
        return zoneLoaded && (!ageEligible || hasInstance) ? DungeonHold.Property : DungeonHold.Occupied;
    }
    public static bool IsLegacyCarryChest(bool playerBuilt, bool playerFilled, bool floorMarked) =>
        !playerBuilt && (playerFilled || floorMarked);
    public static bool WithinSurface(float x, float y, float z, bool guard)
    {
        // A guard area has a 65 horizontal radius and a 45 vertical half-height; otherwise these
        // are 32 and 25. Example: x=30, z=10 gives 1000, which is at most 1024, so it is inside
        // the smaller area.
        float radius = guard ? 65F : 32F;
        return Math.Abs(y) <= (guard ? 45F : 25F) && x * x + z * z <= radius * radius;
    }
    public static bool CanRefillSiteChest(byte[] inventory)
    {
        // With no stored inventory the chest may be refilled; a blob of any length other than 6 or
        // 8 bytes may not.
        if (inventory == null) return true;
        if (inventory.Length != 6 && inventory.Length != 8) return false;
        // The first four bytes must fall in a range that depends on the length (108 to 110 for 6
        // bytes, 101 to 107 for 8), and the bytes after them must read as zero.
        int header = BitConverter.ToInt32(inventory, 0);
        if (inventory.Length == 6 ? header < 108 || header > 110 : header < 101 || header >= 108)
            return false;
        return (inventory.Length == 6 ? BitConverter.ToUInt16(inventory, 4) :
            BitConverter.ToInt32(inventory, 4)) == 0;
    }
    /// <summary>
    /// Prefab names must match exactly, except the Eye prefix, which ignores case; a null prefab
    /// falls through to the item check.
    /// </summary>
    public static bool ProgressionFixture(string prefab, string item) =>
        StringComparer.Ordinal.Equals(prefab, "Charred_altar_bellfragment") ||
        StringComparer.Ordinal.Equals(prefab, "Morkhalla_ChestAncient") ||
        StringComparer.Ordinal.Equals(prefab, "Morkhalla_Drawbridge") ||
        prefab?.StartsWith("Morkhalla_Eye", StringComparison.OrdinalIgnoreCase) == true ||
        ProgressionItem(item);
    /// <summary>
    /// BellFragment must match exactly, while both prefixes ignore case; null is never a
    /// progression item.
    /// </summary>
    public static bool ProgressionItem(string item) => item is "BellFragment" ||
        (item?.StartsWith("AncientGemstone", StringComparison.OrdinalIgnoreCase) ?? false) ||
        (item?.StartsWith("Dyrnwyn", StringComparison.OrdinalIgnoreCase) ?? false);
    public static bool ProtectedItem(string item) =>
        DungeonRewardRules.IsReward(item) || ProgressionItem(item);
    public static bool ReplaceSiteFixture(bool playerProperty, bool oneTime, bool supported,
        bool chest, bool emptyChest, bool linkedOutside, bool surface = true) =>
        !playerProperty && !oneTime && supported && (!chest || !surface || emptyChest) &&
        !linkedOutside;
    public static bool RetireInteriorSpawn(bool expectedPrefab, bool ordinary, bool inside) =>
        expectedPrefab && ordinary && inside;
    public static float FixtureDistance(float distanceSquared, float horizontalSquared,
        float angle, bool settles) => !(angle <= 1F) || !((settles ? horizontalSquared : distanceSquared) <= 0.01F)
            ? float.PositiveInfinity : distanceSquared;
    public static DungeonContentAction DecideSurface(bool playerProperty, bool looseItem,
        bool canDespawn) => playerProperty || looseItem && !canDespawn
            ? DungeonContentAction.Block : DungeonContentAction.Keep;
}
