/*
 * Spawns itself whenever the scene named PrototypeCombat loads and runs a one-shot scripted intro.
 * It fades in from black, moves the player to a fixed spawn, and switches off gameplay components.
 * It holds the character's Animator on the first frame of a wake-up clip through a PlayableGraph,
 * waits for a center action prompt, plays the clip, then runs a scripted dialogue with choices
 * through DorviNixDialoguePresenter. Static load-time hooks create the component, and a single
 * coroutine started in Start drives every step in order. Skipping is checked between the main
 * steps and leads to a shorter teardown. The disabled-behaviour list, the wake graph and the
 * cursor override are each undone by guarded methods, so the normal ending and OnDestroy can both
 * run them without harm.
 */
using System.Collections;
using System.Collections.Generic;
using DorviNix.CameraRig;
using DorviNix.Player;
using DorviNix.UI;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;

namespace DorviNix.Dialogue
{
    public sealed class OpeningSceneDialogueController : MonoBehaviour
    {
        /// <summary>
        /// The intro is only created for a scene whose name matches exactly.
        /// </summary>
        private const string OpeningSceneName = "PrototypeCombat";
        private const string WakeClipName = "Galahad_Wake_Up";
        private const string WakeClipEditorPath = "Assets/Art/Galahad/Animations/Galahad_Wake_Up.fbx";
        /// <summary>
        /// This is a Resources-relative path. LoadWakeClip loads every AnimationClip stored under
        /// it.
        /// </summary>
        private const string WakeClipResourcesPath = "Dialogue/Galahad_Wake_Up";
        private const float OpeningPlayerYaw = 180f;

        private static readonly Vector3 OpeningPlayerSpawn = new Vector3(16f, 0f, 44.5f);
        /// <summary>
        /// Records that HandleSceneLoaded is subscribed, so repeated AfterSceneLoad runs do not
        /// subscribe it again.
        /// </summary>
        private static bool sceneHookRegistered;

        /// <summary>
        /// Keeps each switched-off behaviour together with its earlier enabled flag, so
        /// RestoreGameplay puts back what was there instead of enabling everything.
        /// </summary>
        private readonly List<BehaviourState> disabledBehaviours = new List<BehaviourState>();

        private DorviNixDialoguePresenter presenter;
        private PlayableGraph wakeGraph;
        private AnimationClipPlayable wakePlayable;
        private AnimationClip wakeClip;
        private Animator galahadAnimator;
        private bool introRunning;
        private bool gameplayRestored;
        private bool wakePlayableReady;
        private bool cursorOverrideActive;

        /// <summary>
        /// Goes true when the sequence starts and false in FinishOpeningSequence and OnDestroy, so
        /// other code can query whether the intro is still active.
        /// </summary>
        public static bool IsOpeningSequenceRunning { get; private set; }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads in each play session. Clearing
        /// the event and flags here stops a leftover subscription or stale true value from an
        /// earlier run in the same domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            sceneHookRegistered = false;
            IsOpeningSequenceRunning = false;
        }

        /// <summary>
        /// AfterSceneLoad runs once the first scene is already loaded, so that scene is checked
        /// directly. Later loads reach TryCreateForScene through the sceneLoaded event.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterSceneHook()
        {
            if (!sceneHookRegistered)
            {
                // Removing the handler before adding it leaves exactly one subscription, even if
                // one already existed.
                SceneManager.sceneLoaded -= HandleSceneLoaded;
                SceneManager.sceneLoaded += HandleSceneLoaded;
                sceneHookRegistered = true;
            }

            TryCreateForScene(SceneManager.GetActiveScene());
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryCreateForScene(scene);
        }

        /// <summary>
        /// Leaves scenes with other names alone. If a controller is already present it also does
        /// nothing, so at most one intro is created from here.
        /// </summary>
        private static void TryCreateForScene(Scene scene)
        {
            if (scene.name != OpeningSceneName)
            {
                return;
            }

            if (Object.FindFirstObjectByType<OpeningSceneDialogueController>() != null)
            {
                return;
            }

            // The new object only carries this component. Its Start starts the sequence on the
            // next update.
            GameObject controllerObject = new GameObject("OpeningSceneDialogueController");
            controllerObject.AddComponent<OpeningSceneDialogueController>();
        }

        private void Start()
        {
            StartCoroutine(RunOpeningSequence());
        }

        /// <summary>
        /// LateUpdate runs after every Update, so re-applying the visible, unlocked cursor here
        /// overrides any cursor change made earlier in the frame, for as long as the intro runs.
        /// </summary>
        private void LateUpdate()
        {
            if (!introRunning)
            {
                return;
            }

            EnableCursorOverride();
        }

        /// <summary>
        /// Handles destruction from any path, such as a scene unload partway through the intro.
        /// DestroyWakeGraph, RestoreGameplay and ClearCursorOverride each check their own state, so
        /// calling them after the normal ending does nothing more.
        /// </summary>
        private void OnDestroy()
        {
            DestroyWakeGraph();
            RestoreGameplay();
            IsOpeningSequenceRunning = false;
            ClearCursorOverride();
        }

        private IEnumerator RunOpeningSequence()
        {
            introRunning = true;
            IsOpeningSequenceRunning = true;
            EnableCursorOverride();

            // The presenter sits on this same object, so Destroy(gameObject) at the end removes it
            // too.
            presenter = gameObject.AddComponent<DorviNixDialoguePresenter>();
            presenter.Build();
            // The screen starts fully black, so the teleport, the camera snap and the pose hold
            // below happen out of view.
            presenter.SetBlackAlpha(1f);
            presenter.SetDialogueAlpha(0f);

            // Waiting one frame lets the objects already in the scene finish their own Start
            // before they are moved or disabled.
            yield return null;
            PlacePlayerForOpening();
            SnapIntroCameraToPlayer();
            DisableGameplay();
            PrepareWakeUpAnimationAtStartPose();

            // All waits use real time, so Time.timeScale changes do not stretch or freeze the
            // intro.
            yield return new WaitForSecondsRealtime(0.25f);
            yield return presenter.FadeBlackTo(0f, 2.2f);
            yield return new WaitForSecondsRealtime(0.35f);

            // The frame is hidden for the single centered prompt and shown again before the spoken
            // lines.
            presenter.SetDialogueFrameVisible(false);
            yield return presenter.FadeDialogueTo(1f, 0.28f);
            yield return presenter.ShowCenterAction("Встать");
            // Skipping is only checked after each awaited step, so a skip request during a step is
            // acted on once that step returns.
            if (SkipRequested())
            {
                yield return FinishOpeningAfterSkip();
                yield break;
            }

            yield return presenter.FadeDialogueTo(0f, 0.18f);
            StartWakeUpAnimation();
            yield return WaitForWakeUpAnimation();
            if (SkipRequested())
            {
                yield return FinishOpeningAfterSkip();
                yield break;
            }

            presenter.SetDialogueFrameVisible(true);
            yield return presenter.FadeDialogueTo(1f, 0.45f);
            yield return RunOpeningDialogue();
            if (SkipRequested())
            {
                yield return FinishOpeningAfterSkip();
                yield break;
            }

            yield return presenter.FadeDialogueTo(0f, 0.35f);

            // FinishOpeningSequence destroys the wake graph first. The Animator is then driven by
            // its own controller again and can cross-fade to the Galahad_Idle state.
            FinishOpeningSequence();
            if (galahadAnimator != null)
            {
                galahadAnimator.CrossFadeInFixedTime("Galahad_Idle", 0.16f);
            }

            if (presenter != null)
            {
                presenter.DestroyUi();
            }

            ClearCursorOverride();
            // Destroying the object also fires OnDestroy, whose steps are already done at this
            // point.
            Destroy(gameObject);
        }

        /// <summary>
        /// Does nothing if no player root is found. Otherwise it teleports the player to
        /// OpeningPlayerSpawn facing yaw 180.
        /// </summary>
        private void PlacePlayerForOpening()
        {
            Transform playerRoot = FindPlayerRoot();
            if (playerRoot == null)
            {
                return;
            }

            // An enabled CharacterController can override a direct transform change, so it is
            // switched off for the move. Afterwards its earlier state is restored, which may be
            // off, rather than forcing it on.
            CharacterController controller = playerRoot.GetComponent<CharacterController>();
            bool controllerWasEnabled = controller != null && controller.enabled;
            if (controller != null)
            {
                controller.enabled = false;
            }

            playerRoot.SetPositionAndRotation(OpeningPlayerSpawn, Quaternion.Euler(0f, OpeningPlayerYaw, 0f));

            if (controller != null)
            {
                controller.enabled = controllerWasEnabled;
            }

            // Clears any motion left over from before the teleport.
            PlayerMovementCameraRelative movement = playerRoot.GetComponent<PlayerMovementCameraRelative>();
            if (movement != null)
            {
                movement.ResetMotionState();
            }
        }

        /// <summary>
        /// Moves the camera straight onto the repositioned player, so it does not travel from its
        /// old spot once the black fades.
        /// </summary>
        private void SnapIntroCameraToPlayer()
        {
            TopDownCameraController cameraController = Object.FindFirstObjectByType<TopDownCameraController>();
            if (cameraController != null)
            {
                cameraController.SnapToTarget();
            }
        }

        /// <summary>
        /// Fixed script. The choices only change which reply Galahad speaks, never the lines that
        /// follow. Skip is not checked inside this method; the caller checks it afterwards.
        /// </summary>
        private IEnumerator RunOpeningDialogue()
        {
            DialoguePortraitKey voice = DialoguePortraitKey.Voice;
            DialoguePortraitKey king = DialoguePortraitKey.HolyKing;

            yield return presenter.ShowLine(DialogueSpeakerSide.Right, voice, "Голос в голове", "Очнись... Очнись же!");
            yield return presenter.ShowLine(DialogueSpeakerSide.Right, voice, "Голос в голове", "Ты проснулся? Ты-ты слышишь меня?!");
            yield return ShowChoiceThenGalahad(
                voice,
                new[] { "Кто ты?", "Где я?" },
                new[]
                {
                    "Что?.. Кто это? У меня в голове?",
                    "Где я?.. Что происходит? Почему я слышу тебя в голове?"
                });
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                king,
                "Святоликий Король",
                "Наконец-то! Это я - Святоликий Король, твой повелитель!");
            yield return ShowChoiceThenGalahad(
                king,
                new[] { "Я не помню..." },
                new[]
                {
                    "Повелитель? Я не помню... Что случилось? Где я? И что важнее... кто я?!"
                });
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                king,
                "Святоликий Король",
                "Скорее всего, это побочный эффект от воскрешения. Ты - Галахад. Командир святых рыцарей. Король демонов Аббадон убил тебя, но мне удалось в последний момент воскресить тебя и отправить в самую дальнюю часть королевства.");
            yield return ShowChoiceThenGalahad(
                king,
                new[] { "Элейн... она жива?" },
                new[] { "Я... Галахад? Кажется... я вспоминаю... Моя жена... Элейн... Она жива?!" });
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                king,
                "Святоликий Король",
                "Да. Она в столице. В руках у короля демонов Аббадона. Как и все мои верноподданные. Как и... я.");
            yield return ShowChoiceThenGalahad(
                king,
                new[] { "Как Аббадон сделал это?" },
                new[] { "Но как? Как этому гнусному демону удалось всё это? Я ничего не помню..." });
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                king,
                "Святоликий Король",
                "Это уже не важно. Мои силы запечатали. Моё тело горит в вечном огне и не может восстановиться.");
            yield return ShowChoiceThenGalahad(
                king,
                new[] { "Я скоро буду." },
                new[] { "Я скоро буду, мой повелитель. Дождитесь!" });
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                king,
                "Святоликий Король",
                "Я бессмертный Святоликий Король. Я могу ждать тебя вечно. Но твоя жена - обычный человек. Думаю, она не выдержит пытки короля демонов.");
            yield return presenter.ShowLine(
                DialogueSpeakerSide.Right,
                king,
                "Святоликий Король",
                "Ты очнулся в деревушке на границе с королевством демонов. Разберись с демонами, которые захватили эту деревню, и спеши в столицу.");
        }

        /// <summary>
        /// selected starts at 0 and is set by the presenter's callback. An index outside
        /// galahadReplies falls back to the first reply. With two replies, index 1 shows the
        /// second, while index 5 or -1 shows the first.
        /// </summary>
        private IEnumerator ShowChoiceThenGalahad(
            DialoguePortraitKey rightPortrait,
            IReadOnlyList<string> choices,
            IReadOnlyList<string> galahadReplies)
        {
            int selected = 0;
            yield return presenter.ShowChoices(rightPortrait, choices, choiceIndex => selected = choiceIndex);
            if (selected < 0 || selected >= galahadReplies.Count)
            {
                selected = 0;
            }

            yield return presenter.ShowLine(DialogueSpeakerSide.Left, rightPortrait, "Галахад", galahadReplies[selected]);
        }

        /// <summary>
        /// Reports false once the presenter is gone.
        /// </summary>
        private bool SkipRequested()
        {
            return presenter != null && presenter.SkipRequested;
        }

        /// <summary>
        /// Mirrors the normal ending with shorter fades: 0.12 s instead of 0.35 s, and an idle
        /// blend of 0.08 s instead of 0.16 s.
        /// </summary>
        private IEnumerator FinishOpeningAfterSkip()
        {
            presenter?.SetDialogueFrameVisible(false);
            if (presenter != null)
            {
                yield return presenter.FadeDialogueTo(0f, 0.12f);
            }

            FinishOpeningSequence();
            if (galahadAnimator != null)
            {
                galahadAnimator.CrossFadeInFixedTime("Galahad_Idle", 0.08f);
            }

            if (presenter != null)
            {
                presenter.DestroyUi();
            }

            ClearCursorOverride();
            Destroy(gameObject);
        }

        /// <summary>
        /// Clearing introRunning stops LateUpdate from forcing the cursor, and clearing
        /// IsOpeningSequenceRunning tells other code the intro has ended, before gameplay is
        /// re-enabled.
        /// </summary>
        private void FinishOpeningSequence()
        {
            introRunning = false;
            IsOpeningSequenceRunning = false;
            DestroyWakeGraph();
            RestoreGameplay();
        }

        /// <summary>
        /// Components are looked up on the object that carries PlayerMovementCameraRelative, and
        /// the camera controller and HUD are also searched scene-wide. The HUD can come up from
        /// both lookups, and DisableBehaviour ignores the second one.
        /// </summary>
        private void DisableGameplay()
        {
            disabledBehaviours.Clear();

            PlayerMovementCameraRelative movement = Object.FindFirstObjectByType<PlayerMovementCameraRelative>();
            if (movement != null)
            {
                DisableBehaviour(movement.GetComponent<HolyDashSlashController>());
                DisableBehaviour(movement);
                DisableBehaviour(movement.GetComponent<PlayerDash>());
                DisableBehaviour(movement.GetComponent<PlayerAttackController>());
                DisableBehaviour(movement.GetComponent<PlayerTargetingController>());
                DisableBehaviour(movement.GetComponent<PlayerAnimationDriver>());
                DisableBehaviour(movement.GetComponent<ElixirOfLightController>());
                DisableBehaviour(movement.GetComponent<DorviNixHUD>());
            }

            DisableBehaviour(Object.FindFirstObjectByType<TopDownCameraController>());
            DisableBehaviour(Object.FindFirstObjectByType<DorviNixHUD>());
        }

        /// <summary>
        /// Skips null, this controller and the presenter. A behaviour that is already listed is not
        /// recorded again, so its first saved state, which is the real original, is not overwritten
        /// with false.
        /// </summary>
        private void DisableBehaviour(MonoBehaviour behaviour)
        {
            if (behaviour == null || behaviour == this || behaviour == presenter)
            {
                return;
            }

            for (int i = 0; i < disabledBehaviours.Count; i++)
            {
                if (disabledBehaviours[i].Behaviour == behaviour)
                {
                    return;
                }
            }

            disabledBehaviours.Add(new BehaviourState(behaviour, behaviour.enabled));
            behaviour.enabled = false;
        }

        /// <summary>
        /// Runs once per instance because of gameplayRestored. Behaviours destroyed in the meantime
        /// compare equal to null in Unity and are skipped.
        /// </summary>
        private void RestoreGameplay()
        {
            if (gameplayRestored)
            {
                return;
            }

            gameplayRestored = true;
            for (int i = 0; i < disabledBehaviours.Count; i++)
            {
                BehaviourState state = disabledBehaviours[i];
                if (state.Behaviour != null)
                {
                    state.Behaviour.enabled = state.WasEnabled;
                }
            }

            disabledBehaviours.Clear();
        }

        /// <summary>
        /// If the Animator or the clip is missing, it logs a warning and returns with
        /// wakePlayableReady still false, which makes StartWakeUpAnimation use its CrossFade
        /// fallback.
        /// </summary>
        private void PrepareWakeUpAnimationAtStartPose()
        {
            galahadAnimator = FindGalahadAnimator();
            if (galahadAnimator == null)
            {
                Debug.LogWarning("OpeningSceneDialogueController: Galahad Animator was not found for Wake_Up animation.");
                return;
            }

            wakeClip = LoadWakeClip();
            if (wakeClip == null)
            {
                Debug.LogWarning("OpeningSceneDialogueController: Galahad_Wake_Up clip was not found. Galahad cannot be held in the start pose.");
                return;
            }

            // Any earlier graph is destroyed before a new one is built.
            DestroyWakeGraph();
            wakeGraph = PlayableGraph.Create("DorviNix Opening Wake Up");
            // GameTime mode advances the graph with scaled game time.
            wakeGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            wakePlayable = AnimationClipPlayable.Create(wakeGraph, wakeClip);
            wakePlayable.SetApplyFootIK(true);
            // Time 0 with speed 0 holds the clip's first frame. Play followed by Evaluate(0)
            // applies that pose at once, before the fade shows the character.
            wakePlayable.SetTime(0.0);
            wakePlayable.SetSpeed(0.0);

            AnimationPlayableOutput output = AnimationPlayableOutput.Create(wakeGraph, "WakeUpOutput", galahadAnimator);
            output.SetSourcePlayable(wakePlayable);
            wakeGraph.Play();
            wakeGraph.Evaluate(0f);
            wakePlayableReady = true;
        }

        /// <summary>
        /// If the graph exists, the held clip is rewound and run at normal speed. Otherwise it
        /// cross-fades to an Animator state named like the clip, which only works if the controller
        /// has such a state.
        /// </summary>
        private void StartWakeUpAnimation()
        {
            if (wakePlayableReady && wakeGraph.IsValid())
            {
                wakePlayable.SetTime(0.0);
                wakePlayable.SetSpeed(1.0);
                wakeGraph.Play();
                return;
            }

            if (galahadAnimator != null)
            {
                galahadAnimator.CrossFadeInFixedTime(WakeClipName, 0.08f);
            }
        }

        /// <summary>
        /// Waits for the clip's length clamped between 0.8 s and 4.5 s, or 1.2 s when there is no
        /// clip. A 6 s clip waits 4.5 s, and a 0.5 s clip waits 0.8 s.
        /// </summary>
        private IEnumerator WaitForWakeUpAnimation()
        {
            float length = wakeClip != null ? wakeClip.length : 1.2f;
            yield return new WaitForSecondsRealtime(Mathf.Clamp(length, 0.8f, 4.5f));
        }

        /// <summary>
        /// Prefers an Animator under the player root. Otherwise it takes the first Animator found
        /// anywhere in the scene.
        /// </summary>
        private Animator FindGalahadAnimator()
        {
            Transform player = FindPlayerRoot();
            if (player != null)
            {
                Animator playerAnimator = player.GetComponentInChildren<Animator>();
                if (playerAnimator != null)
                {
                    return playerAnimator;
                }
            }

            return Object.FindFirstObjectByType<Animator>();
        }

        /// <summary>
        /// Tries three lookups in order: the object with PlayerMovementCameraRelative, then the
        /// object tagged Player, then an object named Galahad. It returns null if all three fail.
        /// </summary>
        private Transform FindPlayerRoot()
        {
            PlayerMovementCameraRelative movement = Object.FindFirstObjectByType<PlayerMovementCameraRelative>();
            if (movement != null)
            {
                return movement.transform;
            }

            GameObject taggedPlayer = GameObject.FindWithTag("Player");
            if (taggedPlayer != null)
            {
                return taggedPlayer.transform;
            }

            GameObject namedPlayer = GameObject.Find("Galahad");
            return namedPlayer != null ? namedPlayer.transform : null;
        }

        /// <summary>
        /// Prefers the clip whose name matches exactly, then the first clip loaded, then null when
        /// none are found.
        /// </summary>
        private AnimationClip LoadWakeClip()
        {
            AnimationClip[] clips = Resources.LoadAll<AnimationClip>(WakeClipResourcesPath);
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null && clips[i].name == WakeClipName)
                {
                    return clips[i];
                }
            }

            return clips.Length > 0 ? clips[0] : null;
        }

        /// <summary>
        /// A PlayableGraph that was never created is not valid, so calling this before
        /// PrepareWakeUpAnimationAtStartPose or more than once does no harm.
        /// </summary>
        private void DestroyWakeGraph()
        {
            if (wakeGraph.IsValid())
            {
                wakeGraph.Destroy();
            }

            wakePlayableReady = false;
        }

        /// <summary>
        /// GameplayCursorController is told only once per override. The Cursor settings themselves
        /// are re-applied on every call.
        /// </summary>
        private void EnableCursorOverride()
        {
            if (!cursorOverrideActive)
            {
                GameplayCursorController.SetDialogueCursorOverride(true);
                cursorOverrideActive = true;
            }

            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Releases the override only if this instance claimed it, so repeated calls make one
        /// SetDialogueCursorOverride(false) at most.
        /// </summary>
        private void ClearCursorOverride()
        {
            if (!cursorOverrideActive)
            {
                return;
            }

            cursorOverrideActive = false;
            GameplayCursorController.SetDialogueCursorOverride(false);
        }

        /// <summary>
        /// Pairs a behaviour with the enabled flag it had when DisableBehaviour switched it off.
        /// </summary>
        private readonly struct BehaviourState
        {
            public BehaviourState(MonoBehaviour behaviour, bool wasEnabled)
            {
                Behaviour = behaviour;
                WasEnabled = wasEnabled;
            }

            public MonoBehaviour Behaviour { get; }
            public bool WasEnabled { get; }
        }
    }
}
