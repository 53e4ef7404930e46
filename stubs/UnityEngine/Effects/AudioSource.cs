// Stand-in for the Unity engine: audio clips, sources (play state and time, no sound) and the listener.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        internal AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = Math.Max(0, lengthSamples), channels = Math.Max(1, channels), frequency = frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private bool paused;
        internal List<AudioClip> oneShots = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying => playing;
        public float time { get; set; }

        /// <summary>
        /// Play only resets time and marks the source as playing when it has a clip; no sound is
        /// produced, unlike Unity, where the clip is heard through the AudioListener.
        /// </summary>
        public void Play()
        {
            time = 0f;
            paused = false;
            playing = clip != null;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            time = 0f;
        }

        public void Pause()
        {
            paused = playing || paused;
            playing = false;
        }

        public void UnPause()
        {
            playing = paused && clip != null;
            paused = false;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored and the clip is only added to oneShots, unlike Unity, where
        /// PlayOneShot plays the clip over the source at its volume times volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null)
            {
                oneShots.Add(clip);
            }
        }

        // Called by the host once per frame: advances the playing sources on active objects.
        internal static void TickAll(float unscaledDt)
        {
            foreach (AudioSource source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (!source.playing || !source.enabled)
                {
                    continue;
                }

                float length = source.clip != null ? source.clip.length : 0f;
                source.time += unscaledDt * Math.Abs(source.pitch);
                if (source.time < length)
                {
                    continue;
                }

                if (source.loop && length > 0f)
                {
                    source.time %= length;
                }
                else
                {
                    source.Stop();
                }
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
