/*
 * Additions staged into a renewed layout. Begin records the generator of the build;
 * Stage places a coffer lurker in the entrance room when the scene has its prefab, and the lurker
 * records in BackfillSource the position of the generator it was staged for.
 */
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
            if (prefab == null || native != _native || DungeonGenerator.m_placedRooms.Count == 0) return;
            Transform entrance = DungeonGenerator.m_placedRooms[0].transform;
            ZNetView view = Object.Instantiate(prefab, entrance.position, entrance.rotation).GetComponent<ZNetView>();
            view?.GetZDO()?.Set(BackfillSource, native.m_nview.GetZDO().GetPosition());
        }
    }
}
