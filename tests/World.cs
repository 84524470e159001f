using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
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
    /// <summary>Every hit a character handled (after its resistances), with the character.</summary>
    public static readonly List<(Character target, HitData hit)> Hits = new List<(Character, HitData)>();
    public static HitData[] HitsOn(Character c) => Hits.FindAll(h => h.target == c).ConvertAll(h => h.hit).ToArray();
    private static readonly List<GameObject> s_spawned = new List<GameObject>();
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
        new Harmony("tests.recorder").Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), postfix: new HarmonyMethod(typeof(World), nameof(RecordHit)));
        VanillaGame.Boot();
        Player = Game.instance.SpawnPlayer(Vector3.zero);
        Frames(0.1f);
    }

    private static void RecordHit(Character __instance, HitData hit) => Hits.Add((__instance, hit));

    public static string ConfigPath => Path.Combine(Paths.ConfigPath, Guid + ".cfg");

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.Data?.ToString() ?? "");
    public void Dispose() { }

    public static void Frames(float seconds) => EngineLoop.RunSeconds(seconds, 0.02f);

    public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

    /// <summary>An instance of the prefab in the world; it is removed by the next Reset.</summary>
    public static T Spawn<T>(string prefab, Vector3 position) where T : Component
    {
        GameObject go = UnityEngine.Object.Instantiate(Prefab(prefab), position, Quaternion.identity);
        s_spawned.Add(go);
        return go.GetComponent<T>();
    }

    /// <summary>Removes what earlier tests spawned and puts the player back: at the origin facing +Z, full
    /// health, no eitr, nothing carried or equipped, no status effects, no buttons held.</summary>
    public static void Reset()
    {
        ZInput.SetButton("Attack", false);
        foreach (GameObject go in s_spawned)
            if (go != null) UnityEngine.Object.Destroy(go);
        s_spawned.Clear();
        Player.UnequipAllItems();
        Player.GetInventory().RemoveAll();
        Player.GetSEMan().GetStatusEffects().Clear();
        Player.transform.position = Vector3.zero;
        Player.transform.rotation = Quaternion.identity;
        Player.SetLookDir(Vector3.forward);
        Player.SetMoveDir(Vector3.zero);
        Player.SetHealth(Player.GetMaxHealth());
        Player.SetMaxEitr(0f, false);
        Frames(0.6f);
        Hits.Clear();
    }

    /// <summary>The item at the quality, in the player's inventory.</summary>
    public static ItemDrop.ItemData Give(string prefab, int quality = 1)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go;
        item.m_quality = quality;
        Player.GetInventory().AddItem(item);
        return item;
    }

    public static ItemDrop.ItemData Equip(string prefab, int quality = 1)
    {
        ItemDrop.ItemData item = Give(prefab, quality);
        Player.EquipItem(item);
        return item;
    }

    public static void SetEitr(float eitr)
    {
        Player.SetMaxEitr(eitr, false);
        Player.AddEitr(eitr);
    }

    /// <summary>Holds the attack button for the given time, then releases it for one frame.</summary>
    public static void Attack(float holdSeconds = 0.02f)
    {
        ZInput.SetButton("Attack", true);
        Frames(holdSeconds);
        ZInput.SetButton("Attack", false);
        Frames(0.02f);
    }
}

[CollectionDefinition("World")]
public class WorldCollection : ICollectionFixture<World> { }
