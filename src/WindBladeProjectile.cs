/*
 * Runs a wind blade that flies straight for up to MagicStavesModule.MeadowsWindFlightRange and
 * passes through enemies instead of stopping on them. Setup sets the direction, speed and two
 * layer masks. The crescent, edge ribbon, wake particles and light are built once, from Awake or
 * Setup. Each frame on the owning peer, Update cuts the step to the remaining range and stops at
 * the first solid surface along it. It then damages each enemy within 1.15 of the new position
 * that it has not hit before. DespawnFang and OnDestroy both detach the wake so its particles fade
 * out after the blade is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    public class WindBladeProjectile : MonoBehaviour, IProjectile
    {
        /// <summary>
        /// Both the flight limit in Update and the tooltip read this constant.
        /// </summary>
        private const float MaxFlightDistance = MagicStavesModule.MeadowsWindFlightRange;
        
        private ZNetView m_nview;
        private bool m_visualsBuilt;
        private Character m_owner;
        private Vector3 m_vel;
        private HitData m_baseHit;
        /// <summary>
        /// Distance flown so far, compared against MaxFlightDistance.
        /// </summary>
        private float m_traveled;
        /// <summary>
        /// Characters already damaged. The blade passes through targets, so this keeps it from
        /// hitting the same one again on later frames.
        /// </summary>
        private readonly HashSet<Character> m_hitTargets = new HashSet<Character>();
        /// <summary>
        /// Geometry that stops the blade. m_charMask holds the layers searched for targets.
        /// </summary>
        private int m_envMask;
        private int m_charMask;

        /// <summary>
        /// Kept so the wake can be detached and left to fade when the blade goes.
        /// </summary>
        private ParticleSystem m_wakePs;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null && m_nview.IsValid())
            {
                BuildWindVisuals();
            }
        }

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }
            
            m_owner = owner;
            // Uses the velocity direction first, then the owner's look direction, then the
            // object's forward axis. A Player owner overrides all three with the look direction.
            Vector3 dir = velocity.sqrMagnitude > 0.01f ? velocity.normalized : (owner != null ? owner.GetLookDir() : transform.forward);
            if (owner is Player)
            {
                dir = owner.GetLookDir();
            }
            
            // Speed has a floor of 22: a velocity of length 10 flies at 22, and one of length 30
            // keeps 30.
            float speed = Mathf.Max(22.0f, velocity.magnitude);
            m_vel = dir * speed;
            
            m_baseHit = hitData;
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

            m_envMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            m_charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            
            // Also built here for blades whose Awake found no valid view. The flag prevents a
            // second build.
            BuildWindVisuals();
        }

        public string GetTooltipString(int itemQuality)
        {
            if (MagicStavesModule.IsRussianLanguageSelected())
            {
                return string.Format("\n<color=#88eeff>Дальность полёта клинка: {0:F0} м</color>", MaxFlightDistance);
            }
            else
            {
                return string.Format("\n<color=#88eeff>Blade flight range: {0:F0} m</color>", MaxFlightDistance);
            }
        }

        private void BuildWindVisuals()
        {
            if (m_visualsBuilt)
            {
                return;
            }
            m_visualsBuilt = true;

            // 1. Core White-Tipped Translucent Horizontal Scythe Arc
            Material fangMat = MagicStavesModule.GetWindFangMaterial();
            GameObject arcObj = new GameObject("WindFangHorizontalArc");
            arcObj.transform.SetParent(transform, false);
            arcObj.transform.localRotation = Quaternion.identity;
            arcObj.transform.localScale = new Vector3(1.12f, 1.0f, 1.08f);

            MeshFilter mf = arcObj.AddComponent<MeshFilter>();
            mf.sharedMesh = MagicStavesModule.GetCrescentBladeMesh();

            MeshRenderer mr = arcObj.AddComponent<MeshRenderer>();
            mr.sharedMaterial = fangMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // 2. Radiant White-Glowing Horizontal Ribbon Edge Trail
            GameObject edgeObj = new GameObject("WindFangLeadingEdgeGlow");
            edgeObj.transform.SetParent(arcObj.transform, false);

            LineRenderer lr = edgeObj.AddComponent<LineRenderer>();
            // Local-space points let the ribbon move and turn with the blade.
            lr.useWorldSpace = false;
            lr.loop = false;
            // 29 points run from one tip of the crescent to the other.
            int segments = 29;
            lr.positionCount = segments;
            lr.material = MagicStavesModule.GetSoftSmokeParticleMaterial();
            
            // Bright, crisp horizontal arc ribbon tapering at both fang tips
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.01f),
                new Keyframe(0.2f, 0.09f),
                new Keyframe(0.5f, 0.16f),
                new Keyframe(0.8f, 0.09f),
                new Keyframe(1f, 0.01f)
            );
            
            Gradient colGrad = new Gradient();
            colGrad.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(0.4f, 0.9f, 1f), 0.0f),
                    new GradientColorKey(new Color(0.95f, 1f, 1f), 0.5f),
                    new GradientColorKey(new Color(0.4f, 0.9f, 1f), 1.0f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.0f, 0.0f),
                    new GradientAlphaKey(0.85f, 0.25f),
                    new GradientAlphaKey(0.95f, 0.5f),
                    new GradientAlphaKey(0.85f, 0.75f),
                    new GradientAlphaKey(0.0f, 1.0f)
                }
            );
            // Alpha is zero at both ends and close to full in the middle, so the ribbon fades out
            // at the tips.
            lr.colorGradient = colGrad;

            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;

            // Crescent coordinates (radius 1.22f, spreadMax 1.08f, offset -0.82f)
            float R = 1.22f;
            float spreadMax = 1.08f;
            float offset = -0.82f;
            // Angles run from −1.08 to 1.08 radians on a circle of radius 1.22 shifted back by
            // 0.82. The middle point (θ = 0) lands at z = 0.40, and the tips at x ≈ ±1.08, z ≈
            // −0.25, so the arc bulges forward and its tips trail behind.
            for (int i = 0; i < segments; i++)
            {
                float t = (float)i / (segments - 1);
                float theta = Mathf.Lerp(-spreadMax, spreadMax, t);
                lr.SetPosition(i, new Vector3(Mathf.Sin(theta) * R, 0f, Mathf.Cos(theta) * R + offset));
            }

            // 3. Air Displacement Wake
            GameObject wakeObj = new GameObject("WindFangAirWake");
            wakeObj.transform.SetParent(transform, false);
            wakeObj.transform.localPosition = new Vector3(0f, 0f, 0.15f);

            ParticleSystem ps = wakeObj.AddComponent<ParticleSystem>();
            m_wakePs = ps;

            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation leaves particles where they spawned, which draws the wake along the
            // path.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.94f, 1f, 0.22f),
                new Color(0.85f, 0.99f, 1f, 0.34f)
            );
            main.maxParticles = 60;
            
            var em = ps.emission;
            // 75 particles per second with lifetimes of at most 0.3 s keeps about 22 alive, under
            // the cap of 60.
            em.rateOverTime = 75.0f;
            
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A wide, flat box spreads emission across the blade's width.
            shape.scale = new Vector3(1.75f, 0.06f, 0.18f);
            
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient wakeGrad = new Gradient();
            wakeGrad.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(0.8f, 0.98f, 1f), 0f),
                    new GradientColorKey(new Color(0.38f, 0.86f, 1f), 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.32f, 0f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            col.color = new ParticleSystem.MinMaxGradient(wakeGrad);

            ParticleSystemRenderer psr = wakeObj.GetComponent<ParticleSystemRenderer>();
            if (psr != null)
            {
                psr.sharedMaterial = MagicStavesModule.GetSoftSmokeParticleMaterial();
                psr.renderMode = ParticleSystemRenderMode.Billboard;
                psr.shadowCastingMode = ShadowCastingMode.Off;
                psr.receiveShadows = false;
            }
            ps.Play();

            // 4. Small airborne light core
            Light arcLight = gameObject.AddComponent<Light>();
            arcLight.type = LightType.Point;
            arcLight.color = new Color(0.45f, 0.92f, 1f, 1.0f);
            arcLight.range = 4.0f;
            arcLight.intensity = 1.05f;
            arcLight.shadows = LightShadows.None;
        }

        /// <summary>
        /// Covers destruction by any path. If DespawnFang already ran, m_wakePs is null and this
        /// does nothing.
        /// </summary>
        private void OnDestroy()
        {
            if (m_wakePs != null)
            {
                m_wakePs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Detached and given 0.5 s, longer than the 0.3 s maximum particle lifetime, so
                // particles already in the air finish instead of vanishing with the blade.
                m_wakePs.transform.SetParent(null, true);
                Destroy(m_wakePs.gameObject, 0.5f);
                m_wakePs = null;
            }
        }

        /// <summary>
        /// Ends the flight: releases the wake, then removes the blade through the module, networked
        /// or local.
        /// </summary>
        private void DespawnFang()
        {
            if (m_wakePs != null)
            {
                m_wakePs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                m_wakePs.transform.SetParent(null, true);
                Destroy(m_wakePs.gameObject, 0.5f);
                m_wakePs = null;
            }
            MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
        }

        private void Update()
        {
            // Only the owner, or a blade without a valid view, moves it and deals damage.
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                return;
            }

            float dt = Time.deltaTime;
            float remaining = MaxFlightDistance - m_traveled;
            
            // Range used up: the blade despawns without moving.
            if (remaining <= 0.001f)
            {
                DespawnFang();
                return;
            }

            Vector3 currentPos = transform.position;
            Vector3 moveVec = m_vel * dt;
            float moveDist = moveVec.magnitude;
            bool maxedOut = false;
            
            // The last step is cut to the remaining range. At speed 22 and dt 0.02 a step is 0.44,
            // but with 0.3 left the blade moves 0.3, runs this frame's checks, and then despawns.
            if (moveDist >= remaining)
            {
                moveVec = moveVec.normalized * remaining;
                moveDist = remaining;
                maxedOut = true;
            }

            Vector3 nextPos = currentPos + moveVec;
            // Counted before the checks run. A step that ends on a wall despawns the blade anyway.
            m_traveled += moveDist;

            // Continuous Raycast against solid environments & elements
            if (moveDist > 0.0001f)
            {
                // A solid surface along the step stops the blade before the character check, so
                // that frame deals no damage.
                if (Physics.Raycast(currentPos, moveVec.normalized, out RaycastHit rayHit, moveDist, m_envMask, QueryTriggerInteraction.Ignore))
                {
                    MagicStavesModule.SpawnImpactBurstLight(rayHit.point, new Color(0.5f, 0.95f, 1.0f, 1f), 3.5f, 1.5f, 0.25f);
                    DespawnFang();
                    return;
                }

                // Collider Hit-Detection
                Collider[] hits = Physics.OverlapSphere(nextPos, 1.15f, m_charMask, QueryTriggerInteraction.Collide);
                bool firedSkillThisFrame = false;
                for (int i = 0; i < hits.Length; i++)
                {
                    // Only colliders whose parents carry a Character pass; other destructibles are
                    // skipped.
                    IDestructible destTarget = hits[i].GetComponentInParent<IDestructible>();
                    Character enemy = destTarget as Character;
                    if (enemy == null || enemy == m_owner || enemy.IsDead())
                    {
                        continue;
                    }

                    // With an owner, only characters that BaseAI counts as that owner's enemies
                    // are hit. A blade without an owner hits any living character except dead
                    // ones.
                    if (m_owner != null && !BaseAI.IsEnemy(m_owner, enemy))
                    {
                        continue;
                    }

                    // Hit each target only once
                    if (!m_hitTargets.Contains(enemy))
                    {
                        // Marked as hit even when there is no base hit to deal damage, so the
                        // target is never tried again.
                        m_hitTargets.Add(enemy);
                        
                        if (m_baseHit != null)
                        {
                            HitData h = m_baseHit.Clone();
                            h.m_point = enemy.GetCenterPoint();
                            h.m_dir = m_vel.normalized;
                            // Push force comes from config, or 100 when the entry does not exist,
                            // and replaces the base hit's value.
                            float knockback = MagicStavesModule.MeadowsKnockbackForce != null ? MagicStavesModule.MeadowsKnockbackForce.Value : 100f;
                            h.m_pushForce = knockback;
                            enemy.Damage(h);
                            
                            // The skill rises by 1 at most once per frame, however many enemies
                            // are struck.
                            if (!firedSkillThisFrame && m_owner != null)
                            {
                                m_owner.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
                                firedSkillThisFrame = true;
                            }
                        }
                        
                        // The light flashes for each new target, whether or not damage was dealt.
                        MagicStavesModule.SpawnImpactBurstLight(enemy.GetCenterPoint(), new Color(0.55f, 0.98f, 1.0f, 1f), 3.2f, 1.4f, 0.2f);
                    }
                }
            }

            // Enemies do not stop the blade; it keeps flying through them.
            transform.position = nextPos;

            // The range limit was reached this step, so the blade has moved to the end point and
            // is now removed.
            if (maxedOut)
            {
                DespawnFang();
            }
        }
    }
}
