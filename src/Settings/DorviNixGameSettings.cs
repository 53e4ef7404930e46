/*
 * Keeps the player's audio volume, camera sensitivity, Y inversion and fullscreen settings in
 * static fields. They are read lazily from PlayerPrefs on first access and clamped to 0..1. Each
 * setter stores its value, writes every setting back to PlayerPrefs, applies the settings to the
 * running game and then raises SettingsChanged. Applying sets the screen mode and rescales
 * AudioSources in the loaded scenes from a remembered base volume. A sceneLoaded handler repeats
 * this after every scene load, and static state is cleared when a play session starts so it is
 * read again.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DorviNix.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorviNix.Settings
{
    public static class DorviNixGameSettings
    {
        private const string EffectsVolumeKey = "DorviNix.Settings.EffectsVolume";
        private const string MusicVolumeKey = "DorviNix.Settings.MusicVolume";
        private const string CameraXKey = "DorviNix.Settings.CameraX";
        private const string CameraYKey = "DorviNix.Settings.CameraY";
        private const string InvertCameraYKey = "DorviNix.Settings.InvertCameraY";
        private const string FullscreenKey = "DorviNix.Settings.Fullscreen";

        private const float DefaultSliderValue = 0.5f;
        private const float MinCameraMultiplier = 0.2f;
        private const float MaxCameraMultiplier = 1.8f;

        /// <summary>
        /// Maps an AudioSource instance ID to the volume it had the first time it was seen, so
        /// repeated applies scale from that value instead of compounding. For example, base 0.8
        /// with effects at 0.5 gives 0.4, and applying again still gives 0.4, not 0.2. Entries are
        /// removed only by the Clear in ResetRuntimeState.
        /// </summary>
        private static readonly Dictionary<int, float> audioSourceBaseVolumes = new Dictionary<int, float>();

        /// <summary>
        /// False until Load or ResetToDefaults runs. Every getter and setter goes through
        /// EnsureLoaded, so PlayerPrefs is read once, on first use.
        /// </summary>
        private static bool loaded;
        private static float effectsVolume01 = DefaultSliderValue;
        private static float musicVolume01 = DefaultSliderValue;
        private static float cameraX01 = DefaultSliderValue;
        private static float cameraY01 = DefaultSliderValue;
        private static bool invertCameraY;
        private static bool fullscreen;

        public static event Action SettingsChanged;

        public static float EffectsVolume01
        {
            get
            {
                EnsureLoaded();
                return effectsVolume01;
            }
        }

        public static float MusicVolume01
        {
            get
            {
                EnsureLoaded();
                return musicVolume01;
            }
        }

        public static float CameraX01
        {
            get
            {
                EnsureLoaded();
                return cameraX01;
            }
        }

        public static float CameraY01
        {
            get
            {
                EnsureLoaded();
                return cameraY01;
            }
        }

        /// <summary>
        /// Maps the 0..1 slider linearly onto 0.2..1.8: the default 0.5 gives 0.2 + 1.6 * 0.5 =
        /// 1.0, and 0 gives 0.2. The CameraX01 getter already ensures loading.
        /// </summary>
        public static float CameraXMultiplier
        {
            get
            {
                return Mathf.Lerp(MinCameraMultiplier, MaxCameraMultiplier, CameraX01);
            }
        }

        public static float CameraYMultiplier
        {
            get
            {
                return Mathf.Lerp(MinCameraMultiplier, MaxCameraMultiplier, CameraY01);
            }
        }

        public static bool InvertCameraY
        {
            get
            {
                EnsureLoaded();
                return invertCameraY;
            }
        }

        public static bool Fullscreen
        {
            get
            {
                EnsureLoaded();
                return fullscreen;
            }
        }

        /// <summary>
        /// Clears static state when a play session starts, so values and cached base volumes from
        /// an earlier session are not reused. Removing the handler here keeps a later subscription
        /// from being doubled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            loaded = false;
            audioSourceBaseVolumes.Clear();
            SceneManager.sceneLoaded -= HandleSceneLoaded;
        }

        /// <summary>
        /// Removes the handler before adding it, so only one subscription exists. The final call
        /// applies the settings to the scene that is already loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InitializeAfterSceneLoad()
        {
            EnsureLoaded();
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            ApplyRuntimeSettings();
        }

        /// <summary>
        /// A missing key falls back to 0.5. Fullscreen falls back to the current screen mode when
        /// it was never saved. Booleans are stored as ints, and any stored int other than 1 reads
        /// as false. ClampAll pulls out-of-range stored floats back into 0..1.
        /// </summary>
        public static void Load()
        {
            effectsVolume01 = PlayerPrefs.GetFloat(EffectsVolumeKey, DefaultSliderValue);
            musicVolume01 = PlayerPrefs.GetFloat(MusicVolumeKey, DefaultSliderValue);
            cameraX01 = PlayerPrefs.GetFloat(CameraXKey, DefaultSliderValue);
            cameraY01 = PlayerPrefs.GetFloat(CameraYKey, DefaultSliderValue);
            invertCameraY = PlayerPrefs.GetInt(InvertCameraYKey, 0) == 1;
            fullscreen = PlayerPrefs.GetInt(FullscreenKey, Screen.fullScreen ? 1 : 0) == 1;
            ClampAll();
            loaded = true;
        }

        /// <summary>
        /// Writes all six values even when only one changed, then flushes them with
        /// PlayerPrefs.Save. EnsureLoaded comes first so that fields which were never read do not
        /// overwrite the stored values.
        /// </summary>
        public static void Save()
        {
            EnsureLoaded();
            PlayerPrefs.SetFloat(EffectsVolumeKey, effectsVolume01);
            PlayerPrefs.SetFloat(MusicVolumeKey, musicVolume01);
            PlayerPrefs.SetFloat(CameraXKey, cameraX01);
            PlayerPrefs.SetFloat(CameraYKey, cameraY01);
            PlayerPrefs.SetInt(InvertCameraYKey, invertCameraY ? 1 : 0);
            PlayerPrefs.SetInt(FullscreenKey, fullscreen ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Keeps the current screen mode instead of forcing windowed. Setting loaded before Save
        /// stops EnsureLoaded from reloading the stored values over these defaults.
        /// </summary>
        public static void ResetToDefaults()
        {
            effectsVolume01 = DefaultSliderValue;
            musicVolume01 = DefaultSliderValue;
            cameraX01 = DefaultSliderValue;
            cameraY01 = DefaultSliderValue;
            invertCameraY = false;
            fullscreen = Screen.fullScreen;
            loaded = true;
            Save();
            ApplyRuntimeSettings();
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Values are clamped by SetFloatValue; for example, 1.3 is stored as 1.0.
        /// </summary>
        public static void SetEffectsVolume(float value)
        {
            SetFloatValue(ref effectsVolume01, value);
            SaveApplyAndNotify();
        }

        public static void SetMusicVolume(float value)
        {
            SetFloatValue(ref musicVolume01, value);
            SaveApplyAndNotify();
        }

        public static void SetCameraX(float value)
        {
            SetFloatValue(ref cameraX01, value);
            SaveApplyAndNotify();
        }

        public static void SetCameraY(float value)
        {
            SetFloatValue(ref cameraY01, value);
            SaveApplyAndNotify();
        }

        public static void SetInvertCameraY(bool value)
        {
            // Loading must happen before the assignment. Otherwise the EnsureLoaded inside Save
            // would run Load and replace the new value with the stored one.
            EnsureLoaded();
            invertCameraY = value;
            SaveApplyAndNotify();
        }

        public static void SetFullscreen(bool value)
        {
            EnsureLoaded();
            fullscreen = value;
            SaveApplyAndNotify();
        }

        public static void ApplyRuntimeSettings()
        {
            EnsureLoaded();
            ApplyFullscreen();
            ApplyAudioVolumesToScene();
        }

        /// <summary>
        /// Runs on every scene load, including additive ones, so sources in the new scene get a
        /// base volume recorded and get scaled.
        /// </summary>
        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplyRuntimeSettings();
        }

        private static void EnsureLoaded()
        {
            if (!loaded)
            {
                Load();
            }
        }

        /// <summary>
        /// Saves first, then applies, then notifies, so listeners observe settings that are already
        /// applied.
        /// </summary>
        private static void SaveApplyAndNotify()
        {
            Save();
            ApplyRuntimeSettings();
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Loads before assigning for the same reason as the bool setters: a later Load must not
        /// overwrite the new value.
        /// </summary>
        private static void SetFloatValue(ref float target, float value)
        {
            EnsureLoaded();
            target = Mathf.Clamp01(value);
        }

        private static void ClampAll()
        {
            effectsVolume01 = Mathf.Clamp01(effectsVolume01);
            musicVolume01 = Mathf.Clamp01(musicVolume01);
            cameraX01 = Mathf.Clamp01(cameraX01);
            cameraY01 = Mathf.Clamp01(cameraY01);
        }

        private static void ApplyFullscreen()
        {
            // Writes Screen.fullScreen only when the mode actually differs.
            if (Screen.fullScreen != fullscreen)
            {
                Screen.fullScreen = fullscreen;
            }
        }

        private static void ApplyAudioVolumesToScene()
        {
            // Holds the listener at full volume, so the per-source scaling below is the only
            // volume adjustment made here.
            AudioListener.volume = 1f;

            // Including inactive objects means sources enabled later already carry scaled volumes.
            AudioSource[] allSources = UnityEngine.Object.FindObjectsByType<AudioSource>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (int i = 0; i < allSources.Length; i++)
            {
                AudioSource source = allSources[i];
                // The music player scales its own sources by the music setting at every fade.
                if (source == null || source.GetComponentInParent<CapitalBossMusicController>() != null)
                {
                    continue;
                }

                int id = source.GetInstanceID();
                // The first volume seen for a source becomes its base for all later applies.
                if (!audioSourceBaseVolumes.ContainsKey(id))
                {
                    audioSourceBaseVolumes.Add(id, source.volume);
                }

                float baseVolume = audioSourceBaseVolumes[id];
                // Each source is scaled by exactly one slider: the music slider if IsMusicSource
                // says so, otherwise the effects slider.
                float settingsVolume = IsMusicSource(source) ? musicVolume01 : effectsVolume01;
                source.volume = baseVolume * settingsVolume;
            }
        }

        private static bool IsMusicSource(AudioSource source)
        {
            // Any looping source counts as music whatever its name, so a looping effect follows
            // the music slider.
            if (source.loop)
            {
                return true;
            }

            string clipName = source.clip != null ? source.clip.name : string.Empty;
            // Name matching covers the source, its game object and its clip. A missing clip adds
            // an empty name. "OST" counts only as a word of its own, not inside "ghost" or "post".
            string combined = source.name + " " + source.gameObject.name + " " + clipName;

            // All checks ignore case. For example, "MainTheme" matches "theme", and "Boss_OST_01"
            // passes the regex because underscores and digits are not letters. The last term is a
            // Cyrillic prefix matched the same way.
            return ContainsIgnoreCase(combined, "music")
                || ContainsIgnoreCase(combined, "theme")
                || ContainsIgnoreCase(combined, "ambient")
                || Regex.IsMatch(combined, "(?<![a-z])ost(?![a-z])", RegexOptions.IgnoreCase)
                || ContainsIgnoreCase(combined, "музы");
        }

        private static bool ContainsIgnoreCase(string source, string value)
        {
            // Uses an ordinal case-insensitive comparison, so the result does not depend on the
            // current culture.
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
