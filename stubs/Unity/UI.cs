// Stand-in for Unity's UI layout and graphics (RectTransform, CanvasGroup, UnityEngine.UI's Graphic/Image): kept, not drawn.
namespace UnityEngine
{
    /// <summary>
    /// Holds UI layout and graphic fields; nothing is drawn.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), anchoredPosition, sizeDelta = new(100f, 100f), pivot = new(.5f, .5f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        // The size the anchors span in the parent's rect, plus sizeDelta, around the pivot.
        public Rect rect
        {
            get
            {
                var p = parent is RectTransform r ? r.rect : default;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts = true, interactable = true;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        /// <summary>
        /// Null on an object without a RectTransform; Unity's Graphic requires a RectTransform
        /// component and adds one.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}
