/*
 * Keeps one music player alive across gameplay scenes and alternates two clips with a cross-fade
 * between them. Static hooks set up at startup check each loaded scene. A menu scene or an invalid
 * one destroys the current player. Any other scene creates a host object unless a controller
 * already exists. Awake claims the static instance, keeps the host across scene loads, fills any
 * unassigned track from the default audio catalog and builds two child sources; OnEnable then
 * starts the playlist coroutine, which needs both tracks. The two sources swap roles after each
 * fade, so the one that just faded in keeps playing as the current track.
 */
using System.Collections;
using DorviNix.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorviNix.Audio
{
    /// <summary>
    /// Runtime player for the two background tracks. It is bootstrapped whenever a non-menu scene loads
    /// and removed again when a menu scene loads.
    /// </summary>
    public sealed class CapitalBossMusicController : MonoBehaviour
    {
        /// <summary>
        /// The single live controller; TryCreateForScene and Awake both check it to avoid a second
        /// player, and it is cleared only in ResetRuntimeState.
        /// </summary>
        private static CapitalBossMusicController instance;
        /// <summary>
        /// Stops the sceneLoaded handler from being added twice; it is reset together with the
        /// handler in ResetRuntimeState.
        /// </summary>
        private static bool sceneHookRegistered;

        [SerializeField] private AudioClip firstTrack;
        [SerializeField] private AudioClip secondTrack;
        [SerializeField, Range(0f, 1f)] private float musicVolume = 0.42f;
        /// <summary>
        /// Seconds of overlap between the tracks; the inspector keeps it at 0.25 or more, and
        /// CrossFade also clamps it above zero.
        /// </summary>
        [SerializeField, Min(0.25f)] private float crossFadeDuration = 5f;

        private AudioSource sourceA;
        private AudioSource sourceB;
        private Coroutine playlistRoutine;

        /// <summary>
        /// The track volume scaled by the music setting; DorviNixGameSettings leaves these sources
        /// to this controller.
        /// </summary>
        private float ScaledMusicVolume => musicVolume * DorviNixGameSettings.MusicVolume01;

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so a play session that
        /// keeps static state from an earlier one starts with no handler and no instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            sceneHookRegistered = false;
            instance = null;
        }

        /// <summary>
        /// Runs after the first scene has loaded, before the hook could see that load, so the
        /// active scene is passed to TryCreateForScene directly here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterSceneHook()
        {
            if (!sceneHookRegistered)
            {
                // Removing before adding keeps a single subscription even if the flag and the
                // event ever disagree.
                SceneManager.sceneLoaded -= HandleSceneLoaded;
                SceneManager.sceneLoaded += HandleSceneLoaded;
                sceneHookRegistered = true;
            }

            TryCreateForScene(SceneManager.GetActiveScene());
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryCreateForScene(scene);
        }

        private static void TryCreateForScene(Scene scene)
        {
            // Example: a scene named "PauseMenu" contains "Menu", so the current player is
            // destroyed and no new one is made.
            if (!scene.IsValid() || IsMenuScene(scene.name))
            {
                if (instance != null)
                {
                    // Destroying the host also removes its child sources; afterwards the field
                    // compares equal to null through Unity's object equality, so the next gameplay
                    // scene builds a fresh player.
                    Destroy(instance.gameObject);
                }

                return;
            }

            // The scene search also catches a controller placed in a scene by hand, so no second
            // one is added beside it.
            if (instance != null || FindFirstObjectByType<CapitalBossMusicController>() != null)
            {
                return;
            }

            var host = new GameObject("DorviNix_Background_Music");
            // AddComponent runs Awake and OnEnable at once, so the playlist starts from this call
            // if both tracks resolve.
            host.AddComponent<CapitalBossMusicController>();
        }

        private void Awake()
        {
            // A second controller removes its whole object and leaves the existing player
            // untouched.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            // DontDestroyOnLoad acts on root objects, and the host created in TryCreateForScene
            // has no parent.
            DontDestroyOnLoad(gameObject);
            // Clips must be resolved before OnEnable, because StartPlaylist returns without
            // starting while either track is null.
            ResolveClips();
            CreateSources();
        }

        private void OnEnable()
        {
            StartPlaylist();
        }

        private void OnDisable()
        {
            // Only the coroutine stops here; playback on the child sources is not touched.
            if (playlistRoutine != null)
            {
                StopCoroutine(playlistRoutine);
                playlistRoutine = null;
            }
        }

        private void ResolveClips()
        {
            // Inspector-assigned clips take priority: the catalog only fills a track that is still
            // empty, and a missing catalog leaves both as they are.
            var catalog = DorviNixAudioCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }

            if (firstTrack == null)
            {
                firstTrack = catalog.GetClip(DorviNixAudioCue.BackgroundMusic01);
            }

            if (secondTrack == null)
            {
                secondTrack = catalog.GetClip(DorviNixAudioCue.BackgroundMusic02);
            }
        }

        private void CreateSources()
        {
            sourceA = CreateSource("Music_A");
            sourceB = CreateSource("Music_B");
        }

        private AudioSource CreateSource(string sourceName)
        {
            var child = new GameObject(sourceName);
            child.transform.SetParent(transform, false);
            var source = child.AddComponent<AudioSource>();
            // Sources start silent and non-looping, because the playlist sets volume itself and
            // changes tracks by cross-fading instead of looping.
            source.playOnAwake = false;
            source.loop = false;
            // 0 makes the sound fully 2D, so the listener's position does not change the music's
            // loudness.
            source.spatialBlend = 0f;
            source.volume = 0f;
            // With false, pausing the AudioListener also pauses the music.
            source.ignoreListenerPause = false;
            return source;
        }

        private void StartPlaylist()
        {
            // Both tracks are required; with one missing the player stays silent instead of
            // repeating a single clip.
            if (playlistRoutine != null || firstTrack == null || secondTrack == null)
            {
                return;
            }

            playlistRoutine = StartCoroutine(PlaylistRoutine());
        }

        private IEnumerator PlaylistRoutine()
        {
            var current = firstTrack;
            var next = secondTrack;
            var currentSource = sourceA;
            var nextSource = sourceB;

            while (current != null && next != null)
            {
                // After a cross-fade the incoming track is already playing and goes on from there.
                if (!currentSource.isPlaying)
                {
                    currentSource.clip = current;
                    currentSource.volume = ScaledMusicVolume;
                    currentSource.Play();
                }

                // Example: a 120 s clip at time 0 with a 5 s fade waits 115 s. A track that came
                // in through a 5 s fade is at time 5, so it waits 110 s, and its own fade ends as
                // the clip ends. The 0.1 s floor covers clips shorter than the fade.
                float waitBeforeFade = Mathf.Max(0.1f, current.length - currentSource.time - crossFadeDuration);
                // Unscaled time is used, so changes to Time.timeScale do not speed up or stall the
                // schedule relative to the audio clock.
                yield return WaitRealtime(waitBeforeFade);

                nextSource.clip = next;
                nextSource.volume = 0f;
                nextSource.Play();
                yield return CrossFade(currentSource, nextSource, crossFadeDuration);
                // The outgoing source is already at volume 0; stopping it leaves it free to take
                // the next incoming clip.
                currentSource.Stop();

                (current, next) = (next, current);
                (currentSource, nextSource) = (nextSource, currentSource);
            }
        }

        private IEnumerator CrossFade(AudioSource from, AudioSource to, float duration)
        {
            float elapsed = 0f;
            // Prevents a division by zero when the duration is zero or negative.
            float safeDuration = Mathf.Max(0.01f, duration);
            while (elapsed < safeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / safeDuration);
                // The target is re-read every frame. Example, with the music setting at full: a
                // 0.42 target and a 5 s fade give t = 0.4 after 2 s, so the old source plays at
                // about 0.25 and the new one at about 0.17.
                from.volume = Mathf.Lerp(ScaledMusicVolume, 0f, t);
                to.volume = Mathf.Lerp(0f, ScaledMusicVolume, t);
                yield return null;
            }

            // Setting the end values exactly removes any gap left by the last frame's step.
            from.volume = 0f;
            to.volume = ScaledMusicVolume;
        }

        private static IEnumerator WaitRealtime(float duration)
        {
            // Adds up unscaled frame time and finishes on the first frame where the sum reaches
            // the duration, so the wait can run up to one frame long.
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        internal static bool IsMenuScene(string sceneName)
        {
            // Matching is by substring and case-sensitive: "MainMenu" and "SettingsMenu" match,
            // "mainmenu" does not; names containing the Cyrillic spelling also match.
            return sceneName == "MainMenu" || sceneName.Contains("Menu") || sceneName.Contains("Меню");
        }
    }
}
