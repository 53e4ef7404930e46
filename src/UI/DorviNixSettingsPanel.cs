/*
 * Create adds the panel under a canvas and Build lays out four stepper rows, two toggle rows and
 * the reset and close buttons, recording each button in controls as a ControlBinding. Update
 * hit-tests the pointer against those rects every frame, recolours them and runs an action on a
 * matching press and release. Labels are filled by ShowValues once at the end of Build and then
 * each time DorviNixGameSettings.SettingsChanged fires; that subscription is removed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using DorviNix.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace DorviNix.UI
{
    /// <summary>
    /// Settings window built in code as the last child of a canvas. Every change goes through the
    /// DorviNixGameSettings setters, which save and apply it at once. Clicks are resolved here by
    /// hit-testing the pointer, as the main menu does, because the menu stops its own hit-testing
    /// while the panel is open.
    /// </summary>
    public sealed class DorviNixSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Ten presses move a value across the whole 0..1 range.
        /// </summary>
        private const float SliderStep = 0.1f;
        /// <summary>
        /// Rows start 64 apart and are 52 high, leaving a 12-pixel gap; row 5 spans -430 to -482,
        /// above the bottom buttons at -532.
        /// </summary>
        private const float RowSpacing = 64f;
        private const float RowHeight = 52f;

        // The menu's colours: holy label, subtitle, active label and the button background states.
        private static readonly Color LabelColor = new Color(0.97f, 0.9f, 0.68f, 1f);
        private static readonly Color RowLabelColor = new Color(0.82f, 0.75f, 0.56f, 0.9f);
        private static readonly Color ActiveLabelColor = new Color(1f, 0.94f, 0.72f, 1f);
        private static readonly Color ButtonColor = new Color(0.055f, 0.045f, 0.028f, 0.72f);
        private static readonly Color ButtonHoverColor = new Color(0.18f, 0.13f, 0.055f, 0.82f);
        private static readonly Color ButtonPressedColor = new Color(0.28f, 0.2f, 0.075f, 0.9f);

        /// <summary>
        /// Kept in creation order; if rects overlapped, Update would treat the later one as
        /// hovered.
        /// </summary>
        private readonly List<ControlBinding> controls = new List<ControlBinding>();
        private Font panelFont;
        private Text effectsVolumeText;
        private Text musicVolumeText;
        private Text cameraXText;
        private Text cameraYText;
        private Text invertCameraYText;
        private Text fullscreenText;
        /// <summary>
        /// The control under the pointer at the last press, or null when the press landed on none.
        /// </summary>
        private ControlBinding pressedControl;

        /// <summary>
        /// The close button only calls onClose; the panel does not destroy or hide itself.
        /// </summary>
        public static DorviNixSettingsPanel Create(Transform parent, DorviNixSettingsPanelLayout layout, Action onClose)
        {
            var panelObject = new GameObject("Settings Panel", typeof(RectTransform));
            // SetParent appends, so the panel is the last child and draws above the menu.
            panelObject.transform.SetParent(parent, false);
            var panel = panelObject.AddComponent<DorviNixSettingsPanel>();
            panel.Build(layout, onClose);
            return panel;
        }

        /// <summary>
        /// A control fires only when the press and the release both land on it, as in the menu's
        /// HandleManualMenuInput.
        /// </summary>
        private void Update()
        {
            var pointerPosition = MainMenuCorruptionController.GetPointerPosition();
            ControlBinding hoveredControl = null;
            for (var i = 0; i < controls.Count; i++)
            {
                var control = controls[i];
                var isHovered = RectTransformUtility.RectangleContainsScreenPoint(control.Rect, pointerPosition);
                // A control keeps its pressed look while it holds the press, even after the
                // pointer leaves it.
                control.SetVisualState(isHovered, pressedControl == control);
                if (isHovered)
                {
                    hoveredControl = control;
                }
            }

            if (MainMenuCorruptionController.IsPrimaryPointerPressedThisFrame())
            {
                // A press on empty space stores null, so the following release runs nothing.
                pressedControl = hoveredControl;
            }

            if (!MainMenuCorruptionController.IsPrimaryPointerReleasedThisFrame())
            {
                return;
            }

            var pressed = pressedControl;
            pressedControl = null;
            // Releasing over a different control, or over none, cancels the press.
            if (pressed != null && pressed == hoveredControl)
            {
                pressed.Action();
            }
        }

        private void OnDestroy()
        {
            // SettingsChanged is static, so without this it would keep calling ShowValues on a
            // destroyed panel.
            DorviNixGameSettings.SettingsChanged -= ShowValues;
        }

        /// <summary>
        /// Fullscreen dims the whole canvas behind a centred window. Compact is the same window at
        /// 80 percent size with no backdrop.
        /// </summary>
        private void Build(DorviNixSettingsPanelLayout layout, Action onClose)
        {
            panelFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (panelFont == null)
            {
                panelFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            // The root stretches over the whole parent, so the Fullscreen backdrop covers the
            // entire canvas.
            var root = GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            if (layout == DorviNixSettingsPanelLayout.Fullscreen)
            {
                gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.62f);
            }

            // CreateRect anchors to the top-left; the lines below re-anchor to the centre, and
            // with position zero the window sits in the middle while its children still use its
            // top-left corner.
            var window = CreateRect("Window", root, Vector2.zero, new Vector2(760f, 620f));
            window.anchorMin = new Vector2(0.5f, 0.5f);
            window.anchorMax = new Vector2(0.5f, 0.5f);
            window.pivot = new Vector2(0.5f, 0.5f);
            // At 0.8 the window shows as 608 × 496; the scale applies to the children too, and
            // RectangleContainsScreenPoint tests the scaled rects, so hit-testing matches what is
            // drawn.
            window.localScale = layout == DorviNixSettingsPanelLayout.Compact ? new Vector3(0.8f, 0.8f, 1f) : Vector3.one;
            window.gameObject.AddComponent<Image>().color = new Color(0.035f, 0.028f, 0.018f, 0.94f);

            CreateText(CreateRect("Title", window, new Vector2(0f, -24f), new Vector2(760f, 64f)), "НАСТРОЙКИ", 44, TextAnchor.MiddleCenter, LabelColor);
            // The index sets each row's vertical slot; 0 to 3 are the steppers.
            effectsVolumeText = CreateSliderRow(window, "Громкость эффектов", 0, () => DorviNixGameSettings.EffectsVolume01, DorviNixGameSettings.SetEffectsVolume);
            musicVolumeText = CreateSliderRow(window, "Громкость музыки", 1, () => DorviNixGameSettings.MusicVolume01, DorviNixGameSettings.SetMusicVolume);
            cameraXText = CreateSliderRow(window, "Чувствительность камеры X", 2, () => DorviNixGameSettings.CameraX01, DorviNixGameSettings.SetCameraX);
            cameraYText = CreateSliderRow(window, "Чувствительность камеры Y", 3, () => DorviNixGameSettings.CameraY01, DorviNixGameSettings.SetCameraY);
            // ShowValues overwrites the returned label with Вкл or Выкл, so the toggle button
            // shows the current state instead of its name.
            invertCameraYText = CreateButton("Переключить", CreateRow(window, "Инверсия камеры Y", 4), new Vector2(420f, 0f), new Vector2(260f, RowHeight), () => DorviNixGameSettings.SetInvertCameraY(!DorviNixGameSettings.InvertCameraY));
            fullscreenText = CreateButton("Переключить", CreateRow(window, "Полный экран", 5), new Vector2(420f, 0f), new Vector2(260f, RowHeight), () => DorviNixGameSettings.SetFullscreen(!DorviNixGameSettings.Fullscreen));
            // Two 300-wide buttons at x 60 and 400 leave a 40-pixel gap and 60-pixel margins in
            // the 760 window.
            CreateButton("Сбросить", window, new Vector2(60f, -532f), new Vector2(300f, 58f), DorviNixGameSettings.ResetToDefaults);
            CreateButton("Закрыть", window, new Vector2(400f, -532f), new Vector2(300f, 58f), onClose);

            // Filling the labels before subscribing shows the stored values at once, without
            // waiting for a change.
            ShowValues();
            DorviNixGameSettings.SettingsChanged += ShowValues;
        }

        private void ShowValues()
        {
            effectsVolumeText.text = FormatPercent(DorviNixGameSettings.EffectsVolume01);
            musicVolumeText.text = FormatPercent(DorviNixGameSettings.MusicVolume01);
            cameraXText.text = FormatPercent(DorviNixGameSettings.CameraX01);
            cameraYText.text = FormatPercent(DorviNixGameSettings.CameraY01);
            invertCameraYText.text = DorviNixGameSettings.InvertCameraY ? "Вкл" : "Выкл";
            fullscreenText.text = DorviNixGameSettings.Fullscreen ? "Вкл" : "Выкл";
        }

        /// <summary>
        /// For example, 0.5 shows as "50%". Rounding to whole percents hides the float error of
        /// repeated 0.1 steps.
        /// </summary>
        private static string FormatPercent(float value)
        {
            // Only the displayed text is rounded, so 0.30000001 shows as "30%" while the stored
            // value keeps its error.
            return (value * 100f).ToString("0") + "%";
        }

        /// <summary>
        /// The "−" and "+" buttons step by 0.1. The setter clamps the result to 0..1.
        /// </summary>
        private Text CreateSliderRow(RectTransform window, string label, int index, Func<float> getValue, Action<float> setValue)
        {
            var row = CreateRow(window, label, index);
            // The value is read at click time, so each press steps from what is stored now: 0.5
            // becomes 0.4.
            CreateButton("−", row, new Vector2(420f, 0f), new Vector2(RowHeight, RowHeight), () => setValue(getValue() - SliderStep));
            // Minus spans 420 to 472, the value 472 to 628 and plus 628 to 680, filling the
            // 680-wide row.
            var valueText = CreateText(CreateRect("Value", row, new Vector2(472f, 0f), new Vector2(156f, RowHeight)), string.Empty, 28, TextAnchor.MiddleCenter, LabelColor);
            CreateButton("+", row, new Vector2(628f, 0f), new Vector2(RowHeight, RowHeight), () => setValue(getValue() + SliderStep));
            return valueText;
        }

        private RectTransform CreateRow(RectTransform window, string label, int index)
        {
            // For example, index 3 puts the row top at -110 - 3 × 64 = -302.
            var row = CreateRect(label, window, new Vector2(40f, -110f - index * RowSpacing), new Vector2(680f, RowHeight));
            // The label takes the left 400 pixels; controls start at 420.
            CreateText(CreateRect("Label", row, Vector2.zero, new Vector2(400f, RowHeight)), label, 26, TextAnchor.MiddleLeft, RowLabelColor);
            return row;
        }

        /// <summary>
        /// Returns the button's label, so toggles can show their value on it.
        /// </summary>
        private Text CreateButton(string name, RectTransform parent, Vector2 position, Vector2 size, Action action)
        {
            var rect = CreateRect(name, parent, position, size);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = ButtonColor;

            // Anchors 0..1 with a zero size stretch the label over the whole button.
            var labelRect = CreateRect("Label", rect, Vector2.zero, Vector2.zero);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            var text = CreateText(labelRect, name, 28, TextAnchor.MiddleCenter, LabelColor);
            controls.Add(new ControlBinding(rect, image, text, action));
            return text;
        }

        /// <summary>
        /// Anchored at the parent's top-left corner, like the menu's buttons.
        /// </summary>
        private static RectTransform CreateRect(string name, RectTransform parent, Vector2 position, Vector2 size)
        {
            var rectObject = new GameObject(name, typeof(RectTransform));
            rectObject.transform.SetParent(parent, false);
            var rect = rectObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private Text CreateText(RectTransform rect, string text, int fontSize, TextAnchor alignment, Color color)
        {
            var component = rect.gameObject.AddComponent<Text>();
            component.text = text;
            component.font = panelFont;
            component.fontSize = fontSize;
            component.alignment = alignment;
            component.color = color;
            component.horizontalOverflow = HorizontalWrapMode.Overflow;
            component.verticalOverflow = VerticalWrapMode.Truncate;
            // Clicks are found by rect tests in Update, so the text need not receive raycasts.
            component.raycastTarget = false;
            return component;
        }

        /// <summary>
        /// Pairs a control's rect and graphics with its action for the hit-testing in Update.
        /// </summary>
        private sealed class ControlBinding
        {
            public readonly RectTransform Rect;
            public readonly Action Action;
            private readonly Image background;
            private readonly Text label;

            public ControlBinding(RectTransform rect, Image background, Text label, Action action)
            {
                Rect = rect;
                this.background = background;
                this.label = label;
                Action = action;
            }

            public void SetVisualState(bool hovered, bool pressed)
            {
                // The pressed colour takes priority over hover.
                background.color = pressed ? ButtonPressedColor : hovered ? ButtonHoverColor : ButtonColor;
                label.color = hovered || pressed ? ActiveLabelColor : LabelColor;
            }
        }
    }
}
