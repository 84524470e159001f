// Stand-in for the game's items and crafting: ItemDrop with its ItemData / SharedData (quality-scaled
// damage and durability, tooltip), ObjectDB, Recipe, Piece, PieceTable, CraftingStation, Feast,
// DisableInPlacementGhost, Inventory (add, save and load through ZPackage), Container and DropTable.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public GameObject m_pieceEnableObj;
    public GameObject m_pieceDisabledObj;
    public ItemData m_itemData = new ItemData();

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>Base damage plus the per-level damage for each quality above 1, plus the world-level bonus.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            if (worldLevel > 0f && Game.instance != null) d.IncreaseEqually(worldLevel * Game.instance.m_worldLevelGearBaseDamage, true);
            return d;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetWeight() => m_shared.m_weight * m_stack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawEitrDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawEitrDrain : 0f;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        /// <summary>Description, then one "$token: value" line per stat the item has.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool hideStats)
        {
            var sb = new StringBuilder(item.m_shared.m_description);
            sb.Append('\n');
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (item.m_shared.m_maxQuality > 1) sb.AppendFormat(ci, "\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (item.m_shared.m_useDurability) sb.AppendFormat(ci, "\n$item_durability: <color=orange>{0:0}</color>", item.GetMaxDurability(qualityLevel));
            sb.AppendFormat(ci, "\n$item_weight: <color=orange>{0:0.0}</color>", item.GetWeight());
            if (hideStats) return sb.ToString();
            if (item.m_shared.m_food > 0f || item.m_shared.m_foodEitr > 0f)
                sb.AppendFormat(ci, "\n$item_food_health: <color=orange>{0}</color>\n$item_food_stamina: <color=orange>{1}</color>\n$item_food_eitr: <color=orange>{2}</color>",
                    item.m_shared.m_food, item.m_shared.m_foodStamina, item.m_shared.m_foodEitr);
            HitData.DamageTypes d = item.GetDamage(qualityLevel, worldLevel);
            foreach (var (token, value) in d.Lines()) sb.AppendFormat(ci, "\n{0}: <color=orange>{1:0.#}</color>", token, value);
            if (item.m_shared.m_attack != null && item.m_shared.m_attack.m_attackEitr > 0f) sb.AppendFormat(ci, "\n$item_eitruse: <color=orange>{0:0}</color>", item.m_shared.m_attack.m_attackEitr);
            if (item.m_shared.m_blockPower > 0f) sb.AppendFormat(ci, "\n$item_blockpower: <color=orange>{0:0}</color>", item.GetBlockPower(qualityLevel));
            if (item.m_shared.m_attackForce > 0f) sb.AppendFormat(ci, "\n$item_knockback: <color=orange>{0:0}</color>", item.m_shared.m_attackForce);
            if (item.m_shared.m_eitrRegenModifier != 0f) sb.AppendFormat(ci, "\n$item_eitrregen_modifier: <color=orange>{0:+0;-0}%</color>", item.m_shared.m_eitrRegenModifier * 100f);
            IProjectile projectile = item.m_shared.m_attack?.m_attackProjectile != null ? item.m_shared.m_attack.m_attackProjectile.GetComponent<IProjectile>() : null;
            if (projectile != null && item.m_shared.m_projectileToolTip) sb.Append(projectile.GetTooltipString(qualityLevel));
            return sb.ToString();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public PieceTable m_buildPieces;
            public float m_eitrRegenModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_foodEatAnimTime = 1f;
            public bool m_isDrink;
            public float m_maxDurability = 100f;
            public bool m_useDurability;
            public float m_durabilityPerLevel = 50f;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_consumeStatusEffect;
            public bool m_projectileToolTip = true;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_upgradeChance;
            public float m_breakChance;
            public int m_successUpgradeSteps;
            public float m_breakReturnIngreientsAmount;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject p) && p != null ? p : null;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation != null ? m_craftingStation : quality > 1 ? m_repairStation : null;
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    [Flags]
    public enum UsageTagFlags { None = 0, ServingTray = 1 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public string m_dlc = "";
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_allowedInDungeons;
    public bool m_onlyInTeleportArea;
    public bool m_clipEverything;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void OnEnable() => s_allStations.Add(this);
    private void OnDisable() => s_allStations.Remove(this);

    /// <summary>Extensions are not part of this stand-in, so every station is at level 1.</summary>
    public int GetLevel() => 1;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in s_allStations)
            if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild) return s;
        return null;
    }
}

public class Feast : MonoBehaviour
{
    public ItemDrop m_foodItem;
    public int m_eatStacks = 1;
    public List<GameObject> m_feastParts = new List<GameObject>();
}

public class DisableInPlacementGhost : MonoBehaviour
{
    public List<GameObject> m_objects = new List<GameObject>();
    public List<Behaviour> m_components = new List<Behaviour>();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;

    /// <summary>
    /// bkg is ignored in this stub; the game's Inventory keeps it as the grid's background sprite.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void RemoveAll() => m_inventory.Clear();

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so any item with that name counts; in the game, the
    /// flag also requires the item's world level to be high enough.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Exists(i => i.m_shared.m_name == name);

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>Stacks onto an item of the same name and quality, else takes the first free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
            foreach (ItemDrop.ItemData i in m_inventory)
                if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize)
                {
                    i.m_stack += item.m_stack;
                    return true;
                }
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                {
                    item.m_gridPos = new Vector2i(x, y);
                    m_inventory.Add(item);
                    return true;
                }
        return false;
    }

    /// <summary>Puts the amount into slot (x, y): merged with the same item there, or into the empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowMerge)
    {
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (!allowMerge || at.m_shared.m_name != item.m_shared.m_name || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
            return true;
        }
        item.m_stack = amount;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return true;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public void Save(ZPackage pkg)
    {
        // This stub writes the item count first with no format version before it, unlike the game,
        // which writes a version number ahead of the count; ReadItems reads the same unversioned
        // layout back.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab.name);
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName);
            pkg.Write(i.m_worldLevel);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        ReadItems(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool keepExisting)
    {
        if (!keepExisting) m_inventory.Clear();
        ReadItems(pkg);
    }

    /// <summary>Each item is a copy of its prefab's item data, found by the saved prefab name.</summary>
    private void ReadItems(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null)
            {
                Debug.LogWarning("Failed to find item prefab " + name);
                continue;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            m_inventory.Add(item);
        }
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    /// <summary>Rolls the chance, then draws dropMin..dropMax entries by weight.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int n = 0; n < count && pool.Count > 0; n++)
        {
            float total = 0f;
            foreach (DropData d in pool) total += d.m_weight;
            float roll = UnityEngine.Random.Range(0f, total);
            int pick = pool.Count - 1;
            for (int i = 0; i < pool.Count; i++)
            {
                roll -= pool[i].m_weight;
                if (roll <= 0f) { pick = i; break; }
            }
            DropData drop = pool[pick];
            if (m_oneOfEach) pool.RemoveAt(pick);
            ItemDrop itemDrop = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
            if (itemDrop == null) continue;
            ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = Mathf.Min(UnityEngine.Random.Range(Mathf.Max(1, drop.m_stackMin), Mathf.Max(1, drop.m_stackMax) + 1), item.m_shared.m_maxStackSize);
            result.Add(item);
        }
        return result;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    private Inventory m_inventory;
    private ZNetView m_nview;

    /// <summary>
    /// The inventory in this stub is never loaded from or saved to the ZDO; only the default-items
    /// flag is stored there. The game's Container keeps its contents in the ZDO and restores them
    /// on load.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
    }

    public Inventory GetInventory() => m_inventory;
}
