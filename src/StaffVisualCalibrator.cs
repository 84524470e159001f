/*
 * Rescales a staff model once so that its longest mesh dimension matches TargetLengthMeters,
 * measured after trimming a margin from each axis and applying world scale. Start runs the
 * calibration with the parent VisEquipment unless CalibrateForVisEquipment has already been
 * called, and m_calibrated turns every later call into a no-op.
 */
using UnityEngine;

namespace NewDualAxesMod
{
    public class StaffVisualCalibrator : MonoBehaviour
    {
        public string PrefabName;
        public bool IsBackHolster;

        public MeshRenderer TargetRenderer;
        public MeshFilter TargetFilter;

        public float TargetLengthMeters = 2.2f;
        public float boundsPadMargin = 0.5f;
        bool m_calibrated = false;

        void Start()
        {
            if (!m_calibrated)
            {
                VisEquipment vis = GetComponentInParent<VisEquipment>();
                CalibrateForVisEquipment(vis);
            }
        }

        public void CalibrateForVisEquipment(VisEquipment vis)
        {
            if (m_calibrated) return;
            // Set before the checks below, so a staff missing its mesh is not retried.
            m_calibrated = true;

            if (TargetFilter == null) TargetFilter = GetComponentInChildren<MeshFilter>(true);
            if (TargetRenderer == null && TargetFilter != null) TargetRenderer = TargetFilter.GetComponent<MeshRenderer>();

            if (TargetFilter == null || TargetRenderer == null || TargetFilter.sharedMesh == null) return;

            MagicStavesModule.EnsureTransformChainActiveUpTo(TargetFilter.transform, transform);
            TargetRenderer.enabled = true;

            if (vis != null && vis.m_bodyModel != null)
            {
                // Copies the body model's layer to this object and every child, so the staff
                // renders on the same layer as the character's body.
                int bodyLayer = vis.m_bodyModel.gameObject.layer;
                SetLayerRecursively(gameObject, bodyLayer);
            }

            Vector3 worldScale = TargetFilter.transform.lossyScale;
            Bounds localBounds = TargetFilter.sharedMesh.bounds;
            // Each axis of the mesh bounds is trimmed by boundsPadMargin with a floor of 0.01,
            // then multiplied by the absolute world scale.
            Vector3 paddedSize = new Vector3(
                Mathf.Max(0.01f, localBounds.size.x - boundsPadMargin),
                Mathf.Max(0.01f, localBounds.size.y - boundsPadMargin),
                Mathf.Max(0.01f, localBounds.size.z - boundsPadMargin)
            );
            Vector3 compensatedSize = new Vector3(
                Mathf.Abs(worldScale.x) * paddedSize.x,
                Mathf.Abs(worldScale.y) * paddedSize.y,
                Mathf.Abs(worldScale.z) * paddedSize.z
            );

            float maxSize = Mathf.Max(compensatedSize.x, Mathf.Max(compensatedSize.y, compensatedSize.z));
            // E.g. bounds (0.3, 2.7, 0.3) with margin 0.5 trim to (0.01, 2.2, 0.01); at world
            // scale 0.5 the longest side is 1.1 m, so the multiplier is 2 and the local scale
            // doubles. Within 4% of 1 nothing changes, and targets of 0.3 m or less disable
            // scaling.
            if (maxSize > 0.000001f && TargetLengthMeters > 0.3f)
            {
                float scaleMultiplier = TargetLengthMeters / maxSize;
                if (scaleMultiplier < 0.96f || scaleMultiplier > 1.04f)
                {
                    transform.localScale = transform.localScale * scaleMultiplier;
                }
            }
        }
        /// <summary>
        /// Depth-first pass that sets the layer on obj and every descendant.
        /// </summary>
        static void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null) return;
            obj.layer = layer;
            Transform t = obj.transform;
            int c = t.childCount;
            for (int i = 0; i < c; i++)
            {
                Transform child = t.GetChild(i);
                if (child != null) SetLayerRecursively(child.gameObject, layer);
            }
        }
    }
}
