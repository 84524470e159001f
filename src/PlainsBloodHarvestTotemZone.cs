/*
 * Runs a timed blood-rain zone. It builds a totem model, two world-space particle systems and a
 * point light under its own transform, then every 0.15 s scans a sphere of m_radius for
 * characters, marking the local player as buffed and enemies as slowed. The owning instance is set
 * up by Init, which also writes the duration into the ZDO; on other instances Awake rebuilds the
 * same setup from that stored value. Update raises the model, stops the rain shortly before expiry
 * and fades the light, then at the end releases the particles and destroys the object.
 * DespawnReplaced ends the zone early through the same release path.
 */
using UnityEngine;

namespace NewDualAxesMod
{
    public class PlainsBloodHarvestTotemZone : MonoBehaviour
    {
        /// <summary>
        /// Cleared by every teardown path; IsTotemAlive reads it so callers can tell a totem that
        /// is ending from a live one.
        /// </summary>
        bool m_alive = true;
        /// <summary>
        /// Default 15 s. Init replaces it with a value of at least 1 s, and a non-owner Awake reads
        /// it from the ZDO.
        /// </summary>
        float m_duration = 15f;
        const float AuraRefreshInterval = 0.15f;
        /// <summary>
        /// Read once when the component is created; the aura sphere, rain circle, mist circle and
        /// light range are all derived from it.
        /// </summary>
        float m_radius = MagicStavesModule.PlainsTotemZoneRadius;
        ZNetView m_nview;
        bool m_visualsBuilt;
        Character m_owner;

        float m_elapsed;
        float m_auraTimer;
        /// <summary>
        /// Stays 0 until Awake or Init fills it, and OverlapSphere with mask 0 finds no colliders.
        /// </summary>
        int m_charMask;
        Transform m_visualMeshTransform;
        ParticleSystem m_bloodRainPs;
        ParticleSystem m_bloodSplashMistPs;
        Light m_orbLight;
        Vector3 m_orbLocalOffset = new Vector3(0f, 0.98f, 0f);
        /// <summary>
        /// Set once so the emitters are stopped a single time near the end rather than every frame.
        /// </summary>
        bool m_stoppedRain;

        /// <summary>
        /// this != null uses Unity's overloaded comparison, so the property turns false once the
        /// object has been destroyed, even while a stale reference is still held.
        /// </summary>
        public bool IsTotemAlive => m_alive && this != null && gameObject != null;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null && m_nview.IsValid())
            {
                // The owner returns here and waits for Init, which carries the owner character and
                // the duration, so only non-owners set themselves up in Awake. If the ZNetView is
                // missing or invalid, Awake does nothing.
                if (m_nview.IsOwner())
                    return;

                m_alive = true;
                // Reads the value Init stored under cwp_dur, falling back to the configured
                // duration or 15 s.
                m_duration = m_nview.GetZDO().GetFloat("cwp_dur",
                    MagicStavesModule.PlainsTotemDuration != null ? MagicStavesModule.PlainsTotemDuration.Value : 15f);
                m_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
                BuildTotem3DVisuals();
                RefreshFieldAura();
                MagicStavesModule.SpawnImpactBurstLight(transform.position + Vector3.up * 0.9f, new Color(1f, 0.1f, 0.16f, 1f), 7f, 2.5f, 0.35f);
            }
        }

        public void Init(Character owner, float durationSeconds)
        {
            if (m_nview == null)
                m_nview = GetComponent<ZNetView>();

            m_alive = true;
            m_owner = owner;
            // Clamped to at least 1 s, so 0.3 becomes 1, then written to the ZDO so non-owner
            // copies read the same lifetime in Awake.
            m_duration = Mathf.Max(1f, durationSeconds);
            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
                m_nview.GetZDO().Set("cwp_dur", m_duration);
            m_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            // BuildTotem3DVisuals guards itself, so a call here after Awake has already built the
            // visuals does not duplicate them.
            BuildTotem3DVisuals();
            RefreshFieldAura();
            MagicStavesModule.SpawnImpactBurstLight(transform.position + Vector3.up * 0.9f, new Color(1f, 0.1f, 0.16f, 1f), 7f, 2.5f, 0.35f);
        }

        public void DespawnReplaced()
        {
            // Makes repeat calls, and calls after expiry, do nothing.
            if (!m_alive)
                return;
            m_alive = false;
            DetachRainGracefully();
            MagicStavesModule.SpawnImpactBurstLight(transform.position + Vector3.up * 0.8f, new Color(0.95f, 0.12f, 0.18f, 1f), 5f, 1.8f, 0.25f);
            MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
        }

        void OnDestroy()
        {
            m_alive = false;
            // Harmless after an earlier call, because DetachRainGracefully nulls each field it has
            // released.
            DetachRainGracefully();
        }

        /// <summary>
        /// Lets falling particles finish after the totem is gone. Each system stops emitting, is
        /// unparented with its world pose kept, and is destroyed after a delay longer than its
        /// longest particle lifetime (rain 0.75 s vs 1.5 s, mist 1.35 s vs 2 s). Because both
        /// simulate in world space, live particles keep moving instead of vanishing with the totem.
        /// </summary>
        void DetachRainGracefully()
        {
            if (m_bloodRainPs != null)
            {
                m_bloodRainPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                m_bloodRainPs.transform.SetParent(null, true);
                Destroy(m_bloodRainPs.gameObject, 1.5f);
                m_bloodRainPs = null;
            }

            if (m_bloodSplashMistPs != null)
            {
                m_bloodSplashMistPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                m_bloodSplashMistPs.transform.SetParent(null, true);
                Destroy(m_bloodSplashMistPs.gameObject, 2f);
                m_bloodSplashMistPs = null;
            }
        }

        void BuildTotem3DVisuals()
        {
            // Runs at most once per instance.
            if (m_visualsBuilt)
                return;
            m_visualsBuilt = true;

            var modelGo = new GameObject("PlainsHarvestTotem_Model");
            modelGo.transform.SetParent(transform, false);
            m_visualMeshTransform = modelGo.transform;

            // Without the shared mesh or material the model object stays empty, but it is still
            // created so Update can animate its rise.
            if (MagicStavesModule.s_plainsTotemMesh != null && MagicStavesModule.s_plainsTotemMat != null)
            {
                var mf = modelGo.AddComponent<MeshFilter>();
                mf.sharedMesh = MagicStavesModule.s_plainsTotemMesh;
                var mr = modelGo.AddComponent<MeshRenderer>();
                mr.sharedMaterial = MagicStavesModule.s_plainsTotemMat;
            }

            var rainGo = new GameObject("TotemBloodRain");
            rainGo.transform.SetParent(transform, false);
            // The emitter sits 11 m above the base. The circle shape, rotated 90° on X, lies flat,
            // so drops spawn across a horizontal disc the size of the zone.
            rainGo.transform.localPosition = new Vector3(0f, 11f, 0f);

            m_bloodRainPs = rainGo.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuration, so Play below starts it from an empty
            // state with the new settings.
            m_bloodRainPs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = m_bloodRainPs.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.58f, 0.75f);
            // With zero start speed and no gravity, all motion comes from velocityOverLifetime.
            // Falling at 16.5 to 20 m/s for 0.58 to 0.75 s covers roughly 9.6 to 15 m, about the
            // 11 m drop to the base.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.09f, 0.15f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.68f, 0.04f, 0.08f, 0.42f),
                new Color(0.86f, 0.10f, 0.14f, 0.56f));
            main.maxParticles = 1550;
            main.gravityModifier = 0f;

            var em = m_bloodRainPs.emission;
            em.rateOverTime = 890f;
            // The 235-particle burst at time 0 fills the column at once, instead of it only
            // building up from the 890/s rate.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 235) });

            var shape = m_bloodRainPs.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = m_radius;
            shape.radiusThickness = 1f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            var vel = m_bloodRainPs.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-1.4f, -0.6f);
            vel.y = new ParticleSystem.MinMaxCurve(-20f, -16.5f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);

            var col = m_bloodRainPs.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] {
                new GradientColorKey(new Color(0.85f, 0.09f, 0.13f), 0f),
                new GradientColorKey(new Color(0.75f, 0.05f, 0.09f), 0.78f),
                new GradientColorKey(new Color(0.58f, 0.03f, 0.06f), 1f)
            }, new[] {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.62f, 0.12f),
                new GradientAlphaKey(0.55f, 0.86f),
                new GradientAlphaKey(0f, 1f)
            });
            col.color = new ParticleSystem.MinMaxGradient(g);

            var rend = rainGo.GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                rend.sharedMaterial = MagicStavesModule.GetBloodRainParticleMaterial();
                rend.renderMode = ParticleSystemRenderMode.Stretch;
                // Stretch mode lengthens each drop along its velocity into a streak.
                rend.velocityScale = 0.055f;
                rend.lengthScale = 3.6f;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }

            m_bloodRainPs.Play();

            var mistGo = new GameObject("TotemBloodRainGroundMist");
            mistGo.transform.SetParent(transform, false);
            mistGo.transform.localPosition = new Vector3(0f, 0.24f, 0f);
            m_bloodSplashMistPs = mistGo.AddComponent<ParticleSystem>();
            m_bloodSplashMistPs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var mainMist = m_bloodSplashMistPs.main;
            mainMist.loop = true;
            mainMist.playOnAwake = false;
            mainMist.simulationSpace = ParticleSystemSimulationSpace.World;
            mainMist.startLifetime = new ParticleSystem.MinMaxCurve(0.85f, 1.35f);
            mainMist.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            mainMist.startSize = new ParticleSystem.MinMaxCurve(1.9f, 3f);
            mainMist.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            mainMist.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.7f, 0.05f, 0.09f, 0.18f),
                new Color(0.86f, 0.10f, 0.14f, 0.26f));
            mainMist.maxParticles = 180;
            // Negative gravity makes the mist drift slowly upward.
            mainMist.gravityModifier = -0.04f;

            var emMist = m_bloodSplashMistPs.emission;
            emMist.rateOverTime = 50f;

            var shapeMist = m_bloodSplashMistPs.shape;
            shapeMist.shapeType = ParticleSystemShapeType.Circle;
            // Kept 0.6 m inside the zone edge but never below 1 m, e.g. radius 5 gives 4.4 and
            // radius 1.2 gives 1.
            shapeMist.radius = Mathf.Max(1f, m_radius - 0.6f);
            shapeMist.radiusThickness = 1f;
            shapeMist.rotation = new Vector3(90f, 0f, 0f);

            var colMist = m_bloodSplashMistPs.colorOverLifetime;
            colMist.enabled = true;
            var gMist = new Gradient();
            gMist.SetKeys(new[] {
                new GradientColorKey(new Color(0.82f, 0.08f, 0.12f), 0f),
                new GradientColorKey(new Color(0.6f, 0.04f, 0.07f), 1f)
            }, new[] {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.24f, 0.3f),
                new GradientAlphaKey(0.16f, 0.72f),
                new GradientAlphaKey(0f, 1f)
            });
            colMist.color = new ParticleSystem.MinMaxGradient(gMist);

            var rendMist = mistGo.GetComponent<ParticleSystemRenderer>();
            if (rendMist != null)
            {
                rendMist.sharedMaterial = MagicStavesModule.GetSoftSmokeParticleMaterial();
                rendMist.renderMode = ParticleSystemRenderMode.Billboard;
                rendMist.sortMode = ParticleSystemSortMode.Distance;
                rendMist.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rendMist.receiveShadows = false;
            }

            m_bloodSplashMistPs.Play();

            var orbGo = new GameObject("TotemBloodOrbLight");
            orbGo.transform.SetParent(transform, false);
            orbGo.transform.localPosition = m_orbLocalOffset;
            m_orbLight = orbGo.AddComponent<Light>();
            m_orbLight.type = LightType.Point;
            m_orbLight.color = new Color(1f, 0.12f, 0.18f, 1f);
            // The light reaches a quarter beyond the zone, e.g. radius 8 gives range 10. Its 1.65
            // intensity is the base that Update fades from.
            m_orbLight.range = m_radius * 1.25f;
            m_orbLight.intensity = 1.65f;
            m_orbLight.shadows = LightShadows.None;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            m_elapsed += dt;

            if (m_visualMeshTransform != null)
            {
                // The model rises from 0.7 m below the base to rest over the first 0.25 s, e.g. at
                // 0.1 s rise is 0.4 and the height is -0.42.
                float rise = Mathf.Clamp01(m_elapsed / 0.25f);
                m_visualMeshTransform.localPosition = new Vector3(0f, Mathf.Lerp(-0.7f, 0f, rise), 0f);
            }

            // Emitters stop 0.65 s before expiry (at 14.35 s for a 15 s zone), leaving the last
            // drops time to fall. The 0.2 s floor keeps a very short duration from stopping them
            // on the first frame.
            if (!m_stoppedRain && m_elapsed >= Mathf.Max(0.2f, m_duration - 0.65f))
            {
                m_stoppedRain = true;
                if (m_bloodRainPs != null)
                    m_bloodRainPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (m_bloodSplashMistPs != null)
                    m_bloodSplashMistPs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (m_orbLight != null)
            {
                // The light fades linearly over the last 0.75 s. With 15 s, at 14.625 s fade is
                // 0.5 and intensity 0.825; before that, the clamp holds it at 1.65.
                float fade = Mathf.Clamp01((m_duration - m_elapsed) / 0.75f);
                m_orbLight.intensity = 1.65f * fade;
            }

            if (m_elapsed >= m_duration)
            {
                // Same release path as DespawnReplaced with a slightly larger flash. The return
                // skips the aura scan on the frame the object is destroyed.
                m_alive = false;
                DetachRainGracefully();
                MagicStavesModule.SpawnImpactBurstLight(transform.position + Vector3.up * 0.9f,
                    new Color(1f, 0.1f, 0.16f, 1f), 7.5f, 2.2f, 0.35f);
                MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                return;
            }

            m_auraTimer += dt;
            if (m_auraTimer >= AuraRefreshInterval)
            {
                // Subtracting rather than resetting keeps the leftover time, so a timer of 0.2 s
                // leaves 0.05 s and refreshes stay on the 0.15 s grid. At most one refresh runs
                // per frame.
                m_auraTimer -= AuraRefreshInterval;
                RefreshFieldAura();
            }
        }

        void RefreshFieldAura()
        {
            // Trigger colliders are included so hitbox colliders count.
            Collider[] cols = Physics.OverlapSphere(transform.position, m_radius, m_charMask, QueryTriggerInteraction.Collide);
            // Handles a character with several colliders in range only once per scan.
            var seen = new System.Collections.Generic.HashSet<Character>();
            for (int i = 0; i < cols.Length; i++)
            {
                var ch = cols[i].GetComponentInParent<Character>();
                if (ch == null || ch.IsDead() || seen.Contains(ch))
                    continue;
                seen.Add(ch);

                if (ch.IsPlayer())
                {
                    // Only the local player is buffed here, and other players in range are
                    // skipped. The 0.45 s mark is three refresh intervals, so it stays continuous
                    // while a character remains inside.
                    if (ch == Player.m_localPlayer)
                        MagicStavesModule.MarkPlayerPlainsBuffed(ch, 0.45f);
                }
                else if ((m_owner != null && BaseAI.IsEnemy(m_owner, ch)) || (m_owner == null && Player.m_localPlayer != null && BaseAI.IsEnemy(Player.m_localPlayer, ch)))
                {
                    // Enemies are judged against the owner when Init supplied one; otherwise, as
                    // on copies set up in Awake, against the local player.
                    MagicStavesModule.MarkEnemyPlainsSlowed(ch, 0.45f);
                }
            }
        }
    }
}
