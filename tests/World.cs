// One stand-in world with the plug-in started as the loader starts it; every test of the
// plug-in's jobs shares it, since the plug-in keeps its state in statics.
using System;
using System.Reflection;
using CyriBex.Dungeons;
using UnityEngine;
using Xunit;

public sealed class TestWorld
{
    public readonly DungeonsPlugin Plugin;
    public readonly ZRoutedRpc Router;
    static readonly MethodInfo UpdateMethod = typeof(DungeonsPlugin).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

    public TestWorld()
    {
        BepInEx.Paths.ConfigPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dungeons-tests-" + Guid.NewGuid());
        foreach (var type in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(EnvMan), typeof(Game), typeof(DungeonDB), typeof(ObjectDB), typeof(Hud) })
            new GameObject(type.Name).AddComponent(type);
        new ZDOMan(); Router = new ZRoutedRpc(); ZNet.World = new World();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<DungeonsPlugin>();
        Frame();
    }


    public void Frame(float seconds = 1f) { Time.Advance(seconds); UpdateMethod.Invoke(Plugin, null); }

    /// <summary>A local player standing at the position.</summary>
    public static Player Local(Vector3 at)
    {
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = at; Player.m_localPlayer = player;
        return player;
    }
}

[CollectionDefinition("world")]
public sealed class WorldCollection : ICollectionFixture<TestWorld> { }
