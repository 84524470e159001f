// The host program: sets up the game root, installs Jotunn and the plug-in into BepInEx/plugins, lets
// BepInEx's chainloader load them, boots the game's main scene, runs a few frames and lists the
// plug-in's items found in ObjectDB.
//   dotnet run --project example [-- <game root>] [--language Russian]
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static readonly string[] s_modItems =
    {
        "AxeDualSwamp", "AxeDualPlains", "PartWindCrystal", "PartCarvedHandle", "PartRunicBinding",
        "StaffMeadows", "StaffBlackForest", "StaffSwamp", "StaffMountain", "StaffPlains",
        "FoodStuffedNeck", "FoodNecroSoup", "FoodSadAufer", "FoodPlainsTart"
    };

    private static int Main(string[] args)
    {
        string root = Path.Combine(AppContext.BaseDirectory, "GameRoot");
        string language = "English";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--language" && i + 1 < args.Length) language = args[++i];
            else root = args[i];
        }

        Chainloader.Initialize(root);
        foreach (string dll in new[] { "Jotunn.dll", "NewDualAxesMod.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(Paths.PluginPath, dll), true);
        Chainloader.Start();

        Localization.instance.SetLanguage(language);
        VanillaGame.Boot();
        for (int i = 0; i < 10; i++) EngineLoop.RunFrame(0.02f);

        Console.WriteLine();
        Console.WriteLine($"Config file: {Path.Combine(Paths.ConfigPath, "com.ixdatix.weaponpack.cfg")}");
        Console.WriteLine("Plug-in items in ObjectDB:");
        int found = 0;
        foreach (string name in s_modItems)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) continue;
            found++;
            Console.WriteLine($"  {name,-18} {Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}");
        }
        Console.WriteLine($"{found} of {s_modItems.Length} items registered.");
        return found == s_modItems.Length ? 0 : 1;
    }
}
