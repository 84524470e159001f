// Stand-in for Unity's Collider, BoxCollider, SphereCollider, CapsuleCollider and MeshCollider, with their world geometry.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal bool IsLive => m_Enabled && !m_destroyed && gameObject != null && gameObject.activeInHierarchy;

        public Bounds bounds => IsLive && TryShape(out Shape s) ? Geom.BoundsOf(s) : new Bounds(Vector3.zero, Vector3.zero);

        internal virtual bool TryShape(out Shape s)
        {
            s = default;
            return false;
        }

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
        }

        internal bool BoxShape(Vector3 center, Vector3 size, out Shape s)
        {
            Transform t = transform;
            Vector3 h = Vector3.Scale(size * 0.5f, AbsScale(t));
            s = new Shape { kind = 2, a = t.TransformPoint(center), rot = t.rotation, half = new Vector3(Math.Abs(h.x), Math.Abs(h.y), Math.Abs(h.z)) };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override bool TryShape(out Shape s) => BoxShape(m_Center, m_Size, out s);
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        internal override bool TryShape(out Shape s)
        {
            Vector3 sc = AbsScale(transform);
            s = new Shape { kind = 0, a = transform.TransformPoint(m_Center), radius = Math.Abs(m_Radius) * Math.Max(sc.x, Math.Max(sc.y, sc.z)) };
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private float m_Height = 2f;
        [SerializeField] private int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }

        internal override bool TryShape(out Shape s)
        {
            Transform t = transform;
            Vector3 sc = AbsScale(t);
            int ax = Mathf.Clamp(m_Direction, 0, 2);
            float r = Math.Abs(m_Radius) * Math.Max(sc[(ax + 1) % 3], sc[(ax + 2) % 3]);
            float half = Math.Max(0f, Math.Abs(m_Height) * sc[ax] * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[ax] = 1f;
            Vector3 c = t.TransformPoint(m_Center), d = t.rotation * axis * half;
            s = new Shape { kind = 1, a = c - d, b = c + d, radius = r };
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        internal override void OnAttached()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null) m_Mesh = mf.sharedMesh;
        }

        // Approximated by the mesh's local bounds as an oriented box.
        internal override bool TryShape(out Shape s)
        {
            s = default;
            if (m_Mesh == null) return false;
            // A query can therefore hit empty space inside a hollow or concave mesh, unlike Unity,
            // which tests the mesh's triangles. With no mesh there is no shape, so the collider is
            // never hit and its bounds are empty.
            Bounds b = m_Mesh.bounds;
            return BoxShape(b.center, b.size, out s);
        }
    }

    // kind 0: sphere around point a; 1: capsule around segment a-b; 2: oriented box (centre a, rot, half) rounded by radius.
    internal struct Shape
    {
        public int kind;
        public Vector3 a, b, half;
        public Quaternion rot;
        public float radius;
    }

    internal static class Geom
    {
        private static double D(Vector3 a, Vector3 b) => (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z;

        internal static Vector3 SegClosest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            double l = D(ab, ab);
            if (l < 1e-12) return a;
            return a + ab * (float)Math.Max(0.0, Math.Min(1.0, D(p - a, ab) / l));
        }

        private static Vector3 Clamp(Vector3 p, Vector3 h) => new Vector3(
            Math.Max(-h.x, Math.Min(h.x, p.x)), Math.Max(-h.y, Math.Min(h.y, p.y)), Math.Max(-h.z, Math.Min(h.z, p.z)));

        internal static Vector3 CoreClosest(in Shape s, Vector3 p)
        {
            if (s.kind == 0) return s.a;
            if (s.kind == 1) return SegClosest(s.a, s.b, p);
            return s.a + s.rot * Clamp(Quaternion.Inverse(s.rot) * (p - s.a), s.half);
        }

        internal static float CoreDistance(in Shape s, Vector3 p)
        {
            if (s.kind != 2) return (p - CoreClosest(s, p)).magnitude;
            Vector3 lp = Quaternion.Inverse(s.rot) * (p - s.a);
            return (lp - Clamp(lp, s.half)).magnitude;
        }

        internal static Bounds BoundsOf(in Shape s)
        {
            var bb = new Bounds();
            if (s.kind == 2)
            {
                Vector3 x = s.rot * new Vector3(s.half.x, 0, 0), y = s.rot * new Vector3(0, s.half.y, 0), z = s.rot * new Vector3(0, 0, s.half.z);
                Vector3 e = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(s.a, 2f * e);
            }
            Vector3 b = s.kind == 1 ? s.b : s.a, r = Vector3.one * s.radius;
            bb.SetMinMax(Vector3.Min(s.a, b) - r, Vector3.Max(s.a, b) + r);
            return bb;
        }

        // Entry distance of a ray (unit d, origin outside) into a sphere.
        private static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, double r, out double t)
        {
            Vector3 m = o - c;
            double b = D(m, d), cc = D(m, m) - r * r, disc = b * b - cc;
            t = -b - Math.Sqrt(Math.Max(disc, 0.0));
            return disc >= 0 && t >= 0;
        }

        private static bool RayCapsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, double r, out double t)
        {
            t = double.PositiveInfinity;
            Vector3 ba = pb - pa, oa = o - pa;
            double baba = D(ba, ba);
            if (baba > 1e-12)
            {
                double bard = D(ba, d), baoa = D(ba, oa), A = baba - bard * bard;
                if (A > 1e-9 * baba)
                {
                    double B = baba * D(d, oa) - baoa * bard, C = baba * D(oa, oa) - baoa * baoa - r * r * baba, h = B * B - A * C;
                    if (h >= 0)
                    {
                        double tt = (-B - Math.Sqrt(h)) / A, y = baoa + tt * bard;
                        if (tt >= 0 && y >= 0 && y <= baba) t = tt;
                    }
                }
            }
            if (RaySphere(o, d, pa, r, out double t1)) t = Math.Min(t, t1);
            if (baba > 1e-12 && RaySphere(o, d, pb, r, out double t2)) t = Math.Min(t, t2);
            return !double.IsInfinity(t);
        }

        // Slab test against an axis-aligned box of half extents e; returns the entry axis.
        private static bool RaySlab(Vector3 o, Vector3 d, Vector3 e, out double t, out int axis)
        {
            double tmin = 0, tmax = double.PositiveInfinity;
            t = 0;
            axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12)
                {
                    if (Math.Abs(o[i]) > e[i]) return false;
                    continue;
                }
                double t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            t = tmin;
            return true;
        }

        // Ray against a box rounded by r (exact Minkowski sum): three slabs and twelve edge capsules.
        private static bool RayRoundBox(Vector3 o, Vector3 d, Vector3 h, float r, out double t, out Vector3 n)
        {
            n = -d;
            if (r <= 0)
            {
                if (!RaySlab(o, d, h, out t, out int ax)) return false;
                if (ax >= 0) { n = Vector3.zero; n[ax] = d[ax] > 0 ? -1f : 1f; }
                return true;
            }
            t = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vector3 e = h;
                e[i] += r;
                if (RaySlab(o, d, e, out double ts, out _)) t = Math.Min(t, ts);
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        Vector3 a = Vector3.zero;
                        a[j] = sj * h[j];
                        a[k] = sk * h[k];
                        Vector3 b = a;
                        a[i] = -h[i];
                        b[i] = h[i];
                        if (RayCapsule(o, d, a, b, r, out double tc)) t = Math.Min(t, tc);
                    }
            }
            if (double.IsInfinity(t)) return false;
            Vector3 p = o + d * (float)t, v = p - Clamp(p, h);
            if (v.sqrMagnitude > 1e-12f) n = v.normalized;
            return true;
        }

        // Sweeps a sphere of radius r (0 = ray) from o along unit d. Returns 0 = miss, 1 = hit, 2 = overlapping at start.
        internal static int Cast(Collider c, in Shape s, Vector3 o, Vector3 d, float r, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float rho = s.radius + r;
            if (CoreDistance(s, o) <= rho) return 2;
            double t;
            Vector3 n;
            if (s.kind == 2)
            {
                Quaternion inv = Quaternion.Inverse(s.rot);
                if (!RayRoundBox(inv * (o - s.a), inv * d, s.half, rho, out t, out n)) return 0;
                n = s.rot * n;
            }
            else
            {
                if (!(s.kind == 0 ? RaySphere(o, d, s.a, rho, out t) : RayCapsule(o, d, s.a, s.b, rho, out t))) return 0;
                Vector3 p = o + d * (float)t;
                n = (p - CoreClosest(s, p)).normalized;
            }
            if (t > maxDistance) return 0;
            hit = new RaycastHit { point = o + d * (float)t - n * r, normal = n, distance = (float)t };
            hit.m_Collider = c;
            return 1;
        }

        internal static bool Overlaps(in Shape s, Vector3 p, float r) => CoreDistance(s, p) <= s.radius + r;
    }
}
