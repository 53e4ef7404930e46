/*
 * Every quarter second of unscaled time, hands the currently active scene to the dash-slash
 * controller's scene setup call.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorviNix.Player
{
    public sealed class HolyDashSlashRuntimeBootstrap : MonoBehaviour
    {
        private float nextProbeTime;

        private void Update()
        {
            // Unscaled time keeps the probe running even while timeScale is zero.
            if (Time.unscaledTime < nextProbeTime) return;
            nextProbeTime = Time.unscaledTime + 0.25f;
            HolyDashSlashController.TryCreateForScene(SceneManager.GetActiveScene());
        }
    }
}
