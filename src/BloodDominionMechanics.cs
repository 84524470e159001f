/*
 * Two components drive a blood-magic spell that temporarily tames non-boss creatures.
 * BloodDominionMinion tames a creature, turns off its aggression and makes it follow the caster.
 * It shows a spinning crimson halo and light, then reverts the creature when its time runs out.
 * The owner keeps a local Time.time deadline and also writes a world-time deadline to the ZDO key
 * "cwp_dom_until"; non-owners enter a display-only mode through SyncFromRemoteZDO and poll that
 * key every frame. BloodDominionCaptureCloudZone is a cloud that lasts about 1.45 s; on the owning
 * instance it keeps searching its sphere and passes the first chosen target to
 * MagicStavesModule.RegisterDominatedMinion. Both rely on MagicStavesModule for world time,
 * materials and light bursts, and minions join the shared MagicStavesModule.s_allActiveDominions
 * list.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using GUIFramework;

namespace NewDualAxesMod
{
    /// <summary>
    /// Temporary dominance of non-boss enemies: friendly AI + crimson aura (see MagicStavesModule).
    /// </summary>
    public class BloodDominionMinion : MonoBehaviour
    {
        private Character m_char;
        private MonsterAI m_monsterAI;
        private Player m_caster;
        /// <summary>
        /// Local deadline in Time.time seconds; Update checks it only when the instance is not in
        /// remote display mode.
        /// </summary>
        private float m_expireTime;
        /// <summary>
        /// Deadline in world seconds: the owner writes it to the ZDO, and in remote mode Update
        /// reloads it every frame.
        /// </summary>
        private float m_remoteWorldExpire;
        /// <summary>
        /// True only after SyncFromRemoteZDO: the creature is shown as dominated but never tamed or
        /// released here.
        /// </summary>
        private bool m_isRemoteVisual;
        /// <summary>
        /// Read only on the first activation, and ReleaseDominion leaves a creature tamed when this
        /// is true.
        /// </summary>
        private bool m_wasOriginallyTamed;
        private GameObject m_haloRoot;
        private LineRenderer m_haloRing;
        /// <summary>
        /// This material copy belongs to this halo alone and is destroyed in CleanupHalo.
        /// </summary>
        private Material m_haloMat;

        public bool IsActiveDominion { get; private set; }

        public Character TargetCharacter => m_char;

        /// <summary>
        /// Uses the clock that matches the mode and floors the result at zero; e.g. world expire
        /// 100 at world time 97.5 gives 2.5.
        /// </summary>
        public float RemainingSeconds =>
            !IsActiveDominion
                ? 0f
                : m_isRemoteVisual
                    ? Mathf.Max(0f, m_remoteWorldExpire - (float)MagicStavesModule.GetWorldTimeSeconds())
                    : Mathf.Max(0f, m_expireTime - Time.time);

        /// <summary>
        /// Starts a dominion and reads the Character and MonsterAI it needs; a call on an object
        /// without a Character does nothing.
        /// </summary>
        public void BeginDominion(Player caster, float durationSeconds)
        {
            m_char = GetComponent<Character>();
            m_monsterAI = GetComponent<MonsterAI>();
            if (m_char == null)
            {
                return;
            }

            // Reading the flag again while the dominion is active would see the tamed state this
            // dominion set. The creature would then count as originally tamed and never be
            // released.
            if (!IsActiveDominion)
            {
                m_wasOriginallyTamed = m_char.IsTamed();
            }

            m_isRemoteVisual = false;
            m_caster = caster;
            m_expireTime = Time.time + durationSeconds;
            // Both deadlines come from the same duration; e.g. 30 s at Time.time 10 gives
            // m_expireTime 40.
            m_remoteWorldExpire = (float)MagicStavesModule.GetWorldTimeSeconds() + durationSeconds;
            IsActiveDominion = true;

            // The Contains check keeps the shared list free of duplicates across Begin, Refresh
            // and Sync.
            if (!MagicStavesModule.s_allActiveDominions.Contains(this))
            {
                MagicStavesModule.s_allActiveDominions.Add(this);
            }

            ApplyFriendlyDominionState();
            EnsureOverheadCrimsonHalo();
        }

        /// <summary>
        /// Same as BeginDominion, but it keeps the components and the original tamed flag from that
        /// first call. Without that earlier call m_char is null, so no taming and no halo happen.
        /// </summary>
        public void RefreshDominion(Player caster, float durationSeconds)
        {
            m_isRemoteVisual = false;
            m_caster = caster;
            m_expireTime = Time.time + durationSeconds;
            m_remoteWorldExpire = (float)MagicStavesModule.GetWorldTimeSeconds() + durationSeconds;
            IsActiveDominion = true;

            if (!MagicStavesModule.s_allActiveDominions.Contains(this))
            {
                MagicStavesModule.s_allActiveDominions.Add(this);
            }

            ApplyFriendlyDominionState();
            EnsureOverheadCrimsonHalo();
        }

        /// <summary>
        /// Display-only mode for instances that see the ZDO value: no taming and no AI changes, and
        /// Update takes the deadline from the ZDO.
        /// </summary>
        public void SyncFromRemoteZDO(float untilWorldTime)
        {
            m_char = GetComponent<Character>();
            if (m_char == null || m_char.IsDead())
            {
                return;
            }

            m_isRemoteVisual = true;
            m_remoteWorldExpire = untilWorldTime;
            IsActiveDominion = true;

            if (!MagicStavesModule.s_allActiveDominions.Contains(this))
            {
                MagicStavesModule.s_allActiveDominions.Add(this);
            }

            EnsureOverheadCrimsonHalo();
        }

        /// <summary>
        /// Called only from BeginDominion and RefreshDominion, after m_remoteWorldExpire is set, so
        /// the deadline written here is current.
        /// </summary>
        private void ApplyFriendlyDominionState()
        {
            if (m_char == null || m_char.IsDead())
            {
                return;
            }

            ZNetView nv = m_char.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // Ownership is claimed before the ZDO writes so that this instance makes them.
                nv.ClaimOwnership();
                if (nv.GetZDO() != null)
                {
                    nv.GetZDO().Set(ZDOVars.s_tamed, true);
                    nv.GetZDO().Set("cwp_dom_until", m_remoteWorldExpire);
                }
            }

            m_char.SetTamed(true);

            if (m_monsterAI != null)
            {
                // Clears damage aggravation and player hunting so the creature stops fighting; it
                // follows only when a caster is known.
                m_monsterAI.SetAggravated(false, BaseAI.AggravatedReason.Damage);
                m_monsterAI.SetHuntPlayer(false);
                if (m_caster != null)
                {
                    m_monsterAI.SetFollowTarget(m_caster.gameObject);
                }
            }
        }

        /// <summary>
        /// Builds the halo at most once: a halo that already exists makes this return.
        /// </summary>
        private void EnsureOverheadCrimsonHalo()
        {
            if (m_haloRoot != null || m_char == null)
            {
                return;
            }

            m_haloRoot = new GameObject("BloodDominionHalo");
            m_haloRoot.transform.SetParent(transform, false);
            // Sits just above the creature but at least 1.4 m up; e.g. height 2 gives 2.35.
            float h = Mathf.Max(1.4f, m_char.GetHeight() + 0.35f);
            m_haloRoot.transform.localPosition = new Vector3(0f, h, 0f);

            // A copy lets the color be set without changing the shared additive material.
            Material haloMat = new Material(MagicStavesModule.GetAdditiveFxMaterial());
            m_haloMat = haloMat;
            Color c = new Color(1.0f, 0.14f, 0.20f, 0.9f);
            haloMat.color = c;
            // Both common tint property names are set, each only if the shader has it.
            if (haloMat.HasProperty("_Color"))
            {
                haloMat.SetColor("_Color", c);
            }

            if (haloMat.HasProperty("_TintColor"))
            {
                haloMat.SetColor("_TintColor", c);
            }

            m_haloRing = m_haloRoot.AddComponent<LineRenderer>();
            m_haloRing.useWorldSpace = false;
            m_haloRing.loop = true;
            m_haloRing.positionCount = 24;
            m_haloRing.startWidth = 0.055f;
            m_haloRing.endWidth = 0.055f;
            m_haloRing.material = haloMat;
            m_haloRing.startColor = c;
            m_haloRing.endColor = c;
            // Ring radius is 0.75 of the character radius, clamped to 0.32–0.85; e.g. radius 0.6
            // gives 0.45, radius 2 gives 0.85.
            float r = Mathf.Clamp(m_char.GetRadius() * 0.75f, 0.32f, 0.85f);
            for (int i = 0; i < 24; i++)
            {
                float a = (i / 24f) * Mathf.PI * 2f;
                // The 24 points lie 15° apart, and sin(3a)*0.04 adds three small vertical waves
                // around the closed loop.
                m_haloRing.SetPosition(i, new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a * 3f) * 0.04f, Mathf.Sin(a) * r));
            }

            Light halo = m_haloRoot.AddComponent<Light>();
            halo.type = LightType.Point;
            halo.color = new Color(1f, 0.12f, 0.18f, 1f);
            halo.range = 3.0f;
            halo.intensity = 0.9f;
            halo.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (!IsActiveDominion)
            {
                return;
            }

            // A dead or missing creature only loses its halo and flag; ReleaseDominion is not
            // called, so nothing is untamed.
            if (m_char == null || m_char.IsDead())
            {
                CleanupHalo();
                IsActiveDominion = false;
                return;
            }

            if (m_haloRoot != null)
            {
                // Spins the halo at 110° per second about its local up axis.
                m_haloRoot.transform.Rotate(0f, 110f * Time.deltaTime, 0f, Space.Self);
            }

            // Reading the ZDO each frame lets an owner's refresh extend the halo, and its release
            // (which writes 0) ends it.
            if (m_isRemoteVisual)
            {
                ZNetView nv = m_char.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO() != null)
                {
                    // A missing key reads as 0, which ends the display on this frame.
                    m_remoteWorldExpire = nv.GetZDO().GetFloat("cwp_dom_until", 0f);
                }

                if ((float)MagicStavesModule.GetWorldTimeSeconds() >= m_remoteWorldExpire)
                {
                    IsActiveDominion = false;
                    CleanupHalo();
                }

                return;
            }

            // Owner path: expiry goes through the full release, which also reverts taming.
            if (Time.time >= m_expireTime)
            {
                ReleaseDominion();
            }
        }

        /// <summary>
        /// The flag check makes repeat calls do nothing; IsActiveDominion is cleared before any
        /// work.
        /// </summary>
        public void ReleaseDominion()
        {
            if (!IsActiveDominion)
            {
                return;
            }

            IsActiveDominion = false;

            CleanupHalo();

            // Taming is reverted only if the creature was wild before and is still alive.
            if (m_char != null && !m_char.IsDead() && !m_wasOriginallyTamed)
            {
                ZNetView nv = m_char.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                }

                m_char.SetTamed(false);
                if (nv != null && nv.IsValid() && nv.GetZDO() != null)
                {
                    nv.GetZDO().Set(ZDOVars.s_tamed, false);
                    // Writing 0 makes remote instances end their halo on their next Update.
                    nv.GetZDO().Set("cwp_dom_until", 0f);
                }

                if (m_monsterAI != null)
                {
                    m_monsterAI.SetFollowTarget(null);
                    // Marks it aggravated again so it turns hostile once released.
                    m_monsterAI.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                }

                // Orange flash at the creature marks the moment it breaks free.
                MagicStavesModule.SpawnImpactBurstLight(
                    m_char.GetCenterPoint(),
                    new Color(0.9f, 0.25f, 0.1f, 1f),
                    4f,
                    1.5f,
                    0.3f);
            }
        }

        /// <summary>
        /// Called from Update, ReleaseDominion and OnDestroy; the root is set to null so later
        /// calls skip destroying it again.
        /// </summary>
        private void CleanupHalo()
        {
            // The ring's own material copy goes with the halo.
            UnityEngine.Object.Destroy(m_haloMat);
            if (m_haloRoot != null)
            {
                UnityEngine.Object.Destroy(m_haloRoot);
                m_haloRoot = null;
            }
        }

        /// <summary>
        /// Removes only the visuals; taming and the ZDO state are left as they are.
        /// </summary>
        private void OnDestroy()
        {
            CleanupHalo();
        }
    }

    /// <summary>
    /// Blood Dominion capture zone; stay inside to keep capturing.
    /// </summary>
    public class BloodDominionCaptureCloudZone : MonoBehaviour
    {
        /// <summary>~1.45s continuous capture: stay inside the ~1.425m radius zone.</summary>
        private const float CloudDuration = 1.45f;

        /// <summary>
        /// Radius of the OverlapSphere used in TryCaptureTargetInCloud.
        /// </summary>
        private const float CloudRadius = 1.425f;
        private ZNetView m_nview;
        private bool m_visualsBuilt;
        private Player m_caster;
        /// <summary>
        /// Init clamps this to at least 1 before it is passed on for the capture.
        /// </summary>
        private int m_quality = 1;
        /// <summary>
        /// Cleared after one capture or one boss refusal, so each cloud acts on at most one
        /// creature.
        /// </summary>
        private bool m_canCapture;
        private HitData m_baseHit;
        private float m_elapsed;
        private int m_charMask;
        private ParticleSystem m_mistPs;
        private bool m_stoppedMist;
        private Light m_light;

        /// <summary>
        /// Instances that don't own the network view build the explosion and mist here. The owner
        /// builds them in Init, passing true as the last flag instead of false.
        /// </summary>
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                BloodDominionProjectile.SpawnBloodImpactExplosion(transform.position + Vector3.up * 0.25f, transform.position, false);
                BuildBloodCloudVisuals();
            }
        }

        /// <summary>
        /// Sets up the capturing side and tries a capture at once, so a creature already inside is
        /// caught without waiting a frame.
        /// </summary>
        public void Init(Player caster, int quality, bool canCapture, HitData baseHit, Vector3 hitPt)
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }

            m_caster = caster;
            m_quality = Mathf.Max(1, quality);
            m_canCapture = canCapture;
            m_baseHit = baseHit;
            // Layers that cover character bodies and hitboxes, so the overlap query finds
            // creatures.
            m_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");

            BloodDominionProjectile.SpawnBloodImpactExplosion(hitPt, transform.position, true);
            BuildBloodCloudVisuals();
            if (m_canCapture)
            {
                TryCaptureTargetInCloud();
            }
        }

        private void BuildBloodCloudVisuals()
        {
            // Both Awake and Init can reach this, and the flag stops a second mist and light.
            if (m_visualsBuilt)
            {
                return;
            }

            m_visualsBuilt = true;

            GameObject partObj = new GameObject("BloodMistParticles");
            partObj.transform.SetParent(transform, false);
            partObj.transform.localPosition = new Vector3(0f, 0.25f, 0f);
            m_mistPs = partObj.AddComponent<ParticleSystem>();
            // The system is stopped and cleared while it is set up, then started by Play at the
            // end.
            m_mistPs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = m_mistPs.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space lets puffs stay where they were emitted, even when the mist is later
            // unparented.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.65f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.05f, 1.65f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.78f, 0.05f, 0.11f, 0.28f),
                new Color(0.95f, 0.12f, 0.18f, 0.4f));
            main.maxParticles = 36;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
            ParticleSystem.EmissionModule em = m_mistPs.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(20f);
            ParticleSystem.ShapeModule shape = m_mistPs.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.14f;
            shape.radiusThickness = 1f;
            // Rotating the circle 90° on X lays the emitter flat around the cloud.
            shape.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = m_mistPs.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha rises to 0.38 at a quarter of each puff's life, then fades to 0 by its end.
            g.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.92f, 0.1f, 0.16f), 0f),
                    new GradientColorKey(new Color(0.58f, 0.03f, 0.07f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.38f, 0.25f),
                    new GradientAlphaKey(0.22f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = new ParticleSystem.MinMaxGradient(g);
            ParticleSystemRenderer rend = partObj.GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                rend.sharedMaterial = MagicStavesModule.GetSoftSmokeParticleMaterial();
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                rend.sortMode = ParticleSystemSortMode.Distance;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }

            m_mistPs.Play();

            m_light = gameObject.AddComponent<Light>();
            m_light.type = LightType.Point;
            m_light.color = new Color(1f, 0.1f, 0.18f, 1f);
            m_light.range = 3.135f;
            m_light.intensity = 1.35f;
            m_light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Unparented mist is kept 1.2 s so emitted puffs fade out rather than vanish with the
        /// cloud.
        /// </summary>
        private void OnDestroy()
        {
            if (m_mistPs != null)
            {
                m_mistPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                m_mistPs.transform.SetParent(null, true);
                Destroy(m_mistPs.gameObject, 1.2f);
                m_mistPs = null;
            }
        }

        private void Update()
        {
            // Timeline: emission stops at 1 s, the light fades over the last 0.55 s, and the cloud
            // is destroyed at 1.45 s.
            m_elapsed += Time.deltaTime;
            if (!m_stoppedMist && m_elapsed >= 1f)
            {
                m_stoppedMist = true;
                if (m_mistPs != null)
                {
                    m_mistPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }

            if (m_elapsed >= CloudDuration)
            {
                if (m_mistPs != null)
                {
                    m_mistPs.transform.SetParent(null, true);
                    Destroy(m_mistPs.gameObject, 1.2f);
                    m_mistPs = null;
                }

                MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                return;
            }

            if (m_light != null)
            {
                // e.g. elapsed 1.2 gives 0.25/0.55 ≈ 0.45, so intensity ≈ 0.61; before 0.9 s the
                // fade stays 1.
                float fade = Mathf.Clamp01((CloudDuration - m_elapsed) / 0.55f);
                m_light.intensity = 1.35f * fade;
            }

            // Only the owner, or an instance without a valid view, searches for targets, so just
            // one instance decides.
            if (m_canCapture && (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()))
            {
                TryCaptureTargetInCloud();
            }
        }

        /// <summary>
        /// Picks the closest eligible non-boss creature and prefers those that are not already
        /// dominated.
        /// </summary>
        private void TryCaptureTargetInCloud()
        {
            if (!m_canCapture || m_caster == null || m_caster.IsDead())
            {
                return;
            }

            Collider[] hits = Physics.OverlapSphere(transform.position, CloudRadius, m_charMask, QueryTriggerInteraction.Collide);
            Character best = null;
            float bestSq = float.MaxValue;
            Character bossIgnored = null;
            for (int i = 0; i < hits.Length; i++)
            {
                Character c = hits[i].GetComponentInParent<Character>();
                // The caster, every player and dead characters never count as candidates.
                if (c == null || c == m_caster || c.IsPlayer() || c.IsDead())
                {
                    continue;
                }

                BloodDominionMinion dom = c.GetComponent<BloodDominionMinion>();
                bool activeDom = dom != null && dom.IsActiveDominion;
                // Already dominated creatures stay candidates even when BaseAI.IsEnemy no longer
                // reports them as enemies.
                if (!activeDom && !BaseAI.IsEnemy(m_caster, c))
                {
                    continue;
                }

                // Bosses are never chosen; the last one found is kept for the refusal below.
                if (c.IsBoss())
                {
                    bossIgnored = c;
                    continue;
                }

                float sq = (c.transform.position - transform.position).sqrMagnitude;
                if (activeDom)
                {
                    // Adding 100 (10 m squared) puts dominated creatures far behind others, whose
                    // squared distance inside the 1.425 m sphere is usually about 2.03 or less.
                    sq += 100f;
                }

                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = c;
                }
            }

            if (best != null)
            {
                // The flag is cleared first, so later Update calls stop searching.
                m_canCapture = false;
                MagicStavesModule.RegisterDominatedMinion(m_caster, best, m_quality);
                m_caster.RaiseSkill(Skills.SkillType.BloodMagic, 1.5f);
                MagicStavesModule.SpawnImpactBurstLight(
                    best.GetCenterPoint(),
                    new Color(1f, 0.10f, 0.16f, 1f),
                    5f,
                    2f,
                    0.4f);
                return;
            }

            // Reached only when there is no other candidate: the boss gets the immunity message
            // and a copy of the base hit, aimed from the cloud center toward it.
            if (bossIgnored != null)
            {
                m_canCapture = false;
                m_caster.Message(MessageHud.MessageType.Center, "$msg_bf_boss_immune");
                if (m_baseHit != null)
                {
                    HitData bossHit = m_baseHit.Clone();
                    bossHit.m_point = bossIgnored.GetCenterPoint();
                    bossHit.m_dir = (bossIgnored.transform.position - transform.position).normalized;
                    bossIgnored.Damage(bossHit);
                }
            }
        }
    }
}
