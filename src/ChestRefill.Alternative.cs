using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Dungeons
{
    /// <summary>
    /// ChestRefill - a world chest that has been looted down to nothing comes back full after the set
    /// number of days. Other players' containers and building storage are never touched because only a
    /// chest the world filled itself is redone.
    /// </summary>
    public static class ChestRefill
    {
        static Setting<bool> _on;
        static Setting<float> _days;
        static Harmony _harmony;
        internal static bool TickPaused;

        /// <summary>Init - binds the two settings, patches containers and adds the refill phrases.</summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("chest_refill", "Refill loot chests", true, SettingPolicy.Multiplayer, false);
            _days = page.Slider("chest_days", "Refill after days", 10f, 1f, 30f, 1f, SettingPolicy.Multiplayer, false);
            _harmony = new Harmony("miteren.cyribex.dungeons.chestrefill");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "dungeons chest refill");
            // The phrases are added again on every language change.
            Localization.OnLanguageChange += RegisterWords;
            // The handler is recorded so it can be unsubscribed again.
            LedgerTrack.Subscription("dungeons chest words", delegate { Localization.OnLanguageChange -= RegisterWords; });
            Ledger.Add("dungeons chest refill state", delegate {
                _on = null;
                _days = null;
            });
            RegisterWords();
        }

        static void RegisterWords()
        {
            Localization loc = Localization.m_instance;
            if (loc == null) return;
            bool added = false;
            foreach (KeyValuePair<string, string> w in RefillRules.Words)
            {
                // A phrase that is already present is kept, so an existing translation wins over
                // the derived text.
                if (loc.m_translations.ContainsKey(w.Key)) continue;
                loc.AddWord(w.Key, Lang.Derived(w.Key, w.Value));
                added = true;
            }
            // The lookup cache is emptied only when something was added, so lookups of the new
            // keys don't come back stale.
            if (added) loc.m_cache.EvictAll();
        }

        // The fallback covers a key no translation carries.
        static string Phrase(string key, string fallback)
        {
            Localization loc = Localization.m_instance;
            return loc != null && loc.m_translations.ContainsKey(key) ? loc.Localize("$" + key) : fallback;
        }

        /// <summary>Enabled - the refill toggle.</summary>
        public static bool Enabled
        {
            get { return _on != null && _on.Value; }
        }

        static readonly int StampKey = "cyribex.dungeons.emptied".GetStableHashCode();

        /// <summary>Today - the in world day number, -1 before the world is loaded.</summary>
        public static int Today()
        {
            // Checked with Unity's lifetime test. Check stops on the -1.
            if (!(EnvMan.instance != null) || !(ZNet.instance != null)) return -1;
            return EnvMan.instance.GetDay();
        }

        /// <summary>Stamp - the empty day on a chest, -1 for never.</summary>
        public static int Stamp(Container c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return -1;
            return c.m_nview.GetZDO().GetInt(StampKey, -1);
        }

        /// <summary>SetStamp - writes the stamp, and keeps the container's revision in step when it already was.</summary>
        public static void SetStamp(Container c, int day)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return;
            ZDO zdo = c.m_nview.GetZDO();
            if (zdo.GetInt(StampKey, -1) == day) return;
            // If the container was in step with the ZDO before the write, it is moved forward
            // after it, so the stamp write alone doesn't look like a new inventory revision.
            bool withHost = c.m_lastRevision == zdo.DataRevision;
            zdo.Set(StampKey, day, false);
            if (withHost && c.m_nview.IsOwner()) c.m_lastRevision = zdo.DataRevision;
        }

        /// <summary>
        /// IsWorldChest - only chests the world filled count: not player built, not a tombstone, wagon,
        /// root-overridden or public chest, and with default loot to give.
        /// </summary>
        public static bool IsWorldChest(Container c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return false;
            Piece p = c.GetComponentInParent<Piece>();
            // A creator counts whether it is on the ZDO or on a parent piece.
            bool built = RefillRules.IsPlayerBuilt(c.m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L), p != null && p.GetCreator() != 0L);
            bool special = RefillRules.IsSpecial(
                c.GetComponent<TombStone>() != null,
                c.m_wagon != null,
                c.m_rootObjectOverride != null,
                c.m_privacy == Container.PrivacySetting.Public);
            // Without a default drop table there is nothing to refill with.
            bool defaults = c.m_defaultItems != null && c.m_defaultItems.m_drops != null && c.m_defaultItems.m_drops.Count > 0;
            return RefillRules.IsWorldChest(built, special, defaults);
        }

        static void Saved(Container c)
        {
            if (!Enabled || c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            if (DungeonReset.OwnsRenewal(c.transform.position)) return;
            if (c.m_inventory == null || !IsWorldChest(c)) return;
            // Any item left clears the stamp, so a partly looted chest never counts down.
            if (c.m_inventory.NrOfItems() > 0)
            {
                SetStamp(c, -1);
                return;
            }
            // Backfill: a looted empty chest with no stamp yet is stamped today.
            if (Stamp(c) == -1 && c.m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false)) SetStamp(c, Today());
        }

        /// <summary>
        /// Cheap gate run every frame. Check only runs when OwnerTick allows it.
        /// </summary>
        static void Ticked(Container c)
        {
            if (!Enabled || c == null || _days == null || TickPaused) return;
            if (DungeonReset.OwnsRenewal(c.transform.position)) return;
            ZNetView nview = c.m_nview;
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null || !nview.IsOwner()) return;
            int s = Stamp(c);
            bool eligible = false;
            // -1 means the count was not read, which happens when a stamp already exists.
            int items = -1;
            bool added = false;
            if (s == -1)
            {
                added = nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false);
                items = c.m_inventory == null ? -1 : c.m_inventory.NrOfItems();
                if (added && items == 0) eligible = IsWorldChest(c);
            }
            if (!RefillRules.OwnerTick(s, Today(), RefillRules.ClampDays(_days.Value), eligible, items, added)) return;
            Check(c);
        }

        /// <summary>
        /// Check - the single decision point, run on wake, before an open, stack or take all, and off the
        /// per frame tick. Stamps an emptied chest and refills it once the days have passed.
        /// </summary>
        public static bool Check(Container c)
        {
            if (!Enabled || _days == null || c == null || c.m_inventory == null || ZNet.instance == null) return false;
            if (DungeonReset.OwnsRenewal(c.transform.position)) return false;
            if (c.m_nview == null || !c.m_nview.IsValid()) return false;
            ZDO zdo = c.m_nview.GetZDO();
            if (zdo == null || !c.m_nview.IsOwner()) return false;
            // Only a chest whose default loot was already added.
            if (!zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) return false;
            if (!IsWorldChest(c)) return false;
            // Open here or on another peer (the ZDO flag). It is never refilled while someone
            // looks inside.
            bool open = c.IsInUse() || zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
            int day = Today();
            if (open || day < 0) return false;
            // Loads the inventory from the ZDO so the count below reflects the synced contents.
            c.Load();
            int days = RefillRules.ClampDays(_days.Value);
            bool baseNear = false;
            // The dungeon guard is only asked when a refill is due and the chest is empty.
            if (c.m_inventory.NrOfItems() == 0 && RefillRules.Decide(Stamp(c), day, days) == RefillStep.Refill)
            {
                // The callback runs Check again. The Unity null test also covers a destroyed
                // chest.
                baseNear = DungeonGuard.Blocked(c.m_nview, delegate { if (c != null) Check(c); });
            }
            // Decided on a fresh item count and stamp.
            OwnerAct act = RefillRules.OwnerStep(true, open, c.m_inventory.NrOfItems(), Stamp(c), day, days, baseNear);
            if (act == OwnerAct.Nothing) return false;
            if (act == OwnerAct.ClearStamp)
            {
                SetStamp(c, -1);
                return false;
            }
            if (act == OwnerAct.WriteStamp)
            {
                SetStamp(c, day);
                return false;
            }
            AutomaticChestLoot.Run(zdo, c.AddDefaultItems);
            bool filled = c.m_inventory.NrOfItems() > 0;
            // If the drop roll gave nothing, the stamp moves to today and the countdown starts
            // again.
            SetStamp(c, filled ? -1 : day);
            MwLog.Debug("dungeons chest refill " + c.name + " items=" + c.m_inventory.NrOfItems());
            return filled;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Container), "GetHoverText")]
            [HarmonyPostfix]
            static void Hover(Container __instance, ref string __result)
            {
                // A day length of zero or less is rejected before it is used as a divisor below.
                if (!Enabled || _days == null || ZNet.instance == null || EnvMan.instance == null || EnvMan.instance.m_dayLengthSec <= 0) return;
                if (__instance.m_inventory == null || !IsWorldChest(__instance)) return;
                if (DungeonReset.OwnsRenewal(__instance.transform.position)) return;
                // Fractional day number, e.g. 4500 s / 1800 s per day = 2.5.
                string line = RefillRules.HoverText(Enabled, true,
                    __instance.m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false),
                    __instance.m_inventory.NrOfItems(), Stamp(__instance),
                    ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec,
                    RefillRules.ClampDays(_days.Value), Phrase);
                // An empty line leaves the hover text unchanged.
                if (line.Length > 0) __result = __result + "\n" + line;
            }

            [HarmonyPatch(typeof(Container), "Save")]
            [HarmonyPostfix]
            static void Save(Container __instance)
            {
                Saved(__instance);
            }

            [HarmonyPatch(typeof(Container), "Awake")]
            [HarmonyPostfix]
            static void Awake(Container __instance)
            {
                // Phrases are registered here too, because Localization may not have existed when
                // Init ran. Keys already present are skipped.
                RegisterWords();
                Check(__instance);
            }

            // A due refill lands before the chest is opened, stacked into or emptied.
            [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
            [HarmonyPrefix]
            static void RequestOpen(Container __instance) { Check(__instance); }

            [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
            [HarmonyPrefix]
            static void RequestStack(Container __instance) { Check(__instance); }

            [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
            [HarmonyPrefix]
            static void RequestTakeAll(Container __instance) { Check(__instance); }

            // CheckForChanges destroys a chest that reads empty when m_autoDestroyEmpty is set, so it is
            // held false over just this call for a world chest waiting for its refill.
            [HarmonyPatch(typeof(Container), "CheckForChanges")]
            [HarmonyPrefix]
            static void KeepEmpty(Container __instance, out bool? __state)
            {
                // The original flag is kept in __state so the finalizer can restore it, even when
                // CheckForChanges throws.
                __state = __instance.m_autoDestroyEmpty;
                // Only a chest that would be destroyed when empty needs holding.
                if (!__state.Value || !Enabled || DungeonReset.OwnsRenewal(__instance.transform.position)) return;
                if (RefillRules.KeepEmpty(true, __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner(),
                    IsWorldChest(__instance))) __instance.m_autoDestroyEmpty = false;
            }

            [HarmonyPatch(typeof(Container), "CheckForChanges")]
            [HarmonyFinalizer]
            static void RestoreEmptyDestroy(Container __instance, bool? __state)
            {
                if (__state.HasValue) __instance.m_autoDestroyEmpty = __state.Value;
            }

            // The per frame tick, so a refill lands once the days have passed rather than at the
            // next open.
            [HarmonyPatch(typeof(Container), "CheckForChanges")]
            [HarmonyPostfix]
            static void Tick(Container __instance)
            {
                Ticked(__instance);
            }
        }
    }
}
