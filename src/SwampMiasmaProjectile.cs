/*
 * Flies a glowing orb in a falling arc and, where it lands or after 3.5 seconds of flight, leaves
 * a cloud zone that carries the shooter's stats. Setup records the owner, launch velocity, item
 * quality, elemental skill factor and bonus enchant damage, then builds the visuals. Awake also
 * tries to build them, and a flag makes the second call do nothing. Update moves the orb only on
 * the network owner or when there is no valid net view. It sphere-casts each step, and SpawnCloud
 * moves the landing point onto the ground and hands the stored stats to a SwampMiasmaCloudZone.
 * SpawnImpactDetonation is a separate static helper that plays one-shot flash, light and particle
 * bursts at a given point.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
 
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Configs;
using BepInEx.Configuration;
 
namespace NewDualAxesMod
{
    /// <summary>
    /// Implements IProjectile, so launch data arrives through Setup rather than from the object's
    /// own fields.
    /// </summary>
    public class SwampMiasmaProjectile : MonoBehaviour, IProjectile
    {
        private ZNetView m_nview;
        /// <summary>
        /// Set on the first visual build so the calls from Awake and Setup do not add a second
        /// trail, light and sphere.
        /// </summary>
        private bool m_visualsBuilt;
        /// <summary>
        /// Kept so OnDestroy can free this orb's own material instance.
        /// </summary>
        private Material m_miasmaMat;

        private Character m_owner;
        private Vector3 m_vel;
        /// <summary>
        /// Defaults to 1 so a cloud spawned without a Setup call still gets a valid quality.
        /// </summary>
        private int m_quality = 1;
        private float m_skillFactor;
        private HitData.DamageTypes m_bonusEnchant;
        /// <summary>
        /// Seconds flown so far; reaching 3.5 ends the flight where the orb is.
        /// </summary>
        private float m_life;
        /// <summary>
        /// Zero until Setup runs, and a zero mask lets the casts in Update hit nothing.
        /// </summary>
        private int m_hitMask;

        /// <summary>
        /// Builds the visuals only when the net view is already valid; otherwise the build waits
        /// for Setup.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null && m_nview.IsValid())
            {
                BuildMiasmaProjectileVisuals();
            }
        }

        public void Setup(
            Character owner,
            Vector3 velocity,
            float hitNoise,
            HitData hitData,
            ItemDrop.ItemData item,
            ItemDrop.ItemData ammo)
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }

            m_owner = owner;
            // Player shots follow the camera look direction. Other shooters use the launch
            // velocity's direction, or the orb's forward when that speed is 0.1 or less (squared
            // magnitude at most 0.01).
            Vector3 aim = owner is Player ? owner.GetLookDir() : (velocity.sqrMagnitude > 0.01f ? velocity.normalized : transform.forward);
            // Speed never drops below 20, and a 2.2 lift is added. A launch speed of 15 gives
            // aim*20 + (0, 2.2, 0); a speed of 30 gives aim*30 + (0, 2.2, 0).
            m_vel = aim * Mathf.Max(20f, velocity.magnitude) + Vector3.up * 2.2f;
            // A missing item or a quality below 1 both give 1.
            m_quality = item != null ? Mathf.Max(1, item.m_quality) : 1;
            // Without an owner the skill factor is 0.
            m_skillFactor = owner != null ? owner.GetSkillFactor(Skills.SkillType.ElementalMagic) : 0f;
            m_bonusEnchant = MagicStavesModule.GetBonusEnchantDamages(item);
            // Includes hitbox and character layers whose colliders may be triggers; Update treats
            // those separately.
            m_hitMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character", "character_net", "character_ghost", "hitbox", "character_noenv");

            BuildMiasmaProjectileVisuals();
        }

        private void BuildMiasmaProjectileVisuals()
        {
            if (m_visualsBuilt)
            {
                return;
            }

            m_visualsBuilt = true;

            // Copies the shared additive material so recoloring it leaves other users of that
            // material untouched.
            Material miasmaMat = new Material(MagicStavesModule.GetAdditiveFxMaterial());
            m_miasmaMat = miasmaMat;
            Color miasmaCol = new Color(0.25f, 1f, 0.62f, 0.9f);
            miasmaMat.color = miasmaCol;
            // Sets both colour properties because the shader may read either one.
            if (miasmaMat.HasProperty("_Color"))
            {
                miasmaMat.SetColor("_Color", miasmaCol);
            }

            if (miasmaMat.HasProperty("_TintColor"))
            {
                miasmaMat.SetColor("_TintColor", miasmaCol);
            }

            GameObject miasmaCore = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive sphere comes with a collider; removing it keeps the visual from
            // becoming something physics and the orb's own casts could meet.
            Collider miasmaCollider = miasmaCore.GetComponent<Collider>();
            if (miasmaCollider != null)
            {
                UnityEngine.Object.Destroy(miasmaCollider);
            }

            miasmaCore.transform.SetParent(transform, false);
            miasmaCore.transform.localScale = Vector3.one * 0.30f;
            miasmaCore.GetComponent<MeshRenderer>().sharedMaterial = miasmaMat;

            TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
            // The trail lasts 0.3 s and narrows from 0.28 to 0.04 while fading to fully
            // transparent green.
            trail.time = 0.30f;
            trail.startWidth = 0.28f;
            trail.endWidth = 0.04f;
            trail.material = miasmaMat;
            trail.startColor = miasmaCol;
            trail.endColor = new Color(0.10f, 0.6f, 0.30f, 0f);

            Light projLight = gameObject.AddComponent<Light>();
            projLight.type = LightType.Point;
            projLight.color = miasmaCol;
            projLight.range = 4.5f;
            projLight.intensity = 1.3f;
        }

        public string GetTooltipString(int itemQuality)
        {
            // Falls back to 8 s and 7.2 m when the config entries are absent. F0 rounds the
            // duration to whole seconds, so 7.6 shows as 8.
            float dur = MagicStavesModule.SwampCloudDuration != null ? MagicStavesModule.SwampCloudDuration.Value : 8f;
            float radius = MagicStavesModule.SwampCloudRadius != null ? MagicStavesModule.SwampCloudRadius.Value : 7.2f;
            if (MagicStavesModule.IsRussianLanguageSelected())
            {
                return string.Format(
                    "\n<color=#55ffaa>Облако духа ({0:F0} сек., радиус {1:F1} м): снимает ВСЕ сопротивления урону у врагов</color>",
                    dur,
                    radius);
            }

            return string.Format(
                "\n<color=#55ffaa>Spirit cloud ({0:F0} s, radius {1:F1} m): strips ALL enemy damage resistances</color>",
                dur,
                radius);
        }

        private void OnDestroy()
        {
            // The orb's own material copy goes with it.
            UnityEngine.Object.Destroy(m_miasmaMat);
        }

        private void Update()
        {
            // Non-owners skip the simulation, so only one peer moves the orb and spawns its cloud.
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                return;
            }

            float dt = Time.deltaTime;
            m_life += dt;
            // Gravity of 9.5 is applied before the move. The 2.2 upward lift is used up after
            // about 0.23 s.
            m_vel += Vector3.down * (9.5f * dt);

            // Timeout: the cloud spawns at the orb's position in the air, and SpawnCloud may then
            // move it down onto the ground.
            if (m_life >= 3.5f)
            {
                SpawnCloud(transform.position);
                MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                return;
            }

            Vector3 from = transform.position;
            // Each frame moves velocity*dt; at 20 m/s and dt 0.02 that is a 0.4 m step, which the
            // cast sweeps.
            Vector3 to = from + m_vel * dt;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            RaycastHit hit;

            // Skips casting for near-zero steps. The first cast counts triggers so trigger-only
            // hitboxes on characters register.
            if (distance > 0.0001f &&
                Physics.SphereCast(from, 0.22f, delta.normalized, out hit, distance, m_hitMask, QueryTriggerInteraction.Collide))
            {
                Character hitCharacter = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
                // Hitting the owner moves the orb the full step and ends this frame, so nothing
                // behind the owner is tested on that step.
                if (hitCharacter != null && hitCharacter == m_owner)
                {
                    transform.position = to;
                    return;
                }

                // Lands on any solid collider, or on a trigger only if it belongs to a Character;
                // other triggers fall through to the solid-only recast.
                if (hit.collider != null && (!hit.collider.isTrigger || hitCharacter != null))
                {
                    SpawnCloud(hit.point);
                    MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                    return;
                }

                // A solid behind a trigger that is flown through still ends the flight, unless it
                // is the owner.
                if (Physics.SphereCast(from, 0.22f, delta.normalized, out hit, distance, m_hitMask, QueryTriggerInteraction.Ignore) &&
                    (m_owner == null || hit.collider.GetComponentInParent<Character>() != m_owner))
                {
                    SpawnCloud(hit.point);
                    MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                    return;
                }
            }

            // Nothing blocked the step, so the orb takes it.
            transform.position = to;
        }

        private void SpawnCloud(Vector3 pos)
        {
            // Keeps the raw impact point for the zone, while pos may be moved to the ground.
            Vector3 impactPos = pos;
            RaycastHit groundHit;
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // Casts down 5 m from 1.5 m above, reaching 3.5 m below the point. An impact at y=10
            // over ground at y=7 puts the cloud at 7.15; ground at y=5 is out of reach, so the
            // cloud stays at y=10.
            if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out groundHit, 5f, mask, QueryTriggerInteraction.Ignore))
            {
                pos = groundHit.point + Vector3.up * 0.15f;
            }

            GameObject cloudObj;
            // Uses the registered cloud prefab when present; otherwise builds a bare object with
            // only the zone component.
            if (MagicStavesModule.s_swampMiasmaCloudPrefab != null)
            {
                cloudObj = UnityEngine.Object.Instantiate(MagicStavesModule.s_swampMiasmaCloudPrefab, pos, Quaternion.identity);
            }
            else
            {
                cloudObj = new GameObject("SwampSpiritMiasmaCloud");
                cloudObj.transform.position = pos;
                cloudObj.AddComponent<SwampMiasmaCloudZone>();
            }
            // A prefab without the zone component yields null here, and the cloud is then left
            // without Init.
            SwampMiasmaCloudZone zone = cloudObj.GetComponent<SwampMiasmaCloudZone>();
            if (zone != null)
            {
                zone.Init(m_owner, m_quality, m_skillFactor, m_bonusEnchant, impactPos);
            }
        }

        /// <summary>
        /// The flag gates only the effect-list spawn. The light and both particle bursts are always
        /// created locally.
        /// </summary>
        internal static void SpawnImpactDetonation(Vector3 hitPos, Vector3 groundPos, bool spawnNetworkedEffectList)
        {
            if (spawnNetworkedEffectList)
            {
                // Prefers the poison bomb hit effects at 1.15 scale and falls back to the fire hit
                // effects at 0.85.
                if (MagicStavesModule.s_vanillaPoisonBombHitEffects != null && MagicStavesModule.s_vanillaPoisonBombHitEffects.HasEffects())
                {
                    MagicStavesModule.s_vanillaPoisonBombHitEffects.Create(hitPos, Quaternion.identity, null, 1.15f);
                }
                else if (MagicStavesModule.s_vanillaFireHitEffects != null && MagicStavesModule.s_vanillaFireHitEffects.HasEffects())
                {
                    MagicStavesModule.s_vanillaFireHitEffects.Create(hitPos, Quaternion.identity, null, 0.85f);
                }
            }

            MagicStavesModule.SpawnImpactBurstLight(
                hitPos + Vector3.up * 0.35f,
                new Color(0.28f, 1f, 0.56f, 1f),
                9.5f,
                3.6f,
                0.38f);

            GameObject blast = new GameObject("SwampMiasmaImpactBlastFX");
            blast.transform.position = groundPos + Vector3.up * 0.25f;

            Material mistMat = MagicStavesModule.GetSoftSmokeParticleMaterial();

            ParticleSystem bang = blast.AddComponent<ParticleSystem>();
            // Stops the new system before configuring it, because Unity rejects a duration change
            // on a system that is playing.
            bang.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = bang.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.duration = 0.8f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4.5f, 9.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.4f, 2.5f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.26f, 0.96f, 0.52f, 0.72f),
                new Color(0.42f, 1f, 0.68f, 0.85f));
            main.maxParticles = 60;
            // Negative gravity makes the mist drift upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.15f);

            ParticleSystem.EmissionModule bangEmission = bang.emission;
            // No steady emission; one burst of 34 particles at time 0, below the cap of 60.
            bangEmission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            bangEmission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 34) });

            ParticleSystem.ShapeModule bangShape = bang.shape;
            bangShape.shapeType = ParticleSystemShapeType.Hemisphere;
            bangShape.radius = 0.35f;
            // Squashing the hemisphere to 0.45 height spreads the puff outward more than upward.
            bangShape.scale = new Vector3(1f, 0.45f, 1f);

            ParticleSystem.LimitVelocityOverLifetimeModule bangLimit = bang.limitVelocityOverLifetime;
            // Limiting speed to 1.6 with 0.28 damping slows the 4.5–9.5 launch quickly, so the
            // mist hangs near the blast.
            bangLimit.enabled = true;
            bangLimit.limit = new ParticleSystem.MinMaxCurve(1.6f);
            bangLimit.dampen = 0.28f;

            ParticleSystem.ColorOverLifetimeModule bangColor = bang.colorOverLifetime;
            bangColor.enabled = true;
            Gradient bangGradient = new Gradient();
            bangGradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.45f, 1f, 0.68f), 0f),
                    new GradientColorKey(new Color(0.20f, 0.85f, 0.44f), 0.45f),
                    new GradientColorKey(new Color(0.12f, 0.62f, 0.30f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.85f, 0f),
                    new GradientAlphaKey(0.48f, 0.45f),
                    new GradientAlphaKey(0f, 1f)
                });
            bangColor.color = new ParticleSystem.MinMaxGradient(bangGradient);

            ParticleSystem.SizeOverLifetimeModule bangSize = bang.sizeOverLifetime;
            bangSize.enabled = true;
            // Particles grow from 0.45 to 1.45 times their start size over their life.
            bangSize.size = new ParticleSystem.MinMaxCurve(
                1f,
                new AnimationCurve(
                    new Keyframe(0f, 0.45f),
                    new Keyframe(0.35f, 1.05f),
                    new Keyframe(1f, 1.45f)));

            ParticleSystemRenderer bangRenderer = blast.GetComponent<ParticleSystemRenderer>();
            if (bangRenderer != null)
            {
                bangRenderer.sharedMaterial = mistMat;
                bangRenderer.renderMode = ParticleSystemRenderMode.Billboard;
                bangRenderer.sortMode = ParticleSystemSortMode.Distance;
                bangRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                bangRenderer.receiveShadows = false;
            }
            bang.Play();

            GameObject sparks = new GameObject("MiasmaBlastSparks");
            // Parented to the blast so the delayed Destroy removes the sparks as well.
            sparks.transform.SetParent(blast.transform, false);
            ParticleSystem spark = sparks.AddComponent<ParticleSystem>();
            spark.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule sparkMain = spark.main;
            sparkMain.loop = false;
            sparkMain.playOnAwake = false;
            sparkMain.simulationSpace = ParticleSystemSimulationSpace.World;
            sparkMain.duration = 0.8f;
            sparkMain.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
            sparkMain.startSpeed = new ParticleSystem.MinMaxCurve(5.5f, 11.5f);
            sparkMain.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.36f);
            sparkMain.startColor = new Color(0.55f, 1f, 0.72f, 0.95f);
            sparkMain.maxParticles = 45;
            // Positive gravity pulls the sparks down while the mist rises.
            sparkMain.gravityModifier = new ParticleSystem.MinMaxCurve(1.35f);

            ParticleSystem.EmissionModule sparkEmission = spark.emission;
            sparkEmission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // Single burst of 28 sparks, under the cap of 45.
            sparkEmission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 28) });

            ParticleSystem.ShapeModule sparkShape = spark.shape;
            sparkShape.shapeType = ParticleSystemShapeType.Hemisphere;
            sparkShape.radius = 0.25f;

            ParticleSystem.ColorOverLifetimeModule sparkColor = spark.colorOverLifetime;
            sparkColor.enabled = true;
            sparkColor.color = new ParticleSystem.MinMaxGradient(bangGradient);

            ParticleSystemRenderer sparkRenderer = sparks.GetComponent<ParticleSystemRenderer>();
            if (sparkRenderer != null)
            {
                sparkRenderer.sharedMaterial = mistMat;
                // Stretch mode draws the sparks as streaks along their velocity.
                sparkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
                sparkRenderer.lengthScale = 1.8f;
                sparkRenderer.velocityScale = 0.06f;
                sparkRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            spark.Play();

            // Both bursts fire at time 0 and live at most 0.85 s, so removing the object after 1.6
            // s lets them finish first.
            UnityEngine.Object.Destroy(blast, 1.6f);
        }
    }
}
