// Stand-in for Unity's renderers (with real SkinnedMeshRenderer.BakeMesh), Light, Animator, Gradient, AnimationCurve and primitive meshes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;
        // Material instances this renderer made through .material/.materials (not copied by Instantiate).
        private readonly List<Material> m_Instances = new List<Material>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material material
        {
            get => m_Materials.Length > 0 ? Instance(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Instance(i);
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Instance(int i)
        {
            Material shared = m_Materials[i];
            if (shared == null || m_Instances.Contains(shared)) return shared;
            var inst = new Material(shared) { name = shared.name + " (Instance)" };
            m_Instances.Add(inst);
            return m_Materials[i] = inst;
        }

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            var r = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return r;
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        /// <summary>
        /// Unlike Unity, where reading mesh gives the filter its own copy of the shared mesh on
        /// first access, this getter returns the shared mesh itself. Edits made through it
        /// therefore reach every filter and renderer that shares that mesh.
        /// </summary>
        public Mesh mesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? TransformBounds(transform.localToWorldMatrix, mf.sharedMesh.bounds) : base.WorldBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;
        [SerializeField] private bool m_HasLocalBounds;
        [SerializeField] private Bounds m_LocalBounds;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }

        public Bounds localBounds
        {
            get => m_HasLocalBounds ? m_LocalBounds : (m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero));
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }

        internal override Bounds WorldBounds() => TransformBounds((m_RootBone != null ? m_RootBone : transform).localToWorldMatrix, localBounds);

        /// <summary>
        /// Linear-blend skinning of sharedMesh in the current pose, written to mesh relative to this
        /// renderer's position and rotation (and lossy scale when useScale is true).
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = m_Mesh;
            mesh.Clear();
            if (src == null) return;
            Matrix4x4 own = transform.localToWorldMatrix;
            Matrix4x4 toLocal = Matrix4x4.TRS(transform.position, transform.rotation, useScale ? transform.lossyScale : Vector3.one).inverse;
            Matrix4x4[] bind = src.m_BindPoses;
            int boneCount = Math.Min(m_Bones.Length, bind.Length);
            var boneMats = new Matrix4x4[boneCount];
            var valid = new bool[boneCount];
            for (int b = 0; b < boneCount; b++)
                if (m_Bones[b] != null)
                {
                    boneMats[b] = m_Bones[b].localToWorldMatrix * bind[b];
                    valid[b] = true;
                }

            int n = src.m_Vertices.Length;
            bool skinned = boneCount > 0 && src.m_Weights.Length == n;
            bool hasN = src.m_Normals.Length == n;
            var verts = new Vector3[n];
            var norms = new Vector3[hasN ? n : 0];
            for (int i = 0; i < n; i++)
            {
                Vector3 v = src.m_Vertices[i];
                Vector3 nv = hasN ? src.m_Normals[i] : Vector3.zero;
                Vector3 p = Vector3.zero, pn = Vector3.zero;
                BoneWeight1[] w = skinned ? src.m_Weights[i] : null;
                if (w == null || w.Length == 0)
                {
                    p = own.MultiplyPoint3x4(v);
                    pn = own.MultiplyVector(nv);
                }
                else
                {
                    // Up to four influences, heaviest first; renormalised only when some were dropped.
                    int k = Math.Min(4, w.Length);
                    float scale = 1f;
                    if (w.Length > 4)
                    {
                        float sum = 0f;
                        for (int j = 0; j < k; j++) sum += w[j].weight;
                        if (sum > 0f) scale = 1f / sum;
                    }
                    for (int j = 0; j < k; j++)
                    {
                        int bi = w[j].boneIndex;
                        Matrix4x4 m = bi >= 0 && bi < boneCount && valid[bi] ? boneMats[bi] : own;
                        float wt = w[j].weight * scale;
                        p += m.MultiplyPoint3x4(v) * wt;
                        pn += m.MultiplyVector(nv) * wt;
                    }
                }
                verts[i] = toLocal.MultiplyPoint3x4(p);
                if (hasN) norms[i] = toLocal.MultiplyVector(pn).normalized;
            }

            mesh.indexFormat = src.indexFormat;
            mesh.m_Vertices = verts;
            mesh.m_Normals = norms;
            mesh.m_UV = (Vector2[])src.m_UV.Clone();
            mesh.m_Colors = (Color[])src.m_Colors.Clone();
            mesh.m_SubMeshes = new List<int[]>();
            foreach (int[] s in src.m_SubMeshes) mesh.m_SubMeshes.Add((int[])s.Clone());
            mesh.RecalculateBounds();
        }
    }

    /// <summary>Width curve and colour gradient shared by LineRenderer and TrailRenderer.</summary>
    [Serializable]
    internal sealed class LineStyle
    {
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();

        public float Width(float t) => widthCurve.Evaluate(t) * widthMultiplier;

        public void SetWidths(float start, float end)
        {
            if (widthMultiplier == 0f) widthMultiplier = 1f;
            widthCurve = AnimationCurve.Linear(0f, start / widthMultiplier, 1f, end / widthMultiplier);
        }

        public void SetColors(Color start, Color end) => colorGradient.SetKeys(
            new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
            new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private bool m_Loop;
        [SerializeField] private LineStyle m_Style = new LineStyle();

        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }

        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                var p = new Vector3[Mathf.Max(0, value)];
                Array.Copy(m_Positions, p, Math.Min(p.Length, m_Positions.Length));
                m_Positions = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.GetPosition index out of bounds!"); return Vector3.zero; }
            return m_Positions[index];
        }

        public float startWidth { get => m_Style.Width(0f); set => m_Style.SetWidths(value, endWidth); }
        public float endWidth { get => m_Style.Width(1f); set => m_Style.SetWidths(startWidth, value); }
        public float widthMultiplier { get => m_Style.widthMultiplier; set => m_Style.widthMultiplier = value; }
        public AnimationCurve widthCurve { get => m_Style.widthCurve.Copy(); set => m_Style.widthCurve = value?.Copy() ?? new AnimationCurve(new Keyframe(0f, 1f)); }
        public Gradient colorGradient { get => m_Style.colorGradient.Copy(); set => m_Style.colorGradient = value?.Copy() ?? new Gradient(); }
        public Color startColor { get => m_Style.colorGradient.Evaluate(0f); set => m_Style.SetColors(value, endColor); }
        public Color endColor { get => m_Style.colorGradient.Evaluate(1f); set => m_Style.SetColors(startColor, value); }
    }

    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] private float m_Time = 5f;
        [SerializeField] private LineStyle m_Style = new LineStyle();

        public float time { get => m_Time; set => m_Time = value; }
        public float startWidth { get => m_Style.Width(0f); set => m_Style.SetWidths(value, endWidth); }
        public float endWidth { get => m_Style.Width(1f); set => m_Style.SetWidths(startWidth, value); }
        public Color startColor { get => m_Style.colorGradient.Evaluate(0f); set => m_Style.SetColors(value, endColor); }
        public Color endColor { get => m_Style.colorGradient.Evaluate(1f); set => m_Style.SetColors(startColor, value); }

        /// <summary>Removes the trail's points; there are none, as nothing is simulated.</summary>
        public void Clear() { }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = Mathf.Max(0f, value); }
        public float range { get => m_Range; set => m_Range = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    public class Animator : Behaviour
    {
        [SerializeField] private float m_Speed = 1f;
        private readonly Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();

        public float speed { get => m_Speed; set => m_Speed = value; }
        /// <summary>
        /// Any name is accepted here: an unset name reads as false and the setters add new entries.
        /// Unity instead only knows the parameters of the assigned controller and logs a warning
        /// for unknown ones.
        /// </summary>
        public bool GetBool(string name) => m_Bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => m_Bools[name] = value;
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        // Triggers are bool parameters that stay set until reset (no state machine consumes them).
        public void SetTrigger(string name) => m_Bools[name] = true;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set { if (value != null) m_ColorKeys = Sorted(value, k => k.time); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set { if (value != null) m_AlphaKeys = Sorted(value, k => k.time); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var list = new List<T>(keys);
            // Stable insertion sort by time.
            for (int i = 1; i < list.Count; i++)
                for (int j = i; j > 0 && time(list[j]) < time(list[j - 1]); j--)
                    (list[j], list[j - 1]) = (list[j - 1], list[j]);
            return list.ToArray();
        }

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = Blend(m_ColorKeys, k => k.time, time, (x, y, f) => Color.Lerp(x.color, y.color, f), Color.white);
            c.a = Blend(m_AlphaKeys, k => k.time, time, (x, y, f) => Mathf.Lerp(x.alpha, y.alpha, f), 1f);
            return c;
        }

        private static R Blend<T, R>(T[] keys, Func<T, float> time, float t, Func<T, T, float, R> lerp, R none)
        {
            if (keys.Length == 0) return none;
            if (t <= time(keys[0])) return lerp(keys[0], keys[0], 0f);
            for (int i = 0; i + 1 < keys.Length; i++)
                if (t <= time(keys[i + 1]))
                {
                    float t0 = time(keys[i]), t1 = time(keys[i + 1]);
                    return lerp(keys[i], keys[i + 1], t1 > t0 ? (t - t0) / (t1 - t0) : 1f);
                }
            return lerp(keys[keys.Length - 1], keys[keys.Length - 1], 0f);
        }

        internal Gradient Copy() => new Gradient { m_ColorKeys = (GradientColorKey[])m_ColorKeys.Clone(), m_AlphaKeys = (GradientAlphaKey[])m_AlphaKeys.Clone() };
    }

    public struct Keyframe
    {
        private float m_Time, m_Value, m_InTangent, m_OutTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Keys;

        public AnimationCurve() => m_Keys = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set
            {
                var list = new List<Keyframe>(value ?? new Keyframe[0]);
                for (int i = 1; i < list.Count; i++)
                    for (int j = i; j > 0 && list[j].time < list[j - 1].time; j--)
                        (list[j], list[j - 1]) = (list[j - 1], list[j]);
                m_Keys = list.ToArray();
            }
        }

        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < m_Keys.Length && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Length && m_Keys[i].time == key.time) return -1;
            var list = new List<Keyframe>(m_Keys);
            list.Insert(i, key);
            m_Keys = list.ToArray();
            return i;
        }

        /// <summary>Cubic Hermite between keys using their tangents; clamped outside the key range.</summary>
        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (n == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int k = 0;
            while (time >= m_Keys[k + 1].time) k++;
            Keyframe a = m_Keys[k], b = m_Keys[k + 1];
            float dt = b.time - a.time;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
                + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        internal AnimationCurve Copy() => new AnimationCurve { m_Keys = (Keyframe[])m_Keys.Clone() };
    }

    /// <summary>The built-in primitive meshes (shared instances) for GameObject.CreatePrimitive.</summary>
    internal static class PrimitiveMeshes
    {
        private static Mesh s_sphere, s_cube, s_capsule;

        /// <summary>
        /// These spheres and capsules are coarser than Unity's built-in primitives, so vertex and
        /// triangle counts differ from Unity's. With 8 rings and 12 segments the sphere gets 9 rows
        /// of 13 vertices, 117 in all, and the capsule's doubled middle row gives it 130.
        /// </summary>
        internal static Mesh Sphere() => s_sphere ??= Lathe("Sphere", 8, 12, 0f);
        internal static Mesh Capsule() => s_capsule ??= Lathe("Capsule", 8, 12, 0.5f);

        internal static Mesh Cube()
        {
            if (s_cube != null) return s_cube;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 d in dirs)
            {
                Vector3 a = Mathf.Abs(d.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 b = Vector3.Cross(d, a);
                int o = v.Count;
                Vector2[] c = { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                foreach (Vector2 q in c)
                {
                    v.Add(d * 0.5f + b * (q.x - 0.5f) + a * (q.y - 0.5f));
                    n.Add(d);
                    uv.Add(q);
                }
                // Unity's front faces wind so that Cross(b - a, c - a) points outward.
                bool outward = Vector3.Dot(Vector3.Cross(v[o + 1] - v[o], v[o + 2] - v[o]), d) > 0f;
                t.AddRange(outward ? new[] { o, o + 1, o + 2, o, o + 2, o + 3 } : new[] { o, o + 2, o + 1, o, o + 3, o + 2 });
            }
            return s_cube = Build("Cube", v, n, uv, t);
        }

        // A UV sphere of radius 0.5; a capsule when halfCylinder > 0 (hemispheres moved apart along Y).
        private static Mesh Lathe(string name, int rings, int segments, float halfCylinder)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            var ringAngles = new List<(float theta, float offset)>();
            for (int i = 0; i <= rings; i++)
            {
                float theta = Mathf.PI * i / rings;
                if (halfCylinder > 0f && i == rings / 2) ringAngles.Add((theta, halfCylinder));
                ringAngles.Add((theta, halfCylinder > 0f && i < rings / 2 ? halfCylinder : -halfCylinder));
            }
            float height = 1f + 2f * halfCylinder;
            foreach ((float theta, float offset) in ringAngles)
                for (int j = 0; j <= segments; j++)
                {
                    float phi = 2f * Mathf.PI * j / segments;
                    var dir = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    Vector3 p = dir * 0.5f + new Vector3(0f, offset, 0f);
                    v.Add(p);
                    n.Add(dir);
                    uv.Add(new Vector2((float)j / segments, (p.y + height * 0.5f) / height));
                }
            int cols = segments + 1, last = ringAngles.Count - 1;
            for (int i = 0; i < last; i++)
                for (int j = 0; j < segments; j++)
                {
                    int a = i * cols + j, b = a + 1, d = a + cols, c = d + 1;
                    if (i > 0) t.AddRange(new[] { a, b, d });
                    if (i + 1 < last) t.AddRange(new[] { b, c, d });
                }
            return Build(name, v, n, uv, t);
        }

        private static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh { name = name };
            m.vertices = v.ToArray();
            m.normals = n.ToArray();
            m.uv = uv.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateTangents();
            return m;
        }
    }
}
