using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The one game world of a test run: the game root with the plug-in installed, BepInEx
/// started, the main scene booted and the local player spawned.</summary>
public sealed class World : ILogListener
{
    public const string Guid = "com.ixdatix.weaponpack";
    /// <summary>The user's edit of the .cfg before this start.</summary>
    public const string EditedStuffedNeckRecipe = "NeckTailGrilled:2,Mushroom:3";

    public static string Root { get; private set; }
    public static readonly List<string> Log = new List<string>();
    public static readonly List<string> UnityErrors = new List<string>();
    public static Player Player { get; private set; }

    public World()
    {
        Root = Path.Combine(Path.GetTempPath(), "ndam-world-" + System.Guid.NewGuid().ToString("N"));
        Chainloader.Initialize(Root);
        BepInEx.Logging.Logger.Listeners.Add(this);
        Application.logMessageReceived += (msg, trace, type) => { if (type == LogType.Exception || type == LogType.Error) UnityErrors.Add(msg + "\n" + trace); };
        File.WriteAllText(ConfigPath, "[10. Eitr Food - Stuffed Neck]\nRecipe = " + EditedStuffedNeckRecipe + "\n");
        foreach (string dll in new[] { "Jotunn.dll", "NewDualAxesMod.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(Paths.PluginPath, dll), true);
        Chainloader.Start();
        VanillaGame.Boot();
        Player = Game.instance.SpawnPlayer(Vector3.zero);
        Frames(0.1f);
    }

    public static string ConfigPath => Path.Combine(Paths.ConfigPath, Guid + ".cfg");

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Data?.ToString() ?? "");
    public void Dispose() { }

    public static void Frames(float seconds) => EngineLoop.RunSeconds(seconds, 0.02f);

    public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    public static T Spawn<T>(string prefab, Vector3 position) where T : Component
        => UnityEngine.Object.Instantiate(Prefab(prefab), position, Quaternion.identity).GetComponent<T>();
}

[CollectionDefinition("World")]
public class WorldCollection : ICollectionFixture<World> { }
