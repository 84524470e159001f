/*
 * Drives the player through the shared World harness to check two staff attacks: the mountain
 * staff's charged beam and the plains staff's totem field. Each test resets the world, equips a
 * staff, refills eitr and spawns targets. It then holds or releases the attack input over
 * simulated frames and reads hits, eitr, health, skills and status effects back. Scenery built
 * here is recorded in a static list, and totems are found by scene search. The finally blocks
 * destroy both, so leftovers never reach the next test in the collection. Eitr is set again before
 * every attack, so each charge starts from a known pool.
 */
using System.Collections.Generic;
using System.Linq;
using NewDualAxesMod;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit runs every class in the same named collection one after another, so these tests never
/// overlap with others that share the World state.
/// </summary>
[Collection("World")]
public class RailgunTotemTests
{
    /// <summary>
    /// Holds every object Scenery builds, so ClearScenery can still remove them when an assertion
    /// fails halfway through a test.
    /// </summary>
    private static readonly List<GameObject> s_scenery = new List<GameObject>();

    /// <summary>World scenery on the Default layer (no such prefab in the vanilla content): a 1 m wide,
    /// 4 m tall collider with its network view and the given destructible.</summary>
    private static T Scenery<T>(Vector3 position, float health, int minToolTier) where T : DestructibleBase
    {
        var go = new GameObject(typeof(T).Name) { layer = LayerMask.NameToLayer("Default") };
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        // With the centre at y = 2 and height 4, the box spans 0 to 4 m above the given position,
        // so the object stands on the ground rather than half buried.
        box.center = new Vector3(0f, 2f, 0f);
        box.size = new Vector3(1f, 4f, 1f);
        // The network view is added before the destructible, so it already exists when the
        // destructible's Awake runs; AddComponent calls Awake at once on an active object.
        go.AddComponent<ZNetView>();
        T d = go.AddComponent<T>();
        // Health and tool tier are written after AddComponent, so they replace whatever defaults
        // were set while the component woke up.
        d.m_health = health;
        d.m_minToolTier = minToolTier;
        s_scenery.Add(go);
        return d;
    }

    private static void ClearScenery()
    {
        // The null check skips objects the game has already destroyed, such as a felled tree,
        // because Unity's == treats a destroyed object as null.
        foreach (GameObject go in s_scenery) if (go != null) Object.Destroy(go);
        s_scenery.Clear();
        // Object.Destroy only takes effect at the end of a frame, so one short frame is stepped to
        // complete the removal before the caller continues.
        World.Frames(0.02f);
    }

    /// <summary>
    /// Returns both level and accumulator, so comparing two results detects any skill gain, even
    /// one too small to raise the level.
    /// </summary>
    private static (float, float) Skill(Skills.SkillType type)
    {
        Skills.Skill s = World.Player.GetSkills().GetSkill(type);
        return (s.m_level, s.m_accumulator);
    }

    /// <summary>The beam's damage grows by 20 % of the ElementalMagic skill factor.</summary>
    private static float SkillMultiplier() => 1f + 0.2f * World.Player.GetSkillFactor(Skills.SkillType.ElementalMagic);

    /// <summary>
    /// Calling this twice in a row extends the same press, because the button is never released
    /// between the calls.
    /// </summary>
    private static void Hold(float seconds)
    {
        ZInput.SetButton("Attack", true);
        World.Frames(seconds);
    }

    private static void Release()
    {
        // One frame after letting go lets the staff handle the release before the caller asserts
        // anything.
        ZInput.SetButton("Attack", false);
        World.Frames(0.02f);
    }

    [Fact]
    public void AnUnfinishedChargeDrainsEitrLightsTheCrownAndFizzles()
    {
        World.Reset();
        World.Equip("StaffMountain");
        World.SetEitr(100f);
        Character deer = World.Spawn<Character>("Deer", new Vector3(0f, 0f, 30f));
        Light crown = World.Player.GetComponent<VisEquipment>().GetRightItemInstance().GetComponentInChildren<MountainRailgunChargeVisual>().CrownLight;
        // The idle intensity is the baseline that the crown must exceed while charging and return
        // to exactly after the charge fizzles.
        float idle = crown.intensity;

        Hold(1.5f);
        // Half drawn after 1.5 s means a full charge at quality 1 takes 3 s, which is why the
        // firing tests call Attack(3f).
        Assert.Equal(0.5f, World.Player.GetAttackDrawPercentage(), 3);
        // Eitr falls from 100 to 85, so half a charge has cost 15 eitr.
        Assert.Equal(85f, World.Player.GetEitr(), 2);
        Assert.True(crown.intensity > idle + 1f, $"crown {idle} -> {crown.intensity}");
        Release();
        Assert.Equal("Charge aborted! Hold until 100% charged", MessageHud.instance.m_messageCenterText);
        Assert.Empty(World.HitsOn(deer));
        // An aborted charge resets the draw to zero rather than keeping its progress.
        Assert.Equal(0f, World.Player.GetAttackDrawPercentage());
        Assert.Equal(idle, crown.intensity);
    }

    [Fact]
    public void AFullChargeFiresABeamAlongTheAimThroughTreesUpToABlocker()
    {
        World.Reset();
        try
        {
            World.Equip("StaffMountain");
            World.SetEitr(100f);
            Character ahead = World.Spawn<Character>("Deer", new Vector3(0f, 0f, 30f));
            // A Resistant lightning modifier halves lightning damage, which is why this deer
            // expects dmg * 0.5 while the tree takes the full amount.
            ahead.m_damageModifiers.m_lightning = HitData.DamageModifier.Resistant;
            // A deer 3 m to the side of the aim line must stay unhit, so the beam only strikes
            // along its line.
            Character beside = World.Spawn<Character>("Deer", new Vector3(3f, 0f, 30f));
            // A tier-0 tree with 1000 health sits halfway to the deer; the beam must pass through
            // it and still reach the target at 30 m.
            TreeBase tree = Scenery<TreeBase>(new Vector3(0f, 0f, 15f), 1000f, 0);
            var skillBefore = Skill(Skills.SkillType.ElementalMagic);

            // For example, at skill factor 0 the beam deals 150; at factor 0.5 it deals 150 * 1.1
            // = 165.
            float dmg = 150f * SkillMultiplier();
            World.Attack(3f);
            Assert.Equal(new[] { dmg * 0.5f }, World.HitsOn(ahead).Select(h => h.m_damage.m_lightning));
            Assert.Empty(World.HitsOn(beside));
            Assert.Equal(1000f - dmg, tree.GetHealth(), 2);
            // The whole level and accumulator tuple is compared, so any ElementalMagic gain from
            // the shot passes.
            Assert.NotEqual(skillBefore, Skill(Skills.SkillType.ElementalMagic));

            // A rock the beam's tier cannot break ends it; what stands behind is untouched.
            Character behind = World.Spawn<Character>("Deer", new Vector3(0f, 0f, 35f));
            // A tier-5 rock at 20 m lies between the player and the deer at 35 m; the beam cannot
            // break it, so it stops there and the rock keeps its full 500.
            MineRock rock = Scenery<MineRock>(new Vector3(0f, 0f, 20f), 500f, 5);
            World.SetEitr(100f);
            World.Attack(3f);
            Assert.Empty(World.HitsOn(behind));
            Assert.Equal(500f, rock.GetHealth());
            // The rock must go before the quality-2 shots, or it would keep blocking the deer
            // behind it.
            ClearScenery();

            // Quality 2: 3.2 s is not enough, 3.5 s fires 300.
            World.Equip("StaffMountain", 2);
            // Eitr is refilled before each attempt, so a short pool never cuts a charge and skews
            // the timing check.
            World.SetEitr(100f);
            World.Attack(3.2f);
            Assert.Empty(World.HitsOn(behind));
            World.SetEitr(100f);
            // Quality 2 doubles the base from 150 to 300 and needs a charge between 3.2 s and 3.5
            // s.
            dmg = 300f * SkillMultiplier();
            World.Attack(3.5f);
            Assert.Equal(new[] { dmg }, World.HitsOn(behind).Select(h => h.m_damage.m_lightning));
        }
        finally { ClearScenery(); }
    }

    [Fact]
    public void RunningOutOfEitrWhileChargingAbortsTheCharge()
    {
        World.Reset();
        World.Equip("StaffMountain");
        World.SetEitr(10f);
        Character deer = World.Spawn<Character>("Deer", new Vector3(0f, 0f, 30f));

        // With only 10 eitr, the pool is empty within 1.2 s of holding, which aborts the charge
        // and flashes the eitr bar.
        Hold(1.2f);
        Assert.Equal(0f, World.Player.GetEitr());
        Assert.Equal(0f, World.Player.GetAttackDrawPercentage());
        Assert.True(Hud.instance.m_eitrBarFlashTimer > 0f);
        // Holding on for another 2.3 s, 3.5 s in all, does not restart or resume the charge while
        // the button stays down.
        Hold(2.3f);
        Assert.Equal(0f, World.Player.GetAttackDrawPercentage());
        Release();
        Assert.Empty(World.HitsOn(deer));

        // The next charge starts from zero.
        World.SetEitr(100f);
        // After a refill and a new press, the draw reaches 0.5 at 1.5 s again, so nothing carried
        // over from the aborted charge.
        Hold(1.5f);
        Assert.Equal(0.5f, World.Player.GetAttackDrawPercentage(), 3);
        // The second 1.5 s completes the 3 s charge, and the release then fires exactly one hit on
        // the deer.
        Hold(1.5f);
        Release();
        Assert.Single(World.HitsOn(deer));
    }

    private static void ClearTotems()
    {
        // Every totem zone is destroyed, lapsed ones included; one frame follows so the deferred
        // destruction completes.
        foreach (PlainsBloodHarvestTotemZone t in Object.FindObjectsOfType<PlainsBloodHarvestTotemZone>()) Object.Destroy(t.gameObject);
        World.Frames(0.02f);
    }

    /// <summary>
    /// Only living totems count, because a totem whose time is up can still be present in the
    /// scene.
    /// </summary>
    private static PlainsBloodHarvestTotemZone[] Totems() => Object.FindObjectsOfType<PlainsBloodHarvestTotemZone>().Where(t => t.IsTotemAlive).ToArray();

    [Fact]
    public void ATotemGoesToTheAimPointForItsTimeAndASecondReplacesIt()
    {
        World.Reset();
        try
        {
            World.Equip("StaffPlains");
            World.SetEitr(150f);
            var skillBefore = Skill(Skills.SkillType.BloodMagic);
            // A downward look, so the aim ray meets the ground within reach.
            Vector3 look = new Vector3(0f, -0.2f, 1f).normalized;
            World.Player.SetLookDir(look);
            World.Frames(0.02f);
            Vector3 cam = GameCamera.instance.transform.position;
            // Intersects the camera ray with the ground plane y = 0 at distance cam.y / -look.y.
            // For example, a camera 2 m up with look.y ≈ -0.196 gives about 10.2 m along the ray,
            // about 10 m ahead.
            Vector3 aimed = cam + look * (cam.y / -look.y);

            World.Attack();
            PlainsBloodHarvestTotemZone first = Assert.Single(Totems());
            Assert.True(Vector3.Distance(aimed, first.transform.position) < 0.01f, $"{first.transform.position} vs {aimed}");
            // The cast costs 50 of the 150 eitr and leaves the player at 50 health.
            Assert.Equal(100f, World.Player.GetEitr(), 2);
            Assert.Equal(50f, World.Player.GetHealth(), 2);
            Assert.NotEqual(skillBefore, Skill(Skills.SkillType.BloodMagic));

            // Aiming level finds nothing within 20 m: 4.5 m ahead. The first totem goes.
            World.Player.SetLookDir(Vector3.forward);
            World.Frames(0.5f);
            World.Attack();
            PlainsBloodHarvestTotemZone second = Assert.Single(Totems());
            // Only one totem is alive after the second cast and it is a new object, so the first
            // was removed rather than moved.
            Assert.NotSame(first, second);
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, 4.5f), second.transform.position) < 0.01f, second.transform.position.ToString());

            // The second totem is still alive 14.8 s after its cast and gone 0.3 s later, so its
            // lifetime ends between those two points.
            World.Frames(14.8f);
            Assert.Single(Totems());
            World.Frames(0.3f);
            Assert.Empty(Totems());
        }
        finally { ClearTotems(); }
    }

    [Fact]
    public void TheFieldBuffsThePlayerAndSlowsEnemiesWithinTwelveMetresUntilItLapses()
    {
        World.Reset();
        try
        {
            World.Equip("StaffPlains");
            World.SetEitr(200f);
            World.Attack();
            // The buff is looked up by the stable hash of its name, the same id the status effect
            // manager stores it under.
            int buff = "SE_PlainsBloodFieldBuff".GetStableHashCode();
            Character inField = World.Spawn<Character>("Greydwarf", new Vector3(0f, 0f, 12f));
            Character outside = World.Spawn<Character>("Greydwarf", new Vector3(0f, 0f, -30f));
            // Both greydwarfs are aggravated so they move toward the player, which gives their
            // speed something to measure.
            inField.GetComponent<BaseAI>().SetAggravated(true, BaseAI.AggravatedReason.Damage);
            outside.GetComponent<BaseAI>().SetAggravated(true, BaseAI.AggravatedReason.Damage);
            Player p = World.Player;

            // A 0.3 s settle comes first; then a 0.5 s window shows 0.9 m inside the field against
            // 1.5 m outside, i.e. 1.8 against 3 m/s, which means enemies move at 60 %.
            World.Frames(0.3f);
            Vector3 a = inField.transform.position, b = outside.transform.position;
            World.Frames(0.5f);
            Assert.Equal(0.9f, Vector3.Distance(a, inField.transform.position), 2);
            Assert.Equal(1.5f, Vector3.Distance(b, outside.transform.position), 2);

            Assert.NotNull(p.GetSEMan().GetStatusEffect(buff));
            float eitr = p.GetEitr();
            p.UseEitr(20f);
            // Inside the field a 20 eitr cost takes only 14 (30 % off), and TryUseEitr gets the
            // same reduction.
            Assert.Equal(eitr - 14f, p.GetEitr(), 3);
            Assert.True(p.TryUseEitr(20f));
            Assert.Equal(eitr - 28f, p.GetEitr(), 3);
            float health = p.GetHealth();
            p.UseHealth(10f);
            // Health costs are cut the same way: 10 becomes 7.
            Assert.Equal(health - 7f, p.GetHealth(), 3);

            // Out of the field the buff lapses and costs are full.
            p.transform.position = new Vector3(0f, 0f, 30f);
            World.Frames(1.2f);
            Assert.Null(p.GetSEMan().GetStatusEffect(buff));
            eitr = p.GetEitr();
            p.UseEitr(20f);
            Assert.Equal(eitr - 20f, p.GetEitr(), 3);

            // After the totem's time nobody is slowed and nobody is buffed.
            p.transform.position = Vector3.zero;
            // Waiting 15 s back at the origin lets the totem expire, so the buff stays gone even
            // inside the old field.
            World.Frames(15f);
            Assert.Null(p.GetSEMan().GetStatusEffect(buff));
            // The greydwarf is put back where it was and given a frame to settle, so the new 0.5 s
            // window measures plain speed: 1.5 m, unslowed.
            inField.transform.position = a;
            World.Frames(0.02f);
            a = inField.transform.position;
            World.Frames(0.5f);
            Assert.Equal(1.5f, Vector3.Distance(a, inField.transform.position), 2);
        }
        finally { ClearTotems(); }
    }
}
