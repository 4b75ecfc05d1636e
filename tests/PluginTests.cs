/*
 * Checks that starting the dungeons module leaves it running with three settings entries on its
 * page, Harmony patches on container saving, dungeon generation and spawner updates, and, after
 * one world frame, the clear-query RPC registered.
 */
using System.Linq;
using CyriBex.Core;
using HarmonyLib;
using Xunit;

[Collection("world")]
public class PluginTests
{
    readonly TestWorld _world;
    public PluginTests(TestWorld world) { _world = world; }

    [Fact]
    public void StartRegistersSettingsPatchesAndRoutes()
    {
        Assert.True(ModuleLife.Running("dungeons"));
        var keys = Settings.Pages["dungeons"].Entries.Select(e => e.Key).ToList();
        Assert.Contains("reset_layouts", keys);
        Assert.Contains("chest_days", keys);
        Assert.Contains("respawn_guard", keys);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Container.Save", patched);
        Assert.Contains("DungeonGenerator.Generate", patched);
        Assert.Contains("CreatureSpawner.UpdateSpawner", patched);
        _world.Frame();
        // Routed functions are keyed by the stable hash of their name, so the lookup hashes the
        // same string.
        Assert.True(ZRoutedRpc.instance.m_functions.ContainsKey("MW_Dungeons_ClearQuery".GetStableHashCode()));
    }
}
