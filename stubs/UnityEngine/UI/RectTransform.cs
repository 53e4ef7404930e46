// Stand-in for the Unity engine: RectTransform layout, canvases, canvas scaler and screen hit-testing.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        private Vector2 anchoredPositionValue;

        public RectTransform() { }

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }
        public Vector2 anchoredPosition { get => anchoredPositionValue; set => anchoredPositionValue = value; }

        public Vector2 offsetMin
        {
            get => anchoredPositionValue - sizeDeltaValue * pivotValue;
            set
            {
                Vector2 change = value - offsetMin;
                sizeDeltaValue -= change;
                anchoredPositionValue += change * (Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPositionValue + sizeDeltaValue * (Vector2.one - pivotValue);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDeltaValue += change;
                anchoredPositionValue += change * pivotValue;
            }
        }

        // The rectangle relative to the pivot; a RectTransform without a RectTransform parent is a canvas root covering the screen.
        public Rect rect
        {
            get
            {
                // Unlike Unity, any such root takes the screen size even when it has no Canvas or
                // its canvas is in world space; in those cases Unity uses sizeDelta.
                Vector2 size = parent is RectTransform p ? p.rect.size * (anchorMaxValue - anchorMinValue) + sizeDeltaValue : RootSize();
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        internal override void OnComponentAdded() => anchoredPositionValue = localPosition;

        internal float RootScaleFactor()
        {
            Canvas canvas = GetComponent<Canvas>();
            float factor = canvas != null ? canvas.scaleFactor : 1f;
            return factor > 0f ? factor : 1f;
        }

        private Vector2 RootSize() => new Vector2(Screen.width, Screen.height) / RootScaleFactor();

        // Maps a point in this rect's local space (origin at the pivot) to screen pixels, origin bottom-left.
        internal Vector2 LocalToScreen(Vector2 point)
        {
            if (parent is RectTransform p)
            {
                Rect parentRect = p.rect;
                Vector2 anchorReference = parentRect.position + parentRect.size * (anchorMinValue + (anchorMaxValue - anchorMinValue) * pivotValue);
                return p.LocalToScreen(point * (Vector2)localScale + anchorReference + anchoredPositionValue);
            }

            return (point - rect.position) * RootScaleFactor();
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        /// <summary>
        /// cam is ignored, and the two corners are mapped with localScale but not rotation, so the
        /// test is an axis-aligned box; Unity projects the point through the camera and the full
        /// transform.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
            {
                return false;
            }

            Rect local = rect.rect;
            Vector2 a = rect.LocalToScreen(local.position);
            Vector2 b = rect.LocalToScreen(local.position + local.size);
            return screenPoint.x >= Mathf.Min(a.x, b.x) && screenPoint.x <= Mathf.Max(a.x, b.x)
                && screenPoint.y >= Mathf.Min(a.y, b.y) && screenPoint.y <= Mathf.Max(a.y, b.y);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private float scaleFactorValue = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        // A CanvasScaler on the canvas drives the factor, as it does every frame in Unity.
        public float scaleFactor
        {
            get
            {
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ComputeScaleFactor() : scaleFactorValue;
            }
            set => scaleFactorValue = value;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        // Scale With Screen Size blends the width and height ratios in log2 space by matchWidthOrHeight.
        internal float ComputeScaleFactor()
        {
            // Constant Physical Size gives 1 here, whereas Unity derives the factor from the
            // screen DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f)
            {
                return 1f;
            }

            float logWidth = System.MathF.Log2(Screen.width / referenceResolution.x);
            float logHeight = System.MathF.Log2(Screen.height / referenceResolution.y);
            return System.MathF.Pow(2f, Mathf.Lerp(logWidth, logHeight, matchWidthOrHeight));
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour { }
}
