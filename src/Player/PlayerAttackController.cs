/*
 * Runs the player's melee attacks: left mouse starts the next normal combo attack and F starts a
 * finisher on a nearby enemy that can be finished. Each attack plays as a coroutine that turns the
 * hero and starts the animator state. It then fires swing sound, blade trails and VFX, and applies
 * the hit at the attack's hit moment. Normal hits damage each living enemy or altar inside a
 * camera-facing sector once per swing, while finishers snap to a paired pose and hit one chosen
 * target. StartAttack fills shared per-attack fields and FinishAttack clears them, so only one
 * attack runs at a time. Animation events can apply the hit or end the attack early, and clicks
 * made during an attack are buffered and chained.
 */
using System.Collections;
using System.Collections.Generic;
using DorviNix.Combat;
using DorviNix.Enemies;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DorviNix.Player
{
    /// <summary>
    /// The required CharacterController is also the Awake fallback for characterController, and
    /// SnapToPairedPose switches it off while it teleports the hero.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class PlayerAttackController : MonoBehaviour
    {
        /// <summary>
        /// If unassigned, Awake takes the first Animator in children. It drives state crossfades
        /// and trigger fallbacks, and supplies the humanoid right-hand bone when the rig is
        /// humanoid.
        /// </summary>
        [Header("Ссылки")]
        [SerializeField]
        [Tooltip("Animator Галахада.")]
        private Animator animator;

        /// <summary>
        /// Optional; this class only uses it through ?. to clear a target that a hit has just
        /// killed.
        /// </summary>
        [SerializeField]
        [Tooltip("Система выбора цели.")]
        private PlayerTargetingController targeting;

        /// <summary>
        /// Disabled for the instant of a paired-pose snap and re-enabled afterwards, but only if it
        /// was enabled before.
        /// </summary>
        [SerializeField]
        [Tooltip("CharacterController игрока.")]
        private CharacterController characterController;

        /// <summary>
        /// Falls back to Camera.main in Awake and again lazily whenever the attack direction is
        /// computed. The camera shake also looks here first for the camera controller.
        /// </summary>
        [SerializeField]
        [Tooltip("Камера, относительно которой Галахад бьёт вперёд в non-target бою.")]
        private Transform cameraTransform;

        /// <summary>
        /// Disabled when an attack coroutine starts and set enabled again in FinishAttack. Null
        /// entries and this component itself are skipped. Re-enabling turns on every listed entry,
        /// including one that was already disabled before the attack.
        /// </summary>
        [SerializeField]
        [Tooltip("Скрипты, которые отключаются на время постановочной атаки.")]
        private MonoBehaviour[] behavioursToDisableDuringAttack;

        /// <summary>
        /// Cycled in order by GetNextNormalAttack, which uses only the first
        /// availableNormalAttackCount entries after clamping. A null entry yields a null attack,
        /// and StartAttack ignores a null attack.
        /// </summary>
        [Header("Обычная атака")]
        [SerializeField]
        [Tooltip("Обычные удары на ЛКМ. Наносят урон, но не расчленяют.")]
        private AttackDefinition[] normalAttacks = new AttackDefinition[]
        {
            new AttackDefinition(),
            new AttackDefinition(),
            new AttackDefinition()
        };

        /// <summary>
        /// Awake can raise this through EnableConfiguredNormalCombo but never lowers it. On use it
        /// is clamped to between 1 and the array length, so a value above the length just means the
        /// whole array.
        /// </summary>
        [SerializeField]
        [Min(1)]
        [Tooltip("Сколько обычных ударов сейчас доступно. Пока есть одна анимация, оставь 1.")]
        private int availableNormalAttackCount = 1;

        /// <summary>
        /// When empty, ResolveSwordReferences searches the whole hierarchy under the player for an
        /// exact name match: Sword_Pos first, then Sword_Model. The parent and local pose it has
        /// when first found are cached and later used to restore it.
        /// </summary>
        [Header("Меч")]
        [SerializeField]
        [Tooltip("Transform меча или сокета меча. Если пусто, будет найден Sword_Pos.")]
        private Transform swordSocket;

        /// <summary>
        /// Defaults to the sword's original parent when left empty.
        /// </summary>
        [SerializeField]
        [Tooltip("Левая рука, куда меч возвращается после третьего удара.")]
        private Transform leftHandSocket;

        /// <summary>
        /// When empty, resolved from the humanoid RightHand bone first, then from several name
        /// lookups.
        /// </summary>
        [SerializeField]
        [Tooltip("Правая рука, куда меч переносится на Galahad_Attack_Normal_03.")]
        private Transform rightHandSocket;

        /// <summary>
        /// Counts as the vertical finisher only if IsValidDismemberFinisher passes with
        /// VerticalTopDown. Otherwise it is ignored and only the diagonal finisher can be chosen.
        /// </summary>
        [Header("Добивание")]
        [SerializeField]
        [Tooltip("Добивание на F. Сейчас это вертикальный удар сверху вниз с разрубом.")]
        private AttackDefinition finisherAttack = new AttackDefinition();

        /// <summary>
        /// The only gate for the diagonal finisher. If the serialized diagonal definition fails
        /// validation, a default built in code is used in its place.
        /// </summary>
        [SerializeField]
        [Tooltip("Использовать новое диагональное добивание справа-сверху налево-вниз, если оно есть в Animator.")]
        private bool useDiagonalRightLeftFinisher = true;

        /// <summary>
        /// Has an effect only when both the vertical and the diagonal finisher are valid; then each
        /// is picked with probability 0.5.
        /// </summary>
        [SerializeField]
        [Tooltip("Случайно выбирать добивание между вертикальным и диагональным.")]
        private bool randomizeFinisherAttack = true;

        /// <summary>
        /// Passes the same literal values, in the same sequence, as the named arguments in
        /// CreateDefaultDiagonalRightLeftFinisherAttack.
        /// </summary>
        [SerializeField]
        [Tooltip("Добивание диагональным ударом справа-сверху налево-вниз.")]
        private AttackDefinition diagonalRightLeftFinisherAttack = AttackDefinition.Create(
            PlayerAttackKind.DiagonalRightLeft,
            true,
            true,
            "Attack_DiagonalRightLeft",
            "Hit_DiagonalRightLeft",
            999f,
            false,
            true,
            1.55f,
            0.78f,
            105f,
            0.48f,
            0.16f,
            0.42f,
            1.18f,
            true,
            20f,
            "Galahad_Attack_DiagonalRightLeft");

        /// <summary>
        /// When false, Update neither starts nor buffers normal attacks from the mouse. The public
        /// StartNormalAttack still works.
        /// </summary>
        [Header("Ввод")]
        [SerializeField]
        [Tooltip("ЛКМ запускает обычную атаку.")]
        private bool leftMouseStartsNormalAttack = true;

        /// <summary>
        /// Checked only in Update; StartFinisherAttack ignores it.
        /// </summary>
        [SerializeField]
        [Tooltip("F запускает добивание, если цель ослаблена.")]
        private bool fStartsFinisher = true;

        /// <summary>
        /// When true, every OnGUI call asks IsFinisherAvailable, which scans all TargetableEnemy
        /// objects in the scene.
        /// </summary>
        [Header("Подсказка добивания")]
        [SerializeField]
        [Tooltip("Показывать временную подсказку F - Добить.")]
        private bool showFinisherPrompt = true;

        [SerializeField]
        [Tooltip("Текст подсказки добивания.")]
        private string finisherPromptText = "F - Добить";

        /// <summary>
        /// Fractions of the screen size for the centre of a 220 by 42 label, with y counted from
        /// the top as in IMGUI.
        /// </summary>
        [SerializeField]
        [Tooltip("Положение подсказки на экране.")]
        private Vector2 finisherPromptScreenPosition = new Vector2(0.5f, 0.72f);

        /// <summary>
        /// The finisher reach is the larger of this and the attack's HitDistance. For the diagonal
        /// default, max(1.55, 2.25) gives 2.25.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Радиус поиска оглушённого врага для добивания.")]
        private float nearbyFinisherSearchRadius = 2.25f;

        /// <summary>
        /// Also steers finisher eligibility, because CanUseFinisherOnTarget measures its angle from
        /// GetCameraRelativeAttackDirection. When false, both use the hero's own forward.
        /// </summary>
        [Header("Non-target бой")]
        [SerializeField]
        [Tooltip("Обычные удары не используют выбранную цель, а бьют сектором вперёд относительно камеры.")]
        private bool normalAttacksUseCameraDirection = true;

        /// <summary>
        /// The default ~0 includes every layer. Trigger colliders are excluded by the overlap query
        /// itself.
        /// </summary>
        [SerializeField]
        [Tooltip("Слои, по которым обычный удар ищет врагов в секторе.")]
        private LayerMask normalAttackHitMask = ~0;

        /// <summary>
        /// Measured against Time.unscaledTime, so time-scale changes do not stretch or shrink the
        /// window. Each new press during an attack restarts the window, and only one follow-up
        /// attack is stored.
        /// </summary>
        [SerializeField]
        [Range(0f, 0.4f)]
        [Tooltip("Сколько секунд хранится ЛКМ, нажатая во время текущего удара, чтобы продолжить комбо.")]
        private float inputBufferDuration = 0.22f;

        /// <summary>
        /// Passed to PlayOneShot as the volume scale for every combat clip.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Громкость звуков боя.")]
        private float combatAudioVolume = 0.82f;

        /// <summary>
        /// Both swing and hit VFX instances are destroyed this many seconds after spawning.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Сколько секунд живут временно созданные VFX.")]
        private float spawnedVfxLifetime = 2f;

        /// <summary>
        /// Applies only when swingVfxPrefab is set. The larger of this and swordTrailLeadTime
        /// decides when swing sound, trails and VFX all start.
        /// </summary>
        [SerializeField]
        [Range(0f, 0.25f)]
        [Tooltip("На сколько секунд раньше момента попадания появляется VFX взмаха.")]
        private float swingVfxLeadTime = 0.08f;

        [SerializeField]
        [Tooltip("Прикреплять VFX взмаха к мечу на короткое время, чтобы он шёл по лезвию.")]
        private bool parentSwingVfxToSword = true;

        /// <summary>
        /// Used as a local position under the anchor when the VFX is parented, and converted with
        /// TransformPoint when it is not.
        /// </summary>
        [SerializeField]
        [Tooltip("Локальное смещение VFX вдоль меча.")]
        private Vector3 swingVfxLocalOffset = new Vector3(0f, 0.02f, 0.42f);

        [SerializeField]
        [Tooltip("Локальный поворот VFX относительно меча.")]
        private Vector3 swingVfxLocalEuler = new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Filled lazily from the sword's children, or else from the player's children, inactive
        /// objects included.
        /// </summary>
        [SerializeField]
        [Tooltip("Короткие TrailRenderer-линии на лезвии меча.")]
        private SwordBladeTrailController swordTrailController;

        [SerializeField]
        [Range(0f, 0.25f)]
        [Tooltip("На сколько секунд раньше момента попадания включаются трейлы лезвия.")]
        private float swordTrailLeadTime = 0.03f;

        /// <summary>
        /// Passed to the trail controller's Play. FinishAttack calls Stop regardless of how much of
        /// this time is left.
        /// </summary>
        [SerializeField]
        [Min(0.02f)]
        [Tooltip("Сколько секунд трейлы лезвия испускаются во время атаки.")]
        private float swordTrailEmitDuration = 0.18f;

        [Header("Гизмо")]
        [SerializeField]
        [Tooltip("Показывать в Scene View зоны ударов Галахада.")]
        private bool showAttackGizmos = true;

        [SerializeField]
        [Tooltip("Цвет гизмо обычного удара.")]
        private Color normalAttackGizmoColor = new Color(1f, 0.82f, 0.08f, 0.45f);

        [SerializeField]
        [Tooltip("Цвет гизмо добивания.")]
        private Color finisherAttackGizmoColor = new Color(0.9f, 0.05f, 0.05f, 0.55f);

        /// <summary>
        /// Also the fallback origin height in GetAttackOrigin when there is neither an active
        /// attack nor a usable normal attack.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Высота отрисовки гизмо ударов над землёй.")]
        private float attackGizmoHeight = 0.95f;

        /// <summary>
        /// If this stays null after the Awake lookup, PlayRandomClip returns at once and no combat
        /// sound plays.
        /// </summary>
        [Header("FX боя")]
        [SerializeField]
        [Tooltip("AudioSource для звуков ударов. Если пусто, будет найден на игроке.")]
        private AudioSource combatAudioSource;

        [SerializeField]
        [Tooltip("Звуки взмаха меча.")]
        private AudioClip[] swingClips;

        [SerializeField]
        [Tooltip("Звуки попадания.")]
        private AudioClip[] hitClips;

        [SerializeField]
        [Tooltip("Звуки добивания.")]
        private AudioClip[] finisherHitClips;

        /// <summary>
        /// When still empty after autofill, this becomes the same array as swingClips.
        /// </summary>
        [SerializeField]
        [Tooltip("Звуки промаха.")]
        private AudioClip[] missClips;

        [SerializeField]
        [Tooltip("VFX взмаха меча.")]
        private GameObject swingVfxPrefab;

        [SerializeField]
        [Tooltip("VFX попадания.")]
        private GameObject hitVfxPrefab;

        /// <summary>
        /// Defaults to swordSocket in ResolveSwordReferences, so it stays empty only when no sword
        /// was found.
        /// </summary>
        [SerializeField]
        [Tooltip("Точка для VFX взмаха. Если пусто, используется меч.")]
        private Transform swingVfxAnchor;

        /// <summary>
        /// Unscaled-time deadline for a buffered click, where -1 means nothing is buffered. It is
        /// cleared when consumed, when a finisher starts and while the holy dash slash blocks
        /// input.
        /// </summary>
        private float bufferedNormalAttackUntil = -1f;
        /// <summary>
        /// Doubles as the busy flag behind IsAttacking, and it is set back to null only in
        /// FinishAttack.
        /// </summary>
        private Coroutine attackRoutine;
        private AttackDefinition activeAttack;
        private TargetableEnemy activeTarget;
        private Vector3 activeAttackDirection;
        /// <summary>
        /// For normal attacks StartAttack always sets this true. For finishers it records whether
        /// the target passed CanUseFinisherOnTarget when the attack began.
        /// </summary>
        private bool activeAttackCanHit;
        /// <summary>
        /// Guards ApplyActiveHit so the animation event and the coroutine timer cannot both apply
        /// the same swing.
        /// </summary>
        private bool hitApplied;
        /// <summary>
        /// Makes the shared sound, hit stop and camera shake play once per swing, even when the
        /// sector hits several enemies.
        /// </summary>
        private bool hitFeedbackApplied;
        /// <summary>
        /// The non-allocating overlap fills at most 48 entries, so colliders beyond that in one
        /// query are not seen.
        /// </summary>
        private readonly Collider[] normalAttackOverlapBuffer = new Collider[48];
        /// <summary>
        /// Instance ids of enemies and altars already damaged this swing. One enemy with several
        /// colliders would otherwise be hit once per collider.
        /// </summary>
        private readonly HashSet<int> hitEnemyIds = new HashSet<int>();
        private int nextNormalAttackIndex;
        /// <summary>
        /// Built once on first need and then reused when the serialized diagonal definition is
        /// invalid.
        /// </summary>
        private AttackDefinition runtimeDiagonalRightLeftFinisherAttack;
        /// <summary>
        /// Fetched lazily with GetComponent; while no such component exists the lookup is repeated
        /// on every call.
        /// </summary>
        private HolyDashSlashController holyDashSlash;
        /// <summary>
        /// Snapshot of the sword's first parent and local pose, taken once by
        /// ResolveSwordReferences and applied by RestoreSwordToLeftHand.
        /// </summary>
        private Transform originalSwordParent;
        private Vector3 originalSwordLocalPosition;
        private Quaternion originalSwordLocalRotation;
        private Vector3 originalSwordLocalScale;
        /// <summary>
        /// Set only when TryAttachSwordToRightHand actually reparents the sword. It makes
        /// RestoreSwordToLeftHand a no-op otherwise, so calling it twice is harmless.
        /// </summary>
        private bool swordAttachedToRightHand;

        public bool IsAttacking => attackRoutine != null;

        /// <summary>
        /// Fills missing references from the player, then audio, then sword references. The sword
        /// lookup comes after the animator because the right-hand search asks the animator for the
        /// humanoid bone.
        /// </summary>
        private void Awake()
        {
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            if (targeting == null)
            {
                targeting = GetComponent<PlayerTargetingController>();
            }

            if (characterController == null)
            {
                characterController = GetComponent<CharacterController>();
            }

            if (cameraTransform == null && Camera.main != null)
            {
                cameraTransform = Camera.main.transform;
            }

            if (combatAudioSource == null)
            {
                combatAudioSource = GetComponent<AudioSource>();
            }

            AutofillAudioClipsFromCatalog();
            ResolveSwordReferences();
            // Runs last so the combo length reflects the serialized normalAttacks array.
            EnableConfiguredNormalCombo();
        }

        /// <summary>
        /// Input priority each frame: a holy dash slash block wins and drops any buffer; during an
        /// attack, clicks are only buffered. When idle, a click starts a normal attack and returns,
        /// so an F press in the same frame is ignored. Only after that is F tried as a finisher.
        /// </summary>
        private void Update()
        {
            if (IsHolyDashSlashBlockingInput())
            {
                bufferedNormalAttackUntil = -1f;
                return;
            }

            if (IsAttacking)
            {
                if (leftMouseStartsNormalAttack && WasNormalAttackPressed())
                {
                    // Restarts the buffer window from this press rather than extending it.
                    bufferedNormalAttackUntil = Time.unscaledTime + inputBufferDuration;
                }

                return;
            }

            if (leftMouseStartsNormalAttack && WasNormalAttackPressed())
            {
                StartAttack(GetNextNormalAttack());
                return;
            }

            var keyboard = Keyboard.current;
            if (fStartsFinisher &&
                keyboard != null &&
                keyboard.fKey.wasPressedThisFrame &&
                TryChooseFinisherAttackAndTarget(out var finisher, out var finisherTarget))
            {
                StartAttack(finisher, finisherTarget);
            }
        }

        /// <summary>
        /// True only when a HolyDashSlashController exists on this object and reports
        /// BlocksNormalAttackInput.
        /// </summary>
        private bool IsHolyDashSlashBlockingInput()
        {
            if (holyDashSlash == null)
            {
                holyDashSlash = GetComponent<HolyDashSlashController>();
            }

            return holyDashSlash != null && holyDashSlash.BlocksNormalAttackInput;
        }

        /// <summary>
        /// Shows the prompt only when idle and some enemy qualifies for either finisher.
        /// </summary>
        private void OnGUI()
        {
            if (!showFinisherPrompt || !IsFinisherAvailable())
            {
                return;
            }

            // Centres the label on the configured fraction. For example, a 1920 by 1080 screen
            // with (0.5, 0.72) gives x = 960 - 110 = 850 and y = 777.6 - 21 = 756.6.
            var x = Screen.width * finisherPromptScreenPosition.x - 110f;
            var y = Screen.height * finisherPromptScreenPosition.y - 21f;
            GUI.Label(new Rect(x, y, 220f, 42f), finisherPromptText);
        }

        /// <summary>
        /// Public entry that bypasses the mouse flag and the buffer. StartAttack ignores it while
        /// an attack is already running.
        /// </summary>
        public void StartNormalAttack()
        {
            if (IsHolyDashSlashBlockingInput())
            {
                return;
            }

            StartAttack(GetNextNormalAttack());
        }

        /// <summary>
        /// Public entry for the finisher that ignores fStartsFinisher but respects the holy dash
        /// block and the target search.
        /// </summary>
        public void StartFinisherAttack()
        {
            if (IsHolyDashSlashBlockingInput())
            {
                return;
            }

            if (TryChooseFinisherAttackAndTarget(out var finisher, out var target))
            {
                StartAttack(finisher, target);
            }
        }

        /// <summary>
        /// Lets the animation time the hit. Because of the hitApplied guard, the coroutine timer
        /// will not apply it again. Outside an attack it only sets hitApplied, which the next
        /// StartAttack resets.
        /// </summary>
        public void AnimationEvent_ApplyAttackHit()
        {
            ApplyActiveHit();
        }

        /// <summary>
        /// Ends the attack early, skipping the rest of the coroutine and its recovery time;
        /// FinishAttack restores the sword anyway. A buffered click can then chain straight away.
        /// Does nothing when idle.
        /// </summary>
        public void AnimationEvent_EndAttack()
        {
            if (attackRoutine != null)
            {
                StopCoroutine(attackRoutine);
                FinishAttack();
                TryStartBufferedNormalAttack();
            }
        }

        private void StartAttack(AttackDefinition attack)
        {
            StartAttack(attack, null);
        }

        /// <summary>
        /// Refuses a null attack or a second attack while one runs. Finisher-type attacks also need
        /// a target that passes CanUseFinisherOnTarget. A given target is checked too, so a stale
        /// or out-of-range forced target cancels the start.
        /// </summary>
        private void StartAttack(AttackDefinition attack, TargetableEnemy forcedTarget)
        {
            if (attack == null || IsAttacking)
            {
                return;
            }

            var requiresFinisherTarget = attack.FinisherAttack || attack.RequiresFinisherReadyTarget;
            // A forced target takes precedence, and otherwise the nearest qualifying enemy is
            // used. Attacks that need no finisher target get a null target from every caller here.
            var target = requiresFinisherTarget
                ? forcedTarget ?? FindFinisherTarget(attack)
                : forcedTarget;

            var canHit = requiresFinisherTarget
                ? CanUseFinisherOnTarget(attack, target)
                : true;

            if (requiresFinisherTarget && !canHit)
            {
                return;
            }

            activeAttack = attack;
            activeTarget = target;
            activeAttackCanHit = canHit;
            // Finishers aim at their target. Normal attacks lock in the camera-relative direction
            // at start, and that direction stays fixed for the rest of the swing.
            activeAttackDirection = requiresFinisherTarget && target != null
                ? GetDirectionToTarget(target)
                : GetCameraRelativeAttackDirection();
            // Per-swing flags and the hit id set are reset before the coroutine starts, so effects
            // from the previous swing cannot suppress this one.
            hitApplied = false;
            hitFeedbackApplied = false;
            hitEnemyIds.Clear();

            // Drops any pending buffered click so it cannot chain off this finisher. Clicks made
            // during the finisher are still buffered by Update.
            if (requiresFinisherTarget)
            {
                bufferedNormalAttackUntil = -1f;
            }

            attackRoutine = StartCoroutine(AttackRoutine());
        }

        /// <summary>
        /// Returns the current slot and advances the index modulo the usable count. For example,
        /// with three entries and a count of 2, successive calls return entries 0, 1, 0, 1. Nothing
        /// in this class resets the index, so the cycle resumes where it left off even after a
        /// pause.
        /// </summary>
        private AttackDefinition GetNextNormalAttack()
        {
            if (normalAttacks == null || normalAttacks.Length == 0)
            {
                return null;
            }

            var attackCount = Mathf.Clamp(availableNormalAttackCount, 1, normalAttacks.Length);
            var attack = normalAttacks[nextNormalAttackIndex % attackCount];
            nextNormalAttackIndex = (nextNormalAttackIndex + 1) % attackCount;
            return attack;
        }

        /// <summary>
        /// Phases of one attack: lock out listed behaviours, optionally move the sword, pose or
        /// turn the hero, start the animation, then tick until the duration ends. Swing effects
        /// fire at the lead time and the hit at the hit moment. Cleanup and buffered chaining come
        /// last.
        /// </summary>
        private IEnumerator AttackRoutine()
        {
            SetAttackBehavioursEnabled(false);
            var swordWasMovedForAttack = TryAttachSwordToRightHand(activeAttack);

            // Finishers always reach this branch with a target, because StartAttack rejects them
            // otherwise. Normal attacks have no target and just snap their facing to the locked
            // direction.
            if (activeAttackCanHit && activeTarget != null)
            {
                SnapToPairedPose(activeAttack, activeTarget);
                activeTarget.BeginPairedReaction(activeAttack, transform);
            }
            else
            {
                FaceDirection(activeAttackDirection, true);
            }

            PlayAttackAnimation(activeAttack);

            var timer = 0f;
            var windupDuration = Mathf.Max(0f, activeAttack.HitMoment);
            // The active phase is clamped to at least 0.02 s, so it adds to the duration floor
            // even when it is configured as zero.
            var activeDuration = Mathf.Max(0.02f, activeAttack.ActiveDuration);
            var recoveryDuration = Mathf.Max(0f, activeAttack.RecoveryDuration);
            // Length never drops below the sum of its phases: with hit moment 0.48, active 0.16,
            // recovery 0.42 and a total of 1.18, the loop runs 1.18 s, since 0.48 + 0.16 + 0.42 =
            // 1.06 is shorter.
            var duration = Mathf.Max(activeAttack.TotalDuration, windupDuration + activeDuration + recoveryDuration);
            // With a swing prefab set, trail lead 0.03 and swing lead 0.08, the lead is 0.08. A
            // hit moment of 0.48 then starts the effects at 0.40 s; with no prefab they start at
            // 0.45 s.
            var vfxLeadTime = swingVfxPrefab != null
                ? Mathf.Max(swordTrailLeadTime, swingVfxLeadTime)
                : swordTrailLeadTime;
            // A lead longer than the wind-up clamps to 0, so the effects fire on the first tick.
            var swingVfxTime = Mathf.Max(0f, windupDuration - vfxLeadTime);
            var swingVfxSpawned = false;

            // Checks run before timer advances, so the first tick sees 0. The hit lands on the
            // first tick at or after the wind-up, which can be up to one frame late.
            while (timer < duration)
            {
                FaceAttackDirectionDuringAttack();

                if (!swingVfxSpawned && timer >= swingVfxTime)
                {
                    swingVfxSpawned = true;
                    PlayRandomClip(swingClips);
                    PlaySwordBladeTrails();
                    SpawnSwingVfx();
                }

                if (!hitApplied && timer >= windupDuration)
                {
                    ApplyActiveHit();
                }

                // Uses scaled deltaTime, so any change to Time.timeScale, such as a hit stop, also
                // lengthens the attack.
                timer += Time.deltaTime;
                yield return null;
            }

            // FinishAttack restores the sword as well. The swordAttachedToRightHand flag turns the
            // second restore into a no-op.
            if (swordWasMovedForAttack)
            {
                RestoreSwordToLeftHand();
            }

            FinishAttack();
            // Runs after FinishAttack has cleared attackRoutine; otherwise StartAttack would
            // refuse the chained attack as busy.
            TryStartBufferedNormalAttack();
        }

        /// <summary>
        /// Runs once per swing. Without a usable target, it falls through to the sector sweep for
        /// normal attacks and plays a miss clip when the sweep hits nothing. Finishers whose target
        /// is gone or dead do nothing at this point. With a live target, it damages that enemy,
        /// plays feedback and clears the targeting selection if the enemy died.
        /// </summary>
        private void ApplyActiveHit()
        {
            if (hitApplied)
            {
                return;
            }

            hitApplied = true;

            // A finisher target killed by something else during the wind-up ends up here. Since
            // finishers skip the sweep, that swing deals no damage.
            if (!activeAttackCanHit || activeTarget == null || !activeTarget.IsAlive)
            {
                if (activeAttack != null &&
                    !activeAttack.RequiresFinisherReadyTarget &&
                    !activeAttack.FinisherAttack &&
                    !ApplyNonTargetHit())
                {
                    PlayRandomClip(missClips);
                }

                return;
            }

            activeTarget.ReceiveAttack(activeAttack, transform);
            PlayHitFeedback(activeTarget);

            if (!activeTarget.IsAlive)
            {
                targeting?.ClearTarget(activeTarget);
            }
        }

        private void FinishAttack()
        {
            RestoreSwordToLeftHand();
            attackRoutine = null;
            activeAttack = null;
            activeTarget = null;
            activeAttackDirection = Vector3.zero;
            activeAttackCanHit = false;
            hitApplied = false;
            hitFeedbackApplied = false;
            hitEnemyIds.Clear();
            swordTrailController?.Stop();
            SetAttackBehavioursEnabled(true);
        }

        /// <summary>
        /// Returns whether anything took damage. Enemies are tested first; a collider whose parent
        /// chain has a TargetableEnemy that fails the checks is then tried as an altar. Only the
        /// hero's own colliders are excluded.
        /// </summary>
        private bool ApplyNonTargetHit()
        {
            if (activeAttack == null)
            {
                return false;
            }

            var origin = GetAttackOrigin();
            // The overlap sphere is at least 0.55 of the reach, so a small radius still gathers
            // colliders out to the sector edge. For example, distance 1.55 and radius 0.53 give
            // max(0.53, 0.8525) = 0.8525. The sector test then filters by flat distance and angle
            // from the hero, not from this sphere's centre.
            var sphereRadius = Mathf.Max(activeAttack.HitRadius, activeAttack.HitDistance * 0.55f);
            var hitCount = Physics.OverlapSphereNonAlloc(
                origin,
                sphereRadius,
                normalAttackOverlapBuffer,
                normalAttackHitMask,
                QueryTriggerInteraction.Ignore);

            var didHit = false;
            for (var i = 0; i < hitCount; i++)
            {
                var hitCollider = normalAttackOverlapBuffer[i];
                // Skips colliders on the hero or its children, such as the sword.
                if (hitCollider == null || hitCollider.transform.IsChildOf(transform))
                {
                    continue;
                }

                var enemy = hitCollider.GetComponentInParent<TargetableEnemy>();
                if (enemy != null && enemy.IsAlive && IsInsideActiveAttackSector(enemy))
                {
                    var enemyId = enemy.GetInstanceID();
                    // HashSet.Add returns false for an id already recorded this swing, so each
                    // enemy is damaged once however many colliders overlap.
                    if (!hitEnemyIds.Add(enemyId))
                    {
                        continue;
                    }

                    enemy.ReceiveAttack(activeAttack, transform);
                    didHit = true;
                    PlayHitFeedback(enemy);

                    if (!enemy.IsAlive)
                    {
                        targeting?.ClearTarget(enemy);
                    }

                    // Skips the altar test after a successful enemy hit on this collider.
                    continue;
                }

                // Altars are sector-tested and receive feedback at their HitPoint. They go through
                // the position overload of PlayHitFeedback, which applies no physics impulse.
                var altar = hitCollider.GetComponentInParent<World.VillageDemonAltar>();
                if (altar != null && !altar.IsDestroyed && IsInsideActiveAttackSector(altar.HitPoint))
                {
                    var altarId = altar.GetInstanceID();
                    if (!hitEnemyIds.Add(altarId))
                    {
                        continue;
                    }

                    altar.ReceiveAttack(activeAttack, transform);
                    didHit = true;
                    PlayHitFeedback(altar.HitPoint);
                }
            }

            return didHit;
        }

        /// <summary>
        /// Drives the on-screen prompt; while attacking it reports false without searching.
        /// </summary>
        private bool IsFinisherAvailable()
        {
            if (IsAttacking)
            {
                return false;
            }

            return FindFinisherTarget() != null;
        }

        private TargetableEnemy FindFinisherTarget()
        {
            return FindFinisherTarget(null);
        }

        /// <summary>
        /// Picks the nearest qualifying enemy by 3D distance to TargetPosition, with the first one
        /// found winning a tie. With a null attack it accepts enemies valid for either finisher,
        /// and returns null straight away when neither finisher is configured.
        /// </summary>
        private TargetableEnemy FindFinisherTarget(AttackDefinition currentFinisherAttack)
        {
            if (currentFinisherAttack == null && GetFinisherAttack() == null)
            {
                return null;
            }

            TargetableEnemy best = null;
            var bestDistance = float.PositiveInfinity;

            foreach (var enemy in FindObjectsByType<TargetableEnemy>(FindObjectsSortMode.None))
            {
                var canUseFinisherOnTarget = currentFinisherAttack != null
                    ? CanUseFinisherOnTarget(currentFinisherAttack, enemy)
                    : CanUseAnyFinisherOnTarget(enemy);

                if (!canUseFinisherOnTarget)
                {
                    continue;
                }

                var distance = Vector3.Distance(transform.position, enemy.TargetPosition);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = enemy;
                }
            }

            return best;
        }

        /// <summary>
        /// A target qualifies when it is alive and reports CanBeFinished, and when it is within
        /// flat reach max(HitDistance, nearbyFinisherSearchRadius). It must also lie within half of
        /// HitAngle of the camera-relative direction, not the hero's facing. With a 105 degree
        /// angle that is 52.5 degrees to either side.
        /// </summary>
        private bool CanUseFinisherOnTarget(AttackDefinition attack, TargetableEnemy target)
        {
            if (attack == null || target == null || !target.IsAlive || !target.CanBeFinished)
            {
                return false;
            }

            var nearbyRadius = Mathf.Max(attack.HitDistance, nearbyFinisherSearchRadius);
            var toEnemy = Vector3.ProjectOnPlane(
                target.TargetPosition - transform.position,
                Vector3.up);
            if (toEnemy.magnitude > nearbyRadius)
            {
                return false;
            }

            // A target standing on the hero's position counts as in front, since no angle can be
            // measured.
            if (toEnemy.sqrMagnitude <= 0.001f)
            {
                return true;
            }

            return Vector3.Angle(GetCameraRelativeAttackDirection(), toEnemy.normalized) <= attack.HitAngle * 0.5f;
        }

        /// <summary>
        /// Puts the hero PairedDistance back from the target along the flat line between them and
        /// keeps the hero's own height. For example, a target at (0, 0, 2), a hero at the origin
        /// and 0.78 give (0, hero y, 1.22). The controller is switched off around the move so the
        /// direct position write is not overridden.
        /// </summary>
        private void SnapToPairedPose(AttackDefinition attack, TargetableEnemy target)
        {
            var toEnemy = Vector3.ProjectOnPlane(target.TargetPosition - transform.position, Vector3.up);
            var direction = toEnemy.sqrMagnitude > 0.001f ? toEnemy.normalized : transform.forward;

            if (attack.SnapToPairedDistance)
            {
                var snappedPosition = target.TargetPosition - direction * attack.PairedDistance;
                snappedPosition.y = transform.position.y;

                var wasControllerEnabled = characterController != null && characterController.enabled;
                if (wasControllerEnabled)
                {
                    characterController.enabled = false;
                }

                transform.position = snappedPosition;

                if (wasControllerEnabled)
                {
                    characterController.enabled = true;
                }
            }

            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            // Non-finisher targets are turned to face the hero instantly; finisher targets are not
            // turned here.
            if (!attack.FinisherAttack)
            {
                target.FaceAttacker(transform, true);
            }
        }

        /// <summary>
        /// Called every tick of the coroutine. It follows a live target, or else keeps the locked
        /// direction, with smoothed turning instead of a snap.
        /// </summary>
        private void FaceAttackDirectionDuringAttack()
        {
            if (activeAttack == null)
            {
                return;
            }

            var direction = activeTarget != null && activeTarget.IsAlive
                ? GetDirectionToTarget(activeTarget)
                : activeAttackDirection;

            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            FaceDirection(direction, false);
            if (!activeAttack.FinisherAttack && activeTarget != null)
            {
                activeTarget.FaceAttacker(transform, false);
            }
        }

        private bool IsInsideActiveAttackSector(TargetableEnemy enemy)
        {
            return enemy != null && IsInsideActiveAttackSector(enemy.TargetPosition);
        }

        /// <summary>
        /// The sector is measured from the hero's feet on the flat plane, not from GetAttackOrigin.
        /// It is a flat-distance check against HitDistance plus a half-angle check around the
        /// locked direction.
        /// </summary>
        private bool IsInsideActiveAttackSector(Vector3 targetPosition)
        {
            var toEnemy = Vector3.ProjectOnPlane(targetPosition - transform.position, Vector3.up);
            if (toEnemy.magnitude > activeAttack.HitDistance)
            {
                return false;
            }

            if (toEnemy.sqrMagnitude <= 0.001f)
            {
                return true;
            }

            var forward = activeAttackDirection.sqrMagnitude > 0.001f
                ? activeAttackDirection.normalized
                : transform.forward;
            return Vector3.Angle(forward, toEnemy.normalized) <= activeAttack.HitAngle * 0.5f;
        }

        /// <summary>
        /// Flat direction to the target. It falls back to the camera-relative direction when there
        /// is no target or the target overlaps the hero.
        /// </summary>
        private Vector3 GetDirectionToTarget(TargetableEnemy target)
        {
            if (target == null)
            {
                return GetCameraRelativeAttackDirection();
            }

            var direction = Vector3.ProjectOnPlane(target.TargetPosition - transform.position, Vector3.up);
            return direction.sqrMagnitude > 0.001f
                ? direction.normalized
                : GetCameraRelativeAttackDirection();
        }

        /// <summary>
        /// Flattens the camera's forward onto the ground plane. A camera looking straight down
        /// yields a near-zero vector, so the hero's flat forward is used next and world forward
        /// last.
        /// </summary>
        private Vector3 GetCameraRelativeAttackDirection()
        {
            if (!normalAttacksUseCameraDirection)
            {
                return transform.forward;
            }

            if (cameraTransform == null && Camera.main != null)
            {
                cameraTransform = Camera.main.transform;
            }

            var forward = Vector3.ProjectOnPlane(
                cameraTransform != null ? cameraTransform.forward : transform.forward,
                Vector3.up);

            if (forward.sqrMagnitude <= 0.001f)
            {
                forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            }

            return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
        }

        /// <summary>
        /// Sphere centre for the sector query, raised by HitHeight and pushed along the attack
        /// direction by HitForwardOffset. For example, a hero at the origin facing (0, 0, 1) with
        /// height 1 and offset 0.5 gives (0, 1, 0.5).
        /// </summary>
        private Vector3 GetAttackOrigin()
        {
            var attack = activeAttack ?? GetFirstConfiguredNormalAttack();
            var direction = activeAttackDirection.sqrMagnitude > 0.001f
                ? activeAttackDirection
                : GetCameraRelativeAttackDirection();

            var height = attack != null ? attack.HitHeight : attackGizmoHeight;
            var forwardOffset = attack != null ? attack.HitForwardOffset : 0f;

            return transform.position + Vector3.up * height + direction * forwardOffset;
        }

        /// <summary>
        /// Frame-rate independent smoothing: blend = 1 - exp(-speed * dt). A speed of 20 at 60 fps
        /// gives about 0.28 of the remaining turn per frame. The turn is instant when asked or when
        /// no attack is active.
        /// </summary>
        private void FaceDirection(Vector3 direction, bool instant)
        {
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            var targetRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            if (instant || activeAttack == null)
            {
                transform.rotation = targetRotation;
                return;
            }

            var blend = 1f - Mathf.Exp(-activeAttack.FaceTargetSpeed * Time.deltaTime);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, blend);
        }

        private bool WasNormalAttackPressed()
        {
            var mouse = Mouse.current;
            return mouse != null && mouse.leftButton.wasPressedThisFrame;
        }

        /// <summary>
        /// Extends the combo up to the last entry after the first whose trigger is non-blank and
        /// differs from the first entry's trigger or kind. For example, triggers Attack_Normal_01,
        /// Attack_Normal_02 and a blank third give a count of 2. Copies of the first entry leave it
        /// at 1, and if the first entry is null any later entry with a trigger counts.
        /// </summary>
        private void EnableConfiguredNormalCombo()
        {
            if (normalAttacks == null || normalAttacks.Length == 0)
            {
                return;
            }

            var firstAttack = normalAttacks[0];
            var firstTrigger = firstAttack != null ? firstAttack.PlayerAnimationTrigger : null;
            var configuredCount = firstAttack != null ? 1 : 0;

            for (var i = 1; i < normalAttacks.Length; i++)
            {
                var attack = normalAttacks[i];
                if (attack == null || string.IsNullOrWhiteSpace(attack.PlayerAnimationTrigger))
                {
                    continue;
                }

                if (!string.Equals(attack.PlayerAnimationTrigger, firstTrigger, System.StringComparison.Ordinal) ||
                    firstAttack == null ||
                    attack.AttackKind != firstAttack.AttackKind)
                {
                    configuredCount = i + 1;
                }
            }

            // Only raises the count, so a larger serialized value is kept.
            if (configuredCount > availableNormalAttackCount)
            {
                availableNormalAttackCount = configuredCount;
            }
        }

        /// <summary>
        /// Prefers the vertical finisher. It is used to check that any finisher exists and to draw
        /// the gizmo.
        /// </summary>
        private AttackDefinition GetFinisherAttack()
        {
            return GetVerticalFinisherAttack() ?? GetDiagonalFinisherAttack();
        }

        /// <summary>
        /// Tries the chosen finisher first, then the other one, since their reach and angle can
        /// differ. Both outputs are null when neither finds a target.
        /// </summary>
        private bool TryChooseFinisherAttackAndTarget(
            out AttackDefinition selectedAttack,
            out TargetableEnemy selectedTarget)
        {
            selectedAttack = ChooseFinisherAttack();
            selectedTarget = FindFinisherTarget(selectedAttack);

            if (selectedAttack != null && selectedTarget != null)
            {
                return true;
            }

            var alternateAttack = GetAlternateFinisherAttack(selectedAttack);
            selectedTarget = FindFinisherTarget(alternateAttack);
            if (alternateAttack != null && selectedTarget != null)
            {
                selectedAttack = alternateAttack;
                return true;
            }

            selectedAttack = null;
            selectedTarget = null;
            return false;
        }

        private AttackDefinition ChooseFinisherAttack()
        {
            var vertical = GetVerticalFinisherAttack();
            var diagonal = GetDiagonalFinisherAttack();

            if (randomizeFinisherAttack && vertical != null && diagonal != null)
            {
                return Random.value < 0.5f ? vertical : diagonal;
            }

            return vertical ?? diagonal;
        }

        /// <summary>
        /// Returns the other finisher. For an attack that is neither, including null, it returns
        /// vertical ?? diagonal.
        /// </summary>
        private AttackDefinition GetAlternateFinisherAttack(AttackDefinition selectedAttack)
        {
            var vertical = GetVerticalFinisherAttack();
            var diagonal = GetDiagonalFinisherAttack();

            if (ReferenceEquals(selectedAttack, vertical))
            {
                return diagonal;
            }

            if (ReferenceEquals(selectedAttack, diagonal))
            {
                return vertical;
            }

            return vertical ?? diagonal;
        }

        private bool CanUseAnyFinisherOnTarget(TargetableEnemy target)
        {
            return CanUseFinisherOnTarget(GetVerticalFinisherAttack(), target) ||
                   CanUseFinisherOnTarget(GetDiagonalFinisherAttack(), target);
        }

        private AttackDefinition GetVerticalFinisherAttack()
        {
            return IsValidDismemberFinisher(finisherAttack, PlayerAttackKind.VerticalTopDown)
                ? finisherAttack
                : null;
        }

        /// <summary>
        /// Falls back to the code-built default when the serialized diagonal fails validation. An
        /// invalid inspector entry is therefore replaced rather than disabling the diagonal
        /// finisher.
        /// </summary>
        private AttackDefinition GetDiagonalFinisherAttack()
        {
            if (!ShouldUseDiagonalRightLeftFinisher())
            {
                return null;
            }

            if (IsValidDismemberFinisher(diagonalRightLeftFinisherAttack, PlayerAttackKind.DiagonalRightLeft))
            {
                return diagonalRightLeftFinisherAttack;
            }

            if (runtimeDiagonalRightLeftFinisherAttack == null)
            {
                runtimeDiagonalRightLeftFinisherAttack = CreateDefaultDiagonalRightLeftFinisherAttack();
            }

            return runtimeDiagonalRightLeftFinisherAttack;
        }

        private bool ShouldUseDiagonalRightLeftFinisher()
        {
            return useDiagonalRightLeftFinisher;
        }

        /// <summary>
        /// Every one of the four flags must be set and the kind must match, or the definition is
        /// not used as a finisher.
        /// </summary>
        private static bool IsValidDismemberFinisher(
            AttackDefinition attack,
            PlayerAttackKind expectedKind)
        {
            return attack != null &&
                   attack.FinisherAttack &&
                   attack.RequiresFinisherReadyTarget &&
                   attack.DismemberOnHit &&
                   attack.AttackKind == expectedKind;
        }

        private static AttackDefinition CreateDefaultDiagonalRightLeftFinisherAttack()
        {
            return AttackDefinition.Create(
                PlayerAttackKind.DiagonalRightLeft,
                finisherAttack: true,
                requiresFinisherReadyTarget: true,
                playerAnimationTrigger: "Attack_DiagonalRightLeft",
                targetAnimationTrigger: "Hit_DiagonalRightLeft",
                damage: 999f,
                clampToFinisherThreshold: false,
                dismemberOnHit: true,
                hitDistance: 1.55f,
                pairedDistance: 0.78f,
                hitAngle: 105f,
                hitMoment: 0.48f,
                activeDuration: 0.16f,
                recoveryDuration: 0.42f,
                totalDuration: 1.18f,
                snapToPairedDistance: true,
                faceTargetSpeed: 20f,
                playerAnimationStateName: "Galahad_Attack_DiagonalRightLeft");
        }

        /// <summary>
        /// Consumes the buffer whether or not it is still fresh. The deadline is compared in
        /// unscaled time, the same clock Update used to set it.
        /// </summary>
        private void TryStartBufferedNormalAttack()
        {
            if (bufferedNormalAttackUntil < 0f)
            {
                return;
            }

            var hasBufferedInput = Time.unscaledTime <= bufferedNormalAttackUntil;
            bufferedNormalAttackUntil = -1f;

            if (hasBufferedInput)
            {
                StartAttack(GetNextNormalAttack());
            }
        }

        /// <summary>
        /// Crossfades to the named state when layer 0 has it, and only otherwise sets the trigger
        /// parameter.
        /// </summary>
        private void PlayAttackAnimation(AttackDefinition attack)
        {
            if (animator == null || attack == null)
            {
                return;
            }

            var stateName = ResolveAttackStateName(attack);
            if (TryCrossFadeState(stateName, attack.CrossFadeDuration))
            {
                return;
            }

            SetAnimatorTrigger(attack.PlayerAnimationTrigger);
        }

        /// <summary>
        /// An explicit state name wins. Otherwise the trigger becomes the state name with a
        /// Galahad_ prefix added unless already present, so Attack_Normal_03 becomes
        /// Galahad_Attack_Normal_03.
        /// </summary>
        private static string ResolveAttackStateName(AttackDefinition attack)
        {
            if (attack == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(attack.PlayerAnimationStateName))
            {
                return attack.PlayerAnimationStateName;
            }

            var trigger = attack.PlayerAnimationTrigger;
            if (string.IsNullOrWhiteSpace(trigger))
            {
                return null;
            }

            return trigger.StartsWith("Galahad_", System.StringComparison.Ordinal)
                ? trigger
                : "Galahad_" + trigger;
        }

        /// <summary>
        /// Checks the full path under Base Layer first, then the short name, both on layer 0 only.
        /// The transition length is clamped to zero or more and given in seconds.
        /// </summary>
        private bool TryCrossFadeState(string stateName, float transitionDuration)
        {
            if (animator == null || string.IsNullOrWhiteSpace(stateName))
            {
                return false;
            }

            var baseLayerStateHash = Animator.StringToHash("Base Layer." + stateName);
            if (animator.HasState(0, baseLayerStateHash))
            {
                animator.CrossFadeInFixedTime(baseLayerStateHash, Mathf.Max(0f, transitionDuration));
                return true;
            }

            var stateHash = Animator.StringToHash(stateName);
            if (!animator.HasState(0, stateHash))
            {
                return false;
            }

            animator.CrossFadeInFixedTime(stateHash, Mathf.Max(0f, transitionDuration));
            return true;
        }

        /// <summary>
        /// Feedback for an enemy hit: VFX at its TargetPosition, a physics push and the
        /// once-per-swing shared effects.
        /// </summary>
        private void PlayHitFeedback(TargetableEnemy enemy)
        {
            if (enemy == null || activeAttack == null)
            {
                return;
            }

            SpawnHitVfx(enemy.TargetPosition, activeAttackDirection);
            ApplyHitImpulse(enemy);
            PlaySharedHitFeedback();
        }

        private void PlayHitFeedback(Vector3 hitPosition)
        {
            if (activeAttack == null)
            {
                return;
            }

            SpawnHitVfx(hitPosition, activeAttackDirection);
            PlaySharedHitFeedback();
        }

        /// <summary>
        /// Plays once per swing: finisher or normal hit clips, a hit stop request with its fixed
        /// second argument, and a camera shake sized by the attack.
        /// </summary>
        private void PlaySharedHitFeedback()
        {
            if (activeAttack == null)
            {
                return;
            }

            if (hitFeedbackApplied)
            {
                return;
            }

            hitFeedbackApplied = true;
            var clips = activeAttack.FinisherAttack ? finisherHitClips : hitClips;
            PlayRandomClip(clips);
            Combat.HitStopController.Request(activeAttack.HitStopDuration, 0.04f);
            ShakeCamera(activeAttack.CameraShakeDuration, activeAttack.CameraShakeIntensity);
        }

        /// <summary>
        /// Pushes the first Rigidbody found under the enemy. Finishers, kinematic bodies and
        /// enemies that just died from this hit get no push. ForceMode.Impulse applies it as a
        /// single momentum change.
        /// </summary>
        private void ApplyHitImpulse(TargetableEnemy enemy)
        {
            if (enemy == null ||
                activeAttack == null ||
                activeAttack.HitImpulse <= 0f ||
                activeAttack.FinisherAttack ||
                !enemy.IsAlive)
            {
                return;
            }

            var body = enemy.GetComponentInChildren<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return;
            }

            var direction = activeAttackDirection.sqrMagnitude > 0.001f
                ? activeAttackDirection.normalized
                : transform.forward;
            body.AddForce(direction * activeAttack.HitImpulse + Vector3.up * activeAttack.HitUpImpulse, ForceMode.Impulse);
        }

        /// <summary>
        /// Looks for the camera controller on cameraTransform, then on the main camera. Nothing
        /// happens when neither has one.
        /// </summary>
        private void ShakeCamera(float duration, float intensity)
        {
            CameraRig.TopDownCameraController cameraController = null;
            if (cameraTransform != null)
            {
                cameraController = cameraTransform.GetComponent<CameraRig.TopDownCameraController>();
            }

            if (cameraController == null && Camera.main != null)
            {
                cameraController = Camera.main.GetComponent<CameraRig.TopDownCameraController>();
            }

            cameraController?.StartShake(duration, intensity);
        }

        /// <summary>
        /// Makes at most clips.Length random picks and stops at the first non-null clip. If every
        /// pick lands on null, nothing plays.
        /// </summary>
        private void PlayRandomClip(AudioClip[] clips)
        {
            if (combatAudioSource == null || clips == null || clips.Length == 0)
            {
                return;
            }

            AudioClip selectedClip = null;
            for (var attempts = 0; attempts < clips.Length; attempts++)
            {
                selectedClip = clips[Random.Range(0, clips.Length)];
                if (selectedClip != null)
                {
                    break;
                }
            }

            if (selectedClip == null)
            {
                return;
            }

            // The random pitch stays set on the shared source until the next clip changes it.
            combatAudioSource.pitch = Random.Range(0.94f, 1.06f);
            combatAudioSource.PlayOneShot(selectedClip, combatAudioVolume);
        }

        /// <summary>
        /// Fills only arrays that are empty. The miss clips fall back to the swing clips after
        /// those may have been filled from the catalog.
        /// </summary>
        private void AutofillAudioClipsFromCatalog()
        {
            var catalog = Audio.DorviNixAudioCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }

            if (swingClips == null || swingClips.Length == 0)
            {
                swingClips = catalog.GetClips(
                    Audio.DorviNixAudioCue.SwordSwingAir01,
                    Audio.DorviNixAudioCue.SwordSwingAir02);
            }

            if (hitClips == null || hitClips.Length == 0)
            {
                hitClips = catalog.GetClips(
                    Audio.DorviNixAudioCue.SwordHit01,
                    Audio.DorviNixAudioCue.SwordHit02);
            }

            if (finisherHitClips == null || finisherHitClips.Length == 0)
            {
                finisherHitClips = catalog.GetClips(
                    Audio.DorviNixAudioCue.Dismemberment,
                    Audio.DorviNixAudioCue.SwordHit02);
            }

            if (missClips == null || missClips.Length == 0)
            {
                missClips = swingClips;
            }
        }

        /// <summary>
        /// Two placements: parented under the anchor with local offset, rotation and roll, so it
        /// follows the blade, or spawned in world space at the anchor. Without an anchor it is
        /// placed 1.05 up and 0.86 ahead along the attack direction.
        /// </summary>
        private void SpawnSwingVfx()
        {
            if (swingVfxPrefab == null)
            {
                return;
            }

            // Resolves again here in case the sword or anchor could not be found during Awake.
            ResolveSwordReferences();

            var attackDirection = activeAttackDirection.sqrMagnitude > 0.001f
                ? activeAttackDirection.normalized
                : transform.forward;
            var anchor = swingVfxAnchor != null ? swingVfxAnchor : swordSocket;

            GameObject vfx;
            if (anchor != null && parentSwingVfxToSword)
            {
                vfx = Instantiate(swingVfxPrefab, anchor);
                vfx.transform.localPosition = swingVfxLocalOffset;
                vfx.transform.localRotation = Quaternion.Euler(swingVfxLocalEuler) *
                                              Quaternion.Euler(0f, 0f, GetSwingVfxRoll(activeAttack));
                vfx.transform.localScale = Vector3.one;
            }
            else
            {
                var worldPosition = anchor != null
                    ? anchor.TransformPoint(swingVfxLocalOffset)
                    : transform.position + Vector3.up * 1.05f + attackDirection * 0.86f;
                var worldRotation = (anchor != null
                                        ? anchor.rotation * Quaternion.Euler(swingVfxLocalEuler)
                                        : Quaternion.LookRotation(attackDirection, Vector3.up)) *
                                    Quaternion.Euler(0f, 0f, GetSwingVfxRoll(activeAttack));
                vfx = Instantiate(
                    swingVfxPrefab,
                    worldPosition,
                    worldRotation);
            }

            // Mirrors the effect on local x for the right-to-left horizontal swing.
            if (activeAttack != null && activeAttack.AttackKind == PlayerAttackKind.HorizontalRightToLeft)
            {
                var scale = vfx.transform.localScale;
                scale.x *= -1f;
                vfx.transform.localScale = scale;
            }

            // Parented instances are destroyed on the same timer as world-space ones.
            Destroy(vfx, spawnedVfxLifetime);
        }

        private void PlaySwordBladeTrails()
        {
            ResolveSwordReferences();
            swordTrailController?.Play(swordTrailEmitDuration);
        }

        /// <summary>
        /// Roll in degrees around the VFX's local z axis for each attack kind. Kinds not listed,
        /// and a null attack, use -8.
        /// </summary>
        private static float GetSwingVfxRoll(AttackDefinition attack)
        {
            if (attack == null)
            {
                return -8f;
            }

            return attack.AttackKind switch
            {
                PlayerAttackKind.VerticalTopDown => 82f,
                PlayerAttackKind.DiagonalRightLeft => -38f,
                PlayerAttackKind.ChestThrust => 0f,
                PlayerAttackKind.HorizontalRightToLeft => 8f,
                _ => -8f
            };
        }

        private void SpawnHitVfx(Vector3 position, Vector3 direction)
        {
            if (hitVfxPrefab == null)
            {
                return;
            }

            // Faces the hit VFX along the attack direction, or along the hero's forward when no
            // direction is set.
            var hitDirection = direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
            Destroy(Instantiate(hitVfxPrefab, position, Quaternion.LookRotation(hitDirection, Vector3.up)), spawnedVfxLifetime);
        }

        /// <summary>
        /// Keeps the sword's world pose while reparenting it under the right hand. Returns true
        /// only when it was actually moved, which tells the coroutine to restore it.
        /// </summary>
        private bool TryAttachSwordToRightHand(AttackDefinition attack)
        {
            if (!ShouldAttachSwordToRightHand(attack))
            {
                return false;
            }

            ResolveSwordReferences();
            if (swordSocket == null || rightHandSocket == null)
            {
                return false;
            }

            swordSocket.SetParent(rightHandSocket, true);
            swordAttachedToRightHand = true;
            return true;
        }

        /// <summary>
        /// Puts the sword back under the left hand or its original parent and reapplies the cached
        /// local pose. With no parent to return to, it only clears the flag and leaves the sword
        /// where it is.
        /// </summary>
        private void RestoreSwordToLeftHand()
        {
            if (!swordAttachedToRightHand || swordSocket == null)
            {
                return;
            }

            var targetParent = leftHandSocket != null ? leftHandSocket : originalSwordParent;
            if (targetParent == null)
            {
                swordAttachedToRightHand = false;
                return;
            }

            swordSocket.SetParent(targetParent, false);
            swordSocket.localPosition = originalSwordLocalPosition;
            swordSocket.localRotation = originalSwordLocalRotation;
            swordSocket.localScale = originalSwordLocalScale;
            swordAttachedToRightHand = false;
        }

        /// <summary>
        /// Any one condition moves the sword: the attack's own flag, the ChestThrust kind, or the
        /// exact trigger Attack_Normal_03.
        /// </summary>
        private static bool ShouldAttachSwordToRightHand(AttackDefinition attack)
        {
            if (attack == null)
            {
                return false;
            }

            return attack.AttachSwordToRightHand ||
                   attack.AttackKind == PlayerAttackKind.ChestThrust ||
                   string.Equals(attack.PlayerAnimationTrigger, "Attack_Normal_03", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Fills only missing references, so repeated calls are cheap apart from the searches still
        /// needed. The original parent and pose are cached the first time a sword is found.
        /// </summary>
        private void ResolveSwordReferences()
        {
            if (swordSocket == null)
            {
                swordSocket = FindDeepChild(transform, "Sword_Pos") ??
                              FindDeepChild(transform, "Sword_Model");
            }

            if (swordSocket != null && originalSwordParent == null)
            {
                originalSwordParent = swordSocket.parent;
                originalSwordLocalPosition = swordSocket.localPosition;
                originalSwordLocalRotation = swordSocket.localRotation;
                originalSwordLocalScale = swordSocket.localScale;
            }

            if (leftHandSocket == null && originalSwordParent != null)
            {
                leftHandSocket = originalSwordParent;
            }

            if (rightHandSocket == null)
            {
                // Lookup order: humanoid RightHand bone first, then exact-name searches through
                // the hierarchy.
                rightHandSocket = TryGetHumanoidBone(HumanBodyBones.RightHand) ??
                                  FindDeepChild(transform, "CC_Base_R_Hand") ??
                                  FindDeepChild(transform, "RightHand") ??
                                  FindDeepChild(transform, "R_Hand");
            }

            if (swingVfxAnchor == null)
            {
                swingVfxAnchor = swordSocket;
            }

            if (swordTrailController == null && swordSocket != null)
            {
                swordTrailController = swordSocket.GetComponentInChildren<SwordBladeTrailController>(true);
            }

            if (swordTrailController == null)
            {
                swordTrailController = GetComponentInChildren<SwordBladeTrailController>(true);
            }
        }

        private Transform TryGetHumanoidBone(HumanBodyBones bone)
        {
            if (animator == null || !animator.isHuman)
            {
                return null;
            }

            return animator.GetBoneTransform(bone);
        }

        /// <summary>
        /// Depth-first search that checks the root, then each child subtree in order, and returns
        /// the first exact name match.
        /// </summary>
        internal static Transform FindDeepChild(Transform root, string childName)
        {
            if (root == null || string.IsNullOrWhiteSpace(childName))
            {
                return null;
            }

            if (root.name == childName)
            {
                return root;
            }

            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindDeepChild(root.GetChild(i), childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private void SetAttackBehavioursEnabled(bool enabled)
        {
            if (behavioursToDisableDuringAttack == null)
            {
                return;
            }

            for (var i = 0; i < behavioursToDisableDuringAttack.Length; i++)
            {
                var behaviour = behavioursToDisableDuringAttack[i];
                if (behaviour != null && behaviour != this)
                {
                    behaviour.enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Skips names that the Animator has no parameter for, which avoids its missing-parameter
        /// warnings. ResetTrigger before SetTrigger leaves the trigger freshly set.
        /// </summary>
        private void SetAnimatorTrigger(string triggerName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(triggerName) || !HasAnimatorParameter(triggerName))
            {
                return;
            }

            animator.ResetTrigger(triggerName);
            animator.SetTrigger(triggerName);
        }

        private bool HasAnimatorParameter(string parameterName)
        {
            foreach (var parameter in animator.parameters)
            {
                if (parameter.name == parameterName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Draws the current camera-relative aim, not a running attack. The finisher sector is
        /// lifted 0.04 so it stays visible over the normal one.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (!showAttackGizmos)
            {
                return;
            }

            var origin = GetAttackOrigin();
            var forward = GetCameraRelativeAttackDirection();
            var normalAttack = GetFirstConfiguredNormalAttack();
            if (normalAttack != null)
            {
                DrawSectorGizmo(origin, forward, normalAttack.HitDistance, normalAttack.HitAngle, normalAttackGizmoColor);
            }

            var finisher = GetFinisherAttack();
            if (finisher != null)
            {
                DrawSectorGizmo(origin + Vector3.up * 0.04f, forward, finisher.HitDistance, finisher.HitAngle, finisherAttackGizmoColor);
            }
        }

        /// <summary>
        /// Returns the first non-null entry within the usable combo count.
        /// </summary>
        private AttackDefinition GetFirstConfiguredNormalAttack()
        {
            if (normalAttacks == null)
            {
                return null;
            }

            var count = Mathf.Clamp(availableNormalAttackCount, 1, normalAttacks.Length);
            for (var i = 0; i < count; i++)
            {
                if (normalAttacks[i] != null)
                {
                    return normalAttacks[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Draws a wire sphere of the reach plus an arc of 24 segments across the angle, with edge
        /// lines back to the origin. An angle of 105 degrees spans -52.5 to 52.5 degrees at 4.375
        /// degrees per segment.
        /// </summary>
        private static void DrawSectorGizmo(Vector3 origin, Vector3 forward, float radius, float angle, Color color)
        {
            var normalizedForward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (normalizedForward.sqrMagnitude <= 0.001f)
            {
                normalizedForward = Vector3.forward;
            }

            normalizedForward.Normalize();
            Gizmos.color = color;
            Gizmos.DrawWireSphere(origin, radius);

            const int segments = 24;
            var half = angle * 0.5f;
            var previous = origin + Quaternion.AngleAxis(-half, Vector3.up) * normalizedForward * radius;
            Gizmos.DrawLine(origin, previous);

            for (var i = 1; i <= segments; i++)
            {
                var t = i / (float)segments;
                var currentAngle = Mathf.Lerp(-half, half, t);
                var current = origin + Quaternion.AngleAxis(currentAngle, Vector3.up) * normalizedForward * radius;
                Gizmos.DrawLine(previous, current);
                previous = current;
            }

            Gizmos.DrawLine(origin, previous);
        }
    }
}
