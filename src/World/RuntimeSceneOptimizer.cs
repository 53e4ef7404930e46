/*
 * Runs once after the first scene loads and again on every later scene load, adjusting every Light
 * found. Lights recognized as lanterns by their own or an ancestor's name are switched on, raised
 * to a minimum intensity and range, tinted warm and forced to per-pixel rendering. Enabled
 * non-directional lights that cast shadows are then ranked by intensity times range, and all but
 * the top four lose their shadows. The lantern pass runs first, so boosted lanterns compete in the
 * ranking with their new values.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorviNix.World
{
    /// <summary>
    /// Applies cheap one-time light safeguards on scene load:
    /// lantern lights are brightened, and shadow-casting non-directional lights are
    /// limited to the most important few.
    /// </summary>
    public static class RuntimeSceneOptimizer
    {
        /// <summary>
        /// Lights ranked below this count have their shadows set to None. Directional lights are
        /// never counted or changed.
        /// </summary>
        private const int MaxAdditionalShadowCastingLights = 4;
        private const float LanternMinimumIntensity = 3.25f;
        private const float LanternMinimumRange = 9.5f;
        private static readonly Color LanternWarmColor = new Color(1f, 0.68f, 0.34f, 1f);
        /// <summary>
        /// A reused buffer, cleared at the start of each pass.
        /// </summary>
        private static readonly List<Light> AdditionalShadowLights = new List<Light>(64);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Initialize()
        {
            OptimizeActiveSceneLights();
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            OptimizeActiveSceneLights();
        }

        private static void OptimizeActiveSceneLights()
        {
            AdditionalShadowLights.Clear();
            Light[] lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            BrightenLanternLights(lights);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null || !light.enabled || light.type == LightType.Directional || light.shadows == LightShadows.None)
                {
                    continue;
                }

                AdditionalShadowLights.Add(light);
            }

            // Ranking is intentionally cheap: this runs only on scene load.
            AdditionalShadowLights.Sort(CompareLightShadowImportance);
            // With six shadowed point lights, for example, indices 4 and 5, the two lowest scores,
            // end up without shadows.
            for (int i = MaxAdditionalShadowCastingLights; i < AdditionalShadowLights.Count; i++)
            {
                AdditionalShadowLights[i].shadows = LightShadows.None;
            }
        }

        private static int CompareLightShadowImportance(Light a, Light b)
        {
            // The arguments are reversed so the sort is descending, with the highest score first.
            return GetLightShadowScore(b).CompareTo(GetLightShadowScore(a));
        }

        private static float GetLightShadowScore(Light light)
        {
            if (light == null)
            {
                return 0f;
            }

            // Point and spot lights score intensity × range, and other types intensity × 1. A
            // point light of intensity 2 and range 10 scores 20, which outranks a spot light of
            // intensity 5 and range 3 at 15. Negative intensity counts as 0, and range below 0.1
            // counts as 0.1.
            float range = light.type == LightType.Point || light.type == LightType.Spot ? light.range : 1f;
            return Mathf.Max(0f, light.intensity) * Mathf.Max(0.1f, range);
        }

        private static void BrightenLanternLights(Light[] lights)
        {
            if (lights == null)
            {
                return;
            }

            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null || !IsLanternLight(light))
                {
                    continue;
                }

                light.enabled = true;
                light.intensity = Mathf.Max(light.intensity, LanternMinimumIntensity);
                light.range = Mathf.Max(light.range, LanternMinimumRange);
                // Moves the color 55% toward the warm one on each call, so white becomes about (1,
                // 0.82, 0.64). A later scene load that finds the same light moves it further.
                light.color = Color.Lerp(light.color, LanternWarmColor, 0.55f);
                light.renderMode = LightRenderMode.ForcePixel;
            }
        }

        private static bool IsLanternLight(Light light)
        {
            // Walks from the light up through every parent. Any lowercase name containing one of
            // the words matches, so a name like "LampPost" counts too.
            for (Transform current = light.transform; current != null; current = current.parent)
            {
                string name = current.name.ToLowerInvariant();
                if (name.Contains("lantern") || name.Contains("lamp") || name.Contains("torch") || name.Contains("фонарь"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
