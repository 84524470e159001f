/*
 * Adds two dual-wield axe items to the game by cloning a vanilla dual-axe prefab, swapping its
 * dropped, held and skinned meshes for embedded custom meshes, and setting their stats and Forge
 * recipes from config entries. Awake binds the config and translations, subscribes registration
 * handlers to Jotunn events and applies the Harmony patches. When vanilla prefabs become
 * available, RegisterCustomDualAxes loads the embedded meshes, textures and materials once into
 * static fields. It then measures where the donor's own skinned axes sit in each hand bone and
 * caches that pose in static fields. BuildDualSkinnedMesh later reads that cache, or a
 * finger-based fallback, to place each custom axe on its hand bone, so the cache must be filled
 * before any item is registered.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using UnityEngine;
using Unity.Collections;

namespace NewDualAxesMod
{
    /// <summary>
    /// The dependency attribute makes BepInEx load Jotunn before this plugin, so the Jotunn
    /// managers used in Awake are available.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class NewDualAxesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches applied under this id.
        /// </summary>
        public const string PluginGUID = "com.ixdatix.weaponpack";
        public const string PluginName = "Ixdatix's Weapon Pack";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// These names become the cloned prefab names, and SwampPrefabName also serves as the
        /// lookup key that detects an earlier registration.
        /// </summary>
        public const string SwampPrefabName = "AxeDualSwamp";
        public const string PlainsPrefabName = "AxeDualPlains";

        /// <summary>
        /// Static copy of the plugin logger, assigned first in Awake, so the static helpers further
        /// down can log; they use ?. because they may run while it is still null.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource ModLogger;

        // --- Swamp Dual Axes Config ---
        public static ConfigEntry<float> SwampSlashDamage;
        /// <summary>
        /// Per-level values are kept separate from the base values and end up in m_damagesPerLevel,
        /// while the base values go to m_damages.
        /// </summary>
        public static ConfigEntry<float> SwampSlashPerLevel;
        public static ConfigEntry<float> SwampPoisonDamage;
        public static ConfigEntry<float> SwampPoisonPerLevel;
        public static ConfigEntry<float> SwampChopDamage;
        public static ConfigEntry<float> SwampChopPerLevel;
        public static ConfigEntry<int> SwampMinStationLevel;
        /// <summary>
        /// Recipe text in the form Prefab:Amount:AmountPerLevel with comma-separated entries;
        /// ParseAndAddRequirements turns it into requirements.
        /// </summary>
        public static ConfigEntry<string> SwampRecipeConfig;
        /// <summary>
        /// Multiplied by the base length of 0.76 m after being clamped to 0.25 to 3.0 in
        /// RegisterCustomDualAxes.
        /// </summary>
        public static ConfigEntry<float> SwampVisualScale;

        // --- Plains Dual Axes Config ---
        public static ConfigEntry<float> PlainsSlashDamage;
        public static ConfigEntry<float> PlainsSlashPerLevel;
        public static ConfigEntry<float> PlainsChopDamage;
        public static ConfigEntry<float> PlainsChopPerLevel;
        /// <summary>
        /// Read once at registration, so a change takes effect only when items are registered
        /// again.
        /// </summary>
        public static ConfigEntry<int> PlainsMinStationLevel;
        public static ConfigEntry<string> PlainsRecipeConfig;
        public static ConfigEntry<float> PlainsVisualScale;

        // Grip Fine-Tuning
        public static ConfigEntry<Vector3> GripPositionOffset;
        /// <summary>
        /// Both grip offsets are applied on top of the auto-matched pose in BuildHandToMeshMatrix,
        /// mirrored for the left hand.
        /// </summary>
        public static ConfigEntry<Vector3> GripRotationOffset;

        private Harmony m_harmony;
        /// <summary>
        /// Set only after both axes are registered; together with an ItemManager lookup it stops
        /// duplicate registration when the prefab event fires again.
        /// </summary>
        private bool m_itemsRegistered = false;

        /// <summary>
        /// Shared by both hands and every registration pass; EnsureAssetsLoaded fills them only
        /// while the right mesh is still null.
        /// </summary>
        private static Mesh s_swampRightMesh, s_swampLeftMesh;
        private static Material s_swampRightMat, s_swampLeftMat;
        private static Sprite s_swampIcon;

        /// <summary>
        /// Donor bone indices chosen by SelectWeaponBoneIndices; -1 means not found yet, and
        /// BuildDualSkinnedMesh then selects indices again.
        /// </summary>
        internal static int s_cachedRightBoneIdx = -1;
        internal static int s_cachedLeftBoneIdx = -1;

        /// <summary>
        /// Axe orientation in the hand bone's frame: local Y follows the shaft and local Z points
        /// at the blade.
        /// </summary>
        internal static Quaternion s_cachedRightRotInBone = Quaternion.identity;
        internal static Quaternion s_cachedLeftRotInBone = Quaternion.identity;

        /// <summary>
        /// Grip point as an offset from the hand bone origin along the bone's axes, in world-scale
        /// meters; BuildHandToMeshMatrix divides it by the bone scale.
        /// </summary>
        internal static Vector3 s_cachedRightGripInBone = Vector3.zero;
        internal static Vector3 s_cachedLeftGripInBone = Vector3.zero;

        /// <summary>
        /// Share of the donor axe length between its pommel end and the bone origin, clamped to
        /// 0.05 to 0.65 when measured; 0.33 until then.
        /// </summary>
        internal static float s_cachedRightPommelRatio = 0.33f;
        internal static float s_cachedLeftPommelRatio = 0.33f;
        /// <summary>
        /// True only when both hands were measured; otherwise BuildHandToMeshMatrix uses the
        /// finger-based fallback for both hands.
        /// </summary>
        internal static bool s_cachedVanillaPoseValid = false;

        private static Mesh s_plainsRightMesh, s_plainsLeftMesh;
        private static Material s_plainsRightMat, s_plainsLeftMat;
        private static Sprite s_plainsIcon;

        /// <summary>
        /// BindConfigs must run before any registration handler, because RegisterCustomDualAxes
        /// reads the config values when the prefab event fires.
        /// </summary>
        private void Awake()
        {
            ModLogger = Logger;
            BindConfigs();
            MagicStavesModule.BindConfigs(Config);
            EitrFoodsModule.BindConfigs(Config);
            RegisterLocalizations();
            MagicStavesModule.RegisterLocalizations();
            EitrFoodsModule.RegisterLocalizations();
            // Three handlers share the same vanilla-prefab event; the guard at the top of
            // RegisterCustomDualAxes covers repeated firing for the axes.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterCustomDualAxes;
            PrefabManager.OnVanillaPrefabsAvailable += MagicStavesModule.RegisterAllStavesAndParts;
            PrefabManager.OnVanillaPrefabsAvailable += EitrFoodsModule.RegisterAllEitrFoods;
            // Item, menu-scene item and piece registration events all lead to the same ObjectDB
            // repair pass.
            ItemManager.OnItemsRegistered += OnJotunnItemsRegistered;
            ItemManager.OnItemsRegisteredFejd += OnJotunnItemsRegistered;
            PieceManager.OnPiecesRegistered += OnJotunnItemsRegistered;
            // A patching failure is logged and Awake carries on, so the items still register even
            // when the Harmony patches fail.
            try
            {
                m_harmony = new Harmony(PluginGUID);
                m_harmony.PatchAll();
            }
            catch (Exception ex) { Logger.LogError("Harmony PatchAll error: " + ex); }
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded successfully!");
        }

        /// <summary>
        /// Removes exactly the delegates added in Awake; method-group delegates to the same target
        /// and method compare equal, so the -= calls match.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCustomDualAxes;
            PrefabManager.OnVanillaPrefabsAvailable -= MagicStavesModule.RegisterAllStavesAndParts;
            PrefabManager.OnVanillaPrefabsAvailable -= EitrFoodsModule.RegisterAllEitrFoods;
            ItemManager.OnItemsRegistered -= OnJotunnItemsRegistered;
            ItemManager.OnItemsRegisteredFejd -= OnJotunnItemsRegistered;
            PieceManager.OnPiecesRegistered -= OnJotunnItemsRegistered;
            if (m_harmony != null) m_harmony.UnpatchSelf();
        }

        /// <summary>
        /// Runs only once an ObjectDB instance exists, since the helper works against it.
        /// </summary>
        private void OnJotunnItemsRegistered()
        {
            if (ObjectDB.instance != null) EquipmentDropPrefabRepairHelper.EnsureCustomPrefabsReadyInObjectDB(ObjectDB.instance);
        }

        /// <summary>
        /// Section names begin with a number so the sections sort in this order in the config file.
        /// </summary>
        private void BindConfigs()
        {
            // 1. Swamp Dual Axes
            SwampSlashDamage = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "SlashDamage", 65f, "Base Slash damage at quality level 1.");
            SwampSlashPerLevel = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "SlashDamagePerLevel", 6f, "Additional Slash damage per upgrade level.");
            SwampPoisonDamage = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "PoisonDamage", 15f, "Base Poison damage at quality level 1.");
            SwampPoisonPerLevel = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "PoisonDamagePerLevel", 5f, "Additional Poison damage per upgrade level.");
            SwampChopDamage = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "ChopDamage", 50f, "Base tree Chop damage at quality level 1.");
            SwampChopPerLevel = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "ChopDamagePerLevel", 3f, "Additional Chop damage per upgrade level.");
            SwampMinStationLevel = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "MinForgeLevel", 2, "Minimum Forge level required to craft.");
            SwampRecipeConfig = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "Recipe", "Iron:25:12,ElderBark:12:6,Root:2:1,Guck:6:3", "Crafting requirements in format Prefab:Amount:AmountPerLevel separated by commas.");
            SwampVisualScale = Config.Bind("1. Swamp Dual Axes (Bogroot Twin Axes)", "VisualScale", 1.00f, "Visual 3D model scale multiplier (1.0 = authentic ~0.76m axe length).");

            // 2. Plains Dual Axes
            PlainsSlashDamage = Config.Bind("2. Plains Dual Axes (Berserkers Fang Axes)", "SlashDamage", 115f, "Base Slash damage at quality level 1.");
            PlainsSlashPerLevel = Config.Bind("2. Plains Dual Axes (Berserkers Fang Axes)", "SlashDamagePerLevel", 6f, "Additional Slash damage per upgrade level.");
            PlainsChopDamage = Config.Bind("2. Plains Dual Axes (Berserkers Fang Axes)", "ChopDamage", 70f, "Base tree Chop damage at quality level 1.");
            PlainsChopPerLevel = Config.Bind("2. Plains Dual Axes (Berserkers Fang Axes)", "ChopDamagePerLevel", 3f, "Additional Chop damage per upgrade level.");
            PlainsMinStationLevel = Config.Bind("2. Plains Dual Axes (Berserkers Fang Axes)", "MinForgeLevel", 4, "Minimum Forge level required to craft.");
            PlainsRecipeConfig = Config.Bind("2. Plains Dual Axes (Berserkers Fang Axes)", "Recipe", "BlackMetal:30:15,FineWood:10:5,LinenThread:15:8,LoxPelt:4:2", "Crafting requirements in format Prefab:Amount:AmountPerLevel separated by commas.");
            PlainsVisualScale = Config.Bind("2. Plains Dual Axes (Berserkers Fang Axes)", "VisualScale", 1.00f, "Visual 3D model scale multiplier (1.0 = authentic ~0.87m axe length).");

            // 3. Grip Fine-Tuning
            GripPositionOffset = Config.Bind("3. Grip Fine-Tuning", "GripPositionOffsetMeters", Vector3.zero, "Optional fine-tuning offset in meters (X=side, Y=along handle, Z=blade forward) relative to auto-matched vanilla grip.");
            GripRotationOffset = Config.Bind("3. Grip Fine-Tuning", "GripRotationOffsetDegrees", Vector3.zero, "Optional fine-tuning Euler rotation offset in degrees relative to auto-matched vanilla grip.");
        }

        private void RegisterLocalizations()
        {
            // Registers the display texts behind the $item_axedual_* tokens that
            // RegisterDualAxeWeapon puts on each item.
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();

            loc.AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_axedual_swamp", "Bogroot Twin Axes" },
                { "item_axedual_swamp_desc", "An asymmetric pair of Swamp war-axes: a rune-etched forged iron blade for the off-hand and a cursed Draugr axe bound in living bog roots dripping with toxic guck." },
                { "item_axedual_plains", "Berserker's Fang Axes" },
                { "item_axedual_plains_desc", "Brutal Fuling Berserker twin war-axes forged from dark emerald Black Metal, armed with armor-splitting back-spikes and studded with predator fangs." }
            });

            loc.AddTranslation("Russian", new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_axedual_swamp", "Корнерубы Топей" },
                { "item_axedual_swamp_desc", "Асимметричная пара болотных топоров: кованая железная секира со скандинавскими рунами для левой руки и проклятое лезвие драугров на живом корневище, сочащееся ядовитой слизью." },
                { "item_axedual_plains", "Клыкастые Топоры Берсерка" },
                { "item_axedual_plains_desc", "Свирепые парные топоры берсерка фулингов из тёмно-изумрудного чёрного металла с пробивными шипами-клевцами на обухе и ошейником из хищных клыков." }
            });
        }

        /// <summary>
        /// Builds both items in order: shader lookup, asset load, donor selection, pose caching,
        /// then one RegisterDualAxeWeapon call per axe; any exception is logged instead of thrown.
        /// </summary>
        private void RegisterCustomDualAxes()
        {
            try
            {
                // Returns early only when the flag is set and Jotunn still knows the swamp item;
                // if the item was dropped, the whole registration runs again.
                if (m_itemsRegistered && ItemManager.Instance.GetItem(SwampPrefabName) != null) return;

                // The shader must be known before EnsureAssetsLoaded, because every material is
                // built with it.
                Shader valheimShader = FindValheimStandardShader();
                EnsureAssetsLoaded(valheimShader);

                // Falls back to the second donor when the first is not a known prefab; the same
                // name is then cloned for both axes.
                string donorName = "AxeBerzerkr";
                if (PrefabManager.Instance.GetPrefab(donorName) == null) donorName = "AxeEarly";
                
                GameObject donor = PrefabManager.Instance.GetPrefab(donorName);
                if (donor == null)
                {
                    Logger.LogError("Could not find vanilla dual axe donor prefab (AxeBerzerkr / AxeEarly)!");
                    return;
                }
                // The pose cache must be filled before RegisterDualAxeWeapon, because
                // BuildDualSkinnedMesh reads the static pose fields while it builds the skinned
                // mesh.
                CacheVanillaDualAxePoseFromDonor(donor);

                // Example: VisualScale 1.5 gives 0.76 * 1.5 = 1.14 m; a value of 10 is clamped to
                // 3 and gives 2.28 m.
                float swampTargetLen = 0.76f * Mathf.Clamp(SwampVisualScale.Value, 0.25f, 3.0f);
                float plainsTargetLen = 0.87f * Mathf.Clamp(PlainsVisualScale.Value, 0.25f, 3.0f);

                // The trailing numbers are tool tier 2, block power 28, deflection 20, attack
                // force 35, durability 175, primary stamina 12 and secondary stamina 24; true adds
                // the glow light.
                RegisterDualAxeWeapon(
                    SwampPrefabName, donorName, "$item_axedual_swamp", "$item_axedual_swamp_desc", s_swampIcon, 
                    s_swampRightMesh, s_swampRightMat, s_swampLeftMesh, s_swampLeftMat, swampTargetLen, true,
                    SwampMinStationLevel.Value, SwampRecipeConfig.Value, 
                    SwampSlashDamage.Value, SwampSlashPerLevel.Value, 
                    SwampPoisonDamage.Value, SwampPoisonPerLevel.Value, 
                    SwampChopDamage.Value, SwampChopPerLevel.Value, 
                    2, 28f, 20f, 35f, 175f, 12f, 24f);

                // Passes zero poison damage and no glow light, and uses its own tier, block,
                // durability and stamina values.
                RegisterDualAxeWeapon(
                    PlainsPrefabName, donorName, "$item_axedual_plains", "$item_axedual_plains_desc", s_plainsIcon, 
                    s_plainsRightMesh, s_plainsRightMat, s_plainsLeftMesh, s_plainsLeftMat, plainsTargetLen, false,
                    PlainsMinStationLevel.Value, PlainsRecipeConfig.Value, 
                    PlainsSlashDamage.Value, PlainsSlashPerLevel.Value, 
                    0f, 0f, 
                    PlainsChopDamage.Value, PlainsChopPerLevel.Value, 
                    4, 42f, 30f, 45f, 200f, 14f, 28f);

                m_itemsRegistered = true;
                Logger.LogInfo($"Registered custom dual axes cleanly: {SwampPrefabName} and {PlainsPrefabName}");
            }
            catch (Exception ex) { Logger.LogError("Failed to register custom dual axes: " + ex); }
        }

        /// <summary>
        /// Clears the valid flag first, so every early return below leaves the skinned build on the
        /// finger-based fallback.
        /// </summary>
        private void CacheVanillaDualAxePoseFromDonor(GameObject donorPrefab)
        {
            s_cachedVanillaPoseValid = false;
            Transform attachSkinTarget = donorPrefab.transform.Find("attach_skin");
            if (attachSkinTarget == null) return;

            var smrs = attachSkinTarget.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer donorSmr = null;
            for (int i = 0; i < smrs.Length; i++)
            {
                // Takes the first renderer with at least 32 vertices and no "glow" in its name,
                // the same filter ApplyCustomDualAxeVisuals uses, so the pose is measured on the
                // renderer that later gets replaced.
                if (smrs[i] != null && smrs[i].sharedMesh != null && smrs[i].sharedMesh.vertexCount >= 32 && !smrs[i].name.ToLowerInvariant().Contains("glow"))
                {
                    donorSmr = smrs[i];
                    break;
                }
            }
            if (donorSmr == null) return;

            Mesh donorMesh = donorSmr.sharedMesh;
            Transform[] bones = donorSmr.bones;
            Matrix4x4[] bpos = donorMesh.bindposes;
            // A donor without bones or bindposes cannot be measured, and the cached indices stay
            // unchanged.
            if (bones == null || bpos == null || bones.Length == 0 || bpos.Length == 0) return;

            // The bone indices are cached even if the pose measurement below fails, so
            // BuildDualSkinnedMesh can still reuse them.
            BoneWeight[] weights = ExtractBoneWeightsReliable(donorMesh);
            SelectWeaponBoneIndices(bones, bpos, weights, out int rIdx, out int lIdx);
            s_cachedRightBoneIdx = rIdx;
            s_cachedLeftBoneIdx = lIdx;

            // Bake the donor mesh once to gather vertices and triangles
            Mesh bakedMesh = new Mesh();
            Vector3[] bakedVerts = null;
            int[] bakedTris = null;
            try
            {
                // The vertex and triangle arrays are copied out before the finally block destroys
                // the temporary mesh.
                donorSmr.BakeMesh(bakedMesh, true);
                bakedVerts = bakedMesh.vertices;
                bakedTris = bakedMesh.triangles;
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("[NewDualAxes] BakeMesh on donor failed: " + ex.Message);
            }
            finally
            {
                UnityEngine.Object.Destroy(bakedMesh);
            }

            // Fewer than 24 baked vertices is treated as unusable and ends the measurement with
            // the pose marked invalid.
            if (bakedVerts == null || bakedVerts.Length < 24)
            {
                Logger?.LogWarning("[NewDualAxes] BakeMesh returned insufficient vertices (" + (bakedVerts == null ? 0 : bakedVerts.Length) + ")");
                return;
            }

            // 1. Right Hand extraction from isolated cluster
            bool rExtracted = ExtractSingleHandPoseFromBaked(donorSmr, bones, rIdx, lIdx, bakedVerts, bakedTris, weights,
                out s_cachedRightRotInBone, out s_cachedRightGripInBone, out s_cachedRightPommelRatio, "Right");

            // 2. Left Hand extraction from isolated cluster
            bool lExtracted = ExtractSingleHandPoseFromBaked(donorSmr, bones, lIdx, rIdx, bakedVerts, bakedTris, weights,
                out s_cachedLeftRotInBone, out s_cachedLeftGripInBone, out s_cachedLeftPommelRatio, "Left");

            s_cachedVanillaPoseValid = rExtracted && lExtracted;
        }

        /// <summary>
        /// Isolates the vertices of one hand's axe, expresses them in that hand bone's frame and
        /// derives a rotation and grip from them; returns false and keeps the defaults when fewer
        /// than 12 points are found.
        /// </summary>
        private bool ExtractSingleHandPoseFromBaked(
            SkinnedMeshRenderer smr,
            Transform[] bones,
            int boneIdx,
            int otherBoneIdx,
            Vector3[] bakedVerts,
            int[] bakedTris,
            BoneWeight[] weights,
            out Quaternion rotInBone,
            out Vector3 gripInBoneMeters,
            out float pommelRatio,
            string sideLabel)
        {
            // Defaults are assigned first so the out values are defined on every false return.
            rotInBone = Quaternion.identity;
            gripInBoneMeters = Vector3.zero;
            pommelRatio = 0.33f;

            if (boneIdx < 0 || boneIdx >= bones.Length || bones[boneIdx] == null) return false;
            Transform handBone = bones[boneIdx];
            Transform otherHand = (otherBoneIdx >= 0 && otherBoneIdx < bones.Length) ? bones[otherBoneIdx] : null;

            // Used only by the connected-component fallback: the right hand takes the largest mesh
            // component and the left hand the second largest.
            bool pickLargest = sideLabel == "Right"; 

            // Cluster Isolation via dedicated live BakeMesh dump
            Mesh bakedMesh = new Mesh();
            Vector3[] dumpedVerts = null;
            try
            {
                smr.BakeMesh(bakedMesh);
                dumpedVerts = bakedMesh.vertices;
            }
            catch { }
            finally
            {
                UnityEngine.Object.Destroy(bakedMesh);
            }

            // The matrix is chosen to match whichever vertex array is used: position and rotation
            // only for the unscaled dump, the full local-to-world matrix otherwise.
            Vector3[] useVerts = dumpedVerts != null && dumpedVerts.Length == bakedVerts.Length ? dumpedVerts : bakedVerts;
            Matrix4x4 bakeMatrix = (dumpedVerts != null && dumpedVerts.Length == bakedVerts.Length)
                ? Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one)
                : smr.transform.localToWorldMatrix;

            var clusterPoints = new System.Collections.Generic.List<Vector3>(useVerts.Length / 2);
            // Each world point becomes an offset from the bone origin rotated into bone axes, not
            // scaled by the bone, so distances stay in world meters.
            Quaternion invRot = Quaternion.Inverse(handBone.rotation);
            Vector3 handPos = handBone.position;

            // SKELETAL SKINNING ISOLATION
            if (weights != null && weights.Length == useVerts.Length)
            {
                for (int j = 0; j < useVerts.Length; j++)
                {
                    BoneWeight w = weights[j];
                    float handWeight = 0f;
                    if (w.boneIndex0 == boneIdx) handWeight += w.weight0;
                    if (w.boneIndex1 == boneIdx) handWeight += w.weight1;
                    if (w.boneIndex2 == boneIdx) handWeight += w.weight2;
                    if (w.boneIndex3 == boneIdx) handWeight += w.weight3;

                    // A vertex joins the cluster when this bone's weights on it sum to at least
                    // 0.45; for example, weights 0.3 and 0.2 on the same bone give 0.5 and the
                    // vertex is kept.
                    if (handWeight >= 0.45f)
                    {
                        Vector3 wPos = bakeMatrix.MultiplyPoint3x4(useVerts[j]);
                        clusterPoints.Add(invRot * (wPos - handPos));
                    }
                }
            }

            // GEOMETRIC FALLBACK ISOLATION
            if (clusterPoints.Count < 12)
            {
                clusterPoints.Clear();
                // With hands more than 2 cm apart, each vertex goes to the nearer hand bone; an
                // exact tie goes to this hand.
                if (otherHand != null && Vector3.Distance(handBone.position, otherHand.position) > 0.02f)
                {
                    // Vector distance split to filter closer points to our hand
                    Vector3 otherPos = otherHand.position;
                    for (int j = 0; j < useVerts.Length; j++)
                    {
                        Vector3 wPos = bakeMatrix.MultiplyPoint3x4(useVerts[j]);
                        if ((wPos - handPos).sqrMagnitude <= (wPos - otherPos).sqrMagnitude)
                        {
                            clusterPoints.Add(invRot * (wPos - handPos));
                        }
                    }
                }
                else if (bakedTris != null && bakedTris.Length >= 12)
                {
                    // Connected component sweep
                    bool[] mask = SplitConnectedComponentMask(useVerts, bakedTris, pickLargest);
                    for (int j = 0; j < useVerts.Length; j++)
                    {
                        if (mask == null || mask[j])
                        {
                            Vector3 wPos = bakeMatrix.MultiplyPoint3x4(useVerts[j]);
                            clusterPoints.Add(invRot * (wPos - handPos));
                        }
                    }
                }
            }

            if (clusterPoints.Count < 12)
            {
                Logger?.LogWarning($"[NewDualAxes] Could not isolate {sideLabel} axe cluster from BakeMesh (pts={clusterPoints.Count})");
                return false;
            }

            Vector3[] hVerts = clusterPoints.ToArray();
            // The point count is at least 12 here, which ComputeExact3DAxeFrame relies on for its
            // centroid and bounds.
            ComputeExact3DAxeFrame(hVerts, handBone, out Vector3 shaftDir, out Vector3 bladeDir, out Vector3 gripPointMeters, out float donorLenMeters, out pommelRatio);

            // Forward is the blade and up is the shaft, so a custom mesh whose length runs along
            // +Y and whose blade faces +Z lines up with the donor axe.
            rotInBone = Quaternion.LookRotation(bladeDir, shaftDir);
            gripInBoneMeters = gripPointMeters; 

            Logger?.LogInfo($"[NewDualAxes] Extracted EXACT vanilla {sideLabel} hand pose from '{handBone.name}' ({hVerts.Length} pts): donorLen={donorLenMeters:F3}m, shaftDir={shaftDir.ToString("F3")}, bladeDir={bladeDir.ToString("F3")}, gripMeters={gripPointMeters.ToString("F3")}, pommelRatio={pommelRatio:F2}");
            return true;
        }

        /// <summary>
        /// Finds the axe's shaft axis by principal component analysis, turns it so the head end is
        /// positive, then finds the blade direction and grip point in the hand bone frame.
        /// </summary>
        private static void ComputeExact3DAxeFrame(Vector3[] pts, Transform handBone, out Vector3 shaftDir, out Vector3 bladeDir, out Vector3 gripPointMeters, out float donorLenMeters, out float pommelRatio)
        {
            // The caller guarantees at least 12 points, so the division cannot be by zero.
            Vector3 centroid = Vector3.zero;
            for (int i = 0; i < pts.Length; i++) centroid += pts[i];
            centroid /= pts.Length;

            // Covariance sums are left unnormalized, since power iteration only needs the
            // direction of the dominant eigenvector.
            float cxx = 0, cxy = 0, cxz = 0, cyy = 0, cyz = 0, czz = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector3 p = pts[i] - centroid;
                cxx += p.x * p.x;
                cxy += p.x * p.y;
                cxz += p.x * p.z;
                cyy += p.y * p.y;
                cyz += p.y * p.z;
                czz += p.z * p.z;
            }

            // Power iteration on the covariance, seeded with the longest bounding-box axis
            Vector3 minC = pts[0], maxC = pts[0];
            for (int i = 1; i < pts.Length; i++)
            {
                minC = Vector3.Min(minC, pts[i]);
                maxC = Vector3.Max(maxC, pts[i]);
            }
            Vector3 ext = maxC - minC;
            int longest = GetLongestAxis(ext);
            Vector3 v = Vector3.zero;
            v[longest] = 1f;

            // Each pass multiplies by the covariance matrix and renormalizes; 24 passes converge
            // toward the dominant eigenvector, whose sign is still arbitrary and is settled by the
            // thickness test.
            for (int iter = 0; iter < 24; iter++)
            {
                Vector3 nxtV = new Vector3(
                    cxx * v.x + cxy * v.y + cxz * v.z,
                    cxy * v.x + cyy * v.y + cyz * v.z,
                    cxz * v.x + cyz * v.y + czz * v.z
                );
                if (nxtV.sqrMagnitude > 1e-12f) v = nxtV.normalized;
            }

            shaftDir = v.normalized;

            // Points are relative to the bone origin, so a negative minProj means the shaft
            // extends behind the hand.
            float minProj = float.MaxValue, maxProj = float.MinValue;
            for (int i = 0; i < pts.Length; i++)
            {
                float proj = Vector3.Dot(pts[i], shaftDir);
                if (proj < minProj) minProj = proj;
                if (proj > maxProj) maxProj = proj;
            }

            // The 0.05 m floor keeps the pommel ratio and the percentage bands below from dividing
            // by or scaling with zero.
            donorLenMeters = Mathf.Max(0.05f, maxProj - minProj);

            // THICKNESS-BASED POMMEL VALIDATION: Check which end of the shaft is the slim pommel
            float midProj = 0.5f * (minProj + maxProj);
            float thickA = 0, thickB = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                float proj = Vector3.Dot(pts[i], shaftDir);
                Vector3 comp = pts[i] - shaftDir * proj;
                float d2 = comp.sqrMagnitude;
                if (proj < midProj) { if (d2 > thickA) thickA = d2; }
                else { if (d2 > thickB) thickB = d2; }
            }
            // Example: thickA 0.02 against thickB 0.01 exceeds 0.0115, so the axis is flipped and
            // the range [min, max] becomes [-max, -min].
            if (thickA > thickB * 1.15f)
            {
                shaftDir = -shaftDir;
                float tmp = minProj; minProj = -maxProj; maxProj = -tmp;
            }
            else if (Mathf.Abs(thickB - thickA) <= thickB * 0.15f && Mathf.Abs(minProj) > Mathf.Abs(maxProj))
            {
                shaftDir = -shaftDir;
                float tmp = minProj; minProj = -maxProj; maxProj = -tmp;
            }

            // RECONSTRUCT CENTROID LINE (handle section between 8% and 48% of the length)
            float centerStart = minProj + 0.08f * donorLenMeters;
            float centerEnd = minProj + 0.48f * donorLenMeters;
            Vector3 axisCenter = Vector3.zero;
            int centerCount = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                float proj = Vector3.Dot(pts[i], shaftDir);
                if (proj >= centerStart && proj <= centerEnd)
                {
                    axisCenter += (pts[i] - shaftDir * proj);
                    centerCount++;
                }
            }
            // With no points in the band, axisCenter stays at the bone origin.
            if (centerCount > 0) axisCenter /= centerCount;

            // Blade cross-section covariance (from 58% of the length to the head)
            float bladePlaneStart = minProj + 0.58f * donorLenMeters;
            float cxxB = 0, cxyB = 0, cxzB = 0, cyyB = 0, cyzB = 0, czzB = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                float proj = Vector3.Dot(pts[i], shaftDir);
                if (proj >= bladePlaneStart)
                {
                    Vector3 compPt = pts[i] - shaftDir * proj;
                    Vector3 radial = compPt - axisCenter;
                    cxxB += radial.x * radial.x;
                    cxyB += radial.x * radial.y;
                    cxzB += radial.x * radial.z;
                    cyyB += radial.y * radial.y;
                    cyzB += radial.y * radial.z;
                    czzB += radial.z * radial.z;
                }
            }

            // The seed is perpendicular to the shaft, crossing with X unless the shaft is nearly
            // parallel to X, where Y is used instead.
            Vector3 tmpSide = Mathf.Abs(shaftDir.x) < 0.8f ? Vector3.Cross(shaftDir, Vector3.right) : Vector3.Cross(shaftDir, Vector3.up);
            Vector3 bladeDirTentative = tmpSide.normalized;
            for (int iter = 0; iter < 20; iter++)
            {
                Vector3 nxtV = new Vector3(
                    cxxB * bladeDirTentative.x + cxyB * bladeDirTentative.y + cxzB * bladeDirTentative.z,
                    cxyB * bladeDirTentative.x + cyyB * bladeDirTentative.y + cyzB * bladeDirTentative.z,
                    cxzB * bladeDirTentative.x + cyzB * bladeDirTentative.y + czzB * bladeDirTentative.z
                );
                // Removing the shaft component after each multiply keeps the blade direction
                // perpendicular to the shaft.
                nxtV = nxtV - shaftDir * Vector3.Dot(nxtV, shaftDir);
                if (nxtV.sqrMagnitude > 1e-12f) bladeDirTentative = nxtV.normalized;
            }

            // Blade side: point toward the fingers of the hand bone
            Vector3 gripDelta = axisCenter;
            if (handBone != null && handBone.childCount > 0)
            {
                Quaternion inv = Quaternion.Inverse(handBone.rotation);
                Vector3 aSum = Vector3.zero;
                int cnt = 0;
                for (int j = 0; j < handBone.childCount; j++)
                {
                    Transform ch = handBone.GetChild(j);
                    if (ch == null) continue;
                    string cn = ch.name.ToLowerInvariant();
                    if (cn.Contains("index") || cn.Contains("middle") || cn.Contains("ring") || cn.Contains("pinky"))
                    {
                        aSum += inv * (ch.position - handBone.position);
                        cnt++;
                    }
                }
                if (cnt > 0 && aSum.sqrMagnitude > 1e-6f)
                {
                    gripDelta = aSum / cnt;
                }
            }

            Vector3 sideB = bladeDirTentative;

            // The blade's sign is chosen to face the fingers' side, measured in the plane
            // perpendicular to the shaft.
            if (gripDelta.sqrMagnitude > 1e-6f)
            {
                Vector3 gripPlaneVec = gripDelta - shaftDir * Vector3.Dot(gripDelta, shaftDir);
                if (gripPlaneVec.sqrMagnitude > 1e-6f)
                {
                    if (Vector3.Dot(sideB, gripPlaneVec) < 0f)
                        sideB = -sideB;
                }
            }
            else
            {
                float maxB = 0f, maxP = 0f;
                for (int i = 0; i < pts.Length; i++)
                {
                    float proj = Vector3.Dot(pts[i], shaftDir);
                    if (proj >= bladePlaneStart)
                    {
                        Vector3 compPt = pts[i] - shaftDir * proj - axisCenter;
                        float dotB = Vector3.Dot(compPt, sideB);
                        if (dotB > maxB) maxB = dotB;
                        if (-dotB > maxP) maxP = -dotB;
                    }
                }
                if (maxP > maxB) sideB = -sideB;
            }

            bladeDir = sideB.normalized;

            // Example: minProj -0.2 over length 0.8 gives 0.25; a pommel ending in front of the
            // bone gives a negative value and is clamped to 0.05.
            pommelRatio = Mathf.Clamp((-minProj) / donorLenMeters, 0.05f, 0.65f);

            // Grip position along the shaft: projection of the finger bones, kept inside the handle
            float fingerProj = 0f;
            if (handBone != null && handBone.childCount > 0)
            {
                Quaternion invHand = Quaternion.Inverse(handBone.rotation);
                Vector3 fingerSum = Vector3.zero;
                int fingerCount = 0;
                for (int j = 0; j < handBone.childCount; j++)
                {
                    Transform ch = handBone.GetChild(j);
                    if (ch == null) continue;
                    string cn = ch.name.ToLowerInvariant();
                    if (cn.Contains("index") || cn.Contains("middle") || cn.Contains("ring") || cn.Contains("pinky") || cn.Contains("little"))
                    {
                        fingerSum += invHand * (ch.position - handBone.position);
                        fingerCount++;
                    }
                }
                if (fingerCount > 0)
                {
                    fingerProj = Vector3.Dot(fingerSum / fingerCount, shaftDir);
                }
            }
            // Keeps the grip at least 12% of the length above the pommel and 35% below the head:
            // with min -0.2, max 0.6 and length 0.8 the range is -0.104 to 0.32.
            float targetSlidePos = Mathf.Clamp(fingerProj, minProj + 0.12f * donorLenMeters, maxProj - 0.35f * donorLenMeters);
            gripPointMeters = axisCenter + shaftDir * targetSlidePos;
        }

        /// <summary>
        /// Robust connected components extraction handling both indexed meshes and expanded vertex-duplicated meshes.
        /// Pick first or second largest cluster based on pickFirst parameter.
        /// </summary>
        private static bool[] SplitConnectedComponentMask(Vector3[] verts, int[] tris, bool pickFirst)
        {
            int vCount = verts.Length;
            int[] parent = new int[vCount];
            // Union-find forest in which every vertex starts as its own root.
            for (int i = 0; i < vCount; i++) parent[i] = i;

            // 1. Connect coincident vertices (weld zero-distance vertices)
            var posMap = new System.Collections.Generic.Dictionary<long, int>(vCount);
            for (int i = 0; i < vCount; i++)
            {
                Vector3 p = verts[i];
                // Positions are rounded to a 0.5 mm grid and hashed; vertices whose hashes match
                // are joined, which welds split seams of expanded meshes.
                long lx = Mathf.RoundToInt(p.x * 2000f);
                long ly = Mathf.RoundToInt(p.y * 2000f);
                long lz = Mathf.RoundToInt(p.z * 2000f);
                long posHash = lx * 73856093L ^ ly * 19349663L ^ lz * 83492791L;

                if (posMap.TryGetValue(posHash, out int existing)) UnionSet(parent, i, existing);
                else posMap[posHash] = i;
            }

            // 2. Connect triangle vertices
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                UnionSet(parent, tris[i], tris[i + 1]);
                UnionSet(parent, tris[i + 1], tris[i + 2]);
            }

            // 3. Count component sizes
            var compSizes = new System.Collections.Generic.Dictionary<int, int>();
            // Counts vertices per root; FindSet compresses paths as it goes, so later lookups are
            // shorter.
            for (int i = 0; i < vCount; i++)
            {
                int root = FindSet(parent, i);
                compSizes.TryGetValue(root, out int count);
                compSizes[root] = count + 1;
            }

            // Find the two largest clusters
            int largestRoot = -1;
            int secondLargestRoot = -1;
            int largestCount = 0;
            int secondLargestCount = 0;

            // One pass keeps the top two sizes; a size equal to the current largest goes to second
            // place, so tie order follows dictionary enumeration.
            foreach (var kvp in compSizes)
            {
                if (kvp.Value > largestCount)
                {
                    secondLargestRoot = largestRoot;
                    secondLargestCount = largestCount;
                    largestRoot = kvp.Key;
                    largestCount = kvp.Value;
                }
                else if (kvp.Value > secondLargestCount)
                {
                    secondLargestRoot = kvp.Key;
                    secondLargestCount = kvp.Value;
                }
            }

            if (largestRoot < 0 || secondLargestRoot < 0 || secondLargestCount < 12) return null;

            // pickFirst chooses the largest component; otherwise the second largest is used.
            int chosenRoot = pickFirst ? largestRoot : secondLargestRoot;
            bool[] mask = new bool[vCount];
            for (int i = 0; i < vCount; i++)
            {
                mask[i] = FindSet(parent, i) == chosenRoot;
            }
            return mask;
        }

        /// <summary>
        /// Path halving: each visited node is pointed at its grandparent while walking up to the
        /// root.
        /// </summary>
        private static int FindSet(int[] p, int x)
        {
            while (p[x] != x)
            {
                p[x] = p[p[x]];
                x = p[x];
            }
            return x;
        }

        /// <summary>
        /// Hangs a's root under b's root without a rank check; already-joined pairs are left alone.
        /// </summary>
        private static void UnionSet(int[] p, int a, int b)
        {
            int rootA = FindSet(p, a);
            int rootB = FindSet(p, b);
            if (rootA != rootB) p[rootA] = rootB;
        }

        /// <summary>
        /// Clones the donor under the new name, swaps its visuals, rewrites the shared item data
        /// and hands the clone to Jotunn with a Forge recipe.
        /// </summary>
        private void RegisterDualAxeWeapon(
            string prefabName, string donorPrefabName, string nameToken, string descToken, Sprite icon, 
            Mesh rightMesh, Material rightMat, Mesh leftMesh, Material leftMat, float targetWorldLengthMeters, bool addPoisonGlowLight,
            int minStationLevel, string recipeString, 
            float slashDmg, float slashPerLvl, float poisonDmg, float poisonPerLvl, 
            float chopDmg, float chopPerLvl, int toolTier, 
            float blockPower, float deflectionForce, float attackForce, float maxDurability, float attackStamina, float secondaryStamina)
        {
            // CreateClonedPrefab names the copy prefabName; a null result stops this axe only, and
            // the other axe is still registered.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefabName, donorPrefabName);
            if (clone == null) { Logger.LogError("CreateClonedPrefab returned null for " + prefabName); return; }

            // Keep the prefab at unit scale; the target length is baked into the replacement meshes.
            clone.transform.localScale = Vector3.one;

            // Ensure the clone is active.
            if (!clone.activeSelf) clone.SetActive(true);

            // Visuals are replaced before the stats are set; ApplyCustomDualAxeVisuals also refits
            // the drop collider to the new meshes.
            ApplyCustomDualAxeVisuals(clone, rightMesh, rightMat, leftMesh, leftMat, targetWorldLengthMeters, addPoisonGlowLight);

            var itemDrop = clone.GetComponent<ItemDrop>();
            if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
            {
                // The item's drop prefab points at the clone itself.
                itemDrop.m_itemData.m_dropPrefab = clone;

                var shared = itemDrop.m_itemData.m_shared;
                shared.m_name = nameToken;
                shared.m_description = descToken;

                // Without an embedded icon the donor's icons are kept.
                if (icon != null) shared.m_icons = new Sprite[] { icon };
                shared.m_maxQuality = 4;
                shared.m_weight = 2.5f;
                shared.m_toolTier = toolTier;

                shared.m_skillType = Skills.SkillType.Axes;
                shared.m_scaleByQuality = 0.0f;

                // New damage structs replace the donor's values, so every damage type not listed
                // here becomes zero.
                shared.m_damages = new HitData.DamageTypes
                {
                    m_slash = slashDmg,
                    m_poison = poisonDmg,
                    m_chop = chopDmg
                };
                shared.m_damagesPerLevel = new HitData.DamageTypes
                {
                    m_slash = slashPerLvl,
                    m_poison = poisonPerLvl,
                    m_chop = chopPerLvl
                };

                shared.m_blockPower = blockPower;
                shared.m_blockPowerPerLevel = 2.0f;
                shared.m_deflectionForce = deflectionForce;
                shared.m_deflectionForcePerLevel = 5.0f;
                shared.m_timedBlockBonus = 2.0f;
                shared.m_attackForce = attackForce;

                shared.m_useDurability = true;
                shared.m_maxDurability = maxDurability;
                shared.m_durabilityPerLevel = 50f;

                // Clears the donor's DLC tag and its on-hit status effect and chance.
                shared.m_dlc = "";
                shared.m_attackStatusEffect = null;
                shared.m_attackStatusEffectChance = 0f;

                // Per-weapon attack stamina on cloned attacks
                if (shared.m_attack != null)
                {
                    // Stamina is written to the object returned by Clone() rather than to the
                    // attack instance already on the clone.
                    shared.m_attack = shared.m_attack.Clone();
                    shared.m_attack.m_attackStamina = attackStamina;
                }
                if (shared.m_secondaryAttack != null)
                {
                    shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
                    shared.m_secondaryAttack.m_attackStamina = secondaryStamina;
                }
            }

            // The recipe is crafted and repaired at the Forge, and MinStationLevel comes from the
            // config.
            var cfg = new ItemConfig
            {
                Name = nameToken,
                Description = descToken,
                Amount = 1,
                CraftingStation = CraftingStations.Forge,
                RepairStation = CraftingStations.Forge,
                MinStationLevel = minStationLevel
            };
            if (icon != null) cfg.Icons = new Sprite[] { icon };
            // An empty recipe string adds no requirements.
            ParseAndAddRequirements(cfg, recipeString);

            // Register the clone itself, without an extra copy.
            var customItem = new CustomItem(clone, false, cfg);
            ItemManager.Instance.AddItem(customItem);
        }

        /// <summary>
        /// Example: "Iron:25:12,Root:2" adds Iron 25 plus 12 per level and Root 2 plus 0; entries
        /// with fewer than two fields or an empty name are skipped.
        /// </summary>
        internal static void ParseAndAddRequirements(ItemConfig cfg, string recipeStr)
        {
            if (string.IsNullOrEmpty(recipeStr)) return;
            foreach (var part in recipeStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var sub = part.Trim().Split(':');
                if (sub.Length >= 2)
                {
                    string prefab = sub[0].Trim();
                    int amt = 1, per = 0;
                    // TryParse sets amt to 0 on bad text, replacing the default of 1, so
                    // "Guck:x:3" still adds 0 plus 3 per level and "Guck:x" adds nothing.
                    int.TryParse(sub[1].Trim(), out amt);
                    if (sub.Length >= 3) int.TryParse(sub[2].Trim(), out per);
                    if (!string.IsNullOrEmpty(prefab))
                    {
                        if (amt > 0 || per > 0)
                            cfg.AddRequirement(new RequirementConfig(prefab, amt, per, true));
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the donor's world, attach and skinned meshes with the custom dual axe meshes.
        /// </summary>
        private void ApplyCustomDualAxeVisuals(GameObject prefab, Mesh rightMesh, Material rightMat, Mesh leftMesh, Material leftMat, float targetWorldLengthMeters, bool addPoisonGlowLight)
        {
            // Dropped-item meshes are those outside the attach, attach_back and attach_skin
            // groups; each group is handled separately below.
            var attachTarget = prefab.transform.Find("attach");
            var attachBackTarget = prefab.transform.Find("attach_back");
            var attachSkinTarget = prefab.transform.Find("attach_skin");

            var mfs = prefab.GetComponentsInChildren<MeshFilter>(true);
            int meshFilterCounter = 0;

            // The first qualifying filter gets the right-hand mesh and every later one the
            // left-hand mesh.
            for (int i = 0; i < mfs.Length; i++)
            {
                var mf = mfs[i];
                if (mf == null) continue;
                if (attachTarget != null && mf.transform.IsChildOf(attachTarget)) continue;
                if (attachBackTarget != null && mf.transform.IsChildOf(attachBackTarget)) continue;
                if (attachSkinTarget != null && mf.transform.IsChildOf(attachSkinTarget)) continue;

                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null) continue;

                string lowerName = mf.name.ToLowerInvariant();
                // Glow meshes are hidden, and meshes under 24 vertices are left untouched and not
                // counted.
                if (lowerName.Contains("glow") || (mf.sharedMesh != null && mf.sharedMesh.vertexCount < 24))
                {
                    if (lowerName.Contains("glow")) mr.enabled = false;
                    continue;
                }

                var sourceMesh = meshFilterCounter == 0 ? rightMesh : leftMesh;
                var sourceMat = meshFilterCounter == 0 ? rightMat : leftMat;
                ReplaceStaticMeshFilterNormalized(mf, mr, prefab.transform, sourceMesh, sourceMat, targetWorldLengthMeters);
                meshFilterCounter++;
            }

            // Runs after the drop meshes are replaced, so the collider is sized to the new
            // geometry.
            FitWorldDropColliders(prefab);

            // Replace meshes inside attach & attach_back using parent-relative scaling
            if (attachTarget != null)
            {
                // Only the held attach group may get the glow light; the back-carried group never
                // does.
                ReplaceStaticAttachGroup(attachTarget, rightMesh, rightMat, leftMesh, leftMat, targetWorldLengthMeters, addPoisonGlowLight);
            }
            if (attachBackTarget != null)
            {
                ReplaceStaticAttachGroup(attachBackTarget, rightMesh, rightMat, leftMesh, leftMat, targetWorldLengthMeters, false);
            }

            // Replace the SkinnedMeshRenderer with the custom dual-skinned axe mesh bound to hand bones
            if (attachSkinTarget != null)
            {
                // Only the first renderer that passes the filter is rebuilt; every other skinned
                // renderer, including small or glow ones, is disabled.
                var smrs = attachSkinTarget.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                bool skinnedMeshReplaced = false;

                for (int i = 0; i < smrs.Length; i++)
                {
                    var smr = smrs[i];
                    if (smr == null || smr.sharedMesh == null) continue;
                    string lowerName = smr.name.ToLowerInvariant();

                    if (smr.sharedMesh.vertexCount < 32 || lowerName.Contains("glow") || skinnedMeshReplaced)
                    {
                        smr.enabled = false;
                        continue;
                    }

                    BuildDualSkinnedMesh(smr, rightMesh, rightMat, leftMesh, leftMat, targetWorldLengthMeters, prefab.name);
                    skinnedMeshReplaced = true;
                }

                // Reuses an existing scaler component or adds one, and stores the meshes,
                // materials, target length and glow flag on it.
                var helper = attachSkinTarget.gameObject.GetComponent<DualAxeSkinScaler>();
                if (helper == null) helper = attachSkinTarget.gameObject.AddComponent<DualAxeSkinScaler>();
                helper.PrefabName = prefab.name;
                helper.TargetWorldLength = targetWorldLengthMeters;
                helper.RightMesh = rightMesh;
                helper.RightMat = rightMat;
                helper.LeftMesh = leftMesh;
                helper.LeftMat = leftMat;
                helper.AddPoisonGlow = addPoisonGlowLight;
            }
        }

        /// <summary>
        /// Same right-then-left order as the drop meshes; trail meshes and meshes under 28 vertices
        /// are skipped without being counted.
        /// </summary>
        private void ReplaceStaticAttachGroup(Transform groupRoot, Mesh rightMesh, Material rightMat, Mesh leftMesh, Material leftMat, float targetWorldLengthMeters, bool addPoisonGlowLight)
        {
            var mfs = groupRoot.GetComponentsInChildren<MeshFilter>(true);
            int meshFilterCounter = 0;

            for (int i = 0; i < mfs.Length; i++)
            {
                var mf = mfs[i];
                if (mf == null) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null) continue;

                string lowerName = mf.name.ToLowerInvariant();
                if (lowerName.Contains("glow") || lowerName.Contains("trail"))
                {
                    if (lowerName.Contains("glow")) mr.enabled = false;
                    continue;
                }
                if (mf.sharedMesh != null && mf.sharedMesh.vertexCount < 28) continue;

                var sourceMesh = meshFilterCounter == 0 ? rightMesh : leftMesh;
                var sourceMat = meshFilterCounter == 0 ? rightMat : leftMat;
                ReplaceStaticMeshFilterNormalized(mf, mr, groupRoot, sourceMesh, sourceMat, targetWorldLengthMeters);

                if (meshFilterCounter == 0 && addPoisonGlowLight)
                {
                    // The glow goes on the first replaced mesh only, with that mesh's scale
                    // relative to the group root so the light's offset stays the same size.
                    AttachSubtleSwampGlow(mf.transform, GetRelativeScaleMagnitude(mf.transform, groupRoot));
                }
                meshFilterCounter++;
            }
        }

        /// <summary>
        /// Replaces a MeshFilter's mesh with the custom mesh, oriented and scaled to the original mesh bounds relative to the reference root.
        /// </summary>
        private void ReplaceStaticMeshFilterNormalized(MeshFilter mf, MeshRenderer mr, Transform referenceRoot, Mesh customMesh, Material customMat, float targetWorldLengthMeters)
        {
            // Scale of the filter relative to the reference root; dividing the target by it lets
            // the parent scaling bring the mesh back to the intended length. A near-zero scale is
            // treated as 1.
            float existingScale = GetRelativeScaleMagnitude(mf.transform, referenceRoot);
            if (existingScale < 1e-6f) existingScale = 1.0f;

            Mesh origMesh = mf.sharedMesh;
            Quaternion rot = Quaternion.identity;
            Vector3 offset = Vector3.zero;
            // Example: a 0.76 m target under a relative scale of 2 gives 0.38 local units for the
            // mesh's length.
            float customMaxSizeNorm = targetWorldLengthMeters / existingScale;

            if (origMesh != null)
            {
                Bounds origBounds = origMesh.bounds;
                Vector3 osize = origBounds.size;
                if (osize.sqrMagnitude > 1e-8f)
                {
                    // The custom Y (length) is turned onto the original's longest bounds axis and
                    // the custom Z onto the second longest, each pointing toward the side where
                    // the original bounds center lies.
                    int longestAxis = GetLongestAxis(osize);
                    int secondLongest = GetSecondLongestAxis(osize, longestAxis);

                    float longestSign = origBounds.center[longestAxis] >= 0 ? 1f : -1f;
                    float secondSign = origBounds.center[secondLongest] >= 0 ? 1f : -1f;

                    Vector3 forwardAxis = Vector3.zero;
                    forwardAxis[longestAxis] = longestSign;
                    Vector3 upAxis = Vector3.zero;
                    upAxis[secondLongest] = secondSign;

                    rot = Quaternion.LookRotation(upAxis, forwardAxis);

                    // Length is taken from the custom mesh's Y size, at least 0.4; with a Y size
                    // of 1.9 and 0.38 local units the scale is 0.2.
                    float cBlade = Mathf.Max(0.4f, customMesh.bounds.size.y);
                    float resolved = customMaxSizeNorm / cBlade;

                    Vector3 customCenter = customMesh.bounds.center;
                    Vector3 transformedCenter = rot * (customCenter * resolved);

                    // The offset moves the scaled, rotated custom center onto the original mesh's
                    // bounds center.
                    offset = origBounds.center - transformedCenter;
                }
            }

            // Recomputed outside the block so a null or empty original mesh still gets a scale,
            // with identity rotation and zero offset.
            float cBladeFb = Mathf.Max(0.4f, customMesh.bounds.size.y);
            float resolvedFb = customMaxSizeNorm / cBladeFb;

            // A new baked mesh is assigned, so the shared source mesh stays unchanged for the
            // other groups and the other axe.
            Mesh baked = BakeTransformedMesh(customMesh, offset, rot, resolvedFb);
            mf.sharedMesh = baked;
            mr.sharedMaterials = new Material[] { customMat };
        }

        /// <summary>
        /// Fits the root BoxCollider to the enabled dropped-item meshes, measured in the prefab's
        /// local space.
        /// </summary>
        internal static void FitWorldDropColliders(GameObject prefab)
        {
            Transform attachRoot = prefab.transform.Find("attach");
            Transform attachBackRoot = prefab.transform.Find("attach_back");
            Transform attachSkinRoot = prefab.transform.Find("attach_skin");

            Bounds worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool hasVisibleMesh = false;

            var meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true);
            Matrix4x4 worldToPrefab = prefab.transform.worldToLocalMatrix;

            for (int i = 0; i < meshFilters.Length; i++)
            {
                var mf = meshFilters[i];
                if (mf == null || mf.sharedMesh == null) continue;
                if (attachRoot != null && mf.transform.IsChildOf(attachRoot)) continue;
                if (attachBackRoot != null && mf.transform.IsChildOf(attachBackRoot)) continue;
                if (attachSkinRoot != null && mf.transform.IsChildOf(attachSkinRoot)) continue;

                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled) continue;

                Matrix4x4 meshToPrefab = worldToPrefab * mf.transform.localToWorldMatrix;
                Bounds local = mf.sharedMesh.bounds;
                Vector3 c = local.center;
                Vector3 e = local.extents;

                // All eight corners of each mesh's local bounds are brought into prefab space, so
                // rotated meshes are enclosed fully.
                for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    Vector3 p = meshToPrefab.MultiplyPoint3x4(c + new Vector3(sx * e.x, sy * e.y, sz * e.z));
                    // The first corner seeds the bounds, so the prefab origin is not pulled in
                    // unless a mesh reaches it.
                    if (!hasVisibleMesh) { worldBounds = new Bounds(p, Vector3.zero); hasVisibleMesh = true; }
                    else worldBounds.Encapsulate(p);
                }
            }

            if (!hasVisibleMesh) return;

            var boxColliders = prefab.GetComponentsInChildren<BoxCollider>(true);
            for (int i = 0; i < boxColliders.Length; i++)
            {
                var bc = boxColliders[i];
                if (bc == null) continue;
                if (attachRoot != null && bc.transform.IsChildOf(attachRoot)) continue;
                if (attachBackRoot != null && bc.transform.IsChildOf(attachBackRoot)) continue;
                if (attachSkinRoot != null && bc.transform.IsChildOf(attachSkinRoot)) continue;
                // Only colliders on the prefab root are resized; colliders on child objects are
                // left as they were.
                if (bc.transform != prefab.transform) continue;

                bc.center = worldBounds.center;
                // Each axis is at least 0.16, so a thin size of (0.05, 0.9, 0.3) becomes (0.16,
                // 0.9, 0.3).
                bc.size = new Vector3(
                    Mathf.Max(0.16f, worldBounds.size.x),
                    Mathf.Max(0.16f, worldBounds.size.y),
                    Mathf.Max(0.16f, worldBounds.size.z)
                );
            }
        }

        /// <summary>
        /// Replaces the donor's skinned mesh with one mesh holding both custom axes, each bound
        /// rigidly to a hand bone through the donor's own bindposes.
        /// </summary>
        internal static void BuildDualSkinnedMesh(SkinnedMeshRenderer smr, Mesh rightSrc, Material rightMat, Mesh leftSrc, Material leftMat, float targetWorldLengthMeters, string label)
        {
            Mesh donorMesh = smr.sharedMesh;
            if (donorMesh == null) return;

            Matrix4x4[] bindposes = donorMesh.bindposes;
            Transform[] bones = smr.bones;
            if (bindposes == null || bindposes.Length == 0 || bones == null || bones.Length == 0)
            {
                ModLogger?.LogWarning($"attach_skin SkinnedMeshRenderer had no bones/bindposes on {label}");
                return;
            }

            int rightBoneIdx = s_cachedRightBoneIdx;
            int leftBoneIdx = s_cachedLeftBoneIdx;

            // Cached indices are reused only when both are valid for this renderer's bone array;
            // otherwise they are chosen again from its weights.
            if (rightBoneIdx < 0 || leftBoneIdx < 0 || rightBoneIdx >= bones.Length || leftBoneIdx >= bones.Length)
            {
                BoneWeight[] weights = ExtractBoneWeightsReliable(donorMesh);
                SelectWeaponBoneIndices(bones, bindposes, weights, out rightBoneIdx, out leftBoneIdx);
            }

            float rBoneScale = GetBoneWorldScale(bones, rightBoneIdx);
            float lBoneScale = GetBoneWorldScale(bones, leftBoneIdx);

            // The index is clamped into the bindpose range, so a bone array longer than the
            // bindposes cannot read past the end.
            Matrix4x4 rightToMesh = BuildHandToMeshMatrix(bindposes[Mathf.Clamp(rightBoneIdx, 0, bindposes.Length - 1)], rBoneScale, rightSrc, targetWorldLengthMeters, true, (rightBoneIdx >= 0 && rightBoneIdx < bones.Length) ? bones[rightBoneIdx] : null);
            Matrix4x4 leftToMesh = BuildHandToMeshMatrix(bindposes[Mathf.Clamp(leftBoneIdx, 0, bindposes.Length - 1)], lBoneScale, leftSrc, targetWorldLengthMeters, false, (leftBoneIdx >= 0 && leftBoneIdx < bones.Length) ? bones[leftBoneIdx] : null);

            Mesh assembled = AssembleDualSkinnedMesh(
                label + "_DualSkinnedMesh",
                rightSrc, rightToMesh, rightBoneIdx,
                leftSrc, leftToMesh, leftBoneIdx,
                bindposes
            );

            smr.sharedMesh = assembled;
            // Two submeshes, right then left, match the order of the two materials.
            smr.sharedMaterials = new Material[] { rightMat, leftMat };
        }

        /// <summary>
        /// Builds the matrix that places a custom mesh in the donor's bind space: TRS puts it at
        /// the grip in bone space, then the inverse bindpose moves it from bone space into mesh
        /// space.
        /// </summary>
        internal static Matrix4x4 BuildHandToMeshMatrix(Matrix4x4 bindpose, float boneWorldScale, Mesh customMesh, float targetWorldLengthMeters, bool isRightHand, Transform boneTransform)
        {
            if (boneWorldScale < 1e-5f) boneWorldScale = 1.0f;

            float cBlade = Mathf.Max(0.4f, customMesh.bounds.size.y);
            float boneInv = 1.0f / boneWorldScale;
            
            // Include boneInv so length scales match vanilla bone-local units correctly under root scaling
            float customMaxSizeNorm = (targetWorldLengthMeters / cBlade) * boneInv;

            Quaternion rot;
            Vector3 gripPosMeters;

            if (s_cachedVanillaPoseValid)
            {
                rot = isRightHand ? s_cachedRightRotInBone : s_cachedLeftRotInBone;
                gripPosMeters = isRightHand ? s_cachedRightGripInBone : s_cachedLeftGripInBone;
            }
            else
            {
                // Fallback grip derived from the hand bone's finger children
                ComputeSkeletonHandGripFallback(boneTransform, boneWorldScale, isRightHand, out rot, out gripPosMeters);
            }

            // Null checks let this run even if the grip config was never bound.
            Vector3 posOffset = GripPositionOffset != null ? GripPositionOffset.Value : Vector3.zero;
            Vector3 rotOffsetEuler = GripRotationOffset != null ? GripRotationOffset.Value : Vector3.zero;

            if (rotOffsetEuler.sqrMagnitude > 1e-6f)
            {
                // The left hand negates the Y and Z Euler angles so one config value produces a
                // mirrored adjustment.
                Vector3 euler = isRightHand ? rotOffsetEuler : new Vector3(rotOffsetEuler.x, -rotOffsetEuler.y, -rotOffsetEuler.z);
                rot = rot * Quaternion.Euler(euler);
            }
            if (posOffset.sqrMagnitude > 1e-8f)
            {
                // Negating X mirrors the side offset for the left hand; multiplying by rot
                // expresses the offset in the axe's own axes (X side, Y handle, Z blade).
                Vector3 adjusted = isRightHand ? posOffset : new Vector3(-posOffset.x, posOffset.y, posOffset.z);
                gripPosMeters += rot * adjusted;
            }

            // Turns world-scale meters into bone-local units, matching the scaling applied to the
            // mesh size.
            Vector3 gripPosBone = gripPosMeters * boneInv;

            Matrix4x4 targetMat = Matrix4x4.TRS(gripPosBone, rot, Vector3.one * customMaxSizeNorm);
            return bindpose.inverse * targetMat;
        }

        /// <summary>
        /// Derives a grip from the hand bone's finger children: forward toward the middle finger
        /// and up across the knuckles; without them it uses a fixed pose.
        /// </summary>
        internal static void ComputeSkeletonHandGripFallback(Transform handBone, float boneWorldScale, bool isRightHand, out Quaternion rotInBone, out Vector3 gripInBoneMeters)
        {
            if (handBone != null && handBone.childCount > 0)
            {
                Transform indexC = null, middleC = null, pinkyC = null;
                for (int j = 0; j < handBone.childCount; j++)
                {
                    Transform ch = handBone.GetChild(j);
                    if (ch == null) continue;
                    string cn = ch.name.ToLowerInvariant();
                    // A later matching child replaces an earlier one, and a name containing
                    // "index" is never tested as middle or pinky.
                    if (cn.Contains("index")) indexC = ch;
                    else if (cn.Contains("middle")) middleC = ch;
                    else if (cn.Contains("pinky") || cn.Contains("little")) pinkyC = ch;
                }

                // Requires the middle finger plus at least one of index or pinky; anything less
                // falls through to the fixed pose.
                if (middleC != null && (indexC != null || pinkyC != null))
                {
                    Quaternion invH = Quaternion.Inverse(handBone.rotation);
                    Vector3 fwdT = invH * (middleC.position - handBone.position);

                    Vector3 acrossKnucklesDir;
                    if (indexC != null && pinkyC != null)
                    {
                        acrossKnucklesDir = invH * (indexC.position - pinkyC.position);
                    }
                    else
                    {
                        // With only one of index or pinky, the across-knuckle direction is a fixed
                        // axis whose sign depends on the hand.
                        acrossKnucklesDir = isRightHand ? Vector3.forward : Vector3.back;
                    }

                    Vector3 fwd = fwdT.normalized;
                    // Removes the forward part from the knuckle direction so up is perpendicular
                    // to forward before LookRotation.
                    Vector3 projUp = acrossKnucklesDir - fwd * Vector3.Dot(acrossKnucklesDir, fwd);
                    Vector3 up = projUp.normalized;

                    rotInBone = Quaternion.LookRotation(fwd, up);

                    // The cross product order is reversed for each hand, so the palm offset points
                    // to opposite sides.
                    Vector3 rightRaw;
                    if (!isRightHand)
                        rightRaw = Vector3.Cross(up, fwd).normalized; // Left Hand palm axis
                    else
                        rightRaw = Vector3.Cross(fwd, up).normalized; // Right Hand palm axis

                    // 85% of the way to the middle finger, plus 2.5cm toward the palm side
                    gripInBoneMeters = (fwdT * 0.85f) + (rightRaw * 0.025f);
                    return;
                }
            }

            // Fixed fallback pose
            rotInBone = Quaternion.Euler(0f, 90f, -90f);
            gripInBoneMeters = new Vector3(0f, 0.085f, 0f);
        }

        /// <summary>
        /// Joins the two meshes, right vertices first and left after them; each vertex is weighted
        /// fully to one bone, and each side keeps its own submesh.
        /// </summary>
        internal static Mesh AssembleDualSkinnedMesh(
            string meshName,
            Mesh rightSrc, Matrix4x4 rightToMesh, int rightBoneIdx,
            Mesh leftSrc, Matrix4x4 leftToMesh, int leftBoneIdx,
            Matrix4x4[] bindposes)
        {
            Vector3[] rVerts = rightSrc.vertices;
            Vector3[] rNormals = rightSrc.normals;
            Vector2[] rUv = rightSrc.uv;
            int[] rTris = rightSrc.triangles;

            Vector3[] lVerts = leftSrc.vertices;
            Vector3[] lNormals = leftSrc.normals;
            Vector2[] lUv = leftSrc.uv;
            int[] lTris = leftSrc.triangles;

            int totalVerts = rVerts.Length + lVerts.Length;
            Vector3[] combinedVerts = new Vector3[totalVerts];
            Vector3[] combinedNormals = new Vector3[totalVerts];
            Vector2[] combinedUv = new Vector2[totalVerts];
            BoneWeight[] combinedWeights = new BoneWeight[totalVerts];

            // A negative determinant means the transform mirrors, so the triangle order is swapped
            // to keep faces pointing outward.
            bool rightFlipWinding = rightToMesh.determinant < 0f;
            bool leftFlipWinding = leftToMesh.determinant < 0f;

            // Normals use the inverse transpose so they stay perpendicular to surfaces under
            // non-uniform scale, such as one taken from a bindpose.
            Matrix4x4 rightNormalMat = rightToMesh.inverse.transpose;
            Matrix4x4 leftNormalMat = leftToMesh.inverse.transpose;

            for (int i = 0; i < rVerts.Length; i++)
            {
                combinedVerts[i] = rightToMesh.MultiplyPoint3x4(rVerts[i]);
                combinedNormals[i] = rightNormalMat.MultiplyVector(rNormals[i]).normalized;
                combinedUv[i] = rUv[i];
                combinedWeights[i] = new BoneWeight { boneIndex0 = rightBoneIdx, weight0 = 1.0f };
            }

            // Left indices are shifted by the right vertex count: with 1000 right vertices, left
            // index 5 becomes 1005.
            int rightOffset = rVerts.Length;
            for (int i = 0; i < lVerts.Length; i++)
            {
                int targetIdx = rightOffset + i;
                combinedVerts[targetIdx] = leftToMesh.MultiplyPoint3x4(lVerts[i]);
                combinedNormals[targetIdx] = leftNormalMat.MultiplyVector(lNormals[i]).normalized;
                combinedUv[targetIdx] = lUv[i];
                combinedWeights[targetIdx] = new BoneWeight { boneIndex0 = leftBoneIdx, weight0 = 1.0f };
            }

            int[] combinedTris0 = new int[rTris.Length];
            for (int i = 0; i < rTris.Length; i += 3)
            {
                combinedTris0[i] = rTris[i];
                combinedTris0[i + 1] = rightFlipWinding ? rTris[i + 2] : rTris[i + 1];
                combinedTris0[i + 2] = rightFlipWinding ? rTris[i + 1] : rTris[i + 2];
            }

            int[] combinedTris1 = new int[lTris.Length];
            for (int i = 0; i < lTris.Length; i += 3)
            {
                combinedTris1[i] = rightOffset + lTris[i];
                combinedTris1[i + 1] = rightOffset + (leftFlipWinding ? lTris[i + 2] : lTris[i + 1]);
                combinedTris1[i + 2] = rightOffset + (leftFlipWinding ? lTris[i + 1] : lTris[i + 2]);
            }

            Mesh combined = new Mesh
            {
                name = meshName
            };
            
            // Above 65000 vertices, 32-bit indices are needed because 16-bit indices cannot
            // address them.
            if (totalVerts > 65000) combined.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            combined.vertices = combinedVerts;
            combined.normals = combinedNormals;
            combined.uv = combinedUv;
            combined.boneWeights = combinedWeights;
            // The donor's bindposes are reused so the bone indices line up with the renderer's
            // existing bones array.
            combined.bindposes = bindposes;
            combined.subMeshCount = 2;
            combined.SetTriangles(combinedTris0, 0);
            combined.SetTriangles(combinedTris1, 1);
            combined.RecalculateBounds();
            combined.RecalculateTangents();
            return combined;
        }

        /// <summary>
        /// Average absolute lossy scale of the bone; (0.01, 0.01, -0.01) gives 0.01, and a missing
        /// bone or near-zero scale gives 1.
        /// </summary>
        internal static float GetBoneWorldScale(Transform[] bones, int idx)
        {
            if (bones != null && idx >= 0 && idx < bones.Length && bones[idx] != null)
            {
                Vector3 ls = bones[idx].lossyScale;
                float avg = (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3.0f;
                if (avg > 1e-5f) return avg;
            }
            return 1.0f;
        }

        /// <summary>
        /// Chooses the two weapon bones: first the two bones with the most total skin weight, and
        /// otherwise name scoring over the bone list.
        /// </summary>
        internal static void SelectWeaponBoneIndices(Transform[] bones, Matrix4x4[] bindposes, BoneWeight[] weights, out int rightIdx, out int leftIdx)
        {
            int boneCount = Mathf.Min(bones.Length, bindposes.Length);
            rightIdx = -1;
            leftIdx = -1;

            if (weights != null && weights.Length > 0 && boneCount >= 2)
            {
                float[] influence = new float[boneCount];
                for (int i = 0; i < weights.Length; i++)
                {
                    BoneWeight w = weights[i];
                    if (w.boneIndex0 >= 0 && w.boneIndex0 < boneCount) influence[w.boneIndex0] += w.weight0;
                    if (w.boneIndex1 >= 0 && w.boneIndex1 < boneCount) influence[w.boneIndex1] += w.weight1;
                    if (w.boneIndex2 >= 0 && w.boneIndex2 < boneCount) influence[w.boneIndex2] += w.weight2;
                    if (w.boneIndex3 >= 0 && w.boneIndex3 < boneCount) influence[w.boneIndex3] += w.weight3;
                }

                int topBone = -1, secondBone = -1;
                // Both thresholds start at 1, so a bone counts only when its summed weight is
                // above one fully weighted vertex.
                float topInfluence = 1f, secondInfluence = 1f; 
                for (int i = 0; i < boneCount; i++)
                {
                    if (influence[i] > topInfluence) { secondBone = topBone; secondInfluence = topInfluence; topBone = i; topInfluence = influence[i]; }
                    else if (influence[i] > secondInfluence) { secondBone = i; secondInfluence = influence[i]; }
                }

                if (topBone >= 0 && secondBone >= 0)
                {
                    string topName = bones[topBone] != null ? bones[topBone].name.ToLowerInvariant() : "";
                    string secondName = bones[secondBone] != null ? bones[secondBone].name.ToLowerInvariant() : "";
                    // The heaviest bone is taken as right unless its name looks left or the
                    // runner-up's name looks right.
                    bool topLooksLeft = topName.Contains("left") || topName.Contains("l_hand") || topName.Contains("hand_l") || topName.EndsWith(".l") || topName.EndsWith("_l");
                    bool secondLooksRight = secondName.Contains("right") || secondName.Contains("r_hand") || secondName.Contains("hand_r") || secondName.EndsWith(".r") || secondName.EndsWith("_r");

                    if (topLooksLeft || secondLooksRight)
                    {
                        leftIdx = topBone;
                        rightIdx = secondBone;
                    }
                    else
                    {
                        rightIdx = topBone;
                        leftIdx = secondBone;
                    }
                    return;
                }
            }

            // Name-based fallback: bones named like fingers or limbs are skipped, and attach,
            // weapon and hand names earn points.
            int bestRightScore = -1, bestLeftScore = -1;
            for (int i = 0; i < boneCount; i++)
            {
                if (bones[i] == null) continue;
                string name = bones[i].name.ToLowerInvariant();
                if (name.Contains("index") || name.Contains("thumb") || name.Contains("middle") || name.Contains("ring") || name.Contains("pinky") || name.Contains("finger") || name.Contains("toe") || name.Contains("foot") || name.Contains("leg") || name.Contains("upleg") || name.Contains("shoulder") || name.Contains("forearm") || name.Contains("arm")) continue;

                int score = 0;
                if (name.Contains("attach")) score += 100;
                if (name.Contains("weapon")) score += 80;
                if (name == "righthand" || name == "lefthand" || name == "mixamorig:righthand" || name == "mixamorig:lefthand") score += 90;
                else if (name.Contains("hand")) score += 50;
                if (score == 0) continue;

                bool right = name.Contains("right") || name.Contains("r_hand") || name.Contains("hand_r") || name.EndsWith(".r") || name.EndsWith("_r");
                bool left = name.Contains("left") || name.Contains("l_hand") || name.Contains("hand_l") || name.EndsWith(".l") || name.EndsWith("_l");

                // else-if means a name that looks both right and left only ever counts toward the
                // right slot.
                if (right && score > bestRightScore) { bestRightScore = score; rightIdx = i; }
                else if (left && score > bestLeftScore) { bestLeftScore = score; leftIdx = i; }
            }

            // Defaults: right becomes 0, and left becomes 1 when right is 0 and there are at least
            // two bones; a single bone gives 0 for both.
            if (rightIdx < 0) rightIdx = 0;
            if (leftIdx < 0) leftIdx = (boneCount > 1 && rightIdx == 0) ? 1 : 0;
        }


        /// <summary>
        /// Ties favor X, then Y.
        /// </summary>
        internal static int GetLongestAxis(Vector3 v)
        {
            if (v.x >= v.y && v.x >= v.z) return 0;
            if (v.y >= v.x && v.y >= v.z) return 1;
            return 2;
        }

        /// <summary>
        /// Picks the larger of the two remaining axes; on a tie the lower axis index wins.
        /// </summary>
        internal static int GetSecondLongestAxis(Vector3 v, int excludeAxis)
        {
            int second = (excludeAxis == 1) ? 2 : 1;
            float bestVal = -1f;
            for (int i = 0; i < 3; i++)
            {
                if (i == excludeAxis) continue;
                if (v[i] > bestVal) { bestVal = v[i]; second = i; }
            }
            return second;
        }

        /// <summary>
        /// Tries three ways to get one BoneWeight per vertex: the list API, then the packed
        /// per-vertex API, then the legacy array, which is only read on readable meshes.
        /// </summary>
        internal static BoneWeight[] ExtractBoneWeightsReliable(Mesh mesh)
        {
            if (mesh == null) return null;
            try
            {
                var list = new System.Collections.Generic.List<BoneWeight>(mesh.vertexCount);
                mesh.GetBoneWeights(list);
                if (list.Count == mesh.vertexCount && list.Count > 0) return list.ToArray();
            }
            catch { }

            try
            {
                // Unpacks the variable-count weight list into four slots per vertex, keeping the
                // first four entries.
                NativeArray<byte> bonesPerVertex = mesh.GetBonesPerVertex();
                NativeArray<BoneWeight1> allWeights = mesh.GetAllBoneWeights();
                if (bonesPerVertex.IsCreated && allWeights.IsCreated && bonesPerVertex.Length > 0)
                {
                    var unpacked = new BoneWeight[bonesPerVertex.Length];
                    int ptr = 0;
                    for (int i = 0; i < bonesPerVertex.Length; i++)
                    {
                        int n = bonesPerVertex[i];
                        BoneWeight w = new BoneWeight();
                        if (n > 0 && ptr < allWeights.Length) { w.boneIndex0 = allWeights[ptr].boneIndex; w.weight0 = allWeights[ptr].weight; ptr++; }
                        if (n > 1 && ptr < allWeights.Length) { w.boneIndex1 = allWeights[ptr].boneIndex; w.weight1 = allWeights[ptr].weight; ptr++; }
                        if (n > 2 && ptr < allWeights.Length) { w.boneIndex2 = allWeights[ptr].boneIndex; w.weight2 = allWeights[ptr].weight; ptr++; }
                        if (n > 3 && ptr < allWeights.Length) { w.boneIndex3 = allWeights[ptr].boneIndex; w.weight3 = allWeights[ptr].weight; ptr++; }
                        // Moves the read pointer past weights beyond the fourth so the next vertex
                        // starts at its own entries.
                        for (int j = 4; j < n && ptr < allWeights.Length; j++, ptr++) {}
                        unpacked[i] = w;
                    }
                    return unpacked;
                }
            }
            catch { }

            return mesh.isReadable ? mesh.boneWeights : null;
        }

        /// <summary>
        /// Averages the lengths of the basis columns of the child-to-root matrix; a child scaled by
        /// 2 under the root returns 2, and a null transform returns 1.
        /// </summary>
        internal static float GetRelativeScaleMagnitude(Transform child, Transform root)
        {
            if (child == null || root == null) return 1.0f;
            Matrix4x4 rel = root.worldToLocalMatrix * child.localToWorldMatrix;
            float x = new Vector3(rel.m00, rel.m10, rel.m20).magnitude;
            float y = new Vector3(rel.m01, rel.m11, rel.m21).magnitude;
            float z = new Vector3(rel.m02, rel.m12, rel.m22).magnitude;
            return (x + y + z) / 3.0f;
        }

        /// <summary>
        /// Returns a new mesh with the offset, rotation and uniform scale applied to its vertices;
        /// normals use the inverse transpose.
        /// </summary>
        internal static Mesh BakeTransformedMesh(Mesh src, Vector3 offset, Quaternion rot, float scale)
        {
            Mesh baked = new Mesh
            {
                name = src.name + "_Baked"
            };
            Matrix4x4 tran = Matrix4x4.TRS(offset, rot, Vector3.one * scale);
            Matrix4x4 normTran = tran.inverse.transpose;
            // The winding is swapped when the transform mirrors, the same rule as in
            // AssembleDualSkinnedMesh.
            bool flipWinding = tran.determinant < 0f;

            Vector3[] verts = src.vertices;
            Vector3[] norms = src.normals;
            int[] tris = src.triangles;

            Vector3[] bVerts = new Vector3[verts.Length];
            Vector3[] bNorms = new Vector3[norms.Length];
            int[] bTris = new int[tris.Length];

            for (int i = 0; i < verts.Length; i++)
            {
                bVerts[i] = tran.MultiplyPoint3x4(verts[i]);
                bNorms[i] = normTran.MultiplyVector(norms[i]).normalized;
            }
            for (int i = 0; i < tris.Length; i += 3)
            {
                bTris[i] = tris[i];
                bTris[i + 1] = flipWinding ? tris[i + 2] : tris[i + 1];
                bTris[i + 2] = flipWinding ? tris[i + 1] : tris[i + 2];
            }

            if (verts.Length > 65000) baked.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            baked.vertices = bVerts;
            baked.normals = bNorms;
            // UVs are taken over unchanged, since the transform does not affect texture placement.
            baked.uv = src.uv;
            baked.triangles = bTris;
            baked.RecalculateBounds();
            baked.RecalculateTangents();
            return baked;
        }

        /// <summary>
        /// Adds one green point light under the mesh, skipping a parent that already has one, and
        /// divides its offset by the relative scale so it sits 0.30 and 0.06 units out in the group
        /// root's space.
        /// </summary>
        internal static void AttachSubtleSwampGlow(Transform parent, float parentRelScale)
        {
            if (parent == null) return;
            if (parent.Find("SwampGuckGlow") != null) return;
            if (parentRelScale < 1e-5f) parentRelScale = 1.0f;
            var go = new GameObject("SwampGuckGlow");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.30f / parentRelScale, 0.06f / parentRelScale);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.28f, 0.95f, 0.32f, 1.0f);
            l.range = 1.5f;
            l.intensity = 0.5f;
            l.shadows = LightShadows.None;
        }

        /// <summary>
        /// Takes the shader from the first listed vanilla prefab that has a material, then falls
        /// back to named shader lookups.
        /// </summary>
        internal static Shader FindValheimStandardShader()
        {
            string[] donorPrefabNames = new string[] { "AxeIron", "AxeBlackMetal", "SwordIron", "MaceIron" };
            for (int d = 0; d < donorPrefabNames.Length; d++)
            {
                GameObject donor = PrefabManager.Instance.GetPrefab(donorPrefabNames[d]);
                if (donor != null)
                {
                    var mr = donor.GetComponentInChildren<MeshRenderer>(true);
                    if (mr != null && mr.sharedMaterial != null && mr.sharedMaterial.shader != null)
                        return mr.sharedMaterial.shader;
                }
            }
            Shader custom = Shader.Find("Custom/Piece");
            return custom != null ? custom : Shader.Find("Standard");
        }

        /// <summary>
        /// Loading is keyed on each side's right mesh, so a failed load leaves it null and the next
        /// call tries again.
        /// </summary>
        private void EnsureAssetsLoaded(Shader shader)
        {
            if (s_swampRightMesh == null)
            {
                s_swampRightMesh = LoadEmbeddedMesh("SwampAxe_Right.bin.gz", "SwampAxe_Right");
                s_swampLeftMesh = LoadEmbeddedMesh("SwampAxe_Left.bin.gz", "SwampAxe_Left");
                s_swampIcon = LoadEmbeddedSprite("SwampDualAxes_Icon.png");
                // Only the swamp right axe gets an emission map, with its color brightened by 1.8.
                s_swampRightMat = BuildValheimMaterial(shader, "Mat_SwampAxe_Right", 
                    "SwampAxe_Right_Albedo.png", "SwampAxe_Right_Roughness.png", "SwampAxe_Right_Normal.png", "SwampAxe_Right_Emission.png", 
                    0.55f, new Color(0.45f, 1f, 0.35f, 1f) * 1.80f);
                s_swampLeftMat = BuildValheimMaterial(shader, "Mat_SwampAxe_Left", 
                    "SwampAxe_Left_Albedo.png", "SwampAxe_Left_Roughness.png", "SwampAxe_Left_Normal.png", null, 
                    0.72f, Color.black);
            }

            if (s_plainsRightMesh == null)
            {
                s_plainsRightMesh = LoadEmbeddedMesh("PlainsAxe_Right.bin.gz", "PlainsAxe_Right");
                s_plainsLeftMesh = LoadEmbeddedMesh("PlainsAxe_Left.bin.gz", "PlainsAxe_Left");
                s_plainsIcon = LoadEmbeddedSprite("PlainsDualAxes_Icon.png");
                s_plainsRightMat = BuildValheimMaterial(shader, "Mat_PlainsAxe_Right", 
                    "PlainsAxe_Right_Albedo.png", "PlainsAxe_Right_Roughness.png", "PlainsAxe_Right_Normal.png", null, 
                    0.78f, Color.black);
                s_plainsLeftMat = BuildValheimMaterial(shader, "Mat_PlainsAxe_Left", 
                    "PlainsAxe_Left_Albedo.png", "PlainsAxe_Left_Roughness.png", "PlainsAxe_Left_Normal.png", null, 
                    0.78f, Color.black);
            }
        }

        /// <summary>
        /// Sets each texture and value only when the shader exposes the matching property, so one
        /// routine serves any of the fallback shaders.
        /// </summary>
        internal static Material BuildValheimMaterial(Shader shader, string matName, string albedoRes, string roughnessRes, string normalRes, string emissionRes, float baseMetallic, Color emissionColor)
        {
            var mat = new Material(shader) { name = matName };
            Texture2D albedo = LoadEmbeddedTexture(albedoRes, false, FilterMode.Point);
            // Roughness and normal maps load as linear data, while albedo and emission load as
            // color textures.
            Texture2D rough = LoadEmbeddedTexture(roughnessRes, true, FilterMode.Point);
            Texture2D normal = LoadEmbeddedNormalMap(normalRes, FilterMode.Point);
            Texture2D emissive = !string.IsNullOrEmpty(emissionRes) ? LoadEmbeddedTexture(emissionRes, false, FilterMode.Point) : null;
            // Returns null without a roughness texture, and the gloss map is then skipped.
            Texture2D metallicGloss = BuildMetallicGlossMap(albedo, rough, baseMetallic);

            mat.color = Color.white;
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (albedo != null)
            {
                mat.mainTexture = albedo;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", albedo);
            }
            if (metallicGloss != null && mat.HasProperty("_MetallicGlossMap"))
            {
                mat.SetTexture("_MetallicGlossMap", metallicGloss);
                mat.EnableKeyword("_METALLICGLOSSMAP"); // ENABLE PBR MASK
            }
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", baseMetallic);
            }
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.55f);
            }
            if (normal != null && mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", normal);
                if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 1.0f);
                mat.EnableKeyword("_NORMALMAP");
            }
            if (emissive != null)
            {
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", emissive);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emissionColor);
                if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", emissionColor);
                mat.EnableKeyword("_EMISSION");
            }
            else if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetColor("_EmissionColor", Color.black);
            }
            return mat;
        }

        /// <summary>
        /// Packs metal into RGB and smoothness into A; metal fades in as roughness drops from 0.62
        /// to 0.37.
        /// </summary>
        internal static Texture2D BuildMetallicGlossMap(Texture2D albedo, Texture2D rough, float metalPeak)
        {
            if (rough == null) return null;
            int w = rough.width;
            int h = rough.height;
            Color[] rp = rough.GetPixels();
            Color[] ap = (albedo != null && albedo.width == w && albedo.height == h) ? albedo.GetPixels() : null;
            Color[] outP = new Color[rp.Length];

            for (int i = 0; i < rp.Length; i++)
            {
                float roughness = Mathf.Clamp01(rp[i].r);
                float smooth = Mathf.Clamp01(1.0f - roughness);
                
                // Example: roughness 0.5 gives (0.62 - 0.5) / 0.25 = 0.48 of metalPeak; roughness
                // 0.37 or lower gives the full value.
                float metalMask = Mathf.Clamp01((0.62f - roughness) / 0.25f);
                float pM = metalPeak * metalMask;

                if (ap != null)
                {
                    Color ac = ap[i];
                    // Albedo pixels with strong red and green and red well above blue keep only
                    // 15% of their metal value; this applies only when the albedo is the same size
                    // as the roughness map.
                    bool isGold = (ac.r > 0.35f && ac.g > 0.30f && ac.r - ac.b > 0.12f);
                    if (isGold) pM *= 0.15f;
                }

                outP[i] = new Color(pM, pM, pM, smooth);
            }

            // The texture is created linear because the values are material data rather than
            // colors.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.SetPixels(outP);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Loads the normal map as linear and forces alpha to 1 on every pixel before uploading it
        /// again.
        /// </summary>
        internal static Texture2D LoadEmbeddedNormalMap(string resName, FilterMode filter)
        {
            Texture2D tex = LoadEmbeddedTexture(resName, true, filter);
            if (tex == null) return null;
            Color[] pixels = tex.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                c.a = 1.0f;
                pixels[i] = c;
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// The 2x2 texture is a placeholder that LoadImage resizes; a missing resource or failed
        /// decode returns null.
        /// </summary>
        internal static Texture2D LoadEmbeddedTexture(string resName, bool linear, FilterMode filter)
        {
            try
            {
                byte[] data = ReadEmbeddedBytes(resName);
                if (data == null) return null;
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
                if (ImageConversion.LoadImage(tex, data))
                {
                    tex.name = resName;
                    tex.filterMode = filter;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    return tex;
                }
            }
            catch (Exception ex) { ModLogger?.LogWarning("Failed to load texture " + resName + ": " + ex.Message); }
            return null;
        }

        internal static Sprite LoadEmbeddedSprite(string resName)
        {
            Texture2D tex = LoadEmbeddedTexture(resName, false, FilterMode.Bilinear);
            if (tex == null) return null;
            // The sprite covers the whole texture, with its pivot at the center.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// The stream is gzip holding two uint32 counts, then positions, normals and UVs as floats,
        /// then uint32 triangle indices, read in BinaryReader's little-endian order.
        /// </summary>
        internal static Mesh LoadEmbeddedMesh(string resName, string meshName)
        {
            byte[] data = ReadEmbeddedBytes(resName);
            if (data == null) { ModLogger?.LogError("Missing embedded mesh resource: " + resName); return null; }
            using (var comp = new MemoryStream(data))
            using (var gz = new GZipStream(comp, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                ms.Position = 0;
                using (var br = new BinaryReader(ms))
                {
                    uint vertexCount = br.ReadUInt32();
                    uint indexCount = br.ReadUInt32();
                    Vector3[] verts = new Vector3[vertexCount];
                    Vector3[] normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    int[] tris = new int[indexCount];
                    for (int i = 0; i < vertexCount; i++) verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < vertexCount; i++) normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < indexCount; i++) tris[i] = (int)br.ReadUInt32();

                    var mesh = new Mesh { name = meshName };
                    if (vertexCount > 65000u) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = verts; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = tris;
                    mesh.RecalculateBounds(); mesh.RecalculateTangents();
                    return mesh;
                }
            }
        }

        /// <summary>
        /// Looks the name up in the manifest resources of this assembly and returns null when there
        /// is no match.
        /// </summary>
        internal static byte[] ReadEmbeddedBytes(string resName)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream(resName))
            {
                if (s == null) return null;
                byte[] buf = new byte[s.Length];
                int total = 0;
                // Read may return fewer bytes than asked, so the loop repeats until the buffer is
                // full or the stream ends.
                while (total < buf.Length)
                {
                    int r = s.Read(buf, total, buf.Length - total);
                    if (r <= 0) break;
                    total += r;
                }
                return buf;
            }
        }
    }
}
