/*
 * Checks the plugin's startup through the shared World: the log, the Harmony patches it owns, the
 * items, prefabs and status effect it registers, the generated config file, and the localized
 * text. One test destroys the plugin component and adds it back to show that its patches are
 * removed and restored. The config file is read as plain text, and each "key = value" line is
 * checked against the default-value comment directly above it.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Configs;
using NewDualAxesMod;
using Xunit;

[Collection("World")]
public class StartTests
{
    /// <summary>
    /// Prefab names that must all resolve in ObjectDB once the plugin has loaded.
    /// </summary>
    private static readonly string[] ModItems =
    {
        "AxeDualSwamp", "AxeDualPlains", "PartWindCrystal", "PartCarvedHandle", "PartRunicBinding",
        "StaffMeadows", "StaffBlackForest", "StaffSwamp", "StaffMountain", "StaffPlains",
        "FoodStuffedNeck", "FoodNecroSoup", "FoodSadAufer", "FoodPlainsTart"
    };

    [Fact]
    public void BepInExLoadsThePluginAndTheGameRegistersEverything()
    {
        Assert.Contains("Ixdatix's Weapon Pack v1.0.2 loaded successfully!", World.Log);
        Assert.DoesNotContain(World.Log, l => l.Contains("error", System.StringComparison.OrdinalIgnoreCase) || l.Contains("Failed"));

        // Classes are found by reflection on the HarmonyPatch attribute; the count is fixed at 27,
        // so adding or removing a patch class means changing it.
        var patchClasses = typeof(NewDualAxesPlugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
        Assert.Equal(27, patchClasses.Count);
        // Gathers the declaring types of every prefix and postfix owned by World.Guid. Matching
        // the sorted lists shows that every attributed class patched something and that no other
        // class did.
        var applied = Harmony.GetAllPatchedMethods().SelectMany(m =>
        {
            Patches info = Harmony.GetPatchInfo(m);
            return info.Prefixes.Concat(info.Postfixes).Where(p => p.owner == World.Guid).Select(p => p.PatchMethod.DeclaringType);
        }).Distinct().ToList();
        Assert.Equal(patchClasses.OrderBy(t => t.Name), applied.OrderBy(t => t.Name));

        foreach (string item in ModItems) Assert.NotNull(ObjectDB.instance.GetItemPrefab(item));
        Assert.Equal(7, ZNetScene.instance.m_prefabs.Count(p => p != null && p.name.StartsWith("CWP_")));
        Assert.Contains(ObjectDB.instance.m_StatusEffects, s => s.name == "SE_PlainsBloodFieldBuff");

        string[] lines = File.ReadAllLines(World.ConfigPath);
        // Each matching line keeps its index, so the default-value comment on the line before it
        // can be read.
        var values = lines.Select((l, i) => (l, i)).Where(x => Regex.IsMatch(x.l, @"^\w+ = ")).ToList();
        Assert.Equal(80, values.Count);
        foreach (var (line, i) in values)
        {
            string value = line.Substring(line.IndexOf(" = ") + 3);
            // Assumes the line directly above each value is the "# Default value: " comment; the
            // fixed-length Substring throws if that line is shorter.
            string def = lines[i - 1].Substring("# Default value: ".Length);
            // Entries beginning with this recipe are not compared; every other value must equal
            // its default or the harness's edited stuffed-neck recipe.
            if (line.StartsWith("Recipe = NeckTailGrilled:1")) continue;
            Assert.True(value == def || value == World.EditedStuffedNeckRecipe, line);
        }
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatchesAndLoadingItAgainRestoresThem()
    {
        // Counts owner entries across all patched methods, so a method that is patched twice
        // counts twice.
        int Owned() => Harmony.GetAllPatchedMethods().Sum(m => Harmony.GetPatchInfo(m).Owners.Count(o => o == World.Guid));
        int patched = Owned();
        // DestroyImmediate removes the component within the call, so the count can be read
        // straight away without stepping a frame.
        UnityEngine.Object.DestroyImmediate(BepInEx.Bootstrap.Chainloader.ManagerObject.GetComponent<NewDualAxesPlugin>());
        Assert.Equal(0, Owned());
        BepInEx.Bootstrap.Chainloader.ManagerObject.AddComponent<NewDualAxesPlugin>();
        Assert.Equal(patched, Owned());
    }

    [Fact]
    public void AnEditedConfigEntryShowsInTheRegisteredItem()
    {
        Assert.Contains("Recipe = " + World.EditedStuffedNeckRecipe, File.ReadAllLines(World.ConfigPath));
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "FoodStuffedNeck");
        // The edited config entry must show up in the registered recipe as 2 NeckTailGrilled and 3
        // Mushroom.
        Assert.Equal(new[] { ("NeckTailGrilled", 2), ("Mushroom", 3) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
    }

    [Fact]
    public void NamesComeOutInTheSelectedLanguage()
    {
        Assert.Equal("Bogroot Twin Axes", Localization.instance.Localize("$item_axedual_swamp"));
        Assert.Equal("Bosses cannot be dominated!", Localization.instance.Localize("$msg_bf_boss_immune"));
        // The finally block switches back to English so later tests in the collection still see
        // English text.
        Localization.instance.SetLanguage("Russian");
        try
        {
            Assert.Equal("Корнерубы Топей", Localization.instance.Localize("$item_axedual_swamp"));
            Assert.Equal("Босса нельзя подчинить!", Localization.instance.Localize("$msg_bf_boss_immune"));
        }
        finally { Localization.instance.SetLanguage("English"); }
    }
}
