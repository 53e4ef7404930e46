/*
 * Briefly slows global time on a hit and restores it after a real-time delay, using one persistent
 * controller that is found in the scene or created on demand. Request stops any running slowdown
 * and restores time before starting the new one, so requests replace each other rather than
 * stacking. The coroutine saves Time.timeScale and Time.fixedDeltaTime, lowers both, waits in
 * unscaled time, then puts both back from the saved values.
 */
using System.Collections;
using UnityEngine;

namespace DorviNix.Combat
{
    public sealed class HitStopController : MonoBehaviour
    {
        /// <summary>
        /// The single controller used by Request. Awake sets it, and GetOrCreate sets it when it
        /// finds or creates one.
        /// </summary>
        private static HitStopController instance;

        private Coroutine hitStopRoutine;
        private float previousTimeScale = 1f;
        private float previousFixedDeltaTime;

        public static void Request(float duration, float stoppedTimeScale = 0.04f)
        {
            // A zero or negative duration does nothing.
            if (duration <= 0f)
            {
                return;
            }

            var controller = GetOrCreate();
            if (controller == null)
            {
                return;
            }

            if (controller.hitStopRoutine != null)
            {
                controller.StopCoroutine(controller.hitStopRoutine);
                // Restoring before the restart means the new coroutine saves the pre-stop time
                // scale, not the slowed one.
                controller.RestoreTimeScale();
            }

            // StartCoroutine runs RunHitStop up to its first yield at once, so time is already
            // slowed when Request returns.
            controller.hitStopRoutine = controller.StartCoroutine(controller.RunHitStop(duration, stoppedTimeScale));
        }

        private static HitStopController GetOrCreate()
        {
            if (instance != null)
            {
                return instance;
            }

            var existing = FindFirstObjectByType<HitStopController>();
            if (existing != null)
            {
                instance = existing;
                return instance;
            }

            // A created controller survives scene loads. One found in a scene does not, which is
            // why OnDestroy hands time back.
            var controllerObject = new GameObject("HitStopController");
            DontDestroyOnLoad(controllerObject);
            instance = controllerObject.AddComponent<HitStopController>();
            return instance;
        }

        private void Awake()
        {
            // Any second controller destroys itself so only one can change time.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            previousFixedDeltaTime = Time.fixedDeltaTime;
        }

        private void OnDestroy()
        {
            // A controller placed in a scene can go with its scene mid-run; time is handed back
            // so it does not stay slowed.
            if (hitStopRoutine != null)
            {
                RestoreTimeScale();
                hitStopRoutine = null;
            }
        }

        private IEnumerator RunHitStop(float duration, float stoppedTimeScale)
        {
            previousTimeScale = Time.timeScale;
            previousFixedDeltaTime = Time.fixedDeltaTime;

            Time.timeScale = Mathf.Clamp(stoppedTimeScale, 0.01f, 1f);
            // Scaling the physics step with timeScale keeps the number of physics steps per real
            // second unchanged. For example, 0.02 at scale 0.04 becomes 0.0008. The 0.01 floor
            // keeps both values above zero.
            Time.fixedDeltaTime = previousFixedDeltaTime * Time.timeScale;

            // Waiting in real time keeps the stop at its requested length. A scaled 0.1 s wait at
            // timeScale 0.04 would last 2.5 real seconds.
            yield return new WaitForSecondsRealtime(duration);
            RestoreTimeScale();
            hitStopRoutine = null;
        }

        private void RestoreTimeScale()
        {
            // A saved scale of 0, as when the game was paused, restores 1. A missing fixed step
            // restores 0.02.
            Time.timeScale = previousTimeScale <= 0f ? 1f : previousTimeScale;
            Time.fixedDeltaTime = previousFixedDeltaTime > 0f ? previousFixedDeltaTime : 0.02f;
        }
    }
}
