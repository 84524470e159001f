/*
 * Keeps ItemDrop.ItemData.m_dropPrefab filled for this mod's items and makes the custom weapons
 * upgradable at the Forge of Potential. After ObjectDB.Awake or CopyOtherDB, each listed custom
 * prefab is activated, its drop prefab is pointed at itself and the food module is prepared. Each
 * custom weapon's crafting recipe then gets an idol requirement flagged m_upgraderResource. When
 * an inventory loads, before AddItem, and before EquipItem or SetupVisEquipment, missing drop
 * prefabs are resolved by shared name through ObjectDB, and equipment slots whose item cannot be
 * resolved are emptied. Two Player patches treat owned custom weapons' recipes as known and
 * available, and ignore the idol when deciding whether a recipe can be discovered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace NewDualAxesMod
{
    /// <summary>
    /// Загрузка / экипировка: перед LoadItem / EquipItem нужен корректный ItemDrop.m_dropPrefab.
    /// Пустой m_dropPrefab восстанавливаем по имени предмета через ObjectDB.
    /// </summary>
    public static class EquipmentDropPrefabRepairHelper
    {
        /// <summary>
        /// Links one custom weapon prefab key to an idol tier, used to build the key
        /// "Upgrader{tier}Weapon", and to vanilla donor weapons tried in order.
        /// </summary>
        private struct CustomWeaponUpgraderMapping
        {
            public string CustomPrefab;
            public int IdolTier;
            public string[] DonorWeapons;

            public CustomWeaponUpgraderMapping(string customPrefab, int idolTier, string[] donorWeapons)
            {
                CustomPrefab = customPrefab;
                IdolTier = idolTier;
                DonorWeapons = donorWeapons;
            }
        }

        /// <summary>
        /// Shared by both logging sites. It is set only by the summary log, so the per-weapon lines
        /// print only until the first call that configures at least one weapon.
        /// </summary>
        private static bool s_loggedUpgraderOnce;

        public static void EnsureCustomPrefabsReadyInObjectDB(ObjectDB odb)
        {
            if (odb == null || odb.m_items == null)
            {
                return;
            }
            // ObjectDB prefab keys of every mod item. A key that ObjectDB does not know is
            // skipped.
            string[] keys =
            {
                "AxeDualSwamp", "AxeDualPlains",
                "PartWindCrystal", "PartCarvedHandle", "PartRunicBinding",
                "StaffMeadows", "StaffBlackForest", "StaffSwamp", "StaffMountain", "StaffPlains",
                "FoodStuffedNeck", "FoodNecroSoup", "FoodSadAufer", "FoodPlainsTart"
            };
            foreach (string k in keys)
            {
                GameObject g = odb.GetItemPrefab(k);
                if (g == null)
                {
                    continue;
                }
                // Activates the prefab template itself, so objects instantiated from it are not
                // created inactive.
                if (!g.activeSelf)
                {
                    g.SetActive(true);
                }
                ItemDrop id = g.GetComponent<ItemDrop>();
                if (id != null && id.m_itemData != null)
                {
                    // Points the prefab's own item data at the prefab.
                    id.m_itemData.m_dropPrefab = g;
                }
            }

            // Foods are prepared first, then the weapon recipes get their upgrade resources.
            EitrFoodsModule.EnsureFoodsReadyInObjectDB(odb);
            EnsureForgeOfPotentialUpgraderSupport(odb);
        }

        /// <summary>
        /// Наковальня Forge of Potential позволяет улучшать оружие вместо ремонта,
        /// если в рецепте есть ингредиент с <see cref="Piece.Requirement.m_upgraderResource"/>.
        /// Кастомному оружию (двойные топоры, посохи) добавляем ресурс-идол своего тира
        /// и копируем параметры улучшения из родного оружия того же тира.
        /// </summary>
        public static void EnsureForgeOfPotentialUpgraderSupport(ObjectDB odb)
        {
            // Called after ObjectDB setup and again on every Player.GetAvailableRecipes. It is
            // safe to repeat because each recipe's old upgrader entries are dropped before a new
            // idol is appended.
            if (odb == null || odb.m_recipes == null || odb.m_items == null)
            {
                return;
            }

            CustomWeaponUpgraderMapping[] mappings =
            {
                new CustomWeaponUpgraderMapping("StaffMeadows", 0, new[] { "Club", "SpearFlint", "Bow" }),
                new CustomWeaponUpgraderMapping("StaffBlackForest", 1, new[] { "SwordBronze", "MaceBronze", "AtgeirBronze", "SpearBronze" }),
                new CustomWeaponUpgraderMapping("StaffSwamp", 2, new[] { "SwordIron", "MaceIron", "Battleaxe", "SledgeIron" }),
                new CustomWeaponUpgraderMapping("AxeDualSwamp", 2, new[] { "SwordIron", "Battleaxe", "MaceIron" }),
                new CustomWeaponUpgraderMapping("StaffMountain", 3, new[] { "SwordSilver", "MaceSilver", "BattleaxeCrystal", "SpearWolfFang", "BowDraugrFang" }),
                new CustomWeaponUpgraderMapping("StaffPlains", 4, new[] { "SwordBlackmetal", "AtgeirBlackmetal", "KnifeBlackMetal", "MaceNeedle" }),
                new CustomWeaponUpgraderMapping("AxeDualPlains", 4, new[] { "SwordBlackmetal", "AtgeirBlackmetal", "AxeBerzerkr" })
            };

            // Counts the mappings whose main recipe ends up with at least one upgrader resource.
            int configured = 0;
            for (int i = 0; i < mappings.Length; i++)
            {
                if (ConfigureWeaponUpgraderRecipe(odb, mappings[i]))
                {
                    configured++;
                }
            }

            if (configured > 0 && !s_loggedUpgraderOnce && NewDualAxesPlugin.ModLogger != null)
            {
                s_loggedUpgraderOnce = true;
                NewDualAxesPlugin.ModLogger.LogInfo("[ForgeOfPotential] Enabled Battle Idol upgrades at Forge of Potential for " + configured + " custom weapons.");
            }
        }

        /// <summary>
        /// Matches only the shared-name tokens of the seven weapons (two axes, five staffs). Parts
        /// and foods return false, so the recipe patches below leave them alone.
        /// </summary>
        public static bool IsCustomModWeaponToken(string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName))
            {
                return false;
            }
            return sharedName == "$item_axedual_swamp" || sharedName == "$item_axedual_plains" ||
                   sharedName == "$item_staff_meadows" || sharedName == "$item_staff_blackforest" ||
                   sharedName == "$item_staff_swamp" || sharedName == "$item_staff_mountain" || sharedName == "$item_staff_plains";
        }

        /// <summary>
        /// Returns false for any null link in the chain from recipe to shared data.
        /// </summary>
        public static bool IsCustomModWeaponRecipe(Recipe rec)
        {
            if (rec == null || rec.m_item == null || rec.m_item.m_itemData == null || rec.m_item.m_itemData.m_shared == null)
            {
                return false;
            }
            return IsCustomModWeaponToken(rec.m_item.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Finds the weapon's crafting recipe and copies upgrade chances from a donor. It then
        /// replaces any upgrader entries in that recipe with the tier idol, or with the donor's
        /// idols if the tier idol is missing. It returns true only if the recipe then holds an
        /// upgrader resource.
        /// </summary>
        private static bool ConfigureWeaponUpgraderRecipe(ObjectDB odb, CustomWeaponUpgraderMapping mapping)
        {
            GameObject customPrefab = odb.GetItemPrefab(mapping.CustomPrefab);
            if (customPrefab == null)
            {
                return false;
            }

            ItemDrop dropTarget = customPrefab.GetComponent<ItemDrop>();
            if (dropTarget == null || dropTarget.m_itemData == null || dropTarget.m_itemData.m_shared == null)
            {
                return false;
            }

            // Without a craftable recipe there is nothing to attach the idol to, so the mapping is
            // skipped.
            Recipe mainRecipe = FindMainRecipeForItem(odb, dropTarget);
            if (mainRecipe == null)
            {
                return false;
            }

            List<Piece.Requirement> donorIdolRequirements = new List<Piece.Requirement>();
            if (mapping.DonorWeapons != null)
            {
                // Donors are visited in order, and each one found copies its upgrade fields onto
                // the custom item. If the first donor's recipe has no idol, the next donor's
                // positive values overwrite the first's.
                for (int d = 0; d < mapping.DonorWeapons.Length; d++)
                {
                    GameObject donorPrefab = odb.GetItemPrefab(mapping.DonorWeapons[d]);
                    if (donorPrefab == null)
                    {
                        continue;
                    }
                    ItemDrop donorDrop = donorPrefab.GetComponent<ItemDrop>();
                    if (donorDrop == null || donorDrop.m_itemData == null || donorDrop.m_itemData.m_shared == null)
                    {
                        continue;
                    }

                    CopyWeaponUpgraderSharedFields(donorDrop.m_itemData.m_shared, dropTarget.m_itemData.m_shared);

                    for (int r = 0; r < odb.m_recipes.Count; r++)
                    {
                        Recipe donorRec = odb.m_recipes[r];
                        if (donorRec == null || donorRec.m_item == null)
                        {
                            continue;
                        }
                        // A recipe counts as the donor's when it points to the same ItemDrop or to
                        // a prefab with the same name.
                        if (donorRec.m_item != donorDrop && donorRec.m_item.name != donorDrop.name)
                        {
                            continue;
                        }
                        if (donorRec.m_resources == null)
                        {
                            continue;
                        }
                        List<Piece.Requirement> extracted = ExtractUpgraderRequirements(donorRec);
                        if (extracted.Count > 0)
                        {
                            donorIdolRequirements = extracted;
                            break;
                        }
                    }
                    // Stops at the first donor whose recipe yielded idol requirements, so that
                    // donor's upgrade fields are the last ones copied.
                    if (donorIdolRequirements.Count > 0)
                    {
                        break;
                    }
                }
            }

            List<Piece.Requirement> preferredIdol = new List<Piece.Requirement>();

            // Идол тира ищем в ObjectDB, при отсутствии — в реестре префабов Jotunn.
            string upgraderKey = "Upgrader" + mapping.IdolTier + "Weapon";
            GameObject upgraderPrefab = odb.GetItemPrefab(upgraderKey);
            if (upgraderPrefab == null && PrefabManager.Instance != null)
            {
                upgraderPrefab = PrefabManager.Instance.GetPrefab(upgraderKey);
            }
            if (upgraderPrefab != null)
            {
                ItemDrop idolDrop = upgraderPrefab.GetComponent<ItemDrop>();
                if (idolDrop != null)
                {
                    // Costs exactly one idol, with no per-level increase. The idol is not refunded
                    // and is flagged as the upgrade resource.
                    Piece.Requirement idol = new Piece.Requirement();
                    idol.m_resItem = idolDrop;
                    idol.m_amount = 1;
                    idol.m_amountPerLevel = 0;
                    idol.m_extraAmountOnlyOneIngredient = 0;
                    idol.m_recover = false;
                    idol.m_upgraderResource = true;
                    preferredIdol.Add(idol);
                }
            }

            // Falls back to the donor's cloned idol entries when the tier idol prefab cannot be
            // found.
            if (preferredIdol.Count == 0)
            {
                preferredIdol = donorIdolRequirements;
            }

            // With no idol from either source, the recipe is left untouched.
            if (preferredIdol.Count == 0)
            {
                return false;
            }

            // Rebuilds the resource list. Non-upgrader entries with an item are kept and every old
            // upgrader entry is dropped. For example, [Wood×5, old idol] becomes [Wood×5] and then
            // [Wood×5, new idol], so repeated calls never stack idols.
            List<Piece.Requirement> merged = new List<Piece.Requirement>();
            if (mainRecipe.m_resources != null)
            {
                for (int i = 0; i < mainRecipe.m_resources.Length; i++)
                {
                    Piece.Requirement keep = mainRecipe.m_resources[i];
                    if (keep != null && keep.m_resItem != null && !keep.m_upgraderResource)
                    {
                        merged.Add(keep);
                    }
                }
            }

            for (int j = 0; j < preferredIdol.Count; j++)
            {
                Piece.Requirement idol = preferredIdol[j];
                if (idol == null || idol.m_resItem == null)
                {
                    continue;
                }
                // Clones each idol so the recipe does not share Requirement objects with a donor
                // recipe.
                merged.Add(CloneSingleRequirement(idol));
            }

            mainRecipe.m_resources = merged.ToArray();
            if (!s_loggedUpgraderOnce && NewDualAxesPlugin.ModLogger != null && preferredIdol.Count > 0 && preferredIdol[0].m_resItem != null)
            {
                NewDualAxesPlugin.ModLogger.LogInfo(string.Format("[ForgeOfPotential] {0} -> idol '{1}' (tier {2})", mapping.CustomPrefab, preferredIdol[0].m_resItem.name, mapping.IdolTier));
            }
            // Success is read back from the rebuilt recipe rather than assumed.
            return HasAnyUpgraderResource(mainRecipe);
        }

        /// <summary>
        /// Returns the first recipe that is not upgrade-only and whose item matches by reference,
        /// by prefab name, or by shared-name token. It returns null when nothing matches.
        /// </summary>
        private static Recipe FindMainRecipeForItem(ObjectDB odb, ItemDrop targetDrop)
        {
            string targetShared = targetDrop.m_itemData != null && targetDrop.m_itemData.m_shared != null ? targetDrop.m_itemData.m_shared.m_name : null;
            for (int i = 0; i < odb.m_recipes.Count; i++)
            {
                Recipe candidate = odb.m_recipes[i];
                if (candidate == null || candidate.m_item == null)
                {
                    continue;
                }
                if (candidate.m_noCraftOnlyUpgrade)
                {
                    continue;
                }
                if (candidate.m_item != targetDrop && candidate.m_item.name != targetDrop.name)
                {
                    // The shared-name match is used only when the item has a non-empty token, so
                    // an empty token never matches other items.
                    if (string.IsNullOrEmpty(targetShared) || candidate.m_item.m_itemData == null || candidate.m_item.m_itemData.m_shared == null || candidate.m_item.m_itemData.m_shared.m_name != targetShared)
                    {
                        continue;
                    }
                }
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// Clones every upgrader entry that has an item and returns an empty list rather than null,
        /// so callers can test Count directly.
        /// </summary>
        private static List<Piece.Requirement> ExtractUpgraderRequirements(Recipe rec)
        {
            List<Piece.Requirement> found = new List<Piece.Requirement>();
            if (rec == null || rec.m_resources == null)
            {
                return found;
            }
            for (int i = 0; i < rec.m_resources.Length; i++)
            {
                Piece.Requirement r = rec.m_resources[i];
                if (r == null || !r.m_upgraderResource || r.m_resItem == null)
                {
                    continue;
                }
                found.Add(CloneSingleRequirement(r));
            }
            return found;
        }

        private static bool HasAnyUpgraderResource(Recipe rec)
        {
            if (rec == null || rec.m_resources == null)
            {
                return false;
            }
            for (int i = 0; i < rec.m_resources.Length; i++)
            {
                Piece.Requirement r = rec.m_resources[i];
                if (r != null && r.m_upgraderResource && r.m_resItem != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The copy always has an amount of at least 1 (0 or negative becomes 1), is never refunded
        /// and is always flagged as an upgrader, even when the source was not.
        /// </summary>
        private static Piece.Requirement CloneSingleRequirement(Piece.Requirement src)
        {
            Piece.Requirement copy = new Piece.Requirement();
            copy.m_resItem = src.m_resItem;
            copy.m_amount = src.m_amount > 0 ? src.m_amount : 1;
            copy.m_amountPerLevel = src.m_amountPerLevel;
            copy.m_extraAmountOnlyOneIngredient = src.m_extraAmountOnlyOneIngredient;
            copy.m_recover = false;
            copy.m_upgraderResource = true;
            return copy;
        }

        /// <summary>
        /// Clones every entry through CloneSingleRequirement. srcList must not be null.
        /// </summary>
        private static List<Piece.Requirement> CloneRequirementsList(List<Piece.Requirement> srcList)
        {
            List<Piece.Requirement> copy = new List<Piece.Requirement>(srcList.Count);
            for (int i = 0; i < srcList.Count; i++)
            {
                copy.Add(CloneSingleRequirement(srcList[i]));
            }
            return copy;
        }

        /// <summary>
        /// Copies only donor values above zero, so a donor's zero never clears a value the target
        /// already has.
        /// </summary>
        private static void CopyWeaponUpgraderSharedFields(ItemDrop.ItemData.SharedData donor, ItemDrop.ItemData.SharedData dst)
        {
            if (donor == null || dst == null)
            {
                return;
            }
            if (donor.m_upgradeChance > 0f)
            {
                dst.m_upgradeChance = donor.m_upgradeChance;
            }
            if (donor.m_breakChance > 0f)
            {
                dst.m_breakChance = donor.m_breakChance;
            }
            if (donor.m_successUpgradeSteps > 0)
            {
                dst.m_successUpgradeSteps = donor.m_successUpgradeSteps;
            }
            if (donor.m_breakReturnIngreientsAmount > 0f)
            {
                dst.m_breakReturnIngreientsAmount = donor.m_breakReturnIngreientsAmount;
            }
        }

        /// <summary>
        /// Returns an existing drop prefab as is. Otherwise it maps the token to a known key and
        /// asks ObjectDB, then falls back to a linear scan by shared name. Whatever it finds is
        /// written back into item.m_dropPrefab. It returns null while ObjectDB.instance is absent
        /// or when nothing matches.
        /// </summary>
        public static GameObject ResolveDropPrefabForItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }
            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab;
            }
            if (ObjectDB.instance == null || item.m_shared == null)
            {
                return null;
            }
            string name = item.m_shared.m_name;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Fixed key table for the fourteen mod items. Any other token, including vanilla ones,
            // goes straight to the scan below.
            string preferredKey = null;
            if (name == "$item_axedual_swamp")
            {
                preferredKey = "AxeDualSwamp";
            }
            else if (name == "$item_axedual_plains")
            {
                preferredKey = "AxeDualPlains";
            }
            else if (name == "$item_part_windcrystal")
            {
                preferredKey = "PartWindCrystal";
            }
            else if (name == "$item_part_carvedhandle")
            {
                preferredKey = "PartCarvedHandle";
            }
            else if (name == "$item_part_runicbinding")
            {
                preferredKey = "PartRunicBinding";
            }
            else if (name == "$item_staff_meadows")
            {
                preferredKey = "StaffMeadows";
            }
            else if (name == "$item_staff_blackforest")
            {
                preferredKey = "StaffBlackForest";
            }
            else if (name == "$item_staff_swamp")
            {
                preferredKey = "StaffSwamp";
            }
            else if (name == "$item_staff_mountain")
            {
                preferredKey = "StaffMountain";
            }
            else if (name == "$item_staff_plains")
            {
                preferredKey = "StaffPlains";
            }
            else if (name == "$item_food_stuffedneck")
            {
                preferredKey = "FoodStuffedNeck";
            }
            else if (name == "$item_food_necrosoup")
            {
                preferredKey = "FoodNecroSoup";
            }
            else if (name == "$item_food_sadaufer")
            {
                preferredKey = "FoodSadAufer";
            }
            else if (name == "$item_food_plainstart")
            {
                preferredKey = "FoodPlainsTart";
            }

            if (preferredKey != null)
            {
                GameObject viaObjectDb = ObjectDB.instance.GetItemPrefab(preferredKey);
                if (viaObjectDb != null)
                {
                    item.m_dropPrefab = viaObjectDb;
                    return viaObjectDb;
                }
            }

            // The first prefab whose ItemDrop carries the same shared name wins.
            List<GameObject> all = ObjectDB.instance.m_items;
            if (all != null)
            {
                for (int k = 0; k < all.Count; k++)
                {
                    GameObject o = all[k];
                    if (o == null)
                    {
                        continue;
                    }
                    ItemDrop id = o.GetComponent<ItemDrop>();
                    if (id == null || id.m_itemData == null || id.m_itemData.m_shared == null)
                    {
                        continue;
                    }
                    if (id.m_itemData.m_shared.m_name != name)
                    {
                        continue;
                    }
                    item.m_dropPrefab = o;
                    return o;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves only items that have no drop prefab. Items that stay unresolved are left in the
        /// inventory unchanged.
        /// </summary>
        public static void RepairInventoryItems(Inventory inv)
        {
            if (inv == null)
            {
                return;
            }
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null)
            {
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData data = items[i];
                if (data == null)
                {
                    continue;
                }
                if (data.m_dropPrefab != null)
                {
                    continue;
                }
                ResolveDropPrefabForItem(data);
            }

            // Runs after every item has had its chance at a drop prefab.
            EitrFoodsModule.SyncInventoryVanillaFoodEitr(inv);
        }

        /// <summary>
        /// Fields are looked up by name through Harmony. A name that does not exist yields null and
        /// is skipped during the sanitize loop.
        /// </summary>
        private static readonly FieldInfo[] s_humanoidSlotFields = new[]
        {
            AccessTools.Field(typeof(Humanoid), "m_leftItem"),
            AccessTools.Field(typeof(Humanoid), "m_rightItem"),
            AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem"),
            AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem"),
            AccessTools.Field(typeof(Humanoid), "m_chestItem"),
            AccessTools.Field(typeof(Humanoid), "m_legItem"),
            AccessTools.Field(typeof(Humanoid), "m_helmetItem"),
            AccessTools.Field(typeof(Humanoid), "m_shoulderItem"),
            AccessTools.Field(typeof(Humanoid), "m_utilityItem"),
            AccessTools.Field(typeof(Humanoid), "m_trinketItem")
        };

        /// <summary>
        /// For each slot holding an item without a drop prefab, it first tries to resolve one. Only
        /// items that still cannot be resolved are unequipped and removed from the slot.
        /// </summary>
        public static void SanitizeHumanoidEquipmentSlots(Humanoid h)
        {
            if (h == null)
            {
                return;
            }
            for (int i = 0; i < s_humanoidSlotFields.Length; i++)
            {
                FieldInfo f = s_humanoidSlotFields[i];
                if (f == null)
                {
                    continue;
                }
                ItemDrop.ItemData item = f.GetValue(h) as ItemDrop.ItemData;
                if (item == null || item.m_dropPrefab != null)
                {
                    continue;
                }
                GameObject resolved = ResolveDropPrefabForItem(item);
                if (resolved == null)
                {
                    // Clears the equipped flag and nulls the slot field. The item object itself is
                    // not removed from any inventory here.
                    item.m_equipped = false;
                    f.SetValue(h, null);
                }
            }
        }
    }

    /// <summary>Заполнить m_dropPrefab у всех кастомных предметов после ObjectDB.Awake / вливаний.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureCustomPrefabs_Patch
    {
        /// <summary>
        /// Priority 0 is Harmony's lowest, so this postfix runs after higher-priority postfixes on
        /// the same method.
        /// </summary>
        [HarmonyLib.HarmonyPriority(0)]
        private static void Postfix(ObjectDB __instance)
        {
            EquipmentDropPrefabRepairHelper.EnsureCustomPrefabsReadyInObjectDB(__instance);
        }
    }

    /// <summary>Тот же инвариант после слияния префаб-дерева извне.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_EnsureCustomPrefabs_Patch
    {
        /// <summary>
        /// The same preparation runs after another ObjectDB's contents are copied in.
        /// </summary>
        [HarmonyLib.HarmonyPriority(0)]
        private static void Postfix(ObjectDB __instance)
        {
            EquipmentDropPrefabRepairHelper.EnsureCustomPrefabsReadyInObjectDB(__instance);
        }
    }

    /// <summary>Пустой dropPrefab у предметов восстанавливаем после загрузки инвентаря.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage), typeof(bool) })]
    public static class Inventory_Load_RepairDropPrefabs_Patch
    {
        // Both Load overloads are patched, the one taking a bool and the single-argument one.
        [HarmonyLib.HarmonyPriority(0)]
        private static void Postfix(Inventory __instance)
        {
            EquipmentDropPrefabRepairHelper.RepairInventoryItems(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage) })]
    public static class Inventory_LoadSingle_RepairDropPrefabs_Patch
    {
        [HarmonyLib.HarmonyPriority(0)]
        private static void Postfix(Inventory __instance)
        {
            EquipmentDropPrefabRepairHelper.RepairInventoryItems(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
    public static class Inventory_AddItemData_EnsureDropPrefab_Patch
    {
        // Priority 800 is Harmony's highest level, so the drop prefab is filled before most other
        // prefixes see the item.
        [HarmonyLib.HarmonyPriority(800)]
        private static void Prefix(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab != null)
            {
                return;
            }
            EquipmentDropPrefabRepairHelper.ResolveDropPrefabForItem(item);
        }
    }

    /// <summary>
    /// The slot-placement overload of AddItem gets the same repair.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    public static class Inventory_AddItemSlot_EnsureDropPrefab_Patch
    {
        [HarmonyLib.HarmonyPriority(800)]
        private static void Prefix(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab != null)
            {
                return;
            }
            EquipmentDropPrefabRepairHelper.ResolveDropPrefabForItem(item);
        }
    }

    /// <summary>Экипировка: восстановить dropPrefab предмета и очистить неразрешимые слоты до кода игры.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "EquipItem")]
    public static class Humanoid_EquipItem_RepairDropPrefab_Patch
    {
        /// <summary>
        /// The item being equipped is resolved first, then every current slot is sanitized, before
        /// the game's own equip code runs.
        /// </summary>
        [HarmonyLib.HarmonyPriority(800)]
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item != null && item.m_dropPrefab == null)
            {
                EquipmentDropPrefabRepairHelper.ResolveDropPrefabForItem(item);
            }
            EquipmentDropPrefabRepairHelper.SanitizeHumanoidEquipmentSlots(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    public static class Humanoid_SetupVisEquipment_SafeGuard_Patch
    {
        [HarmonyLib.HarmonyPriority(800)]
        private static void Prefix(Humanoid __instance)
        {
            // Unresolvable slot items are cleared before the game builds visuals from the slots.
            EquipmentDropPrefabRepairHelper.SanitizeHumanoidEquipmentSlots(__instance);
        }
    }

    /// <summary>
    /// Рецепты оружия мода могут не попасть в список Player.GetAvailableRecipes,
    /// если UpdateKnownRecipesList отфильтровал их при загрузке.
    /// Если предмет уже есть в инвентаре, рецепт считается «изученным».
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    public static class Player_GetAvailableRecipes_CustomWeapons_Patch
    {
        /// <summary>
        /// Private fields m_knownRecipes and m_noPlacementCost are injected through Harmony's
        /// triple-underscore naming. Upgrader support is re-applied first, so idol entries exist in
        /// the recipe list before it is walked.
        /// </summary>
        [HarmonyLib.HarmonyPriority(0)]
        private static void Postfix(Player __instance, ref List<Recipe> available, HashSet<string> ___m_knownRecipes, bool ___m_noPlacementCost)
        {
            if (__instance == null || available == null || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return;
            }
            Inventory inv = __instance.GetInventory();
            if (inv == null)
            {
                return;
            }
            EquipmentDropPrefabRepairHelper.EnsureForgeOfPotentialUpgraderSupport(ObjectDB.instance);
            List<Recipe> all = ObjectDB.instance.m_recipes;
            for (int i = 0; i < all.Count; i++)
            {
                Recipe recipe = all[i];
                // Only enabled recipes of the seven custom weapons are considered.
                if (recipe == null || !recipe.m_enabled || !EquipmentDropPrefabRepairHelper.IsCustomModWeaponRecipe(recipe))
                {
                    continue;
                }
                string sharedName = recipe.m_item.m_itemData.m_shared.m_name;
                if (!inv.HaveItem(sharedName, true))
                {
                    continue;
                }
                // Writes straight into the player's own known-recipe set, so the recipe stays
                // known beyond this call.
                if (___m_knownRecipes != null && !___m_knownRecipes.Contains(sharedName))
                {
                    ___m_knownRecipes.Add(sharedName);
                }
                // Prevents duplicates when the game already listed the recipe.
                if (available.Contains(recipe))
                {
                    continue;
                }
                // The recipe is added only when the station check passes or placement cost is
                // disabled.
                if (__instance.RequiredCraftingStation(recipe, 1, false) || ___m_noPlacementCost)
                {
                    available.Add(recipe);
                }
            }
        }
    }

    /// <summary>
    /// При discover Player.HaveRequirementItems(...) требует знать все ресурсы рецепта, включая идол m_upgraderResource.
    /// Для оружия мода идол не учитываем: достаточно, чтобы были известны остальные материалы.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    public static class Player_HaveRequirementItems_IgnoreUpgraderOnDiscover_Patch
    {
        /// <summary>
        /// Acts only when discovery is being checked, the original result was false, and the recipe
        /// belongs to a custom weapon. For example, [Iron×20, idol×1] with iron known but the idol
        /// unknown returns false from the game and becomes true here.
        /// </summary>
        private static void Postfix(Player __instance, Recipe piece, bool discover, ref bool __result)
        {
            if (!discover || __result || __instance == null)
            {
                return;
            }
            if (!EquipmentDropPrefabRepairHelper.IsCustomModWeaponRecipe(piece))
            {
                return;
            }

            if (piece.m_resources == null)
            {
                return;
            }

            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                Piece.Requirement r = piece.m_resources[i];
                // Upgrader entries, such as the idol, are ignored for this check.
                if (r == null || r.m_upgraderResource)
                {
                    continue;
                }
                // Entries without an item, with a non-positive amount, or without shared data are
                // skipped and cannot block discovery.
                if (r.m_resItem == null || r.m_amount <= 0)
                {
                    continue;
                }
                if (r.m_resItem.m_itemData == null || r.m_resItem.m_itemData.m_shared == null)
                {
                    continue;
                }
                if (!__instance.IsKnownMaterial(r.m_resItem.m_itemData.m_shared.m_name))
                {
                    // Any unknown remaining material leaves the result false.
                    return;
                }
            }

            __result = true;
        }
    }
}
