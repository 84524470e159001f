/*
 * Spawns a lingering poison-and-spirit damage cloud where a staff projectile lands, and drives a
 * charge glow on a shoulder-mounted weapon. The owner calls SwampMiasmaCloudZone.Init, which reads
 * config, writes the duration to the ZDO, builds the particle visuals and deals one tick at once.
 * A peer that receives the cloud without owning it rebuilds only the visuals in Awake, using that
 * stored duration. Every instance refreshes the resistance marker each frame, but damage ticks
 * every half second only where the view is owned or invalid, until the duration runs out and the
 * object is destroyed. MountainRailgunChargeVisual scales a crown light and a jittering arc from
 * the local player's draw percentage, or for other players from an animator flag.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;
using System.Linq;

namespace NewDualAxesMod
{
    /// <summary>
    /// Long-lived miasma on terrain; persists until duration ends. Ticks on host/owner only.
    /// </summary>
    public class SwampMiasmaCloudZone : MonoBehaviour
    {
        /// <summary>
        /// When this view is valid and not owned, the instance only mirrors visuals and resistance
        /// marking and never deals damage.
        /// </summary>
        private ZNetView m_nview;
        /// <summary>
        /// Guards BuildCloudVisuals so that Awake and Init running on the same object never build
        /// two sets of particle systems and lights.
        /// </summary>
        private bool m_visualsBuilt;
        /// <summary>
        /// Excluded from hits and used for enemy checks and attacker credit. It stays null on
        /// mirroring peers, so their enemy filter is skipped.
        /// </summary>
        private Character m_owner;
        /// <summary>
        /// Damage per second before it is split by type; set only in Init, so it stays zero on
        /// mirroring peers.
        /// </summary>
        private float m_dps;
        private float m_duration = 8f;
        private float m_radius = 7.2f;
        /// <summary>
        /// Enchant damage per second, scaled once by the power multiplier in Init and then by
        /// TickInterval on each tick.
        /// </summary>
        private HitData.DamageTypes m_bonusEnchantDps;
        /// <summary>
        /// Seconds since spawn; drives the emission stop, the light fade and destruction.
        /// </summary>
        private float m_elapsed;
        /// <summary>
        /// Accumulates frame time. Subtracting the interval instead of resetting keeps the
        /// leftover, so 0.52 s carries 0.02 s into the next tick.
        /// </summary>
        private float m_tickTimer;
        private const float TickInterval = 0.5f;
        private int m_charMask;
        private ParticleSystem m_groundFogPs;
        private ParticleSystem m_billowSmokePs;
        /// <summary>
        /// Makes the emission stop happen once, shortly before expiry.
        /// </summary>
        private bool m_stoppedEmission;
        private Light m_light;

        /// <summary>
        /// Only runs its body on a peer that holds a valid but unowned view. Duration comes from
        /// the ZDO value Init wrote, falling back to config, and radius comes from local config. An
        /// owning peer skips this and relies on Init.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                m_duration = m_nview.GetZDO().GetFloat("cwp_dur", MagicStavesModule.SwampCloudDuration != null ? MagicStavesModule.SwampCloudDuration.Value : 8f);
                m_radius = MagicStavesModule.SwampCloudRadius != null ? MagicStavesModule.SwampCloudRadius.Value : 7.2f;
                m_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                // Passes false here, while the owner's Init passes true.
                SwampMiasmaProjectile.SpawnImpactDetonation(transform.position + Vector3.up * 0.25f, transform.position, spawnNetworkedEffectList: false);
                BuildCloudVisuals();
            }
        }

        /// <summary>
        /// Called by the spawner on the owning side. Example with the defaults: quality 3 gives 28
        /// + 7 × 2 = 42, skillFactor 0.4 gives powerMul 1.2, so m_dps = 50.4. Max(1, quality)
        /// treats a quality of zero or below as level 1. The closing DoMiasmaTick hits targets on
        /// the spawn frame rather than half a second later.
        /// </summary>
        public void Init(Character owner, int quality, float skillFactor, HitData.DamageTypes bonusEnchant, Vector3 impactPt)
        {
            // Re-fetches the view in case Awake ran without finding one.
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }

            m_owner = owner;
            m_duration = MagicStavesModule.SwampCloudDuration != null ? MagicStavesModule.SwampCloudDuration.Value : 8f;
            m_radius = MagicStavesModule.SwampCloudRadius != null ? MagicStavesModule.SwampCloudRadius.Value : 7.2f;
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                // Stores the duration under the key that a mirroring peer's Awake reads.
                m_nview.GetZDO().Set("cwp_dur", m_duration);
            }
            float powerMul = 1f + 0.5f * skillFactor;
            float baseTick = (MagicStavesModule.SwampTickDamage != null ? MagicStavesModule.SwampTickDamage.Value : 28f) + (MagicStavesModule.SwampTickDamagePerLevel != null ? MagicStavesModule.SwampTickDamagePerLevel.Value : 7f) * (Mathf.Max(1, quality) - 1);
            m_dps = baseTick * powerMul;
            m_bonusEnchantDps = bonusEnchant;
            // Modify multiplies every damage type, so enchant damage grows with skill exactly as
            // the base damage does.
            m_bonusEnchantDps.Modify(powerMul);
            m_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            SwampMiasmaProjectile.SpawnImpactDetonation(impactPt, transform.position, spawnNetworkedEffectList: true);
            BuildCloudVisuals();
            DoMiasmaTick();
        }

        /// <summary>Fades in to the peak color, eases to the mid color, then fades out over the particle lifetime.</summary>
        private static ParticleSystem.MinMaxGradient CreateSmokeFadeGradient(Color peakColor, Color midColor)
        {
            // The colour keys take only RGB; opacity comes solely from the alpha keys. It rises
            // from 0 to peak alpha by 22% of the lifetime, reaches mid alpha at 68%, and is 0 at
            // the end, while the final colour darkens the mid colour slightly.
            Gradient g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(peakColor.r, peakColor.g, peakColor.b), 0f),
                    new GradientColorKey(new Color(midColor.r, midColor.g, midColor.b), 0.6f),
                    new GradientColorKey(new Color(midColor.r * 0.75f, midColor.g * 0.85f, midColor.b * 0.75f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(peakColor.a, 0.22f),
                    new GradientAlphaKey(midColor.a, 0.68f),
                    new GradientAlphaKey(0f, 1f)
                });
            return new ParticleSystem.MinMaxGradient(g);
        }

        /// <summary>
        /// Builds two particle layers and a light as children of the cloud. With the default radius
        /// of 7.2, scaleSq = 51.84 / 17.64 ≈ 2.94, so Sqrt(scaleSq) ≈ 1.71. That gives the blanket
        /// 317 max particles, about 77 per second and a burst of 62, and the billow 231, about 51
        /// and 38. Sqrt(scaleSq) is radius / 4.2 clamped to 1–2. blanketScale clamps the same ratio
        /// to 1.55, so particle size grows less than particle count.
        /// </summary>
        private void BuildCloudVisuals()
        {
            if (m_visualsBuilt)
            {
                return;
            }
            m_visualsBuilt = true;

            Material smokeMat = MagicStavesModule.GetSoftSmokeParticleMaterial();
            float scaleSq = Mathf.Clamp(m_radius * m_radius / (4.2f * 4.2f), 1f, 4f);
            float blanketScale = Mathf.Clamp(m_radius / 4.2f, 1f, 1.55f);

            // —— Ground-hugging translucent blanket ——
            GameObject blanket = new GameObject("MiasmaGroundSmokeBlanket");
            blanket.transform.SetParent(transform, false);
            blanket.transform.localPosition = new Vector3(0f, 0.32f, 0f);
            m_groundFogPs = blanket.AddComponent<ParticleSystem>();
            // Each system is configured while stopped and started with Play only after every
            // module is set.
            m_groundFogPs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = m_groundFogPs.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation keeps already-emitted smoke in place rather than dragging it with
            // the cloud transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f, 0.42f);
            main.startSize = new ParticleSystem.MinMaxCurve(2.4f * blanketScale, 3.6f * blanketScale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.14f, 0.72f, 0.35f, 0.36f),
                new Color(0.22f, 0.84f, 0.46f, 0.46f));
            main.maxParticles = Mathf.RoundToInt(185f * Mathf.Sqrt(scaleSq));
            // A small negative gravity makes the blanket drift slowly upward instead of falling.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);

            var fogEm = m_groundFogPs.emission;
            fogEm.rateOverTime = new ParticleSystem.MinMaxCurve(45f * Mathf.Sqrt(scaleSq));
            fogEm.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt(36f * Mathf.Sqrt(scaleSq))) });

            var fogShape = m_groundFogPs.shape;
            fogShape.shapeType = ParticleSystemShapeType.Circle;
            // Insets the emitter from the damage radius so the smoke roughly matches the hit
            // sphere, with a floor of 0.8. A radius of 7.2 gives 6.65.
            fogShape.radius = Mathf.Max(0.8f, m_radius - 0.55f);
            fogShape.radiusThickness = 1f;
            // Turns the emitting circle to lie flat over the ground.
            fogShape.rotation = new Vector3(90f, 0f, 0f);

            var fogCol = m_groundFogPs.colorOverLifetime;
            fogCol.enabled = true;
            fogCol.color = CreateSmokeFadeGradient(
                new Color(0.19f, 0.8f, 0.42f, 0.5f),
                new Color(0.12f, 0.64f, 0.32f, 0.35f));

            var fogSize = m_groundFogPs.sizeOverLifetime;
            fogSize.enabled = true;
            AnimationCurve sizeCurve = new AnimationCurve(
                new Keyframe(0f, 0.72f),
                new Keyframe(0.45f, 1.05f),
                new Keyframe(1f, 1.28f));
            // Shared with the billow layer: particles grow from 0.72× to 1.28× of their start size
            // over their life.
            fogSize.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

            var fogRot = m_groundFogPs.rotationOverLifetime;
            fogRot.enabled = true;
            fogRot.z = new ParticleSystem.MinMaxCurve(-0.45f, 0.45f);

            ParticleSystemRenderer fogRend = blanket.GetComponent<ParticleSystemRenderer>();
            if (fogRend != null)
            {
                fogRend.sharedMaterial = smokeMat;
                fogRend.renderMode = ParticleSystemRenderMode.Billboard;
                fogRend.sortMode = ParticleSystemSortMode.Distance;
                fogRend.shadowCastingMode = ShadowCastingMode.Off;
                fogRend.receiveShadows = false;
            }
            m_groundFogPs.Play();

            // —— Slow churn above terrain ——
            GameObject billow = new GameObject("MiasmaBillowingSmoke");
            billow.transform.SetParent(transform, false);
            billow.transform.localPosition = new Vector3(0f, 0.55f, 0f);
            m_billowSmokePs = billow.AddComponent<ParticleSystem>();
            m_billowSmokePs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            main = m_billowSmokePs.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 0.95f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.8f * blanketScale, 3f * blanketScale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.17f, 0.76f, 0.39f, 0.28f),
                new Color(0.28f, 0.88f, 0.54f, 0.37f));
            main.maxParticles = Mathf.RoundToInt(135f * Mathf.Sqrt(scaleSq));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.06f);

            var billowEm = m_billowSmokePs.emission;
            billowEm.rateOverTime = new ParticleSystem.MinMaxCurve(30f * Mathf.Sqrt(scaleSq));
            billowEm.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt(22f * Mathf.Sqrt(scaleSq))) });

            var billowShape = m_billowSmokePs.shape;
            billowShape.shapeType = ParticleSystemShapeType.Hemisphere;
            // Uses the same inset idea as the blanket, 0.65 here, with the same 0.8 floor.
            billowShape.radius = Mathf.Max(0.8f, m_radius - 0.65f);
            billowShape.radiusThickness = 1f;
            // Squashes the hemisphere to 32% height so the churn stays low over the terrain.
            billowShape.scale = new Vector3(1f, 0.32f, 1f);

            var billowVel = m_billowSmokePs.velocityOverLifetime;
            billowVel.enabled = true;
            // The orbital and vertical velocities are local, so the smoke swirls around the
            // cloud's vertical axis while it rises.
            billowVel.space = ParticleSystemSimulationSpace.Local;
            billowVel.orbitalY = new ParticleSystem.MinMaxCurve(0.22f, 0.48f);
            billowVel.y = new ParticleSystem.MinMaxCurve(0.25f, 0.65f);

            var billowCol = m_billowSmokePs.colorOverLifetime;
            billowCol.enabled = true;
            billowCol.color = CreateSmokeFadeGradient(
                new Color(0.23f, 0.84f, 0.48f, 0.4f),
                new Color(0.13f, 0.66f, 0.34f, 0.25f));

            var billowSize = m_billowSmokePs.sizeOverLifetime;
            billowSize.enabled = true;
            billowSize.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

            var billowRot = m_billowSmokePs.rotationOverLifetime;
            billowRot.enabled = true;
            billowRot.z = new ParticleSystem.MinMaxCurve(-0.65f, 0.65f);

            ParticleSystemRenderer billowRend = billow.GetComponent<ParticleSystemRenderer>();
            if (billowRend != null)
            {
                billowRend.sharedMaterial = smokeMat;
                billowRend.renderMode = ParticleSystemRenderMode.Billboard;
                billowRend.sortMode = ParticleSystemSortMode.Distance;
                billowRend.shadowCastingMode = ShadowCastingMode.Off;
                billowRend.receiveShadows = false;
            }
            m_billowSmokePs.Play();

            // The light sits on the cloud object itself, so it goes with the cloud, unlike the
            // particle children, which get detached.
            m_light = gameObject.AddComponent<Light>();
            m_light.type = LightType.Point;
            m_light.color = new Color(0.18f, 0.85f, 0.45f, 1f);
            m_light.range = m_radius * 1.75f;
            m_light.intensity = 0.95f;
            m_light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Handles destruction from any path other than expiry in Update. The particle systems are
        /// detached, stop emitting, and are destroyed 2.2 s later, so their live smoke fades out
        /// instead of vanishing. Update clears these fields when it detaches, so the same systems
        /// are not handled twice.
        /// </summary>
        private void OnDestroy()
        {
            if (m_groundFogPs != null)
            {
                m_groundFogPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                m_groundFogPs.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(m_groundFogPs.gameObject, 2.2f);
                m_groundFogPs = null;
            }
            if (m_billowSmokePs != null)
            {
                m_billowSmokePs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                m_billowSmokePs.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(m_billowSmokePs.gameObject, 2.2f);
                m_billowSmokePs = null;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            m_elapsed += dt;

            // Emission stops 0.85 s before the end but never earlier than 0.2 s after spawn. With
            // the default 8 s it stops at 7.15 s, leaving existing particles time to fade.
            if (!m_stoppedEmission && m_elapsed >= Mathf.Max(0.2f, m_duration - 0.85f))
            {
                m_stoppedEmission = true;
                if (m_groundFogPs != null) m_groundFogPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (m_billowSmokePs != null) m_billowSmokePs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            // At expiry, emission has already stopped. The systems are detached to linger 2.2 s,
            // and the cloud goes through the helper that destroys networked or local objects.
            if (m_elapsed >= m_duration)
            {
                if (m_groundFogPs != null)
                {
                    m_groundFogPs.transform.SetParent(null, true);
                    UnityEngine.Object.Destroy(m_groundFogPs.gameObject, 2.2f);
                    m_groundFogPs = null;
                }
                if (m_billowSmokePs != null)
                {
                    m_billowSmokePs.transform.SetParent(null, true);
                    UnityEngine.Object.Destroy(m_billowSmokePs.gameObject, 2.2f);
                    m_billowSmokePs = null;
                }
                MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                return;
            }

            if (m_light != null)
            {
                // The light fades linearly over the last 0.85 s. At 7.5 s of 8, fade = 0.5 / 0.85
                // ≈ 0.59 and intensity ≈ 0.56.
                float fade = Mathf.Clamp01((m_duration - m_elapsed) / 0.85f);
                m_light.intensity = 0.95f * fade;
            }

            // Runs on every peer, even mirrors that never tick damage. The short grace lets the
            // marker lapse soon after a character leaves.
            RefreshResistanceStripInZone(0.35f);

            // Miasma only on host/owner; non-host clients mirror with resist refresh + client cleanup above.
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                return;
            }

            m_tickTimer += dt;
            if (m_tickTimer >= TickInterval)
            {
                m_tickTimer -= TickInterval;
                DoMiasmaTick();
            }
        }

        /// <summary>Refreshes the miasma resistance strip (extends visibility while you stay near the cloud).</summary>
        private void RefreshResistanceStripInZone(float grace)
        {
            // Applies the same target filter as the damage tick but without deduplication, so a
            // character with several colliders is marked once per collider.
            Collider[] hits = Physics.OverlapSphere(transform.position, m_radius, m_charMask, QueryTriggerInteraction.Collide);
            for (int h = 0; h < hits.Length; h++)
            {
                Character hit = hits[h].GetComponentInParent<Character>();
                if (hit == null || hit == m_owner || hit.IsDead())
                    continue;
                if (m_owner != null && !BaseAI.IsEnemy(m_owner, hit))
                    continue;
                MagicStavesModule.MarkCharacterMiasmaAfflicted(hit, grace);
            }
        }

        /// <summary>
        /// Deals one tick to each enemy in the sphere. Example: m_dps 50.4 gives total 25.2, so
        /// spirit ≈ 6.93 and poison ≈ 11.34. The two typed shares add up to 72.5% of total.
        /// </summary>
        private void DoMiasmaTick()
        {
            Collider[] hits = Physics.OverlapSphere(transform.position, m_radius, m_charMask, QueryTriggerInteraction.Collide);
            // A character with several colliders inside the sphere would otherwise be damaged once
            // per collider.
            HashSet<Character> seen = new HashSet<Character>();
            float total = m_dps * TickInterval;
            var tickBonus = m_bonusEnchantDps;
            tickBonus.Modify(TickInterval);
            for (int h = 0; h < hits.Length; h++)
            {
                Character hit = hits[h].GetComponentInParent<Character>();
                if (hit == null || hit == m_owner || hit.IsDead())
                    continue;
                if (m_owner != null && !BaseAI.IsEnemy(m_owner, hit))
                    continue;
                if (seen.Contains(hit))
                    continue;
                seen.Add(hit);

                // The 0.95 s grace is longer than the 0.5 s interval, so the marker stays set
                // between ticks.
                MagicStavesModule.MarkCharacterMiasmaAfflicted(hit, 0.95f);

                HitData hitData = new HitData();
                hitData.m_damage.m_spirit = total * 0.275f;
                hitData.m_damage.m_poison = total * 0.45f;
                hitData.m_damage.Add(tickBonus);
                hitData.m_point = hit.GetCenterPoint();
                // Pushes away from the cloud centre; the result is zero if the character stands
                // exactly on it.
                hitData.m_dir = (hit.transform.position - transform.position).normalized;
                hitData.m_skill = Skills.SkillType.ElementalMagic;
                if (m_owner != null)
                {
                    hitData.SetAttacker(m_owner);
                }
                hit.Damage(hitData);
            }
            // Skill rises once per tick when anything was hit, not once per target.
            if (seen.Count > 0 && m_owner != null)
            {
                m_owner.RaiseSkill(Skills.SkillType.ElementalMagic, 0.35f);
            }
        }
    }

    /// <summary>
    /// Shoulder-charger prong crown: per-frame intensity scale when the local player finishes a shoulder-draw charge.
    /// </summary>
    public class MountainRailgunChargeVisual : MonoBehaviour
    {
        /// <summary>
        /// Assigned from outside. Without it, Start builds no arc and only the light reacts.
        /// </summary>
        public Transform CrownAnchor;
        public Light CrownLight;
        private Player m_ownerPlayer;
        private Animator m_ownerAnimator;
        /// <summary>
        /// Estimated charge for players other than the local one, who have no readable draw
        /// percentage here.
        /// </summary>
        private float m_remoteVisualCharge;
        private LineRenderer m_arcRenderer;
        private Material m_arcMat;

        /// <summary>
        /// The arc gets its own copy of the additive material so that tinting it leaves the shared
        /// material unchanged. OnDestroy releases that copy.
        /// </summary>
        private void Start()
        {
            m_ownerPlayer = GetComponentInParent<Player>();
            m_ownerAnimator = m_ownerPlayer != null ? m_ownerPlayer.GetComponentInChildren<Animator>() : null;
            if (CrownAnchor != null)
            {
                GameObject arcGo = new GameObject("TuningProngElectricArc");
                arcGo.transform.SetParent(CrownAnchor, false);
                Material arcMat = new Material(MagicStavesModule.GetAdditiveFxMaterial());
                m_arcMat = arcMat;
                Color arcColor = new Color(0.55f, 0.9f, 1f, 0.95f);
                arcMat.color = arcColor;
                // Both colour properties are set when present because different additive shaders
                // read different names.
                if (arcMat.HasProperty("_Color")) arcMat.SetColor("_Color", arcColor);
                if (arcMat.HasProperty("_TintColor")) arcMat.SetColor("_TintColor", arcColor);
                m_arcRenderer = arcGo.AddComponent<LineRenderer>();
                m_arcRenderer.useWorldSpace = false;
                m_arcRenderer.positionCount = 8;
                m_arcRenderer.startWidth = 0.03f;
                m_arcRenderer.endWidth = 0.03f;
                m_arcRenderer.material = arcMat;
                m_arcRenderer.enabled = false;
            }
        }

        private void Update()
        {
            // The parent Player may not exist yet at Start, so the lookup is retried each frame
            // until it succeeds.
            if (m_ownerPlayer == null)
            {
                m_ownerPlayer = GetComponentInParent<Player>();
                if (m_ownerPlayer != null)
                {
                    m_ownerAnimator = m_ownerPlayer.GetComponentInChildren<Animator>();
                }
            }
            if (m_ownerPlayer == null)
            {
                return;
            }
            float charge = 0f;
            if (m_ownerPlayer == Player.m_localPlayer)
            {
                ItemDrop.ItemData wp = m_ownerPlayer.GetCurrentWeapon();
                // When the local player isn't holding the railgun, the arc is hidden and the frame
                // ends early, leaving the light as it last was.
                if (!MagicStavesModule.IsMountainRailgun(wp))
                {
                    if (m_arcRenderer != null)
                    {
                        m_arcRenderer.enabled = false;
                    }
                    return;
                }
                charge = m_ownerPlayer.GetAttackDrawPercentage();
            }
            else
            {
                if (m_ownerAnimator == null)
                {
                    m_ownerAnimator = m_ownerPlayer.GetComponentInChildren<Animator>();
                }
                // For remote players, the "recharge" flag ramps the estimate to full over 3.2 s.
                // Clearing it drops the estimate at 6 per second, so from full it reaches zero in
                // about 0.17 s.
                bool recharging = m_ownerAnimator != null && m_ownerAnimator.GetBool("recharge");
                if (recharging)
                {
                    m_remoteVisualCharge = Mathf.MoveTowards(m_remoteVisualCharge, 1f, Time.deltaTime / 3.2f);
                }
                else
                {
                    m_remoteVisualCharge = Mathf.MoveTowards(m_remoteVisualCharge, 0f, Time.deltaTime * 6f);
                }
                charge = m_remoteVisualCharge;
            }

            // Below 1% charge counts as idle: a dim fixed light and no arc.
            if (charge > 0.01f)
            {
                if (CrownLight != null)
                {
                    CrownLight.intensity = Mathf.Lerp(0.75f, 3.2f, charge);
                    CrownLight.range = Mathf.Lerp(2f, 4.8f, charge);
                    // Switches to a near-white tint only once charge is effectively full.
                    CrownLight.color = charge >= 0.995f ? new Color(0.85f, 0.98f, 1f, 1f) : new Color(0.35f, 0.8f, 1f, 1f);
                }
                if (m_arcRenderer != null)
                {
                    m_arcRenderer.enabled = true;
                    float arcWidth = Mathf.Lerp(0.018f, 0.055f, charge);
                    m_arcRenderer.startWidth = arcWidth;
                    m_arcRenderer.endWidth = arcWidth;
                    // Places 8 points across 0.22 units, with the ends pinned at height zero. The
                    // inner points jitter every frame, with height scaled by 0.5 + charge, up to
                    // ±0.0675 at full charge.
                    for (int i = 0; i < 8; i++)
                    {
                        float t = i / 7f;
                        float x = Mathf.Lerp(-0.11f, 0.11f, t);
                        float y = (i == 0 || i == 7) ? 0f : Random.Range(-0.045f, 0.045f) * (0.5f + charge);
                        m_arcRenderer.SetPosition(i, new Vector3(x, y, Random.Range(-0.03f, 0.03f)));
                    }
                }
            }
            else
            {
                if (CrownLight != null)
                {
                    CrownLight.intensity = 0.65f;
                    CrownLight.range = 2f;
                }
                if (m_arcRenderer != null)
                {
                    m_arcRenderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Destroying a null reference does nothing, so this is harmless when Start built no arc.
        /// </summary>
        private void OnDestroy()
        {
            // The arc's own material copy goes with the visual.
            UnityEngine.Object.Destroy(m_arcMat);
        }
    }
}
