using DorviNix.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorviNix.UI
{
    /// <summary>
    /// Hides and locks the cursor in gameplay scenes unless a dialogue needs it; menu scenes are
    /// left to the menu. Self-creating in every non-menu scene; the override works with no
    /// instance.
    /// </summary>
    public sealed class GameplayCursorController : MonoBehaviour
    {
        private static bool sceneHookRegistered;
        private static bool dialogueCursorOverride;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            sceneHookRegistered = false;
            dialogueCursorOverride = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterSceneHook()
        {
            if (!sceneHookRegistered)
            {
                SceneManager.sceneLoaded -= HandleSceneLoaded;
                SceneManager.sceneLoaded += HandleSceneLoaded;
                sceneHookRegistered = true;
            }

            // The first scene was loaded before this hook existed.
            TryCreateForScene(SceneManager.GetActiveScene());
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryCreateForScene(scene);
        }

        private static void TryCreateForScene(Scene scene)
        {
            if (CapitalBossMusicController.IsMenuScene(scene.name) || FindFirstObjectByType<GameplayCursorController>() != null)
            {
                return;
            }

            new GameObject("GameplayCursorController").AddComponent<GameplayCursorController>();
        }

        /// <summary>
        /// On while a dialogue runs: the cursor is shown and free until the override is cleared.
        /// </summary>
        public static void SetDialogueCursorOverride(bool active)
        {
            dialogueCursorOverride = active;
            ApplyCursorState();
        }

        /// <summary>
        /// Reasserted every late frame, since other scripts may change the cursor during Update.
        /// </summary>
        private void LateUpdate()
        {
            ApplyCursorState();
        }

        private static void ApplyCursorState()
        {
            if (CapitalBossMusicController.IsMenuScene(SceneManager.GetActiveScene().name))
            {
                return;
            }

            Cursor.visible = dialogueCursorOverride;
            Cursor.lockState = dialogueCursorOverride ? CursorLockMode.None : CursorLockMode.Locked;
        }
    }
}
