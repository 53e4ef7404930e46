/*
 * Builds the main menu scene in code and plays a one-way shift from a pale, warm look to a dark
 * red one before loading gameplay. Awake loads settings and creates the camera, lights, an altar
 * stage of primitives with a sword and halo, dust and an overlay canvas. It ends with
 * ApplyCorruption(0), so everything starts at amount 0. Update animates the scene and polls the
 * pointer to drive buttons through MenuButtonBinding. A new game runs a coroutine that feeds an
 * eased 0..1 amount into ApplyCorruption and AnimateTransitionCamera, fades the menu, then loads
 * the scene; transitionStarted and settingsPanel gate the button actions.
 */
using System.Collections;
using System.Collections.Generic;
using DorviNix.Settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DorviNix.UI
{
    public sealed class MainMenuCorruptionController : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once per type, so ApplyCorruption, which runs every frame of
        /// the transition, sets material values by integer ID instead of by string.
        /// CreateCorruptionMaterial tests only HolyColorId to decide whether a shader carries the
        /// whole set.
        /// </summary>
        private static readonly int HolyColorId = Shader.PropertyToID("_HolyColor");
        private static readonly int CorruptColorId = Shader.PropertyToID("_CorruptColor");
        private static readonly int EdgeColorId = Shader.PropertyToID("_EdgeColor");
        private static readonly int WaveCenterId = Shader.PropertyToID("_WaveCenter");
        private static readonly int CorruptionId = Shader.PropertyToID("_Corruption");
        private static readonly int WaveWidthId = Shader.PropertyToID("_WaveWidth");
        private static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
        private static readonly int NoiseStrengthId = Shader.PropertyToID("_NoiseStrength");
        private static readonly int EmissionStrengthId = Shader.PropertyToID("_EmissionStrength");

        /// <summary>
        /// LoadScene in NewGameTransition looks this name up among the scenes listed in the build
        /// settings, so the scene must be listed there.
        /// </summary>
        [Header("Flow")]
        [SerializeField] private string gameplaySceneName = "PrototypeCombat";
        /// <summary>
        /// The minimum of 0.1 keeps elapsed / transitionDuration in NewGameTransition from dividing
        /// by zero. With the default 4.2 s, the menu fades between about 0.76 s and 3.19 s and the
        /// dark overlay between 3.28 s and 4.2 s.
        /// </summary>
        [SerializeField, Min(0.1f)] private float transitionDuration = 4.2f;
        /// <summary>
        /// Extra wait after the transition reaches full corruption and before the scene load,
        /// counted in scaled time by WaitForSeconds.
        /// </summary>
        [SerializeField, Min(0f)] private float loadDelay = 0.45f;

        /// <summary>
        /// Each pair gives the endpoints that ApplyCorruption blends between with its 0..1 amount.
        /// MenuButtonBinding does not read the UI pair; its label colours are literal copies of
        /// these default values.
        /// </summary>
        [Header("Look")]
        [SerializeField] private Color holyCameraColor = new Color(0.72f, 0.78f, 0.82f, 1f);
        [SerializeField] private Color corruptCameraColor = new Color(0.055f, 0.006f, 0.008f, 1f);
        [SerializeField] private Color holyUiColor = new Color(0.97f, 0.9f, 0.68f, 1f);
        [SerializeField] private Color corruptUiColor = new Color(0.95f, 0.1f, 0.055f, 1f);

        /// <summary>
        /// Every material made by CreateCorruptionMaterial, including those whose shader lacks the
        /// corruption properties. ApplyCorruption writes _Corruption and _WaveCenter to all of them
        /// and skips destroyed entries.
        /// </summary>
        private readonly List<Material> corruptionMaterials = new List<Material>();
        /// <summary>
        /// The subtitle and every button label, but not the title, which ApplyCorruption tints
        /// separately; this list's colour runs 1.35 times faster than the amount.
        /// </summary>
        private readonly List<Text> menuTexts = new List<Text>();
        /// <summary>
        /// Button backgrounds that ApplyCorruption recolours; while the menu is live,
        /// SetVisualState overwrites the same Image colours every frame.
        /// </summary>
        private readonly List<Image> buttonImages = new List<Image>();
        /// <summary>
        /// One binding per button in creation order, which is the order HandleManualMenuInput
        /// hit-tests them; these hold the actions the buttons actually run.
        /// </summary>
        private readonly List<MenuButtonBinding> menuButtons = new List<MenuButtonBinding>();

        private Camera menuCamera;
        private Light sunLight;
        private Light swordLight;
        private Light altarLight;
        private Transform visualRoot;
        private Transform swordRoot;
        private Transform halo;
        private CanvasGroup menuGroup;
        private Image fadeOverlay;
        private Text titleText;
        private Transform menuCanvasTransform;
        private DorviNixSettingsPanel settingsPanel;
        private Font menuFont;
        private Sprite uiRectSprite;
        /// <summary>
        /// Set once by NewGameTransition and never cleared. It stops the idle camera sway, manual
        /// menu input, settings opening, the title flash and a second transition.
        /// </summary>
        private bool transitionStarted;
        /// <summary>
        /// Last amount given to ApplyCorruption, passed to each button's SetVisualState so hover
        /// colours follow the same blend.
        /// </summary>
        private float currentCorruption;
        /// <summary>
        /// Binding under the pointer when the primary button went down, or null; a click fires only
        /// if the release lands on this same binding.
        /// </summary>
        private MenuButtonBinding pressedButton;
        /// <summary>
        /// Pose captured in CreateCamera. The idle sway offsets from this position, and
        /// AnimateTransitionCamera blends from this pose toward its fixed target.
        /// </summary>
        private Vector3 cameraStartPosition;
        private Quaternion cameraStartRotation;
        private float cameraStartFov;

        /// <summary>
        /// Order matters here. The font and the white sprite must exist before CreateMenu builds
        /// texts and images. The stage must create visualRoot before candles and dust are parented
        /// to it. ApplyCorruption(0) runs last so every material, light, text and button image that
        /// now exists gets its zero-amount state.
        /// </summary>
        private void Awake()
        {
            // LegacyRuntime.ttf is tried first, and Arial.ttf is the fallback when that lookup
            // comes back null.
            menuFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (menuFont == null)
            {
                menuFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            uiRectSprite = CreateUiRectSprite();
            DorviNixGameSettings.Load();
            DorviNixGameSettings.ApplyRuntimeSettings();
            // Sets fog, ambient light and reflection intensity at amount 0 before any object is
            // created; ApplyCorruption(0) at the end of Awake writes the same values again.
            ConfigureRenderSettings(0f);
            EnsureEventSystem();
            CreateCamera();
            CreateLighting();
            CreateLowPolyStage();
            CreateMenu();
            ApplyCorruption(0f);
        }

        /// <summary>
        /// Runs each frame for the menu's whole life: cursor, Escape for the settings panel, manual
        /// button input, then idle motion. The motion reads only Time.time, so it needs no stored
        /// phase.
        /// </summary>
        private void Update()
        {
            KeepMenuCursorVisible();

            // Escape closes the settings panel before HandleManualMenuInput runs, so the buttons
            // respond again in the same frame the panel goes away.
            if (settingsPanel != null && IsCancelPressedThisFrame())
            {
                CloseSettings();
            }

            HandleManualMenuInput();

            var time = Time.time;
            if (swordRoot != null)
            {
                var position = swordRoot.localPosition;
                // Bobs the sword about its built height of 0.95 by ±0.035 with a period of about
                // 5.7 s (2π / 1.1). The yaw swings ±2.4 degrees while the -7 degree roll from
                // CreateLowPolyStage is kept.
                position.y = 0.95f + Mathf.Sin(time * 1.1f) * 0.035f;
                swordRoot.localPosition = position;
                swordRoot.localRotation = Quaternion.Euler(0f, Mathf.Sin(time * 0.55f) * 2.4f, -7f);
            }

            if (halo != null)
            {
                // At 7.5 degrees per second the halo completes one turn every 48 seconds.
                halo.localRotation = Quaternion.Euler(0f, 0f, time * 7.5f);
            }

            // The sway stops once the transition begins so it does not fight
            // AnimateTransitionCamera, which then owns the camera transform.
            if (!transitionStarted && menuCamera != null)
            {
                // Offsets are at most 0.035 on x and 0.025 on y around the start position; the two
                // different frequencies give a slow Lissajous-like drift.
                menuCamera.transform.position = cameraStartPosition + new Vector3(Mathf.Sin(time * 0.32f) * 0.035f, Mathf.Sin(time * 0.27f) * 0.025f, 0f);
            }
        }

        /// <summary>
        /// Builds the menu camera, tagged MainCamera and carrying the AudioListener, with a solid
        /// background that ApplyCorruption later blends. It records position, rotation and field of
        /// view as the start pose read by Update and AnimateTransitionCamera, so those three
        /// captures must stay after the values are set.
        /// </summary>
        private void CreateCamera()
        {
            var cameraObject = new GameObject("Main Menu Camera");
            cameraObject.tag = "MainCamera";
            menuCamera = cameraObject.AddComponent<Camera>();
            menuCamera.clearFlags = CameraClearFlags.SolidColor;
            menuCamera.backgroundColor = holyCameraColor;
            menuCamera.fieldOfView = 42f;
            menuCamera.nearClipPlane = 0.1f;
            menuCamera.farClipPlane = 80f;
            cameraObject.AddComponent<AudioListener>();
            cameraObject.transform.position = new Vector3(0f, 2.45f, -6.75f);
            cameraObject.transform.rotation = Quaternion.Euler(16f, 0f, 0f);
            cameraStartPosition = cameraObject.transform.position;
            cameraStartRotation = cameraObject.transform.rotation;
            cameraStartFov = menuCamera.fieldOfView;
        }

        /// <summary>
        /// The colours and intensities here are also the amount-0 endpoints hard-coded in
        /// ApplyCorruption. ApplyCorruption(0) at the end of Awake replaces them, so a change here
        /// has to be repeated there.
        /// </summary>
        private void CreateLighting()
        {
            var sunObject = new GameObject("Holy Menu Sun");
            sunLight = sunObject.AddComponent<Light>();
            sunLight.type = LightType.Directional;
            sunLight.color = new Color(1f, 0.88f, 0.58f, 1f);
            sunLight.intensity = 1.45f;
            sunObject.transform.rotation = Quaternion.Euler(48f, -28f, 0f);

            var swordLightObject = new GameObject("Sword Glow");
            swordLight = swordLightObject.AddComponent<Light>();
            swordLight.type = LightType.Point;
            swordLight.color = new Color(1f, 0.78f, 0.34f, 1f);
            swordLight.intensity = 2.6f;
            swordLight.range = 4.2f;
            swordLightObject.transform.position = new Vector3(0f, 1.95f, 0.7f);

            var altarLightObject = new GameObject("Altar Warm Fill");
            altarLight = altarLightObject.AddComponent<Light>();
            altarLight.type = LightType.Point;
            altarLight.color = new Color(1f, 0.68f, 0.34f, 1f);
            altarLight.intensity = 1.35f;
            altarLight.range = 3.6f;
            altarLightObject.transform.position = new Vector3(0f, 0.82f, -0.35f);
        }

        /// <summary>
        /// All stage geometry hangs under visualRoot, and the sword parts hang under swordRoot so
        /// Update can bob them as one. Each of the four materials registers itself in
        /// corruptionMaterials, which is how the whole stage takes part in ApplyCorruption. Sword
        /// part offsets are local to swordRoot's origin, which sits just below the crossguard.
        /// </summary>
        private void CreateLowPolyStage()
        {
            visualRoot = new GameObject("LowPoly_Menu_Stage").transform;

            // If this shader is not found, CreateCorruptionMaterial falls back to URP Unlit and
            // only the holy colour is applied.
            var corruptionShader = Shader.Find("DorviNix/MainMenuCorruption");
            var stoneMaterial = CreateCorruptionMaterial(
                "M_Menu_HolyStone",
                new Color(0.78f, 0.76f, 0.64f, 1f),
                new Color(0.16f, 0.016f, 0.014f, 1f),
                new Color(0.95f, 0.08f, 0.035f, 1f),
                corruptionShader);
            var goldMaterial = CreateCorruptionMaterial(
                "M_Menu_HolyGold",
                new Color(0.96f, 0.72f, 0.24f, 1f),
                new Color(0.31f, 0.035f, 0.018f, 1f),
                new Color(1f, 0.12f, 0.035f, 1f),
                corruptionShader);
            var bladeMaterial = CreateCorruptionMaterial(
                "M_Menu_Blade",
                new Color(0.82f, 0.88f, 0.9f, 1f),
                new Color(0.18f, 0.018f, 0.018f, 1f),
                new Color(1f, 0.08f, 0.04f, 1f),
                corruptionShader);
            var glassMaterial = CreateCorruptionMaterial(
                "M_Menu_PaleGlass",
                new Color(0.52f, 0.68f, 0.86f, 1f),
                new Color(0.22f, 0.018f, 0.025f, 1f),
                new Color(0.95f, 0.06f, 0.04f, 1f),
                corruptionShader);

            AddCube("Floor", new Vector3(0f, -0.08f, 0.8f), Quaternion.identity, new Vector3(8.2f, 0.14f, 6.2f), stoneMaterial, visualRoot);
            AddCube("Back_Wall", new Vector3(0f, 1.15f, 2.1f), Quaternion.identity, new Vector3(5.2f, 2.2f, 0.22f), stoneMaterial, visualRoot);
            AddCube("Wall_Top", new Vector3(0f, 2.35f, 2.02f), Quaternion.identity, new Vector3(5.8f, 0.38f, 0.34f), stoneMaterial, visualRoot);
            AddCube("Left_Pillar", new Vector3(-2.75f, 1.1f, 1.55f), Quaternion.identity, new Vector3(0.36f, 2.45f, 0.36f), stoneMaterial, visualRoot);
            AddCube("Right_Pillar", new Vector3(2.75f, 1.1f, 1.55f), Quaternion.identity, new Vector3(0.36f, 2.45f, 0.36f), stoneMaterial, visualRoot);
            AddLowPolyCylinder("Left_Pillar_Cap", new Vector3(-2.75f, 2.44f, 1.55f), 0.36f, 0.18f, 8, stoneMaterial, visualRoot);
            AddLowPolyCylinder("Right_Pillar_Cap", new Vector3(2.75f, 2.44f, 1.55f), 0.36f, 0.18f, 8, stoneMaterial, visualRoot);

            AddCube("Step_0", new Vector3(0f, 0.08f, -0.18f), Quaternion.identity, new Vector3(3.8f, 0.18f, 1.1f), stoneMaterial, visualRoot);
            AddCube("Step_1", new Vector3(0f, 0.24f, 0.28f), Quaternion.identity, new Vector3(3.35f, 0.18f, 0.92f), stoneMaterial, visualRoot);
            AddCube("Altar_Base", new Vector3(0f, 0.54f, 0.75f), Quaternion.identity, new Vector3(2.55f, 0.58f, 1.1f), stoneMaterial, visualRoot);
            AddCube("Altar_Top", new Vector3(0f, 0.89f, 0.75f), Quaternion.identity, new Vector3(2.95f, 0.18f, 1.32f), stoneMaterial, visualRoot);

            AddCube("Left_Glass_Shard", new Vector3(-0.85f, 1.68f, 1.94f), Quaternion.Euler(0f, 0f, -7f), new Vector3(0.28f, 1.2f, 0.04f), glassMaterial, visualRoot);
            AddCube("Right_Glass_Shard", new Vector3(0.85f, 1.68f, 1.94f), Quaternion.Euler(0f, 0f, 7f), new Vector3(0.28f, 1.2f, 0.04f), glassMaterial, visualRoot);
            AddCube("Center_Glass_Shard", new Vector3(0f, 1.75f, 1.93f), Quaternion.identity, new Vector3(0.36f, 1.35f, 0.04f), glassMaterial, visualRoot);

            // SetParent with worldPositionStays false makes the pose relative to visualRoot;
            // Update later overwrites only its localPosition.y and localRotation.
            swordRoot = new GameObject("DorviNix_Menu").transform;
            swordRoot.SetParent(visualRoot, false);
            swordRoot.localPosition = new Vector3(0f, 0.95f, 0.58f);
            swordRoot.localRotation = Quaternion.Euler(0f, 0f, -7f);

            AddCube("Blade", new Vector3(0f, 0.9f, 0f), Quaternion.identity, new Vector3(0.11f, 1.7f, 0.05f), bladeMaterial, swordRoot);
            AddCube("Blade_Tip", new Vector3(0f, 1.79f, 0f), Quaternion.Euler(0f, 0f, 45f), new Vector3(0.12f, 0.12f, 0.05f), bladeMaterial, swordRoot);
            AddCube("Crossguard", new Vector3(0f, 0.05f, 0f), Quaternion.identity, new Vector3(0.78f, 0.08f, 0.08f), goldMaterial, swordRoot);
            AddCube("Grip", new Vector3(0f, -0.28f, 0f), Quaternion.identity, new Vector3(0.13f, 0.54f, 0.1f), goldMaterial, swordRoot);
            AddCube("Pommel", new Vector3(0f, -0.6f, 0f), Quaternion.Euler(0f, 0f, 45f), new Vector3(0.19f, 0.19f, 0.12f), goldMaterial, swordRoot);

            // An 18-sided ring from radius 0.75 to 0.92. Its transform is kept as halo so Update
            // can spin it about its local z axis.
            halo = AddRing("Broken_Halo", new Vector3(0f, 2.1f, 0.92f), 0.75f, 0.92f, 18, goldMaterial, visualRoot).transform;
            AddCube("Halo_Crack", new Vector3(0.32f, 2.64f, 0.91f), Quaternion.Euler(0f, 0f, -35f), new Vector3(0.08f, 0.55f, 0.06f), stoneMaterial, visualRoot);

            CreateCandles(stoneMaterial, goldMaterial);
            CreateDust();
        }

        /// <summary>
        /// Adds four candles at mirrored x positions, each a six-sided cylinder with a small
        /// 45-degree cube as its flame, then three thin gold strips around the altar top. The flame
        /// material joins corruptionMaterials like the others, so it shifts with the rest of the
        /// stage.
        /// </summary>
        private void CreateCandles(Material stoneMaterial, Material goldMaterial)
        {
            var flameMaterial = CreateCorruptionMaterial(
                "M_Menu_CandleFlame",
                new Color(1f, 0.75f, 0.3f, 1f),
                new Color(0.92f, 0.04f, 0.02f, 1f),
                new Color(1f, 0.08f, 0.025f, 1f),
                Shader.Find("DorviNix/MainMenuCorruption"));

            // Candle cylinders are centred at y 1.08 with height 0.34, so each spans y 0.91 to
            // 1.25, and the flame cube is centred at 1.31.
            float[] xs = { -1.55f, -1.2f, 1.2f, 1.55f };
            for (var i = 0; i < xs.Length; i++)
            {
                var x = xs[i];
                AddLowPolyCylinder("Candle_" + i, new Vector3(x, 1.08f, 0.25f), 0.055f, 0.34f, 6, stoneMaterial, visualRoot);
                AddCube("Candle_Flame_" + i, new Vector3(x, 1.31f, 0.25f), Quaternion.Euler(0f, 0f, 45f), new Vector3(0.08f, 0.12f, 0.08f), flameMaterial, visualRoot);
            }

            AddCube("Altar_Gold_Line_Front", new Vector3(0f, 0.95f, 0.07f), Quaternion.identity, new Vector3(2.75f, 0.045f, 0.05f), goldMaterial, visualRoot);
            AddCube("Altar_Gold_Line_Left", new Vector3(-1.38f, 0.95f, 0.75f), Quaternion.identity, new Vector3(0.05f, 0.045f, 1.18f), goldMaterial, visualRoot);
            AddCube("Altar_Gold_Line_Right", new Vector3(1.38f, 0.95f, 0.75f), Quaternion.identity, new Vector3(0.05f, 0.045f, 1.18f), goldMaterial, visualRoot);
        }

        /// <summary>
        /// A looping particle system under visualRoot emits 12 particles per second from a 4.6 by
        /// 1.5 by 1.2 box. With lifetimes of 3.5 to 6.5 s, about 60 are alive on average, within
        /// the cap of 80. Each particle starts at a random colour between the warm and the red
        /// endpoint and drifts slowly, mostly upward, in local space.
        /// </summary>
        private void CreateDust()
        {
            var dustObject = new GameObject("Holy_Dust");
            dustObject.transform.SetParent(visualRoot, false);
            dustObject.transform.localPosition = new Vector3(0f, 1.45f, -0.25f);
            var particleSystem = dustObject.AddComponent<ParticleSystem>();
            var main = particleSystem.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 6.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.015f, 0.06f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.018f, 0.045f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.86f, 0.42f, 0.34f), new Color(1f, 0.12f, 0.05f, 0.22f));
            main.maxParticles = 80;

            var emission = particleSystem.emission;
            emission.rateOverTime = 12f;

            var shape = particleSystem.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(4.6f, 1.5f, 1.2f);

            var velocity = particleSystem.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve(-0.012f, 0.012f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.01f, 0.045f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.008f, 0.008f);

            var particleRenderer = particleSystem.GetComponent<ParticleSystemRenderer>();
            // CreateParticleMaterial does not add to corruptionMaterials, so the dust keeps its
            // colours through the transition.
            particleRenderer.material = CreateParticleMaterial("M_Menu_Dust", new Color(1f, 0.72f, 0.32f, 0.5f));
        }

        /// <summary>
        /// Builds a screen-space overlay canvas whose content group, menuGroup, holds the title,
        /// subtitle and four buttons anchored to the top-left corner. menuGroup is what the
        /// transition fades and what settings disables. The scaler uses a 1920 by 1080 reference
        /// with equal width/height weight, so sizes here are in that reference space.
        /// </summary>
        private void CreateMenu()
        {
            var canvasObject = new GameObject("Main Menu Canvas");
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            menuCanvasTransform = canvasObject.transform;

            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasObject.AddComponent<GraphicRaycaster>();

            var content = new GameObject("Menu Content");
            content.transform.SetParent(canvasObject.transform, false);
            var contentRect = content.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 0f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.offsetMin = Vector2.zero;
            contentRect.offsetMax = Vector2.zero;
            // The group's alpha affects only its children. The fade overlay is a sibling of this
            // content under the canvas, so it is not faded with the menu.
            menuGroup = content.AddComponent<CanvasGroup>();

            titleText = CreateText("Title", content.transform, "DORVINIX", 86, TextAnchor.MiddleLeft, holyUiColor);
            var titleRect = titleText.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(0f, 1f);
            titleRect.pivot = new Vector2(0f, 1f);
            titleRect.anchoredPosition = new Vector2(112f, -110f);
            titleRect.sizeDelta = new Vector2(680f, 110f);

            var subtitle = CreateText("Subtitle", content.transform, "ПРОБУЖДЕНИЕ КЛИНКА", 24, TextAnchor.MiddleLeft, new Color(0.82f, 0.75f, 0.56f, 0.9f));
            var subtitleRect = subtitle.rectTransform;
            subtitleRect.anchorMin = new Vector2(0f, 1f);
            subtitleRect.anchorMax = new Vector2(0f, 1f);
            subtitleRect.pivot = new Vector2(0f, 1f);
            subtitleRect.anchoredPosition = new Vector2(118f, -210f);
            subtitleRect.sizeDelta = new Vector2(560f, 42f);
            menuTexts.Add(subtitle);

            var buttonsObject = new GameObject("Buttons", typeof(RectTransform));
            buttonsObject.transform.SetParent(content.transform, false);
            var buttonsRect = buttonsObject.GetComponent<RectTransform>();
            buttonsRect.anchorMin = new Vector2(0f, 1f);
            buttonsRect.anchorMax = new Vector2(0f, 1f);
            buttonsRect.pivot = new Vector2(0f, 1f);
            buttonsRect.anchoredPosition = new Vector2(118f, -285f);
            buttonsRect.sizeDelta = new Vector2(380f, 310f);

            // Buttons are 58 high and stepped 72 apart, leaving 14-unit gaps; the last ends 274
            // units down, inside the 310-unit container. Each label-action pair becomes a
            // MenuButtonBinding.
            CreateMenuButton(buttonsRect, "Новая игра", 0f, StartNewGame);
            CreateMenuButton(buttonsRect, "Настройки", -72f, OpenSettings);
            CreateMenuButton(buttonsRect, "Разработчики", -144f, ShowCredits);
            CreateMenuButton(buttonsRect, "Выйти", -216f, QuitGame);

            // Starts fully transparent and is moved to first sibling, so it draws behind the menu
            // content but over the 3D view. raycastTarget is off, so it never takes pointer input.
            // Only NewGameTransition raises its alpha.
            fadeOverlay = CreateImage("Fade Overlay", canvasObject.transform, Color.clear);
            var fadeRect = fadeOverlay.rectTransform;
            fadeRect.anchorMin = Vector2.zero;
            fadeRect.anchorMax = Vector2.one;
            fadeRect.offsetMin = Vector2.zero;
            fadeRect.offsetMax = Vector2.zero;
            fadeOverlay.raycastTarget = false;
            fadeOverlay.transform.SetAsFirstSibling();
        }

        /// <summary>
        /// StartCoroutine runs NewGameTransition up to its first yield at once, and that part sets
        /// transitionStarted. A second call, even in the same frame, is therefore rejected here.
        /// </summary>
        private void StartNewGame()
        {
            if (transitionStarted)
            {
                return;
            }

            StartCoroutine(NewGameTransition());
        }

        /// <summary>
        /// Drives the transition by elapsed scaled time. The raw fraction t feeds three schedules:
        /// the eased amount for materials, lights and camera over the full span, the menu alpha
        /// over t 0.18 to 0.76, and the overlay over t 0.78 to 1. On the last pass t clamps to 1,
        /// so every value reaches its end state before the load delay.
        /// </summary>
        private IEnumerator NewGameTransition()
        {
            transitionStarted = true;
            if (menuGroup != null)
            {
                // Disabling the group stops EventSystem input on the Button components; the manual
                // input path is stopped separately by transitionStarted.
                menuGroup.interactable = false;
                menuGroup.blocksRaycasts = false;
            }

            var elapsed = 0f;
            while (elapsed < transitionDuration)
            {
                elapsed += Time.deltaTime;
                var t = Mathf.Clamp01(elapsed / transitionDuration);
                var eased = Smooth01(t);
                ApplyCorruption(eased);
                AnimateTransitionCamera(eased);

                if (menuGroup != null)
                {
                    // Example: at t 0.47 the window value is (0.47 - 0.18) / 0.58 = 0.5, Smooth01
                    // keeps 0.5, and alpha is Lerp(1, 0.08, 0.5) = 0.54. From t 0.76 on it stays
                    // at 0.08, so the menu remains faintly visible.
                    menuGroup.alpha = Mathf.Lerp(1f, 0.08f, Smooth01(Mathf.Clamp01((t - 0.18f) / 0.58f)));
                }

                if (fadeOverlay != null)
                {
                    // Zero until t 0.78, then eased to full opacity at t 1; the near-black red
                    // colour keeps its RGB fixed, and only its alpha carries the fade.
                    var fade = Smooth01(Mathf.Clamp01((t - 0.78f) / 0.22f));
                    fadeOverlay.color = new Color(0.05f, 0f, 0f, fade);
                }

                yield return null;
            }

            // LoadScene with only a name loads in single mode, replacing the current scene.
            yield return new WaitForSeconds(loadDelay);
            SceneManager.LoadScene(gameplaySceneName);
        }

        /// <summary>
        /// Sets every visual that depends on the 0..1 amount from fixed endpoints, so the result
        /// depends only on amount, and a repeated call with the same value changes nothing. Null
        /// checks skip any missing or destroyed object. Example at 0.5: sun intensity 0.935, sword
        /// light 4.2 with range 4.9, altar light 2.075, fog density 0.0285.
        /// </summary>
        private void ApplyCorruption(float amount)
        {
            currentCorruption = amount;
            ConfigureRenderSettings(amount);
            // The same wave centre is written on every call; only _Corruption changes with amount.
            var waveCenter = new Vector4(0f, 0f, 0.72f, 0f);

            for (var i = 0; i < corruptionMaterials.Count; i++)
            {
                var material = corruptionMaterials[i];
                if (material == null)
                {
                    continue;
                }

                material.SetFloat(CorruptionId, amount);
                material.SetVector(WaveCenterId, waveCenter);
            }

            if (menuCamera != null)
            {
                menuCamera.backgroundColor = Color.Lerp(holyCameraColor, corruptCameraColor, amount);
            }

            if (sunLight != null)
            {
                sunLight.color = Color.Lerp(new Color(1f, 0.88f, 0.58f, 1f), new Color(0.45f, 0.02f, 0.015f, 1f), amount);
                sunLight.intensity = Mathf.Lerp(1.45f, 0.42f, amount);
            }

            if (swordLight != null)
            {
                swordLight.color = Color.Lerp(new Color(1f, 0.78f, 0.34f, 1f), new Color(1f, 0.035f, 0.015f, 1f), amount);
                swordLight.intensity = Mathf.Lerp(2.6f, 5.8f, amount);
                swordLight.range = Mathf.Lerp(4.2f, 5.6f, amount);
            }

            if (altarLight != null)
            {
                altarLight.color = Color.Lerp(new Color(1f, 0.68f, 0.34f, 1f), new Color(0.85f, 0.02f, 0.018f, 1f), amount);
                altarLight.intensity = Mathf.Lerp(1.35f, 2.8f, amount);
            }

            var menuColor = Color.Lerp(holyUiColor, corruptUiColor, amount);
            if (titleText != null)
            {
                titleText.color = menuColor;
            }

            for (var i = 0; i < menuTexts.Count; i++)
            {
                if (menuTexts[i] != null)
                {
                    // The amount is scaled by 1.35 and clamped, so subtitle and button labels
                    // reach the full corrupt colour at amount ≈ 0.74, while the title reaches it
                    // only at 1.
                    menuTexts[i].color = Color.Lerp(holyUiColor, corruptUiColor, Mathf.Clamp01(amount * 1.35f));
                }
            }

            for (var i = 0; i < buttonImages.Count; i++)
            {
                if (buttonImages[i] != null)
                {
                    // These endpoints equal the normal background colours in SetVisualState.
                    // Manual input is off during the transition, so this loop is what sets the
                    // backgrounds then; before that, SetVisualState rewrites them each frame.
                    buttonImages[i].color = Color.Lerp(new Color(0.055f, 0.045f, 0.028f, 0.72f), new Color(0.18f, 0f, 0f, 0.68f), amount);
                }
            }
        }

        /// <summary>
        /// Blends from the start pose toward a target 0.24 up and 1.3 forward in world space, pitch
        /// to 10 degrees and field of view to 34. Example at amount 0.5: the camera sits at (0,
        /// 2.57, -6.1) with a field of view of 38.
        /// </summary>
        private void AnimateTransitionCamera(float amount)
        {
            if (menuCamera == null)
            {
                return;
            }

            var targetPosition = cameraStartPosition + new Vector3(0f, 0.24f, 1.3f);
            var targetRotation = Quaternion.Euler(10f, 0f, 0f);
            menuCamera.transform.position = Vector3.Lerp(cameraStartPosition, targetPosition, amount);
            menuCamera.transform.rotation = Quaternion.Slerp(cameraStartRotation, targetRotation, amount);
            menuCamera.fieldOfView = Mathf.Lerp(cameraStartFov, 34f, amount);
        }

        /// <summary>
        /// Writes global RenderSettings, so it affects everything rendered in this scene.
        /// Exponential-squared fog thickens from 0.012 to 0.045 while the fog and flat ambient
        /// colours darken toward red-black.
        /// </summary>
        private void ConfigureRenderSettings(float amount)
        {
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = Mathf.Lerp(0.012f, 0.045f, amount);
            RenderSettings.fogColor = Color.Lerp(new Color(0.74f, 0.78f, 0.72f, 1f), new Color(0.06f, 0f, 0f, 1f), amount);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = Color.Lerp(new Color(0.72f, 0.68f, 0.55f, 1f), new Color(0.12f, 0.006f, 0.006f, 1f), amount);
            RenderSettings.reflectionIntensity = Mathf.Lerp(0.45f, 0.08f, amount);
        }

        /// <summary>
        /// Makes a new material per call and registers it in corruptionMaterials. Only _HolyColor
        /// is tested; when it is present, the other corruption properties are written too, with
        /// fixed wave width, noise and emission values. Otherwise the holy colour goes through
        /// SetMaterialColor, so the object keeps that colour.
        /// </summary>
        private Material CreateCorruptionMaterial(string name, Color holyColor, Color corruptColor, Color edgeColor, Shader shader)
        {
            if (shader == null)
            {
                shader = Shader.Find("Universal Render Pipeline/Unlit");
            }

            var material = new Material(shader)
            {
                name = name
            };

            if (material.HasProperty(HolyColorId))
            {
                material.SetColor(HolyColorId, holyColor);
                material.SetColor(CorruptColorId, corruptColor);
                material.SetColor(EdgeColorId, edgeColor);
                material.SetFloat(WaveWidthId, 0.46f);
                material.SetFloat(NoiseScaleId, 3.4f);
                material.SetFloat(NoiseStrengthId, 0.5f);
                material.SetFloat(EmissionStrengthId, 0.78f);
            }
            else
            {
                SetMaterialColor(material, holyColor);
            }

            corruptionMaterials.Add(material);
            return material;
        }

        /// <summary>
        /// Tries URP Unlit, then the built-in Unlit/Color, and applies the colour through
        /// SetMaterialColor; unlike CreateCorruptionMaterial, it does not register the material.
        /// </summary>
        private Material CreateSimpleMaterial(string name, Color color)
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            var material = new Material(shader)
            {
                name = name
            };

            SetMaterialColor(material, color);
            return material;
        }

        /// <summary>
        /// Looks for a particle shader in three steps: URP particles, then the built-in particle
        /// shader, then Sprites/Default. It forces transparent blending where the shader exposes
        /// URP surface settings. The render queue is set to Transparent in every case, so the dust
        /// draws after opaque geometry.
        /// </summary>
        private Material CreateParticleMaterial(string name, Color color)
        {
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }

            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            var material = new Material(shader)
            {
                name = name
            };

            SetMaterialColor(material, color);
            if (material.HasProperty("_Surface"))
            {
                material.SetFloat("_Surface", 1f);
                // _Surface alone does not switch the shader: the blend factors, depth write and
                // keyword of a transparent surface go with it.
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_ZWrite", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }

            if (material.HasProperty("_Blend"))
            {
                // In URP a _Blend value of 0 selects plain alpha blending.
                material.SetFloat("_Blend", 0f);
            }

            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return material;
        }

        /// <summary>
        /// Writes to _BaseColor, the URP name, when present, otherwise to _Color, the built-in
        /// name; the last branch falls back to Material.color.
        /// </summary>
        private static void SetMaterialColor(Material material, Color color)
        {
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            else if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            else
            {
                material.color = color;
            }
        }

        /// <summary>
        /// Creates a cube primitive under parent and strips its collider. SetParent is called with
        /// worldPositionStays false, so position, rotation and scale are all local to parent.
        /// </summary>
        private GameObject AddCube(string name, Vector3 position, Quaternion rotation, Vector3 scale, Material material, Transform parent)
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = name;
            cube.transform.SetParent(parent, false);
            cube.transform.localPosition = position;
            cube.transform.localRotation = rotation;
            cube.transform.localScale = scale;
            AssignMaterialAndRemoveCollider(cube, material);
            return cube;
        }

        /// <summary>
        /// Sides below 8 are raised to 8. Each call builds a new mesh and assigns it as sharedMesh.
        /// </summary>
        private GameObject AddRing(string name, Vector3 position, float innerRadius, float outerRadius, int sides, Material material, Transform parent)
        {
            var ring = new GameObject(name);
            ring.transform.SetParent(parent, false);
            ring.transform.localPosition = position;
            var mesh = CreateRingMesh(innerRadius, outerRadius, Mathf.Max(8, sides));
            ring.AddComponent<MeshFilter>().sharedMesh = mesh;
            ring.AddComponent<MeshRenderer>().sharedMaterial = material;
            return ring;
        }

        /// <summary>
        /// Sides below 5 are raised to 5; the candles ask for 6 and the pillar caps for 8.
        /// </summary>
        private GameObject AddLowPolyCylinder(string name, Vector3 position, float radius, float height, int sides, Material material, Transform parent)
        {
            var cylinder = new GameObject(name);
            cylinder.transform.SetParent(parent, false);
            cylinder.transform.localPosition = position;
            var mesh = CreateCylinderMesh(radius, height, Mathf.Max(5, sides));
            cylinder.AddComponent<MeshFilter>().sharedMesh = mesh;
            cylinder.AddComponent<MeshRenderer>().sharedMaterial = material;
            return cylinder;
        }

        /// <summary>
        /// Builds a flat annulus in the local xy plane. Each step adds two vertices, inner at even
        /// and outer at odd indices, and two triangles linking to the next step, wrapping through
        /// (i + 1) % sides. For 18 sides that is 36 vertices and 108 indices. Triangles wind
        /// clockwise seen from -z, so the front faces the menu camera.
        /// </summary>
        private static Mesh CreateRingMesh(float innerRadius, float outerRadius, int sides)
        {
            var vertices = new Vector3[sides * 2];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[sides * 6];

            for (var i = 0; i < sides; i++)
            {
                var angle = Mathf.PI * 2f * i / sides;
                var x = Mathf.Cos(angle);
                var y = Mathf.Sin(angle);
                vertices[i * 2] = new Vector3(x * innerRadius, y * innerRadius, 0f);
                vertices[i * 2 + 1] = new Vector3(x * outerRadius, y * outerRadius, 0f);
                uvs[i * 2] = new Vector2(0f, 0f);
                uvs[i * 2 + 1] = new Vector2(1f, 1f);

                var next = (i + 1) % sides;
                var offset = i * 6;
                triangles[offset] = i * 2;
                triangles[offset + 1] = next * 2 + 1;
                triangles[offset + 2] = i * 2 + 1;
                triangles[offset + 3] = i * 2;
                triangles[offset + 4] = next * 2;
                triangles[offset + 5] = next * 2 + 1;
            }

            var mesh = new Mesh { name = "LowPolyRing", vertices = vertices, uv = uvs, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Every side quad and cap triangle gets its own rim vertices, so RecalculateNormals gives
        /// each facet a flat normal; only the two cap centres are shared. That makes 8 × sides + 2
        /// vertices and 4 × sides triangles, for example 66 vertices and 32 triangles at 8 sides.
        /// The mesh is centred on its origin, spanning -height/2 to +height/2 in y.
        /// </summary>
        private static Mesh CreateCylinderMesh(float radius, float height, int sides)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var half = height * 0.5f;

            for (var i = 0; i < sides; i++)
            {
                var next = (i + 1) % sides;
                var a0 = Mathf.PI * 2f * i / sides;
                var a1 = Mathf.PI * 2f * next / sides;
                var v0 = new Vector3(Mathf.Cos(a0) * radius, -half, Mathf.Sin(a0) * radius);
                var v1 = new Vector3(v0.x, half, v0.z);
                var v2 = new Vector3(Mathf.Cos(a1) * radius, -half, Mathf.Sin(a1) * radius);
                var v3 = new Vector3(v2.x, half, v2.z);
                // Side vertices go in the order bottom a0, top a0, top a1, bottom a1, so the
                // triangles (0,1,2) and (0,2,3) split the quad along the diagonal from bottom a0
                // to top a1.
                var sideStart = vertices.Count;
                vertices.Add(v0);
                vertices.Add(v1);
                vertices.Add(v3);
                vertices.Add(v2);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(0f, 1f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(1f, 0f));
                triangles.Add(sideStart);
                triangles.Add(sideStart + 1);
                triangles.Add(sideStart + 2);
                triangles.Add(sideStart);
                triangles.Add(sideStart + 2);
                triangles.Add(sideStart + 3);
            }

            var topCenter = vertices.Count;
            vertices.Add(new Vector3(0f, half, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));
            var bottomCenter = vertices.Count;
            vertices.Add(new Vector3(0f, -half, 0f));
            uvs.Add(new Vector2(0.5f, 0.5f));

            for (var i = 0; i < sides; i++)
            {
                var next = (i + 1) % sides;
                var a0 = Mathf.PI * 2f * i / sides;
                var a1 = Mathf.PI * 2f * next / sides;
                var t0 = new Vector3(Mathf.Cos(a0) * radius, half, Mathf.Sin(a0) * radius);
                var t1 = new Vector3(Mathf.Cos(a1) * radius, half, Mathf.Sin(a1) * radius);
                var b0 = new Vector3(t0.x, -half, t0.z);
                var b1 = new Vector3(t1.x, -half, t1.z);

                var topStart = vertices.Count;
                // The top rim is added in reverse order (t1 before t0), so top triangles wind
                // clockwise seen from above and face upward.
                vertices.Add(t1);
                vertices.Add(t0);
                uvs.Add(Vector2.zero);
                uvs.Add(Vector2.one);
                triangles.Add(topCenter);
                triangles.Add(topStart);
                triangles.Add(topStart + 1);

                var bottomStart = vertices.Count;
                // The bottom rim is added in order (b0 before b1), so bottom triangles wind
                // opposite to the top and face downward.
                vertices.Add(b0);
                vertices.Add(b1);
                uvs.Add(Vector2.zero);
                uvs.Add(Vector2.one);
                triangles.Add(bottomCenter);
                triangles.Add(bottomStart);
                triangles.Add(bottomStart + 1);
            }

            var mesh = new Mesh { name = "LowPolyCylinder" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// CreatePrimitive attaches a collider, and Destroy removes it at the end of the frame, so
        /// the stage has no physics shapes. Setting sharedMaterial makes no per-renderer material
        /// copy.
        /// </summary>
        private static void AssignMaterialAndRemoveCollider(GameObject gameObject, Material material)
        {
            var renderer = gameObject.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
            }

            var collider = gameObject.GetComponent<Collider>();
            if (collider != null)
            {
                Destroy(collider);
            }
        }

        /// <summary>
        /// Texts use menuFont, so Awake must set it first. Horizontal overflow lets a line run past
        /// its rect instead of wrapping; vertical truncation cuts off what does not fit.
        /// </summary>
        private Text CreateText(string name, Transform parent, string text, int fontSize, TextAnchor alignment, Color color)
        {
            var textObject = new GameObject(name, typeof(RectTransform));
            textObject.transform.SetParent(parent, false);
            var component = textObject.AddComponent<Text>();
            component.text = text;
            component.font = menuFont;
            component.fontSize = fontSize;
            component.alignment = alignment;
            component.color = color;
            component.horizontalOverflow = HorizontalWrapMode.Overflow;
            component.verticalOverflow = VerticalWrapMode.Truncate;
            return component;
        }

        /// <summary>
        /// Uses the 1×1 white sprite, so the Image shows its colour as a solid block.
        /// </summary>
        private Image CreateImage(string name, Transform parent, Color color)
        {
            var imageObject = new GameObject(name, typeof(RectTransform));
            imageObject.transform.SetParent(parent, false);
            var image = imageObject.AddComponent<Image>();
            image.sprite = uiRectSprite;
            image.color = color;
            return image;
        }

        /// <summary>
        /// Makes one top-left anchored 360 by 58 button with a background image, a Button for tint
        /// transitions and a shadowed label inset from the sides. No listener is added to onClick;
        /// the action is stored in a MenuButtonBinding and run by HandleManualMenuInput. The label
        /// is not a raycast target, so hits land on the background.
        /// </summary>
        private void CreateMenuButton(RectTransform parent, string label, float y, UnityEngine.Events.UnityAction action)
        {
            var buttonObject = new GameObject(label, typeof(RectTransform));
            buttonObject.transform.SetParent(parent, false);
            var rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0f, y);
            rect.sizeDelta = new Vector2(360f, 58f);

            var image = buttonObject.AddComponent<Image>();
            image.sprite = uiRectSprite;
            image.type = Image.Type.Simple;
            // This starting colour is replaced by ApplyCorruption(0) at the end of Awake and then
            // by SetVisualState each frame.
            image.color = new Color(0.06f, 0.048f, 0.03f, 0.72f);
            buttonImages.Add(image);

            var button = buttonObject.AddComponent<Button>();
            button.targetGraphic = image;
            // Button tints are multiplied onto the image colour that SetVisualState sets; a white
            // normal tint leaves that colour as it is.
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.84f, 0.45f, 1f);
            colors.pressedColor = new Color(0.95f, 0.18f, 0.1f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.fadeDuration = 0.12f;
            button.colors = colors;

            var text = CreateText("Label", buttonObject.transform, label, 30, TextAnchor.MiddleLeft, holyUiColor);
            var textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(22f, 0f);
            textRect.offsetMax = new Vector2(-18f, 0f);
            text.raycastTarget = false;
            var shadow = text.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
            shadow.effectDistance = new Vector2(2f, -2f);

            menuTexts.Add(text);
            menuButtons.Add(new MenuButtonBinding(rect, image, text, action));
        }

        /// <summary>
        /// Forces an unlocked, visible cursor every frame, undoing any lock or hide applied
        /// elsewhere while this menu runs. Each property is written only when it differs.
        /// </summary>
        private void KeepMenuCursorVisible()
        {
            if (Cursor.lockState != CursorLockMode.None)
            {
                Cursor.lockState = CursorLockMode.None;
            }

            if (!Cursor.visible)
            {
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Polls the pointer directly instead of using EventSystem clicks. Each frame it hit-tests
        /// every binding, recolours it and remembers the button under the pointer at press. On
        /// release it invokes that button only if the pointer is still over it, and a press on
        /// empty space clears the pending press. Nothing happens while the transition runs or
        /// settings are open.
        /// </summary>
        private void HandleManualMenuInput()
        {
            if (transitionStarted || settingsPanel != null)
            {
                return;
            }

            var pointerPosition = GetPointerPosition();
            var pressedThisFrame = IsPrimaryPointerPressedThisFrame();
            var releasedThisFrame = IsPrimaryPointerReleasedThisFrame();
            MenuButtonBinding hoveredButton = null;

            for (var i = 0; i < menuButtons.Count; i++)
            {
                var button = menuButtons[i];
                // The two-argument RectangleContainsScreenPoint uses no camera, which fits the
                // overlay canvas. The buttons do not overlap, so at most one is hovered.
                var isHovered = button.Rect != null && RectTransformUtility.RectangleContainsScreenPoint(button.Rect, pointerPosition);
                var isPressed = pressedButton == button;
                button.SetVisualState(isHovered, isPressed, currentCorruption);
                if (isHovered)
                {
                    hoveredButton = button;
                }
            }

            if (pressedThisFrame)
            {
                pressedButton = hoveredButton;
            }

            if (!releasedThisFrame)
            {
                return;
            }

            // The press is cleared before Invoke, so an action that opens settings or starts the
            // transition leaves no stale pressed state.
            var pressed = pressedButton;
            pressedButton = null;
            if (pressed != null && pressed == hoveredButton)
            {
                pressed.Invoke();
            }
        }

        /// <summary>
        /// Reads the new Input System mouse when a device exists and otherwise falls back to the
        /// legacy Input class; the press and release helpers below follow the same order.
        /// </summary>
        internal static Vector2 GetPointerPosition()
        {
            if (Mouse.current != null)
            {
                return Mouse.current.position.ReadValue();
            }

            return Input.mousePosition;
        }

        internal static bool IsPrimaryPointerPressedThisFrame()
        {
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                return true;
            }

            return Input.GetMouseButtonDown(0);
        }

        internal static bool IsPrimaryPointerReleasedThisFrame()
        {
            if (Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame)
            {
                return true;
            }

            return Input.GetMouseButtonUp(0);
        }

        /// <summary>
        /// Escape on the current keyboard, with the same legacy fallback as the pointer helpers.
        /// </summary>
        private static bool IsCancelPressedThisFrame()
        {
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                return true;
            }

            return Input.GetKeyDown(KeyCode.Escape);
        }

        /// <summary>
        /// Creates the settings panel under the menu canvas with CloseSettings as its callback and
        /// disables the menu group. While settingsPanel is set, manual input is off and Escape in
        /// Update closes the panel.
        /// </summary>
        private void OpenSettings()
        {
            if (transitionStarted || settingsPanel != null || menuCanvasTransform == null)
            {
                return;
            }

            settingsPanel = DorviNixSettingsPanel.Create(menuCanvasTransform, DorviNixSettingsPanelLayout.Fullscreen, CloseSettings);
            if (menuGroup != null)
            {
                menuGroup.interactable = false;
                menuGroup.blocksRaycasts = false;
            }
        }

        /// <summary>
        /// Destroys the panel, clears the field so input and the Escape check stop treating
        /// settings as open, and applies the runtime settings again. The group is re-enabled only
        /// when no transition has begun.
        /// </summary>
        private void CloseSettings()
        {
            if (settingsPanel == null)
            {
                return;
            }

            Destroy(settingsPanel.gameObject);
            settingsPanel = null;
            DorviNixGameSettings.ApplyRuntimeSettings();
            if (menuGroup != null && !transitionStarted)
            {
                menuGroup.interactable = true;
                menuGroup.blocksRaycasts = true;
            }
        }

        /// <summary>
        /// A 1×1 white texture wrapped in a sprite at 1 pixel per unit. HideAndDontSave keeps both
        /// out of the hierarchy and out of scene saves, and Resources.UnloadUnusedAssets does not
        /// free them.
        /// </summary>
        private static Sprite CreateUiRectSprite()
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixel(0, 0, Color.white);
            texture.Apply();
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Restarts the title flash. The name-based StopCoroutine finds only coroutines started by
        /// name, so both calls use nameof(FlashTitle).
        /// </summary>
        private void ShowCredits()
        {
            if (titleText == null || transitionStarted)
            {
                return;
            }

            StopCoroutine(nameof(FlashTitle));
            StartCoroutine(nameof(FlashTitle));
        }

        /// <summary>
        /// Flashes the title twice, 0.08 s in the corrupt colour and then 0.12 s in the holy
        /// colour, 0.4 s in all, then restores the text read at the start. It ends on holyUiColor.
        /// </summary>
        private IEnumerator FlashTitle()
        {
            var original = titleText.text;
            titleText.text = "DORVINIX";
            for (var i = 0; i < 2; i++)
            {
                titleText.color = corruptUiColor;
                yield return new WaitForSeconds(0.08f);
                titleText.color = holyUiColor;
                yield return new WaitForSeconds(0.12f);
            }

            titleText.text = original;
        }

        /// <summary>
        /// Application.Quit has no effect when running in the Editor.
        /// </summary>
        private void QuitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Creates an EventSystem with the Input System UI module only when none exists, so a scene
        /// that already has one keeps it.
        /// </summary>
        private static void EnsureEventSystem()
        {
            if (Object.FindFirstObjectByType<EventSystem>() != null)
            {
                return;
            }

            var eventSystemObject = new GameObject("EventSystem");
            eventSystemObject.AddComponent<EventSystem>();
            eventSystemObject.AddComponent<InputSystemUIInputModule>();
        }

        /// <summary>
        /// Smoothstep 3v² − 2v³ after clamping. For example, 0.25 maps to 0.15625 and 0.5 stays
        /// 0.5, with zero slope at both ends so motions start and stop gently.
        /// </summary>
        private static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// Pairs a button's rect, background, label and action. Its colours are literals: the
        /// normal background endpoints match ApplyCorruption, and the label endpoints match the
        /// default holyUiColor and corruptUiColor.
        /// </summary>
        private sealed class MenuButtonBinding
        {
            public readonly RectTransform Rect;
            private readonly Image background;
            private readonly Text label;
            private readonly UnityEngine.Events.UnityAction action;

            public MenuButtonBinding(RectTransform rect, Image background, Text label, UnityEngine.Events.UnityAction action)
            {
                Rect = rect;
                this.background = background;
                this.label = label;
                this.action = action;
            }

            /// <summary>
            /// A null action makes Invoke do nothing.
            /// </summary>
            public void Invoke()
            {
                action?.Invoke();
            }

            /// <summary>
            /// The pressed state wins over hover for the background, while the label uses one
            /// brighter colour for either state. Every colour is blended by corruption, the same
            /// way ApplyCorruption uses its amount.
            /// </summary>
            public void SetVisualState(bool hovered, bool pressed, float corruption)
            {
                if (background != null)
                {
                    var normal = Color.Lerp(new Color(0.055f, 0.045f, 0.028f, 0.72f), new Color(0.18f, 0f, 0f, 0.68f), corruption);
                    var hover = Color.Lerp(new Color(0.18f, 0.13f, 0.055f, 0.82f), new Color(0.32f, 0.015f, 0.01f, 0.82f), corruption);
                    var active = Color.Lerp(new Color(0.28f, 0.2f, 0.075f, 0.9f), new Color(0.48f, 0.02f, 0.015f, 0.9f), corruption);
                    background.color = pressed ? active : hovered ? hover : normal;
                }

                if (label != null)
                {
                    var normal = Color.Lerp(new Color(0.97f, 0.9f, 0.68f, 1f), new Color(0.95f, 0.1f, 0.055f, 1f), corruption);
                    var active = Color.Lerp(new Color(1f, 0.94f, 0.72f, 1f), new Color(1f, 0.22f, 0.12f, 1f), corruption);
                    label.color = hovered || pressed ? active : normal;
                }
            }
        }
    }
}
