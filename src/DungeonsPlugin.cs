/*
 * Plugin entry point that hands Init to ModuleLife under the dungeons name, reports disable and
 * destroy to it, and ticks the guard and the client sweep each frame. Init builds one settings
 * page first, since reset, chest refill and camp respawn take it, then starts each subsystem in
 * turn.
 */
using BepInEx;
using CyriBex.Core;

namespace CyriBex.Dungeons
{
    [BepInPlugin(Guid, DisplayName, "1.5.1")]
    [BepInDependency("miteren.cyribex.core")]
    public class DungeonsPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.dungeons";
        public const string DisplayName = "Cyribex: Dungeons";

        private void Awake() { ModuleLife.Start("dungeons", Init); }
        private void OnDisable() { ModuleLife.Leaving("dungeons"); }
        private void OnDestroy() { ModuleLife.End("dungeons"); }

        private void Update() { DungeonGuard.Tick(); DungeonSweep.TickClient(); }

        private void Init()
        {
            SettingsPage page = Settings.Page(Config, "dungeons", "Dungeons");
            DungeonGuard.Init();
            DungeonReset.Init(page);
            DungeonContents.Init();
            DungeonOccupancy.Init();
            DungeonReturn.Init();
            DungeonAdmission.Init();
            DungeonSwap.Init();
            DungeonReward.Init();
            ChestRefill.Init(page);
            CampRespawn.Init(page, Config);
            MwLog.Debug("dungeons ready");
        }
    }
}
