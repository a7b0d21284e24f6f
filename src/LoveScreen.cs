/*
 * Drives a pink screen effect from repeated Charmed calls. Each call keeps a single lazily created
 * instance wanted for a quarter of a second. Update eases a level toward 1 or 0, tints the game's
 * vignette with a heartbeat pulse, and floats generated heart images on a layer added to the HUD.
 * The setting and its intensity are read every frame, so turning the setting off fades the effect
 * out. Once everything has faded, the instance destroys itself and its layer, and the next Charmed
 * call builds a new one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LimbusCompanyItems;

/// The pink screen: the game's vignette tinted pink and pulsing while the
/// charm is running, with hearts floating up over the HUD.
internal class LoveScreen : MonoBehaviour
{
    private static LoveScreen inst;
    private float wantUntil;
    private float level;
    private RectTransform layer;
    private static Sprite heart;

    internal static void Charmed()
    {
        if (!Plugin.PinkScreen.Value) return;
        if (!inst) inst = new GameObject("PinkShoesLoveScreen").AddComponent<LoveScreen>();
        // The effect stays wanted only 0.25 seconds past the last call, so it must be renewed
        // while the charm lasts.
        inst.wantUntil = Time.time + 0.25f;
    }

    private class Heart
    {
        public RectTransform rt; public Image img; public float age, life, size, sway, phase;
        public Vector2 from;
    }

    private readonly List<Heart> hearts = new();
    private float spawnIn;

    private void Update()
    {
        bool want = Time.time < wantUntil && Plugin.PinkScreen.Value;
        // The level rises over 1.2 seconds and falls over 0.8; at 60 frames a second it gains
        // about 0.014 per frame.
        level = Mathf.MoveTowards(level, want ? 1f : 0f, Time.deltaTime / (want ? 1.2f : 0.8f));

        // The intensity setting scales both the vignette and how often hearts spawn.
        float intensity = Mathf.Clamp01(Plugin.PinkScreenIntensity.Value);

        // Pink vignette pulsing at 70 beats a minute, a double beat each.
        if (level > 0f && PostProcessing.Instance)
        {
            // The phase within the beat, from 0 to 1; at 70 beats a minute one beat lasts about
            // 0.86 seconds.
            float beat = Time.time * 70f / 60f % 1f;
            // Two narrow bumps, one full at phase 0.05 and one at 0.6 height at phase 0.25.
            float pulse = Mathf.Exp(-Mathf.Pow((beat - 0.05f) / 0.05f, 2f))
                        + 0.6f * Mathf.Exp(-Mathf.Pow((beat - 0.25f) / 0.05f, 2f));
            // At full level and intensity the strength swings between 0.35 and about 0.5.
            float strength = level * intensity * (0.35f + 0.15f * pulse);
            PostProcessing.Instance.VignetteOverride(new Color(1f, 0.35f, 0.65f),
                strength, 0.55f, 6f, 2f, 0.1f, gameObject, 60);
        }

        // Hearts wait until the HUD exists, while the vignette above runs either way.
        if (!Attach()) return;

        // Spawners
        if (level > 0.3f && intensity > 0f)
        {
            // Lower intensity slows the countdown: at 0.5 the 0.18 to 0.4 second gap stretches to
            // 0.36 to 0.8 seconds.
            spawnIn -= Time.deltaTime * intensity;
            if (spawnIn <= 0f)
            {
                spawnIn = Random.Range(0.18f, 0.4f);
                Spawn();
            }
        }

        // Existing
        var r = layer.rect;
        // Walking backwards lets RemoveAt drop entries without skipping any.
        for (int i = hearts.Count - 1; i >= 0; i--)
        {
            var h = hearts[i];
            h.age += Time.deltaTime;
            float t = h.age / h.life;
            // A heart whose image was destroyed elsewhere is dropped as well.
            if (t >= 1f || !h.rt)
            {
                if (h.rt) Destroy(h.rt.gameObject);
                hearts.RemoveAt(i);
                continue;
            }
            // Each heart rises 22 percent of the layer's height over its life while swaying
            // sideways.
            h.rt.anchoredPosition = h.from + new Vector2(Mathf.Sin(h.phase + h.age * 2.2f) * h.sway, t * r.height * 0.22f);
            // Fades in over the first fifth of its life, then out as (1 - t) squared; at t 0.2
            // alpha is 0.64.
            float alpha = Mathf.Min(1f, t * 5f) * (1f - t) * (1f - t);
            // The floor of 0.2 on level keeps hearts visible while the screen itself fades.
            h.img.color = new Color(1f, 0.45f, 0.72f, 0.75f * alpha * Mathf.Max(level, 0.2f));
            h.rt.localScale = Vector3.one * (0.85f + 0.15f * Mathf.Sin(h.age * 7.3f));
        }

        // Done once it has faded and the hearts are gone.
        if (level <= 0f && hearts.Count == 0 && Time.time > wantUntil + 2f)
        {
            Destroy(layer ? layer.gameObject : null);
            Destroy(gameObject);
            inst = null;
        }
    }

    private bool Attach()
    {
        if (layer) return true;
        var hud = HUDCanvas.instance ? HUDCanvas.instance.rect : null;
        if (!hud) return false;
        // Under the menu holder when it shares the HUD's canvas, else on the HUD.
        var parent = MenuHolder.instance && MenuHolder.instance.transform.IsChildOf(hud.root)
            ? MenuHolder.instance.transform : hud;
        var go = new GameObject("PinkShoesHearts", typeof(RectTransform));
        layer = (RectTransform)go.transform;
        layer.SetParent(parent, false);
        layer.anchorMin = Vector2.zero; layer.anchorMax = Vector2.one;
        layer.offsetMin = layer.offsetMax = Vector2.zero;
        // Behind the menu itself, over the game.
        layer.SetAsFirstSibling();
        var cg = go.AddComponent<CanvasGroup>();
        // The layer neither blocks nor takes clicks.
        cg.blocksRaycasts = false; cg.interactable = false;
        return true;
    }

    private void Spawn()
    {
        var r = layer.rect;
        // A layer not yet laid out, with no width, spawns nothing.
        if (r.width < 1f) return;
        // Spawn along the left, right or bottom edge.
        float x, y;
        int edge = Random.Range(0, 3);
        if (edge == 0) { x = Random.Range(0.02f, 0.14f); y = Random.Range(0.05f, 0.8f); }
        else if (edge == 1) { x = Random.Range(0.86f, 0.98f); y = Random.Range(0.05f, 0.8f); }
        else { x = Random.Range(0.05f, 0.95f); y = Random.Range(0f, 0.12f); }

        var go = new GameObject("heart", typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        rt.SetParent(layer, false);
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.pivot = new Vector2(0.5f, 0.5f);
        // Sides are 2.5 to 5 percent of the layer's height.
        float size = Random.Range(0.025f, 0.05f) * r.height;
        rt.sizeDelta = new Vector2(size, size);
        var img = go.GetComponent<Image>();
        img.sprite = HeartSprite();
        img.raycastTarget = false;
        img.color = Color.clear;
        var h = new Heart
        {
            rt = rt, img = img, life = Random.Range(2.2f, 3.4f), size = size,
            sway = Random.Range(6f, 18f), phase = Random.Range(0f, 6f),
            from = new Vector2(x * r.width, y * r.height)
        };
        rt.anchoredPosition = h.from;
        hearts.Add(h);
    }

    private static Sprite HeartSprite()
    {
        if (heart) return heart;
        // The implicit heart curve, with a soft edge.
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Maps pixel centres onto x from -1.3 to 1.3 and y from -1.2 to 1.4, which fits
                // the curve in the square.
                float nx = (x + 0.5f) / 64f * 2.6f - 1.3f, ny = (y + 0.5f) / 64f * 2.6f - 1.2f;
                float a = nx * nx + ny * ny - 1f;
                // (x² + y² - 1)³ - x²y³ is negative inside the heart; scaled by 18 and clamped, it
                // gives full alpha inside and a thin ramp at the edge.
                float d = a * a * a - nx * nx * ny * ny * ny;
                float t = Mathf.Clamp01(-d * 18f);
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(t * 255));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        // Cached in a static field and shared by every instance.
        heart = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        return heart;
    }
}
