/*
 * Checks the mod's items as registered in ObjectDB after a world reset: axe and staff stats,
 * recipes and stations, crafting parts, cauldron foods, requirement-string parsing, tier upgrade
 * idols, recipe discovery, repair of items missing a drop prefab, the railgun staff's tooltip and
 * meadows chest loot. Recipe materials and idols are told apart by m_upgraderResource, so material
 * lists ignore idols and idol checks ignore materials. Tests that change shared config or database
 * entries restore them in finally blocks, because every test in the World collection shares one
 * world.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using NewDualAxesMod;
using UnityEngine;
using Xunit;

[Collection("World")]
public class ItemTests
{
    private static ItemDrop.ItemData.SharedData Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
    private static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.Single(r => r.m_item.name == prefab);
    /// <summary>
    /// Flattens each non-idol requirement to name, amount, per-level amount and recover flag, for
    /// comparing whole arrays.
    /// </summary>
    private static (string, int, int, bool)[] Materials(Recipe r) => r.m_resources.Where(q => !q.m_upgraderResource).Select(q => (q.m_resItem.name, q.m_amount, q.m_amountPerLevel, q.m_recover)).ToArray();
    private static Piece.Requirement[] Idols(Recipe r) => r.m_resources.Where(q => q.m_upgraderResource).ToArray();

    [Fact]
    public void DualAxesAreForgeWeaponsWithTheirStatsAndTheDonorIsUntouched()
    {
        World.Reset();
        foreach (var (prefab, level, slash, poison, chop, tier, block, force, durability, stamina, secondary) in new[]
        {
            ("AxeDualSwamp", 2, 65f, 15f, 50f, 2, 28f, 35f, 175f, 12f, 24f),
            ("AxeDualPlains", 4, 115f, 0f, 70f, 4, 42f, 45f, 200f, 14f, 28f)
        })
        {
            ItemDrop.ItemData.SharedData s = Shared(prefab);
            // Both axes share max quality 4, weight 2.5, the Axes skill, durability use and 50
            // durability per level; tier, block, force and durability come from the tuple.
            Assert.Equal((4, 2.5f, Skills.SkillType.Axes, tier, block, force, true, durability, 50f), (s.m_maxQuality, s.m_weight, s.m_skillType, s.m_toolTier, s.m_blockPower, s.m_attackForce, s.m_useDurability, s.m_maxDurability, s.m_durabilityPerLevel));
            Assert.Equal((slash, poison, chop), (s.m_damages.m_slash, s.m_damages.m_poison, s.m_damages.m_chop));
            Assert.Equal((stamina, secondary), (s.m_attack.m_attackStamina, s.m_secondaryAttack.m_attackStamina));
            // Quality 4 is three levels above 1, which adds 18 slash, 9 chop and, only for the axe
            // with base poison, 15 poison: that is 6, 3 and 5 per level.
            HitData.DamageTypes q4 = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.GetDamage(4, 0f);
            Assert.Equal((slash + 18f, poison + (poison > 0f ? 15f : 0f), chop + 9f), (q4.m_slash, q4.m_poison, q4.m_chop));
            Recipe r = RecipeOf(prefab);
            // Crafted and repaired at the forge, with the tuple's level as the minimum forge
            // level.
            Assert.Equal(("$piece_forge", "$piece_forge", level), (r.m_craftingStation.m_name, r.m_repairStation.m_name, r.m_minStationLevel));
        }
        Assert.Equal(new[] { ("Iron", 25, 12, true), ("ElderBark", 12, 6, true), ("Root", 2, 1, true), ("Guck", 6, 3, true) }, Materials(RecipeOf("AxeDualSwamp")));
        Assert.Equal(new[] { ("BlackMetal", 30, 15, true), ("FineWood", 10, 5, true), ("LinenThread", 15, 8, true), ("LoxPelt", 4, 2, true) }, Materials(RecipeOf("AxeDualPlains")));
        ItemDrop.ItemData.SharedData donor = Shared("AxeBerzerkr");
        // The axes cost 12/24 and 14/28 stamina, so AxeBerzerkr's own 110 slash and 20/30 stamina
        // show its data was left unchanged.
        Assert.Equal((110f, 20f, 30f), (donor.m_damages.m_slash, donor.m_attack.m_attackStamina, donor.m_secondaryAttack.m_attackStamina));
    }

    [Fact]
    public void StavesAreCraftedWithTheirCostsProjectilesAndDamage()
    {
        World.Reset();
        // Each tuple gives the station and minimum level, skill, attack eitr, health percentage
        // cost, projectile prefab name and projectile speed. Every staff has max quality 4 and
        // costs no stamina.
        foreach (var (prefab, station, level, skill, eitr, hpPct, projectile, speed) in new[]
        {
            ("StaffMeadows", "$piece_workbench", 1, Skills.SkillType.ElementalMagic, 18f, 0f, "CWP_Proj_MeadowsWindBlade", 25f),
            ("StaffBlackForest", "$piece_forge", 1, Skills.SkillType.BloodMagic, 60f, 75f, "CWP_Proj_BlackForestDominion", 28f),
            ("StaffSwamp", "$piece_forge", 2, Skills.SkillType.ElementalMagic, 80f, 0f, "CWP_Proj_SwampMiasma", 20f),
            ("StaffMountain", "$piece_forge", 3, Skills.SkillType.ElementalMagic, 0f, 0f, "Proj_MountainRailgunTrigger", 60f),
            ("StaffPlains", "$piece_forge", 4, Skills.SkillType.BloodMagic, 50f, 50f, "Proj_PlainsHarvestTotem", 24f)
        })
        {
            ItemDrop.ItemData.SharedData s = Shared(prefab);
            Recipe r = RecipeOf(prefab);
            Assert.Equal((station, level, skill, 4), (r.m_craftingStation.m_name, r.m_minStationLevel, s.m_skillType, s.m_maxQuality));
            Assert.Equal((eitr, hpPct, projectile, speed, 0f), (s.m_attack.m_attackEitr, s.m_attack.m_attackHealthPercentage, s.m_attack.m_attackProjectile.name, s.m_attack.m_projectileVel, s.m_attack.m_attackStamina));
            // Only the mountain staff is drawn like a bow.
            Assert.Equal(prefab == "StaffMountain", s.m_attack.m_bowDraw);
        }
        Assert.Equal((35f, 7f), (Shared("StaffMeadows").m_damages.m_slash, Shared("StaffMeadows").m_damagesPerLevel.m_slash));
        Assert.Equal(12f, Shared("StaffBlackForest").m_damages.m_spirit);
        // Compared through FloatPair with a 1e-4 tolerance, since these values are not exact in
        // float.
        Assert.Equal((7.7f, 12.6f), (Shared("StaffSwamp").m_damages.m_spirit, Shared("StaffSwamp").m_damages.m_poison), new FloatPair(1e-4f));
        // The mountain staff has 150 lightning plus 150 per level, drains 10 eitr per second while
        // drawn and has a 3 s minimum draw.
        Assert.Equal((150f, 150f, 10f, 3f), (Shared("StaffMountain").m_damages.m_lightning, Shared("StaffMountain").m_damagesPerLevel.m_lightning, Shared("StaffMountain").m_attack.m_drawEitrDrain, Shared("StaffMountain").m_attack.m_drawDurationMin));
        Assert.Equal(0f, Shared("StaffPlains").m_damages.GetTotalDamage());
        // Each part is needed once and never per level, while the common materials are needed only
        // per level, so the first craft takes just the three parts.
        Assert.Equal(new[] { ("PartWindCrystal", 1, 0, true), ("PartCarvedHandle", 1, 0, true), ("PartRunicBinding", 1, 0, true), ("Flint", 0, 6, true), ("DeerHide", 0, 4, true), ("Resin", 0, 8, true) }, Materials(RecipeOf("StaffMeadows")));
    }

    [Fact]
    public void PartsAreStackableMaterialsAndFoodsAreCauldronDishes()
    {
        World.Reset();
        foreach (var (prefab, weight) in new[] { ("PartWindCrystal", 0.5f), ("PartCarvedHandle", 1f), ("PartRunicBinding", 0.5f) })
            Assert.Equal((ItemDrop.ItemData.ItemType.Material, 20, weight), (Shared(prefab).m_itemType, Shared(prefab).m_maxStackSize, Shared(prefab).m_weight));
        // No recipe produces a part.
        Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.m_item.name.StartsWith("Part"));
        // Each tuple gives the cauldron level, eitr, health, stamina, burn time, regen and the
        // number of dishes made per craft.
        foreach (var (prefab, level, eitr, health, stamina, burn, regen, amount) in new[]
        {
            ("FoodStuffedNeck", 1, 40f, 15f, 20f, 1200f, 2f, 1), ("FoodNecroSoup", 2, 50f, 15f, 40f, 1200f, 3f, 3),
            ("FoodSadAufer", 3, 30f, 30f, 30f, 1500f, 3f, 2), ("FoodPlainsTart", 4, 65f, 20f, 10f, 1800f, 4f, 2)
        })
        {
            ItemDrop.ItemData.SharedData s = Shared(prefab);
            Recipe r = RecipeOf(prefab);
            Assert.Equal(("$piece_cauldron", level, amount), (r.m_craftingStation.m_name, r.m_minStationLevel, r.m_amount));
            Assert.Equal((ItemDrop.ItemData.ItemType.Consumable, eitr, health, stamina, burn, regen), (s.m_itemType, s.m_foodEitr, s.m_food, s.m_foodStamina, s.m_foodBurnTime, s.m_foodRegen));
        }
        Assert.Equal(new[] { ("WitheredBone", 1, 0, true), ("Thistle", 1, 0, true), ("Entrails", 2, 0, true), ("Ooze", 1, 0, true) }, Materials(RecipeOf("FoodNecroSoup")));
    }

    [Fact]
    public void RecipeStringsSkipBadEntriesAndCountUnreadableNumbersAsZero()
    {
        var cfg = new ItemConfig();
        NewDualAxesPlugin.ParseAndAddRequirements(cfg, "");
        Assert.Empty(cfg.Requirements);
        // "Iron" has no amount field and ":3:1" has no name, so both are dropped; "Wood:0:0" is
        // dropped with both counts at zero. "x" and "y" read as 0, the spaces in " Flint : 4 " are
        // trimmed, and its missing per-level amount becomes 0.
        NewDualAxesPlugin.ParseAndAddRequirements(cfg, "Iron, :3:1,Wood:0:0,Stone:x:2,Bronze:2:y, Flint : 4 ");
        Assert.Equal(new[] { ("Stone", 0, 2), ("Bronze", 2, 0), ("Flint", 4, 0) }, cfg.Requirements.Select(r => (r.Item, r.Amount, r.AmountPerLevel)));
        Assert.All(cfg.Requirements, r => Assert.True(r.Recover));
    }

    [Fact]
    public void ForgeOfPotentialGivesEachWeaponOneTierIdolAndTheDonorsUpgradeSettings()
    {
        World.Reset();
        // Pairs each weapon with the tier of its idol prefab, Upgrader0Weapon through
        // Upgrader4Weapon.
        var weapons = new[] { ("StaffMeadows", 0), ("StaffBlackForest", 1), ("StaffSwamp", 2), ("AxeDualSwamp", 2), ("StaffMountain", 3), ("StaffPlains", 4), ("AxeDualPlains", 4) };
        // Two more passes check that the idol is not added again; Single below fails on a
        // duplicate.
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        foreach (var (prefab, tier) in weapons)
        {
            Piece.Requirement idol = Assert.Single(Idols(RecipeOf(prefab)));
            // Exactly one idol, needed once rather than per level and not recovered.
            Assert.Equal(("Upgrader" + tier + "Weapon", 1, 0, false), (idol.m_resItem.name, idol.m_amount, idol.m_amountPerLevel, idol.m_recover));
        }
        // StaffSwamp takes its upgrade chance, break chance and success steps from SwordIron, and
        // AxeDualPlains takes its upgrade chance from SwordBlackmetal.
        Assert.Equal((Shared("SwordIron").m_upgradeChance, Shared("SwordIron").m_breakChance, Shared("SwordIron").m_successUpgradeSteps), (Shared("StaffSwamp").m_upgradeChance, Shared("StaffSwamp").m_breakChance, Shared("StaffSwamp").m_successUpgradeSteps));
        Assert.Equal(Shared("SwordBlackmetal").m_upgradeChance, Shared("AxeDualPlains").m_upgradeChance);

        GameObject upgrader = ObjectDB.instance.GetItemPrefab("Upgrader2Weapon");
        // Removed from both ObjectDB and ZNetScene so the idol prefab cannot be found by name
        // during the next pass.
        ObjectDB.instance.m_items.Remove(upgrader);
        ZNetScene.instance.m_namedPrefabs.Remove(upgrader.name.GetStableHashCode());
        try
        {
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            Piece.Requirement donorIdol = Assert.Single(Idols(RecipeOf("StaffSwamp")));
            // Without the prefab registered, StaffSwamp still has a single Upgrader2Weapon
            // requirement, but with a per-level amount of 1.
            Assert.Equal(("Upgrader2Weapon", 1), (donorIdol.m_resItem.name, donorIdol.m_amountPerLevel));
        }
        finally
        {
            ObjectDB.instance.m_items.Add(upgrader);
            ZNetScene.instance.m_namedPrefabs[upgrader.name.GetStableHashCode()] = upgrader;
            // Putting the prefab back and running again restores the idol with a per-level amount
            // of 0.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        }
        Assert.Equal(0, Assert.Single(Idols(RecipeOf("StaffSwamp"))).m_amountPerLevel);
    }

    [Fact]
    public void ACarriedModWeaponIsListedAtItsStationAndDiscoveryIgnoresTheIdol()
    {
        World.Reset();
        Player p = World.Player;
        // With a forge 3 m away and the staff carried, its recipe is listed there, while
        // StaffPlains, which needs forge level 4, is not.
        World.Spawn<CraftingStation>("forge", new Vector3(0f, 0f, 3f));
        World.Give("StaffSwamp");
        var available = new System.Collections.Generic.List<Recipe>();
        p.GetAvailableRecipes(ref available);
        Assert.Contains(RecipeOf("StaffSwamp"), available);
        Assert.DoesNotContain(RecipeOf("StaffPlains"), available);
        Assert.True(p.IsRecipeKnown("$item_staff_swamp"));
        // At 100 m the forge no longer lists the recipe.
        p.transform.position = new Vector3(100f, 0f, 0f);
        p.GetAvailableRecipes(ref available);
        Assert.DoesNotContain(RecipeOf("StaffSwamp"), available);

        Recipe swamp = RecipeOf("StaffSwamp");
        // Knowing every material but the first is not enough. Once the first is known the check
        // passes, with the idol never added as known.
        foreach (Piece.Requirement r in swamp.m_resources.Where(r => !r.m_upgraderResource).Skip(1)) p.AddKnownItem(r.m_resItem.m_itemData);
        Assert.False(p.HaveRequirementItems(swamp, true, 1));
        p.AddKnownItem(swamp.m_resources[0].m_resItem.m_itemData);
        Assert.True(p.HaveRequirementItems(swamp, true, 1));
        Assert.False(p.HaveRequirementItems(RecipeOf("SwordIron"), true, 1));
    }

    [Fact]
    public void ItemsWithoutADropPrefabAreRepairedAndUnresolvableEquipmentIsDropped()
    {
        World.Reset();
        ItemDrop.ItemData Bare(string prefab)
        {
            // Cloned so that clearing the drop prefab leaves the prefab's own item data alone.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = null;
            return item;
        }
        var inv = new Inventory("test", null, 4, 4);
        ItemDrop.ItemData staff = Bare("StaffSwamp"), flint = Bare("Flint");
        // Adding the items fills in their missing drop prefabs, as the names below show.
        inv.AddItem(staff);
        inv.AddItem(flint, 3, 2, 1, true);
        Assert.Equal(("StaffSwamp", "Flint"), (staff.m_dropPrefab.name, flint.m_dropPrefab.name));

        var pkg = new ZPackage();
        inv.Save(pkg);
        var loaded = new Inventory("loaded", null, 4, 4);
        // After a save and load, each item's drop prefab is the prefab whose item has the same
        // shared name.
        loaded.Load(new ZPackage(pkg.GetArray()));
        Assert.All(loaded.GetAllItems(), i => Assert.Equal(i.m_shared.m_name, i.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        loaded.Load(new ZPackage(pkg.GetArray()), false);
        Assert.Equal("Flint", loaded.GetAllItems().Single(i => i.m_shared.m_name == "$item_flint").m_dropPrefab.name);

        // An item whose name matches no prefab: equipping it leaves the right hand empty and the
        // item unequipped.
        var unknown = new ItemDrop.ItemData();
        unknown.m_shared.m_name = "$item_lost_relic";
        unknown.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        World.Player.EquipItem(unknown);
        Assert.Null(World.Player.GetRightItem());
        Assert.False(unknown.m_equipped);
    }

    [Fact]
    public void TheRailgunTooltipShowsItsDrainAndChargeTimeForTheQualityShown()
    {
        World.Reset();
        ItemDrop.ItemData staff = World.Give("StaffMountain");
        // Quality 1 shows 10 eitr per second and a 3.0 s charge, and quality 4 shows 16 and 4.5,
        // so each level above 1 adds 2 and 0.5.
        string q1 = ItemDrop.ItemData.GetTooltip(staff, 1, false, 0f, -1, false);
        Assert.Contains("\n$item_staff_mountain_eitrhold: <color=orange>10</color>/s\n$item_staff_mountain_chargetime: <color=orange>3.0</color> s\n$item_blockpower:", q1);
        string q4 = ItemDrop.ItemData.GetTooltip(staff, 4, false, 0f, -1, false);
        Assert.Contains("$item_staff_mountain_eitrhold: <color=orange>16</color>/s\n$item_staff_mountain_chargetime: <color=orange>4.5</color> s", q4);
        // These lines appear only on the mountain staff.
        Assert.DoesNotContain("eitrhold", World.Give("StaffMeadows").GetTooltip());
    }

    [Fact]
    public void MeadowsChestsHoldThePartsAndAFilledChestGetsOnePartWhenTheRollPasses()
    {
        World.Reset();
        string[] parts = { "PartWindCrystal", "PartCarvedHandle", "PartRunicBinding" };
        foreach (string chest in new[] { "TreasureChest_meadows", "TreasureChest_meadows_buried" })
        {
            // Both chest variants hold the three parts at weight 0.75, one per drop and unscaled.
            var drops = World.Prefab(chest).GetComponent<Container>().m_defaultItems.m_drops.Where(d => parts.Contains(d.m_item.name)).ToList();
            Assert.Equal(3, drops.Count);
            Assert.All(drops, d => Assert.Equal((0.75f, 1, 1, true), (d.m_weight, d.m_stackMin, d.m_stackMax, d.m_dontScale)));
        }
        Container container = World.Spawn<Container>("TreasureChest_meadows", new Vector3(5f, 0f, 5f));
        Inventory inv = container.GetInventory();
        int Parts() => inv.GetAllItems().Count(i => i.m_shared.m_name.StartsWith("$item_part_"));
        // AddDefaultItems is invoked by name through AccessTools.
        void Fill() => AccessTools.Method(typeof(Container), "AddDefaultItems").Invoke(container, null);
        float chance = MagicStavesModule.MeadowsChestDropChance.Value;
        try
        {
            inv.RemoveAll();
            // An empty drop table keeps the chest's own loot out, so every part counted comes from
            // the extra roll.
            container.m_defaultItems = new DropTable();
            MagicStavesModule.MeadowsChestDropChance.Value = 1f;
            Fill();
            // With a chance of 1 a part is added, and a second fill adds none because the chest
            // already holds one.
            Assert.Equal(1, Parts());
            Fill();
            Assert.Equal(1, Parts());
            inv.RemoveAll();
            // The roll depends on the object's name, so a chest not named after the meadows chest
            // gets no part.
            container.name = "Chest(Clone)";
            Fill();
            Assert.Equal(0, Parts());
            container.name = "TreasureChest_meadows(Clone)";
            // A chance of 0 never passes the roll.
            MagicStavesModule.MeadowsChestDropChance.Value = 0f;
            Fill();
            Assert.Equal(0, Parts());
        }
        finally { MagicStavesModule.MeadowsChestDropChance.Value = chance; }
    }

    /// <summary>
    /// Compares float pairs within a tolerance. GetHashCode returns a constant so that pairs equal
    /// within the tolerance never hash apart, which leaves the decision to Equals.
    /// </summary>
    private sealed class FloatPair : System.Collections.Generic.IEqualityComparer<(float, float)>
    {
        private readonly float m_tolerance;
        public FloatPair(float tolerance) => m_tolerance = tolerance;
        public bool Equals((float, float) a, (float, float) b) => Mathf.Abs(a.Item1 - b.Item1) <= m_tolerance && Mathf.Abs(a.Item2 - b.Item2) <= m_tolerance;
        public int GetHashCode((float, float) obj) => 0;
    }
}
