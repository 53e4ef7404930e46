/*
 * Holds the tuning for one player attack: which staged attack it is, the Animator trigger and
 * state names for player and target, damage and the finisher rules, the hit volume and angle,
 * fallback timings for when animation events are missing, and hit-feel values such as impulse, hit
 * stop and camera shake. A definition is filled either from serialized inspector data or in code
 * through Create, which also derives the hitbox size from the hit distance. Every value is exposed
 * through a get-only property, so other code can read a definition but not change it.
 */
using UnityEngine;

namespace DorviNix.Combat
{
    [System.Serializable]
    public sealed class AttackDefinition
    {
        /// <summary>
        /// Builds a definition in code without the inspector. Fields that are not parameters
        /// (crossFadeDuration, hitImpulse, hitUpImpulse, hitStopDuration and the camera shake
        /// values) keep their field initializer defaults. The Min and Range attributes on the
        /// fields only limit inspector editing, so values passed here are stored as given, without
        /// those limits.
        /// </summary>
        public static AttackDefinition Create(
            PlayerAttackKind attackKind,
            bool finisherAttack,
            bool requiresFinisherReadyTarget,
            string playerAnimationTrigger,
            string targetAnimationTrigger,
            float damage,
            bool clampToFinisherThreshold,
            bool dismemberOnHit,
            float hitDistance,
            float pairedDistance,
            float hitAngle,
            float hitMoment,
            float activeDuration,
            float recoveryDuration,
            float totalDuration,
            bool snapToPairedDistance,
            float faceTargetSpeed,
            string playerAnimationStateName = null,
            bool attachSwordToRightHand = false)
        {
            // hitRadius and hitForwardOffset scale with hitDistance and are clamped. With
            // hitDistance 2.05 the radius is 0.697 and the offset is 0.861. With hitDistance 1 the
            // raw 0.34 and 0.42 are raised to 0.42 and 0.62. The radius caps at 0.72 from about
            // 2.12 upward, and the offset caps at 1.05 from 2.5 upward. hitHeight is always 0.95
            // on this path.
            return new AttackDefinition
            {
                attackKind = attackKind,
                finisherAttack = finisherAttack,
                requiresFinisherReadyTarget = requiresFinisherReadyTarget,
                playerAnimationTrigger = playerAnimationTrigger,
                playerAnimationStateName = playerAnimationStateName ?? string.Empty,
                targetAnimationTrigger = targetAnimationTrigger,
                damage = damage,
                clampToFinisherThreshold = clampToFinisherThreshold,
                dismemberOnHit = dismemberOnHit,
                hitDistance = hitDistance,
                pairedDistance = pairedDistance,
                hitAngle = hitAngle,
                hitMoment = hitMoment,
                activeDuration = activeDuration,
                recoveryDuration = recoveryDuration,
                totalDuration = totalDuration,
                snapToPairedDistance = snapToPairedDistance,
                faceTargetSpeed = faceTargetSpeed,
                attachSwordToRightHand = attachSwordToRightHand,
                hitRadius = Mathf.Clamp(hitDistance * 0.34f, 0.42f, 0.72f),
                hitForwardOffset = Mathf.Clamp(hitDistance * 0.42f, 0.62f, 1.05f),
                hitHeight = 0.95f
            };
        }

        /// <summary>
        /// Chooses which staged attack this entry describes. It is read through AttackKind.
        /// </summary>
        [Header("Тип удара")]
        [SerializeField]
        [Tooltip("Какой постановочный удар выполняет игрок.")]
        private PlayerAttackKind attackKind;

        /// <summary>
        /// Marks the entry as a finisher. RequiresFinisherReadyTarget and DismemberOnHit are
        /// separate flags, so a finisher does not turn them on by itself.
        /// </summary>
        [SerializeField]
        [Tooltip("Это добивание. Добивание доступно только по ослабленной цели и может расчленять.")]
        private bool finisherAttack;

        [SerializeField]
        [Tooltip("Требовать, чтобы цель уже была в состоянии добивания.")]
        private bool requiresFinisherReadyTarget;

        [SerializeField]
        [Tooltip("Запускать расчленение/постановочную смерть в момент попадания.")]
        private bool dismemberOnHit;

        [SerializeField]
        [Tooltip("Во время этой атаки перенести меч в правую руку и вернуть в левую в конце.")]
        private bool attachSwordToRightHand;

        [Header("Анимации")]
        [SerializeField]
        [Tooltip("Trigger в Animator игрока для этой атаки.")]
        private string playerAnimationTrigger = "Attack_Normal_01";

        /// <summary>
        /// An empty value, which Create also stores in place of null, tells the reader to work out
        /// the CrossFade state from the trigger name.
        /// </summary>
        [SerializeField]
        [Tooltip("Имя state в Animator игрока для CrossFade. Если пусто, будет вычислено из Trigger.")]
        private string playerAnimationStateName = string.Empty;

        [SerializeField]
        [Tooltip("Trigger в Animator цели для синхронной реакции на эту атаку.")]
        private string targetAnimationTrigger = "Hit_Normal_01";

        /// <summary>
        /// Only the inspector sets this blend time. Create always leaves it at 0.05 s.
        /// </summary>
        [SerializeField]
        [Range(0f, 0.25f)]
        [Tooltip("Длительность мягкого перехода в анимацию удара.")]
        private float crossFadeDuration = 0.05f;

        [Header("Урон")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Сколько здоровья снимает обычное попадание.")]
        private float damage = 34f;

        /// <summary>
        /// Works together with finisherAttack: when set, an ordinary hit should leave the target at
        /// the finisher threshold instead of killing it.
        /// </summary>
        [SerializeField]
        [Tooltip("Не давать обычному удару убить цель, а оставлять её в состоянии добивания.")]
        private bool clampToFinisherThreshold = true;

        [Header("Дистанция")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Максимальная дистанция до цели, при которой удар считается попаданием.")]
        private float hitDistance = 2.05f;

        /// <summary>
        /// These inspector defaults apply only to serialized definitions. Create overwrites
        /// hitRadius, hitHeight and hitForwardOffset with the values it derives.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Радиус активного хитбокса удара.")]
        private float hitRadius = 0.58f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Высота центра хитбокса над землёй.")]
        private float hitHeight = 0.95f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Смещение центра хитбокса вперёд относительно игрока.")]
        private float hitForwardOffset = 0.86f;

        /// <summary>
        /// This is the gap the player is placed at when snapToPairedDistance is on. It is
        /// independent of hitDistance, which only decides whether the hit lands.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Дистанция между игроком и целью во время синхронной постановочной атаки.")]
        private float pairedDistance = 1.25f;

        /// <summary>
        /// hitAngle is the widest angle off the player's forward direction at which a target still
        /// counts as hit.
        /// </summary>
        [SerializeField]
        [Range(1f, 180f)]
        [Tooltip("Максимальный угол перед игроком, в котором цель может быть поражена.")]
        private float hitAngle = 75f;

        [Header("Тайминги")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Через сколько секунд после старта атаки наступает момент попадания, если нет Animation Event.")]
        private float hitMoment = 0.58f;

        [SerializeField]
        [Min(0.02f)]
        [Tooltip("Сколько секунд хитбокс остаётся активным после начала удара.")]
        private float activeDuration = 0.12f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Минимальная recovery-фаза после активного окна.")]
        private float recoveryDuration = 0.18f;

        /// <summary>
        /// Per the tooltip, this is the fallback end of the attack, used only when no Animation
        /// Event ends it. The default of 1.35 s is longer than hitMoment + activeDuration +
        /// recoveryDuration (0.88 s).
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Через сколько секунд управление возвращается игроку, если нет Animation Event окончания.")]
        private float totalDuration = 1.35f;

        [Header("Ощущение удара")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Короткий импульс в сторону удара по физическим телам, если они есть.")]
        private float hitImpulse = 0.45f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Вертикальная добавка к импульсу попадания.")]
        private float hitUpImpulse = 0.04f;

        [SerializeField]
        [Range(0f, 0.12f)]
        [Tooltip("Короткая пауза времени при попадании.")]
        private float hitStopDuration = 0.035f;

        [SerializeField]
        [Range(0f, 0.25f)]
        [Tooltip("Длительность тряски камеры при попадании.")]
        private float cameraShakeDuration = 0.06f;

        [SerializeField]
        [Range(0f, 0.45f)]
        [Tooltip("Сила тряски камеры при попадании.")]
        private float cameraShakeIntensity = 0.08f;

        [Header("Постановка")]
        [SerializeField]
        [Tooltip("Подставлять игрока на нужную дистанцию перед целью при попадании.")]
        private bool snapToPairedDistance = true;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Скорость разворота игрока и цели друг к другу во время атаки.")]
        private float faceTargetSpeed = 20f;

        /// <summary>
        /// The properties below only read the backing fields. A definition therefore keeps the
        /// values it had after deserialization or Create.
        /// </summary>
        public PlayerAttackKind AttackKind => attackKind;
        public bool FinisherAttack => finisherAttack;
        public bool RequiresFinisherReadyTarget => requiresFinisherReadyTarget;
        public string PlayerAnimationTrigger => playerAnimationTrigger;
        public string PlayerAnimationStateName => playerAnimationStateName;
        public string TargetAnimationTrigger => targetAnimationTrigger;
        public float CrossFadeDuration => crossFadeDuration;
        public float Damage => damage;
        public bool ClampToFinisherThreshold => clampToFinisherThreshold;
        public bool DismemberOnHit => dismemberOnHit;
        public float HitDistance => hitDistance;
        public float HitRadius => hitRadius;
        public float HitHeight => hitHeight;
        public float HitForwardOffset => hitForwardOffset;
        public float PairedDistance => pairedDistance;
        public float HitAngle => hitAngle;
        public float HitMoment => hitMoment;
        public float ActiveDuration => activeDuration;
        public float RecoveryDuration => recoveryDuration;
        public float TotalDuration => totalDuration;
        public float HitImpulse => hitImpulse;
        public float HitUpImpulse => hitUpImpulse;
        public float HitStopDuration => hitStopDuration;
        public float CameraShakeDuration => cameraShakeDuration;
        public float CameraShakeIntensity => cameraShakeIntensity;
        public bool AttachSwordToRightHand => attachSwordToRightHand;
        public bool SnapToPairedDistance => snapToPairedDistance;
        public float FaceTargetSpeed => faceTargetSpeed;
    }
}
