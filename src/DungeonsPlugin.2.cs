using BepInEx;
using CyriBex.Core;

namespace CyriBex.Dungeons
{
    [BepInPlugin(Guid, DisplayName, "1.0.1")]
    [BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
    public class DungeonsPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.dungeons";
        public const string DisplayName = "Cyribex: Dungeons";

        /// <summary>
        /// ModuleLife runs Init; leaving and ending are reported so module state can unwind.
        /// </summary>
        void Awake() { ModuleLife.Start("dungeons", Init); }
        void OnDisable() { ModuleLife.Leaving("dungeons"); }
        void OnDestroy() { ModuleLife.End("dungeons"); }
        void Update()
        {
            // Guard and client sweep tick every frame, independent of Init order.
            DungeonGuard.Tick();
            DungeonSweep.TickClient();
        }

        void Init()
        {
            // All parts share one settings page. DungeonReset.Init needs it for its synced toggle
            // and day slider.
            var settings = Settings.Page(Config, "dungeons", "Dungeons");
            DungeonGuard.Init();
            DungeonReset.Init(settings);
            DungeonContents.Init();
            DungeonOccupancy.Init();
            DungeonReturn.Init();
            DungeonAdmission.Init();
            DungeonSwap.Init();
            ChestRefill.Init(settings);
            CampRespawn.Init(settings, Config);
            MwLog.Debug("dungeons ready");
        }
    }
}
