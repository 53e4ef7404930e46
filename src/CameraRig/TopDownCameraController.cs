using DorviNix.Settings;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DorviNix.CameraRig
{
    /// <summary>
    /// Камера сверху и сзади Галахада: в LateUpdate догоняет его, мышь вращает её вокруг него
    /// (чувствительность и инверсия Y из настроек), попадание коротко трясёт её. Выключенная
    /// камера остаётся на месте.
    /// </summary>
    public sealed class TopDownCameraController : MonoBehaviour
    {
        [Header("Цель")]
        [SerializeField] [Tooltip("За кем следует камера. Если пусто, берётся объект с тегом Player.")]
        private Transform target;
        [SerializeField] [Tooltip("Высота над ногами Галахада точки, на которую смотрит камера.")]
        private float focusHeight = 1.3f;

        [Header("Положение")]
        [SerializeField] [Min(0f)] [Tooltip("Расстояние от точки взгляда до камеры.")]
        private float distance = 8.5f;
        [SerializeField] [Tooltip("Наклон камеры над горизонтом в градусах; мышь меняет его в пределах ниже.")]
        private float pitch = 50f;
        [SerializeField] [Tooltip("Наименьший наклон камеры в градусах.")]
        private float minPitch = 25f;
        [SerializeField] [Tooltip("Наибольший наклон камеры в градусах.")]
        private float maxPitch = 75f;
        [SerializeField] [Min(0f)] [Tooltip("Насколько быстро камера догоняет Галахада.")]
        private float followSharpness = 10f;

        [Header("Мышь")]
        [SerializeField] [Min(0f)] [Tooltip("Градусов поворота вокруг Галахада на пиксель мыши по X при множителе 1.")]
        private float mouseYawSpeed = 0.15f;
        [SerializeField] [Min(0f)] [Tooltip("Градусов наклона на пиксель мыши по Y при множителе 1.")]
        private float mousePitchSpeed = 0.1f;

        private bool placed;
        private float yaw;
        private Vector3 focusPoint;
        private float shakeDuration;
        private float shakeTimeLeft;
        private float shakeIntensity;

        private void LateUpdate()
        {
            if (!ResolveTarget())
            {
                return;
            }

            ApplyMouseInput();
            // Unscaled time, so the shake still plays out during the hit stop that comes with it.
            shakeTimeLeft = Mathf.Max(0f, shakeTimeLeft - Time.unscaledDeltaTime);
            // The same share of the gap is closed per second whatever the frame rate.
            focusPoint = Vector3.Lerp(focusPoint, GetTargetFocus(), 1f - Mathf.Exp(-followSharpness * Time.deltaTime));
            ApplyPose();
        }

        /// <summary>
        /// Puts the camera at its follow pose at once, e.g. after the player was teleported.
        /// </summary>
        public void SnapToTarget()
        {
            if (!ResolveTarget())
            {
                return;
            }

            focusPoint = GetTargetFocus();
            ApplyPose();
        }

        /// <summary>
        /// A new shake replaces the running one; its offset fades linearly to zero over the duration.
        /// </summary>
        public void StartShake(float duration, float intensity)
        {
            shakeDuration = Mathf.Max(0f, duration);
            shakeTimeLeft = shakeDuration;
            shakeIntensity = intensity;
        }

        private bool ResolveTarget()
        {
            if (target == null)
            {
                GameObject player = GameObject.FindWithTag("Player");
                target = player != null ? player.transform : null;
            }

            if (target == null)
            {
                return false;
            }

            // The first pose is behind Galahad's facing; after that only the mouse turns the camera.
            if (!placed)
            {
                placed = true;
                yaw = target.eulerAngles.y;
                focusPoint = GetTargetFocus();
            }

            return true;
        }

        private void ApplyMouseInput()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            Vector2 delta = mouse.delta.ReadValue();
            yaw += delta.x * mouseYawSpeed * DorviNixGameSettings.CameraXMultiplier;
            // Mouse up lowers the camera toward the horizon (looks up); invert Y swaps that.
            float pitchDelta = delta.y * mousePitchSpeed * DorviNixGameSettings.CameraYMultiplier;
            pitch = Mathf.Clamp(pitch + (DorviNixGameSettings.InvertCameraY ? pitchDelta : -pitchDelta), minPitch, maxPitch);
        }

        private Vector3 GetTargetFocus()
        {
            return target.position + Vector3.up * focusHeight;
        }

        private void ApplyPose()
        {
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 shakeOffset = shakeTimeLeft > 0f
                ? Random.insideUnitSphere * shakeIntensity * (shakeTimeLeft / shakeDuration)
                : Vector3.zero;
            transform.SetPositionAndRotation(focusPoint - rotation * Vector3.forward * distance + shakeOffset, rotation);
        }
    }
}
