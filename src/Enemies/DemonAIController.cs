/*
 * Drives a melee enemy on a CharacterController in two modes that Update picks each frame. The
 * peaceful mode wanders near the spawn point and, with the social option on, visits, talks to and
 * gestures at nearby demons. The combat mode starts when the player comes within aggroRadius and
 * ends beyond loseTargetRadius. In combat the demon circles its own slot around the player; when
 * in range and off cooldown it reserves a slot from EnemyAttackCoordinator and runs AttackRoutine,
 * which checks a forward sector once per swing. Every movement goes through
 * GetAvoidedMoveDirection for steering and ApplyGravity, the only caller of
 * CharacterController.Move; dodge and hit-reaction timers take priority over all of it.
 */
using DorviNix.Player;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Both required components are also looked up in Awake when their serialized fields are empty,
    /// so those fallback lookups find a component on this same object.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(TargetableEnemy))]
    public sealed class DemonAIController : MonoBehaviour
    {
        [Header("Ссылки")]
        [SerializeField, Tooltip("Цель демона. Если пусто, будет найден Галахад по PlayerHealth.")]
        private Transform target;
        [SerializeField, Tooltip("Animator демона.")]
        private Animator animator;
        [SerializeField, Tooltip("CharacterController демона.")]
        private CharacterController characterController;
        [SerializeField, Tooltip("Компонент здоровья и реакции на удары.")]
        private TargetableEnemy targetableEnemy;

        [Header("Обнаружение")]
        [SerializeField, Tooltip("Демон активен в прототипе и сам ищет игрока.")] private bool activeInPrototype = true;
        /// <summary>
        /// Aggro starts at or below this planar distance and ends only beyond loseTargetRadius.
        /// With 9 and 13, a player between the two keeps whatever state the demon already had.
        /// </summary>
        [SerializeField, Min(0.1f), Tooltip("Дистанция, на которой демон замечает Галахада.")] private float aggroRadius = 9.0f;
        [SerializeField, Min(0.1f), Tooltip("Дистанция, на которой демон теряет интерес к цели.")] private float loseTargetRadius = 13.0f;

        [Header("Патруль")]
        [SerializeField, Tooltip("Пока игрок не замечен, демон неспешно гуляет рядом с точкой старта.")] private bool walkBeforeAggro = true;
        [SerializeField, Min(0), Tooltip("Скорость прогулки демона до обнаружения игрока.")] private float walkSpeed = 1.35f;
        [SerializeField, Min(0), Tooltip("Радиус прогулки вокруг стартовой позиции.")] private float wanderRadius = 3.2f;
        /// <summary>
        /// Also the arrival tolerance for social destinations and an addition to socialTalkDistance
        /// when deciding that a visit has reached its partner.
        /// </summary>
        [SerializeField, Min(0.05f), Tooltip("На какой дистанции точка прогулки считается достигнутой.")] private float wanderPointReachDistance = 0.35f;
        /// <summary>
        /// A pause is drawn from this range after reaching a point in the non-social walk; if the
        /// maximum is below the minimum, the pause collapses to the minimum.
        /// </summary>
        [SerializeField, Min(0), Tooltip("Минимальная пауза между точками прогулки.")] private float minWanderPause = 0.8f;
        [SerializeField, Min(0), Tooltip("Максимальная пауза между точками прогулки.")] private float maxWanderPause = 2.1f;

        [Header("Мирное общение")]
        [SerializeField, Tooltip("До обнаружения игрока демоны гуляют, подходят друг к другу и общаются.")] private bool socialBeforeAggro = true;
        [SerializeField, Min(0.1f), Tooltip("Радиус поиска другого демона для общения.")] private float socialSearchRadius = 7.0f;
        [SerializeField, Min(0.1f), Tooltip("Дистанция, на которой демон останавливается рядом с собеседником.")] private float socialTalkDistance = 1.45f;
        /// <summary>
        /// Rolled in ChooseNextPeacefulAction before searching for a partner; a successful roll
        /// still needs a living demon within socialSearchRadius.
        /// </summary>
        [SerializeField, Range(0, 1), Tooltip("Шанс вместо обычной прогулки пойти к другому демону.")] private float visitOtherDemonChance = 0.45f;
        [SerializeField, Min(0), Tooltip("Минимальное время задумчивой паузы.")] private float minThinkDuration = 1.2f;
        [SerializeField, Min(0), Tooltip("Максимальное время задумчивой паузы.")] private float maxThinkDuration = 3.2f;
        [SerializeField, Min(0.1f), Tooltip("Минимальная длительность реплики.")] private float minSpeakDuration = 1.8f;
        [SerializeField, Min(0.1f), Tooltip("Максимальная длительность реплики.")] private float maxSpeakDuration = 3.4f;
        /// <summary>
        /// The first Indicate is drawn between 2 seconds and this interval in Awake; each later one
        /// is scheduled exactly this interval after the previous one starts.
        /// </summary>
        [SerializeField, Min(0.5f), Tooltip("Как часто проигрывать Indicates до обнаружения игрока.")] private float indicateInterval = 15.0f;

        [Header("Движение")]
        [SerializeField, Min(0), Tooltip("Скорость бега демона.")] private float runSpeed = 3.4f;
        [SerializeField, Min(0), Tooltip("Скорость поворота к цели.")] private float rotationSpeed = 7.0f;
        /// <summary>
        /// Used only as the too-close threshold in GetCombatMoveDirection, as max(0.35,
        /// stopDistance * 0.82). The default 0.85 gives 0.697, inside which the demon also pushes
        /// away from the player.
        /// </summary>
        [SerializeField, Min(0.1f), Tooltip("Дистанция, на которой демон прекращает движение перед атакой.")] private float stopDistance = 0.85f;
        /// <summary>
        /// Added to verticalVelocity every airborne frame in ApplyGravity, so it is an acceleration
        /// in units per second squared.
        /// </summary>
        [SerializeField, Tooltip("Гравитация для CharacterController.")] private float gravity = -22.0f;
        /// <summary>
        /// Replaces a downward velocity while grounded, so isGrounded keeps reporting contact
        /// instead of the fall speed building up.
        /// </summary>
        [SerializeField, Tooltip("Небольшое прижатие к земле.")] private float groundedStickVelocity = -2.0f;

        [Header("Обход препятствий")]
        [SerializeField, Tooltip("Демон смотрит перед собой и мягко обходит коллайдеры окружения без запеченного NavMesh.")]
        private bool avoidObstacles = true;
        [SerializeField, Tooltip("Слои объектов, которые демон считает препятствиями.")]
        private LayerMask obstacleMask = ~0;
        [SerializeField, Min(0.05f), Tooltip("Радиус сенсора препятствий вокруг демона.")]
        private float obstacleProbeRadius = 0.34f;
        [SerializeField, Min(0.1f), Tooltip("Дистанция, на которую демон смотрит вперед при движении.")]
        private float obstacleLookAhead = 1.85f;
        [SerializeField, Range(0, 70), Tooltip("Угол боковых сенсоров, которые помогают заранее увидеть края домов, деревьев и заборов.")]
        private float obstacleWhiskerAngle = 32f;
        [SerializeField, Range(0, 1), Tooltip("Сколько исходного направления сохраняется, когда впереди найдено препятствие.")]
        private float obstacleForwardBlend = 0.24f;
        [SerializeField, Range(0, 2), Tooltip("Сила движения вдоль препятствия.")]
        private float obstacleSideWeight = 1.15f;
        [SerializeField, Range(0, 2), Tooltip("Сила отталкивания от препятствия.")]
        private float obstaclePushWeight = 0.65f;
        [SerializeField, Min(0), Tooltip("Как долго демон помнит выбранную сторону обхода после потери прямого контакта с препятствием.")]
        private float obstacleMemoryDuration = 0.72f;
        [SerializeField, Min(0.1f), Tooltip("Минимальная пауза перед сменой стороны обхода, чтобы демон не дёргался влево-вправо.")]
        private float obstacleSideSwitchCooldown = 1.15f;
        [SerializeField, Min(0.05f), Tooltip("Сколько секунд демон может почти не двигаться, прежде чем попробует выйти из застревания.")]
        private float stuckRecoveryDelay = 0.62f;
        [SerializeField, Min(0.001f), Tooltip("Минимальное горизонтальное смещение за кадр, ниже которого демон считается застревающим; не больше 18% ожидаемого смещения за кадр.")]
        private float stuckMinPlanarMove = 0.025f;

        [Header("Атака")]
        [SerializeField, Min(0.1f), Tooltip("Дистанция, на которой атака может попасть по Галахаду.")] private float attackDistance = 0.95f;
        [SerializeField, Min(0), Tooltip("Добавка к дистанции удара, компенсирующая капсулы CharacterController игрока и демона.")] private float attackColliderAllowance = 0.30f;
        [SerializeField, Min(0), Tooltip("Высота центра зоны удара над землёй.")] private float attackAreaHeight = 0.95f;
        /// <summary>
        /// This is the full width of the sector; IsPointInsideAttackSector allows half on each
        /// side, so 95 means 47.5 degrees left or right of forward.
        /// </summary>
        [SerializeField, Range(1, 180), Tooltip("Угол перед демоном, в котором атака считается попаданием.")] private float attackAngle = 95f;
        [SerializeField, Tooltip("Слои, по которым проверяется зона удара демона.")] private LayerMask attackHitMask = ~0;
        [SerializeField, Tooltip("Удар демона может задевать Галахада.")] private bool attackCanHitPlayer = true;
        [SerializeField, Tooltip("Игнорировать физическое столкновение живого демона с коллайдерами Галахада, чтобы демон мог войти в дистанцию удара.")]
        private bool ignorePlayerCollisionWhileAlive = true;
        [SerializeField, Tooltip("Игнорировать столкновения CharacterController между демонами, чтобы они не толкали друг друга в очереди вокруг игрока.")]
        private bool ignoreOtherDemonControllers = true;
        [SerializeField, Tooltip("Отладочная настройка: удар демона может задевать других TargetableEnemy в зоне перед ним.")]
        private bool attackCanHitOtherTargetableEnemies;
        /// <summary>
        /// Dealt once per swing to each distinct player or enemy object, because TryRegisterHit
        /// keys on GameObject instance IDs.
        /// </summary>
        [SerializeField, Min(0), Tooltip("Урон одной атаки демона.")] private float attackDamage = 18f;
        /// <summary>
        /// Set in full when AttackRoutine ends; dodge and hit interrupts only raise the cooldown to
        /// a small floor instead.
        /// </summary>
        [SerializeField, Min(0), Tooltip("Пауза между атаками.")] private float attackCooldown = 1.35f;
        /// <summary>
        /// The hit check happens on the first frame whose timer reaches this value, and only if
        /// that comes before attackDuration ends the loop.
        /// </summary>
        [SerializeField, Min(0), Tooltip("Через сколько секунд после старта анимации проходит проверка попадания.")] private float attackHitMoment = 0.42f;
        [SerializeField, Min(0.05f), Tooltip("Через сколько секунд демон снова получает управление после атаки.")] private float attackDuration = 1.05f;
        [SerializeField, Range(0, 0.25f), Tooltip("Длительность прямого перехода в state атаки. Нужна как страховка, если trigger-переход не сработал в билде.")]
        private float attackCrossFadeDuration = 0.04f;
        [SerializeField, Tooltip("Чередовать Attack_01 и Attack_02, если вторая атака подключена.")]
        private bool alternateAttacks = true;
        [SerializeField, Min(0), Tooltip("Сколько секунд демон не двигается после обычного попадания по нему.")]
        private float hitReactionLockDuration = 0.56f;

        [Header("Окружение игрока")]
        [SerializeField, Min(0.2f), Tooltip("Дистанция, которую демон старается держать вокруг Галахада в бою.")] private float surroundDistance = 1.05f;
        [SerializeField, Min(0.01f), Tooltip("Допустимая погрешность дистанции окружения.")] private float surroundDistanceTolerance = 0.2f;
        /// <summary>
        /// Weight of the sideways tangent in both the near-approach blend and the close orbit in
        /// GetCombatMoveDirection.
        /// </summary>
        [SerializeField, Range(0, 1), Tooltip("Насколько активно демон двигается боком вокруг игрока, пока ждёт момент атаки.")] private float orbitWeight = 0.5f;
        [SerializeField, Range(0, 1), Tooltip("Насколько сильно демон возвращается к своему месту в окружении.")] private float surroundSlotCorrection = 0.42f;
        /// <summary>
        /// Applies within effective attack distance plus tolerance. With the default run speed of
        /// 3.4 the demon moves at about 1.29 units per second there.
        /// </summary>
        [SerializeField, Range(0.1f, 1f), Tooltip("Множитель скорости, когда демон уже рядом и обходит Галахада.")] private float closeOrbitSpeedMultiplier = 0.38f;

        [Header("Очередь атак")]
        [SerializeField, Min(1), Tooltip("Сколько демонов могут атаковать одновременно.")]
        private int maxSimultaneousAttackers = 2;
        [SerializeField, Min(0), Tooltip("Минимальная общая пауза между стартами атак разных демонов.")]
        private float minGlobalAttackPause = 0.45f;
        [SerializeField, Min(0), Tooltip("Максимальная общая пауза между стартами атак разных демонов.")]
        private float maxGlobalAttackPause = 1.2f;
        [SerializeField, Min(0), Tooltip("Минимальная личная пауза демона перед следующей попыткой атаки.")]
        private float minPersonalAttackPause = 1.05f;
        [SerializeField, Min(0), Tooltip("Максимальная личная пауза демона перед следующей попыткой атаки.")]
        private float maxPersonalAttackPause = 3.1f;
        [SerializeField, Min(0), Tooltip("Минимальная задержка первой атаки после обнаружения игрока.")]
        private float minFirstAttackDelay = 0.65f;
        [SerializeField, Min(0), Tooltip("Максимальная задержка первой атаки после обнаружения игрока.")]
        private float maxFirstAttackDelay = 2.35f;

        [Header("Параметры Animator")]
        [SerializeField, Tooltip("Int-параметр состояния движения: 0 Idle, 1 Walk, 2 Run, 3 Left Walk, 4 Right Walk.")]
        private string movementStateParameter = "MovementState";
        [SerializeField, Tooltip("Bool-параметр бега.")]
        private string isMovingParameter = "IsMoving";
        [SerializeField, Tooltip("Float-параметр скорости.")]
        private string runSpeedParameter = "RunSpeed";
        [SerializeField, Tooltip("Trigger первой атаки.")]
        private string attack01Trigger = "Attack_01";
        [SerializeField, Tooltip("Trigger второй атаки.")]
        private string attack02Trigger = "Attack_02";
        [SerializeField, Tooltip("Trigger уклонения от удара игрока.")]
        private string dodgeTrigger = "Dodge";
        [SerializeField, Tooltip("State первой атаки в Animator.")]
        private string attack01StateName = "Demon_Attack_01";
        [SerializeField, Tooltip("State второй атаки в Animator.")]
        private string attack02StateName = "Demon_Attack_02";
        [Header("States мирных анимаций")]
        [SerializeField, Tooltip("State Run в Animator.")]
        private string runStateName = "Demon_Run";
        [SerializeField, Tooltip("State Dodge в Animator.")]
        private string dodgeStateName = "Demon_Dodge";
        [SerializeField, Tooltip("State движения влево относительно взгляда на игрока.")]
        private string leftWalkStateName = "Demon_Left_Walk";
        [SerializeField, Tooltip("State движения вправо относительно взгляда на игрока.")]
        private string rightWalkStateName = "Demon_Right_Walk";
        /// <summary>
        /// Played for a fixed 1.55 seconds by BeginIndicate, after which the demon always moves on
        /// to Speak.
        /// </summary>
        [SerializeField, Tooltip("State Indicates в Animator.")]
        private string indicateStateName = "Demon_Indicates";
        [SerializeField, Tooltip("Первый state разговора в Animator.")]
        private string speakStateName = "Demon_Speak";
        [SerializeField, Tooltip("Второй state разговора в Animator.")]
        private string speak02StateName = "Demon_Speak_02";

        [Header("Гизмо")]
        [SerializeField, Tooltip("Показывать в Scene View сектор удара демона.")]
        private bool showAttackGizmos = true;
        [SerializeField, Tooltip("Цвет гизмо зоны удара демона.")]
        private Color attackGizmoColor = new Color(1f, 0.18f, 0.05f, 0.55f);
        [SerializeField, Tooltip("Цвет гизмо дистанции обнаружения демона.")]
        private Color aggroGizmoColor = new Color(1f, 0.78f, 0.05f, 0.26f);

        /// <summary>
        /// NonAlloc queries return at most the buffer length, so colliders past 48 in one swing are
        /// not considered.
        /// </summary>
        private readonly Collider[] attackOverlapBuffer = new Collider[48];
        private readonly RaycastHit[] obstacleHitBuffer = new RaycastHit[12];
        /// <summary>
        /// Shared by IsPointInsideObstacle and GetCloseObstacleRepulsion; each one reads its
        /// results fully before the next query overwrites the buffer.
        /// </summary>
        private readonly Collider[] obstacleOverlapBuffer = new Collider[16];
        /// <summary>
        /// Cleared at the start of each hit check, so a player with several colliders in the sector
        /// takes damage once per swing.
        /// </summary>
        private readonly HashSet<int> hitObjectIds = new HashSet<int>();

        private PlayerHealth targetHealth;
        /// <summary>
        /// Non-null means a swing is running. Update then only applies gravity, and AttackRoutine
        /// handles facing until it clears this itself.
        /// </summary>
        private Coroutine attackRoutine;
        private float verticalVelocity;
        /// <summary>
        /// Counted down only on frames that reach the combat path in Update, that is, with a living
        /// target and no dodge or hit lock.
        /// </summary>
        private float cooldownTimer;
        /// <summary>
        /// Advanced only when alternation is possible; even values choose the first attack, so
        /// swings go 1, 2, 1, 2.
        /// </summary>
        private int nextAttackIndex;
        /// <summary>
        /// Plus or minus one, picked at random in Awake; it flips which side the Cross(up,
        /// toward-player) tangent points to during orbiting.
        /// </summary>
        private int orbitDirection = 1;
        private bool hasAggro;
        private Vector3 spawnPosition;
        private Vector3 wanderTarget;
        private float wanderPauseTimer;
        private bool hasWanderTarget;
        private float nextPersonalAttackTime;
        /// <summary>
        /// A random angle per demon so that several demons aim at different points on the ring
        /// around the player.
        /// </summary>
        private float surroundAngleOffset;
        /// <summary>
        /// Set when TryReserve succeeds and cleared by ReleaseAttackReservation, so Release is sent
        /// to the coordinator once per reservation.
        /// </summary>
        private bool hasAttackReservation;
        private bool playerCollisionIgnored;
        private float nextDemonCollisionRefreshTime;
        /// <summary>
        /// Set by obstacle hits and stuck recovery, and used for up to obstacleBypassUntil while
        /// the way stays obstructed.
        /// </summary>
        private Vector3 obstacleBypassDirection;
        private float obstacleBypassUntil;
        private float nextObstacleSideSwitchTime;
        /// <summary>
        /// Plus one means the left tangent in ChooseObstacleTangent and minus one the right;
        /// UpdateStuckRecovery flips it.
        /// </summary>
        private int preferredObstacleSide = 1;
        /// <summary>
        /// Position seen at the previous UpdateStuckRecovery call; the planar difference from it is
        /// the movement actually achieved.
        /// </summary>
        private Vector3 lastPlanarPosition;
        private float stuckTimer;

        /// <summary>
        /// Wander walks to random points, Visit walks to a partner, and Think, Speak and Indicate
        /// are timed pauses driven by socialTimer.
        /// </summary>
        private enum DemonSocialState
        {
            Wander,
            Visit,
            Think,
            Speak,
            Indicate
        }

        private DemonSocialState socialState = DemonSocialState.Wander;
        /// <summary>
        /// Can stay null during Speak and Indicate when no partner was found; the pause then just
        /// skips turning toward anyone.
        /// </summary>
        private Transform socialPartner;
        private float socialTimer;
        private float nextIndicateTime;
        private bool useSecondSpeakAnimation;
        /// <summary>
        /// The last social clip started, so PlaySocialAnimation does not restart the same clip. Any
        /// movement or non-Idle locomotion clears it.
        /// </summary>
        private string activeSocialAnimationState;
        private float dodgeTimer;
        /// <summary>
        /// Kept apart from dodgeTimer so UpdateDodgeReaction can scale the push by the fraction of
        /// the dodge left.
        /// </summary>
        private float dodgeTotalDuration;
        private Vector3 dodgeVelocity;
        private Transform dodgeSource;
        private float hitReactionTimer;

        /// <summary>
        /// Ordinals 0 to 4 are written to the Animator int parameter as is, matching the values
        /// listed in the movementStateParameter tooltip.
        /// </summary>
        private enum DemonLocomotionState
        {
            Idle,
            Walk,
            Run,
            LeftWalk,
            RightWalk
        }

        /// <summary>
        /// The random draws only need Time.time, so they can run before the components are
        /// resolved. RefreshIgnoredCollisions needs characterController and the cached
        /// targetHealth, so it runs last.
        /// </summary>
        private void Awake()
        {
            spawnPosition = transform.position;
            lastPlanarPosition = transform.position;
            // A random ring angle and orbit side for each demon stop a group from stacking on the
            // same slot or circling in lockstep.
            surroundAngleOffset = Random.Range(0f, 360f);
            orbitDirection = Random.value < 0.5f ? -1 : 1;
            SchedulePersonalAttack(minFirstAttackDelay, maxFirstAttackDelay);
            // With the default interval of 15, the first gesture comes between 2 and 15 seconds
            // after start; an interval below 2 still gives 2.
            nextIndicateTime = Time.time + Random.Range(2.0f, Mathf.Max(2.0f, indicateInterval));

            if (animator == null)
                animator = GetComponentInChildren<Animator>();

            if (characterController == null)
                characterController = GetComponent<CharacterController>();

            if (targetableEnemy == null)
                targetableEnemy = GetComponent<TargetableEnemy>();

            FindTargetIfNeeded();
            RefreshIgnoredCollisions();
        }

        /// <summary>
        /// Clearing attackRoutine matters because Update treats a non-null value as a swing in
        /// progress; releasing the reservation frees the coordinator slot for other demons.
        /// </summary>
        private void OnDisable()
        {
            if (attackRoutine != null)
            {
                StopCoroutine(attackRoutine);
                attackRoutine = null;
            }

            ReleaseAttackReservation();

        }

        /// <summary>
        /// Returns false without touching anything when the Animator or controller is missing or
        /// inactive. Otherwise it cancels any swing first, and that cancellation stays even if
        /// neither the dodge state nor the trigger exists and the motion is rolled back at the end.
        /// </summary>
        public bool TryStartDodgeReaction(Transform attacker, float duration, float backwardImpulse, string stateName, string triggerName, float transitionDuration)
        {
            if (animator == null || characterController == null || !characterController.enabled || !isActiveAndEnabled)
            {
                return false;
            }

            if (attackRoutine != null)
            {
                StopCoroutine(attackRoutine);
                attackRoutine = null;
            }

            ReleaseAttackReservation();
            ResetAnimatorTrigger(attack01Trigger);
            ResetAnimatorTrigger(attack02Trigger);
            activeSocialAnimationState = null;
            hitReactionTimer = 0f;
            // A floor, not a reset: a longer cooldown that is already running is kept.
            cooldownTimer = Mathf.Max(cooldownTimer, 0.35f);
            SchedulePersonalAttack(minPersonalAttackPause, maxPersonalAttackPause);

            // The push points from the attacker to the demon on the ground plane; when there is no
            // attacker, or the two stand on the same spot, the demon backs straight out behind
            // itself.
            Vector3 awayFromAttacker = attacker != null
                ? Vector3.ProjectOnPlane(transform.position - attacker.position, Vector3.up)
                : -transform.forward;

            if (awayFromAttacker.sqrMagnitude <= 0.001f)
            {
                awayFromAttacker = -transform.forward;
            }

            // The demon faces the attacker, and awayFromAttacker is the push direction.
            // UpdateDodgeReaction then turns it to face the attacker again each frame.
            FaceDirection(-awayFromAttacker);

            // The duration has a 0.05 second floor so the fade division in UpdateDodgeReaction
            // stays defined; a negative impulse becomes no push at all.
            dodgeTotalDuration = Mathf.Max(0.05f, duration);
            dodgeTimer = dodgeTotalDuration;
            dodgeVelocity = awayFromAttacker.normalized * Mathf.Max(0f, backwardImpulse);
            dodgeSource = attacker;

            // Empty arguments fall back to the serialized dodge state and trigger names.
            string dodgeState = string.IsNullOrWhiteSpace(stateName) ? dodgeStateName : stateName;
            string dodgeTriggerName = string.IsNullOrWhiteSpace(triggerName) ? dodgeTrigger : triggerName;
            if (TryCrossFadeState(dodgeState, transitionDuration))
            {
                return true;
            }

            if (TrySetAnimatorTrigger(dodgeTriggerName))
            {
                return true;
            }

            // Neither animation could start, so the motion is undone and Update will not enter the
            // dodge branch.
            dodgeTimer = 0f;
            dodgeVelocity = Vector3.zero;
            dodgeSource = null;
            return false;
        }

        /// <summary>
        /// Cancels both a swing and a dodge, then freezes the demon for the hit lock and sets the
        /// attack cooldown to at least 0.45 seconds and a fresh personal pause.
        /// </summary>
        public void InterruptForHit()
        {
            if (attackRoutine != null)
            {
                StopCoroutine(attackRoutine);
                attackRoutine = null;
            }

            ReleaseAttackReservation();
            ResetAnimatorTrigger(attack01Trigger);
            ResetAnimatorTrigger(attack02Trigger);
            ResetAnimatorTrigger(dodgeTrigger);
            dodgeTimer = 0f;
            dodgeVelocity = Vector3.zero;
            dodgeSource = null;
            hitReactionTimer = Mathf.Max(hitReactionTimer, hitReactionLockDuration);
            cooldownTimer = Mathf.Max(cooldownTimer, 0.45f);
            SchedulePersonalAttack(minPersonalAttackPause, maxPersonalAttackPause);
            SetLocomotion(DemonLocomotionState.Idle);
        }

        /// <summary>
        /// Priority order each frame: dodge motion, hit lock, inactive or defeated, no living
        /// player (peaceful mode), then combat. Each earlier branch returns, so at most one of them
        /// moves the demon.
        /// </summary>
        private void Update()
        {
            if (characterController == null || !characterController.enabled || !characterController.gameObject.activeInHierarchy)
            {
                return;
            }

            if (dodgeTimer > 0f)
            {
                UpdateDodgeReaction();
                return;
            }

            if (hitReactionTimer > 0f)
            {
                hitReactionTimer = Mathf.Max(0f, hitReactionTimer - Time.deltaTime);
                ApplyGravity(Vector3.zero);
                SetLocomotion(DemonLocomotionState.Idle);
                return;
            }

            // When the enemy waits for execution, locomotion is not reset to Idle, so the
            // Animator's current state is left as it is; gravity still applies.
            if (!activeInPrototype || targetableEnemy == null || !targetableEnemy.IsAlive || targetableEnemy.CanBeFinished)
            {
                if (targetableEnemy == null || !targetableEnemy.IsWaitingForExecution)
                {
                    SetLocomotion(DemonLocomotionState.Idle);
                }

                ApplyGravity(Vector3.zero);
                return;
            }

            // Both calls are cheap after the first success: the lookup returns early, and the
            // demon collision refresh runs at most every 1.25 seconds.
            FindTargetIfNeeded();
            RefreshIgnoredCollisions();

            if (target == null || targetHealth == null || targetHealth.IsDead)
            {
                UpdatePeacefulWander();
                return;
            }

            cooldownTimer = Mathf.Max(0f, cooldownTimer - Time.deltaTime);

            Vector3 toTarget = Vector3.ProjectOnPlane(target.position - transform.position, Vector3.up);
            float distance = toTarget.magnitude;
            // Catching the change from no aggro to aggro lets the first-attack delay and the end
            // of social behaviour happen once per engagement, not every frame.
            bool wasAggroBeforeUpdate = hasAggro;
            UpdateAggro(distance);

            if (!wasAggroBeforeUpdate && hasAggro)
            {
                SchedulePersonalAttack(minFirstAttackDelay, maxFirstAttackDelay);
                CancelPeacefulSocial(runStateName);
            }

            // During a swing only gravity is applied here; AttackRoutine handles facing, and
            // movement waits until it ends.
            if (!hasAggro || attackRoutine != null)
            {
                if (!hasAggro)
                {
                    UpdatePeacefulWander();
                    return;
                }

                ApplyGravity(Vector3.zero);
                return;
            }

            float effectiveAttackDistance = GetEffectiveAttackDistance();

            // All three gates have to pass: planar range, the demon's own cooldown after its last
            // swing, and its randomized next-attempt time.
            if (distance <= effectiveAttackDistance && cooldownTimer <= 0f && Time.time >= nextPersonalAttackTime)
            {
                // The coordinator gets the limits; when it refuses, a short random retry delay
                // follows so the demon keeps orbiting and does not stall.
                if (EnemyAttackCoordinator.TryReserve(this, maxSimultaneousAttackers, minGlobalAttackPause, maxGlobalAttackPause))
                {
                    hasAttackReservation = true;
                    attackRoutine = StartCoroutine(AttackRoutine());
                    return;
                }
                else
                {
                    // Мягкая повторная попытка позже, чтобы демоны не дёргались в стоячем состоянии.
                    SchedulePersonalAttack(0.35f, 1.15f);
                }
            }

            Vector3 moveDirection = GetCombatMoveDirection(toTarget, distance);
            // Example with an effective distance of 1.75 and a tolerance of 0.2: within 1.95 of
            // the player the demon moves at the reduced orbit speed, farther out at the full run
            // speed.
            float speed = distance <= effectiveAttackDistance + surroundDistanceTolerance ? runSpeed * closeOrbitSpeedMultiplier : runSpeed;

            moveDirection = GetAvoidedMoveDirection(moveDirection, target.position);
            // Within effective distance plus 0.65 the demon keeps facing the player while
            // strafing; farther out it faces where it is going.
            FaceDirection(distance <= effectiveAttackDistance + 0.65f ? toTarget : moveDirection);
            ApplyGravity(moveDirection * speed);
            // No wander target is re-picked here, because combat movement does not use one.
            UpdateStuckRecovery(moveDirection, speed, false);
            SetLocomotion(GetCombatLocomotion(moveDirection, distance, effectiveAttackDistance));
        }

        /// <summary>
        /// The push fades linearly as dodgeTimer runs out. Example: duration 0.5 and impulse 4
        /// start at 4 units per second, drop to 2 halfway, and cover about 1 unit in all.
        /// </summary>
        private void UpdateDodgeReaction()
        {
            if (dodgeSource != null)
            {
                Vector3 attackerDirection = Vector3.ProjectOnPlane(dodgeSource.position - transform.position, Vector3.up);
                FaceDirection(attackerDirection);
            }

            float normalizedTime = dodgeTotalDuration > 0.001f
                ? Mathf.Clamp01(dodgeTimer / dodgeTotalDuration)
                : 0f;
            Vector3 dodgeStep = dodgeVelocity * normalizedTime;
            ApplyGravity(dodgeStep);
            dodgeTimer = Mathf.Max(0f, dodgeTimer - Time.deltaTime);

            // On the frame the timer ends, Idle is set so the next Update resumes normal logic
            // from a neutral animation.
            if (dodgeTimer <= 0f)
            {
                dodgeVelocity = Vector3.zero;
                dodgeSource = null;
                SetLocomotion(DemonLocomotionState.Idle);
            }
        }

        /// <summary>
        /// Runs for attackDuration seconds and checks for a hit once, at attackHitMoment. If the
        /// demon dies or becomes finishable, the loop breaks early, but the cooldown, next pause
        /// and reservation release after it still run.
        /// </summary>
        private IEnumerator AttackRoutine()
        {
            SetLocomotion(DemonLocomotionState.Idle);
            PlayNextAttackAnimation();

            float timer = 0f;
            bool damageApplied = false;

            while (timer < attackDuration)
            {
                if (targetableEnemy == null || !targetableEnemy.IsAlive || targetableEnemy.CanBeFinished)
                    break;

                // Without a target the vector is zero, and FaceDirection ignores it, so the demon
                // keeps its current heading.
                Vector3 toTarget = target != null
                    ? Vector3.ProjectOnPlane(target.position - transform.position, Vector3.up)
                    : Vector3.zero;

                FaceDirection(toTarget);
                ApplyGravity(Vector3.zero);

                if (!damageApplied && timer >= attackHitMoment)
                {
                    damageApplied = true;
                    TryApplyAttackDamage();
                }

                timer += Time.deltaTime;
                yield return null;
            }

            // These run only after the loop, so an interrupt that stops the coroutine has to do
            // its own reservation release, as the dodge and hit paths do.
            cooldownTimer = attackCooldown;
            SchedulePersonalAttack(minPersonalAttackPause, maxPersonalAttackPause);
            ReleaseAttackReservation();
            attackRoutine = null;
        }

        /// <summary>
        /// The slot sits on the surroundDistance ring around the player at this demon's angle
        /// offset, which swings by up to 18 degrees on a sine wave of about a 15 second period. Far
        /// away the demon heads for the slot. Just outside the ring but near attack range, it
        /// blends slot approach with a sideways step. On or inside the ring it orbits along the
        /// tangent, pulled back toward the slot, and pushed outward when too close.
        /// </summary>
        private Vector3 GetCombatMoveDirection(Vector3 toTarget, float distance)
        {
            if (target == null || toTarget.sqrMagnitude <= 0.001f)
                return Vector3.zero;

            Vector3 towardTarget = toTarget.normalized;
            Vector3 awayFromTarget = -towardTarget;
            // Adding surroundAngleOffset inside the sine also desynchronizes the wobble phase
            // between demons.
            Quaternion angleRotation = Quaternion.AngleAxis(surroundAngleOffset + Mathf.Sin(Time.time * 0.42f + surroundAngleOffset) * 18f, Vector3.up);
            Vector3 surroundSlot = angleRotation * Vector3.forward;
            Vector3 slotPosition = target.position + surroundSlot * surroundDistance;
            Vector3 toSlot = Vector3.ProjectOnPlane(slotPosition - transform.position, Vector3.up);

            // With the defaults 1.05 and 0.2, anything beyond 1.25 from the player counts as
            // outside the ring.
            if (distance > surroundDistance + surroundDistanceTolerance)
            {
                if (distance <= GetEffectiveAttackDistance() + 0.65f)
                {
                    // Cross(up, dir) is the right-hand side of dir, so orbitDirection 1 sidesteps
                    // to the right and -1 to the left.
                    Vector3 sideDirection = Vector3.Cross(Vector3.up, towardTarget) * orbitDirection;
                    Vector3 slotApproach = toSlot.sqrMagnitude > 0.001f ? toSlot.normalized : towardTarget;
                    Vector3 orbitApproach = slotApproach * 0.55f + sideDirection * orbitWeight;
                    return orbitApproach.sqrMagnitude > 0.001f ? orbitApproach.normalized : slotApproach;
                }

                return toSlot.sqrMagnitude > 0.001f
                    ? toSlot.normalized
                    : towardTarget;
            }

            Vector3 tangent = Vector3.Cross(Vector3.up, towardTarget) * orbitDirection;
            Vector3 slotCorrection = toSlot.sqrMagnitude > 0.001f
                ? toSlot.normalized * surroundSlotCorrection
                : Vector3.zero;

            // Example: stopDistance 0.85 gives 0.697; closer than that, a full unit away from the
            // player is added so the demon backs off while orbiting.
            if (distance < Mathf.Max(0.35f, stopDistance * 0.82f))
                slotCorrection += awayFromTarget;

            Vector3 combatDirection = tangent * orbitWeight + slotCorrection;
            return combatDirection.sqrMagnitude > 0.001f ? combatDirection.normalized : Vector3.zero;
        }

        /// <summary>
        /// Far from the player the demon always plays Run. Nearer, the move direction is put in
        /// local space: a sideways part up to 0.38 (roughly within 22 degrees of forward or back)
        /// still plays Run, and larger sideways parts pick the left or right walk by sign.
        /// </summary>
        private DemonLocomotionState GetCombatLocomotion(Vector3 moveDirection, float distance, float effectiveAttackDistance)
        {
            if (moveDirection.sqrMagnitude <= 0.001f)
            {
                return DemonLocomotionState.Idle;
            }

            // Example with an effective distance of 1.75 and a tolerance of 0.2: beyond 2.9 the
            // demon plays Run whatever its direction.
            if (distance > effectiveAttackDistance + surroundDistanceTolerance + 0.95f)
            {
                return DemonLocomotionState.Run;
            }

            Vector3 localMove = transform.InverseTransformDirection(moveDirection.normalized);
            if (Mathf.Abs(localMove.x) <= 0.38f)
            {
                return DemonLocomotionState.Run;
            }

            return localMove.x < 0f
                ? DemonLocomotionState.LeftWalk
                : DemonLocomotionState.RightWalk;
        }

        /// <summary>
        /// A negative minimum is raised to zero for the lower bound, and a maximum below the
        /// minimum collapses the range. Example: 1.05 and 3.1 give an attempt 1.05 to 3.1 seconds
        /// from now.
        /// </summary>
        private void SchedulePersonalAttack(float minDelay, float maxDelay)
        {
            nextPersonalAttackTime = Time.time + Random.Range(Mathf.Max(0f, minDelay), Mathf.Max(minDelay, maxDelay));
        }

        /// <summary>
        /// Safe to call repeatedly: the flag makes sure Release reaches the coordinator once per
        /// successful reservation.
        /// </summary>
        private void ReleaseAttackReservation()
        {
            if (!hasAttackReservation)
            {
                return;
            }

            hasAttackReservation = false;
            EnemyAttackCoordinator.Release(this);
        }

        /// <summary>
        /// Handles the non-social walk itself and hands over to UpdatePeacefulSocial when social
        /// behaviour is on; a running swing also keeps the demon idle here.
        /// </summary>
        private void UpdatePeacefulWander()
        {
            if (!walkBeforeAggro || attackRoutine != null)
            {
                ApplyGravity(Vector3.zero);
                SetLocomotion(DemonLocomotionState.Idle);
                return;
            }

            if (socialBeforeAggro)
            {
                UpdatePeacefulSocial();
                return;
            }

            if (wanderPauseTimer > 0f)
            {
                wanderPauseTimer = Mathf.Max(0f, wanderPauseTimer - Time.deltaTime);
                ApplyGravity(Vector3.zero);
                SetLocomotion(DemonLocomotionState.Idle);
                return;
            }

            // A new point is picked when none exists or the 3D distance is within reach; the
            // planar check below then catches a pick that is already reached, such as the spawn
            // fallback while standing on it.
            if (!hasWanderTarget || Vector3.Distance(transform.position, wanderTarget) <= wanderPointReachDistance)
            {
                PickNewWanderTarget();
            }

            Vector3 toWander = Vector3.ProjectOnPlane(wanderTarget - transform.position, Vector3.up);
            if (toWander.magnitude <= wanderPointReachDistance)
            {
                hasWanderTarget = false;
                // Reaching a point starts a random pause and drops the target, so the next pick
                // happens after the pause ends.
                wanderPauseTimer = Random.Range(minWanderPause, Mathf.Max(minWanderPause, maxWanderPause));
                ApplyGravity(Vector3.zero);
                SetLocomotion(DemonLocomotionState.Idle);
                return;
            }

            Vector3 moveDirection = GetAvoidedMoveDirection(toWander.normalized, wanderTarget);
            FaceDirection(moveDirection);
            ApplyGravity(moveDirection * walkSpeed);
            // repickWanderTarget is true, so getting stuck also drops the current point and picks
            // a fresh one next frame.
            UpdateStuckRecovery(moveDirection, walkSpeed, true);
            SetLocomotion(DemonLocomotionState.Walk);
        }

        /// <summary>
        /// A due Indicate can interrupt Wander, Think or Speak, but not a visit in progress or an
        /// Indicate already playing; the switch then runs whichever state is current.
        /// </summary>
        private void UpdatePeacefulSocial()
        {
            if (Time.time >= nextIndicateTime && socialState != DemonSocialState.Visit && socialState != DemonSocialState.Indicate)
            {
                BeginIndicate();
            }

            switch (socialState)
            {
                case DemonSocialState.Visit:
                    UpdateSocialVisit();
                    break;
                case DemonSocialState.Think:
                    UpdateSocialPause(DemonSocialState.Think);
                    break;
                case DemonSocialState.Speak:
                    UpdateSocialPause(DemonSocialState.Speak);
                    break;
                case DemonSocialState.Indicate:
                    UpdateSocialPause(DemonSocialState.Indicate);
                    break;
                default:
                    UpdateSocialWander();
                    break;
            }
        }

        /// <summary>
        /// An invalid partner sends the demon back to Wander. Otherwise it walks to a point
        /// socialTalkDistance short of the partner and starts Speak within talk distance plus
        /// reach; with 1.45 and 0.35 that is 1.8.
        /// </summary>
        private void UpdateSocialVisit()
        {
            if (!IsValidSocialPartner(socialPartner))
            {
                socialState = DemonSocialState.Wander;
                socialPartner = null;
                return;
            }

            Vector3 toPartner = Vector3.ProjectOnPlane(socialPartner.position - transform.position, Vector3.up);
            if (toPartner.magnitude <= socialTalkDistance + wanderPointReachDistance)
            {
                BeginSpeak(socialPartner);
                return;
            }

            Vector3 destination = socialPartner.position - toPartner.normalized * socialTalkDistance;
            MovePeacefullyTowards(destination);
        }

        /// <summary>
        /// A leftover pause finishes before the next action is chosen; reaching the wander point
        /// starts Think, which then leads to ChooseNextPeacefulAction.
        /// </summary>
        private void UpdateSocialWander()
        {
            if (wanderPauseTimer > 0f)
            {
                wanderPauseTimer = Mathf.Max(0f, wanderPauseTimer - Time.deltaTime);
                ApplyGravity(Vector3.zero);
                SetLocomotion(DemonLocomotionState.Idle);

                if (wanderPauseTimer <= 0f)
                {
                    ChooseNextPeacefulAction();
                }

                return;
            }

            if (!hasWanderTarget || Vector3.Distance(transform.position, wanderTarget) <= wanderPointReachDistance)
            {
                PickNewWanderTarget();
            }

            bool arrived = MovePeacefullyTowards(wanderTarget);
            if (arrived)
            {
                hasWanderTarget = false;
                BeginThink();
            }
        }

        /// <summary>
        /// Think and Speak both end in ChooseNextPeacefulAction; Indicate always chains into Speak
        /// with the same partner, even a null one.
        /// </summary>
        private void UpdateSocialPause(DemonSocialState pauseState)
        {
            FaceSocialPartner();
            ApplyGravity(Vector3.zero);
            SetLocomotion(DemonLocomotionState.Idle);

            socialTimer = Mathf.Max(0f, socialTimer - Time.deltaTime);
            if (socialTimer > 0f)
            {
                return;
            }

            if (pauseState == DemonSocialState.Indicate)
            {
                BeginSpeak(socialPartner);
                return;
            }

            ChooseNextPeacefulAction();
        }

        /// <summary>
        /// Returns true once within wanderPointReachDistance on the ground plane; each step with
        /// movement clears the social clip, so Speak or Indicate starts again after walking.
        /// </summary>
        private bool MovePeacefullyTowards(Vector3 destination)
        {
            Vector3 toDestination = Vector3.ProjectOnPlane(destination - transform.position, Vector3.up);
            if (toDestination.magnitude <= wanderPointReachDistance)
            {
                ApplyGravity(Vector3.zero);
                SetLocomotion(DemonLocomotionState.Idle);
                return true;
            }

            activeSocialAnimationState = null;
            Vector3 moveDirection = GetAvoidedMoveDirection(toDestination.normalized, destination);
            FaceDirection(moveDirection);
            ApplyGravity(moveDirection * walkSpeed);
            UpdateStuckRecovery(moveDirection, walkSpeed, true);
            SetLocomotion(DemonLocomotionState.Walk);
            return false;
        }

        /// <summary>
        /// With a partner in range and a 0.45 chance, the outcomes are: visit 45%, talk in place
        /// 27.5% (half of the remaining 55%), wander 27.5%. A talk in place can use a partner up to
        /// socialSearchRadius away, since no approach is made.
        /// </summary>
        private void ChooseNextPeacefulAction()
        {
            // The visit roll comes first, so the costly scene-wide search runs only when the roll
            // succeeds.
            if (Random.value <= visitOtherDemonChance && TryFindSocialPartner(out Transform partner))
            {
                socialPartner = partner;
                socialState = DemonSocialState.Visit;
                return;
            }

            if (TryFindSocialPartner(out Transform nearbyPartner) && Random.value < 0.5f)
            {
                BeginSpeak(nearbyPartner);
                return;
            }

            socialPartner = null;
            socialState = DemonSocialState.Wander;
            PickNewWanderTarget();
        }

        /// <summary>
        /// No animation is started; the Idle locomotion set by UpdateSocialPause is what plays
        /// during thinking.
        /// </summary>
        private void BeginThink()
        {
            socialPartner = null;
            socialState = DemonSocialState.Think;
            socialTimer = Random.Range(minThinkDuration, Mathf.Max(minThinkDuration, maxThinkDuration));
            activeSocialAnimationState = null;
        }

        /// <summary>
        /// Each call switches between the two speak clips, whichever state the demon came from.
        /// </summary>
        private void BeginSpeak(Transform partner)
        {
            socialPartner = IsValidSocialPartner(partner) ? partner : null;
            socialState = DemonSocialState.Speak;
            socialTimer = Random.Range(minSpeakDuration, Mathf.Max(minSpeakDuration, maxSpeakDuration));
            string speakState = useSecondSpeakAnimation ? speak02StateName : speakStateName;
            useSecondSpeakAnimation = !useSecondSpeakAnimation;
            PlaySocialAnimation(speakState);
        }

        /// <summary>
        /// The next gesture is scheduled from now, not from the previous schedule; a missing
        /// partner is searched once, and it may stay null.
        /// </summary>
        private void BeginIndicate()
        {
            nextIndicateTime = Time.time + Mathf.Max(0.5f, indicateInterval);

            if (socialPartner == null)
            {
                TryFindSocialPartner(out socialPartner);
            }

            socialState = DemonSocialState.Indicate;
            socialTimer = 1.55f;
            PlaySocialAnimation(indicateStateName);
        }

        private void FaceSocialPartner()
        {
            if (!IsValidSocialPartner(socialPartner))
            {
                return;
            }

            Vector3 toPartner = Vector3.ProjectOnPlane(socialPartner.position - transform.position, Vector3.up);
            FaceDirection(toPartner);
        }

        /// <summary>
        /// Resets every social field and cross-fades to the given state at once, so no talking clip
        /// goes on into combat.
        /// </summary>
        private void CancelPeacefulSocial(string locomotionStateName)
        {
            socialState = DemonSocialState.Wander;
            socialPartner = null;
            socialTimer = 0f;
            activeSocialAnimationState = null;
            TryCrossFadeState(locomotionStateName, 0.08f);
        }

        /// <summary>
        /// Scans every DemonAIController in the scene on each call and keeps the nearest living one
        /// within socialSearchRadius, using 3D distance. On equal distances the first one found is
        /// kept, because of the &gt;= test.
        /// </summary>
        private bool TryFindSocialPartner(out Transform partner)
        {
            partner = null;
            float bestDistance = Mathf.Infinity;
            DemonAIController[] demons = FindObjectsByType<DemonAIController>(FindObjectsSortMode.None);

            for (int i = 0; i < demons.Length; i++)
            {
                DemonAIController other = demons[i];
                if (other == null || other == this || !other.isActiveAndEnabled || other.targetableEnemy == null || !other.targetableEnemy.IsAlive)
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, other.transform.position);
                if (distance > socialSearchRadius || distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                partner = other.transform;
            }

            return partner != null;
        }

        /// <summary>
        /// Only checks for a living TargetableEnemy on the partner, so any such enemy counts, not
        /// only demons.
        /// </summary>
        private bool IsValidSocialPartner(Transform partner)
        {
            if (partner == null || partner == transform)
            {
                return false;
            }

            TargetableEnemy enemy = partner.GetComponent<TargetableEnemy>();
            return enemy != null && enemy.IsAlive;
        }

        /// <summary>
        /// The name is recorded only when the cross-fade succeeds, so a missing state is tried
        /// again on the next call and not treated as playing.
        /// </summary>
        private void PlaySocialAnimation(string stateName)
        {
            if (string.IsNullOrWhiteSpace(stateName) || activeSocialAnimationState == stateName)
            {
                return;
            }

            if (TryCrossFadeState(stateName, 0.08f))
            {
                activeSocialAnimationState = stateName;
            }
        }

        /// <summary>
        /// Tries up to ten points in the wanderRadius disc around the spawn point and takes the
        /// first that is outside obstacles and reachable in a straight line. If none passes, it
        /// falls back to the last sampled point outside an obstacle, or to the spawn point. With
        /// avoidance off, the first sample is always taken.
        /// </summary>
        private void PickNewWanderTarget()
        {
            const int maxAttempts = 10;
            Vector3 fallbackTarget = spawnPosition;

            for (int i = 0; i < maxAttempts; i++)
            {
                Vector2 randomCircle = Random.insideUnitCircle * wanderRadius;
                Vector3 candidate = spawnPosition + new Vector3(randomCircle.x, 0f, randomCircle.y);
                bool candidateInsideObstacle = avoidObstacles && IsPointInsideObstacle(candidate);
                if (!candidateInsideObstacle)
                {
                    fallbackTarget = candidate;
                }

                if (!avoidObstacles || (!candidateInsideObstacle && !HasObstacleBetween(transform.position, candidate)))
                {
                    wanderTarget = candidate;
                    hasWanderTarget = true;
                    return;
                }
            }

            wanderTarget = fallbackTarget;
            hasWanderTarget = true;
        }

        /// <summary>
        /// Steering priority: an obstacle seen ahead blends the desired direction with a tangent
        /// and push-away terms; else a remembered bypass is kept while the path is still
        /// obstructed; else only close-range repulsion bends the direction. Inputs that flatten to
        /// zero are returned as they are.
        /// </summary>
        private Vector3 GetAvoidedMoveDirection(Vector3 desiredDirection, Vector3 desiredDestination)
        {
            desiredDirection = FlattenDirection(desiredDirection);

            if (!avoidObstacles || desiredDirection.sqrMagnitude <= 0.001f)
            {
                return desiredDirection;
            }

            Vector3 origin = GetObstacleSensorOrigin(transform.position);
            Vector3 closeRepulsion = GetCloseObstacleRepulsion(origin);

            if (TryGetBestObstacleHit(origin, desiredDirection, obstacleLookAhead, out RaycastHit hit))
            {
                Vector3 obstacleNormal = GetFlatObstacleNormal(hit, desiredDirection, origin);
                Vector3 bypass = ChooseObstacleTangent(origin, desiredDirection, desiredDestination, obstacleNormal);

                obstacleBypassDirection = bypass;
                obstacleBypassUntil = Time.time + obstacleMemoryDuration;
                // With the defaults the sum is 0.24 desired, 1.15 tangent and 0.65 each for the
                // surface normal and nearby repulsion, so sliding along the obstacle dominates.
                return NormalizeOrDefault((desiredDirection * obstacleForwardBlend) + (bypass * obstacleSideWeight) + (obstacleNormal * obstaclePushWeight) + (closeRepulsion * obstaclePushWeight), bypass);
            }

            if (Time.time < obstacleBypassUntil && obstacleBypassDirection.sqrMagnitude > 0.001f)
            {
                Vector3 toDestination = Vector3.ProjectOnPlane(desiredDestination - transform.position, Vector3.up);
                // The bypass stays on while a cast straight at the destination still hits
                // something within lookahead; reaching the destination point itself ends that
                // test.
                bool bypassStillNeeded = toDestination.sqrMagnitude > 0.01f
                    && TryGetObstacleHit(origin, toDestination.normalized, Mathf.Min(toDestination.magnitude, obstacleLookAhead), out _);

                if (bypassStillNeeded || !CanMoveToward(origin, desiredDirection))
                {
                    return NormalizeOrDefault((desiredDirection * 0.55f) + (obstacleBypassDirection * 0.85f) + (closeRepulsion * obstaclePushWeight), obstacleBypassDirection);
                }

                // The direct path is clear, so the memory ends early and the demon heads straight
                // for the destination again.
                obstacleBypassUntil = 0f;
            }

            if (closeRepulsion.sqrMagnitude > 0.001f)
            {
                return NormalizeOrDefault(desiredDirection + (closeRepulsion * obstaclePushWeight), desiredDirection);
            }

            return desiredDirection;
        }

        /// <summary>
        /// Casts a probe-sized sphere along the planar segment at sensor height; segments shorter
        /// than 0.1 count as clear.
        /// </summary>
        private bool HasObstacleBetween(Vector3 start, Vector3 end)
        {
            Vector3 direction = Vector3.ProjectOnPlane(end - start, Vector3.up);
            if (direction.sqrMagnitude <= 0.01f)
            {
                return false;
            }

            Vector3 origin = GetObstacleSensorOrigin(start);
            return TryGetObstacleHit(origin, direction.normalized, direction.magnitude, out _);
        }

        /// <summary>
        /// Puts the sensor origin over the point and overlaps a probe-radius sphere there, counting
        /// only colliders that pass IsBlockingObstacleCollider.
        /// </summary>
        private bool IsPointInsideObstacle(Vector3 point)
        {
            Vector3 origin = GetObstacleSensorOrigin(point);
            int hitCount = Physics.OverlapSphereNonAlloc(origin, GetObstacleProbeRadius(), obstacleOverlapBuffer, obstacleMask, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hitCount; i++)
            {
                if (IsBlockingObstacleCollider(obstacleOverlapBuffer[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Casts along the direction and along two whiskers turned by obstacleWhiskerAngle, at 88%
        /// of the length, and returns the nearest blocking hit of the three.
        /// </summary>
        private bool TryGetBestObstacleHit(Vector3 origin, Vector3 desiredDirection, float distance, out RaycastHit bestHit)
        {
            bool hasBestHit = TryGetObstacleHit(origin, desiredDirection, distance, out bestHit);

            if (obstacleWhiskerAngle <= 0.01f)
            {
                return hasBestHit;
            }

            float whiskerDistance = distance * 0.88f;
            Vector3 leftWhisker = Quaternion.AngleAxis(-obstacleWhiskerAngle, Vector3.up) * desiredDirection;
            Vector3 rightWhisker = Quaternion.AngleAxis(obstacleWhiskerAngle, Vector3.up) * desiredDirection;

            if (TryGetObstacleHit(origin, leftWhisker, whiskerDistance, out RaycastHit leftHit))
            {
                if (!hasBestHit || leftHit.distance < bestHit.distance)
                {
                    bestHit = leftHit;
                    hasBestHit = true;
                }
            }

            if (TryGetObstacleHit(origin, rightWhisker, whiskerDistance, out RaycastHit rightHit))
            {
                if (!hasBestHit || rightHit.distance < bestHit.distance)
                {
                    bestHit = rightHit;
                    hasBestHit = true;
                }
            }

            return hasBestHit;
        }

        /// <summary>
        /// Takes the nearest blocking hit by comparing distances itself, instead of relying on the
        /// order of the buffer. Zero directions and lengths of 0.01 or less report no hit.
        /// </summary>
        private bool TryGetObstacleHit(Vector3 origin, Vector3 direction, float distance, out RaycastHit bestHit)
        {
            bestHit = default;
            direction = FlattenDirection(direction);

            if (direction.sqrMagnitude <= 0.001f || distance <= 0.01f)
            {
                return false;
            }

            int hitCount = Physics.SphereCastNonAlloc(origin, GetObstacleProbeRadius(), direction, obstacleHitBuffer, distance, obstacleMask, QueryTriggerInteraction.Ignore);
            bool found = false;
            float bestDistance = Mathf.Infinity;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = obstacleHitBuffer[i];
                if (!IsBlockingObstacleHit(hit))
                {
                    continue;
                }

                float obstacleDistance = Mathf.Max(0f, hit.distance);
                if (obstacleDistance >= bestDistance)
                {
                    continue;
                }

                bestDistance = obstacleDistance;
                bestHit = hit;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// leftTangent is Cross(up, normal); since the normal points back at the demon, that is to
        /// the left when facing the obstacle. The current side is kept while it is open and the
        /// switch cooldown runs. Otherwise each side is scored by its alignment with the path, +0.2
        /// for the current side and -2 if blocked. Example: dots 0.3 left and -0.3 right with right
        /// current give 0.3 against -0.1, so the demon switches left and the cooldown restarts.
        /// </summary>
        private Vector3 ChooseObstacleTangent(Vector3 origin, Vector3 desiredDirection, Vector3 desiredDestination, Vector3 normal)
        {
            Vector3 leftTangent = Vector3.Cross(Vector3.up, normal).normalized;
            Vector3 rightTangent = -leftTangent;
            Vector3 toDestination = Vector3.ProjectOnPlane(desiredDestination - transform.position, Vector3.up);
            Vector3 pathReference = toDestination.sqrMagnitude > 0.001f ? toDestination.normalized : desiredDirection;
            Vector3 currentSideTangent = preferredObstacleSide > 0 ? leftTangent : rightTangent;

            bool currentSideBlocked = !CanMoveToward(origin, currentSideTangent);
            if (!currentSideBlocked && Time.time < nextObstacleSideSwitchTime)
            {
                return currentSideTangent;
            }

            float leftScore = Vector3.Dot(leftTangent, pathReference);
            float rightScore = Vector3.Dot(rightTangent, pathReference);
            leftScore += preferredObstacleSide > 0 ? 0.2f : 0f;
            rightScore += preferredObstacleSide < 0 ? 0.2f : 0f;

            if (!CanMoveToward(origin, leftTangent))
            {
                leftScore -= 2.0f;
            }

            if (!CanMoveToward(origin, rightTangent))
            {
                rightScore -= 2.0f;
            }

            int selectedSide = leftScore >= rightScore ? 1 : -1;
            if (currentSideBlocked || Time.time >= nextObstacleSideSwitchTime)
            {
                if (selectedSide != preferredObstacleSide)
                {
                    nextObstacleSideSwitchTime = Time.time + obstacleSideSwitchCooldown;
                }

                preferredObstacleSide = selectedSide;
            }

            return preferredObstacleSide > 0 ? leftTangent : rightTangent;
        }

        /// <summary>
        /// Compares the movement actually achieved since the last call with a stall threshold.
        /// Stall time builds up while stalled and drains twice as fast while moving; at
        /// stuckRecoveryDelay the detour side flips, a perpendicular bypass is forced for 1.65
        /// times the usual memory, and the wander point may be dropped.
        /// </summary>
        private void UpdateStuckRecovery(Vector3 desiredDirection, float speed, bool repickWanderTarget)
        {
            Vector3 currentPosition = transform.position;
            Vector3 planarMove = Vector3.ProjectOnPlane(currentPosition - lastPlanarPosition, Vector3.up);
            // The position is saved before the early return, so the next call measures a single
            // frame of movement even after idle frames.
            lastPlanarPosition = currentPosition;

            if (!avoidObstacles || speed <= 0.01f || desiredDirection.sqrMagnitude <= 0.001f)
            {
                stuckTimer = 0f;
                return;
            }

            // Movement counts as stalled when it is below the smaller of the configured minimum and
            // 18% of the expected per-frame travel. Example: walkSpeed 1.35 at 60 fps expects about
            // 0.0225 per frame, 18% of that is about 0.004, which wins over the 0.025 minimum.
            float stallThreshold = Mathf.Min(stuckMinPlanarMove, speed * Time.deltaTime * 0.18f);
            if (planarMove.magnitude <= stallThreshold)
            {
                stuckTimer += Time.deltaTime;
            }
            else
            {
                stuckTimer = Mathf.Max(0f, stuckTimer - Time.deltaTime * 2f);
            }

            if (stuckTimer < stuckRecoveryDelay)
            {
                return;
            }

            stuckTimer = 0f;
            preferredObstacleSide *= -1;
            nextObstacleSideSwitchTime = Time.time + obstacleSideSwitchCooldown;

            // A zero direction has no perpendicular, so the demon's own right or left axis is the
            // fallback.
            Vector3 recoveryDirection = Vector3.Cross(Vector3.up, FlattenDirection(desiredDirection)) * preferredObstacleSide;
            obstacleBypassDirection = recoveryDirection.sqrMagnitude > 0.001f ? recoveryDirection.normalized : transform.right * preferredObstacleSide;
            obstacleBypassUntil = Time.time + obstacleMemoryDuration * 1.65f;

            if (repickWanderTarget)
            {
                hasWanderTarget = false;
            }
        }

        /// <summary>
        /// Flattens the hit normal. A floor or ceiling hit has almost no planar part, so the
        /// direction from the collider's bounds centre is used, and if that is zero too, the
        /// reverse of the desired direction.
        /// </summary>
        private Vector3 GetFlatObstacleNormal(RaycastHit hit, Vector3 desiredDirection, Vector3 origin)
        {
            Vector3 normal = Vector3.ProjectOnPlane(hit.normal, Vector3.up);
            if (normal.sqrMagnitude <= 0.001f && hit.collider != null)
            {
                normal = Vector3.ProjectOnPlane(origin - hit.collider.bounds.center, Vector3.up);
            }

            if (normal.sqrMagnitude <= 0.001f)
            {
                normal = -desiredDirection;
            }

            return normal.normalized;
        }

        /// <summary>
        /// Sums planar pushes away from blocking colliders within 1.35 probe radii, weighted
        /// linearly from 0 at the outer edge to 1 at 0.35 radii. Example with radius 0.34: the edge
        /// is 0.459, and a surface 0.2 away weighs (0.459 - 0.2) / 0.34, about 0.76. The total is
        /// capped at length 1.
        /// </summary>
        private Vector3 GetCloseObstacleRepulsion(Vector3 origin)
        {
            int hitCount = Physics.OverlapSphereNonAlloc(origin, GetObstacleProbeRadius() * 1.35f, obstacleOverlapBuffer, obstacleMask, QueryTriggerInteraction.Ignore);
            Vector3 repulsion = Vector3.zero;

            for (int i = 0; i < hitCount; i++)
            {
                Collider obstacle = obstacleOverlapBuffer[i];
                if (!IsBlockingObstacleCollider(obstacle))
                {
                    continue;
                }

                Vector3 closestPoint = obstacle.ClosestPoint(origin);
                Vector3 awayFromObstacle = Vector3.ProjectOnPlane(origin - closestPoint, Vector3.up);

                if (awayFromObstacle.sqrMagnitude <= 0.001f)
                {
                    awayFromObstacle = Vector3.ProjectOnPlane(transform.position - obstacle.bounds.center, Vector3.up);
                }

                if (awayFromObstacle.sqrMagnitude <= 0.001f)
                {
                    continue;
                }

                float distance = awayFromObstacle.magnitude;
                float weight = Mathf.Clamp01(((GetObstacleProbeRadius() * 1.35f) - distance) / GetObstacleProbeRadius());
                repulsion += awayFromObstacle.normalized * weight;
            }

            return Vector3.ClampMagnitude(repulsion, 1f);
        }

        /// <summary>
        /// A short probe of at most 0.95 units, used to test whether a tangent or the forward
        /// direction is open right away.
        /// </summary>
        private bool CanMoveToward(Vector3 origin, Vector3 direction)
        {
            return !TryGetObstacleHit(origin, direction, Mathf.Min(obstacleLookAhead, 0.95f), out _);
        }

        private bool IsBlockingObstacleHit(RaycastHit hit)
        {
            if (!IsBlockingObstacleCollider(hit.collider))
            {
                return false;
            }

            // Surfaces whose normal has an upward part above 0.68 (slopes under about 47 degrees)
            // count as walkable, not blocking.
            return Vector3.Dot(hit.normal, Vector3.up) <= 0.68f;
        }

        /// <summary>
        /// Triggers, the demon's own hierarchy, the target and anything with a PlayerHealth or
        /// TargetableEnemy in its parents never count as obstacles, so other demons and the player
        /// are not steered around.
        /// </summary>
        private bool IsBlockingObstacleCollider(Collider obstacle)
        {
            if (obstacle == null || obstacle.isTrigger)
            {
                return false;
            }

            Transform obstacleTransform = obstacle.transform;
            if (obstacleTransform == transform || obstacleTransform.IsChildOf(transform))
            {
                return false;
            }

            if (target != null && (obstacleTransform == target || obstacleTransform.IsChildOf(target)))
            {
                return false;
            }

            if (obstacle.GetComponentInParent<PlayerHealth>())
            {
                return false;
            }

            if (obstacle.GetComponentInParent<TargetableEnemy>())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the controller centre, rotated by the demon's current rotation and placed over the
        /// given position, but at least radius + 0.15 above that position so the probe sphere
        /// clears the ground.
        /// </summary>
        private Vector3 GetObstacleSensorOrigin(Vector3 position)
        {
            if (characterController == null)
            {
                return position + Vector3.up * 0.85f;
            }

            Vector3 center = position + transform.rotation * characterController.center;
            float minProbeHeight = characterController.radius + 0.15f;
            center.y = Mathf.Max(center.y, position.y + minProbeHeight);
            return center;
        }

        /// <summary>
        /// The largest of 0.05, the configured radius and 85% of the controller radius; example: a
        /// controller radius of 0.5 gives 0.425, which beats the default 0.34.
        /// </summary>
        private float GetObstacleProbeRadius()
        {
            float controllerRadius = characterController != null ? characterController.radius * 0.85f : 0f;
            return Mathf.Max(0.05f, obstacleProbeRadius, controllerRadius);
        }

        private static Vector3 FlattenDirection(Vector3 direction)
        {
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.zero;
        }

        /// <summary>
        /// Falls back to the flattened fallback when the summed direction cancels out on the ground
        /// plane; the result may still be zero if the fallback is zero as well.
        /// </summary>
        private static Vector3 NormalizeOrDefault(Vector3 direction, Vector3 fallback)
        {
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            return direction.sqrMagnitude > 0.001f ? direction.normalized : FlattenDirection(fallback);
        }

        /// <summary>
        /// A sphere at attack height with the effective attack radius collects candidates, then the
        /// sector test keeps those in front. The player is checked first; damaging it skips the
        /// enemy check for that collider.
        /// </summary>
        private void TryApplyAttackDamage()
        {
            hitObjectIds.Clear();

            Vector3 attackCenter = GetAttackAreaCenter();
            float radius = GetEffectiveAttackDistance();
            int hitCount = Physics.OverlapSphereNonAlloc(attackCenter, radius, attackOverlapBuffer, attackHitMask, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hitCount; i++)
            {
                Collider candidate = attackOverlapBuffer[i];
                if (candidate == null || candidate.transform.IsChildOf(transform))
                    continue;

                // Only the bounds centre is tested, so a large collider counts by its centre, not
                // by its nearest edge.
                Vector3 candidatePoint = candidate.bounds.center;
                if (!IsPointInsideAttackSector(candidatePoint))
                    continue;

                if (attackCanHitPlayer)
                {
                    PlayerHealth playerHealth = candidate.GetComponentInParent<PlayerHealth>();
                    if (playerHealth != null && !playerHealth.IsDead && TryRegisterHit(playerHealth.gameObject))
                    {
                        playerHealth.Damage(attackDamage);
                        continue;
                    }
                }

                if (attackCanHitOtherTargetableEnemies)
                {
                    TargetableEnemy otherEnemy = candidate.GetComponentInParent<TargetableEnemy>();
                    if (otherEnemy != null && otherEnemy != targetableEnemy && otherEnemy.IsAlive && TryRegisterHit(otherEnemy.gameObject))
                    {
                        otherEnemy.ReceiveAreaDamage(attackDamage, transform, true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only on the first hit of an object in this swing; the set is cleared by
        /// TryApplyAttackDamage.
        /// </summary>
        private bool TryRegisterHit(GameObject targetObject)
        {
            int instanceId = targetObject.GetInstanceID();
            if (hitObjectIds.Contains(instanceId))
                return false;

            hitObjectIds.Add(instanceId);
            return true;
        }

        private Vector3 GetAttackAreaCenter()
        {
            return transform.position + Vector3.up * attackAreaHeight;
        }

        /// <summary>
        /// Tests planar distance against the effective range, then the angle from forward against
        /// half of attackAngle; a point right at the demon's position counts as inside.
        /// </summary>
        private bool IsPointInsideAttackSector(Vector3 worldPoint)
        {
            Vector3 toPoint = Vector3.ProjectOnPlane(worldPoint - transform.position, Vector3.up);
            float effectiveAttackDistance = GetEffectiveAttackDistance();
            if (toPoint.magnitude > effectiveAttackDistance)
                return false;

            if (toPoint.sqrMagnitude <= 0.001f)
                return true;

            float angle = Vector3.Angle(transform.forward, toPoint.normalized);
            return angle <= attackAngle * 0.5f;
        }

        /// <summary>
        /// Runs the scene search whenever either reference is missing; binding a player clears
        /// playerCollisionIgnored so its colliders are ignored again.
        /// </summary>
        private void FindTargetIfNeeded()
        {
            if (target != null && targetHealth != null)
                return;

            targetHealth = FindFirstObjectByType<PlayerHealth>();
            if (targetHealth != null)
            {
                target = targetHealth.transform;
                playerCollisionIgnored = false;
            }
        }

        private void RefreshIgnoredCollisions()
        {
            if (characterController == null)
                return;

            if (ignorePlayerCollisionWhileAlive && !playerCollisionIgnored)
            {
                PlayerHealth playerHealth = targetHealth != null ? targetHealth : FindFirstObjectByType<PlayerHealth>();
                if (playerHealth != null)
                {
                    // Inactive child colliders are included, so colliders turned on later are
                    // already in the ignore set.
                    Collider[] playerColliders = playerHealth.GetComponentsInChildren<Collider>(true);

                    foreach (Collider collider in playerColliders)
                    {
                        if (collider != null && collider != characterController)
                        {
                            Physics.IgnoreCollision(characterController, collider, true);
                        }
                    }

                    playerCollisionIgnored = true;
                }
            }

            if (!ignoreOtherDemonControllers || Time.time < nextDemonCollisionRefreshTime)
            {
                return;
            }

            nextDemonCollisionRefreshTime = Time.time + 1.25f;
            // Rebuilding all demon pairs on a timer picks up demons spawned after this one's
            // Awake.
            DemonAIController[] demons = FindObjectsByType<DemonAIController>(FindObjectsSortMode.None);
            foreach (DemonAIController other in demons)
            {
                if (other == null || other == this || other.characterController == null)
                {
                    continue;
                }

                Physics.IgnoreCollision(characterController, other.characterController, true);
            }
        }

        /// <summary>
        /// Two thresholds with a gap between them stop aggro from flickering when the player stands
        /// near one radius.
        /// </summary>
        private void UpdateAggro(float distance)
        {
            if (hasAggro)
            {
                if (distance > loseTargetRadius)
                    hasAggro = false;

                return;
            }

            if (distance <= aggroRadius)
                hasAggro = true;
        }

        /// <summary>
        /// Takes a horizontal velocity and scales the whole move by deltaTime. Starting from 0
        /// while grounded, one frame of gravity is added before the stick value takes over, since
        /// the test needs a negative velocity.
        /// </summary>
        private void ApplyGravity(Vector3 horizontalVelocity)
        {
            if (characterController == null || !characterController.enabled || !characterController.gameObject.activeInHierarchy)
                return;

            if (characterController.isGrounded && verticalVelocity < 0f)
                verticalVelocity = groundedStickVelocity;
            else
                verticalVelocity += gravity * Time.deltaTime;

            characterController.Move((horizontalVelocity + Vector3.up * verticalVelocity) * Time.deltaTime);
        }

        /// <summary>
        /// The blend factor does not depend on frame rate: with rotationSpeed 7 at 60 fps, t = 1 -
        /// e^(-7/60), about 0.11 of the way each frame.
        /// </summary>
        private void FaceDirection(Vector3 direction)
        {
            if (direction.sqrMagnitude <= 0.001f)
                return;

            Quaternion look = Quaternion.LookRotation(direction.normalized, Vector3.up);
            float t = 1f - Mathf.Exp(-rotationSpeed * Time.deltaTime);
            transform.rotation = Quaternion.Slerp(transform.rotation, look, t);
        }

        /// <summary>
        /// Cross-fading to the state directly is tried first; the trigger is only set when no
        /// matching state exists.
        /// </summary>
        private void PlayNextAttackAnimation()
        {
            GetNextAttackAnimation(out string triggerName, out string stateName);

            if (TryCrossFadeState(stateName, attackCrossFadeDuration))
            {
                return;
            }

            SetAnimatorTrigger(triggerName);
        }

        private void GetNextAttackAnimation(out string triggerName, out string stateName)
        {
            bool canAlternate = alternateAttacks
                && HasAnimatorParameter(attack02Trigger)
                && HasAnimatorState(attack02StateName);

            // If the first attack state is named but not present under Base Layer, alternation is
            // skipped and the first trigger and state are returned.
            bool firstAttackStateAvailable = string.IsNullOrWhiteSpace(attack01StateName) || HasAnimatorState(attack01StateName);
            if (!firstAttackStateAvailable || !canAlternate)
            {
                triggerName = attack01Trigger;
                stateName = attack01StateName;
                return;
            }

            bool chooseSecondAttack = (nextAttackIndex % 2) != 0;

            nextAttackIndex++;

            triggerName = chooseSecondAttack ? attack02Trigger : attack01Trigger;
            stateName = chooseSecondAttack ? attack02StateName : attack01StateName;
        }

        /// <summary>
        /// Prefers the int parameter and otherwise cross-fades a state by name each call. IsMoving
        /// and RunSpeed are set only when present, with RunSpeed damped over 0.12 seconds toward
        /// 0.45 for walks, 1 for Run and 0 for Idle.
        /// </summary>
        private void SetLocomotion(DemonLocomotionState state)
        {
            if (animator == null)
                return;

            if (state != DemonLocomotionState.Idle)
            {
                activeSocialAnimationState = null;
            }

            if (HasAnimatorParameter(movementStateParameter))
            {
                animator.SetInteger(movementStateParameter, (int)state);
            }
            else
            {
                TryCrossFadeState(GetLocomotionStateName(state), 0.12f);
            }

            bool moving = state != DemonLocomotionState.Idle;

            if (HasAnimatorParameter(isMovingParameter))
                animator.SetBool(isMovingParameter, moving);

            if (HasAnimatorParameter(runSpeedParameter))
            {
                float normalizedSpeed = state switch
                {
                    DemonLocomotionState.Walk => 0.45f,
                    DemonLocomotionState.LeftWalk => 0.45f,
                    DemonLocomotionState.RightWalk => 0.45f,
                    DemonLocomotionState.Run => 1f,
                    _ => 0f
                };

                animator.SetFloat(runSpeedParameter, normalizedSpeed, 0.12f, Time.deltaTime);
            }
        }

        /// <summary>
        /// Idle and Walk use fixed state names, while Run and the two side walks come from
        /// serialized fields.
        /// </summary>
        private string GetLocomotionStateName(DemonLocomotionState state)
        {
            return state switch
            {
                DemonLocomotionState.Walk => "Demon_Walk",
                DemonLocomotionState.Run => runStateName,
                DemonLocomotionState.LeftWalk => leftWalkStateName,
                DemonLocomotionState.RightWalk => rightWalkStateName,
                _ => "Demon_Idle"
            };
        }

        /// <summary>
        /// Looks for the state on layer 0 as a full "Base Layer." path and then as a short name,
        /// and cross-fades in fixed seconds; false means neither hash exists.
        /// </summary>
        private bool TryCrossFadeState(string stateName, float transitionDuration)
        {
            if (animator == null || string.IsNullOrWhiteSpace(stateName))
                return false;

            int fullPathHash = Animator.StringToHash("Base Layer." + stateName);
            if (animator.HasState(0, fullPathHash))
            {
                animator.CrossFadeInFixedTime(fullPathHash, Mathf.Max(0f, transitionDuration));
                return true;
            }

            int shortHash = Animator.StringToHash(stateName);
            if (animator.HasState(0, shortHash))
            {
                animator.CrossFadeInFixedTime(shortHash, Mathf.Max(0f, transitionDuration));
                return true;
            }

            return false;
        }

        private void SetAnimatorTrigger(string triggerName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(triggerName) || !HasAnimatorParameter(triggerName))
                return;

            // Resetting first clears a still-pending set of the same trigger before firing it
            // again.
            animator.ResetTrigger(triggerName);
            animator.SetTrigger(triggerName);
        }

        /// <summary>
        /// The same as SetAnimatorTrigger, but reports whether the trigger existed so
        /// TryStartDodgeReaction can undo the dodge when it did not.
        /// </summary>
        private bool TrySetAnimatorTrigger(string triggerName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(triggerName) || !HasAnimatorParameter(triggerName))
                return false;

            animator.ResetTrigger(triggerName);
            animator.SetTrigger(triggerName);
            return true;
        }

        private void ResetAnimatorTrigger(string triggerName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(triggerName) || !HasAnimatorParameter(triggerName))
                return;

            animator.ResetTrigger(triggerName);
        }

        /// <summary>
        /// A linear scan of the Animator's parameters by name; SetLocomotion and the trigger
        /// helpers run it several times a frame.
        /// </summary>
        private bool HasAnimatorParameter(string parameterName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(parameterName))
                return false;

            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].name == parameterName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks only the full "Base Layer." path, unlike TryCrossFadeState, which also accepts a
        /// short name.
        /// </summary>
        private bool HasAnimatorState(string stateName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(stateName))
                return false;

            return animator.HasState(0, Animator.StringToHash("Base Layer." + stateName));
        }

        private void OnDrawGizmosSelected()
        {
            if (!showAttackGizmos)
                return;

            DrawSectorGizmo(GetAttackAreaCenter(), transform.forward, GetEffectiveAttackDistance(), attackAngle, attackGizmoColor);
            Gizmos.color = aggroGizmoColor;
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.04f, aggroRadius);
        }

        /// <summary>
        /// Example: attackDistance 0.95, allowance 0.30 and both controller radii 0.5 give 0.95 +
        /// 0.30 + 0.175 + 0.325 = 1.75. The result is never below 0.1.
        /// </summary>
        private float GetEffectiveAttackDistance()
        {
            float colliderAllowance = attackColliderAllowance;

            if (characterController != null)
            {
                colliderAllowance += characterController.radius * 0.35f;
            }

            if (targetHealth != null && targetHealth.TryGetComponent<CharacterController>(out CharacterController playerController))
            {
                colliderAllowance += playerController.radius * 0.65f;
            }

            return Mathf.Max(0.1f, attackDistance + colliderAllowance);
        }

        /// <summary>
        /// Draws the full hit sphere, then the sector outline: two edge lines from the origin and a
        /// 24-segment arc between them at the given radius.
        /// </summary>
        private static void DrawSectorGizmo(Vector3 origin, Vector3 forward, float radius, float angle, Color color)
        {
            Vector3 flatForward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (flatForward.sqrMagnitude <= 0.001f)
                flatForward = Vector3.forward;

            flatForward.Normalize();
            Gizmos.color = color;
            Gizmos.DrawWireSphere(origin, radius);

            int segments = 24;
            float halfAngle = angle * 0.5f;
            Vector3 previous = origin + Quaternion.AngleAxis(-halfAngle, Vector3.up) * flatForward * radius;
            Gizmos.DrawLine(origin, previous);

            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments;
                float currentAngle = Mathf.Lerp(-halfAngle, halfAngle, t);
                Vector3 point = origin + Quaternion.AngleAxis(currentAngle, Vector3.up) * flatForward * radius;
                Gizmos.DrawLine(previous, point);
                previous = point;
            }

            Gizmos.DrawLine(origin, previous);
        }
    }
}
