/*
 * Migrates respawn settings from one shared value to separate camp and dungeon values, and decides
 * per spawner whether a one-time creature may respawn. Decisions run through Step, which reuses
 * the day-stamp logic from RefillRules, then AheadStep for arming ahead of players, and End once a
 * release is over; the rest are small predicates for kind, distance and one-time creatures.
 */
namespace CyriBex.Dungeons
{
    /// <summary>Respawn thresholds — same vocabulary for camps and dungeons, separate numbers.</summary>
    public static class RespawnConfig
    {
        /// <summary>
        /// Binds the settings and seeds the split camp and dungeon respawn values from the old shared ones
        /// when those new values are not stored yet.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile config, System.Action bind)
        {
            // Stored values come from orphaned entries first, then from bound entries, which win
            // on duplicate keys; both are read before bind so old keys that are no longer bound
            // are still visible.
            var stored = new System.Collections.Generic.Dictionary<string, string>();
            // OrphanedEntries is a non-public property read by reflection; it holds values found
            // in the file that have no bound setting.
            var orphans = (System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigDefinition, string>)
                typeof(BepInEx.Configuration.ConfigFile).GetProperty("OrphanedEntries",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .GetValue(config, null);
            foreach (var entry in orphans)
                if (entry.Key.Section == "Settings") stored[entry.Key.Key] = entry.Value;
            foreach (var pair in config)
                if (pair.Key.Section == "Settings") stored[pair.Key.Key] = pair.Value.GetSerializedValue();
            var seed = RespawnRules.MigrateConfig(stored);
            var save = config.SaveOnConfigSet;
            // Autosave is off while binding and seeding so the file is written at most once, and
            // the flag is restored even if bind throws.
            config.SaveOnConfigSet = false;
            try
            {
                bind();
                foreach (var pair in seed)
                    config[new BepInEx.Configuration.ConfigDefinition("Settings", pair.Key)].SetSerializedValue(pair.Value);
                if (save || seed.Count > 0) config.Save();
            }
            finally { config.SaveOnConfigSet = save; }
        }
    }

    public static class RespawnRules
    {
        public const float PlayerNearMetres = 20f;
        public const float MinGuard = 10f;
        public const float MaxGuard = 100f;
        public const float GuardStep = 5f;

        /// <summary>
        /// Seeds each new respawn value from its old shared value, only when the new one is not stored
        /// and the old one is.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> MigrateConfig(
            System.Collections.Generic.IDictionary<string, string> stored)
        {
            var seed = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var key in new[] { "respawn_camps", "respawn_dungeons", "respawn_camp_days", "respawn_dungeon_days" })
            {
                // Day keys seed from respawn_days, the rest from respawn; a key already stored is
                // never overwritten.
                var old = key.EndsWith("_days", System.StringComparison.Ordinal) ? "respawn_days" : "respawn";
                if (!stored.ContainsKey(key) && stored.TryGetValue(old, out string value)) seed[key] = value;
            }
            return seed;
        }

        public static float ClampGuard(float metres)
        {
            // Rounds to the nearest 5 metres, then clamps to 10..100: 23 gives 25, 3 gives 10, 200
            // gives 100. Math.Round rounds halves to even, so 12.5 gives 10.
            var step = (float)System.Math.Round(metres / GuardStep) * GuardStep;
            return step < MinGuard ? MinGuard : (step > MaxGuard ? MaxGuard : step);
        }

        public static bool IsCandidate(bool oneShot, bool hasSpawned, bool isCharacter, bool isBoss)
        {
            return oneShot && hasSpawned && isCharacter && !isBoss;
        }

        static readonly string[] OneTime = new[]
        {
            "GoblinDeepNorth", "DvergerDeepNorth", "FallenWarrior",
            "Charred_Melee_Dyrnwyn", "Ghost_old"
        };

        public static bool IsOneTime(string creaturePrefab)
        {
            // Exact, case-sensitive match against the fixed list.
            return System.Array.IndexOf(OneTime, creaturePrefab) >= 0;
        }

        /// <summary>Story beats that must stay dead, recognised by their defeat key.</summary>
        public static bool IsOneTimeKey(string defeatKey)
        {
            return !string.IsNullOrEmpty(defeatKey) && (defeatKey.StartsWith("defeated_", System.StringComparison.OrdinalIgnoreCase)
                || defeatKey.StartsWith("BossHildir", System.StringComparison.OrdinalIgnoreCase));
        }

        public static RespawnAct Step(bool enabled, bool isOwner, bool candidate, bool creatureAlive, int stamp,
            int today, int days, bool playerNear, bool baseNear, bool dungeonOccupied = false)
        {
            // Order matters: a living creature only clears a leftover stamp, a missing day does
            // nothing, and only a due stamp can release.
            if (!enabled || !isOwner || !candidate)
                return RespawnAct.None;

            if (creatureAlive)
                return stamp != RefillRules.NoStamp ? RespawnAct.ClearStamp : RespawnAct.None;

            if (today < 0)
                return RespawnAct.None;

            switch (RefillRules.Decide(stamp, today, days))
            {
                case RefillStep.Stamp:
                    return RespawnAct.Stamp;
                case RefillStep.Wait:
                    return RespawnAct.None;
            }
            // Due, as with stamp 5, today 12 and 7 days: released only with no player, base or
            // occupant near.
            return (!playerNear && !baseNear && !dungeonOccupied) ? RespawnAct.Release : RespawnAct.None;
        }

        /// <summary>Interiors always arm ahead; open sites only within player range.</summary>
        public static bool ArmsAhead(bool interior, float triggerMetres)
        {
            return interior || triggerMetres <= PlayerNearMetres;
        }

        public static RespawnAct AheadStep(RespawnAct act, bool armed, bool clear, bool baseNear,
            bool gameWouldSpawn)
        {
            // Acts other than Release pass through; a Release near a base is dropped. An armed
            // spawner releases only when the game would spawn, an unarmed one arms only when
            // clear.
            if (act != RespawnAct.Release || baseNear) return act == RespawnAct.Release ? RespawnAct.None : act;
            if (armed) return gameWouldSpawn ? RespawnAct.Release : RespawnAct.None;
            return clear ? RespawnAct.Arm : RespawnAct.None;
        }

        public static ReleaseEnd End(bool released, bool spawnedNow)
        {
            if (!released) return ReleaseEnd.None;
            // A release that spawned clears the stamp; one that did not ends with Restore.
            return spawnedNow ? ReleaseEnd.ClearStamp : ReleaseEnd.Restore;
        }

        /// <summary>Only a released spawner of the same group takes the group spawn.</summary>
        public static bool TakesGroupSpawn(bool released, bool sameGroup) { return released && sameGroup; }

        public static bool KindEnabled(bool interior, bool campsOn, bool dungeonsOn)
        {
            return interior ? dungeonsOn : campsOn;
        }

        public static float KindDays(bool interior, float campDays, float dungeonDays)
        {
            return interior ? dungeonDays : campDays;
        }

        public static bool PlayerNear(float nearestPlayerMetres)
        {
            // Strictly under 20 metres; exactly 20 is not near.
            return nearestPlayerMetres < PlayerNearMetres;
        }

        public static bool BaseNear(float nearestBaseMetres, float guardMetres)
        {
            // The guard radius is clamped first, so a configured 3 metres guards 10.
            return nearestBaseMetres < ClampGuard(guardMetres);
        }
    }
}
