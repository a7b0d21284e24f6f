/*
 * Supplies textured effect materials, caching one per texture name. The first request searches
 * several weapon prefabs and their muzzle flash and bullet prefabs for particle materials. It
 * ranks them and keeps the best as a template. Each effect material copies that template, swaps in
 * the texture, greys the tint colors and strips emission. If no template is found, an additive
 * fallback material is built instead.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LimbusCompanyItems;

internal static class Fx
{
    /// <summary>
    /// Cache keyed by texture name; Mat rebuilds any entry whose material has been destroyed.
    /// </summary>
    private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
    private static Material template;
    /// <summary>
    /// Set on the first lookup, so the prefab search runs at most once even when it finds nothing
    /// and template stays null.
    /// </summary>
    private static bool templateTried;
    /// <summary>
    /// Texture slots tried in order; a candidate qualifies only if its shader exposes at least one
    /// of them.
    /// </summary>
    private static readonly string[] TexProps = { "_MainTex", "_BaseMap", "_BaseTexture", "_AlbedoTexture" };

    private static bool HasTex(Material m)
    {
        foreach (string p in TexProps) if (m.HasProperty(p)) return true;
        return false;
    }

    private static Material Template
    {
        get
        {
            if (templateTried) return template;
            templateTried = true;
            List<Material> candidates = new List<Material>();
            string[] borrow = { "Items/Item Gun Laser", "Items/Item Gun Handgun", "Items/Item Gun Shotgun", "Items/Item Melee Stun Baton" };
            foreach (string path in borrow)
            {
                GameObject src = Resources.Load<GameObject>(path);
                if (!src) continue;
                ItemGun gun = src.GetComponent<ItemGun>();
                List<GameObject> roots = new List<GameObject> { src };
                if (gun && gun.muzzleFlashPrefab) roots.Add(gun.muzzleFlashPrefab);
                if (gun && gun.bulletPrefab) roots.Add(gun.bulletPrefab);
                foreach (GameObject root in roots)
                    foreach (ParticleSystemRenderer r in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        Material m = r.sharedMaterial;
                        // Only materials with a supported shader and a texture slot qualify, and a
                        // material shared by several renderers is added once.
                        if (m && m.shader && m.shader.isSupported && HasTex(m) && !candidates.Contains(m)) candidates.Add(m);
                    }
            }
            if (candidates.Count == 0)
            {
                Plugin.Log.LogWarning("No REPO particle material found, building one.");
                return null;
            }
            // Sorted by descending rank, so the first entry is the best match.
            candidates.Sort((a, b) => Rank(b).CompareTo(Rank(a)));
            template = candidates[0];
            Plugin.Log.LogDebug($"Effects draw with REPO's \"{template.name}\" (shader {template.shader.name}).");
            return template;
        }
    }

    /// <summary>
    /// Higher is better: an unlit shader scores +4, an additive destination factor of One scores
    /// +2, and a surface shader scores -4. An unlit additive material scores 6; a lit surface one
    /// scores -4.
    /// </summary>
    internal static int Rank(Material m)
    {
        int s = 0;
        if (m.shader.name.Contains("Unlit")) s += 4;
        if (m.HasProperty("_DstBlend") && Mathf.Approximately(m.GetFloat("_DstBlend"), 1f)) s += 2;
        if (m.shader.name.Contains("Surface")) s -= 4;
        return s;
    }

    internal static Material Mat(string tex)
    {
        // A cached entry is reused only while its Unity object is still alive.
        if (mats.TryGetValue(tex, out Material done) && done) return done;
        Texture2D t = Assets.LoadTexture(tex);
        if (Template)
        {
            Material m = new Material(Template) { name = "Limbus FX " + tex };
            foreach (string p in TexProps)
                if (m.HasProperty(p))
                {
                    m.SetTexture(p, t);
                    m.SetTextureScale(p, Vector2.one);
                    m.SetTextureOffset(p, Vector2.zero);
                }
            Shader shader = m.shader;
            // Every non-emission color property becomes a grey of its brightest channel with alpha
            // kept, removing the template's hue; (1, 0.5, 0.2, 0.8) becomes (1, 1, 1, 0.8).
            for (int p = 0; p < shader.GetPropertyCount(); p++)
                if (shader.GetPropertyType(p) == ShaderPropertyType.Color)
                {
                    string name = shader.GetPropertyName(p);
                    if (name.Contains("Emission")) continue;
                    Color c = m.GetColor(name);
                    float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    m.SetColor(name, new Color(lum, lum, lum, c.a));
                }
            // Some shaders tile through separate float properties, so these are also reset to one
            // unshifted copy.
            if (m.HasProperty("_TilingX"))
            {
                m.SetFloat("_TilingX", 1f);
                m.SetFloat("_TilingY", 1f);
            }
            if (m.HasProperty("_OffsetX"))
            {
                m.SetFloat("_OffsetX", 0f);
                m.SetFloat("_OffsetY", 0f);
            }
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            m.DisableKeyword("_EMISSION");
            return mats[tex] = m;
        }

        // Fallback when no template exists: the unlit particle shader, or the sprite shader if
        // that is absent, set up to add color on top of the scene.
        Material fb = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default")) { name = "Limbus FX " + tex };
        fb.mainTexture = t;
        if (fb.HasProperty("_Mode"))
        {
            fb.SetFloat("_Mode", 4f);
            fb.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            fb.SetFloat("_DstBlend", (float)BlendMode.One);
            fb.SetFloat("_ZWrite", 0f);
            fb.EnableKeyword("_ALPHABLEND_ON");
            fb.SetOverrideTag("RenderType", "Transparent");
        }
        // Queue 3100 draws after the default transparent queue of 3000.
        fb.renderQueue = 3100;
        return mats[tex] = fb;
    }
}
