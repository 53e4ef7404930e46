/*
 * Each frame, decides whether the player counts as running and writes that to the Animator as a
 * damped RunSpeed float and an IsMoving bool. Running means the movement component is active and
 * enabled, it reports move input, and no attack is in progress. Missing references are filled in
 * Awake, and a parameter is written only when the Animator declares it.
 */
using UnityEngine;

namespace DorviNix.Player
{
    public sealed class PlayerAnimationDriver : MonoBehaviour
    {
        [Header("Ссылки")]
        [SerializeField, Tooltip("Animator Галахада.")]
        private Animator animator;

        [SerializeField, Tooltip("Компонент движения игрока.")]
        private PlayerMovementCameraRelative movement;

        [SerializeField, Tooltip("Контроллер атак игрока. Нужен, чтобы не включать бег во время постановочной атаки.")]
        private PlayerAttackController attackController;

        [Header("Параметры Animator")]
        [SerializeField, Tooltip("Float-параметр скорости бега.")]
        private string runSpeedParameter = "RunSpeed";

        [SerializeField, Tooltip("Bool-параметр движения.")]
        private string isMovingParameter = "IsMoving";

        [SerializeField, Min(0f), Tooltip("Сглаживание параметра RunSpeed.")]
        private float runSpeedDamping = 0.12f;

        private void Awake()
        {
            // Inspector-assigned references are kept; only empty slots are looked up, the animator
            // anywhere in children and the others on this object.
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }

            if (movement == null)
            {
                movement = GetComponent<PlayerMovementCameraRelative>();
            }

            if (attackController == null)
            {
                attackController = GetComponent<PlayerAttackController>();
            }
        }

        private void Update()
        {
            // Without an animator or movement component nothing is driven, while a missing attack
            // controller just means attacks never suppress running.
            if (animator == null || movement == null)
            {
                return;
            }

            var isRunning = movement.isActiveAndEnabled &&
                            (attackController == null || !attackController.IsAttacking) &&
                            movement.HasMoveInput;

            if (HasAnimatorParameter(runSpeedParameter))
            {
                // The target is always exactly 0 or 1, and runSpeedDamping eases the value toward
                // it across frames instead of jumping.
                animator.SetFloat(runSpeedParameter, isRunning ? 1f : 0f, runSpeedDamping, Time.deltaTime);
            }

            if (HasAnimatorParameter(isMovingParameter))
            {
                animator.SetBool(isMovingParameter, isRunning);
            }
        }

        /// <summary>
        /// Linear scan of the Animator's parameter list, repeated for both parameters every frame;
        /// empty or whitespace names count as absent.
        /// </summary>
        private bool HasAnimatorParameter(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName)) return false;
            foreach (var parameter in animator.parameters)
            {
                if (parameter.name == parameterName) return true;
            }

            return false;
        }
    }
}
