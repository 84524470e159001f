/*
 * Each LateUpdate, after animation has placed the anchor, integrates two direction vectors, one
 * for the upper chain and one for the tail, as damped springs. Each is pulled toward a target made
 * of a steady downward pull, the anchor's acceleration reversed, and sine-based sway, then clamped
 * inside a cone around the rest direction. Each direction becomes a rotation from rest, which is
 * spread over its chain's nodes as increasing fractions. The previous anchor position and
 * velocity, kept between frames, supply that acceleration.
 */
using UnityEngine;

namespace NewDualAxesMod
{
    /// <summary>
    /// Swings the censer chain with a spring-damped response to anchor motion plus a gentle idle sway.
    /// </summary>
    public class SwampCenserChainSimulator : MonoBehaviour
    {
        /// <summary>Upper chain links; the first node is the anchor whose motion drives the swing.</summary>
        public Transform[] UpperChainNodes;
        /// <summary>Top-to-bottom order for tail (first = upper link, last = bottom tip).</summary>
        public Transform[] TailChainNodes;

        /// <summary>Local axis aligned with chain at rest.</summary>
        public Vector3 RestDownDirLocal = Vector3.down;

        /// <summary>
        /// World-space swing direction of the upper chain and its rate of change. Both persist
        /// between frames and are reset on enable and after a jump.
        /// </summary>
        Vector3 m_censerDirWorld = Vector3.down;
        Vector3 m_censerVelWorld = Vector3.zero;

        Vector3 m_tailDirWorld = Vector3.down;
        Vector3 m_tailVelWorld = Vector3.zero;
        bool m_initialized;
        /// <summary>
        /// Previous anchor position and velocity, used to derive velocity and acceleration by
        /// finite differences.
        /// </summary>
        Vector3 m_prevAnchorWorldPos;
        Vector3 m_prevAnchorVel;
        /// <summary>
        /// Random offset into the sway time so that several censers don't move in step.
        /// </summary>
        float m_phaseSeed;

        void OnEnable()
        {
            // Forces a fresh start on the next frame, so a position stored before disabling does
            // not produce a velocity spike.
            m_initialized = false;
            m_phaseSeed = Random.Range(0f, 100f);
        }

        void LateUpdate()
        {
            if (UpperChainNodes == null || UpperChainNodes.Length == 0 || UpperChainNodes[0] == null)
                return;

            float dt = Time.deltaTime;
            // Skipping tiny steps avoids dividing by near-zero dt, and clamping to 0.05 s bounds
            // the step after a hitch.
            if (dt <= 0.0001f)
                return;
            if (dt > 0.05f)
                dt = 0.05f;

            Transform anchor = UpperChainNodes[0];
            Vector3 anchorPos = anchor.position;
            Vector3 restDownWorld = transform.TransformDirection(RestDownDirLocal);
            if (restDownWorld.sqrMagnitude < 1e-6f)
                restDownWorld = Vector3.down;
            else
                restDownWorld.Normalize();

            // A move of more than 3 m in one frame (squared 9) counts as a teleport. State resets,
            // and both directions start 75% of the way from rest toward world down.
            if (!m_initialized || (anchorPos - m_prevAnchorWorldPos).sqrMagnitude > 9f)
            {
                m_initialized = true;
                m_prevAnchorWorldPos = anchorPos;
                m_prevAnchorVel = Vector3.zero;
                m_censerDirWorld = Vector3.Slerp(restDownWorld, Vector3.down, 0.75f).normalized;
                m_censerVelWorld = Vector3.zero;
                m_tailDirWorld = Vector3.Slerp(restDownWorld, Vector3.down, 0.75f).normalized;
                m_tailVelWorld = Vector3.zero;
            }

            // E.g. 0.1 m moved in 0.02 s gives 5 m/s. Going from rest to that in one frame is 250
            // m/s², which the cap below cuts to 30.
            Vector3 anchorVel = (anchorPos - m_prevAnchorWorldPos) / dt;
            Vector3 anchorAccel = (anchorVel - m_prevAnchorVel) / dt;
            m_prevAnchorWorldPos = anchorPos;
            m_prevAnchorVel = anchorVel;
            if (anchorAccel.sqrMagnitude > 900f)
                anchorAccel = anchorAccel.normalized * 30f;

            float t = Time.time + m_phaseSeed;
            Vector3 idleWave = new Vector3(
                Mathf.Sin(t * 2.1f) * 0.42f + Mathf.Sin(t * 3.7f) * 0.18f,
                0f,
                Mathf.Cos(t * 1.75f) * 0.42f + Mathf.Sin(t * 2.9f) * 0.18f);

            // The target sums a downward pull of 15.5, the anchor acceleration times 0.58
            // (subtracted so the censer swings opposite to it) and the idle wave. Only the part
            // perpendicular to the current direction is kept, since the direction is renormalized
            // anyway.
            Vector3 censerTarget = new Vector3(0f, -15.5f, 0f) - anchorAccel * 0.58f + idleWave;
            Vector3 censerTargetPerp = censerTarget - m_censerDirWorld * Vector3.Dot(censerTarget, m_censerDirWorld);
            m_censerVelWorld += censerTargetPerp * (3.6f * dt);
            // Exponential damping that does not depend on frame rate: at 0.02 s the velocity keeps
            // about 93%.
            m_censerVelWorld *= Mathf.Exp(-3.4f * dt);
            m_censerDirWorld = (m_censerDirWorld + m_censerVelWorld * dt).normalized;
            m_censerDirWorld = ClampConeDirection(m_censerDirWorld, restDownWorld, 52f, ref m_censerVelWorld);

            Quaternion censerWorldRot = Quaternion.FromToRotation(restDownWorld, m_censerDirWorld);
            Quaternion invAnchorWorld = Quaternion.Inverse(transform.rotation);
            // Conjugating by this transform's rotation expresses the world swing in its local
            // frame, so it can be split into node localRotation values.
            Quaternion censerRelAnchorW = invAnchorWorld * censerWorldRot * transform.rotation;

            // Twist is a slow ±4.5° sine plus the sideways swing speed times 5, clamped to ±14°.
            float tailTwistDeg = Mathf.Sin(t * 1.6f) * 4.5f
                + Mathf.Clamp(Vector3.Dot(m_censerVelWorld, transform.right) * 5f, -14f, 14f);

            int n = UpperChainNodes.Length;
            float accumUpperT = 0f;
            for (int i = 0; i < n; i++)
            {
                Transform node = UpperChainNodes[i];
                if (node == null) continue;

                // Cumulative fraction of the swing reached at each node. With four nodes these are
                // 0.26, 0.59 and 0.92, then 1.06 for the last, which overshoots through
                // SlerpUnclamped. A single node gets 1.06 on its own.
                float tLocalTarget = i < n - 1
                    ? Mathf.Lerp(0.26f, 0.92f, (float)i / Mathf.Max(1, n - 2))
                    : 1.06f;

                Quaternion rA = Quaternion.SlerpUnclamped(Quaternion.identity, censerRelAnchorW, accumUpperT);
                Quaternion rB = Quaternion.SlerpUnclamped(Quaternion.identity, censerRelAnchorW, tLocalTarget);
                // Each node receives only the step from the previous fraction to its own, so along
                // a parent-child chain the local rotations add up to the full fraction. A null
                // node is skipped without advancing the fraction, so the next node takes its
                // share.
                Quaternion segPart = Quaternion.Inverse(rA) * rB;
                // Only the last upper node twists, about the rest axis.
                if (i == n - 1)
                    segPart *= Quaternion.AngleAxis(tailTwistDeg, RestDownDirLocal);
                node.localRotation = segPart;
                accumUpperT = tLocalTarget;
            }

            if (TailChainNodes != null && TailChainNodes.Length > 0)
            {
                Vector3 tailTwitch = new Vector3(
                    Mathf.Cos(t * 3.1f + 1.3f) * 0.55f,
                    0f,
                    Mathf.Sin(t * 2.7f + 0.7f) * 0.55f);
                // Compared with the upper chain, the tail uses a stronger pull (18), more
                // acceleration response (0.75), a stiffer spring (5.2), stronger damping (4.2) and
                // a narrower 45° cone.
                Vector3 tailTarget = new Vector3(0f, -18f, 0f) - anchorAccel * 0.75f + tailTwitch;
                Vector3 tailTargetPerp = tailTarget - m_tailDirWorld * Vector3.Dot(tailTarget, m_tailDirWorld);
                m_tailVelWorld += tailTargetPerp * (5.2f * dt);
                m_tailVelWorld *= Mathf.Exp(-4.2f * dt);
                m_tailDirWorld = (m_tailDirWorld + m_tailVelWorld * dt).normalized;
                m_tailDirWorld = ClampConeDirection(m_tailDirWorld, restDownWorld, 45f, ref m_tailVelWorld);

                Quaternion tailWorldRot = Quaternion.FromToRotation(restDownWorld, m_tailDirWorld);
                Quaternion tailRelAnchorW = invAnchorWorld * tailWorldRot * transform.rotation;

                float accumTailT = 0f;
                for (int i = 0; i < TailChainNodes.Length; i++)
                {
                    Transform node = TailChainNodes[i];
                    if (node == null) continue;
                    // Fractions run evenly from 0.28 to 1.12, e.g. 0.28, 0.70 and 1.12 for three
                    // nodes; a single node gets 0.28.
                    float tLocalTarget = Mathf.Lerp(0.28f, 1.12f, (float)i / Mathf.Max(1, TailChainNodes.Length - 1));

                    Quaternion rA = Quaternion.SlerpUnclamped(Quaternion.identity, tailRelAnchorW, accumTailT);
                    Quaternion rB = Quaternion.SlerpUnclamped(Quaternion.identity, tailRelAnchorW, tLocalTarget);
                    node.localRotation = Quaternion.Inverse(rA) * rB;
                    accumTailT = tLocalTarget;
                }
            }

        }

        /// <summary>
        /// Pulls a direction that has left the cone back onto its edge; e.g. 60° with a 52° limit
        /// is slerped by 52/60 to exactly 52°. Any velocity pointing further outward is removed and
        /// reversed by an extra 25%, giving a small bounce instead of pressing against the edge.
        /// </summary>
        static Vector3 ClampConeDirection(Vector3 dir, Vector3 axis, float maxDegrees, ref Vector3 vel)
        {
            float ang = Vector3.Angle(axis, dir);
            if (ang > maxDegrees && ang > 0.001f)
            {
                dir = Vector3.Slerp(axis, dir, maxDegrees / ang).normalized;
                Vector3 rad = (dir - axis * Vector3.Dot(dir, axis)).normalized;
                float outward = Vector3.Dot(vel, rad);
                if (outward > 0f)
                    vel -= rad * (outward * 1.25f);
            }
            return dir;
        }
    }
}
