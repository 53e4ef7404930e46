/*
 * Performs a stamina-paid dash when left Shift is pressed. Once the cooldown has run out and
 * stamina is spent, it picks a direction from current movement input or the camera, turns the body
 * to face it, starts the dash animation state and runs an impulse coroutine. The impulse does not
 * move the character here. Each frame it writes an external velocity into
 * PlayerMovementCameraRelative, which adds it to its own motion. Two coroutine handles let a new
 * dash or OnDisable stop a running routine before another one starts or the component goes idle.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DorviNix.Player
{
    /// <summary>
    /// Простой dash на Shift без боевого урона.
    /// Не участвует в kill босса и сохраняет no-kill совместимость.
    /// </summary>
    [RequireComponent(typeof(PlayerMovementCameraRelative))]
    public sealed class PlayerDash : MonoBehaviour
    {
        [Header("Ссылки")]
        [SerializeField] [Tooltip("Компонент выносливости, с которого снимается стоимость рывка.")]
        private PlayerStamina stamina;
        [SerializeField] [Tooltip("Камера для выбора направления рывка, если игрок стоит на месте.")]
        private Transform cameraTransform;
        [SerializeField] [Tooltip("Animator Галахада.")]
        private Animator animator;

        [Header("Рывок")]
        [SerializeField] [Min(0f)] [Tooltip("Импульс рывка. Рывок не наносит урон, чтобы не ломать no-kill путь.")]
        private float dashImpulse = 9.5f;
        [SerializeField] [Min(0f)] [Tooltip("Стоимость рывка в выносливости.")]
        private float staminaCost = 22f;
        [SerializeField] [Min(0f)] [Tooltip("Задержка между рывками.")]
        private float cooldown = 1.5f;

        [Header("Анимация")]
        [SerializeField] [Tooltip("State рывка на Shift.")]
        private string dashStateName = "Galahad_Dash";
        [SerializeField] [Tooltip("State простоя после рывка.")]
        private string idleStateName = "Galahad_Idle";
        [SerializeField] [Tooltip("State бега после рывка, если игрок держит движение.")]
        private string runStateName = "Galahad_Run";
        [SerializeField] [Range(0f, 0.25f)] [Tooltip("Длительность смешивания анимации рывка.")]
        private float dashCrossFadeDuration = 0.05f;
        /// <summary>
        /// Upper bound for ReturnFromDashAnimation: a looping dash state, or one that never reaches
        /// 96% of its length, is still left after this many seconds of the state being active.
        /// </summary>
        [SerializeField] [Min(0.05f)] [Tooltip("Страховочное время возврата из анимации рывка.")]
        private float dashAnimationMaxDuration = 0.42f;
        /// <summary>
        /// Converted to seconds as frame / frame rate; with the defaults the impulse starts 6 / 60
        /// = 0.1 s after the key press.
        /// </summary>
        [SerializeField] [Min(0f)] [Tooltip("Кадр анимации, с которого начинает работать импульс рывка.")]
        private int dashImpulseStartFrame = 6;
        [SerializeField] [Min(1f)] [Tooltip("Частота кадров анимации для расчета задержки импульса.")]
        private float dashAnimationFrameRate = 60f;
        [SerializeField] [Min(0.05f)] [Tooltip("Сколько секунд импульс рывка плавно гасится после старта.")]
        private float dashImpulseDuration = 0.32f;

        private PlayerMovementCameraRelative movement;
        private PlayerAttackController attackController;
        private Coroutine dashAnimationRoutine;
        private Coroutine dashMovementRoutine;
        /// <summary>
        /// Counts down in Update; a dash is allowed only when it is zero or below.
        /// </summary>
        private float cooldownTimer;

        private void Awake()
        {
            movement = GetComponent<PlayerMovementCameraRelative>();
            // Optional; when absent, the return from the dash animation never waits on an attack
            // and always cross-fades to run or idle.
            attackController = GetComponent<PlayerAttackController>();

            // Inspector references win; the lookups only fill empty slots. If no stamina component
            // is found at all, Update skips the stamina check and dashes cost nothing.
            if (stamina == null)
            {
                stamina = GetComponent<PlayerStamina>();
            }

            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            if (cameraTransform == null && Camera.main != null)
            {
                cameraTransform = Camera.main.transform;
            }
        }

        private void OnDisable()
        {
            // Both routines are stopped and the external velocity is zeroed, because a stopped
            // impulse routine can no longer clear the velocity it was writing.
            if (dashAnimationRoutine != null)
            {
                StopCoroutine(dashAnimationRoutine);
                dashAnimationRoutine = null;
            }

            if (dashMovementRoutine != null)
            {
                StopCoroutine(dashMovementRoutine);
                dashMovementRoutine = null;
            }

            movement?.ClearExternalVelocity();
        }

        private void Update()
        {
            // The timer ticks before the key check, so a press on the frame the timer crosses zero
            // is already accepted; with cooldown 1.5 the next dash is possible 1.5 s after the
            // last one.
            if (cooldownTimer > 0f)
            {
                cooldownTimer -= Time.deltaTime;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.leftShiftKey.wasPressedThisFrame || cooldownTimer > 0f)
            {
                return;
            }

            // Stamina is only touched after the key and cooldown checks pass, and a failed spend
            // starts no cooldown. Example: 22 per dash from 100 allows four dashes (88 spent); the
            // fifth fails with 12 left until regeneration catches up.
            if (stamina != null && !stamina.TrySpend(staminaCost))
            {
                return;
            }

            Vector3 direction = movement.HasMoveInput
                ? movement.CurrentMoveDirection
                : GetCameraForward();

            // A near-zero vector, e.g. a camera forward that flattens to nothing, falls back to
            // the body's own forward so the dash always has a unit direction.
            direction = direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
            // The turn is instant. The movement component only rotates while there is input, so a
            // dash from standstill keeps this facing.
            FaceDirection(direction);

            PlayDashAnimation();
            PlayDashImpulse(direction);

            // The cooldown starts even when the animator has no dash state, because the impulse
            // does not depend on the animation.
            cooldownTimer = cooldown;
        }

        private Vector3 GetCameraForward()
        {
            Transform basis = cameraTransform != null ? cameraTransform : transform;
            Vector3 forward = Vector3.ProjectOnPlane(basis.forward, Vector3.up);
            return forward.sqrMagnitude > 0.001f ? forward.normalized : transform.forward;
        }

        private void FaceDirection(Vector3 direction)
        {
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        }

        private void PlayDashAnimation()
        {
            // If the dash state cannot be found, no return coroutine is started and the animator
            // is left in whatever state it was.
            if (!TryCrossFadeState(dashStateName, dashCrossFadeDuration))
            {
                return;
            }

            // Only one return routine may run, otherwise an older one could cross-fade back to run
            // or idle in the middle of the new dash.
            if (dashAnimationRoutine != null)
            {
                StopCoroutine(dashAnimationRoutine);
            }

            dashAnimationRoutine = StartCoroutine(ReturnFromDashAnimation());
        }

        private void PlayDashImpulse(Vector3 direction)
        {
            if (movement == null)
            {
                return;
            }

            // The new impulse replaces the old one; since SetExternalVelocity overwrites rather
            // than adds, two dashes never stack their speed.
            if (dashMovementRoutine != null)
            {
                StopCoroutine(dashMovementRoutine);
            }

            dashMovementRoutine = StartCoroutine(DashImpulseRoutine(direction.normalized));
        }

        private IEnumerator DashImpulseRoutine(Vector3 direction)
        {
            // Time-based delay so the push lines up with the animation frame regardless of the
            // game's frame rate.
            float startDelay = dashAnimationFrameRate > 0f
                ? dashImpulseStartFrame / dashAnimationFrameRate
                : 0f;
            float delayTimer = 0f;

            while (delayTimer < startDelay)
            {
                delayTimer += Time.deltaTime;
                yield return null;
            }

            float duration = Mathf.Max(0.05f, dashImpulseDuration);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                float normalizedTime = Mathf.Clamp01(elapsed / duration);
                // Strength eases from 1 to 0: at normalized time 0.5, SmoothStep gives 0.5, so
                // speed is 9.5 × 0.5 = 4.75. The movement component also damps the external
                // velocity by its own rate each frame before moving, so the speed actually applied
                // is slightly below this value.
                float strength = 1f - Mathf.SmoothStep(0f, 1f, normalizedTime);
                movement.SetExternalVelocity(direction * (dashImpulse * strength));

                elapsed += Time.deltaTime;
                yield return null;
            }

            // The last loop step still leaves a small non-zero velocity, so it is cleared
            // explicitly when the curve ends.
            movement.ClearExternalVelocity();
            dashMovementRoutine = null;
        }

        private IEnumerator ReturnFromDashAnimation()
        {
            // Skips a frame so the cross-fade requested this frame is reflected in the animator's
            // state info before it is read.
            yield return null;

            float elapsed = 0f;
            while (elapsed < dashAnimationMaxDuration)
            {
                // Another state has taken over, for example an attack, or the animator is gone. In
                // that case the routine exits without cross-fading back, so it does not override
                // that state.
                if (animator == null || !IsAnimatorStateActive(dashStateName))
                {
                    dashAnimationRoutine = null;
                    yield break;
                }

                AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
                // A non-looping dash clip counts as finished at 96% of its length; a looping one
                // relies on the max-duration timer.
                if (!stateInfo.loop && stateInfo.normalizedTime >= 0.96f)
                {
                    break;
                }

                elapsed += Time.deltaTime;
                yield return null;
            }

            // Run or idle is chosen from the movement input at the moment the dash ends; an attack
            // in progress keeps its own animation.
            if (attackController == null || !attackController.IsAttacking)
            {
                TryCrossFadeState(movement != null && movement.HasMoveInput ? runStateName : idleStateName, dashCrossFadeDuration);
            }

            dashAnimationRoutine = null;
        }

        private bool TryCrossFadeState(string stateName, float transitionDuration)
        {
            if (animator == null || string.IsNullOrWhiteSpace(stateName))
            {
                return false;
            }

            // Only layer 0 is searched, first by the full "Base Layer." path, then by the bare
            // state name.
            int baseLayerHash = Animator.StringToHash("Base Layer." + stateName);
            if (animator.HasState(0, baseLayerHash))
            {
                animator.CrossFadeInFixedTime(baseLayerHash, Mathf.Max(0f, transitionDuration));
                return true;
            }

            int directHash = Animator.StringToHash(stateName);
            if (!animator.HasState(0, directHash))
            {
                return false;
            }

            animator.CrossFadeInFixedTime(directHash, Mathf.Max(0f, transitionDuration));
            return true;
        }

        private bool IsAnimatorStateActive(string stateName)
        {
            if (animator == null || string.IsNullOrWhiteSpace(stateName))
            {
                return false;
            }

            if (IsStateInfo(animator.GetCurrentAnimatorStateInfo(0), stateName))
            {
                return true;
            }

            // Right after a cross-fade the dash state is usually the next state of a transition,
            // not the current one, and still counts as active.
            return animator.IsInTransition(0)
                && IsStateInfo(animator.GetNextAnimatorStateInfo(0), stateName);
        }

        private static bool IsStateInfo(AnimatorStateInfo stateInfo, string stateName)
        {
            // Matches either hash form, so both name lookups in TryCrossFadeState are recognised
            // here.
            return stateInfo.shortNameHash == Animator.StringToHash(stateName)
                   || stateInfo.fullPathHash == Animator.StringToHash("Base Layer." + stateName);
        }
    }
}
