// Example host: the loader's part only. It builds the game stand-in's world, creates the plug-in
// as BepInEx would (Awake runs Init), prints what Init registered, and calls Update each frame.
using System;
using System.Linq;
using System.Reflection;
using CyriBex.Core;
using CyriBex.Dungeons;
using HarmonyLib;
using UnityEngine;

BepInEx.Logging.Logger.Listener = Console.WriteLine;
BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dungeons-host-" + Environment.ProcessId);
foreach (var type in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(EnvMan), typeof(Game), typeof(DungeonDB), typeof(ObjectDB), typeof(Hud) })
    new GameObject(type.Name).AddComponent(type);
new ZDOMan(); new ZRoutedRpc(); ZNet.World = new World();
System.IO.Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
// An older config with the shared respawn values, which Init migrates to the camp and dungeon ones.
System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, DungeonsPlugin.Guid + ".cfg"), "[Settings]\nrespawn = true\nrespawn_days = 5\n");

var plugin = new GameObject("BepInEx_Manager").AddComponent<DungeonsPlugin>();
Console.WriteLine("started: " + ModuleLife.Running("dungeons"));
foreach (var page in Settings.Pages.Values)
    foreach (var entry in page.Entries) Console.WriteLine($"setting {page.Id}/{entry.Key}: {entry.Label}");
foreach (var method in Harmony.GetAllPatchedMethods()) Console.WriteLine($"patched {method.DeclaringType}.{method.Name}");

var update = typeof(DungeonsPlugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
for (int frame = 0; frame < 3; frame++) { Time.Advance(1f); update.Invoke(plugin, null); }
Console.WriteLine($"frames: {Time.frameCount}, routed handlers: {string.Join(", ", RoutedRpcGuard.Guarded)} ({ZRoutedRpc.instance.m_functions.Count} in the router)");

var config = plugin.Config;
Console.WriteLine($"respawn migration: camp days {config[new("Settings", "respawn_camp_days")].GetSerializedValue()}, dungeon days {config[new("Settings", "respawn_dungeon_days")].GetSerializedValue()}");
Jobs.Reward();
RewardJobs.Nested();
Jobs.ChestRefill();
Jobs.ChestRules();
Jobs.CampRespawn(ZDOMan.instance);
Jobs.CampRules();
var router = ZRoutedRpc.instance;
GuardJobs.Guard(() => update.Invoke(plugin, null));
GuardJobs.Routes();
ZRoutedRpc.instance = router;
var proxy = SiteJobs.Reset();
ReturnJobs.Return(proxy);
SwapJobs.Swap(proxy);
FenceJobs.Fence();
MapJobs.Notes(proxy);
HoldJobs.Countdown(proxy);
SweepJobs.Sweep();
OccupancyJobs.Occupancy(proxy);
AdmissionJobs.Admission(proxy);
ContentsJobs.Inspect(proxy, HoldJobs.Hold(proxy));
ContentsJobs.Small();
ExitJobs.Exit(proxy);
UnknownJobs.Unknown(proxy);

// The loader disables and destroys the plug-in on exit; the module's ledger undoes what Init did.
typeof(DungeonsPlugin).GetMethod("OnDisable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
typeof(DungeonsPlugin).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
Console.WriteLine($"ended: running {ModuleLife.Running("dungeons")}, patched methods left {Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith("miteren.cyribex.dungeons")))}, routed handlers left {ZRoutedRpc.instance.m_functions.Count}");
