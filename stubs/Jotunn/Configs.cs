// Stand-in for Jotunn.Configs (ItemConfig, RequirementConfig, CraftingStations) and Jotunn.Entities
// (CustomItem, CustomStatusEffect, CustomLocalization).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public static string None => string.Empty;
        public static string Workbench => "piece_workbench";
        public static string Forge => "forge";
        public static string Cauldron => "piece_cauldron";
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class ItemConfig
    {
        private readonly List<RequirementConfig> m_requirements = new List<RequirementConfig>();

        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; } = string.Empty;
        public string RepairStation { get; set; } = string.Empty;
        public int MinStationLevel { get; set; } = 1;
        public Sprite[] Icons { get; set; }
        public RequirementConfig[] Requirements => m_requirements.ToArray();

        public void AddRequirement(RequirementConfig requirement) => m_requirements.Add(requirement);

        /// <summary>Writes name, description and icons into the item's shared data.</summary>
        internal void Apply(ItemDrop itemDrop)
        {
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
        }

        /// <summary>A recipe exists only for an item with requirements; they are resolved by prefab name.</summary>
        internal Recipe BuildRecipe(ItemDrop itemDrop, ObjectDB odb)
        {
            if (m_requirements.Count == 0) return null;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + itemDrop.name;
            recipe.m_item = itemDrop;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_craftingStation = FindStation(CraftingStation);
            recipe.m_repairStation = FindStation(RepairStation);
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig r in m_requirements)
            {
                ItemDrop res = odb.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>() ?? PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>();
                if (res == null)
                {
                    Logger.LogWarning($"Requirement {r.Item} of {itemDrop.name} is not an item; it is left out");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = res, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
            }
            recipe.m_resources = resources.ToArray();
            return recipe;
        }

        private static CraftingStation FindStation(string prefabName)
            => string.IsNullOrEmpty(prefabName) ? null : PrefabManager.Instance.GetPrefab(prefabName)?.GetComponent<CraftingStation>();
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        public bool FixReference { get; }
        internal Recipe Recipe { get; set; }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            // FixReference is only stored. Nothing in these stubs replaces mock references, which
            // Jotunn does when the flag is true.
            FixReference = fixReference;
            ItemConfig = itemConfig ?? new ItemConfig();
            if (ItemDrop != null) ItemConfig.Apply(ItemDrop);
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            // As with CustomItem, FixReference is kept but never acted on.
            FixReference = fixReference;
        }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(in string language, Dictionary<string, string> translations)
        {
            if (!m_languages.TryGetValue(language, out Dictionary<string, string> words)) m_languages[language] = words = new Dictionary<string, string>();
            foreach (var kv in translations) words[kv.Key] = kv.Value;
            if (Localization.instance != null && Localization.instance.GetSelectedLanguage() == language)
                LocalizationManager.Instance.Apply(Localization.instance, language);
        }

        internal IEnumerable<KeyValuePair<string, string>> WordsFor(string language)
        {
            var result = new Dictionary<string, string>();
            if (m_languages.TryGetValue("English", out Dictionary<string, string> english))
                foreach (var kv in english) result[kv.Key] = kv.Value;
            if (m_languages.TryGetValue(language, out Dictionary<string, string> words))
                foreach (var kv in words) result[kv.Key] = kv.Value;
            return result.ToList();
        }
    }
}
