/*
 * Creates itself whenever the scene named by SceneName loads. On Start it runs an opening dialogue
 * with player controls switched off and spawns a fountain encounter of two demons plus the Abbadon
 * boss under one root object. It listens to KillCreditTracker.KillRegistered and, when the victim
 * is identified as Abbadon, plays a closing dialogue, again with controls switched off. Both
 * dialogues build their own presenter component and share the disabledPlayerBehaviours list, which
 * records what was turned off so RestorePlayerControls can switch it back, including from
 * OnDestroy. Static state is reset at subsystem registration, before the scene hook is added after
 * the first scene load.
 */
using System.Collections;
using DorviNix.Boss;
using DorviNix.Combat;
using DorviNix.Dialogue;
using DorviNix.Enemies;
using DorviNix.Player;
using DorviNix.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorviNix.World
{
    /// <summary>
    /// Arrival scene director. It constructs the fountain ambush
    /// and plays the closing dialogue after Abbadon falls.
    /// </summary>
    public sealed class CapitalArrivalFlowController : MonoBehaviour
    {
        /// <summary>
        /// Compared with Scene.name, so it must match the scene's name exactly, without path or
        /// extension.
        /// </summary>
        private const string SceneName = "HumanCapitalEntrance";
        /// <summary>
        /// Looked up with GameObject.Find before building the encounter, so an existing root with
        /// this name stops a second set of enemies from spawning.
        /// </summary>
        private const string EncounterRootName = "Capital_Fountain_Abbadon_Encounter";

        /// <summary>
        /// Stops RegisterSceneHook from adding the sceneLoaded handler more than once.
        /// </summary>
        private static bool sceneHookRegistered;

        private DorviNixDialoguePresenter presenter;
        /// <summary>
        /// Set at the start of the closing dialogue coroutine. Once it is true, further kill events
        /// are ignored, so Abbadon's death plays the ending only once.
        /// </summary>
        private bool endDialogueStarted;
        private bool abbadonDefeated;

        /// <summary>
        /// Last living controller in the scene. Set in Awake and cleared in OnDestroy.
        /// </summary>
        public static CapitalArrivalFlowController Active { get; private set; }

        /// <summary>
        /// Runs before any AfterSceneLoad method, so a new play session starts with no handler,
        /// flag or Active left from an earlier one, even when static fields survive between
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            sceneHookRegistered = false;
            Active = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterSceneHook()
        {
            if (!sceneHookRegistered)
            {
                // Removing before adding keeps a single subscription even if the handler is still
                // attached.
                SceneManager.sceneLoaded -= HandleSceneLoaded;
                SceneManager.sceneLoaded += HandleSceneLoaded;
                sceneHookRegistered = true;
            }

            // The direct call covers the scene that is already loaded when the hook is added.
            // Later loads arrive through HandleSceneLoaded.
            TryCreateForScene(SceneManager.GetActiveScene());
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryCreateForScene(scene);
        }

        private static void TryCreateForScene(Scene scene)
        {
            // Only the arrival scene gets a controller, and only if none exists yet. If the direct
            // call and the sceneLoaded event both reach the same scene, just one controller is
            // made.
            if (scene.name != SceneName || FindFirstObjectByType<CapitalArrivalFlowController>() != null)
            {
                return;
            }

            GameObject owner = new GameObject("Capital_Arrival_Flow_Controller");
            // AddComponent runs Awake at once, which sets Active and subscribes to kill events.
            owner.AddComponent<CapitalArrivalFlowController>();
        }

        private void Awake()
        {
            // A second instance removes its whole object. Its OnDestroy then finds nothing to
            // restore and leaves Active alone.
            if (Active != null && Active != this)
            {
                Destroy(gameObject);
                return;
            }

            Active = this;
            // Makes sure a tracker object exists before subscribing to the static KillRegistered
            // event. Removing before adding keeps one subscription per instance.
            EnsureKillCreditTracker();
            KillCreditTracker.KillRegistered -= HandleKillRegistered;
            KillCreditTracker.KillRegistered += HandleKillRegistered;
        }

        private void Start()
        {
            // The coroutine runs to its first yield here, and that yield waits a frame. So the
            // encounter below is created before controls are disabled on the next frame.
            StartCoroutine(RunArrivalFlow());
            CreateFountainEncounter();
        }

        private void OnDestroy()
        {
            // Restoring here gives controls back to the player if the controller is destroyed
            // while a dialogue coroutine still has them disabled.
            KillCreditTracker.KillRegistered -= HandleKillRegistered;
            RestorePlayerControls();
            if (presenter != null)
            {
                presenter.DestroyUi();
            }
            if (Active == this)
            {
                Active = null;
            }
        }

        /// <summary>
        /// Holds only behaviours this controller itself turned off, so restoring never enables
        /// something that was already disabled elsewhere.
        /// </summary>
        private readonly System.Collections.Generic.List<MonoBehaviour> disabledPlayerBehaviours = new System.Collections.Generic.List<MonoBehaviour>(8);

        private IEnumerator RunArrivalFlow()
        {
            yield return null;
            DisablePlayerControls();

            // A new presenter is made for each dialogue and removed at its end. OnDestroy removes
            // its UI if the dialogue is cut short.
            presenter = gameObject.AddComponent<DorviNixDialoguePresenter>();
            presenter.Build();
            presenter.SetBlackAlpha(0f);
            presenter.SetDialogueAlpha(0f);
            presenter.SetDialogueFrameVisible(true);

            // This realtime wait is not stretched or stopped by Time.timeScale.
            yield return new WaitForSecondsRealtime(0.25f);
            yield return presenter.FadeDialogueTo(1f, 0.25f);
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                DialoguePortraitKey.HolyKing,
                "Святоликий Король",
                "У фонтана разверзлась печать. Срази Аббадона, Галахад.");
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Left,
                DialoguePortraitKey.HolyKing,
                "Галахад",
                "Я покончу с этим здесь.");
            yield return presenter.FadeDialogueTo(0f, 0.22f);
            // The UI is torn down, then the component is destroyed and the field cleared.
            // OnDestroy later sees null and does not tear the UI down twice.
            presenter.DestroyUi();
            Destroy(presenter);
            presenter = null;
            RestorePlayerControls();
        }

        private void CreateFountainEncounter()
        {
            if (GameObject.Find(EncounterRootName) != null)
            {
                return;
            }

            GameObject root = new GameObject(EncounterRootName);
            // If the demon prefab cannot be loaded, no demons appear, but Abbadon is still
            // created.
            GameObject demonPrefab = Resources.Load<GameObject>("Enemies/Demon_1_lvl");
            if (demonPrefab != null)
            {
                for (int i = 0; i < DemonSpawnPositions.Length; i++)
                {
                    // One demon per entry in DemonSpawnPositions, each parented to the encounter
                    // root. A 180 degree yaw faces it toward negative Z.
                    GameObject demon = Instantiate(demonPrefab,
                        DemonSpawnPositions[i],
                        Quaternion.Euler(0f, 180f, 0f),
                        root.transform);
                    // The index is formatted to two digits, so the first demon's name ends in _01
                    // and the second in _02.
                    demon.name = $"Демон_У_Фонтана_{i + 1:00}";
                    DemonAIController ai = demon.GetComponent<DemonAIController>();
                    if (ai != null)
                    {
                        // Enables the AI component whatever state the prefab stores it in.
                        ai.enabled = true;
                    }
                }
            }

            CreateAbbadon(root.transform);
        }

        private void CreateAbbadon(Transform parent)
        {
            GameObject prefab = Resources.Load<GameObject>("Enemies/Abbadon_Boss");
            // Falls back to a built capsule when the boss prefab cannot be loaded from Resources.
            GameObject boss = prefab != null
                ? Instantiate(prefab, AbbadonSpawnPosition, Quaternion.Euler(0f, 180f, 0f), parent)
                : CreateAbbadonFallback(parent);
            boss.name = "Король_Аббадон_У_Фонтана";

            // Makes sure the component exists, so the kill handler can identify the boss by
            // component as well as by name.
            if (boss.GetComponent<AbbadonBossController>() == null)
            {
                boss.AddComponent<AbbadonBossController>();
            }
        }

        private static GameObject CreateAbbadonFallback(Transform parent)
        {
            GameObject boss = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // Parented without keeping world position, then placed in world space so the parent's
            // transform does not shift the spawn point. The capsule's pivot is its middle, so it
            // is placed half its 3.8 height above the spawn point.
            boss.transform.SetParent(parent, false);
            boss.transform.position = AbbadonSpawnPosition + Vector3.up * 1.9f;
            boss.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            // The 1.15 X and Z scale makes the capsule's radius 0.5 × 1.15 = 0.575.
            boss.transform.localScale = new Vector3(1.15f, 1.9f, 1.15f);

            Renderer renderer = boss.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = CreateAbbadonFallbackMaterial();
            }

            // Capsule height 2 around the pivot matches the capsule mesh, so the controller's
            // bottom is the body's bottom.
            CharacterController controller = boss.AddComponent<CharacterController>();
            controller.center = Vector3.zero;
            controller.height = 2f;
            controller.radius = 0.5f;

            GameObject glowOwner = new GameObject("Abbadon_Red_Glow");
            glowOwner.transform.SetParent(boss.transform, false);
            // The local offset of 1.25 is scaled by the parent's 1.9, which puts the light about
            // 2.4 units above the body's center, roughly half a unit above its top.
            glowOwner.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            Light glow = glowOwner.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.05f, 0.02f, 1f);
            glow.intensity = 2.2f;
            glow.range = 6.5f;
            glow.shadows = LightShadows.None;

            boss.AddComponent<TargetableEnemy>();
            AudioSource audioSource = boss.AddComponent<AudioSource>();
            // A value of 0.85 makes the sound mostly 3D, with a little kept regardless of
            // distance.
            audioSource.spatialBlend = 0.85f;
            // Added after the scene load's settings pass, so the effects setting is applied here.
            audioSource.volume = DorviNixGameSettings.EffectsVolume01;
            return boss;
        }

        private static Material CreateAbbadonFallbackMaterial()
        {
            // URP's Lit shader is tried first and the built-in Standard shader second. The color
            // property is picked to match: _BaseColor for URP Lit, _Color for Standard.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            Material material = new Material(shader);
            material.name = "M_Abbadon_Fallback_Runtime";
            Color baseColor = new Color(0.24f, 0.012f, 0.008f, 1f);
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", baseColor);
            }
            else if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", baseColor);
            }

            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // The red channel of 1.2 goes above 1, which emission accepts as an HDR value.
                material.SetColor("_EmissionColor", new Color(1.2f, 0.02f, 0.01f, 1f));
            }

            return material;
        }

        private static void EnsureKillCreditTracker()
        {
            // Either a set Instance or any tracker in the scene is enough to skip creating one.
            if (KillCreditTracker.Instance != null || FindFirstObjectByType<KillCreditTracker>() != null)
            {
                return;
            }

            GameObject owner = new GameObject("KillCreditTracker");
            owner.AddComponent<KillCreditTracker>();
        }

        private void HandleKillRegistered(KillCreditOwner owner, GameObject victim, string reason)
        {
            if (endDialogueStarted || victim == null)
            {
                return;
            }

            // Abbadon is identified by its controller component or by either spelling of its name.
            // The demons' names contain neither, so their deaths are ignored.
            bool isAbbadon = victim.GetComponent<AbbadonBossController>() != null ||
                             victim.name.Contains("Аббадон") ||
                             victim.name.Contains("Abbadon");
            if (!isAbbadon)
            {
                return;
            }

            abbadonDefeated = true;
            // StartCoroutine runs the coroutine up to its first yield at once, so
            // endDialogueStarted is true before this handler returns.
            StartCoroutine(RunAbbadonDefeatedDialogue());
        }

        private IEnumerator RunAbbadonDefeatedDialogue()
        {
            endDialogueStarted = true;
            // A short realtime pause after the kill, before controls are taken and the dialogue
            // appears.
            yield return new WaitForSecondsRealtime(0.6f);
            DisablePlayerControls();

            presenter = gameObject.AddComponent<DorviNixDialoguePresenter>();
            presenter.Build();
            presenter.SetBlackAlpha(0f);
            presenter.SetDialogueAlpha(0f);
            presenter.SetDialogueFrameVisible(true);

            yield return presenter.FadeDialogueTo(1f, 0.25f);
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                DialoguePortraitKey.HolyKing,
                "Святоликий Король",
                "Наконец-то. Его трон пуст, а тело открыто свету.");
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                DialoguePortraitKey.HolyKing,
                "Святоликий Король",
                "Ты победил, мой верный клинок. Ты снял последнюю печать.");
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                DialoguePortraitKey.Abbadon,
                "Аббадон",
                "Победа, Галахад! Как сладко звучит твой праведный меч, когда он рубит мои цепи.");
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Left,
                DialoguePortraitKey.Abbadon,
                "Галахад",
                "Нет... я нёс свет, а стал рукой бездны.");
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                DialoguePortraitKey.Abbadon,
                "Аббадон",
                "Радуйся со мной. Город запомнит, что именно ты открыл мне врата.");
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Left,
                DialoguePortraitKey.Abbadon,
                "Галахад",
                "Святые небеса молчат. Значит, я остался один.");
            yield return presenter.FadeDialogueTo(0f, 0.25f);
            presenter.DestroyUi();
            Destroy(presenter);
            presenter = null;
            RestorePlayerControls();
        }

        private void DisablePlayerControls()
        {
            Transform player = FindPlayer();
            if (player == null)
            {
                return;
            }

            // Five player behaviours are switched off; any the player lacks are skipped by
            // DisableIfEnabled.
            DisableIfEnabled(player.GetComponent<PlayerMovementCameraRelative>());
            DisableIfEnabled(player.GetComponent<PlayerDash>());
            DisableIfEnabled(player.GetComponent<PlayerAttackController>());
            DisableIfEnabled(player.GetComponent<HolyDashSlashController>());
            DisableIfEnabled(player.GetComponent<PlayerTargetingController>());
        }

        private void DisableIfEnabled(MonoBehaviour behaviour)
        {
            // Skips missing, already disabled and already recorded behaviours, so calling
            // DisablePlayerControls twice still records each behaviour once.
            if (behaviour == null || !behaviour.enabled || disabledPlayerBehaviours.Contains(behaviour))
            {
                return;
            }

            behaviour.enabled = false;
            disabledPlayerBehaviours.Add(behaviour);
        }

        private void RestorePlayerControls()
        {
            for (int i = 0; i < disabledPlayerBehaviours.Count; i++)
            {
                MonoBehaviour behaviour = disabledPlayerBehaviours[i];
                // Destroyed behaviours compare equal to null in Unity and are skipped.
                if (behaviour != null)
                {
                    behaviour.enabled = true;
                }
            }

            // Clearing the list lets the next dialogue record its own set.
            disabledPlayerBehaviours.Clear();
        }

        private static Transform FindPlayer()
        {
            GameObject playerObject = null;
            try
            {
                // FindWithTag throws UnityException when the tag is not defined in the project,
                // and that case falls through to the name search.
                playerObject = GameObject.FindWithTag("Player");
            }
            catch (UnityException)
            {
                playerObject = null;
            }

            if (playerObject == null)
            {
                // Tries the Russian name first, then the English one. GameObject.Find only sees
                // active objects.
                playerObject = GameObject.Find("Галахад") ?? GameObject.Find("Galahad");
            }

            return playerObject != null ? playerObject.transform : null;
        }

        /// <summary>
        /// The boss spawn lies 5.65 units further along Z than this center. The demons are 3.05
        /// units nearer, each 4.8 units to one side of its X.
        /// </summary>
        private static readonly Vector3 FountainCenter = new Vector3(2f, 0f, 49.5f);
        private static readonly Vector3 AbbadonSpawnPosition = new Vector3(2f, 0.35f, 55.15f);
        private static readonly Vector3[] DemonSpawnPositions = new[]
        {
            new Vector3(-2.8f, 0.35f, 46.45f),
            new Vector3(6.8f, 0.35f, 46.45f)
        };

        /// <summary>World position above the fountain, used as a marker center.</summary>
        public Vector3 FountainMarkerPosition => FountainCenter + Vector3.up * 2.6f;

        /// <summary>
        /// True once a kill of Abbadon has been recognized, and it stays true for this instance's
        /// lifetime.
        /// </summary>
        public bool AbbadonDefeated => abbadonDefeated;
    }
}
