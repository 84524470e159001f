/*
 * Implements two staff attacks as IProjectile components that never fly: each does its work once
 * in Setup and then destroys its own object. The railgun path first raycasts to find where the
 * beam stops, then sphere-casts along that stretch and damages each reachable destructible once.
 * After that it spawns a LightningRailgunBeamVisual. The visual stores its endpoints in the ZDO
 * when one exists, so remote copies can read them back and draw the same beam. The totem path
 * picks a ground point under the aim, spawns a PlainsBloodHarvestTotemZone there and registers it.
 * Config values, prefabs, effects and helpers all come from MagicStavesModule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Linq;
namespace NewDualAxesMod
{
    public class MountainRailgunTriggerProjectile : MonoBehaviour, IProjectile
    {
        /// <summary>
        /// The velocity, hitNoise and ammo arguments are ignored. The beam resolves at once, and
        /// the carrier object is destroyed right after, so nothing persists as a moving projectile.
        /// </summary>
        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            FirePinpointRailgunBeam(owner, hitData, item);
            UnityEngine.Object.Destroy(gameObject);
        }

        public string GetTooltipString(int itemQuality) { return ""; }

        /// <summary>
        /// Only Immune and Ignore count as blocked; Resistant, Weak and other modifiers still let
        /// damage of that type through.
        /// </summary>
        private static bool IsBlockedModifier(HitData.DamageModifier mod) => mod == HitData.DamageModifier.Immune || mod == HitData.DamageModifier.Ignore;

        /// <summary>
        /// Returns true when the beam must stop at this object without damaging it. Null counts as
        /// a blocker, and characters never block. A tool tier above 4 blocks because
        /// PopulateRailgunDamageForTarget always hits with tier 4, so a MineRock with m_minToolTier
        /// 5 stops the beam.
        /// </summary>
        private static bool IsIndestructibleBlocker(IDestructible destr)
        {
            if (destr == null) return true;
            if (destr is Character) return false;
            // The extra != null uses Unity's overloaded equality, so a component that is already
            // destroyed falls through instead of being read.
            if (destr is TreeBase treeBase && treeBase != null) return treeBase.m_minToolTier > 4;
            if (destr is TreeLog treeLog && treeLog != null) return treeLog.m_minToolTier > 4;
            if (destr is MineRock mineRock && mineRock != null) return mineRock.m_minToolTier > 4 || IsBlockedModifier(mineRock.m_damageModifiers.m_pickaxe);
            if (destr is MineRock5 mineRock5 && mineRock5 != null) return mineRock5.m_minToolTier > 4 || IsBlockedModifier(mineRock5.m_damageModifiers.m_pickaxe);
            if (destr is WearNTear wearNTear && wearNTear != null)
            {
                // A piece at zero health, or at 50000 or more, is treated as unbreakable. For
                // example, m_health 60000 stops the beam even if every damage type is open.
                if (wearNTear.m_health <= 0f || wearNTear.m_health >= 50000f || wearNTear.m_minToolTier > 4) return true;
                var pieceMods = wearNTear.m_damages;
                // These four types are exactly the ones PopulateRailgunDamageForTarget can choose
                // for a WearNTear. The piece blocks only when all four are refused, so its blunt
                // fallback is reached only when blunt can land.
                if (IsBlockedModifier(pieceMods.m_lightning) && IsBlockedModifier(pieceMods.m_chop) && IsBlockedModifier(pieceMods.m_pickaxe) && IsBlockedModifier(pieceMods.m_blunt)) return true;
                return false;
            }
            if (destr is Destructible dest && dest != null)
            {
                if (dest.m_health <= 0f || dest.m_health >= 50000f || dest.m_minToolTier > 4) return true;
                var destMods = dest.m_damages;
                // Same rule as for pieces, plus slash, which matches the five types chosen for a
                // Destructible further down.
                if (IsBlockedModifier(destMods.m_lightning) && IsBlockedModifier(destMods.m_chop) && IsBlockedModifier(destMods.m_pickaxe) && IsBlockedModifier(destMods.m_slash) && IsBlockedModifier(destMods.m_blunt)) return true;
                return false;
            }
            // Any other IDestructible kind lets the beam pierce it.
            return false;
        }

        /// <summary>
        /// Writes exactly one damage profile into beamHit for the given target. Characters take
        /// lightning plus the enchant damage types kept separate. Other targets get the enchant
        /// total folded into one type that the target does not refuse.
        /// </summary>
        private static void PopulateRailgunDamageForTarget(IDestructible destr, HitData beamHit, float dmg, HitData.DamageTypes bonusEnchant)
        {
            // Clearing the damage drops whatever the cloned hitData carried, so only beam damage
            // is applied.
            beamHit.m_damage = default;
            beamHit.m_toolTier = 4;

            if (destr is Character)
            {
                beamHit.m_damage.m_lightning = dmg;
                beamHit.m_damage.Add(bonusEnchant, 1);
                return;
            }

            // Example: dmg 180 and enchant damage totalling 20 give harvestDmg 200, applied as
            // chop to a tree.
            float harvestDmg = dmg + bonusEnchant.GetTotalDamage();
            if (destr is TreeBase || destr is TreeLog)
            {
                beamHit.m_damage.m_chop = harvestDmg;
            }
            else if (destr is MineRock || destr is MineRock5)
            {
                beamHit.m_damage.m_pickaxe = harvestDmg;
            }
            else if (destr is WearNTear wnt && wnt != null)
            {
                if (!IsBlockedModifier(wnt.m_damages.m_lightning))
                    beamHit.m_damage.m_lightning = harvestDmg;
                else if (!IsBlockedModifier(wnt.m_damages.m_chop))
                    beamHit.m_damage.m_chop = harvestDmg;
                else if (!IsBlockedModifier(wnt.m_damages.m_pickaxe))
                    beamHit.m_damage.m_pickaxe = harvestDmg;
                else
                    beamHit.m_damage.m_blunt = harvestDmg;
            }
            else if (destr is Destructible dest && dest != null)
            {
                // Trees, and objects that take chop but refuse lightning, get chop first.
                // Otherwise lightning is preferred, then pickaxe, slash, and finally blunt.
                if (dest.GetDestructibleType() == DestructibleType.Tree || (!IsBlockedModifier(dest.m_damages.m_chop) && IsBlockedModifier(dest.m_damages.m_lightning)))
                    beamHit.m_damage.m_chop = harvestDmg;
                else if (!IsBlockedModifier(dest.m_damages.m_lightning))
                    beamHit.m_damage.m_lightning = harvestDmg;
                else if (!IsBlockedModifier(dest.m_damages.m_pickaxe))
                    beamHit.m_damage.m_pickaxe = harvestDmg;
                else if (!IsBlockedModifier(dest.m_damages.m_slash))
                    beamHit.m_damage.m_slash = harvestDmg;
                else
                    beamHit.m_damage.m_blunt = harvestDmg;
            }
            else
            {
                // Unknown IDestructible kinds are treated like characters.
                beamHit.m_damage.m_lightning = dmg;
                beamHit.m_damage.Add(bonusEnchant, 1);
            }
        }

        /// <summary>
        /// Works in two passes over the same line. A raycast finds the stop distance and end point,
        /// then a sphere cast damages targets up to that distance. The visual and impact effect are
        /// spawned even when hitData is null.
        /// </summary>
        private static void FirePinpointRailgunBeam(Character owner, HitData hitData, ItemDrop.ItemData weapon)
        {
            if (owner == null) return;

            Vector3 aimOrigin = owner.GetEyePoint();
            Vector3 fireDir = owner.GetLookDir();
            // The local player aims from the camera so the beam follows the crosshair. Other
            // owners use their eye point and look direction.
            if (owner == Player.m_localPlayer && GameCamera.instance != null)
            {
                Transform camTr = GameCamera.instance.transform;
                aimOrigin = camTr.position;
                fireDir = camTr.forward;
            }

            float maxRange = 95f;
            int terrainLayer = LayerMask.NameToLayer("terrain");
            int rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");

            // Start point of the drawn beam, in front of the owner's chest. It is also the
            // reference for rejecting hits behind the owner, because with a camera origin the ray
            // starts behind the character.
            Vector3 torsoAnchor = owner.GetCenterPoint() + Vector3.up * 0.45f + owner.GetLookDir() * 0.75f;

            // RaycastAll returns hits in no guaranteed order, so they are sorted nearest first
            // before the first stopper is searched for.
            RaycastHit[] rayHits = Physics.RaycastAll(aimOrigin, fireDir, maxRange, rayMask, QueryTriggerInteraction.Collide);
            Array.Sort(rayHits, (a, b) => a.distance.CompareTo(b.distance));

            float beamEndDist = maxRange;
            Vector3 beamEndPoint = aimOrigin + fireDir * maxRange;
            for (int ri = 0; ri < rayHits.Length; ri++)
            {
                Collider rayCol = rayHits[ri].collider;
                if (rayCol == null) continue;
                // Skips hits more than 0.2 behind torsoAnchor along fireDir, such as walls between
                // the camera and the player.
                if (Vector3.Dot(rayHits[ri].point - torsoAnchor, fireDir) < -0.2f) continue;

                Character c = rayCol.GetComponentInParent<Character>();
                if (c != null && c == owner) continue;
                // Terrain, by layer or by a Heightmap parent, always ends the beam.
                if (rayCol.gameObject.layer == terrainLayer || rayCol.GetComponentInParent<Heightmap>() != null)
                {
                    beamEndDist = rayHits[ri].distance;
                    beamEndPoint = rayHits[ri].point;
                    break;
                }

                // Damageable objects are pierced; only those IsIndestructibleBlocker rejects end
                // the beam.
                IDestructible destrRay = rayCol.GetComponentInParent<IDestructible>();
                if (destrRay != null)
                {
                    if (IsIndestructibleBlocker(destrRay))
                    {
                        beamEndDist = rayHits[ri].distance;
                        beamEndPoint = rayHits[ri].point;
                        break;
                    }
                    continue;
                }

                // Trigger colliders without an IDestructible are passed through; any other solid
                // collider ends the beam.
                if (!rayCol.isTrigger)
                {
                    beamEndDist = rayHits[ri].distance;
                    beamEndPoint = rayHits[ri].point;
                    break;
                }
            }

            if (hitData != null)
            {
                int quality = weapon != null ? Mathf.Max(1, weapon.m_quality) : 1;
                // Falls back to 150 base and 150 per level when the config entries are null.
                // Quality 3 gives 150 + 150 * 2 = 450; a skill factor of 0.5 makes mult 1.1 and
                // dmg 495.
                float baseDamage = (MagicStavesModule.MountainLightningDamage != null ? MagicStavesModule.MountainLightningDamage.Value : 150f) +
                                    (MagicStavesModule.MountainLightningPerLevel != null ? MagicStavesModule.MountainLightningPerLevel.Value : 150f) * (quality - 1);
                float skillFactor = owner.GetSkillFactor(Skills.SkillType.ElementalMagic);
                float mult = 1f + 0.2f * skillFactor;
                float dmg = baseDamage * mult;
                HitData.DamageTypes bonusEnchant = MagicStavesModule.GetBonusEnchantDamages(weapon);
                // Enchant damage is scaled by the same skill multiplier as the base damage.
                bonusEnchant.Modify(mult);

                // The 0.28 radius gives the beam thickness. The cast runs slightly past the stop
                // distance so targets touching the end point are still found.
                RaycastHit[] beamHits = Physics.SphereCastAll(aimOrigin, 0.28f, fireDir, beamEndDist + 0.15f, rayMask, QueryTriggerInteraction.Collide);
                Array.Sort(beamHits, (a, b) => a.distance.CompareTo(b.distance));

                HashSet<object> damagedDestructibles = new HashSet<object>();
                bool anyConnection = false;

                for (int bi = 0; bi < beamHits.Length; bi++)
                {
                    Collider bc = beamHits[bi].collider;
                    if (bc == null) continue;
                    Vector3 bhPt = beamHits[bi].point;
                    // SphereCastAll reports a zero point for colliders that already overlap the
                    // sphere at its start, so the collider's bounds center stands in as the hit
                    // point.
                    if (bhPt.sqrMagnitude < 0.001f) bhPt = bc.bounds.center;
                    if (Vector3.Dot(bhPt - torsoAnchor, fireDir) < -0.2f) continue;
                    // Drops anything past the stop point plus a small tolerance, so nothing behind
                    // the blocker is hit.
                    if (beamHits[bi].distance > beamEndDist + 0.25f) continue;
                    if (bc.gameObject.layer == terrainLayer || bc.GetComponentInParent<Heightmap>() != null) continue;

                    IDestructible destr = bc.GetComponentInParent<IDestructible>();
                    if (destr == null) continue;
                    Character hitChar = destr as Character;
                    // The owner and dead characters are never damaged.
                    if (hitChar != null && (hitChar == owner || hitChar.IsDead())) continue;
                    if (IsIndestructibleBlocker(destr)) continue;
                    // One object often owns several colliders; the set keeps it to a single hit
                    // per shot.
                    if (damagedDestructibles.Contains(destr))
                        continue;

                    damagedDestructibles.Add(destr);

                    // Each target gets its own clone, so per-target damage types and points don't
                    // leak into the next target.
                    HitData beamHit = hitData.Clone();
                    PopulateRailgunDamageForTarget(destr, beamHit, dmg, bonusEnchant);
                    beamHit.m_itemWorldLevel = (byte)Game.m_worldLevel;
                    beamHit.m_point = bhPt;
                    beamHit.m_dir = fireDir;
                    beamHit.m_hitCollider = bc;

                    // Fixed knockback and a doubled stagger apply to every target regardless of
                    // quality.
                    beamHit.m_pushForce = 55f;
                    beamHit.m_staggerMultiplier = 2.0f;

                    beamHit.SetAttacker(owner);
                    destr.Damage(beamHit);
                    anyConnection = true;

                    MagicStavesModule.SpawnImpactBurstLight(bhPt, new Color(0.55f, 0.92f, 1f, 1f), 4.5f, 2f, 0.25f);
                }
                // The skill is raised once per shot that hit anything, not once per target.
                if (anyConnection) owner.RaiseSkill(Skills.SkillType.ElementalMagic, 2f);
            }

            // The impact effect at the end point is oriented back toward the shooter.
            if (MagicStavesModule.s_vanillaLightningHitEffects != null && MagicStavesModule.s_vanillaLightningHitEffects.HasEffects())
            {
                MagicStavesModule.s_vanillaLightningHitEffects.Create(beamEndPoint, Quaternion.LookRotation(-fireDir), null, 1.5f, -1);
            }

            GameObject boltObj;
            // The networked prefab lets other clients see the beam. The fallback object has no
            // ZNetView, so it stays local.
            if (MagicStavesModule.s_mountainBeamNetPrefab != null)
            {
                boltObj = UnityEngine.Object.Instantiate(MagicStavesModule.s_mountainBeamNetPrefab, torsoAnchor, Quaternion.identity);
            }
            else
            {
                boltObj = new GameObject("MountainRailgunBoltFX");
                boltObj.transform.position = torsoAnchor;
                boltObj.AddComponent<LightningRailgunBeamVisual>();
            }

            // Init is called after Instantiate has already run Awake, so the visual can write its
            // endpoints to the ZDO.
            LightningRailgunBeamVisual visual = boltObj.GetComponent<LightningRailgunBeamVisual>();
            if (visual != null)
            {
                visual.Init(torsoAnchor, beamEndPoint);
            }
        }
    }

    /// <summary>
    /// Draws three line renderers between two points for 0.45 s, shrinking their widths and
    /// re-randomising the arc each frame. The owner passes endpoints through Init; copies without
    /// Init read them from the ZDO keys cwp_bstart and cwp_bend.
    /// </summary>
    public class LightningRailgunBeamVisual : MonoBehaviour
    {
        private const float Duration = 0.45f;
        private ZNetView m_nview;
        /// <summary>
        /// Guards BuildBeamRenderers so the renderers are created once, whichever of Init, Start or
        /// Update gets there first.
        /// </summary>
        private bool m_initialized = false;

        private LineRenderer m_outerGlow;
        private LineRenderer m_coreBeam;
        private LineRenderer m_jaggedArc;
        /// <summary>
        /// Kept so OnDestroy can free the per-beam material copy.
        /// </summary>
        private Material m_glowMat;

        private float m_life = 0f;
        private Vector3 m_start;
        private Vector3 m_end;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // On the firing client Init has already built the beam, so this only runs on copies.
            // When a key is missing, the defaults draw a 30 m beam forward from the object.
            if (!m_initialized && m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                Vector3 start = m_nview.GetZDO().GetVec3("cwp_bstart", transform.position);
                Vector3 end = m_nview.GetZDO().GetVec3("cwp_bend", transform.position + transform.forward * 30f);
                BuildBeamRenderers(start, end);
            }
        }

        public void Init(Vector3 start, Vector3 end)
        {
            // Fetches the ZNetView again in case Awake has not stored it yet.
            if (m_nview == null)
            {
                m_nview = GetComponent<ZNetView>();
            }

            if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
            {
                // Writing the endpoints into the ZDO is what lets remote instances rebuild the
                // same beam.
                m_nview.GetZDO().Set("cwp_bstart", start);
                m_nview.GetZDO().Set("cwp_bend", end);
            }

            BuildBeamRenderers(start, end);
        }

        private void BuildBeamRenderers(Vector3 start, Vector3 end)
        {
            if (m_initialized) return;
            m_initialized = true;
            m_start = start;
            m_end = end;

            // Glowing additive materials
            Material matGlow = new Material(MagicStavesModule.GetAdditiveFxMaterial());
            // The material is a fresh copy so setting its colour doesn't alter the shared additive
            // material; OnDestroy frees it.
            m_glowMat = matGlow;
            Color c = new Color(0.65f, 0.92f, 1.0f, 1.0f);
            matGlow.color = c;
            // Shaders name their tint differently, so each property is set only if it exists.
            if (matGlow.HasProperty("_Color")) matGlow.SetColor("_Color", c);
            if (matGlow.HasProperty("_TintColor")) matGlow.SetColor("_TintColor", c);

            // 1. Outer Plasma Aura
            GameObject outerObj = new GameObject("OuterPlasmaAura");
            // Parenting ties the renderers' lifetime to this object, while useWorldSpace keeps
            // their points in world coordinates.
            outerObj.transform.SetParent(transform, false);
            m_outerGlow = outerObj.AddComponent<LineRenderer>();
            m_outerGlow.useWorldSpace = true;
            m_outerGlow.positionCount = 2;
            m_outerGlow.SetPosition(0, start);
            m_outerGlow.SetPosition(1, end);
            m_outerGlow.startWidth = 0.56f;
            m_outerGlow.endWidth = 0.46f;
            m_outerGlow.material = matGlow;
            m_outerGlow.startColor = new Color(0.28f, 0.75f, 1.0f, 0.42f);
            m_outerGlow.endColor = new Color(0.22f, 0.68f, 1.0f, 0.35f);

            // 2. Core Hot-White Beam Line
            GameObject innerObj = new GameObject("CoreRailBeam");
            innerObj.transform.SetParent(transform, false);
            m_coreBeam = innerObj.AddComponent<LineRenderer>();
            m_coreBeam.useWorldSpace = true;
            m_coreBeam.positionCount = 2;
            m_coreBeam.SetPosition(0, start);
            m_coreBeam.SetPosition(1, end);
            m_coreBeam.startWidth = 0.3f;
            m_coreBeam.endWidth = 0.24f;
            m_coreBeam.material = matGlow;
            m_coreBeam.startColor = Color.white;
            m_coreBeam.endColor = new Color(0.5f, 0.9f, 1.0f, 1f);

            // 3. Jagged Dynamic Arc
            GameObject jaggedObj = new GameObject("JaggedLightningArc");
            jaggedObj.transform.SetParent(transform, false);
            m_jaggedArc = jaggedObj.AddComponent<LineRenderer>();
            m_jaggedArc.useWorldSpace = true;
            m_jaggedArc.material = matGlow;
            m_jaggedArc.startColor = new Color(0.4f, 0.85f, 1.0f, 0.95f);
            m_jaggedArc.endColor = new Color(0.6f, 0.94f, 1.0f, 0.95f);

            // The arc is first built at full amplitude, and a larger burst light is placed at the
            // end point.
            RebuildJaggedPoints(1.0f);
            MagicStavesModule.SpawnImpactBurstLight(end, new Color(0.5f, 0.9f, 1.0f, 1f), 10f, 3.8f, 0.42f);
        }

        /// <summary>
        /// Segment count is round(len * 1.6) clamped to 8..56. A 20 m beam gets 32 segments (33
        /// points), and a 95 m beam gets 56. Both ends stay fixed; interior points are offset
        /// randomly by up to 0.3 * ampScale along two axes perpendicular to the beam.
        /// </summary>
        private void RebuildJaggedPoints(float ampScale)
        {
            float len = Vector3.Distance(m_start, m_end);
            int segs = Mathf.Clamp(Mathf.RoundToInt(len * 1.6f), 8, 56);
            m_jaggedArc.positionCount = segs + 1;

            Vector3 axis = (m_end - m_start).normalized;
            Vector3 lateralAxis = Vector3.Cross(axis, Vector3.up);
            // For a vertical beam the cross product with up is zero, so world right is used as the
            // side axis.
            if (lateralAxis.sqrMagnitude < 0.001f)
                lateralAxis = Vector3.right;
            lateralAxis.Normalize();
            Vector3 normalAxis = Vector3.Cross(lateralAxis, axis).normalized;

            for (int i = 0; i <= segs; i++)
            {
                float t = (float)i / segs;
                Vector3 basePt = Vector3.Lerp(m_start, m_end, t);
                if (i > 0 && i < segs)
                {
                    float amp = 0.3f * ampScale;
                    basePt += lateralAxis * UnityEngine.Random.Range(-amp, amp) + normalAxis * UnityEngine.Random.Range(-amp, amp);
                }
                m_jaggedArc.SetPosition(i, basePt);
            }
        }

        /// <summary>
        /// An uninitialised copy keeps polling the ZDO. It builds only once the endpoints are more
        /// than 0.1 m apart, which skips the zero defaults of keys not yet synced.
        /// </summary>
        private void Update()
        {
            if (!m_initialized)
            {
                if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null)
                {
                    Vector3 start = m_nview.GetZDO().GetVec3("cwp_bstart", Vector3.zero);
                    Vector3 end = m_nview.GetZDO().GetVec3("cwp_bend", Vector3.zero);
                    if ((end - start).sqrMagnitude > 0.01f)
                    {
                        BuildBeamRenderers(start, end);
                    }
                }
                if (!m_initialized) return;
            }

            m_life += Time.deltaTime;
            // After 0.45 s the object is removed through the module helper, networked or local.
            if (m_life >= Duration)
            {
                MagicStavesModule.DestroyNetworkedOrLocal(gameObject);
                return;
            }

            // p falls from 1 to 0 over the lifetime. At 0.225 s, p is 0.5, so the core starts at
            // 0.15 wide and the arc jitter is halved.
            float p = 1.0f - (m_life / Duration);
            if (m_outerGlow != null)
            {
                m_outerGlow.startWidth = 0.56f * p;
                m_outerGlow.endWidth = 0.46f * p;
            }
            if (m_coreBeam != null)
            {
                m_coreBeam.startWidth = 0.3f * p;
                m_coreBeam.endWidth = 0.24f * p;
            }
            if (m_jaggedArc != null)
            {
                m_jaggedArc.startWidth = 0.16f * p;
                m_jaggedArc.endWidth = 0.12f * p;
                RebuildJaggedPoints(p);
            }
        }

        private void OnDestroy()
        {
            // The beam's own material copy goes with it.
            UnityEngine.Object.Destroy(m_glowMat);
        }
    }

    /// <summary>
    /// Spawns a totem zone where the owner is aiming and destroys its own carrier object in Setup.
    /// </summary>
    public class PlainsTotemDeployProjectile : MonoBehaviour, IProjectile
    {
        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            DeployTotemAtAim(owner, item);
            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Quality below 1 is treated as 1. With the fallbacks of 15 and 5, quality 4 gives 15 + 3
        /// * 5 = 30 s.
        /// </summary>
        public static float GetTotemDurationForQuality(int itemQuality)
        {
            int quality = Mathf.Max(1, itemQuality);
            float baseDuration = MagicStavesModule.PlainsTotemDuration != null ? MagicStavesModule.PlainsTotemDuration.Value : 15f;
            float perLevel = MagicStavesModule.PlainsTotemExtraDurationPerLevel != null ? MagicStavesModule.PlainsTotemExtraDurationPerLevel.Value : 5f;
            return baseDuration + (quality - 1) * perLevel;
        }

        /// <summary>
        /// The duration is shown with no decimals, in Russian when that language is selected and in
        /// English otherwise.
        /// </summary>
        public string GetTooltipString(int itemQuality)
        {
            float duration = GetTotemDurationForQuality(itemQuality);
            if (MagicStavesModule.IsRussianLanguageSelected())
            {
                return string.Format("\n<color=#ff4455>Поле Тотема ({0:F0} сек., лимит: 1 тотем):\n• Враги: -40% к скорости передвижения\n• Игроки: +10% к скорости, +50% к регенерации HP и эйтра, -30% ко всем расходам</color>", duration);
            }
            return string.Format("\n<color=#ff4455>Totem Aura ({0:F0} s, max 1 totem):\n• Enemies: -40% movement speed\n• Players: +10% move speed, +50% HP & Eitr regen, -30% to all action costs</color>", duration);
        }

        private static void DeployTotemAtAim(Character owner, ItemDrop.ItemData weapon)
        {
            if (owner == null) return;

            Vector3 aimOrigin = owner.GetEyePoint();
            Vector3 fireDir = owner.GetLookDir();
            if (owner == Player.m_localPlayer && GameCamera.instance != null)
            {
                Transform camTr = GameCamera.instance.transform;
                aimOrigin = camTr.position;
                fireDir = camTr.forward;
            }

            // Characters are not in this mask, so the aim ray passes through creatures to the
            // ground or structures behind them.
            int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // Default spot 4.5 m ahead of the owner, used when the aim ray finds nothing within 20
            // m.
            Vector3 targetPos = owner.transform.position + owner.transform.forward * 4.5f;
            if (Physics.Raycast(aimOrigin, fireDir, out RaycastHit hit, 20f, mask, QueryTriggerInteraction.Ignore))
            {
                // The aim hit is accepted only if it lies more than 0.2 ahead of the owner along
                // the look direction, which rejects surfaces behind the character.
                if (Vector3.Dot(hit.point - owner.transform.position, owner.GetLookDir()) > 0.2f)
                {
                    targetPos = hit.point;
                }
            }

            // Casts down from 3 m above the spot, for up to 10 m, to snap it onto the ground; with
            // no hit the spot is kept as is.
            if (Physics.Raycast(targetPos + Vector3.up * 3f, Vector3.down, out RaycastHit groundHit, 10f, mask, QueryTriggerInteraction.Ignore))
            {
                targetPos = groundHit.point;
            }

            Quaternion deployRot = Quaternion.identity;
            Vector3 toOwner = owner.transform.position - targetPos;
            toOwner.y = 0;
            // The totem faces away from the owner on the horizontal plane. Within 0.1 m
            // horizontally the default rotation is kept.
            if (toOwner.sqrMagnitude > 0.01f)
            {
                deployRot = Quaternion.LookRotation(-toOwner.normalized, Vector3.up);
            }

            int quality = (weapon != null) ? Mathf.Max(1, weapon.m_quality) : 1;
            float duration = GetTotemDurationForQuality(quality);

            GameObject totemObj;
            if (MagicStavesModule.s_plainsTotemZonePrefab != null)
            {
                totemObj = UnityEngine.Object.Instantiate(MagicStavesModule.s_plainsTotemZonePrefab, targetPos, deployRot);
            }
            else
            {
                totemObj = new GameObject("PlainsBloodHarvestTotem_Deployed");
                totemObj.transform.position = targetPos;
                totemObj.transform.rotation = deployRot;
                totemObj.AddComponent<PlainsBloodHarvestTotemZone>();
            }

            PlainsBloodHarvestTotemZone zone = totemObj.GetComponent<PlainsBloodHarvestTotemZone>();
            if (zone != null)
            {
                // The zone is initialised with owner and duration before it is handed to the
                // module's deployed-totem registry.
                zone.Init(owner, duration);
                MagicStavesModule.RegisterDeployedTotem(owner, zone);
            }

            // The skill is raised on every deploy, even when no zone component was found.
            owner.RaiseSkill(Skills.SkillType.BloodMagic, 1.5f);
        }
    }
}
