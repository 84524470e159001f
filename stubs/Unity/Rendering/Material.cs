// Stand-in for Unity's Shader and Material: the project's shaders with their properties, and materials holding values, keywords and queue.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Shader.Find resolves only the fixed table of names. Each shader's property list is parsed
    /// from space-separated name=value tokens into a kind and a default. A Material stores values
    /// per name and kind. Reading a float or colour that was never set falls back to the shader's
    /// default. A custom queue of -1 defers to the shader's queue.
    /// </summary>
    public sealed class Shader : Object
    {
        private const string Standard = "_Color=c1 _MainTex=t _Cutoff=0.5 _Glossiness=0.5 _GlossMapScale=1 _Metallic=0 _MetallicGlossMap=t _BumpScale=1 _BumpMap=t _OcclusionStrength=1 _OcclusionMap=t _EmissionColor=c0 _EmissionMap=t _Mode=0 _SrcBlend=1 _DstBlend=0 _ZWrite=1";
        private const string Particles = "_MainTex=t _Color=c1 _Mode=0 _ColorMode=0 _SrcBlend=1 _DstBlend=0 _ZWrite=1 _Cull=2 _SoftParticlesEnabled=0 _EmissionColor=c0 _EmissionMap=t";

        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>
        {
            ["Standard"] = new Shader("Standard", 2000, Standard),
            ["Custom/Piece"] = new Shader("Custom/Piece", 2000, Standard),
            ["Custom/Creature"] = new Shader("Custom/Creature", 2000, Standard),
            ["Sprites/Default"] = new Shader("Sprites/Default", 3000, "_MainTex=t _Color=c1"),
            ["Particles/Standard Unlit"] = new Shader("Particles/Standard Unlit", 3000, Particles),
            ["Legacy Shaders/Particles/Additive"] = new Shader("Legacy Shaders/Particles/Additive", 3000, Particles + " _TintColor=g"),
            ["Legacy Shaders/Particles/Alpha Blended"] = new Shader("Legacy Shaders/Particles/Alpha Blended", 3000, Particles + " _TintColor=g"),
        };

        // Declared properties: 't' texture, 'c' colour, 'f' float, with their default values.
        private readonly Dictionary<string, (char kind, Vector4 value)> m_Properties = new Dictionary<string, (char, Vector4)>();
        private readonly int m_RenderQueue;

        private Shader() { }

        private Shader(string shaderName, int queue, string properties)
        {
            name = shaderName;
            m_RenderQueue = queue;
            foreach (string p in properties.Split(' '))
            {
                string[] kv = p.Split('=');
                switch (kv[1])
                {
                    case "t": m_Properties[kv[0]] = ('t', Vector4.zero); break;
                    case "c1": m_Properties[kv[0]] = ('c', new Vector4(1f, 1f, 1f, 1f)); break;
                    case "c0": m_Properties[kv[0]] = ('c', new Vector4(0f, 0f, 0f, 1f)); break;
                    case "g": m_Properties[kv[0]] = ('c', new Vector4(0.5f, 0.5f, 0.5f, 0.5f)); break;
                    default: m_Properties[kv[0]] = ('f', new Vector4(float.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture), 0f, 0f, 0f)); break;
                }
            }
        }

        public static Shader Find(string name) => name != null && s_shaders.TryGetValue(name, out Shader s) ? s : null;

        public int renderQueue => m_RenderQueue;

        internal bool Declares(string property) => m_Properties.ContainsKey(property);

        internal bool TryGetDefault(string property, char kind, out Vector4 value)
        {
            bool ok = m_Properties.TryGetValue(property, out var p) && p.kind == kind;
            value = ok ? p.value : Vector4.zero;
            return ok;
        }
    }

    public class Material : Object
    {
        [Serializable]
        internal class Value
        {
            public string name;
            public char kind; // 'f' float/int, 'c' colour/vector, 't' texture
            public Vector4 vector;
            public Texture texture;
        }

        [SerializeField] private Shader m_Shader;
        [SerializeField] private List<Value> m_Values = new List<Value>();
        [SerializeField] private List<string> m_Keywords = new List<string>();
        [SerializeField] private int m_CustomRenderQueue = -1;

        private Material() { }

        public Material(Shader shader) => m_Shader = shader;

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            foreach (Value v in source.m_Values)
                m_Values.Add(new Value { name = v.name, kind = v.kind, vector = v.vector, texture = v.texture });
            m_Keywords.AddRange(source.m_Keywords);
            m_CustomRenderQueue = source.m_CustomRenderQueue;
            name = source.name;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        public int renderQueue
        {
            get => m_CustomRenderQueue >= 0 ? m_CustomRenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000);
            set => m_CustomRenderQueue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => m_Shader != null && name != null && m_Shader.Declares(name);

        private Value Find(string name, char kind)
        {
            foreach (Value v in m_Values)
                if (v.kind == kind && v.name == name) return v;
            return null;
        }

        private Value Slot(string name, char kind)
        {
            Value v = Find(name, kind);
            if (v == null) m_Values.Add(v = new Value { name = name, kind = kind });
            return v;
        }

        private Vector4 Get(string name, char kind)
        {
            Value v = Find(name, kind);
            if (v != null) return v.vector;
            return m_Shader != null && m_Shader.TryGetDefault(name, kind, out Vector4 d) ? d : Vector4.zero;
        }

        public void SetFloat(string name, float value) => Slot(name, 'f').vector = new Vector4(value, 0f, 0f, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetVector(string name, Vector4 value) => Slot(name, 'c').vector = value;
        public Vector4 GetVector(string name) => Get(name, 'c');
        public void SetColor(string name, Color value) => SetVector(name, new Vector4(value.r, value.g, value.b, value.a));

        public Color GetColor(string name)
        {
            Vector4 v = GetVector(name);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public void SetTexture(string name, Texture value) => Slot(name, 't').texture = value;
        public Texture GetTexture(string name) => Find(name, 't')?.texture;

        /// <summary>
        /// Keywords are only recorded in a list here; unlike Unity, they select no shader variant
        /// and change nothing else the material returns.
        /// </summary>
        public void EnableKeyword(string keyword)
        {
            if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
    }
}
