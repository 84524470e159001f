// Stand-in for Jotunn.Managers: PrefabManager (prefab lookup, clones kept out of the scene,
// registration into ZNetScene), ItemManager (items, recipes and status effects into ObjectDB),
// PieceManager (its event) and LocalizationManager (translations into the game's Localization).
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;
        private bool m_vanillaRaised;

        internal void RaiseVanillaPrefabsAvailable()
        {
            if (m_vanillaRaised || ZNetScene.instance == null) return;
            // The event is raised at most once per process here, while Jotunn fires it again on
            // every main-menu start.
            m_vanillaRaised = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>Custom prefabs first, then the game's ZNetScene and ObjectDB.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (m_prefabs.TryGetValue(name, out GameObject custom) && custom != null) return custom;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject baseObject = GetPrefab(baseName);
            if (baseObject == null)
            {
                Logger.LogWarning($"Failed to clone prefab with name {baseName}: no such prefab");
                return null;
            }
            return CreateClonedPrefab(name, baseObject);
        }

        /// <summary>The clone sits under an inactive container, so it stays out of the running scene.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabContainer");
                m_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_container);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, m_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) Register(ZNetScene.instance, prefab);
        }

        internal void RegisterAll(ZNetScene scene)
        {
            foreach (GameObject prefab in m_prefabs.Values) Register(scene, prefab);
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject existing) && existing == prefab) return;
            scene.m_prefabs.Remove(existing);
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        public static event Action OnItemsRegisteredFejd;

        private readonly List<CustomItem> m_items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> m_statusEffects = new List<CustomStatusEffect>();

        internal static void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();
        internal static void RaiseItemsRegisteredFejd() => OnItemsRegisteredFejd?.Invoke();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Logger.LogError("Custom item has no prefab with an ItemDrop");
                return false;
            }
            // An item whose prefab name matches an earlier one replaces it here, whereas Jotunn
            // rejects a duplicate with a warning and returns false.
            m_items.RemoveAll(i => i.ItemPrefab == null || i.ItemPrefab.name == customItem.ItemPrefab.name);
            m_items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string itemName)
        {
            foreach (CustomItem item in m_items)
                if (item.ItemPrefab != null && item.ItemPrefab.name == itemName) return item;
            return null;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null) return false;
            // A status effect added twice is listed twice here, whereas Jotunn rejects the
            // duplicate. RegisterAll's Contains check still keeps it from entering ObjectDB twice.
            m_statusEffects.Add(customStatusEffect);
            return true;
        }

        /// <summary>Adds every custom item, its recipe and every status effect to the database once.</summary>
        internal void RegisterAll(ObjectDB odb)
        {
            foreach (CustomItem item in m_items)
            {
                if (item.ItemPrefab == null) continue;
                odb.m_items.RemoveAll(i => i != item.ItemPrefab && i != null && i.name == item.ItemPrefab.name);
                if (!odb.m_items.Contains(item.ItemPrefab)) odb.m_items.Add(item.ItemPrefab);
            }
            odb.UpdateRegisters();
            foreach (CustomItem item in m_items)
            {
                if (item.ItemPrefab == null) continue;
                if (item.Recipe == null) item.Recipe = item.ItemConfig.BuildRecipe(item.ItemDrop, odb);
                if (item.Recipe != null && !odb.m_recipes.Contains(item.Recipe)) odb.m_recipes.Add(item.Recipe);
            }
            foreach (CustomStatusEffect se in m_statusEffects)
                if (!odb.m_StatusEffects.Contains(se.StatusEffect)) odb.m_StatusEffects.Add(se.StatusEffect);
            if (ZNetScene.instance != null) PrefabManager.Instance.RegisterAll(ZNetScene.instance);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        /// <summary>
        /// This stub offers only the event, so no custom pieces can be added through it, unlike
        /// Jotunn's PieceManager.
        /// </summary>
        public static event Action OnPiecesRegistered;

        internal static void RaisePiecesRegistered() => OnPiecesRegistered?.Invoke();
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => m_localization;

        /// <summary>Feeds the words of the language (English where it has none) to the game.</summary>
        internal void Apply(Localization localization, string language)
        {
            foreach (var kv in m_localization.WordsFor(language)) localization.AddWord(kv.Key, kv.Value);
        }
    }
}
