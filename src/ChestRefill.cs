/*
 * Refills emptied world loot chests a set number of in-game days after they were emptied. A
 * postfix on Container.Save stamps an emptied world chest with the current day on its ZDO and
 * clears the stamp once items return. Check does the refill on the owner: it reloads the
 * inventory, asks RefillRules what to do, and when a fill is due rolls the default loot with the
 * table swapped for ChestLootTableRules.ForFill. Awake and the open, stack and take-all RPC
 * prefixes call Check directly, while the CheckForChanges postfix calls it only when OwnerTick
 * allows. Other patches keep emptied world chests from being auto-destroyed, switch to the fill
 * table during dungeon loot renewal, and add the remaining time to hover text.
 */
using HarmonyLib;
using CyriBex.Core;

namespace CyriBex.Dungeons;

/// <summary>Refills emptied world loot chests from their default loot table a configurable number of in-game days after they were emptied.</summary>

public static class ChestRefill
{
  /// <summary>
  /// Null until Init and again after the Ledger reset; every reader checks for null.
  /// </summary>
  static Setting<bool> _on;
  static Setting<float> _days;

  static Harmony _harmony;

  /// <summary>
  /// ZDO key for the day the chest was found empty; -1 means no stamp.
  /// </summary>
  static readonly int StampKey = "cyribex.dungeons.emptied".GetStableHashCode();
  /// <summary>
  /// While set, Ticked does nothing; Check called from other patches still runs.
  /// </summary>
  internal static bool TickPaused;

  /// <summary>
  /// Caches the formatted hover line; it is cleared whenever translations may have changed.
  /// </summary>
  static readonly RefillRules.HoverCache HoverLine = new();

  /// <summary>
  /// Keeping the delegate in a static field avoids making a new delegate on every hover.
  /// </summary>
  static readonly System.Func<string, string, string> HoverPhrase = Phrase;
  public static void Init(SettingsPage page)
  {
    _on = page.Toggle("chest_refill", "Refill loot chests",
        value: true, policy: SettingPolicy.ServerAdmin);
    _days = page.Slider("chest_days", "Refill after days",
        value: RefillRules.DefaultDays, min: RefillRules.MinDays, max: RefillRules.MaxDays, step: 1f,
        policy: SettingPolicy.ServerAdmin);

    _harmony = new Harmony("miteren.cyribex.dungeons.chestrefill");

    LedgerTrack.Patch(_harmony, "dungeons chest refill");

    _harmony.PatchAll(typeof(Patches));

    Localization.OnLanguageChange += LanguageChanged;

    // The LedgerTrack callback removes the language handler again.
    LedgerTrack.Subscription("dungeons chest words", () => Localization.OnLanguageChange -= LanguageChanged);

    Ledger.Add("dungeons chest refill state",
        () => { _on = null; _days = null; HoverLine.Clear(); });

    // Does nothing if Localization does not exist yet; the Awake patch tries again later.
    RegisterWords();
  }

  static void RegisterWords()
  {
    var loc = Localization.m_instance;

    if (loc == null) return;

    bool added = false;

    // Only missing keys are added, so translations that already exist are kept.
    foreach (var word in RefillRules.Words)
      if (!loc.m_translations.ContainsKey(word.Key))
      {
        loc.AddWord(word.Key, Lang.Derived(word.Key, word.Value));

        added = true;
      }

    if (!added) return;

    // Evicts the localization cache so strings resolved earlier pick up the new words, then drops
    // the cached hover line.
    loc.m_cache.EvictAll();

    HoverLine.Clear();
  }

  static void LanguageChanged()
  {
    // The hover line is cleared before the words are registered again for the new language.
    HoverLine.Clear();

    RegisterWords();
  }

  static string Phrase(string key, string fallback)
  {
    var loc = Localization.m_instance;

    // Falls back to the given text when the key is not in the current translations.
    return loc != null && loc.m_translations.ContainsKey(key) ? loc.Localize("$" + key) : fallback;
  }

  public static bool Enabled => _on?.Value == true;

  /// <summary>
  /// -1 when no world is running; Check treats a negative day as unreadable.
  /// </summary>
  public static int Today() => EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay() : -1;

  /// <summary>Day the chest was found empty, or -1.</summary>
  public static int Stamp(Container c)
  {
    if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return -1;

    return c.m_nview.GetZDO().GetInt(StampKey, -1);
  }

  /// <summary>Writes the stamp and keeps the container's saved revision in step, so the write does not look like an inventory change.</summary>
  public static void SetStamp(Container c, int day)
  {
    if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return;

    ZDO zdo = c.m_nview.GetZDO();

    if (zdo.GetInt(StampKey, -1) == day) return;

    // Read before the write: only a container that had seen the latest revision gets the new one
    // after the stamp.
    bool canUpdateRevision = c.m_lastRevision == zdo.DataRevision;

    zdo.Set(StampKey, day);

    // Only the owner takes the new revision, so the stamp write alone does not look like a changed
    // inventory.
    if (canUpdateRevision && c.m_nview.IsOwner()) c.m_lastRevision = zdo.DataRevision;
  }

  public static bool IsWorldChest(Container c)
  {
    if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return false;

    Piece piece = c.GetComponentInParent<Piece>();

    // Counts as player-built if either the ZDO creator or a parent Piece creator is set.
    bool playerBuilt = RefillRules.IsPlayerBuilt(c.m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L), piece != null && piece.GetCreator() != 0L);

    // Tombstones, wagons, containers with a root override and public-privacy containers count as
    // special.
    bool special = RefillRules.IsSpecial(c.GetComponent<TombStone>() != null, c.m_wagon != null, c.m_rootObjectOverride != null, c.m_privacy == Container.PrivacySetting.Public);

    // A refill needs a non-empty default drop table to roll from.
    bool hasLoot = c.m_defaultItems != null && c.m_defaultItems.m_drops != null && c.m_defaultItems.m_drops.Count > 0;

    return RefillRules.IsWorldChest(playerBuilt, special, hasLoot);
  }

  /// <summary>After a save, stamps an emptied world chest with today's day, and clears the stamp once it holds items again.</summary>
  static void Saved(Container c)
  {
    if (!Enabled || c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
    if (DungeonReset.PausesTimers(c.transform.position)) return;
    if (c.m_inventory == null || !IsWorldChest(c)) return;

    // Items present clear any stamp, so a restocked chest starts over.
    if (c.m_inventory.NrOfItems() > 0) { SetStamp(c, -1); return; }

    // Stamps only when the game has added its defaults and no stamp exists yet, so later saves
    // keep the first empty day.
    if (Stamp(c) == -1 && c.m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false)) SetStamp(c, Today());

  }

  /// <summary>Periodic check on the owner that hands a chest to Check when the refill rules say so.</summary>
  static void Ticked(Container c)
  {
    if (!Enabled || c == null || _days == null || TickPaused) return;
    if (DungeonReset.PausesTimers(c.transform.position)) return;

    ZNetView nview = c.m_nview;

    if (nview == null || !nview.IsValid() || nview.GetZDO() == null || !nview.IsOwner()) return;

    int stamp = Stamp(c);
    // Flags a world chest that is empty after its defaults were added but has no stamp.
    bool restartPendingEmpty = false;

    int items = -1;
    bool addedDefaults = false;

    // Inventory and the defaults flag are read only when there is no stamp; otherwise -1 and false
    // are passed.
    if (stamp == -1)
    {
      addedDefaults = nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false);
      items = c.m_inventory == null ? -1 : c.m_inventory.NrOfItems();

      if (addedDefaults && items == 0) restartPendingEmpty = IsWorldChest(c);
    }

    // The day count is clamped first; for example, a slider at 10 passes 10.
    if (!RefillRules.OwnerTick(stamp, Today(), RefillRules.ClampDays(_days.Value), restartPendingEmpty, items, addedDefaults)) return;

    Check(c);
  }

  /// <summary>Returns whether the chest now holds new items. An unreadable day or an unloaded inventory is ignored entirely rather than guessed at.</summary>
  public static bool Check(Container c)
  {
    if (!Enabled || _days == null || c == null || c.m_inventory == null || ZNet.instance == null) return false;
    if (DungeonReset.PausesTimers(c.transform.position)) return false;

    ZNetView nview = c.m_nview;

    if (nview == null || !nview.IsValid()) return false;

    ZDO zdo = nview.GetZDO();

    if (zdo == null || !nview.IsOwner()) return false;

    // The game marks a container once its defaults have been rolled; before that it was never filled.
    if (!zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) return false;

    if (!IsWorldChest(c)) return false;

    // A chest in use is left alone.
    bool heldNow = InUse(c, zdo);

    int today = Today();

    // A chest in use or a negative day ends the check before the inventory is reloaded.
    if (heldNow || today < 0) return false;

    // Reload the saved inventory before deciding.
    c.Load();

    int windowDays = RefillRules.ClampDays(_days.Value);

    // Blocked is computed only for an empty chest that Decide marks due; DungeonGuard gets a
    // callback that runs Check again.
    bool blocked = c.m_inventory.NrOfItems() == 0 && RefillRules.Decide(Stamp(c), today, windowDays) == RefillStep.Refill && DungeonGuard.Blocked(c.m_nview, () => { if (c != null) Check(c); });
    // Any step other than Nothing, ClearStamp or WriteStamp goes on to the fill below.
    OwnerAct ownerStep = RefillRules.OwnerStep(true, heldNow, c.m_inventory.NrOfItems(), Stamp(c), today, windowDays, blocked);
    if (ownerStep == OwnerAct.None) return false;

    if (ownerStep == OwnerAct.ClearStamp) { SetStamp(c, -1); return false; }
    if (ownerStep == OwnerAct.WriteStamp) { SetStamp(c, today); return false; }

    DropTable normalLoot = c.m_defaultItems;

    c.m_defaultItems = ChestLootTableRules.ForFill(normalLoot, true);

    // The finally block restores the chest's own table even if AddDefaultItems throws.
    try { c.AddDefaultItems(); } finally { c.m_defaultItems = normalLoot; }

    // Only new items clear the stamp; an empty fill keeps today's stamp.
    bool filled = c.m_inventory.NrOfItems() > 0;

    SetStamp(c, filled ? -1 : today);

    MwLog.Debug($"dungeons chest refill {c.name} items={c.m_inventory.NrOfItems()}");

    return filled;
  }

  /// <summary>
  /// In use either locally or through the networked in-use flag.
  /// </summary>
  static bool InUse(Container c, ZDO zdo) => c.IsInUse() || zdo.GetInt(ZDOVars.s_inUse, 0) == 1;

  static class Patches
  {
    /// <summary>While a dungeon swap renews loot, a world chest fills from the refill table; the finalizer restores its own table.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Low)]
    static void ReplacementLoot(Container __instance, out DropTable __state)
    {
      // A null state tells the finalizer that the table was not swapped.
      __state = null;

      // Swaps only during DungeonSwap.RenewingLoot and only for world chests.
      if (!DungeonSwap.RenewingLoot || !ChestRefill.IsWorldChest(__instance)) return;

      __state = __instance.m_defaultItems;
      __instance.m_defaultItems = ChestLootTableRules.ForFill(__state, true);
    }
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    [HarmonyFinalizer]
    static void RestoreReplacementTable(Container __instance, DropTable __state)
    {
      if (__state != null) __instance.m_defaultItems = __state;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    [HarmonyPostfix]
    static void Hover(Container __instance, ref string __result)
    {
      // The day length must be positive because the network time is divided by it below.
      if (!Enabled || _days == null || ZNet.instance == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0 || __instance.m_inventory == null || !IsWorldChest(__instance)) return;

      if (DungeonReset.PausesTimers(__instance.transform.position)) return;

      var zdo = __instance.m_nview.GetZDO();
      // Time is passed in fractional days; for example, 6000 s with a 1200 s day gives 5.0.
      double remaining = RefillRules.RemainingForHover(true, true, zdo.GetBool(ZDOVars.s_addedDefaultItems, false), __instance.m_inventory.NrOfItems(), Stamp(__instance), ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec, RefillRules.ClampDays(_days.Value));

      // A negative result means no hover line is added.
      if (remaining < 0d) return;

      // Shows the empty state only when no time is left, the chest is not in use and DungeonGuard
      // confirms the area is clear.
      bool empty = remaining == 0d && !InUse(__instance, zdo) && DungeonGuard.CanConfirmClear(__instance.transform.position);

      __result = HoverLine.Format(__result, remaining, empty, HoverPhrase);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Save))]
    [HarmonyPostfix]
    static void Save(Container __instance) => Saved(__instance);

    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    [HarmonyPostfix]
    static void Awake(Container __instance)
    {
      // Registering here covers the case where Localization did not exist yet during Init.
      RegisterWords();

      // A chest that is due refills when it loads.
      Check(__instance);
    }

    /// <summary>
    /// Refilling before the open request is handled lets the player see the new loot.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
    [HarmonyPrefix]
    static void RequestOpen(Container __instance) => Check(__instance);

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestStack))]
    [HarmonyPrefix]
    static void RequestStack(Container __instance) => Check(__instance);

    [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestTakeAll))]
    [HarmonyPrefix]
    static void RequestTakeAll(Container __instance) => Check(__instance);

    /// <summary>A world chest set to be destroyed when empty is kept while the refill applies; the finalizer restores the flag.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
    [HarmonyPrefix]
    static void KeepEmpty(Container __instance, out bool? __state)
    {
      // The original flag is recorded before any change; a null state means the finalizer has
      // nothing to restore.
      __state = __instance.m_autoDestroyEmpty;

      if (!__state.Value || !Enabled || DungeonReset.PausesTimers(__instance.transform.position)) return;

      // Clears the flag only when KeepEmpty agrees for an owned world chest.
      if (RefillRules.KeepEmpty(true, __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner(), IsWorldChest(__instance)))

        __instance.m_autoDestroyEmpty = false;
    }

    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
    [HarmonyFinalizer]
    static void RestoreEmptyDestroy(Container __instance, bool? __state)
    {
      // Puts back the flag recorded by the prefix.
      if (__state.HasValue) __instance.m_autoDestroyEmpty = __state.Value;
    }

    /// <summary>Runs the refill tick after each change check.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
    [HarmonyPostfix]
    static void Tick(Container __instance) => Ticked(__instance);
  }
}
