/*
 * Exercises the Black Forest staff's dominion bolt in the shared World fixture. Each test resets
 * the world, equips the staff at a given quality with a set eitr, casts, and advances simulated
 * time with World.Frames. It then inspects taming, the expiry stored on the ZDO, follow and
 * aggression state, the halo child, hover and HUD names, messages and recorded hits. The tests
 * cover bolt range, the quality-based ally cap and duration, boss immunity, the cloud left where a
 * bolt meets terrain or a wall, and HUD visibility by distance.
 */
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("World")]
public class BloodDominionTests
{
    /// <summary>
    /// Reads the absolute expiry time, in network seconds, stored on the creature's ZDO; 0 means
    /// none was written.
    /// </summary>
    private static float Until(Character c) => c.GetComponent<ZNetView>().GetZDO().GetFloat("cwp_dom_until", 0f);
    private static float Now => (float)ZNet.instance.GetTimeSeconds();
    /// <summary>
    /// Folds level and accumulator into one number (level 2 with 300 accumulated reads 2300), so
    /// comparing it before and after a cast detects any skill gain.
    /// </summary>
    private static float BloodMagic => World.Player.GetSkills().GetSkill(Skills.SkillType.BloodMagic) is var s ? s.m_level * 1000f + s.m_accumulator : 0f;
    /// <summary>
    /// The halo is found as a direct child transform by name, so a halo that was removed and one
    /// that was never added both read as false.
    /// </summary>
    private static bool HasHalo(Character c) => c.transform.Find("BloodDominionHalo") != null;

    private static void Arm(int quality, float eitr)
    {
        World.Equip("StaffBlackForest", quality);
        World.SetEitr(eitr);
    }

    /// <summary>Aims the player's eye at the point and casts once with the equipped staff.</summary>
    private static void CastAt(Vector3 point)
    {
        // The direction runs from the eye point, not the feet, so the bolt leaves aimed at the
        // target's centre.
        World.Player.SetLookDir(point - World.Player.GetEyePoint());
        World.Attack();
        // Half a second lets the bolt travel and dominate before the next cast or assertion.
        World.Frames(0.5f);
    }

    [Fact]
    public void TheBoltDominatesTheCreatureItHitsUntilTheTimeRunsOut()
    {
        World.Reset();
        Arm(1, 100f);
        var grey = World.Spawn<Character>("Greydwarf", new Vector3(0f, 0f, 8f));
        var ai = grey.GetComponent<MonsterAI>();
        float skill = BloodMagic;

        World.Attack();
        // Polls in 0.02 s steps for at most 1 s and stops as soon as the greydwarf 8 m ahead is
        // tamed, so the expiry check below is taken right after domination.
        for (int i = 0; i < 50 && !grey.IsTamed(); i++) World.Frames(0.02f);

        Assert.True(grey.IsTamed());
        // Quality 1 gives 30 s. The values are compared to two decimal places because the loop
        // stops within one step of the tame.
        Assert.Equal(Now + 30f, Until(grey), 2);
        Assert.Same(World.Player.gameObject, ai.GetFollowTarget());
        Assert.False(ai.HuntPlayer());
        Assert.True(HasHalo(grey));
        var msg = MessageHud.instance.m_msgQeue.Last();
        Assert.Equal("Enemy dominated (30s | 1/1)", msg.m_text);
        Assert.Same(ObjectDB.instance.GetItemPrefab("StaffBlackForest").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], msg.m_icon);
        Assert.True(BloodMagic > skill);
        // The staff's 60 eitr cost takes 100 down to 40, and its 75 percent health cost leaves 25.
        Assert.Equal(40f, World.Player.GetEitr(), 3);
        Assert.Equal(25f, World.Player.GetHealth(), 3);
        Assert.Equal("Greydwarf (30s)", grey.GetHoverName());
        Assert.Empty(World.Hits);

        // About 19.5 s remain after 10.5 s, which the hover name shows as 20s.
        World.Frames(10.5f);
        Assert.Equal("Greydwarf (20s)", grey.GetHoverName());
        // 30.1 s in all passes the expiry, so domination ends and the creature is aggravated
        // again.
        World.Frames(19.6f);
        Assert.False(grey.IsTamed());
        Assert.True(ai.IsAggravated());
        Assert.Null(ai.GetFollowTarget());
        Assert.False(HasHalo(grey));
        Assert.Equal("Greydwarf", Localization.instance.Localize(grey.GetHoverName()));
    }

    [Fact]
    public void TheBoltFlies28mPerSecondFor2Point2Seconds()
    {
        World.Reset();
        Arm(1, 200f);
        // At 28 m/s for 2.2 s the bolt covers 61.6 m. This deer is about 63.1 m away and out of
        // reach, while the one at (3, 0, 60) is about 60.1 m away.
        var beyond = World.Spawn<Character>("Deer", new Vector3(-3f, 0f, 63f));
        var within = World.Spawn<Character>("Deer", new Vector3(3f, 0f, 60f));
        CastAt(beyond.GetCenterPoint());
        World.Frames(2f);
        Assert.False(beyond.IsTamed());
        CastAt(within.GetCenterPoint());
        World.Frames(2f);
        Assert.True(within.IsTamed());
    }

    [Fact]
    public void TheAllyCapFollowsTheStaffQualityAndReleasesTheOldest()
    {
        World.Reset();
        Arm(1, 200f);
        var first = World.Spawn<Character>("Deer", new Vector3(-3f, 0f, 8f));
        var second = World.Spawn<Character>("Deer", new Vector3(3f, 0f, 8f));
        // Quality 1 allows one ally, so dominating the second deer releases the first and removes
        // its halo.
        CastAt(first.GetCenterPoint());
        CastAt(second.GetCenterPoint());
        Assert.True(second.IsTamed());
        Assert.False(first.IsTamed());
        Assert.False(HasHalo(first));
        Assert.Equal("Enemy dominated (30s | 1/1)", MessageHud.instance.m_msgQeue.Last().m_text);

        World.Reset();
        // At quality 3 the cap is 3 and the duration 60 s, and the last message reports three of
        // three.
        Arm(3, 200f);
        var deer = new[] { -4f, 0f, 4f }.Select(x => World.Spawn<Character>("Deer", new Vector3(x, 0f, 8f))).ToArray();
        foreach (Character d in deer) CastAt(d.GetCenterPoint());
        Assert.Equal("Enemy dominated (60s | 3/3)", MessageHud.instance.m_msgQeue.Last().m_text);
        // Each cast is followed by 0.5 s, so the time left runs from about 59.5 s for the last
        // deer down to about 58.5 s for the first, all within 58 to 60.
        Assert.All(deer, d => { Assert.True(d.IsTamed()); Assert.InRange(Until(d) - Now, 58f, 60f); });
    }

    [Fact]
    public void ABossIsNotDominatedAndOnlyTakesTheBaseHit()
    {
        World.Reset();
        Arm(1, 100f);
        var boss = World.Spawn<Character>("Eikthyr", new Vector3(0f, 0f, 10f));
        // Cleared first so the assertion below sees only the message from this cast.
        MessageHud.instance.m_messageCenterText = "";

        World.Attack();
        World.Frames(2f);

        Assert.Equal("Bosses cannot be dominated!", MessageHud.instance.m_messageCenterText);
        Assert.False(boss.IsTamed());
        Assert.False(HasHalo(boss));
        Assert.Equal(0f, Until(boss));
        // The bolt's hit, then the same base hit from its cloud, which settles at the boss's feet.
        Assert.Equal(2, World.Hits.Count);
        Assert.All(World.Hits, h => { Assert.Same(boss, h.target); Assert.Equal(12f, h.hit.GetTotalDamage(), 3); });
        // Two hits of 12 spirit, the staff's base damage, take 24 from 500.
        Assert.Equal(500f - 24f, boss.GetHealth(), 3);
    }

    [Fact]
    public void TheCloudOfABoltThatHitsTheGroundCapturesTheNearestHostileCreatureOnce()
    {
        World.Reset();
        Arm(1, 100f);
        // Aimed at the ground 5 m ahead, the 0.28 m bolt touches it at z = 5 * (1 - 0.28 / 1.6) = 4.125.
        var cloud = new Vector3(0f, 0f, 4.125f);
        // Measured from the cloud, the tamed deer sits 0.9 m away, near about 1.04 m and far about
        // 1.27 m. The tamed one is skipped, so near is the nearest hostile and the only capture.
        var tame = World.Spawn<Character>("Deer", cloud + new Vector3(0f, 0f, 0.9f));
        tame.SetTamed(true);
        var near = World.Spawn<Character>("Deer", cloud + new Vector3(1.0f, 0f, 0.3f));
        var far = World.Spawn<Character>("Deer", cloud + new Vector3(-0.9f, 0f, 0.9f));

        CastAt(new Vector3(0f, 0f, 5f));
        World.Frames(2f);

        Assert.True(near.IsTamed());
        Assert.True(HasHalo(near));
        Assert.False(far.IsTamed());
        Assert.False(HasHalo(tame));
        // A cloud capture deals no hit, unlike the boss case.
        Assert.Empty(World.Hits);

        // Cast against a wall the bolt already touches: the cloud forms where the caster stands.
        World.Reset();
        Arm(1, 100f);
        // Moved off the origin so a deer left there is 20 m away and cannot be the nearest.
        World.Player.transform.position = new Vector3(20f, 0f, 0f);
        var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Default") };
        // The 0.3 m thick box spans z 0.15 to 0.45 and 3 m up from the ground, right in front of
        // the player, so the bolt touches it at launch.
        wall.transform.position = new Vector3(20f, 1.5f, 0.3f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.3f);
        var atOrigin = World.Spawn<Character>("Deer", Vector3.zero);
        // One metre from the caster, against 20 m for the deer at the origin.
        var beside = World.Spawn<Character>("Deer", new Vector3(20.8f, 0f, -0.6f));
        World.Frames(0.1f);

        World.Attack();
        World.Frames(2f);
        // Removed before the assertions so the wall is not left in the shared scene.
        Object.Destroy(wall);

        Assert.True(beside.IsTamed());
        Assert.False(atOrigin.IsTamed());
    }

    [Fact]
    public void ADominatedCreatureKeepsItsEnemyHudWhileWithin32m()
    {
        World.Reset();
        Arm(1, 100f);
        var grey = World.Spawn<Character>("Greydwarf", new Vector3(0f, 0f, 6f));
        World.Attack();
        World.Frames(0.5f);
        Assert.True(grey.IsTamed());

        // Zero speed keeps the greydwarf at 20 m, and looking back means the HUD must stay up
        // without the player facing it.
        grey.m_speed = 0f;
        grey.transform.position = new Vector3(0f, 0f, 20f);
        World.Player.SetLookDir(Vector3.back);
        World.Frames(12f);
        Assert.True(EnemyHud.instance.ShowingHud(grey));
        // The cast plus 12 s leaves between 17.5 and 18 s of domination, shown as 18s.
        Assert.Equal("Greydwarf (18s)", EnemyHud.instance.GetHudName(grey));

        // 33 m is beyond the 32 m limit.
        grey.transform.position = new Vector3(0f, 0f, 33f);
        World.Frames(10.5f);
        Assert.False(EnemyHud.instance.ShowingHud(grey));
    }
}
