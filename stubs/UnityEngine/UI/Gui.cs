// Stand-in for the Unity engine: IMGUI (draws nothing, records label texts) and the per-frame list of texts on screen.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other != null)
            {
                fontSize = other.fontSize;
                fontStyle = other.fontStyle;
                alignment = other.alignment;
                normal = new GUIStyleState { textColor = other.normal.textColor };
            }
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    public static class GUI
    {
        private static GUISkin skinValue;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => skinValue ??= new GUISkin(); set => skinValue = value; }

        public static void Label(Rect position, string text) => UiFrame.RecordLabel(text);
        /// <summary>
        /// The style is ignored, so its text color and size never change what is recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => UiFrame.RecordLabel(text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 around = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-pivotPoint, Quaternion.identity, Vector3.one);
            GUI.matrix = around * GUI.matrix;
        }
    }

    internal static class UiFrame
    {
        private static readonly List<string> labels = new List<string>();

        // Called by the host just before the OnGUI pass; the GUI state starts fresh, as in each Unity OnGUI pass.
        internal static void BeginFrame()
        {
            labels.Clear();
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
        }

        internal static void RecordLabel(string text)
        {
            // A label drawn fully transparent is not seen.
            if (GUI.color.a > 0.01f)
            {
                labels.Add(text);
            }
        }

        internal static List<string> VisibleTexts()
        {
            var texts = new List<string>();
            foreach (string label in labels)
            {
                if (!string.IsNullOrEmpty(label))
                {
                    texts.Add(label);
                }
            }

            foreach (Text text in Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text))
                {
                    Canvas canvas = text.GetComponentInParent<Canvas>();
                    float alpha = text.color.a;
                    foreach (CanvasGroup group in text.GetComponentsInParent<CanvasGroup>())
                    {
                        alpha *= group.alpha;
                    }

                    if (canvas != null && canvas.isActiveAndEnabled && alpha > 0.01f)
                    {
                        texts.Add(text.text);
                    }
                }
            }

            return texts;
        }
    }
}
