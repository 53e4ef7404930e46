/*
 * Builds a screen-space overlay dialogue UI in code on first use and drives it with coroutines.
 * The UI has a full-screen black fade layer and a dialogue layer holding two portraits, speaker
 * and body text, choice buttons and a skip button. Callers yield ShowLine, ShowChoices or
 * ShowCenterAction. Each of these calls Build lazily, clears earlier choices, then polls mouse and
 * keyboard once per frame until the player continues or picks. The suppressContinueUntil timestamp
 * stops an input that ended one step from also counting for the next. Once the skip button sets
 * skipRequested, every input-waiting loop finishes at once and choice steps resolve to index 0.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace DorviNix.Dialogue
{
    public sealed class DorviNixDialoguePresenter : MonoBehaviour
    {
        /// <summary>
        /// Alpha given to the non-speaking side's avatar group in SetActiveSide. That side also
        /// gets a separate black dim overlay.
        /// </summary>
        private const float InactivePortraitAlpha = 0.25f;
        /// <summary>
        /// Seconds of unscaled time per typed character. The wait loop yields at least once per
        /// character, so at 60 fps a normal line shows about one character every two frames.
        /// </summary>
        private const float TypewriterDelay = 0.028f;
        private const float FastTypewriterMultiplier = 10f;
        /// <summary>
        /// Size of each portrait group. FitPortraitImage also uses it, minus padding, when the
        /// viewport has no usable size.
        /// </summary>
        private static readonly Vector2 PortraitFrameSize = new Vector2(360f, 390f);
        private const float DialoguePanelHeight = 300f;
        private const float ChoiceSpacing = 72f;
        private const float ChoiceButtonHeight = 58f;
        private const float SkipButtonWidth = 210f;
        private const float SkipButtonHeight = 46f;
        /// <summary>
        /// Inset of the portrait viewport from the frame on every side. For the 360x390 frame the
        /// viewport is 328x358.
        /// </summary>
        private const float PortraitFramePadding = 16f;

        /// <summary>
        /// Filled once by LoadPortraits. LoadPortrait falls back to a solid-colour sprite, so each
        /// key it loads maps to a non-null sprite.
        /// </summary>
        private readonly Dictionary<DialoguePortraitKey, Sprite> portraitSprites = new Dictionary<DialoguePortraitKey, Sprite>();
        /// <summary>
        /// Kept in the same order as AddChoiceButton calls, so a position in this list equals the
        /// choice index that ProcessChoiceInput returns.
        /// </summary>
        private readonly List<ChoiceBinding> choiceBindings = new List<ChoiceBinding>();
        private GameObject canvasRoot;
        private GameObject dialogueFrameRoot;
        private CanvasGroup dialogueGroup;
        private Image blackOverlay;
        private Image dialogueDimOverlay;
        private Image leftPortraitImage;
        private Image rightPortraitImage;
        private Image leftPortraitDim;
        private Image rightPortraitDim;
        private CanvasGroup leftPortraitGroup;
        private CanvasGroup rightPortraitGroup;
        private CanvasGroup leftAvatarGroup;
        private CanvasGroup rightAvatarGroup;
        private RectTransform choiceRoot;
        private RectTransform skipButtonRect;
        private Button skipButton;
        private Text speakerText;
        private Text bodyText;
        private Text skipButtonText;
        private Font dialogueFont;
        private Sprite uiSprite;
        /// <summary>
        /// Unscaled time before which continue and speed-up input are ignored. Each step pushes it
        /// forward, so a click that ended the previous step is not read again by the next.
        /// </summary>
        private float suppressContinueUntil;
        /// <summary>
        /// Once set, this stays on for the rest of the current line. ShowLine resets it at the
        /// start of each line.
        /// </summary>
        private bool speedUpCurrentLine;
        /// <summary>
        /// Index of the choice under the pointer when the left button went down, or -1. A selection
        /// needs the release over this same choice.
        /// </summary>
        private int pressedChoiceIndex = -1;
        /// <summary>
        /// Set before any UI is created. When Build calls SetBlackAlpha and SetDialogueAlpha, their
        /// own Build calls therefore return at once instead of recursing.
        /// </summary>
        private bool built;
        /// <summary>
        /// Nothing in this class clears this flag. After a skip, every later line, choice and
        /// centre action completes immediately.
        /// </summary>
        private bool skipRequested;

        /// <summary>
        /// Callers can read this; the presenter itself only ever sets the flag.
        /// </summary>
        public bool SkipRequested => skipRequested;

        /// <summary>
        /// Hit-tests the skip button by hand, in addition to its onClick listener. The null camera
        /// is what RectangleContainsScreenPoint expects for a ScreenSpaceOverlay canvas. The alpha
        /// guard keeps a faded-out dialogue layer from reacting to clicks.
        /// </summary>
        private void Update()
        {
            if (!built || skipRequested || dialogueGroup == null || dialogueGroup.alpha <= 0.001f || skipButtonRect == null)
            {
                return;
            }

            if (WasLeftMousePressed() && RectTransformUtility.RectangleContainsScreenPoint(skipButtonRect, GetPointerPosition(), null))
            {
                RequestSkip();
            }
        }

        /// <summary>
        /// Idempotent setup that must run before any other UI access. Every public step calls it
        /// first. The font falls back from LegacyRuntime.ttf to Arial.ttf. Portraits are loaded
        /// before CreateCanvas because portrait frames read them. Build ends with the screen fully
        /// black and the dialogue hidden, so callers are expected to fade in.
        /// </summary>
        public void Build()
        {
            if (built)
            {
                return;
            }

            built = true;
            dialogueFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (dialogueFont == null)
            {
                dialogueFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            uiSprite = CreateUiSprite();
            LoadPortraits();
            CreateCanvas();
            SetBlackAlpha(1f);
            SetDialogueAlpha(0f);
        }

        /// <summary>
        /// Only the canvas hierarchy is removed. built stays true, so a later Build call returns
        /// without creating a new canvas.
        /// </summary>
        public void DestroyUi()
        {
            if (canvasRoot != null)
            {
                Destroy(canvasRoot);
                canvasRoot = null;
            }
        }

        /// <summary>
        /// Clamps alpha to 0..1. The overlay object is deactivated at or below 0.001 so a
        /// transparent overlay is not drawn at all.
        /// </summary>
        public void SetBlackAlpha(float alpha)
        {
            Build();
            Color color = blackOverlay.color;
            color.a = Mathf.Clamp01(alpha);
            blackOverlay.color = color;
            blackOverlay.gameObject.SetActive(color.a > 0.001f);
        }

        /// <summary>
        /// The same 0.001 threshold also switches raycast blocking and interactability. At an alpha
        /// of 0.0005, for example, the layer is both invisible and ignores the pointer.
        /// </summary>
        public void SetDialogueAlpha(float alpha)
        {
            Build();
            dialogueGroup.alpha = Mathf.Clamp01(alpha);
            dialogueGroup.blocksRaycasts = dialogueGroup.alpha > 0.001f;
            dialogueGroup.interactable = dialogueGroup.alpha > 0.001f;
        }

        public IEnumerator FadeBlackTo(float targetAlpha, float duration)
        {
            Build();
            yield return FadeImageAlpha(blackOverlay, targetAlpha, duration);
        }

        /// <summary>
        /// Lerps from the current alpha using unscaled time, so the fade also runs while timeScale
        /// is zero. With a duration of zero or less the loop is skipped. The last call then snaps
        /// to the clamped target.
        /// </summary>
        public IEnumerator FadeDialogueTo(float targetAlpha, float duration)
        {
            Build();
            var startAlpha = dialogueGroup.alpha;
            var elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                SetDialogueAlpha(Mathf.Lerp(startAlpha, targetAlpha, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }

            SetDialogueAlpha(targetAlpha);
        }

        /// <summary>
        /// Shows one typed line and then waits for a continue input. The left speaker's name is
        /// amber and the right one's is off-white. Characters are appended one at a time. A
        /// speed-up input makes the rest of the line ten times faster. A skip exits at once,
        /// leaving the text partly typed and not waiting for continue. Empty text skips typing and
        /// goes straight to the wait.
        /// </summary>
        public IEnumerator ShowLine(DialogueSpeakerSide side, DialoguePortraitKey rightPortrait, string speakerName, string text)
        {
            Build();
            ClearChoices();
            SetDialogueFrameVisible(true);
            SetRightPortrait(rightPortrait);
            SetActiveSide(side);
            speakerText.text = speakerName;
            speakerText.color = side == DialogueSpeakerSide.Left ? new Color(1f, 0.76f, 0.26f, 1f) : new Color(0.94f, 0.92f, 0.86f, 1f);
            bodyText.text = string.Empty;
            // For the first 0.12 s, speed-up input is ignored, so the click that closed the
            // previous step does not also rush this line.
            suppressContinueUntil = Time.unscaledTime + 0.12f;
            speedUpCurrentLine = false;

            for (var i = 0; i < text.Length; i++)
            {
                if (skipRequested)
                {
                    yield break;
                }

                if (ConsumeTextSpeedUpInput())
                {
                    speedUpCurrentLine = true;
                }

                bodyText.text += text[i];
                yield return WaitForTypewriterDelay();
            }

            bodyText.text = text;
            // A shorter 0.08 s window, so a tap used to speed up the end of the typing does not
            // also dismiss the finished line.
            suppressContinueUntil = Time.unscaledTime + 0.08f;
            // ConsumeContinueInput already returns true on skip. The extra check is kept in the
            // loop condition.
            while (!ConsumeContinueInput() && !skipRequested)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Lays out one button per label, highlights the right portrait and polls once per frame
        /// until a choice is made. The buttons are cleared and suppression is extended by 0.18 s
        /// before onSelected runs, so the selecting click does not advance the next line. With an
        /// empty labels list no input can select anything, so only a skip ends the wait.
        /// </summary>
        public IEnumerator ShowChoices(DialoguePortraitKey rightPortrait, IReadOnlyList<string> labels, System.Action<int> onSelected)
        {
            Build();
            ClearChoices();
            SetDialogueFrameVisible(true);
            SetRightPortrait(rightPortrait);
            SetActiveSide(DialogueSpeakerSide.Right);
            speakerText.text = string.Empty;
            bodyText.text = string.Empty;
            choiceRoot.gameObject.SetActive(true);

            var selectedIndex = -1;
            for (var i = 0; i < labels.Count; i++)
            {
                AddChoiceButton(labels[i], i, labels.Count);
            }

            suppressContinueUntil = Time.unscaledTime + 0.12f;
            while (selectedIndex < 0)
            {
                if (skipRequested)
                {
                    // A skip resolves the choice to the first option.
                    selectedIndex = 0;
                    break;
                }

                selectedIndex = ProcessChoiceInput();
                yield return null;
            }

            ClearChoices();
            suppressContinueUntil = Time.unscaledTime + 0.18f;
            onSelected?.Invoke(selectedIndex);
        }

        /// <summary>
        /// Hides the panel, portraits and text, and shows a single centred button using the same
        /// polling loop as ShowChoices. The dialogue frame stays hidden after this returns until
        /// ShowLine or ShowChoices turns it back on.
        /// </summary>
        public IEnumerator ShowCenterAction(string label)
        {
            Build();
            ClearChoices();
            SetDialogueFrameVisible(false);
            choiceRoot.gameObject.SetActive(true);
            AddChoiceButton(label, 0, 1);

            var selectedIndex = -1;
            suppressContinueUntil = Time.unscaledTime + 0.12f;
            while (selectedIndex < 0)
            {
                if (skipRequested)
                {
                    selectedIndex = 0;
                    break;
                }

                selectedIndex = ProcessChoiceInput();
                yield return null;
            }

            ClearChoices();
            suppressContinueUntil = Time.unscaledTime + 0.18f;
        }

        /// <summary>
        /// Sibling order decides draw order, since later children draw over earlier ones. Under the
        /// canvas the black overlay comes first, then the dialogue layer. Inside the dialogue layer
        /// the order is: dim overlay, frame (panel, portraits, text), choice root, skip button. All
        /// pixel sizes in this class are in units of the 1920x1080 reference resolution. A match
        /// value of 0.5 blends width and height scaling.
        /// </summary>
        private void CreateCanvas()
        {
            canvasRoot = new GameObject("DorviNixDialogueCanvas");
            canvasRoot.transform.SetParent(transform, false);
            var canvas = canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // overrideSorting with order 1000 draws this canvas above canvases that use a lower
            // sorting order.
            canvas.sortingOrder = 1000;
            var scaler = canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasRoot.AddComponent<GraphicRaycaster>();

            var root = canvasRoot.GetComponent<RectTransform>();
            blackOverlay = CreateImage("BlackOverlay", root, new Color(0f, 0f, 0f, 1f));
            Stretch(blackOverlay.rectTransform);
            blackOverlay.raycastTarget = false;
            // Keeps the black layer beneath the dialogue layer, so dialogue can appear over a
            // black screen.
            blackOverlay.transform.SetAsFirstSibling();

            var dialogueLayer = new GameObject("DialogueLayer");
            dialogueLayer.transform.SetParent(root, false);
            var dialogueRect = dialogueLayer.AddComponent<RectTransform>();
            Stretch(dialogueRect);
            // This group's alpha and raycast settings cover everything under DialogueLayer,
            // including choices and the skip button, but not the black overlay.
            dialogueGroup = dialogueLayer.AddComponent<CanvasGroup>();

            dialogueDimOverlay = CreateImage("DialogueDimOverlay", dialogueRect, new Color(0f, 0f, 0f, 0.30f));
            Stretch(dialogueDimOverlay.rectTransform);
            dialogueDimOverlay.raycastTarget = false;

            // Kept as a separate root so ShowCenterAction can hide the panel, portraits and text
            // while the choices and skip button stay visible.
            dialogueFrameRoot = new GameObject("DialogueFrame", typeof(RectTransform));
            dialogueFrameRoot.transform.SetParent(dialogueRect, false);
            Stretch(dialogueFrameRoot.GetComponent<RectTransform>());

            var dialogueFrame = dialogueFrameRoot.GetComponent<RectTransform>();
            CreateBottomPanel(dialogueFrame);
            CreatePortraits(dialogueFrame);
            CreateTextArea(dialogueFrame);
            CreateChoiceRoot(dialogueRect);
            CreateSkipButton(dialogueRect);
        }

        /// <summary>
        /// Creates a full-width strip, 300 units tall, at the bottom of the screen. A 1.5-unit line
        /// sits on its top edge and spans 25.5% to 74.5% of the width, just wider than the 29% to
        /// 71% text column.
        /// </summary>
        private void CreateBottomPanel(RectTransform parent)
        {
            var panel = CreateImage("DialoguePanel", parent, new Color(0.015f, 0.012f, 0.012f, 0.82f));
            var panelRect = panel.rectTransform;
            panelRect.anchorMin = new Vector2(0f, 0f);
            panelRect.anchorMax = new Vector2(1f, 0f);
            panelRect.pivot = new Vector2(0.5f, 0f);
            panelRect.anchoredPosition = Vector2.zero;
            panelRect.sizeDelta = new Vector2(0f, DialoguePanelHeight);
            panel.raycastTarget = false;

            var topLine = CreateImage("DialogueTopLine", parent, new Color(1f, 1f, 1f, 0.12f));
            var topRect = topLine.rectTransform;
            topRect.anchorMin = new Vector2(0.255f, 0f);
            topRect.anchorMax = new Vector2(0.745f, 0f);
            topRect.pivot = new Vector2(0.5f, 0f);
            topRect.anchoredPosition = new Vector2(0f, DialoguePanelHeight);
            topRect.sizeDelta = new Vector2(0f, 1.5f);
            topLine.raycastTarget = false;
        }

        /// <summary>
        /// Each portrait group is anchored to a bottom corner with its centre 285 units inward.
        /// With a width of 360, its outer edge sits 105 units from the screen edge. At 390 tall it
        /// rises 90 above the 300-unit panel. The left image starts as Galahad and nothing in this
        /// class changes it; the right image is replaced on each step.
        /// </summary>
        private void CreatePortraits(RectTransform parent)
        {
            leftPortraitGroup = CreateGroup("LeftPortrait", parent, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0.5f, 0f), new Vector2(285f, 0f), PortraitFrameSize);
            leftPortraitImage = CreatePortraitFrame(leftPortraitGroup.GetComponent<RectTransform>(), "GalahadPortrait", DialoguePortraitKey.Galahad, out leftAvatarGroup, out leftPortraitDim);
            rightPortraitGroup = CreateGroup("RightPortrait", parent, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(-285f, 0f), PortraitFrameSize);
            rightPortraitImage = CreatePortraitFrame(rightPortraitGroup.GetComponent<RectTransform>(), "RightPortraitImage", DialoguePortraitKey.Voice, out rightAvatarGroup, out rightPortraitDim);
        }

        /// <summary>
        /// The text column spans 29% to 71% of the width, is 208 tall and sits 48 above the bottom.
        /// The speaker name fills its top 38 units. The body stretches over the column with a -48
        /// offset and -48 size delta, which gives a 160-unit box starting 48 below the top and
        /// ending at the column's bottom. Longer text overflows downward because vertical overflow
        /// is allowed.
        /// </summary>
        private void CreateTextArea(RectTransform parent)
        {
            var textRoot = CreateRect("TextRoot", parent, new Vector2(0.29f, 0f), new Vector2(0.71f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 48f), new Vector2(0f, 208f));
            speakerText = CreateText("Speaker", textRoot, 28, FontStyle.Bold, TextAnchor.UpperLeft, new Color(1f, 0.76f, 0.26f, 1f));
            var speakerRect = speakerText.rectTransform;
            speakerRect.anchorMin = new Vector2(0f, 1f);
            speakerRect.anchorMax = new Vector2(1f, 1f);
            speakerRect.pivot = new Vector2(0f, 1f);
            speakerRect.anchoredPosition = Vector2.zero;
            speakerRect.sizeDelta = new Vector2(0f, 38f);

            bodyText = CreateText("Body", textRoot, 25, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.94f, 0.93f, 0.90f, 1f));
            var bodyRect = bodyText.rectTransform;
            bodyRect.anchorMin = new Vector2(0f, 0f);
            bodyRect.anchorMax = new Vector2(1f, 1f);
            bodyRect.pivot = new Vector2(0f, 1f);
            bodyRect.anchoredPosition = new Vector2(0f, -48f);
            bodyRect.sizeDelta = new Vector2(0f, -48f);
        }

        /// <summary>
        /// Creates a 660x170 box centred horizontally, 150 units above the bottom. Button positions
        /// are relative to its centre and are not clipped to its size. It stays inactive until a
        /// choice step needs it.
        /// </summary>
        private void CreateChoiceRoot(RectTransform parent)
        {
            choiceRoot = CreateRect("ChoiceRoot", parent, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f), new Vector2(0f, 150f), new Vector2(660f, 170f));
            choiceRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Places the button in the top-right corner, 26 in from the right and 24 down, at 210x46.
        /// Both onClick and the manual hit test in Update call RequestSkip. That method only sets a
        /// flag, so a double call in one frame is harmless.
        /// </summary>
        private void CreateSkipButton(RectTransform parent)
        {
            const float edgeInset = 26f;
            var buttonObject = new GameObject("SkipDialogueButton", typeof(RectTransform));
            buttonObject.transform.SetParent(parent, false);
            var background = buttonObject.AddComponent<Image>();
            background.sprite = uiSprite;
            background.type = Image.Type.Sliced;
            background.color = new Color(0.02f, 0.018f, 0.018f, 0.88f);
            background.raycastTarget = true;
            var rect = background.rectTransform;
            skipButtonRect = rect;
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-edgeInset, -24f);
            rect.sizeDelta = new Vector2(SkipButtonWidth, SkipButtonHeight);

            var outline = buttonObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.26f, 0.045f, 0.032f, 0.72f);
            outline.effectDistance = new Vector2(1f, -1f);

            skipButton = buttonObject.AddComponent<Button>();
            skipButton.transition = Selectable.Transition.ColorTint;
            var colors = skipButton.colors;
            colors.normalColor = new Color(1f, 1f, 1f, 1f);
            colors.highlightedColor = new Color(1f, 0.86f, 0.56f, 1f);
            colors.pressedColor = new Color(0.92f, 0.52f, 0.32f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.colorMultiplier = 1f;
            skipButton.colors = colors;
            skipButton.onClick.AddListener(RequestSkip);

            skipButtonText = CreateText("Label", rect, 22, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.86f, 0.58f, 1f));
            Stretch(skipButtonText.rectTransform);
            skipButtonText.text = "\u041f\u0440\u043e\u043f\u0443\u0441\u0442\u0438\u0442\u044c";
            skipButtonText.raycastTarget = false;
        }

        /// <summary>
        /// Stacks buttons symmetrically around the root's centre, 72 units apart. With three
        /// choices the top offset is (3-1)*72*0.5 = 72, so the buttons sit at 72, 0 and -72. The
        /// 58-unit buttons leave 14-unit gaps. Max(1, ...) keeps a count of zero from giving a
        /// negative offset. The background has raycastTarget off and no Button component. Clicks
        /// are resolved in ProcessChoiceInput against the stored rect.
        /// </summary>
        private void AddChoiceButton(string label, int index, int totalCount)
        {
            var buttonObject = new GameObject("Choice_" + index, typeof(RectTransform));
            buttonObject.transform.SetParent(choiceRoot, false);
            var background = buttonObject.AddComponent<Image>();
            background.sprite = uiSprite;
            background.type = Image.Type.Sliced;
            background.color = new Color(0.015f, 0.015f, 0.018f, 0.88f);
            background.raycastTarget = false;

            var rect = background.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, (Mathf.Max(1, totalCount) - 1) * ChoiceSpacing * 0.5f - index * ChoiceSpacing);
            rect.sizeDelta = new Vector2(620f, ChoiceButtonHeight);
            var outline = buttonObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.26f, 0.045f, 0.032f, 0.65f);
            outline.effectDistance = new Vector2(1f, -1f);

            var labelText = CreateText("Label", rect, 23, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
            Stretch(labelText.rectTransform);
            labelText.text = label;
            labelText.raycastTarget = false;
            choiceBindings.Add(new ChoiceBinding(rect, background, labelText));
        }
        /// <summary>
        /// Runs once per frame while a choice is pending. Hover is the first button whose rect
        /// contains the pointer. A mouse selection needs the press and release over the same
        /// button, so dragging off a button cancels it. Keys 1 and 2 pick the first or second
        /// choice directly and override a mouse result in the same frame. Enter and Space pick the
        /// hovered choice. Keyboard shortcuts read only the Input System keyboard. Returns -1 when
        /// nothing was selected.
        /// </summary>
        private int ProcessChoiceInput()
        {
            Vector2 pointer = GetPointerPosition();
            var hoverIndex = -1;
            for (var i = 0; i < choiceBindings.Count; i++)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(choiceBindings[i].Rect, pointer, null))
                {
                    hoverIndex = i;
                    break;
                }
            }

            var pressedThisFrame = WasLeftMousePressed();
            var releasedThisFrame = WasLeftMouseReleased();
            if (pressedThisFrame)
            {
                // A press outside every button stores -1, so releasing over a button afterwards
                // selects nothing.
                pressedChoiceIndex = hoverIndex;
            }

            var selected = -1;
            if (releasedThisFrame)
            {
                if (pressedChoiceIndex >= 0 && pressedChoiceIndex == hoverIndex)
                {
                    selected = hoverIndex;
                }

                pressedChoiceIndex = -1;
            }

            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame)
                {
                    // If there is no such choice, the result becomes -1. This also replaces a
                    // mouse selection made in the same frame.
                    selected = choiceBindings.Count > 0 ? 0 : -1;
                }
                else if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame)
                {
                    selected = choiceBindings.Count > 1 ? 1 : -1;
                }
                else if ((keyboard.enterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame) && hoverIndex >= 0)
                {
                    selected = hoverIndex;
                }
            }

            // Colours are refreshed every poll, so hover and press feedback follow the pointer
            // each frame.
            for (var i = 0; i < choiceBindings.Count; i++)
            {
                var pressed = pressedChoiceIndex == i;
                var hovered = hoverIndex == i;
                SetChoiceVisual(choiceBindings[i], hovered, pressed);
            }

            return selected;
        }

        /// <summary>
        /// Pressed takes precedence over hovered. The pressed look stays on the pressed button
        /// until release, even after the pointer leaves it.
        /// </summary>
        private void SetChoiceVisual(ChoiceBinding binding, bool hovered, bool pressed)
        {
            if (pressed)
            {
                binding.Background.color = new Color(0.46f, 0.05f, 0.04f, 0.95f);
                binding.Label.color = new Color(1f, 0.88f, 0.68f, 1f);
                return;
            }

            if (hovered)
            {
                binding.Background.color = new Color(0.12f, 0.025f, 0.023f, 0.94f);
                binding.Label.color = new Color(1f, 0.82f, 0.54f, 1f);
                return;
            }

            binding.Background.color = new Color(0.015f, 0.015f, 0.018f, 0.88f);
            binding.Label.color = Color.white;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so old children may still exist when new
        /// buttons are added right after. Clearing the bindings list straight away keeps
        /// ProcessChoiceInput from seeing them. A null choiceRoot is tolerated.
        /// </summary>
        private void ClearChoices()
        {
            for (var i = choiceRoot != null ? choiceRoot.childCount - 1 : -1; i >= 0; i--)
            {
                Destroy(choiceRoot.GetChild(i).gameObject);
            }

            choiceBindings.Clear();
            pressedChoiceIndex = -1;
            if (choiceRoot != null)
            {
                choiceRoot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Works like FadeDialogueTo but on an image's colour alpha, toggling the object's active
        /// state each frame. The final assignment clamps the target into 0..1.
        /// </summary>
        private IEnumerator FadeImageAlpha(Image image, float targetAlpha, float duration)
        {
            var startAlpha = image.color.a;
            var elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                var color = image.color;
                color.a = Mathf.Lerp(startAlpha, targetAlpha, Mathf.Clamp01(elapsed / duration));
                image.color = color;
                image.gameObject.SetActive(color.a > 0.001f);
                yield return null;
            }

            var finalColor = image.color;
            finalColor.a = Mathf.Clamp01(targetAlpha);
            image.color = finalColor;
            image.gameObject.SetActive(finalColor.a > 0.001f);
        }

        /// <summary>
        /// A skip counts as continue even inside the suppression window. Otherwise Space, Enter or
        /// Escape from either the Input System or the legacy Input class, or a left mouse press,
        /// continues the dialogue.
        /// </summary>
        private bool ConsumeContinueInput()
        {
            if (skipRequested)
            {
                return true;
            }

            if (Time.unscaledTime < suppressContinueUntil)
            {
                return false;
            }

            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame)
                {
                    return true;
                }
            }

            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape))
            {
                return true;
            }

            return WasLeftMousePressed();
        }

        /// <summary>
        /// Accumulates unscaled time, multiplied by 10 once speed-up is on, until 0.028 s is
        /// reached. At 60 fps a frame adds about 0.0167, so a normal character waits two frames,
        /// while sped-up time passes 0.028 after one frame. Speed-up therefore gives one character
        /// per frame.
        /// </summary>
        private IEnumerator WaitForTypewriterDelay()
        {
            var elapsed = 0f;
            while (elapsed < TypewriterDelay)
            {
                if (ConsumeTextSpeedUpInput())
                {
                    speedUpCurrentLine = true;
                }

                var multiplier = speedUpCurrentLine ? FastTypewriterMultiplier : 1f;
                elapsed += Time.unscaledDeltaTime * multiplier;
                yield return null;
            }
        }

        /// <summary>
        /// Accepts the same inputs as continue except Enter. A skip returns true so the typewriter
        /// finishes its wait at once.
        /// </summary>
        private bool ConsumeTextSpeedUpInput()
        {
            if (skipRequested)
            {
                return true;
            }

            if (Time.unscaledTime < suppressContinueUntil)
            {
                return false;
            }

            var keyboard = Keyboard.current;
            if (keyboard != null && (keyboard.spaceKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame))
            {
                return true;
            }

            return WasLeftMousePressed() || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Escape);
        }

        /// <summary>
        /// Changes the active state only when it differs. Before Build it does nothing, because the
        /// frame root is still null.
        /// </summary>
        public void SetDialogueFrameVisible(bool visible)
        {
            if (dialogueFrameRoot != null && dialogueFrameRoot.activeSelf != visible)
            {
                dialogueFrameRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// Refits after each sprite change, because portraits can have different aspect ratios.
        /// </summary>
        private void SetRightPortrait(DialoguePortraitKey key)
        {
            var portrait = GetPortrait(key);
            rightPortraitImage.sprite = portrait;
            FitPortraitImage(rightPortraitImage, portrait);
        }

        /// <summary>
        /// Both outer groups stay fully opaque. Only the inner avatar group of the non-speaker
        /// fades to 0.25, and its dim overlay is set to 0.68 black.
        /// </summary>
        private void SetActiveSide(DialogueSpeakerSide side)
        {
            leftPortraitGroup.alpha = 1f;
            rightPortraitGroup.alpha = 1f;
            leftAvatarGroup.alpha = side == DialogueSpeakerSide.Left ? 1f : InactivePortraitAlpha;
            rightAvatarGroup.alpha = side == DialogueSpeakerSide.Right ? 1f : InactivePortraitAlpha;
            SetPortraitDim(leftPortraitDim, side != DialogueSpeakerSide.Left);
            SetPortraitDim(rightPortraitDim, side != DialogueSpeakerSide.Right);
        }

        private static void SetPortraitDim(Image dim, bool visible)
        {
            if (dim == null)
            {
                return;
            }

            dim.color = visible ? new Color(0f, 0f, 0f, 0.68f) : new Color(0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Layers the frame from bottom to top: dark background, masked viewport (whose CanvasGroup
        /// is the avatar group) holding the portrait, dim overlay, border lines. The viewport is
        /// stretched with a -32 size delta and raised by 4 (padding / 4). The dim copies the
        /// viewport's geometry but is a sibling of it. Its 0.68 alpha is therefore not multiplied
        /// by the avatar group's 0.25.
        /// </summary>
        private Image CreatePortraitFrame(RectTransform parent, string portraitName, DialoguePortraitKey key, out CanvasGroup avatarGroup, out Image inactiveDim)
        {
            var frame = CreateImage("FrameBackground", parent, new Color(0.008f, 0.007f, 0.007f, 0.92f));
            Stretch(frame.rectTransform);
            frame.type = Image.Type.Sliced;
            frame.raycastTarget = false;
            var frameOutline = frame.gameObject.AddComponent<Outline>();
            frameOutline.effectColor = new Color(0f, 0f, 0f, 0.82f);
            frameOutline.effectDistance = new Vector2(2f, -2f);

            var artViewport = CreateRect("PortraitViewport", parent, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, PortraitFramePadding / 4f), new Vector2(-PortraitFramePadding * 2f, -PortraitFramePadding * 2f));
            artViewport.gameObject.AddComponent<RectMask2D>();
            avatarGroup = artViewport.gameObject.AddComponent<CanvasGroup>();

            var portrait = CreatePortraitImage(portraitName, artViewport, key);
            inactiveDim = CreateImage("InactivePortraitDim", parent, new Color(0f, 0f, 0f, 0f));
            var inactiveDimRect = inactiveDim.rectTransform;
            inactiveDimRect.anchorMin = artViewport.anchorMin;
            inactiveDimRect.anchorMax = artViewport.anchorMax;
            inactiveDimRect.pivot = artViewport.pivot;
            inactiveDimRect.anchoredPosition = artViewport.anchoredPosition;
            inactiveDimRect.sizeDelta = artViewport.sizeDelta;
            inactiveDim.raycastTarget = false;

            CreateFrameBorderLines(parent);
            return portrait;
        }

        /// <summary>
        /// preserveAspect is off because FitPortraitImage sizes the rect to the sprite's aspect
        /// itself.
        /// </summary>
        private Image CreatePortraitImage(string name, RectTransform parent, DialoguePortraitKey key)
        {
            var image = CreateImage(name, parent, Color.white);
            image.type = Image.Type.Simple;
            image.preserveAspect = false;
            image.raycastTarget = false;
            var sprite = GetPortrait(key);
            image.sprite = sprite;
            FitPortraitImage(image, sprite);
            return image;
        }

        /// <summary>
        /// Fits the sprite inside the parent with its bottom centred, keeping its aspect ratio. If
        /// the parent's rect has no positive size, it tries sizeDelta and then the padded constant
        /// of 328x358. For example, a 1024x2048 sprite (aspect 0.5) in 328x358 (aspect about 0.92)
        /// is narrower, so it gets height 358 and width 179. A 2000x1000 sprite gets width 328 and
        /// height 164.
        /// </summary>
        private static void FitPortraitImage(Image image, Sprite sprite)
        {
            if (image == null || sprite == null)
            {
                return;
            }

            var rect = image.rectTransform;
            var parentRect = rect.parent as RectTransform;
            var frameSize = parentRect != null ? parentRect.rect.size : PortraitFrameSize;
            if (frameSize.x <= 0f || frameSize.y <= 0f)
            {
                frameSize = parentRect != null ? parentRect.sizeDelta : PortraitFrameSize;
            }

            if (frameSize.x <= 0f || frameSize.y <= 0f)
            {
                frameSize = new Vector2(Mathf.Max(1f, PortraitFrameSize.x - PortraitFramePadding * 2f), Mathf.Max(1f, PortraitFrameSize.y - PortraitFramePadding * 2f));
            }

            var spriteWidth = Mathf.Max(1f, sprite.rect.width);
            var spriteHeight = Mathf.Max(1f, sprite.rect.height);
            var spriteAspect = spriteWidth / spriteHeight;
            var frameAspect = frameSize.x / frameSize.y;
            float fittedWidth;
            float fittedHeight;
            if (spriteAspect >= frameAspect)
            {
                fittedWidth = frameSize.x;
                fittedHeight = fittedWidth / spriteAspect;
            }
            else
            {
                fittedHeight = frameSize.y;
                fittedWidth = fittedHeight * spriteAspect;
            }

            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(fittedWidth, fittedHeight);
        }
        private void CreateFrameBorderLines(RectTransform parent)
        {
            var dark = new Color(0.045f, 0.036f, 0.032f, 0.96f);
            var redAccent = new Color(0.38f, 0.045f, 0.026f, 0.82f);
            CreateFrameLine("FrameTop", parent, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -4f), new Vector2(-8f, 2f), dark);
            CreateFrameLine("FrameBottom", parent, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(-8f, 2f), dark);
            CreateFrameLine("FrameLeft", parent, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(4f, 0f), new Vector2(2f, -8f), dark);
            CreateFrameLine("FrameRight", parent, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(-4f, 0f), new Vector2(2f, -8f), dark);
            CreateFrameLine("FrameAccentBottom", parent, new Vector2(0.22f, 0f), new Vector2(0.78f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(0f, 2f), redAccent);
        }

        private void CreateFrameLine(string name, RectTransform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 anchoredPosition, Vector2 sizeDelta, Color color)
        {
            var line = CreateImage(name, parent, color);
            var rect = line.rectTransform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = sizeDelta;
            line.raycastTarget = false;
        }

        private void LoadPortraits()
        {
            portraitSprites[DialoguePortraitKey.Galahad] = LoadPortrait("Dialogue/Galahad_2D", "Assets/Art/Dialogue/Galahad_2D.png", new Color(0.9f, 0.78f, 0.55f, 1f));
            portraitSprites[DialoguePortraitKey.Voice] = LoadPortrait("Dialogue/Voice_Close", "Assets/Art/Dialogue/Voice_Close.png", new Color(0.4f, 0.25f, 0.95f, 1f));
            portraitSprites[DialoguePortraitKey.Abbadon] = LoadPortrait("Dialogue/Abbadon_Open", "Assets/Art/Dialogue/Abbadon_Open.png", new Color(0.75f, 0.05f, 0.025f, 1f));
            portraitSprites[DialoguePortraitKey.HolyKing] = LoadPortrait("Dialogue/Holy_King", "Assets/Art/Dialogue/Holy_King.png", new Color(1f, 0.82f, 0.35f, 1f));
        }

        /// <summary>
        /// Tries the Resources path as a Sprite, then as a Texture2D wrapped in a full-size sprite
        /// with a centre pivot at 100 pixels per unit. If neither loads, it builds an 8x8 texture
        /// in the given colour, so a visible placeholder always exists.
        /// </summary>
        private Sprite LoadPortrait(string resourcesPath, string editorPath, Color fallbackColor)
        {
            var sprite = Resources.Load<Sprite>(resourcesPath);
            if (sprite != null)
            {
                return sprite;
            }

            var texture = Resources.Load<Texture2D>(resourcesPath);
            if (texture != null)
            {
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            }

            var fallback = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            var pixels = new Color[64];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = fallbackColor;
            }

            fallback.SetPixels(pixels);
            fallback.Apply();
            return Sprite.Create(fallback, new Rect(0f, 0f, fallback.width, fallback.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Unknown or null entries fall back to the Galahad sprite. This needs LoadPortraits to
        /// have run first, because indexing a missing Galahad key would throw.
        /// </summary>
        private Sprite GetPortrait(DialoguePortraitKey key)
        {
            if (portraitSprites.TryGetValue(key, out var sprite) && sprite != null)
            {
                return sprite;
            }

            return portraitSprites[DialoguePortraitKey.Galahad];
        }

        /// <summary>
        /// Prefers the Input System mouse and falls back to the legacy Input class. Both return
        /// screen pixels from the bottom-left, which matches the overlay hit tests.
        /// </summary>
        private static Vector2 GetPointerPosition()
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                return mouse.position.ReadValue();
            }

            return Input.mousePosition;
        }

        /// <summary>
        /// Both mouse helpers report only the frame of the transition, so a button held down does
        /// not register again.
        /// </summary>
        private static bool WasLeftMousePressed()
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                return mouse.leftButton.wasPressedThisFrame;
            }

            return Input.GetMouseButtonDown(0);
        }

        private static bool WasLeftMouseReleased()
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                return mouse.leftButton.wasReleasedThisFrame;
            }

            return Input.GetMouseButtonUp(0);
        }

        /// <summary>
        /// Sets the skip flag and clears the suppression window, so waiting loops end on their next
        /// poll.
        /// </summary>
        private void RequestSkip()
        {
            skipRequested = true;
            suppressContinueUntil = 0f;
        }

        private CanvasGroup CreateGroup(string name, RectTransform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            var rect = CreateRect(name, parent, anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta);
            return rect.gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Every image shares the white uiSprite and gets its look from the colour tint. The
        /// raycast target is left at Unity's default unless the caller turns it off.
        /// </summary>
        private Image CreateImage(string name, RectTransform parent, Color color)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var image = gameObject.AddComponent<Image>();
            image.sprite = uiSprite;
            image.color = color;
            return image;
        }

        /// <summary>
        /// Text wraps horizontally and overflows vertically. It never blocks raycasts, so clicks
        /// reach the hit tests beneath it.
        /// </summary>
        private Text CreateText(string name, RectTransform parent, int fontSize, FontStyle fontStyle, TextAnchor alignment, Color color)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            var text = gameObject.AddComponent<Text>();
            text.font = dialogueFont;
            text.fontSize = fontSize;
            text.fontStyle = fontStyle;
            text.alignment = alignment;
            text.color = color;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            return text;
        }

        private RectTransform CreateRect(string name, RectTransform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            var rect = gameObject.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = sizeDelta;
            return rect;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly, with no offset.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        /// <summary>
        /// Builds a 4x4 white sprite at 4 pixels per unit with a 1-pixel border on every side.
        /// Sliced images keep crisp 1-pixel edges and stretch only the centre.
        /// </summary>
        private static Sprite CreateUiSprite()
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var pixels = new Color[16];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Color.white;
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f, 0u, SpriteMeshType.FullRect, new Vector4(1f, 1f, 1f, 1f));
        }
        /// <summary>
        /// Pairs each choice's rect, used for hit testing, with its background and label, which
        /// SetChoiceVisual recolours.
        /// </summary>
        private readonly struct ChoiceBinding
        {
            public ChoiceBinding(RectTransform rect, Image background, Text label)
            {
                Rect = rect;
                Background = background;
                Label = label;
            }

            public RectTransform Rect { get; }

            public Image Background { get; }

            public Text Label { get; }
        }
    }
}
