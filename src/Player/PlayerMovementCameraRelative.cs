/*
 * Turns WASD keys into camera-relative movement for a CharacterController. Each frame it reads
 * keys from the Input System or the legacy input manager and flattens the camera's axes onto the
 * ground. It then eases its own horizontal velocity toward the target, decays an external velocity
 * that other components set, adds gravity and moves once with the sum. HasMoveInput and
 * CurrentMoveDirection are published for other components such as the dash, which reads them to
 * choose its direction.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace DorviNix.Player
{
    /// <summary>
    /// Camera-relative движение и поворот Галахада по направлению WASD.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class PlayerMovementCameraRelative : MonoBehaviour
    {
        [Header("Движение")]
        [SerializeField] [Min(0f)] [Tooltip("Скорость обычного движения.")]
        private float moveSpeed = 4.2f;
        [SerializeField] [Min(0f)] [Tooltip("Насколько быстро персонаж набирает скорость.")]
        private float acceleration = 18f;
        /// <summary>
        /// Units per second of decay: a 9.5 external velocity that is not set again falls to zero
        /// in about 9.5 / 12 ≈ 0.8 s.
        /// </summary>
        [SerializeField] [Min(0f)] [Tooltip("Насколько быстро гасится внешняя скорость, например после рывка.")]
        private float externalVelocityDamping = 12f;
        [SerializeField] [Min(0f)] [Tooltip("Скорость поворота тела по направлению движения.")]
        private float rotationSpeed = 14f;

        [Header("Гравитация")]
        [SerializeField] [Tooltip("Сила гравитации для CharacterController.")]
        private float gravity = -22f;
        [SerializeField] [Tooltip("Небольшое прижатие к земле, чтобы персонаж не подпрыгивал на склонах.")]
        private float groundedStickVelocity = -2f;

        [Header("Ссылки")]
        [SerializeField] [Tooltip("Камера, относительно которой считается WASD-движение.")]
        private Transform cameraTransform;

        private CharacterController characterController;
        private Vector3 horizontalVelocity;
        private Vector3 externalVelocity;
        private float verticalVelocity;

        public Vector3 CurrentMoveDirection { get; private set; }
        public bool HasMoveInput { get; private set; }
        /// <summary>
        /// Static, so once one instance finds the legacy input manager unavailable, every instance
        /// stops querying it.
        /// </summary>
        private static bool legacyInputAvailable = true;

        private void Awake()
        {
            characterController = GetComponent<CharacterController>();

            if (cameraTransform == null && Camera.main != null)
            {
                cameraTransform = Camera.main.transform;
            }
        }

        private void Update()
        {
            Vector2 input = ReadMoveInput();
            Vector3 desiredDirection = GetCameraRelativeDirection(input);

            HasMoveInput = desiredDirection.sqrMagnitude > 0.001f;
            // Keeps the last non-zero direction while idle instead of resetting it.
            CurrentMoveDirection = HasMoveInput ? desiredDirection : CurrentMoveDirection;

            Vector3 desiredVelocity = desiredDirection * moveSpeed;
            // Linear ramp: from rest to 4.2 at 18 per second takes about 0.23 s, and stopping
            // takes the same.
            horizontalVelocity = Vector3.MoveTowards(
                horizontalVelocity,
                desiredVelocity,
                acceleration * Time.deltaTime);
            externalVelocity = Vector3.MoveTowards(
                externalVelocity,
                Vector3.zero,
                externalVelocityDamping * Time.deltaTime);

            ApplyGravity();

            // All three parts are summed into one Move call, so the external velocity adds to,
            // rather than replaces, walking speed.
            Vector3 velocity = horizontalVelocity + externalVelocity + Vector3.up * verticalVelocity;
            characterController.Move(velocity * Time.deltaTime);

            RotateBody(desiredDirection);
        }

        private void OnDisable()
        {
            ResetMotionState();
        }

        public void AddExternalVelocity(Vector3 velocity)
        {
            // Accumulates onto the current external velocity, unlike SetExternalVelocity, which
            // replaces it.
            externalVelocity += velocity;
        }

        public void SetExternalVelocity(Vector3 velocity)
        {
            externalVelocity = velocity;
        }

        public void ClearExternalVelocity()
        {
            externalVelocity = Vector3.zero;
        }

        /// <summary>
        /// Vertical velocity and CurrentMoveDirection are left as they are.
        /// </summary>
        public void ResetMotionState()
        {
            HasMoveInput = false;
            horizontalVelocity = Vector3.zero;
            externalVelocity = Vector3.zero;
        }

        private Vector2 ReadMoveInput()
        {
            Keyboard keyboard = Keyboard.current;
            Vector2 input = Vector2.zero;

            // && binds tighter than ||, so each key counts if either the Input System keyboard or
            // the legacy input manager reports it.
            if (keyboard != null && keyboard.wKey.isPressed || LegacyKey(KeyCode.W))
            {
                input.y += 1f;
            }

            if (keyboard != null && keyboard.sKey.isPressed || LegacyKey(KeyCode.S))
            {
                input.y -= 1f;
            }

            if (keyboard != null && keyboard.dKey.isPressed || LegacyKey(KeyCode.D))
            {
                input.x += 1f;
            }

            if (keyboard != null && keyboard.aKey.isPressed || LegacyKey(KeyCode.A))
            {
                input.x -= 1f;
            }

            // Opposite keys cancel out, and a diagonal (1, 1) is shortened to about (0.71, 0.71).
            return Vector2.ClampMagnitude(input, 1f);
        }

        private static bool LegacyKey(KeyCode key)
        {
            if (!legacyInputAvailable)
            {
                return false;
            }

            // Input.GetKey throws InvalidOperationException when the legacy input manager is
            // disabled in player settings; that is remembered and later calls return false
            // immediately.
            try
            {
                return Input.GetKey(key);
            }
            catch (System.InvalidOperationException)
            {
                legacyInputAvailable = false;
                return false;
            }
        }

        private Vector3 GetCameraRelativeDirection(Vector2 input)
        {
            if (input.sqrMagnitude <= 0.001f)
            {
                return Vector3.zero;
            }

            Transform basis = cameraTransform != null ? cameraTransform : transform;
            // Flattening onto the ground keeps a camera that looks down from slowing or tilting
            // the movement.
            Vector3 forward = Vector3.ProjectOnPlane(basis.forward, Vector3.up).normalized;
            Vector3 right = Vector3.ProjectOnPlane(basis.right, Vector3.up).normalized;

            // A camera looking straight down flattens to zero forward, so the body's forward is
            // used instead.
            if (forward.sqrMagnitude <= 0.001f)
            {
                forward = transform.forward;
            }

            // Normalized, so the result is always unit length and speed comes from moveSpeed
            // alone.
            return (forward * input.y + right * input.x).normalized;
        }

        private void ApplyGravity()
        {
            // While grounded, the downward speed is held at a small constant instead of growing
            // each frame. The small downward push keeps CharacterController.isGrounded true on the
            // next Move.
            if (characterController.isGrounded && verticalVelocity < 0f)
            {
                verticalVelocity = groundedStickVelocity;
                return;
            }

            verticalVelocity += gravity * Time.deltaTime;
        }

        private void RotateBody(Vector3 desiredDirection)
        {
            if (desiredDirection.sqrMagnitude <= 0.001f)
            {
                return;
            }

            Quaternion targetRotation = Quaternion.LookRotation(desiredDirection, Vector3.up);
            // Slerp clamps its factor to 1; at 60 fps it moves about 14 / 60 ≈ 0.23 of the
            // remaining angle each frame.
            transform.rotation = Quaternion.Slerp(
                transform.rotation,
                targetRotation,
                rotationSpeed * Time.deltaTime);
        }
    }
}
