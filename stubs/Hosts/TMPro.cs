// Stand-in for TextMeshPro (TMPro): text components keeping their text and settings; nothing is
// drawn, and the text's bounds are estimated (a glyph half an em wide, a line one em tall).
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro;

public abstract class TMP_Text : MonoBehaviour
{
    public string text;
    public TMP_FontAsset font;
    public Material fontSharedMaterial;
    public Color color = Color.white;
    public Vector4 margin;
    public float fontSize = 36f, fontSizeMin, fontSizeMax;
    public bool enableWordWrapping = true, enableAutoSizing;
    public TextOverflowModes overflowMode;
    public TextAlignmentOptions alignment;
    public int maxVisibleCharacters = 99999;
    public RectTransform rectTransform => transform as RectTransform;
    public Bounds textBounds { get; private set; }

    /// Lays the text out again: the font shrinks (when auto sized) until the lines fit the rect.
    public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
    {
        Vector2 box = rectTransform ? rectTransform.sizeDelta : Vector2.zero;
        box.x -= margin.x + margin.z; box.y -= margin.y + margin.w;
        int n = Regex.Replace(text ?? "", "<[^>]*>", "").Length;
        float em = enableAutoSizing ? fontSizeMax : fontSize, w, h;
        do { w = n * em / 2f; h = (enableWordWrapping && box.x > 0f ? Mathf.Ceil(w / box.x) : 1f) * em; }
        while (enableAutoSizing && (h > box.y || !enableWordWrapping && w > box.x) && (em *= 0.95f) >= Mathf.Max(fontSizeMin, 0.001f));
        textBounds = new Bounds(Vector3.zero, n == 0 ? Vector3.zero : new Vector3(enableWordWrapping ? Mathf.Min(w, box.x) : w, h, 0f));
    }
}

public class TextMeshPro : TMP_Text { }

public class TMP_FontAsset : ScriptableObject
{
    public Texture2D atlasTexture;
    public Material material;
}

public static class TMP_Settings
{
    static TMP_FontAsset font;

    /// TextMeshPro's default font: made once, with its atlas.
    public static TMP_FontAsset defaultFontAsset
    {
        get
        {
            if (font) return font;
            font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "LiberationSans SDF";
            font.atlasTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            return font;
        }
    }
}

public enum TextAlignmentOptions { Center = 514 }

public enum TextOverflowModes { Truncate = 3 }
