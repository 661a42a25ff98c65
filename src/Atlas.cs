using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Calsato.Storehouse
{
    /// <summary>
    /// The wood material for frames: a copy of a wood chest's material with its normal, metal and
    /// emission maps taken off, which can be turned matte and back.
    /// </summary>
    internal static class Atlas
    {
        /// <summary>
        /// Every frame material handed out, with the gloss values and noise texture it had, so
        /// <see cref="Matte(bool)"/> can turn them off and back on.
        /// </summary>
        private static readonly List<(Material m, Dictionary<string, float> gloss, Texture noise)> made = new();

        /// <summary>
        /// A copy of the first wood material on <paramref name="go"/>, named <paramref name="name"/>, with
        /// its bump, normal, metal and emission textures cleared and its emission turned off. Matte from the
        /// start when the setting asks for it.
        /// </summary>
        public static Material Material(GameObject go, string name, string label)
        {
            // A null object gives no source. The first match wins: a Custom/Piece material with a
            // main texture whose name does not contain "snow".
            var src = go
                ? go.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial)
                    .FirstOrDefault(m => m && m.HasProperty("_MainTex") && m.shader.name == "Custom/Piece"
                                          && !m.name.Contains("snow"))
                : null;
            if (!src)
            {
                if (!Plugin.Headless)
                    Plugin.Log.LogWarning($"{label}: the wood chest has no material to copy.");
                // Callers get null here and must handle a missing material.
                return null;
            }
            // This is a copy, so the chest's shared material is never altered.
            var mat = new Material(src) { name = name };
            var cleared = new List<string>();
            foreach (string t in mat.GetTexturePropertyNames())
            {
                // The main texture is kept. Empty slots are skipped, so "cleared" lists only the
                // textures actually removed.
                if (t == "_MainTex" || !mat.GetTexture(t)) continue;
                if (t.Contains("Bump") || t.Contains("Normal") || t.Contains("Metal") || t.Contains("Emission"))
                {
                    mat.SetTexture(t, null);
                    cleared.Add(t);
                }
            }
            mat.DisableKeyword("_NORMALMAP");
            mat.DisableKeyword("_EMISSION");
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            Plugin.Log.LogInfo($"{label}: material from '{src.name}' ({src.shader.name}), textures "
                               + $"{string.Join(", ", mat.GetTexturePropertyNames())}; cleared {string.Join(", ", cleared)}; "
                               + $"keywords {string.Join("+", mat.shaderKeywords)}; "
                               + string.Join(", ", Gloss(mat).Select(kv => $"{kv.Key} {kv.Value:F2}")));
            // The gloss values are read before the matte step below zeroes them, so the values
            // saved are the ones Matte(false) restores.
            var gloss = Gloss(mat);
            made.Add((mat, gloss, mat.HasProperty("_NoiseTex") ? mat.GetTexture("_NoiseTex") : null));
            // If the setting is not bound yet, the material starts glossy.
            if (Settings.MatteFrames?.Value == true) Matte(mat, gloss, null, true);
            return mat;
        }

        /// <summary>
        /// A copy of a material with its colour darkened by <paramref name="k"/>; a frame material's copy
        /// goes matte and back along with it.
        /// </summary>
        public static Material Shade(Material src, float k, string name)
        {
            var m = new Material(src) { name = name };
            if (m.HasProperty("_Color"))
            {
                Color c = src.GetColor("_Color");
                // Alpha is kept. For example, k 0.8 turns (0.5, 0.4, 0.3) into (0.4, 0.32, 0.24).
                m.SetColor("_Color", new Color(c.r * k, c.g * k, c.b * k, c.a));
            }
            // For a material that was never handed out, this is the default tuple with a null
            // material, so the copy is not tracked.
            var t = made.FirstOrDefault(x => x.m == src);
            // The copy shares the source's saved originals. A copy of a matte source is already
            // matte and can still be restored.
            if (t.m) made.Add((m, t.gloss, t.noise));
            return m;
        }

        /// <summary>
        /// The material's float and range properties that look like gloss, smoothness, metal, specular,
        /// rain or wetness, with their values.
        /// </summary>
        private static Dictionary<string, float> Gloss(Material m)
        {
            var named = new Dictionary<string, float>();
            for (int i = 0; i < m.shader.GetPropertyCount(); i++)
            {
                // Only float and range properties hold gloss values; colours, vectors and textures
                // are skipped.
                if (m.shader.GetPropertyType(i) is not (ShaderPropertyType.Float or ShaderPropertyType.Range)) continue;
                string n = m.shader.GetPropertyName(i);
                if (n.IndexOf("gloss", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("smooth", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("metal", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("spec", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("wet", StringComparison.OrdinalIgnoreCase) >= 0)
                    named[n] = m.GetFloat(n);
            }
            return named;
        }

        /// <summary>Zeroes the gloss values and drops the noise texture, or puts them back.</summary>
        private static void Matte(Material m, Dictionary<string, float> gloss, Texture noise, bool on)
        {
            // Turning matte on writes 0; turning it off writes back the value saved when the
            // material was made.
            foreach (var kv in gloss) m.SetFloat(kv.Key, on ? 0f : kv.Value);
            if (m.HasProperty("_NoiseTex")) m.SetTexture("_NoiseTex", on ? null : noise);
        }

        /// <summary>Turns every frame material still alive matte, or back to the chest's look.</summary>
        public static void Matte(bool on)
        {
            // Materials Unity has since destroyed compare as false and are dropped here before
            // anything is applied.
            made.RemoveAll(x => !x.m);
            foreach (var (m, gloss, noise) in made) Matte(m, gloss, noise, on);
            Plugin.Log.LogInfo($"Frames: {(on ? "matte" : "as the chest's material")} ({made.Count} material(s)).");
        }
    }
}
