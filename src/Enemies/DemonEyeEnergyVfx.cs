/*
 * Makes a demon's eyes glow red and gives off rising red energy. Awake finds the visual root and
 * the two eye bones, swaps the matching eye materials for per-renderer instances and, when
 * enabled, builds a particle system with a point light for each eye. Each frame, Update works out
 * a sine pulse, applies it to the eye materials' HDR emission and to the lights, then places the
 * effects again. An effect sits at zero on its eye anchor when one exists; otherwise it goes to a
 * point worked out from the combined renderer bounds and this object's axes. The per-eye lists use
 * index 0 for left and 1 for right, and the creation order keeps them matched. OnDestroy frees the
 * materials this component created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorviNix.Enemies
{
    public sealed class DemonEyeEnergyVfx : MonoBehaviour
    {
        [Header("Материал глаз")]
        [SerializeField, Tooltip("Часть имени материала глаз.")] private string eyeMaterialName = "Red_Pbr";
        [SerializeField, ColorUsage(true, true), Tooltip("HDR-цвет свечения глаз.")]
        private Color emissionColor = new Color(1.45f, 0.035f, 0.012f, 1f);
        [SerializeField, Min(0f), Tooltip("Скорость пульсации свечения глаз.")]
        private float pulseSpeed = 1.85f;
        [SerializeField, Range(0f, 1f), Tooltip("Сила пульсации свечения глаз.")]
        private float pulseAmount = 0.08f;
        [Header("Ссылки")]
        [SerializeField, Tooltip("Визуальный корень демона.")] private Transform visualRoot;
        [SerializeField, Tooltip("Якорь левого глаза. Если пусто, позиция считается автоматически.")] private Transform leftEyeAnchor;
        [SerializeField, Tooltip("Якорь правого глаза. Если пусто, позиция считается автоматически.")] private Transform rightEyeAnchor;
        [Header("Автопозиция глаз")]
        [SerializeField, Range(0.55f, 0.98f), Tooltip("Высота глаз относительно общего визуального bounds демона.")] private float eyeHeight01 = 0.82f;
        [SerializeField, Min(0f), Tooltip("Горизонтальное расстояние от центра головы до каждого глаза.")] private float eyeHorizontalOffset = 0.085f;
        [SerializeField, Tooltip("Смещение глаз вперёд от центра головы.")] private float eyeForwardOffset = 0.095f;
        [SerializeField, Tooltip("Дополнительное вертикальное смещение глаз.")] private float eyeUpOffset = 0.015f;
        [Header("Красная энергия")]
        [SerializeField, Tooltip("Создавать частицы энергии, поднимающиеся от глаз.")] private bool createEnergyParticles = true;
        [SerializeField, Min(0.01f), Tooltip("Радиус области испускания энергии.")] private float particleRadius = 0.02f;
        [SerializeField, Min(0.01f), Tooltip("Размер частиц энергии.")] private float particleSize = 0.018f;
        [SerializeField, Min(0f), Tooltip("Скорость подъёма энергии.")] private float upwardSpeed = 0.18f;
        [SerializeField, Min(0f), Tooltip("Интенсивность красного света у каждого глаза.")] private float lightIntensity = 0.35f;
        [SerializeField, Min(0f), Tooltip("Дальность красного света у каждого глаза.")] private float lightRange = 0.75f;

        /// <summary>
        /// Holds per-renderer material instances, not shared assets, so writing to them changes
        /// only this demon.
        /// </summary>
        private readonly List<Material> eyeMaterials = new List<Material>();
        private readonly List<Renderer> eyeRenderers = new List<Renderer>();
        /// <summary>
        /// Effect roots, particle systems and lights are added in the order left then right, so
        /// list index i is always eye index i for GetEyeAnchor and GetEyePosition.
        /// </summary>
        private readonly List<Transform> effectRoots = new List<Transform>(2);
        private readonly List<ParticleSystem> energyParticles = new List<ParticleSystem>(2);
        private readonly List<Light> eyeLights = new List<Light>(2);
        /// <summary>
        /// Created on first use and then shared by both eyes' particle renderers.
        /// </summary>
        private Material runtimeParticleMaterial;

        private void Awake()
        {
            // When no root is assigned, it falls back to the first renderer found on this object
            // or its children, inactive ones included, and otherwise to this object itself.
            if (visualRoot == null)
            {
                Renderer rootRenderer = GetComponentInChildren<Renderer>(true);
                visualRoot = rootRenderer != null ? rootRenderer.transform : transform;
            }

            // The anchors must be resolved before the effects are created, because CreateEyeEffect
            // parents each effect to its anchor and positions it there.
            ResolveEyeAnchorsFromRig();
            CacheEyeMaterials();
            CreateEffectsIfNeeded();
            UpdateEffectPositions();
        }

        private void OnDestroy()
        {
            // The eye instances and the particle material were made for this demon alone.
            for (int i = 0; i < eyeMaterials.Count; i++)
            {
                Destroy(eyeMaterials[i]);
            }

            Destroy(runtimeParticleMaterial);
        }

        private void Update()
        {
            // With the defaults, the pulse swings between 0.92 and 1.08; at the peak the emission
            // becomes (1.566, 0.0378, 0.013).
            float pulse = 1f + Mathf.Sin(Time.time * pulseSpeed) * pulseAmount;
            // Clamped at zero so the HDR colour can't go negative even if the pulse dips below
            // zero; the light intensity further down uses the raw pulse.
            Color emission = emissionColor * Mathf.Max(0f, pulse);

            for (int i = 0; i < eyeMaterials.Count; i++)
            {
                Material material = eyeMaterials[i];
                if (material == null)
                {
                    continue;
                }

                // Turning on the keyword and the realtime emissive flag every frame keeps the
                // emission visible on each instance even if something else switched it off.
                material.EnableKeyword("_EMISSION");
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", emission);
                }
            }

            // Runs every frame so that effects without an anchor follow the current renderer
            // bounds as the body moves.
            UpdateEffectPositions();

            for (int i = 0; i < eyeLights.Count; i++)
            {
                Light eyeLight = eyeLights[i];
                if (eyeLight == null)
                {
                    continue;
                }

                eyeLight.color = emission;
                // With the defaults, the intensity swings between 0.322 and 0.378 around the set
                // value of 0.35.
                eyeLight.intensity = lightIntensity * pulse;
                eyeLight.range = lightRange;
            }
        }

        /// <summary>
        /// Collects every material whose name contains eyeMaterialName, case-insensitively, on any
        /// renderer under the visual root, including inactive ones. Only a renderer with an eye
        /// material has renderer.materials read, which gives it per-renderer instances, so the
        /// pulse changes only this demon, not the shared asset; OnDestroy frees those instances.
        /// </summary>
        private void CacheEyeMaterials()
        {
            eyeMaterials.Clear();
            eyeRenderers.Clear();
            // Searches the same root as GetVisualBounds, so the bounds and the eye materials come
            // from the same renderers.
            Transform searchRoot = visualRoot != null ? visualRoot : transform;
            Renderer[] renderers = searchRoot.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                Material[] materials = renderer.sharedMaterials;
                bool rendererHasEye = false;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    if (material == null || material.name.IndexOf(eyeMaterialName, System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    // At the first match the loop swaps to renderer.materials, which has the same
                    // length, so index m now points at the instance; later matches on that
                    // renderer come from the same array.
                    if (!rendererHasEye)
                    {
                        materials = renderer.materials;
                    }

                    rendererHasEye = true;
                    eyeMaterials.Add(materials[m]);
                }

                if (rendererHasEye)
                {
                    eyeRenderers.Add(renderer);
                }
            }
        }

        private void CreateEffectsIfNeeded()
        {
            // Returns early when effects are turned off, and then no lights are made either, so
            // Update only pulses the materials. It also returns when effects already exist, which
            // stops a second pair from being built.
            if (!createEnergyParticles || effectRoots.Count > 0)
            {
                return;
            }

            // Calls in this order so that the left eye lands at list index 0 and the right eye at
            // index 1.
            CreateEyeEffect("VFX_Левый_Глаз", 0);
            CreateEyeEffect("VFX_Правый_Глаз", 1);
        }

        private void CreateEyeEffect(string effectName, int eyeIndex)
        {
            GameObject root = new GameObject(effectName);
            Transform eyeAnchor = GetEyeAnchor(eyeIndex);
            // Parents without keeping the world position, then sets the world position; with an
            // anchor the result is local zero on the anchor, and without one it is the computed
            // point under this object.
            root.transform.SetParent(eyeAnchor != null ? eyeAnchor : transform, false);
            root.transform.position = GetEyePosition(eyeIndex);
            effectRoots.Add(root.transform);

            ParticleSystem particles = root.AddComponent<ParticleSystem>();
            ConfigureEnergyParticles(particles);
            // The system is built with play-on-awake turned off, so it starts only here, after it
            // has been configured.
            particles.Play(true);
            energyParticles.Add(particles);

            Light eyeLight = root.AddComponent<Light>();
            eyeLight.type = LightType.Point;
            eyeLight.color = emissionColor;
            eyeLight.intensity = lightIntensity;
            eyeLight.range = lightRange;
            eyeLights.Add(eyeLight);
        }

        private void UpdateEffectPositions()
        {
            for (int i = 0; i < effectRoots.Count; i++)
            {
                Transform effectRoot = effectRoots[i];
                if (effectRoot == null)
                {
                    continue;
                }

                // An anchor wins over the computed position: the root is moved under the anchor if
                // it isn't there already, then reset to zero local position and rotation.
                Transform eyeAnchor = GetEyeAnchor(i);
                if (eyeAnchor != null)
                {
                    if (effectRoot.parent != eyeAnchor)
                    {
                        effectRoot.SetParent(eyeAnchor, false);
                    }

                    effectRoot.localPosition = Vector3.zero;
                    effectRoot.localRotation = Quaternion.identity;
                    continue;
                }

                // Without an anchor the world position is recomputed from the renderer bounds each
                // frame.
                effectRoot.position = GetEyePosition(i);
            }
        }

        private Vector3 GetEyePosition(int eyeIndex)
        {
            Transform eyeAnchor = GetEyeAnchor(eyeIndex);
            if (eyeAnchor != null)
            {
                return eyeAnchor.position;
            }

            // The bounds give the horizontal centre and the vertical span; every offset after that
            // uses this object's axes, not the visual root's.
            Bounds bounds = GetVisualBounds();
            Vector3 center = bounds.center;
            center.y = Mathf.Lerp(bounds.min.y, bounds.max.y, eyeHeight01);
            // Left gets minus one, so with the default 0.085 the left eye sits 0.085 along this
            // object's left and the right eye 0.085 along its right.
            float side = eyeIndex == 0 ? -1f : 1f;
            return center
                + transform.right * (eyeHorizontalOffset * side)
                + transform.forward * eyeForwardOffset
                + transform.up * eyeUpOffset;
        }

        private Transform GetEyeAnchor(int eyeIndex)
        {
            return eyeIndex == 0 ? leftEyeAnchor : rightEyeAnchor;
        }

        private void ResolveEyeAnchorsFromRig()
        {
            if (leftEyeAnchor == null)
            {
                // Searches from this object, not from the visual root, so the bone can sit
                // anywhere in the hierarchy under it.
                leftEyeAnchor = FindChildRecursive(transform, "CC_Base_L_Eye");
            }

            if (rightEyeAnchor == null)
            {
                rightEyeAnchor = FindChildRecursive(transform, "CC_Base_R_Eye");
            }
        }

        /// <summary>
        /// Searches depth-first: each child is checked by name and then its whole subtree before
        /// the next sibling, and the first match wins. The root itself is never compared, and a
        /// null root or a blank name returns null.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            if (root == null || string.IsNullOrWhiteSpace(childName))
            {
                return null;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == childName)
                {
                    return child;
                }

                Transform result = FindChildRecursive(child, childName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private Bounds GetVisualBounds()
        {
            Transform searchRoot = visualRoot != null ? visualRoot : transform;
            Renderer[] renderers = searchRoot.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                // Used when no renderer exists: a fixed box placed above this object's pivot.
                return new Bounds(transform.position + Vector3.up * 1.55f, new Vector3(0.42f, 1.70f, 0.42f));
            }

            // Starts from the first renderer's bounds and grows to enclose the rest, inactive
            // renderers included.
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            return bounds;
        }

        private void ConfigureEnergyParticles(ParticleSystem particles)
        {
            // The duration can only be changed while the system is stopped, so it is stopped and
            // cleared before the main module is set.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.duration = 2.2f;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.05f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.010f, 0.055f);
            main.startSize = new ParticleSystem.MinMaxCurve(particleSize * 0.45f, particleSize);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.08f, 0.02f, 0.32f), new Color(0.36f, 0.004f, 0.001f, 0.10f));
            // Local simulation keeps the particles attached to the eye as it moves, rather than
            // leaving them behind in world space.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 28;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(3f, 6f);

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = particleRadius;

            ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // With the default speed of 0.18, the upward velocity falls between 0.117 and 0.216,
            // plus a small sideways drift on x and z.
            velocity.y = new ParticleSystem.MinMaxCurve(upwardSpeed * 0.65f, upwardSpeed * 1.20f);
            velocity.x = new ParticleSystem.MinMaxCurve(-0.018f, 0.018f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.018f, 0.018f);

            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            // Each particle fades in from transparent, reaches 0.24 alpha at 18% of its life, then
            // fades out; its colour brightens to its peak at 34% and darkens towards the end.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.70f, 0.02f, 0.008f), 0f),
                    new GradientColorKey(new Color(1f, 0.035f, 0.01f), 0.34f),
                    new GradientColorKey(new Color(0.20f, 0f, 0f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.24f, 0.18f),
                    new GradientAlphaKey(0.08f, 0.75f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;

            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            // With a multiplier of 1, a particle starts at half its start size, reaches full size
            // at 45% of its life and shrinks to 8% by the end.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.50f),
                new Keyframe(0.45f, 1f),
                new Keyframe(1f, 0.08f)));

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Uses sharedMaterial so both eyes use the single cached material instead of each
            // getting its own copy.
            renderer.sharedMaterial = GetParticleMaterial();
        }

        private Material GetParticleMaterial()
        {
            if (runtimeParticleMaterial != null)
            {
                return runtimeParticleMaterial;
            }

            // Tries the shaders in order and uses the first one found.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }

            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            // The base colour alpha sets the overall transparency, and the HDR emission colour is
            // applied only when the chosen shader has that property.
            runtimeParticleMaterial = new Material(shader)
            {
                name = "M_Demon_Eye_Energy_Runtime",
                color = new Color(1f, 0.04f, 0.01f, 0.26f)
            };
            runtimeParticleMaterial.EnableKeyword("_EMISSION");
            if (runtimeParticleMaterial.HasProperty("_EmissionColor"))
            {
                runtimeParticleMaterial.SetColor("_EmissionColor", new Color(1.25f, 0.035f, 0.01f, 1f));
            }

            return runtimeParticleMaterial;
        }
    }
}
