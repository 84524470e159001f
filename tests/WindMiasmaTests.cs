/*
 * Checks the Meadows staff's wind blade and the Swamp staff's miasma orb and its cloud, counting
 * damage, lifetimes and ranges against spawned deer and a skeleton. Creature spawns fixed
 * 1000-health targets so positions and health stay predictable. Cast resets ElementalMagic to
 * zero, equips only when needed, refills eitr and attacks, so every figure is for quality 1 and
 * skill 0. AwaitCloud steps frames until a cloud appears, and EndClouds removes any clouds left in
 * the finally blocks.
 */
using System.Linq;
using NewDualAxesMod;
using UnityEngine;
using Xunit;

[Collection("World")]
public class WindMiasmaTests
{
    private static Character Creature(string prefab, Vector3 pos, bool tamed = false)
    {
        Character c = World.Spawn<Character>(prefab, pos);
        // 1000 health keeps every target alive through several hits, and zero speed keeps it at
        // its spawn point for the range checks.
        c.SetMaxHealth(1000f);
        c.SetTamed(tamed);
        c.m_speed = 0f;
        return c;
    }

    /// <summary>The cast of the equipped staff at quality 1 by a player with skill 0.</summary>
    private static void Cast(string staff)
    {
        Skills.Skill skill = World.Player.GetSkills().GetSkill(Skills.SkillType.ElementalMagic);
        // The skill is zeroed before every cast, so gains from earlier casts never scale the
        // damage.
        skill.m_level = 0f;
        skill.m_accumulator = 0f;
        // Re-equips only when a different staff is held; the null-conditional operators handle
        // having no weapon at all.
        if (World.Player.GetCurrentWeapon()?.m_dropPrefab?.name != staff) World.Equip(staff);
        World.SetEitr(200f);
        World.Attack();
    }

    /// <summary>Frames until the miasma cloud exists; the impact frame's hits are in.</summary>
    private static SwampMiasmaCloudZone AwaitCloud()
    {
        // Up to 200 frames of 0.02 s, about 4 s of game time, before giving up and returning null.
        for (int i = 0; i < 200; i++)
        {
            SwampMiasmaCloudZone zone = Object.FindObjectOfType<SwampMiasmaCloudZone>();
            if (zone != null) return zone;
            World.Frames(0.02f);
        }
        return null;
    }

    private static void EndClouds()
    {
        // Destruction is deferred to the end of the frame.
        foreach (SwampMiasmaCloudZone zone in Object.FindObjectsOfType<SwampMiasmaCloudZone>()) Object.Destroy(zone.gameObject);
    }

    [Fact]
    public void WindBladeCutsEachHostileOnItsLineOnceFor21Metres()
    {
        World.Reset();
        // Deer stand at 5, 8 (tamed), 12 and 25 m on the blade's line; the last is beyond its 21 m
        // reach.
        Character near = Creature("Deer", new Vector3(0f, 0f, 5f));
        Character tamed = Creature("Deer", new Vector3(0f, 0f, 8f), tamed: true);
        Character far = Creature("Deer", new Vector3(0f, 0f, 12f));
        Character beyond = Creature("Deer", new Vector3(0f, 0f, 25f));

        Cast("StaffMeadows");
        WindBladeProjectile blade = Object.FindObjectOfType<WindBladeProjectile>();
        Transform flight = blade.transform;
        // Steps up to 100 frames until the blade has destroyed itself; Unity's == reports a
        // destroyed object as null.
        for (int i = 0; i < 100 && blade != null; i++) World.Frames(0.02f);
        Assert.True(blade == null);
        Assert.Equal(21f, flight.position.z, 3);

        foreach (Character c in new[] { near, far })
        {
            HitData hit = Assert.Single(World.HitsOn(c));
            // Each hostile in range takes exactly one hit of 35 slash with push force 100, leaving
            // 1000 - 35 = 965 health.
            Assert.Equal(35f, hit.m_damage.m_slash);
            Assert.Equal(100f, hit.m_pushForce);
            Assert.Equal(965f, c.GetHealth());
        }
        // The tamed deer on the line is passed over, and the deer beyond 21 m is never reached.
        Assert.Empty(World.HitsOn(tamed));
        Assert.Empty(World.HitsOn(beyond));
        Assert.True(World.Player.GetSkills().GetSkillLevel(Skills.SkillType.ElementalMagic) > 0f);

        foreach (string layer in new[] { "Default", "piece" })
        {
            // A wall on the Default layer, then one on the piece layer, is placed at 8 m between
            // the player and a deer at 10 m; the blade must stop at either.
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer(layer) };
            try
            {
                wall.transform.position = new Vector3(0f, 1.5f, 8f);
                wall.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 0.3f);
                Character behind = Creature("Deer", new Vector3(0f, 0f, 10f));
                World.Frames(0.5f);
                Cast("StaffMeadows");
                World.Frames(1f);
                Assert.Empty(World.HitsOn(behind));
            }
            finally { Object.Destroy(wall); }
        }
    }

    [Fact]
    public void AnImpactFlashFadesAndThenRemovesItself()
    {
        World.Reset();
        Creature("Deer", new Vector3(0f, 0f, 3f));
        Cast("StaffMeadows");
        // Polls up to 20 frames until the impact flash exists.
        for (int i = 0; i < 20 && Object.FindObjectOfType<TransientFlashLight>() == null; i++) World.Frames(0.02f);
        TransientFlashLight flash = Object.FindObjectOfType<TransientFlashLight>();
        Light light = flash.GetComponent<Light>();
        float start = light.intensity;
        World.Frames(0.1f);
        // After 0.1 s the intensity has dropped by at least 0.1 but is still above 0.01, so the
        // flash fades gradually.
        Assert.InRange(light.intensity, 0.01f, start - 0.1f);
        World.Frames(0.5f);
        // Within another 0.5 s both the component and its light are gone, so the whole object is
        // destroyed.
        Assert.True(flash == null && light == null);
    }

    [Fact]
    public void WindBladeTextureReachesFullAlphaMidArc()
    {
        World.Reset();
        Cast("StaffMeadows");
        WindBladeProjectile blade = Object.FindObjectOfType<WindBladeProjectile>();
        var tex = (Texture2D)blade.transform.Find("WindFangHorizontalArc").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
        // Takes the highest alpha down the texture's middle column, which must reach 1.
        float midArc = Enumerable.Range(0, tex.height).Max(y => tex.GetPixel(tex.width / 2, y).a);
        Assert.Equal(1f, midArc, 3);
        World.Frames(1f);
    }

    [Fact]
    public void MiasmaOrbFallsToTheGroundAndItsCloudTicksOnEnemiesInside()
    {
        World.Reset();
        // Both deer are at z = 16.4; only the one at x = 6.5 is inside the cloud, while the one at
        // x = 8 is outside.
        Character inside = Creature("Deer", new Vector3(6.5f, 0f, 16.4f));
        Character outside = Creature("Deer", new Vector3(8f, 0f, 16.4f));

        try
        {
            Cast("StaffSwamp");
            SwampMiasmaCloudZone cloud = AwaitCloud();
            Assert.NotNull(cloud);
            // The cloud sits just above the ground at y = 0.15, between 15.5 and 17 m ahead.
            Assert.Equal(0.15f, cloud.transform.position.y, 3);
            Assert.InRange(cloud.transform.position.z, 15.5f, 17f);
            HitData first = Assert.Single(World.HitsOn(inside));
            // The impact frame's single hit carries 3.85 spirit and 6.3 poison.
            Assert.Equal(3.85f, first.m_damage.m_spirit, 4);
            Assert.Equal(6.3f, first.m_damage.m_poison, 4);

            // 1.25 s later the inside deer has taken three hits in all.
            World.Frames(1.25f);
            Assert.Equal(3, World.HitsOn(inside).Length);
            // The cloud still exists 7.75 s after it was found and is gone 0.5 s later.
            World.Frames(6.5f);
            Assert.NotNull(Object.FindObjectOfType<SwampMiasmaCloudZone>());
            World.Frames(0.5f);
            Assert.True(Object.FindObjectOfType<SwampMiasmaCloudZone>() == null);
            // No tick lands after the cloud is gone.
            int ticks = World.HitsOn(inside).Length;
            World.Frames(1f);
            Assert.Equal(ticks, World.HitsOn(inside).Length);
            Assert.Empty(World.HitsOn(outside));
        }
        finally { EndClouds(); }
    }

    [Fact]
    public void MiasmaStripsResistancesWhileAfflictedOnly()
    {
        World.Reset();
        Character skeleton = Creature("Skeleton", new Vector3(0f, 0f, 5f));
        // The skeleton's original modifiers, compared later to show the cloud leaves the stored
        // value unchanged.
        HitData.DamageModifiers own = skeleton.m_damageModifiers;

        try
        {
            Cast("StaffSwamp");
            SwampMiasmaCloudZone cloud = AwaitCloud();
            Assert.NotNull(cloud);
            HitData first = Assert.Single(World.HitsOn(skeleton));
            Assert.Equal(6.3f, first.m_damage.m_poison, 4);
            Assert.Equal(own, skeleton.m_damageModifiers);
            // The cloud lands within 7.2 m of the player, close enough that the skeleton at 5 m is
            // afflicted.
            Assert.InRange(Vector3.Distance(cloud.transform.position, World.Player.transform.position), 0f, 7.2f);

            World.Frames(0.6f);
            World.Hits.Clear();
            Cast("StaffMeadows");
            World.Frames(0.5f);
            // While afflicted, the skeleton takes the blade's full 35 slash.
            Assert.Equal(35f, World.HitsOn(skeleton).Single(h => h.m_damage.m_slash > 0f).m_damage.m_slash);

            // Moved to 15 m, outside the cloud, and given 1.2 s for the affliction to lapse; the
            // blade then deals 17.5, half of 35.
            skeleton.transform.position = new Vector3(0f, 0f, 15f);
            World.Frames(1.2f);
            World.Hits.Clear();
            Cast("StaffMeadows");
            World.Frames(1f);
            Assert.Equal(17.5f, Assert.Single(World.HitsOn(skeleton)).m_damage.m_slash);
            Assert.Equal(own, skeleton.m_damageModifiers);
            // The caster takes no hit from its own cloud and stays at full health.
            Assert.Empty(World.HitsOn(World.Player));
            Assert.Equal(World.Player.GetMaxHealth(), World.Player.GetHealth());
        }
        finally { EndClouds(); }
    }
}
