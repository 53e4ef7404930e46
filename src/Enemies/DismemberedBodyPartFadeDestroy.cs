/*
 * Gives a severed part a fixed time of free physics, then freezes it, fades its materials out and
 * destroys the object. One coroutine runs the sequence: wait physicsLifetime, stop rigidbodies,
 * colliders and the blood trail, copy the materials and switch them to transparent, scale their
 * original alpha down over fadeDuration, then Destroy. Initialize restarts the coroutine with new
 * timings. Start launches it only if nothing has already, so the default timings apply only to
 * parts that were never initialized. The per-renderer material copies made here are destroyed in
 * OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Последний слой очистки отрезанных частей: даёт им недолго лежать с физикой,
    /// затем плавно убирает материалы и только после этого удаляет объект.
    /// </summary>
    public sealed class DismemberedBodyPartFadeDestroy : MonoBehaviour
    {
        /// <summary>
        /// Material instances this component created and must destroy. The list is also used to
        /// skip a material that was already handled.
        /// </summary>
        private readonly List<Material> runtimeMaterials = new List<Material>(12);
        /// <summary>
        /// Original alpha of each material, kept in step with runtimeMaterials so the fade scales
        /// from each material's starting value.
        /// </summary>
        private readonly List<MaterialAlpha> materialAlphas = new List<MaterialAlpha>(12);
        private float physicsLifetime = 5.0f;
        private float fadeDuration = 0.85f;
        /// <summary>
        /// Lets Start skip launching when Initialize already did. It also tells a restart to stop
        /// the running coroutine first.
        /// </summary>
        private bool started;
        private Coroutine fadeRoutine;

        public void Initialize(float activePhysicsDuration, float disappearDuration)
        {
            // These minimums keep both waits positive. With a zero fade duration the loop would
            // not run and the object would be destroyed at once.
            physicsLifetime = Mathf.Max(0.1f, activePhysicsDuration);
            fadeDuration = Mathf.Max(0.05f, disappearDuration);
            BeginFadeDestroy(restart: true);
        }

        private void Start()
        {
            BeginFadeDestroy(restart: false);
        }

        private void BeginFadeDestroy(bool restart)
        {
            if (started)
            {
                if (!restart)
                {
                    return;
                }

                // Stopping the old coroutine before starting a new one keeps a single timer, so a
                // later Initialize resets the countdown instead of adding a second one.
                if (fadeRoutine != null)
                {
                    StopCoroutine(fadeRoutine);
                }
            }

            fadeRoutine = StartCoroutine(FadeDestroyRoutine());
            started = true;
        }

        private IEnumerator FadeDestroyRoutine()
        {
            yield return new WaitForSeconds(physicsLifetime);
            StopRuntimeMotion();
            CacheRuntimeMaterials();

            float elapsed = 0.0f;
            while (elapsed < fadeDuration)
            {
                // Example: with a 0.85 s fade, at 0.425 s elapsed the factor is 0.5, so a material
                // that started at alpha 0.8 is drawn at 0.4.
                float remaining = 1.0f - Mathf.Clamp01(elapsed / fadeDuration);
                SetMaterialsAlpha(remaining);
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Destroying the object triggers OnDestroy, which releases the copied materials.
            Destroy(gameObject);
        }

        private void StopRuntimeMotion()
        {
            // Disabling the trail stops its Update, so no more puddles are requested while the
            // part fades. Only a trail on this same object is found.
            DismemberedBodyPartBloodTrail trail = GetComponent<DismemberedBodyPartBloodTrail>();
            if (trail != null)
            {
                trail.enabled = false;
            }

            // Inactive children are included. Each body is zeroed, made kinematic and put to
            // sleep, so it holds its last pose during the fade.
            Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null)
                {
                    continue;
                }

                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
                body.Sleep();
            }

            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = false;
                }
            }
        }

        private void CacheRuntimeMaterials()
        {
            // Runs only once. A second run would copy the already copied materials again.
            if (runtimeMaterials.Count > 0)
            {
                return;
            }

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                // Reading Renderer.materials returns instances owned by this renderer. Assigning
                // them back keeps the renderer bound to exactly the copies that are faded and
                // later destroyed.
                Material[] materials = renderer.materials;
                renderer.materials = materials;

                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    // Skips empty slots and any instance already seen, so no material is
                    // configured or destroyed twice.
                    if (material == null || runtimeMaterials.Contains(material))
                    {
                        continue;
                    }

                    ConfigureTransparent(material);
                    runtimeMaterials.Add(material);
                    materialAlphas.Add(new MaterialAlpha(material));
                }
            }
        }

        /// <summary>
        /// Sets only the blend-related properties the shader exposes. It then turns on the
        /// transparent keyword, turns off alpha test and moves the material into the transparent
        /// render queue so alpha changes are visible.
        /// </summary>
        private static void ConfigureTransparent(Material material)
        {
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1.0f);
            if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0.0f);
            if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0.0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        private void SetMaterialsAlpha(float alpha)
        {
            float clamped = Mathf.Clamp01(alpha);
            for (int i = 0; i < materialAlphas.Count; i++)
            {
                MaterialAlpha materialAlpha = materialAlphas[i];
                Material material = materialAlpha.Material;
                if (material == null)
                {
                    continue;
                }

                // Each colour is scaled from its stored original alpha, not its current value, so
                // the fade does not compound from frame to frame.
                SetColorAlpha(material, "_BaseColor", materialAlpha.BaseColorAlpha * clamped);
                SetColorAlpha(material, "_Color", materialAlpha.ColorAlpha * clamped);
            }
        }

        private static void SetColorAlpha(Material material, string propertyName, float alpha)
        {
            if (!material.HasProperty(propertyName))
            {
                return;
            }

            Color color = material.GetColor(propertyName);
            color.a = Mathf.Clamp01(alpha);
            material.SetColor(propertyName, color);
        }

        /// <summary>
        /// Destroys only the instances this component created. Shared materials were never added to
        /// the list.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < runtimeMaterials.Count; i++)
            {
                if (runtimeMaterials[i] != null)
                {
                    Destroy(runtimeMaterials[i]);
                }
            }

            runtimeMaterials.Clear();
            materialAlphas.Clear();
        }

        /// <summary>
        /// Snapshot of a material's starting alpha. A missing colour property is recorded as 1, so
        /// multiplying by it leaves the fade unchanged.
        /// </summary>
        private readonly struct MaterialAlpha
        {
            public readonly Material Material;
            public readonly float BaseColorAlpha;
            public readonly float ColorAlpha;

            public MaterialAlpha(Material material)
            {
                Material = material;
                BaseColorAlpha = material != null && material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor").a : 1.0f;
                ColorAlpha = material != null && material.HasProperty("_Color") ? material.GetColor("_Color").a : 1.0f;
            }
        }
    }
}
