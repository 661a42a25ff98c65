// Stand-in for Unity's UI: RectTransform layout maths, Canvas, CanvasRenderer and the uGUI components the mod touches (Image, ScrollRect, Scrollbar, ContentSizeFitter); nothing is drawn (not Unity's code).
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    // A rectangle in its parent RectTransform's rect. The pivot sits at localPosition; anchoredPosition is the
    // pivot's offset from the anchor reference point, computed from localPosition on demand.
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new(0.5f, 0.5f);
        public Vector2 anchorMax = new(0.5f, 0.5f);
        public Vector2 pivot = new(0.5f, 0.5f);
        public Vector2 sizeDelta = new(100f, 100f);

        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        Vector2 ParentMin => parent is RectTransform p ? p.rect.min : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                var size = new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * ps.x, sizeDelta.y + (anchorMax.y - anchorMin.y) * ps.y);
                // A root screen-space canvas is sized to the screen, as Unity drives it.
                if (GetComponent<Canvas>() is Canvas c && c != null && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas)
                    size = new Vector2(Screen.width, Screen.height) / (c.scaleFactor > 0f ? c.scaleFactor : 1f);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                Vector2 ps = ParentSize, pm = ParentMin;
                return new Vector2(pm.x + ps.x * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   pm.y + ps.y * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        public Vector2 anchoredPosition
        {
            get { Vector3 lp = localPosition; Vector2 a = AnchorReference; return new Vector2(lp.x - a.x, lp.y - a.y); }
            set { Vector2 a = AnchorReference; localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { Vector2 p = anchoredPosition; return new Vector3(p.x, p.y, localPosition.z); }
            set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); }
        }

        // Edges relative to the anchor rectangle's corners.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = sizeDelta;
            sd[i] = size - ParentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }

        // [0] bottom-left, [1] top-left, [2] top-right, [3] bottom-right.
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float scaleFactor = 1f;

        // The top-most Canvas above (or at) this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c != null) root = c;
                return root;
            }
        }
        public bool isRootCanvas => rootCanvas == this;
    }

    // The UI draw record of one Graphic: only its alpha and colour are kept. An alpha fade runs on the clock and is read on demand.
    public sealed class CanvasRenderer : Component
    {
        float alpha = 1f, fadeFrom, fadeTo, fadeStart, fadeTime;
        bool fading, fadeUnscaled;
        Color color = Color.white;

        static float Now(bool unscaled) => unscaled ? Time.unscaledTime : Time.time;

        public float GetAlpha()
        {
            if (!fading) return alpha;
            float t = (Now(fadeUnscaled) - fadeStart) / fadeTime;
            if (t >= 1f) { fading = false; alpha = fadeTo; return alpha; }
            return Mathf.Lerp(fadeFrom, fadeTo, t);
        }
        /// <summary>
        /// Alpha and colour are stored apart here, so SetAlpha leaves GetColor().a as it was and
        /// SetColor leaves GetAlpha as it was; Unity's CanvasRenderer reads and writes alpha
        /// through the one colour.
        /// </summary>
        public void SetAlpha(float a) { fading = false; alpha = a; }
        public Color GetColor() => color;
        public void SetColor(Color c) => color = c;

        internal void Fade(float to, float duration, bool unscaled)
        {
            if (duration <= 0f) { SetAlpha(to); return; }
            fadeFrom = GetAlpha(); fadeTo = to; fadeTime = duration; fadeUnscaled = unscaled;
            fadeStart = Now(unscaled); fading = true;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest enabled Canvas at or above this object.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c != null && c.enabled) return c;
                return null;
            }
        }

        // Added with the Graphic (RequireComponent); added here too if it was removed.
        public CanvasRenderer canvasRenderer
        {
            get
            {
                var cr = GetComponent<CanvasRenderer>();
                return cr != null ? cr : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.Fade(alpha, duration, ignoreTimeScale);
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Scrollbar : UIBehaviour
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
        /// <summary>
        /// A plain field in this stub: nothing clamps it and no change event fires, while Unity's
        /// Scrollbar.value keeps the value in 0..1 and invokes onValueChanged when it changes.
        /// </summary>
        public float value;
        public float size = 0.2f;
    }

    /// <summary>
    /// Empty in this stub: unlike Unity's ContentSizeFitter, it never resizes its RectTransform to
    /// the content's preferred size.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
    }

    // Scroll position is the content's place against the viewport, as in Unity: vertical 1 is the content's top at
    // the view's top, 0 its bottom at the view's bottom. Setting it moves the content.
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;
        /// <summary>
        /// These flags and velocity are only stored here: nothing drags the content, applies
        /// inertia or moves it by velocity each frame, as Unity's ScrollRect does.
        /// </summary>
        public bool horizontal = true, vertical = true, inertia = true;
        public Vector2 velocity;
        public Scrollbar horizontalScrollbar, verticalScrollbar;

        RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // Content's min/max along an axis in the view's local space, and the view's.
        bool Spans(int axis, out float cMin, out float cMax, out float vMin, out float vMax)
        {
            cMin = cMax = vMin = vMax = 0f;
            RectTransform view = View;
            if (content == null || view == null) return false;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            cMin = float.PositiveInfinity; cMax = float.NegativeInfinity;
            foreach (var w in corners) { float v = view.InverseTransformPoint(w)[axis]; cMin = MathF.Min(cMin, v); cMax = MathF.Max(cMax, v); }
            Rect r = view.rect;
            vMin = r.min[axis]; vMax = r.max[axis];
            return true;
        }

        float GetNormalized(int axis)
        {
            if (!Spans(axis, out float cMin, out float cMax, out float vMin, out float vMax)) return 0f;
            float extent = (cMax - cMin) - (vMax - vMin);
            if (extent <= 0f) return vMin > cMin ? 1f : 0f;
            return (vMin - cMin) / extent;
        }

        void SetNormalized(int axis, float value)
        {
            if (!Spans(axis, out float cMin, out float cMax, out float vMin, out float vMax)) return;
            float extent = (cMax - cMin) - (vMax - vMin);
            float delta = (vMin - value * extent) - cMin;
            if (MathF.Abs(delta) < 1e-6f) return;
            // Move the content by delta along the view's axis, expressed in the content parent's space.
            RectTransform view = View;
            Vector3 step = Vector3.zero; step[axis] = delta;
            Vector3 w0 = view.TransformPoint(Vector3.zero), w1 = view.TransformPoint(step);
            Transform p = content.parent;
            Vector3 move = p != null ? p.InverseTransformPoint(w1) - p.InverseTransformPoint(w0) : w1 - w0;
            content.localPosition += move;
            Scrollbar bar = axis == 0 ? horizontalScrollbar : verticalScrollbar;
            if (bar != null) bar.value = value;
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(1, value); }
        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(0, value); }
        public Vector2 normalizedPosition
        {
            get => new(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }
    }
}
