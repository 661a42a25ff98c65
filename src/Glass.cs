/*
 * Builds a glass pane material from a parsed look dictionary. Make reads colour, alpha, roughness
 * and specular, falling back to defaults for any that are missing, then lightens the colour and
 * caps its alpha. It tries the Shaders list in order, then 'Standard' in fade mode, then an opaque
 * copy of the frame material. Shaders are looked up through Loaded, which caches every name it
 * finds, and a static flag keeps the opaque-fallback diagnostics to the first time they occur in a
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse
{
    // A glass pane material from a look ("color_rgba" or "alpha", "roughness", "specular")
    // over whichever transparent shader the build ships.
    internal static class Glass
    {
        /// <summary>
        /// Order matters: Make takes the first entry that both loads and reports isSupported, so
        /// earlier shaders win over later ones.
        /// </summary>
        private static readonly string[] Shaders =
        {
            "Legacy Shaders/Transparent/Specular",
            "Legacy Shaders/Transparent/Diffuse",
            "Particles/Standard Surface",
            "Sprites/Diffuse"
        };

        // Two preset glass tints.
        public static readonly Color Pantry = new Color(0.24f, 0.33f, 0.28f, 0.40f);
        public static readonly Color Default = new Color(0.24313726f, 0.62352943f, 0.5411765f, 0.050980393f);

        /// <summary>
        /// Only found shaders are stored, so a name that is missing is searched for again on every
        /// call; keys are ordinal, so names that differ only in case are separate entries.
        /// </summary>
        private static readonly Dictionary<string, Shader> loaded =
            new Dictionary<string, Shader>(StringComparer.Ordinal);

        private static bool told;

        // Whether a material is drawn in the transparent queue.
        public static bool SeeThrough(Material m) => m && m.renderQueue >= 2500;

        // A shader by name, cached once found.
        public static Shader Loaded(string name)
        {
            // The "&& cached" test also rejects a cached shader that Unity has since destroyed, so
            // it is looked up afresh.
            if (loaded.TryGetValue(name, out var cached) && cached) return cached;
            cached = Shader.Find(name);
            // When Shader.Find returns nothing, every loaded Shader object is scanned for an exact
            // name match.
            if (!cached)
                cached = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(x => x && x.name == name);
            if (cached) loaded[name] = cached;
            return cached;
        }

        // A clear pane: the look's tint lightened and its alpha capped, roughness as gloss
        // (or the Specular shader's Shininess), on the first transparent shader that loads;
        // failing that, 'Standard' in fade mode; failing that, the frame material gone opaque.
        // "tint" replaces the look's colour.
        public static Material Make(Dictionary<string, object> look, Texture atlas, Material frame,
                                    string name, string label, Color? tint = null)
        {
            // Only boxed doubles count as numbers, so a value stored as any other type is treated
            // as absent and the default applies.
            float? Num(Dictionary<string, object> u, string k) =>
                u != null && u.TryGetValue(k, out var n) && n is double d ? (float)d : (float?)null;

            // The colour needs a list of at least four entries; anything shorter falls through to
            // the smoky default, which takes only its alpha from the look.
            bool hasTint = look != null && look.TryGetValue("color_rgba", out var rgba) &&
                           rgba is List<object> rl && rl.Count >= 4;
            // Convert.ToSingle accepts any boxed numeric type here, unlike Num.
            var color = hasTint ? new Color(Convert.ToSingle(((List<object>)look["color_rgba"])[0]),
                                            Convert.ToSingle(((List<object>)look["color_rgba"])[1]),
                                            Convert.ToSingle(((List<object>)look["color_rgba"])[2]),
                                            Convert.ToSingle(((List<object>)look["color_rgba"])[3]))
                                : new Color(0.20f, 0.28f, 0.23f, Num(look, "alpha") ?? 0.25f);
            float roughness = Mathf.Clamp01(Num(look, "roughness") ?? 0.72f);
            float specular = Mathf.Clamp01(Num(look, "specular") ?? 0.16f);
            // Each channel moves halfway to white and alpha is capped at 0.18, so r 0.2 becomes
            // 0.6 and alpha 0.4 becomes 0.18; a tint replaces the colour whole, alpha included,
            // uncapped.
            color = tint ?? new Color(Mathf.Lerp(color.r, 1f, 0.5f), Mathf.Lerp(color.g, 1f, 0.5f),
                Mathf.Lerp(color.b, 1f, 0.5f), Mathf.Min(color.a, 0.18f));

            var shader = Shaders.Select(Loaded).FirstOrDefault(sh => sh && sh.isSupported);
            if (!shader)
            {
                var standard = Loaded("Standard");
                if (standard != null && standard.isSupported)
                {
                    // renderQueue 3000 puts the pane in the transparent queue, so SeeThrough
                    // reports true for it.
                    var fade = new Material(standard) { name = name, renderQueue = 3000 };
                    // On the Standard shader _Mode only records the mode; the blend factors,
                    // depth-write and keywords below are what make it actually fade at runtime.
                    fade.SetFloat("_Mode", 2f);
                    fade.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    fade.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    fade.SetInt("_ZWrite", 0);
                    fade.DisableKeyword("_ALPHATEST_ON");
                    fade.EnableKeyword("_ALPHABLEND_ON");
                    fade.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    fade.SetColor("_Color", color);
                    if (fade.HasProperty("_Glossiness"))
                        fade.SetFloat("_Glossiness", Mathf.Lerp(0.10f, 0.60f, 1f - roughness));
                    Plugin.Log.LogInfo($"{label}: glass on 'Standard' (fade), colour {color}.");
                    return fade;
                }
            }
            if (!shader)
            {
                var opaque = new Material(frame) { name = name + "_opaque" };
                if (opaque.HasProperty("_Color"))
                    opaque.SetColor("_Color", hasTint || tint != null
                        ? Color.Lerp(Color.white, new Color(color.r, color.g, color.b), 0.5f)
                        : new Color(0.75f, 0.80f, 0.78f));
                if (!told)
                {
                    // Name every supported shader the build has.
                    var names = Resources.FindObjectsOfTypeAll<Shader>().Where(sh => sh && sh.isSupported).Select(sh => sh.name).Distinct()
                        .OrderBy(n => n).ToList();
                    Plugin.Log.LogInfo($"{label}: shaders in this build ({names.Count}): {string.Join(", ", names)}");
                }
                // The flag is set only after the listing above has been logged, so both messages
                // appear together on the first opaque fallback and never again.
                if (!told) // once per run
                {
                    told = true;
                    Plugin.Log.LogWarning($"{label}: no transparent shader in this build ({string.Join(", ", Shaders)}); glass drawn opaque and smoky.");
                }
                return opaque;
            }
            var tinted = new Material(shader) { name = name, renderQueue = 3000 };
            // A white main texture keeps the colour property as the only source of tint.
            if (tinted.HasProperty("_MainTex"))
                tinted.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (tinted.HasProperty("_Color"))
                tinted.SetColor("_Color", color);
            if (tinted.HasProperty("_SpecColor"))
                tinted.SetColor("_SpecColor", new Color(specular, specular, specular, 1f));
            // With the default roughness of 0.72 this gives Shininess Lerp(0.03, 1, 0.28), about
            // 0.30.
            if (tinted.HasProperty("_Shininess"))
                tinted.SetFloat("_Shininess", Mathf.Lerp(0.03f, 1f, 1f - roughness));
            // Tells the log whether the colour came from the store's tint, the look's colour, or
            // the alpha-only default.
            Func<string> hue = () => tint != null ? " (the store's own tint)" :
                (hasTint ? "" : " (alpha only: smoky tint)");
            Plugin.Log.LogInfo($"{label}: glass on '{shader.name}', colour {color}, roughness {roughness:F2}{hue()}.");
            return tinted;
        }
    }
}
