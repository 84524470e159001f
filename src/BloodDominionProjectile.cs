/*
 * Runs a networked blood bolt that flies straight and, each frame, sweeps a sphere ahead of itself
 * until it meets the nearest character or solid surface. Setup sets the direction, speed, base hit
 * and item quality. The visuals are built once, from Awake or from Setup, whichever runs first
 * with a usable view. Only the owning peer, or a bolt with no valid view, runs the flight in
 * Update. On a character hit, a player-owned bolt hands a non-boss target to
 * RegisterDominatedMinion; bosses and bolts without a player owner take damage instead. Each
 * impact leaves a capture cloud and a burst light, and then the bolt is destroyed.
 */
using System;
using System.Linq;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace NewDualAxesMod
{
    public class BloodDominionProjectile : MonoBehaviour, IProjectile
    {
        /// <summary>
        /// Looked up in Awake, and again in Setup if it is still null. When the view is valid but
        /// not owned locally, Update does nothing.
        /// </summary>
        private ZNetView m_nview;
        /// <summary>
        /// Both Awake and Setup call BuildBloodBoltVisuals, so this flag keeps the sphere, trail
        /// and light from being added twice.
        /// </summary>
        private bool m_visualsBuilt;
        /// <summary>
        /// The bolt's own tinted copy of the additive material, freed in OnDestroy.
        /// </summary>
        private Material m_boltMat;
        private Character m_owner;
        private Vector3 m_vel;
        private HitData m_baseHit;
        /// <summary>
        /// Item quality, at least 1. It is passed on to minion registration and to the capture
        /// cloud.
        /// </summary>
        private int m_quality = 1;
        /// <summary>
        /// Seconds flown so far. The bolt is removed once this reaches 2.2.
        /// </summary>
        private float m_life;
        /// <summary>
        /// Layers the sphere cast sweeps: world geometry plus the character and hitbox layers
        /// listed in Setup.
        /// </summary>
        private int m_hitMask;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null && m_nview.IsValid())
            {
                BuildBloodBoltVisuals();
            }
        }

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }

            m_owner = owner;
            // Players fire where they look, whatever velocity was passed. Other casters use the
            // velocity direction, or the object's forward axis when the squared velocity is 0.01
            // or less.
            Vector3 dir = (owner is Player) ? owner.GetLookDir() : (velocity.sqrMagnitude > 0.01f ? velocity.normalized : transform.forward);
            // Speed has a floor of 26: a velocity of length 20 flies at 26, and one of length 40
            // keeps 40. At 26 units per second over the 2.2 s life, the bolt reaches about 57
            // units.
            m_vel = dir * Mathf.Max(26f, velocity.magnitude);
            m_baseHit = hitData;
            m_quality = item != null ? Mathf.Max(1, item.m_quality) : 1;
            // Facing the flight direction lines the stretched orb up with its path.
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

            m_hitMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character", "character_net", "character_ghost", "hitbox", "character_noenv");
            // Builds the visuals here too, for bolts whose Awake found no valid view.
            BuildBloodBoltVisuals();
        }

        public string GetTooltipString(int itemQuality)
        {
            // Falls back to 30 s base and 15 s per level when the config entries do not exist.
            float baseSec = MagicStavesModule.BlackForestBaseCharmSeconds != null ? MagicStavesModule.BlackForestBaseCharmSeconds.Value : 30f;
            float perLvl = MagicStavesModule.BlackForestExtraCharmPerLevel != null ? MagicStavesModule.BlackForestExtraCharmPerLevel.Value : 15f;
            // Quality 1 gives the base time. Quality 3 gives 30 + 15 × 2 = 60 s with the defaults.
            float totalSec = baseSec + (perLvl * (Mathf.Max(1, itemQuality) - 1));
            // The ally count caps at 4: quality 3 shows 3, and quality 6 shows 4.
            int maxMinions = Mathf.Clamp(itemQuality, 1, 4);

            // The same text in Russian when that language is selected.
            if (MagicStavesModule.IsRussianLanguageSelected())
            {
                return string.Format("\n<color=#ff5566>Подчинение: {0:F0} сек. (макс. союзников: {1})</color>", totalSec, maxMinions);
            }
            else
            {
                return string.Format("\n<color=#ff5566>Dominion: {0:F0} s (max allies: {1})</color>", totalSec, maxMinions);
            }
        }

        private void BuildBloodBoltVisuals()
        {
            if (m_visualsBuilt) return;
            m_visualsBuilt = true;

            // A copy, so tinting it leaves the shared additive material unchanged for everything
            // else that uses it.
            Material boltMat = new Material(MagicStavesModule.GetAdditiveFxMaterial());
            m_boltMat = boltMat;
            Color red = new Color(1f, 0.12f, 0.18f, 0.92f);
            boltMat.color = red;
            // Sets each colour property the shader exposes, in addition to Material.color.
            if (boltMat.HasProperty("_Color")) boltMat.SetColor("_Color", red);
            if (boltMat.HasProperty("_TintColor")) boltMat.SetColor("_TintColor", red);

            // Core orb body
            GameObject pill = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider pillCol = pill.GetComponent<Collider>();
            // A primitive is created on the Default layer, which m_hitMask includes. If this
            // collider stayed, the sweep could report the bolt's own sphere.
            if (pillCol != null) Destroy(pillCol);
            pill.transform.SetParent(transform, false);
            // Stretched along local z, which after Setup's rotation is the flight direction.
            pill.transform.localScale = new Vector3(0.24f, 0.24f, 0.42f);
            MeshRenderer pmr = pill.GetComponent<MeshRenderer>();
            pmr.sharedMaterial = boltMat;
            pmr.shadowCastingMode = ShadowCastingMode.Off;

            // Velocity trailing stream
            TrailRenderer trail = gameObject.AddComponent<TrailRenderer>();
            // The trail lasts 0.28 s and narrows from 0.24 to zero while fading to transparent
            // dark red.
            trail.time = 0.28f;
            trail.startWidth = 0.24f;
            trail.endWidth = 0f;
            trail.material = boltMat;
            trail.startColor = new Color(1f, 0.15f, 0.2f, 0.9f);
            trail.endColor = new Color(0.45f, 0.02f, 0.06f, 0f);

            // Blood Dominion Glow
            Light bloodLight = gameObject.AddComponent<Light>();
            bloodLight.type = LightType.Point;
            bloodLight.color = new Color(1f, 0.12f, 0.18f, 1.0f);
            bloodLight.range = 4.5f;
            bloodLight.intensity = 1.4f;
            bloodLight.shadows = LightShadows.None;
        }

        private void OnDestroy()
        {
            // The bolt's own material copy goes with it.
            UnityEngine.Object.Destroy(m_boltMat);
        }

        private void Update()
        {
            // Non-owners skip everything, so one peer moves the bolt and applies its hits. Objects
            // without a valid view run locally.
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;

            float dt = Time.deltaTime;
            m_life += dt;
            // On timeout the bolt is removed with no cloud and no light.
            if (m_life >= 2.2f)
            {
                MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                return;
            }

            Vector3 fromPos = transform.position;
            Vector3 endPos = fromPos + m_vel * dt;

            Vector3 delta = endPos - fromPos;
            float distance = delta.magnitude;
            // A zero-length step, for example when dt is 0, skips the sweep and leaves the
            // position unchanged.
            if (distance > 0.0001f)
            {
                // Radius 0.28 with triggers included. The results are not ordered, so the loop
                // below keeps the nearest. A collider the sphere already overlaps at the start
                // reports distance 0 and a zero point, so the bolt's position stands in for it.
                RaycastHit[] hits = Physics.SphereCastAll(fromPos, 0.28f, delta.normalized, distance, m_hitMask, QueryTriggerInteraction.Collide);
                float closest = float.MaxValue;
                Character hitChar = null;
                Vector3 impactPos = endPos;
                bool isStaticHit = false;

                for (int i = 0; i < hits.Length; i++)
                {
                    Collider c = hits[i].collider;
                    if (c == null) continue;
                    Character candidateChar = c.GetComponentInParent<Character>();
                    if (candidateChar != null)
                    {
                        // The caster and dead characters neither stop the bolt nor take its
                        // effect. The loop keeps looking past them.
                        if (candidateChar == m_owner || candidateChar.IsDead()) continue;
                        if (hits[i].distance < closest)
                        {
                            closest = hits[i].distance;
                            hitChar = candidateChar;
                            // A later candidate replaces the current one only when it is strictly
                            // nearer, so on a tie the earlier entry in the array wins.
                            impactPos = hits[i].distance > 0f ? hits[i].point : fromPos;
                            isStaticHit = false;
                        }
                    }
                    else if (!c.isTrigger)
                    {
                        // Only solid colliders without a Character count as walls. Triggers that
                        // have no Character are passed through.
                        if (hits[i].distance < closest)
                        {
                            closest = hits[i].distance;
                            hitChar = null;
                            impactPos = hits[i].distance > 0f ? hits[i].point : fromPos;
                            isStaticHit = true;
                        }
                    }
                }

                // At most one of hitChar and isStaticHit is set, decided by whichever qualifying
                // collider was nearest.
                if (hitChar != null)
                {
                    Player pOwner = m_owner as Player;
                    bool captured = false;
                    // Bosses cannot be dominated, and a bolt without a player owner has no one to
                    // serve, so both cases take plain damage. Only a player owner gets the
                    // immunity message.
                    if (hitChar.IsBoss() || pOwner == null)
                    {
                        if (pOwner != null && hitChar.IsBoss())
                        {
                            pOwner.Message(MessageHud.MessageType.Center, "$msg_bf_boss_immune");
                        }
                        // Without a base hit no damage is dealt here, and the target is left to
                        // the cloud.
                        if (m_baseHit != null)
                        {
                            // The clone takes this impact's point and direction, so the stored
                            // base hit stays as it was for the cloud.
                            HitData bossDmgHit = m_baseHit.Clone();
                            bossDmgHit.m_point = impactPos;
                            bossDmgHit.m_dir = m_vel.normalized;
                            hitChar.Damage(bossDmgHit);
                        }
                    }
                    else
                    {
                        // A non-boss target with a player owner is handed to the module together
                        // with the item quality.
                        MagicStavesModule.RegisterDominatedMinion(pOwner, hitChar, m_quality);
                        captured = true;
                    }

                    // The cloud is told it may still capture only if this hit did not capture. A
                    // boss hit passes true; a successful domination passes false.
                    SpawnCaptureCloud(impactPos, !captured);

                    if (m_owner != null)
                    {
                        // Each character hit raises the skill by 1.5. Walls and timeouts raise
                        // nothing.
                        m_owner.RaiseSkill(Skills.SkillType.BloodMagic, 1.5f);
                    }

                    MagicStavesModule.SpawnImpactBurstLight(hitChar.GetCenterPoint(), new Color(1f, 0.1f, 0.16f, 1.0f), 5.0f, 2.0f, 0.4f);
                    MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                    return;
                }
                else if (isStaticHit)
                {
                    // A wall hit always leaves a cloud that can still capture.
                    SpawnCaptureCloud(impactPos, true);
                    MagicStavesModule.SpawnImpactBurstLight(impactPos, new Color(1f, 0.12f, 0.18f, 1.0f), 4.0f, 1.6f, 0.3f);
                    MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                    return;
                }
            }

            // Reached only when nothing stopped the bolt this frame.
            transform.position = endPos;
        }

        private void SpawnCaptureCloud(Vector3 hitPos, bool canStillCaptureTarget)
        {
            // The unadjusted hit point goes to the cloud as its reveal anchor. Only the spawn
            // position is moved onto the ground.
            Vector3 revealAnchor = hitPos;
            // Settle cloud fully onto ground
            Vector3 groundPos = hitPos;
            RaycastHit capGroundHit;
            int capGroundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // Casts down from 1.2 above the hit over a length of 3.5, so ground between 1.2 above
            // and 2.3 below the hit is found, and the cloud sits 0.12 above it. Otherwise the
            // cloud spawns at the hit point itself.
            if (Physics.Raycast(hitPos + (Vector3.up * 1.2f), Vector3.down, out capGroundHit, 3.5f, capGroundMask, QueryTriggerInteraction.Ignore))
            {
                groundPos = capGroundHit.point + (Vector3.up * 0.12f);
            }

            GameObject cloudObj;
            // Uses the module's prefab when it exists. Otherwise it builds a bare object carrying
            // only the zone component.
            if (MagicStavesModule.s_bloodDominionCloudPrefab != null)
            {
                cloudObj = UnityEngine.Object.Instantiate(MagicStavesModule.s_bloodDominionCloudPrefab, groundPos, Quaternion.identity);
            }
            else
            {
                cloudObj = new GameObject("BloodDominionCaptureCloud");
                cloudObj.transform.position = groundPos;
                cloudObj.AddComponent<BloodDominionCaptureCloudZone>();
            }

            BloodDominionCaptureCloudZone cloudZone = cloudObj.GetComponent<BloodDominionCaptureCloudZone>();
            if (cloudZone != null)
            {
                // m_owner as Player is null for non-player casters. Quality and the base hit pass
                // through unchanged.
                cloudZone.Init(m_owner as Player, m_quality, canStillCaptureTarget, m_baseHit, revealAnchor);
            }
        }

        /// <summary>
        /// Spawns a one-shot blood splash: the vanilla blood hit effects when requested and
        /// present, a burst light, and then streak and mist particle bursts under one root object.
        /// </summary>
        internal static void SpawnBloodImpactExplosion(Vector3 hitPos, Vector3 groundPos, bool spawnNetworkedEffectList)
        {
            if (spawnNetworkedEffectList && MagicStavesModule.s_vanillaBloodHitEffects != null && MagicStavesModule.s_vanillaBloodHitEffects.HasEffects())
            {
                MagicStavesModule.s_vanillaBloodHitEffects.Create(hitPos, Quaternion.identity, null, 0.9f, -1, default(ZDOID));
            }

            MagicStavesModule.SpawnImpactBurstLight(hitPos + (Vector3.up * 0.25f), new Color(0.92f, 0.05f, 0.12f, 1.0f), 4.6f, 2.0f, 0.3f);

            GameObject splashRoot = new GameObject("BloodDominionSplashFX");
            splashRoot.transform.position = hitPos;

            // Precise streaks
            Material streakMat = MagicStavesModule.GetBloodRainParticleMaterial();
            Material mistMat = MagicStavesModule.GetSoftSmokeParticleMaterial();

            ParticleSystem sputterPs = splashRoot.AddComponent<ParticleSystem>();
            // Stopped and cleared right after AddComponent, because Unity does not allow
            // main.duration to change while a system is playing.
            sputterPs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = sputterPs.main;
            main.loop = false;
            main.playOnAwake = false;
            // World space leaves each particle where it was emitted rather than moving it with the
            // root.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.duration = 0.65f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.30f, 0.62f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.2f, 5.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.22f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.65f, 0.02f, 0.06f, 0.88f),
                new Color(0.92f, 0.08f, 0.14f, 0.96f)
            );
            main.maxParticles = 48;
            // Strong gravity makes the streaks drop fast, like flung droplets.
            main.gravityModifier = 1.55f;

            var em = sputterPs.emission;
            em.rateOverTime = 0f;
            // All 34 streaks come out in one burst at time zero, and nothing more is emitted after
            // that.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 34) });

            var shape = sputterPs.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.16f;

            var col = sputterPs.colorOverLifetime;
            col.enabled = true;
            Gradient sputterGradient = new Gradient();
            sputterGradient.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(0.92f, 0.08f, 0.14f), 0.0f),
                    new GradientColorKey(new Color(0.68f, 0.03f, 0.07f), 0.55f),
                    new GradientColorKey(new Color(0.38f, 0.01f, 0.03f), 1.0f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.8f, 0.6f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            col.color = new ParticleSystem.MinMaxGradient(sputterGradient);

            ParticleSystemRenderer sputterRend = splashRoot.GetComponent<ParticleSystemRenderer>();
            if (sputterRend != null)
            {
                sputterRend.sharedMaterial = streakMat;
                // Stretch mode draws each particle lengthened along its motion, scaled by
                // lengthScale plus velocityScale times its speed.
                sputterRend.renderMode = ParticleSystemRenderMode.Stretch;
                sputterRend.lengthScale = 2.2f;
                sputterRend.velocityScale = 0.055f;
                sputterRend.shadowCastingMode = ShadowCastingMode.Off;
                sputterRend.receiveShadows = false;
            }
            sputterPs.Play();

            GameObject mistObj = new GameObject("BloodSplashMistBurst");
            mistObj.transform.SetParent(splashRoot.transform, false);
            // The mist sits halfway between the hit and a point 0.25 above the ground point. When
            // the two points coincide, it ends up 0.125 above the hit.
            mistObj.transform.position = Vector3.Lerp(hitPos, groundPos + (Vector3.up * 0.25f), 0.5f);

            ParticleSystem mistPs = mistObj.AddComponent<ParticleSystem>();
            mistPs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mistMain = mistPs.main;
            mistMain.loop = false;
            mistMain.playOnAwake = false;
            mistMain.simulationSpace = ParticleSystemSimulationSpace.World;
            mistMain.duration = 0.6f;
            mistMain.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
            mistMain.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
            mistMain.startSize = new ParticleSystem.MinMaxCurve(0.55f, 1.05f);
            mistMain.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            mistMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.58f, 0.02f, 0.06f, 0.55f),
                new Color(0.82f, 0.06f, 0.12f, 0.72f)
            );
            mistMain.maxParticles = 24;
            mistMain.gravityModifier = 0.12f;

            var mistEm = mistPs.emission;
            mistEm.rateOverTime = 0f;
            mistEm.SetBursts(new[] { new ParticleSystem.Burst(0f, 16) });

            var mistShape = mistPs.shape;
            mistShape.shapeType = ParticleSystemShapeType.Sphere;
            mistShape.radius = 0.18f;

            var mistCol = mistPs.colorOverLifetime;
            mistCol.enabled = true;
            Gradient mistGradient = new Gradient();
            mistGradient.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(0.8f, 0.06f, 0.11f), 0f),
                    new GradientColorKey(new Color(0.42f, 0.02f, 0.05f), 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.68f, 0f),
                    new GradientAlphaKey(0.36f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            mistCol.color = new ParticleSystem.MinMaxGradient(mistGradient);

            var sizeMod = mistPs.sizeOverLifetime;
            sizeMod.enabled = true;
            // The mist grows from 0.55 to 1.25 of its start size over its lifetime.
            sizeMod.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f),
                new Keyframe(0.4f, 1.0f),
                new Keyframe(1f, 1.25f)
            ));

            ParticleSystemRenderer mistRend = mistObj.GetComponent<ParticleSystemRenderer>();
            if (mistRend != null)
            {
                mistRend.sharedMaterial = mistMat;
                mistRend.renderMode = ParticleSystemRenderMode.Billboard;
                mistRend.sortMode = ParticleSystemSortMode.Distance;
                mistRend.shadowCastingMode = ShadowCastingMode.Off;
                mistRend.receiveShadows = false;
            }
            mistPs.Play();

            // Both bursts fire at time zero, with lifetimes of at most 0.62 s for streaks and 0.65
            // s for mist. So every particle is gone before the root and its mist child are
            // destroyed at 1.2 s.
            UnityEngine.Object.Destroy(splashRoot, 1.2f);
        }
    }
}
