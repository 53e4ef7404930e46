/*
 * Runs a village quest in one named scene: it counts demon kills credited to one owner, counts
 * destroyed altars, and plays a short paused dialogue once enough altars fall. Static hooks create
 * a single controller object whenever that scene loads. The controller subscribes to kill events
 * in Awake, and one frame after Start it resolves a demon prefab and either adopts altars already
 * in the scene or builds one at each fixed position. Altars report back through
 * NotifyAltarDestroyed, which recounts and starts the dialogue at most once. The dialogue disables
 * the player behaviours it finds enabled and re-enables exactly those, and OnDestroy does the
 * same.
 */
using System.Collections;
using System.Collections.Generic;
using DorviNix.Combat;
using DorviNix.Dialogue;
using DorviNix.Enemies;
using DorviNix.Player;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorviNix.World
{
    public sealed class VillageDemonQuestController : MonoBehaviour
    {
        private const string SceneName = "PrototypeCombat";
        /// <summary>
        /// DemonKills is clamped so it never goes past this value.
        /// </summary>
        private const int RequiredDemonKillsValue = 5;
        /// <summary>
        /// Matches the two entries in AltarPositions, so building every altar can meet the goal.
        /// </summary>
        private const int RequiredAltarsValue = 2;

        private static readonly Vector3 GatePosition = new Vector3(-8f, 0f, -25.6f);
        private static readonly Vector3[] AltarPositions =
        {
            new Vector3(-12.6f, 0f, 7.4f),
            new Vector3(15.8f, 0f, -6.8f)
        };

        /// <summary>
        /// Keeps repeated registration from adding the scene handler more than once.
        /// </summary>
        private static bool sceneHookRegistered;

        private readonly List<VillageDemonAltar> altars = new List<VillageDemonAltar>(RequiredAltarsValue);
        private readonly List<MonoBehaviour> disabledPlayerBehaviours = new List<MonoBehaviour>(8);
        private GameObject demonPrefab;
        private DorviNixDialoguePresenter presenter;
        private bool altarDialogueRunning;
        private bool altarDialogueShown;
        private float previousTimeScale = 1f;

        /// <summary>
        /// The single live controller; a second instance destroys itself in Awake.
        /// </summary>
        public static VillageDemonQuestController Active { get; private set; }

        public int RequiredDemonKills => RequiredDemonKillsValue;
        public int RequiredAltars => RequiredAltarsValue;
        public int DemonKills { get; private set; }
        public int DestroyedAltars { get; private set; }
        public Vector3 GateMarkerPosition => GatePosition + Vector3.up * 1.5f;
        public IReadOnlyList<VillageDemonAltar> Altars => altars;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            // SubsystemRegistration runs when play starts, before any scene loads, so the static
            // fields are cleared even when they survive between play sessions.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            sceneHookRegistered = false;
            Active = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterSceneHook()
        {
            if (!sceneHookRegistered)
            {
                // Removing the handler before adding it leaves at most one subscription.
                SceneManager.sceneLoaded -= HandleSceneLoaded;
                SceneManager.sceneLoaded += HandleSceneLoaded;
                sceneHookRegistered = true;
            }

            // Also checks the scene that is active now, besides the later loads caught by the
            // hook.
            TryCreateForScene(SceneManager.GetActiveScene());
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryCreateForScene(scene);
        }

        private static void TryCreateForScene(Scene scene)
        {
            // Needs the exact scene name and no existing controller, so loading the scene again
            // does not stack controllers.
            if (scene.name != SceneName || FindFirstObjectByType<VillageDemonQuestController>() != null)
                return;

            var controllerObject = new GameObject("Village_Demon_Quest_Controller");
            controllerObject.AddComponent<VillageDemonQuestController>();
        }

        private void Awake()
        {
            // The duplicate's OnDestroy still runs; removing a handler it never added does
            // nothing, and the Active check leaves the first controller in place.
            if (Active != null && Active != this)
            {
                Destroy(gameObject);
                return;
            }

            Active = this;
            EnsureKillCreditTracker();
            KillCreditTracker.KillRegistered += HandleKillRegistered;
        }

        private void Start()
        {
            StartCoroutine(InitializeRoutine());
        }

        private void OnDestroy()
        {
            KillCreditTracker.KillRegistered -= HandleKillRegistered;
            RestorePlayerControls();
            // If the controller goes away mid-dialogue, the saved time scale is put back here.
            if (altarDialogueRunning)
                Time.timeScale = previousTimeScale;
            if (presenter != null)
                presenter.DestroyUi();
            if (Active == this)
                Active = null;
        }

        public void NotifyAltarDestroyed(VillageDemonAltar altar)
        {
            // Recounts from the list, so repeated calls cannot overcount. Only altars given this
            // controller through Configure call in here.
            DestroyedAltars = 0;
            for (var i = 0; i < altars.Count; i++)
            {
                if (altars[i] != null && altars[i].IsDestroyed)
                    DestroyedAltars++;
            }

            if (DestroyedAltars >= RequiredAltarsValue && !altarDialogueShown)
                StartCoroutine(ShowAltarsDestroyedDialogue());
        }

        private IEnumerator InitializeRoutine()
        {
            // Defers the prefab lookup and the altar search by one frame.
            yield return null;

            demonPrefab = ResolveDemonPrefab();
            CreateAltarsIfNeeded();
        }

        private void HandleKillRegistered(KillCreditOwner owner, GameObject victim, string reason)
        {
            // Only kills credited to Галахад count, and none once the goal is reached.
            if (owner != KillCreditOwner.Галахад || DemonKills >= RequiredDemonKillsValue || victim == null)
                return;

            var demonAi = victim.GetComponent<DemonAIController>();
            var enemy = victim.GetComponent<TargetableEnemy>();
            // A victim counts when it has a DemonAIController, or when its TargetableEnemy's
            // display name contains the demon word.
            if (demonAi == null && (enemy == null || !enemy.DisplayName.Contains("Демон")))
                return;

            DemonKills = Mathf.Min(RequiredDemonKillsValue, DemonKills + 1);
        }

        private void CreateAltarsIfNeeded()
        {
            var existing = FindObjectsByType<VillageDemonAltar>(FindObjectsSortMode.None);
            // Adopted altars keep their own owner and prefab; Configure is never called on them.
            if (existing.Length > 0)
            {
                altars.Clear();
                for (var i = 0; i < existing.Length; i++)
                {
                    if (existing[i] != null)
                        altars.Add(existing[i]);
                }

                return;
            }

            altars.Clear();
            for (var i = 0; i < AltarPositions.Length; i++)
            {
                var altarObject = new GameObject($"Алтарь_Демонов_{i + 1:00}");
                altarObject.transform.position = AltarPositions[i];
                var altar = altarObject.AddComponent<VillageDemonAltar>();
                // AddComponent has already run the altar's Awake, so Configure arrives before the
                // altar's first spawn, which is at least 0.35 seconds away.
                altar.Configure(this, demonPrefab, i + 1);
                altars.Add(altar);
            }
        }

        private GameObject ResolveDemonPrefab()
        {
            // Resources comes first. Otherwise an active demon in the scene serves as the template
            // for clones, and null leaves each altar to try Resources itself.
            var resourcePrefab = Resources.Load<GameObject>("Enemies/Demon_1_lvl");
            if (resourcePrefab != null)
                return resourcePrefab;

            var demons = FindObjectsByType<DemonAIController>(FindObjectsSortMode.None);
            for (var i = 0; i < demons.Length; i++)
            {
                if (demons[i] != null && demons[i].gameObject.activeInHierarchy)
                    return demons[i].gameObject;
            }

            return null;
        }

        private IEnumerator ShowAltarsDestroyedDialogue()
        {
            // Set at once, so a second notification cannot start another run.
            altarDialogueShown = true;
            altarDialogueRunning = true;
            DisablePlayerControls();

            // The presenter is added only for this dialogue and removed afterwards.
            presenter = gameObject.AddComponent<DorviNixDialoguePresenter>();
            presenter.Build();
            presenter.SetBlackAlpha(0f);
            presenter.SetDialogueAlpha(0f);
            presenter.SetDialogueFrameVisible(true);
            yield return presenter.FadeDialogueTo(1f, 0.18f);
            // Paused only after the fade-in: the blow that broke the altar starts its hit stop
            // right after this coroutine's first step, and that hit stop gives time back as it ends.
            // Pausing with timeScale 0 means the fades and line display must run on unscaled time
            // to progress.
            previousTimeScale = Time.timeScale;
            Time.timeScale = 0f;

            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                DialoguePortraitKey.HolyKing,
                "Король",
                "Отлично! Алтари люд... Демонов разрушены! Быстрее спеши в столицу!");

            yield return presenter.FadeDialogueTo(0f, 0.18f);
            presenter.DestroyUi();
            Destroy(presenter);
            presenter = null;

            RestorePlayerControls();
            // Puts back the time scale saved at the pause.
            Time.timeScale = previousTimeScale;
            altarDialogueRunning = false;
        }

        private void DisablePlayerControls()
        {
            var player = FindPlayer();
            if (player == null)
                return;

            DisableIfEnabled(player.GetComponent<PlayerMovementCameraRelative>());
            DisableIfEnabled(player.GetComponent<PlayerDash>());
            DisableIfEnabled(player.GetComponent<PlayerAttackController>());
            DisableIfEnabled(player.GetComponent<HolyDashSlashController>());
            DisableIfEnabled(player.GetComponent<PlayerTargetingController>());
        }

        private void DisableIfEnabled(MonoBehaviour behaviour)
        {
            // Only behaviours this controller itself switched off are recorded, so ones that were
            // already off stay off after the restore; Contains keeps entries unique.
            if (behaviour == null || !behaviour.enabled || disabledPlayerBehaviours.Contains(behaviour))
                return;

            behaviour.enabled = false;
            disabledPlayerBehaviours.Add(behaviour);
        }

        private void RestorePlayerControls()
        {
            for (var i = 0; i < disabledPlayerBehaviours.Count; i++)
            {
                var behaviour = disabledPlayerBehaviours[i];
                if (behaviour != null)
                    behaviour.enabled = true;
            }

            disabledPlayerBehaviours.Clear();
        }

        internal static Transform FindPlayer()
        {
            GameObject playerObject = null;
            // FindWithTag throws UnityException when the tag is not defined; that case falls
            // through to the search by name.
            try
            {
                playerObject = GameObject.FindWithTag("Player");
            }
            catch (UnityException)
            {
                playerObject = null;
            }

            if (playerObject == null)
                playerObject = GameObject.Find("Галахад") ?? GameObject.Find("Galahad");

            return playerObject != null ? playerObject.transform : null;
        }

        private static void EnsureKillCreditTracker()
        {
            // Creates a tracker when none exists, so kill events have a source in the scene.
            if (KillCreditTracker.Instance != null || FindFirstObjectByType<KillCreditTracker>() != null)
                return;

            var trackerObject = new GameObject("KillCreditTracker");
            trackerObject.AddComponent<KillCreditTracker>();
        }
    }
}
