/*
 * Maps each audio cue to a clip slot on one asset loaded from Resources, and plays one-off sound
 * effects from it. GetClip and the static Clip return null for an empty slot or an unmapped cue,
 * and in that case PlayAtPoint plays nothing. LoadDefault keeps a successful load in a static
 * field shared by every caller. A failed load is tried again on the next call, because a null
 * result is not kept as a hit.
 */
using DorviNix.Settings;
using UnityEngine;

namespace DorviNix.Audio
{
    /// <summary>
    /// Central playable SFX catalog. Scripts ask for semantic cues, not loose asset paths.
    /// Missing entries stay silent so the game can keep running while no audio asset is bound yet.
    /// </summary>
    [CreateAssetMenu(menuName = "DorviNix/Audio Catalog", fileName = "DorviNixAudioCatalog")]
    public sealed class DorviNixAudioCatalog : ScriptableObject
    {
        /// <summary>
        /// Path relative to a Resources folder and without an extension, as Resources.Load expects;
        /// the asset must be named and placed to match it.
        /// </summary>
        public const string ResourcesPath = "Audio/DorviNixAudioCatalog";

        [Header("Combat")]
        [SerializeField] private AudioClip swordSwingAir01;
        [SerializeField] private AudioClip swordSwingAir02;
        [SerializeField] private AudioClip swordHit01;
        [SerializeField] private AudioClip swordHit02;
        [SerializeField] private AudioClip dismemberment;
        [SerializeField] private AudioClip demonDeath;
        [SerializeField] private AudioClip bodyPartDrop01;
        [SerializeField] private AudioClip bodyPartDrop02;
        [SerializeField] private AudioClip bloodBleeding01;
        [SerializeField] private AudioClip bloodBleeding02;
        [SerializeField] private AudioClip bloodBleeding03;
        [SerializeField] private AudioClip heartBeat;

        [Header("Music")]
        [SerializeField] private AudioClip backgroundMusic01;
        [SerializeField] private AudioClip backgroundMusic02;

        private static DorviNixAudioCatalog cached;

        public AudioClip GetClip(DorviNixAudioCue cue)
        {
            // Any value outside the listed cues, such as a cast integer, falls to the null arm
            // instead of throwing.
            return cue switch
            {
                DorviNixAudioCue.SwordSwingAir01 => swordSwingAir01,
                DorviNixAudioCue.SwordSwingAir02 => swordSwingAir02,
                DorviNixAudioCue.SwordHit01 => swordHit01,
                DorviNixAudioCue.SwordHit02 => swordHit02,
                DorviNixAudioCue.Dismemberment => dismemberment,
                DorviNixAudioCue.DemonDeath => demonDeath,
                DorviNixAudioCue.BodyPartDrop01 => bodyPartDrop01,
                DorviNixAudioCue.BodyPartDrop02 => bodyPartDrop02,
                DorviNixAudioCue.BloodBleeding01 => bloodBleeding01,
                DorviNixAudioCue.BloodBleeding02 => bloodBleeding02,
                DorviNixAudioCue.BloodBleeding03 => bloodBleeding03,
                DorviNixAudioCue.HeartBeat => heartBeat,
                DorviNixAudioCue.BackgroundMusic01 => backgroundMusic01,
                DorviNixAudioCue.BackgroundMusic02 => backgroundMusic02,
                _ => null,
            };
        }

        public AudioClip[] GetClips(params DorviNixAudioCue[] cues)
        {
            // Null or empty input gives a shared empty array. Any other input gives an array of
            // the same length and order as the cues, holding null for each unassigned clip.
            if (cues == null || cues.Length == 0)
            {
                return System.Array.Empty<AudioClip>();
            }

            var clips = new AudioClip[cues.Length];
            for (int index = 0; index < cues.Length; index++)
            {
                clips[index] = GetClip(cues[index]);
            }

            return clips;
        }

        public static DorviNixAudioCatalog LoadDefault()
        {
            if (cached != null)
            {
                return cached;
            }

            cached = Resources.Load<DorviNixAudioCatalog>(ResourcesPath);
            return cached;
        }

        public static AudioClip Clip(DorviNixAudioCue cue)
        {
            var catalog = LoadDefault();
            return catalog != null ? catalog.GetClip(cue) : null;
        }

        public static void PlayAtPoint(DorviNixAudioCue cue, Vector3 position, float volume = 1f, float spatialBlend = 0.78f)
        {
            var clip = Clip(cue);
            if (clip == null)
            {
                return;
            }

            // The name carries the cue's enum name, for example SFX_SwordHit01.
            var host = new GameObject("SFX_" + cue)
            {
                transform = { position = position },
            };

            var source = host.AddComponent<AudioSource>();
            source.clip = clip;
            // Example: a volume of 0.8 with an effects setting of 0.5 plays at 0.4; values above 1
            // are clamped to 1 first.
            source.volume = Mathf.Clamp01(volume) * DorviNixGameSettings.EffectsVolume01;
            source.spatialBlend = Mathf.Clamp01(spatialBlend);
            source.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff the 3D part of the sound is at full volume within 2.5 units and
            // silent beyond 18 units.
            source.minDistance = 2.5f;
            source.maxDistance = 18f;
            source.Play();
            // The extra 0.25 s lets the clip finish before the temporary object is removed; pitch
            // stays at its default of 1, so clip.length matches the playing time.
            Destroy(host, clip.length + 0.25f);
        }
    }
}
