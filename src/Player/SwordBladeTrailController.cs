using UnityEngine;

namespace DorviNix.Player
{
    /// <summary>
    /// Short trails on the sword blade: PlayerAttackController turns them on for a swing with
    /// Play and off with Stop when the attack ends.
    /// </summary>
    [RequireComponent(typeof(TrailRenderer))]
    public sealed class SwordBladeTrailController : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("TrailRenderer-линии лезвия. Если пусто, берутся все TrailRenderer на мече.")]
        private TrailRenderer[] trails;

        private float emitUntil = -1f;

        private void Awake()
        {
            if (trails == null || trails.Length == 0)
            {
                trails = GetComponentsInChildren<TrailRenderer>(true);
            }

            SetEmitting(false);
        }

        private void Update()
        {
            if (emitUntil >= 0f && Time.time >= emitUntil)
            {
                Stop();
            }
        }

        /// <summary>
        /// Emits for emitDuration seconds of scaled time, so a hit-stop stretches the trail too.
        /// </summary>
        public void Play(float emitDuration)
        {
            // Clearing first stops the new trail from stretching back to the previous swing.
            foreach (var trail in trails)
            {
                trail.Clear();
            }

            SetEmitting(true);
            emitUntil = Time.time + emitDuration;
        }

        public void Stop()
        {
            emitUntil = -1f;
            SetEmitting(false);
        }

        private void SetEmitting(bool emitting)
        {
            foreach (var trail in trails)
            {
                trail.emitting = emitting;
            }
        }
    }
}
