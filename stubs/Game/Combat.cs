// Stand-in for the game's combat rules: HitData and its damage types and modifiers, Attack (costs,
// projectile launch), Skills, status effects (StatusEffect, SE_Stats, SEMan), effect lists,
// projectiles and the destructible world objects (trees, rocks, building pieces, destructibles).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>Spreads the increase over the damage types present, in proportion to them.</summary>
        public void IncreaseEqually(float totalDamageIncrease, bool seperateUtilityDamage = false)
        {
            float total = GetTotalDamage() + (seperateUtilityDamage ? 0f : m_chop + m_pickaxe);
            if (total <= 0f) return;
            float f = 1f + totalDamageIncrease / total;
            float chop = m_chop, pickaxe = m_pickaxe;
            Modify(f);
            if (seperateUtilityDamage)
            {
                m_chop = chop + (chop > 0f ? totalDamageIncrease : 0f);
                m_pickaxe = pickaxe + (pickaxe > 0f ? totalDamageIncrease : 0f);
            }
        }

        /// <summary>Everything but the tool damages (chop, pickaxe).</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Apply(DamageModifiers mods)
        {
            m_blunt *= Factor(mods.m_blunt); m_slash *= Factor(mods.m_slash); m_pierce *= Factor(mods.m_pierce);
            m_chop *= Factor(mods.m_chop); m_pickaxe *= Factor(mods.m_pickaxe); m_fire *= Factor(mods.m_fire);
            m_frost *= Factor(mods.m_frost); m_lightning *= Factor(mods.m_lightning); m_poison *= Factor(mods.m_poison); m_spirit *= Factor(mods.m_spirit);
        }

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        internal IEnumerable<(string, float)> Lines()
        {
            if (m_damage > 0f) yield return ("$inventory_damage", m_damage);
            if (m_blunt > 0f) yield return ("$inventory_blunt", m_blunt);
            if (m_slash > 0f) yield return ("$inventory_slash", m_slash);
            if (m_pierce > 0f) yield return ("$inventory_pierce", m_pierce);
            if (m_fire > 0f) yield return ("$inventory_fire", m_fire);
            if (m_frost > 0f) yield return ("$inventory_frost", m_frost);
            if (m_lightning > 0f) yield return ("$inventory_lightning", m_lightning);
            if (m_poison > 0f) yield return ("$inventory_poison", m_poison);
            if (m_spirit > 0f) yield return ("$inventory_spirit", m_spirit);
            if (m_chop > 0f) yield return ("$inventory_chop", m_chop);
            if (m_pickaxe > 0f) yield return ("$inventory_pickaxe", m_pickaxe);
        }
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    public byte m_itemWorldLevel;
    public Collider m_hitCollider;
    private Character m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyResistance(DamageModifiers mods) => m_damage.Apply(mods);
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public string m_drawAnimationState = "";
    public string m_reloadAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public bool m_attackHealthLowBlockUse;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_reloadStaminaDrain;
    public float m_reloadEitrDrain;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_launchAngle;
    public float m_attackHitNoise = 30f;
    public float m_attackDuration = 0.3f;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Pays the costs (eitr through UseEitr, health through UseHealth), then launches the
    /// attack's projectiles from the eye point along the look direction with the weapon's hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        // This stub never checks or spends stamina, even though m_attackStamina is set, and it
        // never uses the reload or draw drains either; the game's attack requires stamina and
        // drains it when the attack starts.
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr))
        {
            if (character == Player.m_localPlayer && Hud.instance != null) Hud.instance.EitrBarEmptyFlash();
            return false;
        }
        if (m_attackEitr > 0f) character.UseEitr(m_attackEitr);
        float healthCost = m_attackHealth + character.GetHealth() * m_attackHealthPercentage / 100f;
        if (healthCost > 0f) character.UseHealth(healthCost);
        character.GetZAnim()?.SetTrigger(m_attackAnimation);
        if ((m_attackType == AttackType.Projectile || m_attackType == AttackType.TriggerProjectile) && m_attackProjectile != null)
            FireProjectiles(character, weapon, attackDrawPercentage);
        return true;
    }

    private void FireProjectiles(Humanoid character, ItemDrop.ItemData weapon, float drawPercentage)
    {
        Vector3 dir = character.GetLookDir();
        Vector3 origin = character.GetEyePoint();
        float speed = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, drawPercentage) : m_projectileVel;
        for (int i = 0; i < Mathf.Max(1, m_projectiles) * Mathf.Max(1, m_projectileBursts); i++)
        {
            var hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_pushForce = weapon.m_shared.m_attackForce,
                m_skill = weapon.m_shared.m_skillType,
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_itemWorldLevel = (byte)weapon.m_worldLevel,
                m_dir = dir,
                m_point = origin
            };
            hit.SetAttacker(character);
            GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
            go.GetComponent<IProjectile>()?.Setup(character, dir * speed, m_attackHitNoise, hit, weapon, null);
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill s)) m_skillData[type] = s = new Skill();
        return s;
    }

    public float GetSkillLevel(SkillType type) => GetSkill(type).m_level;
    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkill(type).m_level / 100f);

    /// <summary>Experience accumulates; each time it reaches the next level's requirement, the level rises.</summary>
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        Skill s = GetSkill(type);
        if (s.m_level >= 100f) return;
        s.m_accumulator += factor;
        while (s.m_level < 100f && s.m_accumulator >= s.GetNextLevelRequirement())
        {
            s.m_accumulator -= s.GetNextLevelRequirement();
            s.m_level += 1f;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    [NonSerialized] public float m_time;
    protected Character m_character;
    private int m_nameHash;

    public int NameHash() => m_nameHash != 0 ? m_nameHash : (m_nameHash = name.GetStableHashCode());
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_sneakStaminaUseModifier;

    public override void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) => m_character = character;

    /// <summary>A second add of the same effect only resets its time when asked; a new one is a copy.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        // itemLevel and skillLevel are ignored in this stub; the game passes them to the new
        // effect to set its level.
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        copy.m_time = 0f;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(s => s.IsDone());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => Array.Exists(m_effectPrefabs, e => e.m_enabled && e.m_prefab != null);

    /// <summary>
    /// variant and sourceZDO are ignored in this stub, so every enabled entry is spawned; the game
    /// skips entries whose own variant does not match the requested one.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID sourceZDO = default)
    {
        var created = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_scale) go.transform.localScale = go.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private void Awake() => Destroy(gameObject, m_timeout);
}

/// <summary>The game's ballistic projectile, in its plainest form: it flies and expires.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public EffectList m_hitEffects = new EffectList();
    public float m_ttl = 4f;
    private Vector3 m_vel;

    /// <summary>
    /// Only the velocity is kept in this stub; the owner, hit data, noise and items are dropped, so
    /// the projectile never hits or damages anything, unlike the game's projectile, which applies
    /// its HitData on impact.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) => m_vel = velocity;
    public string GetTooltipString(int itemQuality) => "";

    private void Update()
    {
        transform.position += m_vel * Time.deltaTime;
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}

/// <summary>Shared rules of the world's destructibles: tool tier gate, modifiers, health in the ZDO.</summary>
public abstract class DestructibleBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        HitData.DamageTypes d = hit.m_damage;
        d.Apply(GetModifiers());
        float damage = DamageFrom(d);
        if (damage <= 0f) return;
        float health = GetHealth() - damage;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
        // This stub removes the object at zero health without spawning destruction effects or
        // drops, unlike the game's destructibles, which spawn them when destroyed.
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    protected abstract HitData.DamageModifiers GetModifiers();
    protected virtual float DamageFrom(HitData.DamageTypes d) => d.GetTotalDamage() + d.m_chop + d.m_pickaxe;
    public virtual DestructibleType GetDestructibleType() => DestructibleType.Default;
}

public class TreeBase : DestructibleBase
{
    public HitData.DamageModifiers m_damageModifiers;
    protected override HitData.DamageModifiers GetModifiers() => m_damageModifiers;
    protected override float DamageFrom(HitData.DamageTypes d) => d.m_chop;
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;
}

public class TreeLog : DestructibleBase
{
    public HitData.DamageModifiers m_damageModifiers;
    protected override HitData.DamageModifiers GetModifiers() => m_damageModifiers;
    protected override float DamageFrom(HitData.DamageTypes d) => d.m_chop;
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;
}

public class MineRock : DestructibleBase
{
    public HitData.DamageModifiers m_damageModifiers;
    protected override HitData.DamageModifiers GetModifiers() => m_damageModifiers;
    protected override float DamageFrom(HitData.DamageTypes d) => d.m_pickaxe;
}

public class MineRock5 : DestructibleBase
{
    public HitData.DamageModifiers m_damageModifiers;
    protected override HitData.DamageModifiers GetModifiers() => m_damageModifiers;
    protected override float DamageFrom(HitData.DamageTypes d) => d.m_pickaxe;
}

public class WearNTear : DestructibleBase
{
    public HitData.DamageModifiers m_damages;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    protected override HitData.DamageModifiers GetModifiers() => m_damages;
}

public class Destructible : DestructibleBase
{
    public HitData.DamageModifiers m_damages;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    protected override HitData.DamageModifiers GetModifiers() => m_damages;
    public override DestructibleType GetDestructibleType() => m_destructibleType;
}

/// <summary>Terrain marker: the ground's collider sits on this object.</summary>
public class Heightmap : MonoBehaviour { }
