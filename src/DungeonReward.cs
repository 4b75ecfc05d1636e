/*
 * Trims Hildir's reward chests from generated drop lists so each location's zone gives at most
 * one. A prefix and a finalizer on CharacterDrop.GenerateDropList count how deeply those calls are
 * nested, and a last-priority postfix decides, for lists holding a reward chest, whether the first
 * chest stays at count 1 or all are removed. For a dying character the decision is made once per
 * CharacterDrop by Judge, which records the granted zone in a local set and as a global key.
 * ClearWorld empties the set, the depth and the cached verdicts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using static CyriBex.Dungeons.DungeonRewardRules;

namespace CyriBex.Dungeons
{
    // Limits Hildir's reward chests to one per location.
    internal static class DungeonReward
    {
        /// <summary>
        /// Zone keys this process has already granted; emptied by ClearWorld.
        /// </summary>
        private static readonly HashSet<string> Given = new HashSet<string>();
        /// <summary>
        /// Number of GenerateDropList calls currently open; a value above 1 in the postfix means
        /// the list is nested inside another.
        /// </summary>
        private static int _depth;
        internal static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.dungeons.dungeonreward");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "dungeons reward chest");
            Ledger.Add("dungeons reward state", ClearWorld);
        }
        internal static void ClearWorld()
        {
            Given.Clear(); _depth = 0;
            // Replacing the table drops every cached verdict, so a drop seen before the clear is
            // judged anew.
            _verdicts = new ConditionalWeakTable<CharacterDrop, Verdict>();
        }

        /// <summary>
        /// Allowed is decided once per drop; Used is set once a chest has been kept, so a later
        /// list for the same dying character loses its chest.
        /// </summary>
        private sealed class Verdict { internal bool Allowed, Used; }
        private static ConditionalWeakTable<CharacterDrop, Verdict> _verdicts
            = new ConditionalWeakTable<CharacterDrop, Verdict>();
        private static Verdict Judge(CharacterDrop drop)
        {
            if (_verdicts.TryGetValue(drop, out Verdict existing)) return existing;
            // Allowed starts true, so when no location covers the corpse or ZoneSystem is missing,
            // the chest is kept and nothing is recorded.
            Verdict verdict = new Verdict { Allowed = true };
            // The chest belongs to the location that dropped it, not whichever one happens to border
            // this corpse's zone.
            Location encounter = Location.GetLocation(drop.transform.position, true);
            ZoneSystem zones = ZoneSystem.instance;
            if (encounter != null && zones != null)
            {
                Vector2s zone = ZoneSystem.GetZone(encounter.transform.position);
                // The key comes from the location's own zone: zone (3, -2) gives
                // mw_hildirchest_3_-2.
                string worldKey = WorldKey(zone.x, zone.y);
                // Local memory also guards the short gap before the host key replicates.
                verdict.Allowed = !Given.Contains(worldKey) && !zones.GetGlobalKey(worldKey);
                // Recording the zone at the first grant makes every later verdict for that zone a
                // refusal.
                if (verdict.Allowed) { Given.Add(worldKey); zones.SetGlobalKey(worldKey);
                    MwLog.Debug("dungeons reward chest given at " + zone); }
                else MwLog.Debug("dungeons reward chest already given at " + zone);
            }
            // Cached per CharacterDrop without keeping the component alive, so repeated lists for
            // one corpse reuse this verdict.
            _verdicts.Add(drop, verdict);
            return verdict;
        }

        // Only the outermost drop list keeps a reward chest, and a dying character's chest
        // is judged once per location.
        private static class Patches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
            private static void BeginList() { _depth++; }

            // The finalizer runs on every exit, so a generation exception still lowers the depth.
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
            private static void EndList() { _depth = Math.Max(0, _depth - 1); }

            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
            private static void LimitRewardChest(CharacterDrop __instance,
                List<KeyValuePair<GameObject, int>> __result)
            {
                if (__result == null || __instance == null) return;
                bool present = false;
                for (int i = 0; i < __result.Count; i++)
                    if (__result[i].Key != null && IsReward(__result[i].Key.name))
                    { present = true; break; }
                // Lists without a reward chest return here and never create a verdict.
                if (!present) return;
                Character character = __instance.m_character;
                // Health at or below zero marks a death, the only case that consults and consumes
                // a location verdict.
                bool dying = character != null && character.GetHealth() <= 0;
                Verdict verdict = dying ? Judge(__instance) : null;
                // The prefix has already counted this call, so a depth above 1 means another
                // GenerateDropList is still open around it.
                bool allowed = Keeps(dying, _depth > 1,
                    verdict != null && verdict.Allowed, verdict != null && verdict.Used);
                Limit(__result, prefab => prefab == null ? null : prefab.name, allowed);
                if (allowed && verdict != null) verdict.Used = true;
            }
        }
    }

    public static class DungeonRewardRules
    {
        /// <summary>
        /// Exact, case-sensitive names; a null name is not a reward.
        /// </summary>
        public static bool IsReward(string prefab) { return prefab == "chest_hildir1" || prefab == "chest_hildir2" || prefab == "chest_hildir3"; }
        public static string WorldKey(int zoneX, int zoneY) { return "mw_hildirchest_" + zoneX + "_" + zoneY; }
        /// <summary>
        /// Nested lists never keep a chest; otherwise a living character's list keeps it, and a
        /// dying one only with an allowed, unused verdict.
        /// </summary>
        public static bool Keeps(bool dying, bool nested, bool allowed, bool used)
        { return !nested && (!dying || allowed && !used); }
        /// <summary>
        /// Keeps the first reward entry at count 1 when allowed and removes every other reward
        /// entry, leaving the rest untouched: [chest_hildir1 x2, coins, chest_hildir2] becomes
        /// [chest_hildir1 x1, coins] when allowed and [coins] when refused.
        /// </summary>
        public static void Limit<T>(IList<KeyValuePair<T, int>> drops, Func<T, string> name,
            bool allowed)
        {
            bool kept = false;
            for (int i = 0; i < drops.Count; i++)
            {
                if (!IsReward(name(drops[i].Key))) continue;
                // Removal steps i back so the entry that shifts into this index is still checked.
                if (allowed && !kept) { kept = true; drops[i] = new KeyValuePair<T, int>(drops[i].Key, 1); }
                else { drops.RemoveAt(i--); }
            }
        }
    }
}
