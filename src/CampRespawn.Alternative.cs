using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Dungeons
{
    /// <summary>
    /// CampRespawn - campsite and dungeon spawners respawn a set number of days after their creature is
    /// gone, but not while a player or a player base is near.
    /// </summary>
    public static class CampRespawn
    {
        /// <summary>
        /// RespawnState - what Before decided for the pass. Released means the spawner's link was cleared. Old is
        /// the spawner's previous creature reference, put back when nothing spawned.
        /// </summary>
        public struct RespawnState
        {
            public bool Released;
            public ZDOID Old;
        }

        static Setting<bool> _camps;
        static Setting<float> _campDays;
        static Setting<bool> _dungeons;
        static Setting<float> _dungeonDays;
        static Setting<float> _guard;
        static Harmony _harmony;
        // The spawner being released, so the group roll can test it by identity.
        static CreatureSpawner _releasing;

        /// <summary>DebugInterior - true while the debug tool makes every spawner count as a dungeon spawner.</summary>
        public static bool DebugInterior;

        /// <summary>Init - binds the five settings and patches the creature spawner.</summary>
        public static void Init(SettingsPage page, ConfigFile config)
        {
            // The settings stay null until this delegate runs, so every reader below checks for
            // null before use.
            RespawnConfig.Bind(config, delegate {
                _camps = page.Toggle("respawn_camps", "Respawn camps", true, SettingPolicy.Multiplayer, false);
                _campDays = page.Slider("respawn_camp_days", "Camp respawn days", 10f, 1, 30, 1, SettingPolicy.Multiplayer, false);
                _dungeons = page.Toggle("respawn_dungeons", "Respawn dungeons", true, SettingPolicy.Multiplayer, false);
                _dungeonDays = page.Slider("respawn_dungeon_days", "Dungeon respawn days", 10f, 1, 30, 1, SettingPolicy.Multiplayer, false);
                _guard = page.Slider("respawn_guard", "Keep clear of bases (m)", 40f, 10f, 100f, 5f, SettingPolicy.Multiplayer, true);
            });
            _harmony = new Harmony("miteren.cyribex.dungeons.camprespawn");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "dungeons camp respawn");
            // This puts the statics back to their unbound values. With the settings null, Enabled
            // is false and Before returns at once.
            Ledger.Add("dungeons camp respawn state", delegate {
                DebugInterior = false;
                _camps = null;
                _campDays = null;
                _dungeons = null;
                _dungeonDays = null;
                _guard = null;
                _releasing = null;
            });
        }

        /// <summary>Enabled - either the campsite or the dungeon toggle on.</summary>
        public static bool Enabled
        {
            get { return (_camps != null && _camps.Value) || (_dungeons != null && _dungeons.Value); }
        }

        /// <summary>
        /// The stamp lives in the spawner's ZDO, so this key has to come out the same on every peer
        /// and every load.
        /// </summary>
        static readonly int StampKey = "cyribex.dungeons.gone".GetStableHashCode();

        /// <summary>Interior - true for a spawner in a dungeon, which uses the dungeon settings.</summary>
        public static bool Interior(CreatureSpawner s)
        {
            return DebugInterior || Character.InInterior(s.transform.position);
        }

        static bool KindOn(CreatureSpawner s)
        {
            // No setting is bound yet, so no spawner counts as switched on.
            if (_camps == null || _dungeons == null) return false;
            // A cell renewed by the dungeon reset is left to it.
            if (DungeonReset.OwnsRenewal(s.transform.position)) return false;
            return RespawnRules.KindEnabled(Interior(s), _camps.Value, _dungeons.Value);
        }

        static int DaysOf(CreatureSpawner s)
        {
            return RefillRules.ClampDays(RespawnRules.KindDays(Interior(s), _campDays.Value, _dungeonDays.Value));
        }

        /// <summary>Stamp - the clear day on a spawner, -1 for never.</summary>
        public static int Stamp(CreatureSpawner s)
        {
            // An unreadable spawner reads as never cleared.
            if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null) return -1;
            return s.m_nview.GetZDO().GetInt(StampKey, -1);
        }

        /// <summary>SetStamp - writes the stamp when it changes.</summary>
        public static void SetStamp(CreatureSpawner s, int day)
        {
            if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null) return;
            ZDO zdo = s.m_nview.GetZDO();
            // A write of an equal value is skipped, so the ZDO isn't marked changed on every
            // spawner update.
            if (zdo.GetInt(StampKey, -1) == day) return;
            zdo.Set(StampKey, day, false);
        }

        static Character CreatureOf(CreatureSpawner s)
        {
            return s.m_creaturePrefab != null ? s.m_creaturePrefab.GetComponent<Character>() : null;
        }

        /// <summary>IsCandidate - a spawner of a creature that is not a boss or a one-time spawn.</summary>
        public static bool IsCandidate(CreatureSpawner s)
        {
            if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null) return false;
            Character c = CreatureOf(s);
            // Creatures with a boss event and one-time spawns are put with bosses, so they never
            // respawn.
            bool boss = c != null && (c.IsBoss() || !string.IsNullOrEmpty(c.m_bossEvent) || RespawnRules.IsOneTime(s.m_creaturePrefab.name));
            return RespawnRules.IsCandidate(s.m_respawnTimeMinuts <= 0f, s.HasSpawned(), c != null, boss);
        }

        /// <summary>
        /// CreatureAlive - true while the spawner's linked creature still exists, and when the spawner
        /// can't be read.
        /// </summary>
        public static bool CreatureAlive(CreatureSpawner s)
        {
            // When the spawner can't be read, the creature counts as alive, so it is neither
            // stamped nor released.
            if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null || ZDOMan.instance == null) return true;
            ZDOID c = s.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            // A missing link, or a link to a ZDO that no longer exists, counts as gone.
            return !c.IsNone() && ZDOMan.instance.GetZDO(c) != null;
        }

        /// <summary>
        /// Shared buffer, cleared before each use, so BaseNear must not be entered again while it
        /// runs.
        /// </summary>
        static readonly List<Piece> PieceBuffer = new List<Piece>();

        /// <summary>
        /// BaseNear - true when a player base area or a player-built piece lies within the guard.
        /// </summary>
        public static bool BaseNear(Vector3 p)
        {
            // With no guard setting bound, a base counts as near and nothing is released.
            if (_guard == null) return true;
            float guard = RespawnRules.ClampGuard(_guard.Value);
            if (EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase, guard) != null) return true;
            PieceBuffer.Clear();
            Piece.GetAllPiecesInRadius(p, guard, PieceBuffer);
            for (int i = 0; i < PieceBuffer.Count; i++)
            {
                Piece piece = PieceBuffer[i];
                // Pieces placed by the world have creator 0, so only player-built pieces block.
                if (piece != null && piece.GetCreator() != 0) return true;
            }
            return false;
        }

        // The game's own day, night and trigger range gates, so a release only happens when the spawner
        // would spawn.
        static bool GameWouldSpawn(CreatureSpawner s)
        {
            // Null before the world loads.
            if (EnvMan.instance == null) return false;
            Vector3 p = s.transform.position;
            if (!s.m_spawnAtDay && EnvMan.IsDay()) return false;
            if (!s.m_spawnAtNight && EnvMan.IsNight()) return false;
            // The negated test also catches NaN. Without noise only the distance overload applies.
            if (!(s.m_triggerNoise > 0f)) return Player.IsPlayerInRange(p, s.m_triggerDistance);
            return Player.IsPlayerInRange(p, s.m_triggerDistance, s.m_triggerNoise);
        }

        /// <summary>NearestPlayer - distance to the nearest player, or a max value with none.</summary>
        public static float NearestPlayer(Vector3 p)
        {
            // With no players the result stays at float.MaxValue.
            float nearest = float.MaxValue;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null) continue;
                float d = Vector3.Distance(pl.transform.position, p);
                if (d < nearest) nearest = d;
            }
            return nearest;
        }

        /// <summary>
        /// Before - the prefix body. Clears or writes the stamp, and once the days have passed and no
        /// player or base is near, clears the spawner's creature link so it spawns again.
        /// </summary>
        public static RespawnState Before(CreatureSpawner s)
        {
            RespawnState state = new RespawnState();
            // Only the owner of the spawner's ZDO acts, so a single peer decides each release.
            if (!Enabled || _campDays == null || _dungeonDays == null || _guard == null || ZDOMan.instance == null || EnvMan.instance == null || s == null || ZNet.instance == null || s.m_nview == null || !s.m_nview.IsValid() || !s.m_nview.IsOwner()) return state;
            if (!KindOn(s) || !IsCandidate(s)) return state;
            int today = ChestRefill.Today();
            int days = DaysOf(s);
            bool alive = CreatureAlive(s);
            // The first pass reports no player, base or guard. The player distance, the piece scan
            // and the dungeon guard are then only run once this pass says Release.
            RespawnAct act = RespawnRules.Step(true, true, true, alive, Stamp(s), today, days, false, false, false);
            if (act == RespawnAct.ClearStamp)
            {
                SetStamp(s, -1);
                return state;
            }
            if (act == RespawnAct.Stamp)
            {
                SetStamp(s, today);
                return state;
            }
            // Releasing is only worth doing when the game's own update would spawn on this call.
            if (act != RespawnAct.Release || !GameWouldSpawn(s)) return state;
            Vector3 p = s.transform.position;
            bool near = RespawnRules.PlayerNear(NearestPlayer(p));
            bool baseNear = BaseNear(p);
            bool dungeonGuard = false;
            // The callback updates the spawner again. The Unity null test also covers a spawner
            // destroyed in the meantime.
            if (!near && !baseNear) dungeonGuard = DungeonGuard.Blocked(s.m_nview, delegate { if (s != null) s.UpdateSpawner(); });
            // Decided again with the real player, base and guard results.
            act = RespawnRules.Step(true, true, true, alive, Stamp(s), today, days, near, baseNear, dungeonGuard);
            if (act != RespawnAct.Release) return state;
            ZDO zdo = s.m_nview.GetZDO();
            state.Released = true;
            // The old link is kept before it is cleared, so After can put it back if nothing
            // spawns.
            state.Old = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
            zdo.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
            // Set last, so the group roll only sees a spawner whose link is already cleared. After
            // resets it.
            _releasing = s;
            return state;
        }

        /// <summary>After - the finalizer, which runs even when an exception unwound the spawner update. Clears the stamp once a creature was spawned, otherwise puts the old reference back.</summary>
        public static void After(CreatureSpawner s, RespawnState state)
        {
            // Nothing was changed, so there is nothing to restore or reset.
            if (!state.Released) return;
            _releasing = null;
            if (s == null || s.m_nview == null || !s.m_nview.IsValid() || s.m_nview.GetZDO() == null) return;
            ZDO zdo = s.m_nview.GetZDO();
            // A spawn during the update writes a new Spawned link, so the connection type shows
            // whether one happened.
            bool claimed = zdo.GetConnectionType() == ZDOExtraData.ConnectionType.Spawned;
            if (RespawnRules.End(true, claimed) == ReleaseEnd.ClearStamp)
            {
                SetStamp(s, -1);
                MwLog.Debug("dungeons respawn " + s.name);
            }
            else
            {
                // Nothing spawned. With the old link back and the stamp kept, a later update tries
                // the release again.
                zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, state.Old);
            }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
            [HarmonyPrefix]
            static void Update(CreatureSpawner __instance, out RespawnState __state)
            {
                // The decision travels to the finalizer through __state.
                __state = Before(__instance);
            }

            // A finalizer, so the old reference goes back even when the update throws.
            [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
            [HarmonyFinalizer]
            static void Updated(CreatureSpawner __instance, RespawnState __state)
            {
                After(__instance, __state);
            }

            [HarmonyPatch(typeof(CreatureSpawner.Group), "SpawnWeighted")]
            [HarmonyPrefix]
            static bool GroupRoll(CreatureSpawner.Group __instance, bool __runOriginal = true)
            {
                // Another prefix already skipped the original, and that is kept.
                if (!__runOriginal) return false;
                // The released spawner spawns directly instead of through its group's roll.
                CreatureSpawner release = _releasing;
                // Any other group, or no release in progress, rolls as usual.
                if (!RespawnRules.TakesGroupSpawn(release != null, release != null && release.m_spawnGroup == __instance)) return true;
                release.Spawn();
                // Returning false skips the group's own roll for this call.
                return false;
            }
        }
    }
}
