// Stand-in for the game's characters: Character (health, damage pipeline, eitr and health costs,
// taming, movement through the status-effect speed mods), Humanoid (equipment, attacks, bow draw
// percentage), Player (controls, bow-draw charging, recipes and materials, messages), the AI
// (faction hostility, following, aggravation) and VisEquipment (attaching held and back items).
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs characters locally. Each Character joins a shared static list, ticks its status effects and
/// moves itself each frame on the owning side, and keeps health and tamed state in its ZDO when the
/// net view is valid, else in fields. Humanoid tracks equipped items and passes their prefab names
/// to VisEquipment, which instantiates the attach groups. Player turns the controls from
/// PlayerController into attacks or bow draws each frame. MonsterAI steers toward a follow target
/// or toward an enemy it finds with BaseAI.IsEnemy.
/// </summary>
public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 2f;
    public Transform m_eye;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected ZSyncAnimation m_zanim;
    protected float m_eitr;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir;
    private Vector3 m_pushForce;
    private bool m_tamed;
    private float m_localHealth;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        m_localHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>Status effects tick, and the character moves along its move direction at its speed after the
    /// status effects' speed mods, plus any pushback.</summary>
    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (IsDead()) return;
        float speed = m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed);
        // Moves the transform directly, with no ground or collision handling, unlike the game's
        // Character, which moves through its Rigidbody's velocity.
        transform.position += (m_moveDir * speed + m_pushForce) * dt;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(dt * 5f));
        if (m_moveDir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(m_moveDir);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public bool IsDead() => GetHealth() <= 0f;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public SEMan GetSEMan() => m_seman;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_localHealth;
    public float GetMaxHealth() => m_health;

    public void SetHealth(float health)
    {
        health = Mathf.Min(health, GetMaxHealth());
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_localHealth = health;
    }

    public void SetMaxHealth(float health)
    {
        m_health = health;
        SetHealth(health);
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed) : m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;

    public Vector3 GetCenterPoint()
    {
        Collider c = GetComponentInChildren<Collider>();
        return c != null ? c.bounds.center : transform.position + Vector3.up * 1f;
    }

    public float GetHeight() => GetComponent<CapsuleCollider>() is CapsuleCollider c ? c.height * transform.lossyScale.y : 2f;
    public float GetRadius() => GetComponent<CapsuleCollider>() is CapsuleCollider c ? c.radius * transform.lossyScale.x : 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => m_name;

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    /// <summary>A hit is handled by its owner, as the game's RPC would deliver it there.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZNet.GetUID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        hit.ApplyResistance(GetDamageModifiers());
        float damage = hit.GetTotalDamage();
        if (hit.m_pushForce > 0f && hit.m_dir.sqrMagnitude > 0f)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            m_pushForce += hit.m_dir.normalized * (hit.m_pushForce / (body != null ? Mathf.Max(1f, body.mass) : 10f));
        }
        SetHealth(GetHealth() - damage);
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetAttacker());
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    public bool HaveEitr(float amount = 0f) => amount > 0f ? m_eitr >= amount : m_eitr > 0f;
    public float GetEitr() => m_eitr;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());
    public virtual float GetMaxEitr() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float eitr)
    {
        if (eitr == 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
    }

    /// <summary>Spends the amount directly (not through UseEitr) when there is enough.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryUseEitr(float eitrUse = 0f)
    {
        if (eitrUse == 0f) return true;
        if (!HaveEitr(eitrUse))
        {
            if (this == Player.m_localPlayer && Hud.instance != null) Hud.instance.EitrBarEmptyFlash();
            return false;
        }
        m_eitr -= eitrUse;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHealth(float hp)
    {
        if (hp <= 0f) return;
        SetHealth(GetHealth() - hp);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected float m_attackDrawTime;
    private float m_attackTimer;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void Update()
    {
        base.Update();
        if (m_attackTimer > 0f) m_attackTimer -= Time.deltaTime;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public bool InAttack() => m_attackTimer > 0f;

    /// <summary>A new attack cannot start while one runs; the weapon's attack is started with the current draw.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        attack = attack.Clone();
        if (!attack.Start(this, weapon, GetAttackDrawPercentage())) return false;
        m_attackTimer = attack.m_attackDuration;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon?.m_shared.m_attack;
        if (attack == null || !attack.m_bowDraw || attack.m_drawDurationMin <= 0f || m_attackDrawTime <= 0f) return 0f;
        // The draw is measured against m_drawDurationMin alone; the game also shortens the needed
        // draw time as the bow skill rises.
        return Mathf.Clamp01(m_attackDrawTime / attack.m_drawDurationMin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem); m_trinketItem = item; break;
            default: return false;
        }
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        item.m_equipped = true;
        OnEquipped();
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    protected virtual void OnEquipped() { }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupVisEquipment(m_visEquipment, false);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            UnequipItem(item);
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>Puts the hand items away onto the back.</summary>
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = m_leftItem;
        m_rightItem = null;
        m_leftItem = null;
        SetupVisEquipment(m_visEquipment, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        visEq.SetRightItem(PrefabName(m_rightItem));
        visEq.SetLeftItem(PrefabName(m_leftItem));
        visEq.SetRightBackItem(PrefabName(m_hiddenRightItem));
    }

    private static string PrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_baseEitr;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private bool m_noPlacementCost;
    private bool m_attack;
    private bool m_attackHold;
    private bool m_secondaryAttack;
    private float m_minorActionTimer;
    private long m_playerID;
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        // The ID comes from the Unity instance ID and is never stored, unlike the game, where the
        // player ID is read from the ZDO and the profile.
        m_playerID = 100000L + GetInstanceID();
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public override float GetMaxEitr() => m_baseEitr;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);
    public Skills GetSkills() => m_skills;

    public void SetMaxEitr(float eitr, bool flashBar)
    {
        // flashBar is ignored here; in the game it makes the HUD flash the eitr bar.
        m_baseEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack)
    {
        SetMoveDir(movedir);
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
    }

    protected override void OnEquipped() => m_minorActionTimer = 0.5f;

    /// <summary>Attacks start on a press; a bow-draw weapon charges each frame instead, unless a minor action runs.</summary>
    protected override void Update()
    {
        base.Update();
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (m_minorActionTimer > 0f) m_minorActionTimer -= dt;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            if (!InMinorAction()) UpdateAttackBowDraw(weapon, dt);
        }
        else if (m_attack) StartAttack(null, false);
        else if (m_secondaryAttack) StartAttack(null, true);
        m_attack = false;
        m_secondaryAttack = false;
    }

    /// <summary>
    /// Always 0 here, whereas the game's Player returns how many actions wait in its action queue.
    /// </summary>
    public int GetActionQueueCount() => 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InMinorAction() => m_minorActionTimer > 0f;

    /// <summary>Holding grows the draw time and drains the draw cost; a negative draw time waits for release.
    /// Releasing a positive draw starts the attack with that draw, and the draw goes back to 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        Attack attack = weapon.m_shared.m_attack;
        if (m_attackHold)
        {
            if (m_attackDrawTime < 0f) return;
            if (m_attackDrawTime == 0f) m_zanim?.SetBool(attack.m_drawAnimationState, true);
            m_attackDrawTime += dt;
            float eitr = weapon.GetDrawEitrDrain() * dt;
            if (eitr > 0f) UseEitr(eitr);
            return;
        }
        if (m_attackDrawTime > 0f) StartAttack(null, false);
        if (m_attackDrawTime != 0f) m_zanim?.SetBool(attack.m_drawAnimationState, false);
        m_attackDrawTime = 0f;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>Enabled, known recipes whose station is in range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || recipe.m_item == null || !recipe.m_enabled) continue;
            if ((m_noPlacementCost || m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) && RequiredCraftingStation(recipe, 1, false))
                available.Add(recipe);
        }
    }

    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation required = recipe.GetRequiredStation(qualityLevel);
        if (required == null) return true;
        CraftingStation near = CraftingStation.HaveBuildStationInRange(required.m_name, transform.position);
        return near != null && (!checkLevel || near.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel));
    }

    /// <summary>Discovery needs every resource to be a known material; otherwise the inventory must hold the amounts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel)
    {
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (!m_knownMaterial.Contains(name)) return false;
            }
            else if (m_inventory.CountItems(name) < r.GetAmount(qualityLevel)) return false;
        }
        return true;
    }
}

/// <summary>Reads the input each fixed step and hands it to the local player as controls.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    private void FixedUpdate()
    {
        if (m_character != Player.m_localPlayer) return;
        m_character.SetControls(m_character.GetMoveDir(), ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"));
    }
}

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }

    protected Character m_character;
    private bool m_aggravated;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Tamed creatures side with players; otherwise players and creatures are enemies, and
    /// creatures of different factions leave each other alone.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
        if (fa == fb) return aTamed != bTamed && !a.IsPlayer() && !b.IsPlayer();
        if (fa == Character.Faction.Players) return !bTamed;
        if (fb == Character.Faction.Players) return !aTamed;
        return aTamed != bTamed;
    }

    public bool IsAggravated() => m_aggravated;
    /// <summary>
    /// The reason is ignored and the flag lives only in this field; the game's BaseAI keeps
    /// aggravation in the ZDO so other clients see it.
    /// </summary>
    public void SetAggravated(bool aggro, AggravatedReason reason) => m_aggravated = aggro;
    public virtual void OnDamaged(Character attacker) { }
}

public class MonsterAI : BaseAI
{
    public float m_followDistance = 3f;
    private GameObject m_follow;
    [SerializeField] private bool m_huntPlayer;
    private Character m_targetCreature;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public bool HuntPlayer() => m_huntPlayer;

    public override void OnDamaged(Character attacker)
    {
        if (attacker != null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    /// <summary>A follower walks to its target; otherwise an aggravated or hunting creature goes for its enemy.</summary>
    private void Update()
    {
        if (m_character == null || m_character.IsDead()) return;
        Vector3 goal = m_character.transform.position;
        if (m_follow != null) goal = m_follow.transform.position;
        else
        {
            if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
            if (m_targetCreature == null && (m_huntPlayer || IsAggravated()) && Player.m_localPlayer != null && IsEnemy(m_character, Player.m_localPlayer))
                m_targetCreature = Player.m_localPlayer;
            if (m_targetCreature != null) goal = m_targetCreature.transform.position;
        }
        Vector3 delta = goal - m_character.transform.position;
        delta.y = 0f;
        m_character.SetMoveDir(delta.magnitude > m_followDistance ? delta.normalized : Vector3.zero);
    }
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backTool;
    private string m_rightItem = "", m_leftItem = "", m_rightBackItem = "";
    private GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance;

    public GameObject GetRightItemInstance() => m_rightItemInstance;
    public GameObject GetRightBackItemInstance() => m_rightBackItemInstance;

    /// <summary>
    /// Attaches the new item at once; the game's VisEquipment only records the name here and builds
    /// the attachment later in its visual update.
    /// </summary>
    public void SetRightItem(string name) => Swap(ref m_rightItem, ref m_rightItemInstance, name, () => AttachItem(name.GetStableHashCode(), 0, m_rightHand));
    public void SetLeftItem(string name) => Swap(ref m_leftItem, ref m_leftItemInstance, name, () => AttachItem(name.GetStableHashCode(), 0, m_leftHand));
    public void SetRightBackItem(string name) => Swap(ref m_rightBackItem, ref m_rightBackItemInstance, name, () => AttachBackItem(name.GetStableHashCode(), m_backTool));

    private static void Swap(ref string current, ref GameObject instance, string name, System.Func<GameObject> attach)
    {
        if (current == name) return;
        current = name;
        if (instance != null) Destroy(instance);
        instance = string.IsNullOrEmpty(name) ? null : attach();
    }

    /// <summary>Instantiates the item's "attach_skin" group on the body (bound to its bones), else its "attach"
    /// group at the joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        Transform source = prefab.transform.Find("attach_skin");
        bool skinned = source != null && m_bodyModel != null;
        if (!skinned) source = prefab.transform.Find("attach");
        if (source == null) return null;
        GameObject instance = Instantiate(source.gameObject, skinned ? m_bodyModel.transform.parent : joint, false);
        if (!skinned)
        {
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
        }
        instance.SetActive(true);
        if (skinned)
            foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.rootBone = m_bodyModel.rootBone;
                smr.bones = m_bodyModel.bones;
            }
        return instance;
    }

    /// <summary>Instantiates the item's "attach_back" group, else its "attach" group, at the back joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachBackItem(int itemHash, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        Transform source = prefab.transform.Find("attach_back") ?? prefab.transform.Find("attach");
        if (source == null) return null;
        GameObject instance = Instantiate(source.gameObject, joint, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.SetActive(true);
        return instance;
    }
}
