/*
 * Additions staged into a renewed layout. Begin records the generator of the build; Stage places
 * a coffer lurker in the entrance room of the build's saved layout when the scene has its prefab,
 * and the lurker records in BackfillSource the position of the generator it was staged for.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Dungeons
{
    internal static class DungeonResetBuild
    {
        internal static readonly int BackfillSource = "cyribex.dungeons.reset.backfill_source".GetStableHashCode();
        private static readonly int LurkerHash = "MW_CofferLurker".GetStableHashCode();
        private static DungeonGenerator _native;

        internal static void Begin(DungeonGenerator native, int seed) { _native = native; }

        internal static void Stage(DungeonGenerator native)
        {
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(LurkerHash);
            ZDO generator = native.m_nview.GetZDO();
            List<DungeonLayout.Placement> rooms = prefab == null || native != _native ? null : DungeonLayout.Read(generator);
            if (rooms == null || rooms.Count == 0) return;
            ZNetView view = Object.Instantiate(prefab, rooms[0].Position, rooms[0].Rotation).GetComponent<ZNetView>();
            view?.GetZDO()?.Set(BackfillSource, generator.GetPosition());
        }
    }
}
