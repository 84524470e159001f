// Stand-in for Unity's Physics queries (raycasts, sphere casts, overlaps) with RaycastHit and QueryTriggerInteraction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        /// <summary>
        /// This always gives the collider's own transform, unlike Unity, which gives the transform
        /// of the attached Rigidbody when there is one and the collider's only when there is none.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        private const float Inf = float.PositiveInfinity;
        private const QueryTriggerInteraction UG = QueryTriggerInteraction.UseGlobal;

        public static bool queriesHitTriggers { get; set; } = true;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static List<(Collider, Shape)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == UG && queriesHitTriggers);
            var list = new List<(Collider, Shape)>();
            foreach (GameObject go in EngineLoop.LiveObjects())
            {
                if (!go.activeInHierarchy || (uint)go.layer > 31 || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Collider c in go.GetComponents<Collider>())
                    if (c.enabled && (triggers || !c.isTrigger) && c.TryShape(out Shape s)) list.Add((c, s));
            }
            return list;
        }

        // Sphere of radius r (0 = ray) swept along direction; start overlaps reported at distance 0 if asked.
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float r, float maxDistance, int layerMask, QueryTriggerInteraction q, bool startOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f || float.IsNaN(maxDistance) || maxDistance < 0f || float.IsNaN(len)) return hits;
            Vector3 d = direction / len;
            foreach ((Collider c, Shape s) in Candidates(layerMask, q))
            {
                int res = Geom.Cast(c, s, origin, d, r, maxDistance, out RaycastHit h);
                if (res == 1) hits.Add(h);
                else if (res == 2 && startOverlaps) hits.Add(new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, m_Collider = c });
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (RaycastHit h in hits) if (h.distance < hitInfo.distance) hitInfo = h;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UG)
            => Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UG)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UG)
            => Nearest(Cast(origin, direction, Math.Abs(radius), maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = UG)
            => Cast(origin, direction, Math.Abs(radius), maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = UG)
        {
            var list = new List<Collider>();
            foreach ((Collider c, Shape s) in Candidates(layerMask, queryTriggerInteraction))
                if (Geom.Overlaps(s, position, Math.Abs(radius))) list.Add(c);
            return list.ToArray();
        }
    }
}
