// Stand-in for UnityEngine's Material, Shader and MaterialPropertyBlock: named properties and keywords kept in dictionaries (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        internal struct Prop { public string name; public ShaderPropertyType type; public object value; }

        static readonly Dictionary<string, Shader> found = new(StringComparer.Ordinal);
        static readonly Dictionary<string, int> ids = new(StringComparer.Ordinal);
        internal Prop[] props = new Prop[0];
        int queue = 2000;

        Shader() { }

        // The properties each shader offers, with their defaults (Standard's names, plus Valheim's own).
        static Prop C(string n, Color c) => new() { name = n, type = ShaderPropertyType.Color, value = c };
        static Prop F(string n, float f) => new() { name = n, type = ShaderPropertyType.Float, value = f };
        static Prop R(string n, float f) => new() { name = n, type = ShaderPropertyType.Range, value = f };
        static Prop T(string n) => new() { name = n, type = ShaderPropertyType.Texture, value = null };
        static Prop V(string n, Vector4 v) => new() { name = n, type = ShaderPropertyType.Vector, value = v };

        static readonly Prop[] standard =
        {
            C("_Color", Color.white), T("_MainTex"), R("_Cutoff", 0.5f), R("_Glossiness", 0.5f), R("_GlossMapScale", 1f),
            R("_Metallic", 0f), T("_MetallicGlossMap"), F("_BumpScale", 1f), T("_BumpMap"), R("_Parallax", 0.02f), T("_ParallaxMap"),
            R("_OcclusionStrength", 1f), T("_OcclusionMap"), C("_EmissionColor", Color.black), T("_EmissionMap"),
            T("_DetailMask"), T("_DetailAlbedoMap"), F("_DetailNormalMapScale", 1f), T("_DetailNormalMap"),
            F("_Mode", 0f), F("_SrcBlend", 1f), F("_DstBlend", 0f), F("_ZWrite", 1f),
        };

        static readonly Dictionary<string, (int queue, Prop[] props)> known = new(StringComparer.Ordinal)
        {
            ["Standard"] = (2000, standard),
            ["Custom/Piece"] = (2000, new[]
            {
                C("_Color", Color.white), T("_MainTex"), R("_Cutoff", 0.5f), T("_BumpMap"), F("_BumpScale", 1f),
                R("_Glossiness", 0.2f), R("_Metallic", 0f), T("_MetallicGlossMap"), C("_EmissionColor", Color.black), T("_EmissionMap"),
                T("_NoiseTex"), F("_NoiseWrap", 1f), R("_RippleDistance", 0f), R("_RainWetness", 1f), T("_SnowTex"), R("_TriplanarScale", 1f),
            }),
            ["Custom/Vegetation"] = (2450, new[]
            {
                C("_Color", Color.white), T("_MainTex"), R("_Cutoff", 0.5f), T("_BumpMap"), R("_Glossiness", 0.1f), R("_Metallic", 0f),
                F("_SwaySpeed", 10f), F("_SwayDistance", 0.05f), F("_RippleSpeed", 100f), F("_RippleDistance", 0.5f), F("_PushDistance", 0.5f),
                R("_RainWetness", 1f), C("_EmissionColor", Color.black), T("_EmissionMap"),
            }),
            ["Custom/Creature"] = (2000, new[]
            {
                C("_Color", Color.white), T("_MainTex"), R("_Cutoff", 0.5f), T("_BumpMap"), R("_Glossiness", 0.2f), R("_Metallic", 0f),
                T("_MetallicGlossMap"), C("_EmissionColor", Color.black), T("_EmissionMap"),
            }),
            ["Custom/Player"] = (2000, new[]
            {
                C("_Color", Color.white), T("_MainTex"), T("_SkinBumpMap"), T("_ChestTex"), T("_ChestBumpMap"), T("_ChestMetal"),
                T("_LegsTex"), T("_LegsBumpMap"), T("_LegsMetal"), R("_Glossiness", 0.2f), R("_Metallic", 0f), C("_SkinColor", Color.white),
            }),
            ["Legacy Shaders/Diffuse"] = (2000, new[] { C("_Color", Color.white), T("_MainTex") }),
            ["Legacy Shaders/Transparent/Diffuse"] = (3000, new[] { C("_Color", Color.white), T("_MainTex") }),
            ["Legacy Shaders/Transparent/Specular"] = (3000, new[]
                { C("_Color", Color.white), C("_SpecColor", new Color(0.5f, 0.5f, 0.5f, 0f)), R("_Shininess", 0.078125f), T("_MainTex") }),
            ["Legacy Shaders/Transparent/Cutout/Diffuse"] = (2450, new[] { C("_Color", Color.white), T("_MainTex"), R("_Cutoff", 0.5f) }),
            ["Particles/Standard Surface"] = (3000, new[]
            {
                C("_Color", Color.white), T("_MainTex"), R("_Cutoff", 0.5f), R("_Glossiness", 0.5f), R("_Metallic", 0f), T("_BumpMap"),
                C("_EmissionColor", Color.black), T("_EmissionMap"), F("_Mode", 0f), F("_SrcBlend", 1f), F("_DstBlend", 0f), F("_ZWrite", 1f),
            }),
            ["Sprites/Default"] = (3000, new[] { T("_MainTex"), C("_Color", Color.white) }),
            ["Sprites/Diffuse"] = (3000, new[] { T("_MainTex"), C("_Color", Color.white) }),
            ["UI/Default"] = (3000, new[] { T("_MainTex"), C("_Color", Color.white) }),
            ["Hidden/Internal-Colored"] = (2000, new[] { C("_Color", Color.white) }),
        };

        // Same object for the same name while it lives; null for a name no shader has.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Every known shader is loaded together, as a game has them all in memory (so
            // Resources.FindObjectsOfTypeAll<Shader> lists them too).
            foreach (var kv in known)
                if (!found.TryGetValue(kv.Key, out var old) || !old)
                    found[kv.Key] = new Shader { name = kv.Key, queue = kv.Value.queue, props = kv.Value.props };
            return found.TryGetValue(name, out var s) ? s : null;
        }

        /// <summary>
        /// Ids here count up from 1 in the order names are first asked for: the first name gets 1,
        /// the second gets 2, and a repeated name gets its old id back. IdName maps an id back by
        /// searching this table and gives null for an id never handed out; Unity promises only one
        /// stable id per name for the session, not these numbers.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        internal static string IdName(int id) => ids.FirstOrDefault(p => p.Value == id).Key;

        /// <summary>
        /// This is always true here, whereas Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => queue;
        /// <summary>
        /// This is fixed at 1 here, for Material.passCount as well, whereas Unity gives the number
        /// of passes in the shader's active subshader.
        /// </summary>
        public int passCount => 1;
        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int propertyIndex) => Prop_(propertyIndex).name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => Prop_(propertyIndex).type;

        Prop Prop_(int i)
        {
            if (i < 0 || i >= props.Length) throw new ArgumentOutOfRangeException(nameof(i), $"Property index {i} is out of bounds for shader '{name}'.");
            return props[i];
        }
        internal bool Has(string n) => Array.Exists(props, p => p.name == n);
        internal object Default(string n) => Array.Find(props, p => p.name == n).value;
    }

    public class Material : Object
    {
        Shader sh;
        // Values by property name: Color, float, Vector4, Texture (ints are kept as floats, as Unity does).
        Dictionary<string, object> values = new(StringComparer.Ordinal);
        List<string> keywords = new();
        int queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader.");
            sh = shader;
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            CopyFrom(source);
            name = source.name;
        }

        void CopyFrom(Material source)
        {
            sh = source.sh;
            values = new Dictionary<string, object>(source.values, StringComparer.Ordinal);
            keywords = new List<string>(source.keywords);
            queue = source.queue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
        }

        public Shader shader { get => sh; set { if (value) sh = value; } }
        // -1 means "the shader's queue", which is what reading it then gives.
        public int renderQueue { get => queue >= 0 || !sh ? queue : sh.renderQueue; set => queue = value; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public int passCount => 1;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => name != null && (values.ContainsKey(name) || (sh && sh.Has(name)));
        public bool HasProperty(int nameID) => HasProperty(Shader.IdName(nameID));

        object Get(string name) => name != null && values.TryGetValue(name, out var v) ? v : sh ? sh.Default(name) : null;

        public Color GetColor(string name) => Get(name) switch { Color c => c, Vector4 v => (Color)v, _ => default };
        public Color GetColor(int nameID) => GetColor(Shader.IdName(nameID));
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdName(nameID), value);
        public Vector4 GetVector(string name) => Get(name) switch { Vector4 v => v, Color c => (Vector4)c, _ => default };
        public Vector4 GetVector(int nameID) => GetVector(Shader.IdName(nameID));
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdName(nameID), value);
        public float GetFloat(string name) => Get(name) is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IdName(nameID));
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdName(nameID), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => GetInt(Shader.IdName(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetInt(Shader.IdName(nameID), value);
        /// <summary>
        /// GetInteger and SetInteger reuse the float storage of GetInt and SetInt here, whereas in
        /// Unity they address true integer properties, separate from the float-backed GetInt and
        /// SetInt.
        /// </summary>
        public int GetInteger(string name) => GetInt(name);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public Texture GetTexture(string name) => Get(name) as Texture;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdName(nameID));
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdName(nameID), value);

        // The shader's texture slots first, then any texture set under another name.
        public string[] GetTexturePropertyNames()
        {
            var names = sh ? sh.props.Where(p => p.type == ShaderPropertyType.Texture).Select(p => p.name).ToList() : new List<string>();
            foreach (var kv in values) if (kv.Value is Texture or null && !names.Contains(kv.Key) && !(sh && sh.Has(kv.Key))) names.Add(kv.Key);
            return names.ToArray();
        }
        public void GetTexturePropertyNames(List<string> outNames) { outNames.Clear(); outNames.AddRange(GetTexturePropertyNames()); }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = value?.Distinct().ToList() ?? new List<string>(); }

        protected internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.CopyFrom(this);
            return m;
        }
    }

    // Per-draw overrides passed to Graphics.DrawMesh*; kept only so the values can be inspected.
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new(StringComparer.Ordinal);
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdName(nameID), value);
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdName(nameID), value);
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IdName(nameID), value);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) && v is Vector4 f ? f : default;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public bool HasProperty(string name) => values.ContainsKey(name);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}
