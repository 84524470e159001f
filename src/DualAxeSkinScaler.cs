/*
 * When the game's VisEquipment attaches an item, a Harmony postfix looks for DualAxeSkinScaler and
 * StaffVisualCalibrator components on the spawned object and calibrates them against that
 * character. DualAxeSkinScaler reads the bones and bind poses of the item's existing
 * SkinnedMeshRenderer. It builds one placement matrix per hand for the right and left meshes,
 * using bone indices cached in NewDualAxesPlugin, and swaps in a combined two-hand mesh. It can
 * also add a green point light that follows the right hand every frame. Back-attached items go
 * through a second postfix that only calibrates staffs.
 */
using UnityEngine;
using Logger = Jotunn.Logger;

namespace NewDualAxesMod
{
    /// <summary>
    /// Визуал двойных топоров: перераспределение BindPoses для меша,
    /// чтобы ЯДРО на кисти и расходящиеся лезвия не разъезжались (не «ножницы»). Поза каждой кисти читается из
    /// текущего скелета персонажа.
    /// </summary>
    public class DualAxeSkinScaler : MonoBehaviour
    {
        /// <summary>
        /// Used as the prefix of the generated mesh name, giving
        /// "&lt;PrefabName&gt;_LiveDualSkinnedMesh".
        /// </summary>
        public string PrefabName;

        public Mesh RightMesh;
        public Material RightMat;
        public Mesh LeftMesh;
        public Material LeftMat;

        /// <summary>
        /// Passed unchanged to BuildHandToMeshMatrix for both hands.
        /// </summary>
        public float TargetWorldLength = 0.8f;
        public bool AddPoisonGlow;

        /// <summary>
        /// Per instance, so each attached copy of the item calibrates on its own.
        /// </summary>
        private bool m_calibrated;

        /// <summary>
        /// Вызывается из патча Harmony после того, как VisEquipment уже назначил и привязал
        /// гуманоиду skinned-меш предмета: на этом этапе кости скелета гуманоида актуальны.
        /// </summary>
        public void CalibrateForVisEquipment(VisEquipment vis)
        {
            if (m_calibrated)
            {
                return;
            }
            // The flag is set before the null checks below, so calibration is attempted at most
            // once per component. An early return, for example when no body model is present yet,
            // is never retried on the same instance.
            m_calibrated = true;
            if (vis == null || vis.m_bodyModel == null)
            {
                return;
            }
            SkinnedMeshRenderer existingSkinned = GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (existingSkinned==null || existingSkinned.sharedMesh==null)
            {
                return;
            }
            // Scale is reset to one before any matrix is built from this renderer's bones.
            transform.localScale = Vector3.one;
            Transform[] bones = existingSkinned.bones;
            Matrix4x4[] bind = existingSkinned.sharedMesh.bindposes;
            if (bones!=null && bind!=null && RightMesh!=null && LeftMesh!=null)
            {
                // The indices are static values shared by every instance, so they are
                // range-checked against this renderer's bones array before use.
                int ir = NewDualAxesPlugin.s_cachedRightBoneIdx;
                int il = NewDualAxesPlugin.s_cachedLeftBoneIdx;
                if (ir>=0 && il>=0 && ir<bones.Length && il<bones.Length)
                {
                    float sr = NewDualAxesPlugin.GetBoneWorldScale(bones, ir);
                    float sl = NewDualAxesPlugin.GetBoneWorldScale(bones, il);
                    // The bind-pose index is clamped separately because the bind array can be
                    // shorter than the bones array. For example, ir = 35 with 30 bind poses reads
                    // bind[29].
                    Matrix4x4 hr = NewDualAxesPlugin.BuildHandToMeshMatrix(bind[Mathf.Clamp(ir, 0, bind.Length-1)], sr, RightMesh, TargetWorldLength, isRightHand:true, bones[ir]);
                    Matrix4x4 hl = NewDualAxesPlugin.BuildHandToMeshMatrix(bind[Mathf.Clamp(il, 0, bind.Length-1)], sl, LeftMesh, TargetWorldLength, isRightHand:false, bones[il]);
                    // The original bone indices and the full bind array are passed on, so the
                    // combined mesh replaces sharedMesh while keeping the renderer's existing bone
                    // list.
                    existingSkinned.sharedMesh = NewDualAxesPlugin.AssembleDualSkinnedMesh(PrefabName + "_LiveDualSkinnedMesh", RightMesh, hr, ir, LeftMesh, hl, il, bind);
                }
            }
            // The glow needs both the flag and a right-hand transform. It is parented to the item
            // without keeping world position, so it is destroyed together with the item.
            if (AddPoisonGlow && vis.m_rightHand != null)
            {
                GameObject go = new GameObject("SwampGuckHandGlow");
                go.transform.SetParent(transform, false);
                SwampGlowFollower f = go.AddComponent<SwampGlowFollower>();
                f.TargetHand = vis.m_rightHand;
            }
        }
    }

    /// <summary>
    /// A point light placed on the right hand of a character holding a glowing axe.
    /// </summary>
    public class SwampGlowFollower : MonoBehaviour
    {
        public Transform TargetHand;
        private Light m_light;

        private void Awake()
        {
            // Awake runs inside AddComponent, before TargetHand is assigned, so the light setup
            // must not depend on the hand.
            m_light = gameObject.AddComponent<Light>();
            m_light.type = LightType.Point;
            m_light.color = new Color(0.28f, 0.95f, 0.32f, 1f);
            m_light.range = 1.6f;
            m_light.intensity = 0.45f;
            m_light.shadows = LightShadows.None;
        }

        /// <summary>
        /// LateUpdate runs after animation has posed the bones for the frame, so the light sits on
        /// the hand's final position.
        /// </summary>
        private void LateUpdate()
        {
            // With no hand, the light simply stays where its parent item puts it.
            if (TargetHand != null)
            {
                transform.position = TargetHand.position;
            }
        }
    }

    /// <summary>
    /// Срабатывает только когда VisEquipment надел предмет: тогда skinned-меш гуманоида уже
    /// назначен и привязан к его скелету, а кости позы кистей — честные.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    public static class VisEquipment_AttachItem_Patch
    {
        /// <summary>
        /// __result is the object the original AttachItem returned. Both calibrators are checked
        /// independently, so a prefab may carry either one or both.
        /// </summary>
        private static void Postfix(VisEquipment __instance, GameObject __result)
        {
            if (__result == null || __instance == null)
            {
                return;
            }
            DualAxeSkinScaler s = __result.GetComponent<DualAxeSkinScaler>();
            if (s != null)
            {
                s.CalibrateForVisEquipment(__instance);
            }
            StaffVisualCalibrator staffCal = __result.GetComponent<StaffVisualCalibrator>();
            if (staffCal != null)
            {
                staffCal.CalibrateForVisEquipment(__instance);
            }
        }
    }

    /// <summary>
    /// Only staffs are recalibrated when worn on the back. Dual axes are not.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    public static class VisEquipment_AttachBackItem_Patch
    {
        private static void Postfix(VisEquipment __instance, GameObject __result)
        {
            if (__result == null || __instance == null)
            {
                return;
            }
            StaffVisualCalibrator staffCal = __result.GetComponent<StaffVisualCalibrator>();
            if (staffCal != null)
            {
                staffCal.CalibrateForVisEquipment(__instance);
            }
        }
    }
}
