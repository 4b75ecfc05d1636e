/*
 * Runs after Game.SpawnPlayer and, for the local player whose spawn point is known and inside an
 * interior of a layout dungeon, moves that player out. The dungeon is found through its proxy or,
 * without one, through the zone's own location, and a point already covered by one of the
 * generator's rooms is left alone. The target is the outside portal whose destination lies in the
 * spawn zone, or else Fallback's chain of surface points. The teleport cooldown is raised to at
 * least 2 for the move and restored if the teleport is refused.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Dungeons
{
    // Moves a local player whose spawn point lies inside a layout dungeon's interior
    // out to the entrance or to a surface fallback.
    internal static class DungeonReturn
    {
        internal static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.dungeons.dungeonreturn");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "dungeons reset return");
        }

        // True when the spawn point's own room already contains the point, so the point stands.
        private static bool HasRoom(Vector3 position)
        {
            // No generator near the point, or a generator not instantiated in the scene, counts as
            // no room, so the player may still be moved.
            ZDO generator = DungeonReset.FindGenerator(position);
            ZNetView view = generator == null ? null : ZNetScene.instance.FindInstance(generator);
            if (view == null) return false;
            foreach (Room room in view.GetComponentsInChildren<Room>())
            {
                // Each room is tested in its own local space, so the room's position and rotation
                // drop out and RoomCovers compares against m_size alone.
                Vector3 local = room.transform.InverseTransformPoint(position);
                if (DungeonOccupancyRules.RoomCovers(local.x, local.y, local.z,
                        room.m_size.x, room.m_size.y, room.m_size.z)) return true;
            }
            return false;
        }

        private static Teleport Entrance(ZDO proxy, Vector2s zone)
        {
            // Takes the first portal that stands outside any interior and whose target point lies
            // in the spawn zone; null when there is no proxy, no instance or no such portal.
            ZNetView view = proxy == null ? null : ZNetScene.instance.FindInstance(proxy);
            if (view == null) return null;
            foreach (Teleport portal in view.GetComponentsInChildren<Teleport>())
                if (!Character.InInterior(portal.transform.position) && portal.m_targetPoint != null
                    && DungeonOccupancy.Inside(portal.m_targetPoint.GetTeleportPoint(), zone))
                    return portal;
            return null;
        }

        // No entrance in the dungeon's zone: spawn at the player's custom spawn point, then
        // above the world's start location, then at the home point.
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
                // The start location is used without the Known and interior checks, lifted two
                // units above its icon position.
                target += Vector3.up * 2;
                return true;
            }
            target = profile.GetHomePoint();
            // When the home point is unknown or inside an interior, false leaves the player where
            // they spawned.
            return DungeonOccupancy.Known(target) && !Character.InInterior(target);
        }

        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Game), nameof(Game.SpawnPlayer))]
            private static void Spawned(Game __instance, Player __result, Vector3 spawnPoint)
            {
                // Acts only for the local player, only while reset is enabled, and only for a
                // spawn point that is known and inside an interior.
                if (!DungeonReset.Enabled || __result == null || __result != Player.m_localPlayer
                    || !DungeonOccupancy.Known(spawnPoint) || !Character.InInterior(spawnPoint)) return;
                ZDO proxy = DungeonReset.FindProxy(spawnPoint);
                if (proxy == null)
                {
                    // Without a proxy, the zone's own location must be a layout dungeon.
                    Location location = Location.GetZoneLocation(spawnPoint);
                    if (location == null || !DungeonResetRules.Targets(Utils.GetPrefabName(
                            location.gameObject)).Layout) return;
                }
                // Reads as (a proxy whose dungeon is not a layout dungeon) or (a point a room
                // already covers); either one leaves the spawn as it is.
                if (proxy != null && !DungeonReset.Targets(proxy).Layout
                    || HasRoom(spawnPoint)) return;
                Teleport entrance = Entrance(proxy, ZoneSystem.GetZone(spawnPoint));
                Vector3 target;
                Quaternion rotation;
                if (entrance != null)
                {
                    // 9 is a squared distance, so spawn points within 3 units of the entrance's
                    // inner target count as already there.
                    if ((entrance.m_targetPoint.GetTeleportPoint() - spawnPoint).sqrMagnitude <= 9)
                        return; // the point already sits at the dungeon entrance
                    // The player goes to the portal's own teleport point with the portal's
                    // rotation; fallback targets use the identity rotation.
                    target = entrance.GetTeleportPoint();
                    rotation = entrance.transform.rotation;
                }
                else if (!Fallback(__instance, out target))
                {
                    return;
                }
                else rotation = Quaternion.identity;
                // The old cooldown is kept so it can be put back when TeleportTo returns false; on
                // success the teleport timer is also set to 2.
                float cooldown = __result.m_teleportCooldown;
                __result.m_teleportCooldown = Mathf.Max(2f, cooldown);
                // The distant-teleport flag is set only when no entrance was found.
                if (__result.TeleportTo(target, rotation, entrance == null))
                    __result.m_teleportTimer = 2f;
                else __result.m_teleportCooldown = cooldown;
            }
        }
    }
}
