/*
 * Patches Game.SpawnPlayer so that a local player spawning indoors in a resetting dungeon zone,
 * where no generated room covers the spawn point, is teleported out. HasRoom tests the point
 * against the rooms of the zone's generator, Entrance finds the proxy's outdoor door into that
 * zone, and Fallback picks an outdoor spot when no door is found.
 */
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Dungeons
{
    // A player dropped at their bed inside a reset dungeon can otherwise spawn
    // where no room stands any more. Move them out through the dungeon's entrance
    // door, or else to a known outdoor spawn point.
    internal static class DungeonReturn
    {
        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.dungeons.dungeonreturn");
            harmony.PatchAll(typeof(Patches));
            Core.LedgerTrack.Patch(harmony, "dungeons reset return");
        }

        /// <summary>
        /// False when the zone has no single generator or its instance is not loaded; otherwise the
        /// point is moved into each room's local space and tested against that room's size.
        /// </summary>
        private static bool HasRoom(Vector3 position)
        {
            ZDO generator = DungeonReset.FindGenerator(position);
            ZNetView view = generator == null ? null : ZNetScene.instance.FindInstance(generator);
            if (view == null) return false;
            foreach (Room room in view.GetComponentsInChildren<Room>())
            {
                Vector3 local = room.transform.InverseTransformPoint(position);
                if (DungeonOccupancyRules.RoomCovers(local.x, local.y, local.z,
                        room.m_size.x, room.m_size.y, room.m_size.z))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first outdoor teleport whose target point lies inside the zone's dungeon; a
        /// null or unloaded proxy gives null.
        /// </summary>
        private static global::Teleport Entrance(ZDO proxy, Vector2s zone)
        {
            ZNetView view = proxy == null ? null : ZNetScene.instance.FindInstance(proxy);
            if (view == null) return null;
            foreach (Teleport teleport in view.GetComponentsInChildren<Teleport>())
            {
                if (!Character.InInterior(teleport.transform.position) &&
                    teleport.m_targetPoint != null &&
                    DungeonOccupancy.Inside(teleport.m_targetPoint.GetTeleportPoint(), zone))
                    return teleport;
            }
            return null;
        }

        /// <summary>
        /// Tries a custom spawn that is known and outdoors, then the start location icon raised 2
        /// units, and then the home point, which must pass the same outdoor checks.
        /// </summary>
        private static bool Fallback(Game game, out Vector3 target)
        {
            PlayerProfile profile = game.GetPlayerProfile();
            if (profile.HaveCustomSpawnPoint())
            {
                target = profile.GetCustomSpawnPoint();
                if (DungeonOccupancy.Known(target) && !Character.InInterior(target)) return true;
            }
            if (ZoneSystem.instance.GetLocationIcon(game.m_StartLocation, out target))
            {
                target = target + Vector3.up * 2f;
                return true;
            }
            target = profile.GetHomePoint();
            return DungeonOccupancy.Known(target) && !Character.InInterior(target);
        }

        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Game), "SpawnPlayer")]
            private static void Spawned(Game __instance, Player __result, Vector3 spawnPoint)
            {
                if (!DungeonReset.Enabled || __result == null || __result != Player.m_localPlayer ||
                    !DungeonOccupancy.Known(spawnPoint) || !Character.InInterior(spawnPoint))
                    return;
                ZDO proxy = DungeonReset.FindProxy(spawnPoint);
                // Without a proxy, the player is still moved if the zone's location is one that
                // resets; Entrance then returns null, so Fallback is used.
                if (proxy == null)
                {
                    Location location = Location.GetZoneLocation(spawnPoint);
                    if (location == null ||
                        !DungeonResetRules.Targets(Utils.GetPrefabName(location.gameObject)).Enabled)
                        return;
                }
                if (HasRoom(spawnPoint)) return;
                Teleport entrance = Entrance(proxy, ZoneSystem.GetZone(spawnPoint));
                Vector3 target;
                Quaternion rotation;
                if (entrance != null)
                {
                    // A spawn within 3 units of the door's inside point, or 9 squared, is already
                    // at the entrance and is left alone.
                    if ((entrance.m_targetPoint.GetTeleportPoint() - spawnPoint).sqrMagnitude <= 3f * 3f)
                        return;
                    target = entrance.GetTeleportPoint();
                    rotation = entrance.transform.rotation;
                }
                else
                {
                    if (!Fallback(__instance, out target)) return;
                    rotation = Quaternion.identity;
                }
                // The cooldown is raised to at least 2 for this teleport and restored if
                // TeleportTo fails; only fallback targets count as distant teleports.
                float cooldown = __result.m_teleportCooldown;
                __result.m_teleportCooldown = Mathf.Max(2f, cooldown);
                if (__result.TeleportTo(target, rotation, entrance == null))
                {
                    __result.m_teleportTimer = 2f;
                    return;
                }
                __result.m_teleportCooldown = cooldown;
            }
        }
    }
}
