/*
 * Spawns short-lived blood effects: bursts, bleeding that follows a transform, and ground puddles.
 * Each public entry point instantiates the given particle prefab, or, when the prefab is null,
 * builds and configures a ParticleSystem in code. Spawned objects go under the shared runtime root
 * through RuntimeHierarchy unless they are parented to a given transform, and each is scheduled
 * for removal with Object.Destroy. Puddles find their ground point with a downward raycast that
 * skips triggers, moving rigidbodies and enemy or severed-part objects, then fall back to the
 * active terrain and finally to height 0. Procedural systems are cleared before they are
 * configured, and they share one lazily created material held in a static field.
 */
using UnityEngine;
using DorviNix.Enemies;

namespace DorviNix.Combat
{
    public static class BloodFxSpawner
    {
        private const string RuntimeBloodRootName = "Runtime_Blood";
        /// <summary>
        /// Shared by every GetGroundSample call. RaycastNonAlloc writes at most 24 hits into it, so
        /// any further hits along the ray are not seen.
        /// </summary>
        private static readonly RaycastHit[] GroundHitBuffer = new RaycastHit[24];
        /// <summary>
        /// Cached material, built on first use by GetFallbackBloodParticleMaterial and reused by
        /// every procedural system.
        /// </summary>
        private static Material fallbackBloodParticleMaterial;

        /// <summary>
        /// The prefab path aims the prefab's forward axis along the normal. A zero normal becomes
        /// world up, so LookRotation stays valid. The instance is destroyed after
        /// GetParticleLifetime, which never returns less than 4 s.
        /// </summary>
        public static void SpawnBloodBurst(ParticleSystem bloodPrefab, Vector3 position, Vector3 normal, float scale)
        {
            if (bloodPrefab != null)
            {
                var instance = Object.Instantiate(bloodPrefab, position, Quaternion.LookRotation(GetSafeNormal(normal)));
                RuntimeHierarchy.ParentToRoot(instance.gameObject, RuntimeBloodRootName);
                // This multiplies the prefab's own scale. The 0.01 floor keeps a zero or negative
                // scale from collapsing or mirroring the effect.
                instance.transform.localScale *= Mathf.Max(0.01f, scale);
                instance.Play(true);
                Object.Destroy(instance.gameObject, GetParticleLifetime(instance, 4f));
                return;
            }

            SpawnProceduralBloodBurst(position, normal, scale);
        }

        /// <summary>
        /// The spawn point is first snapped to the nearest collider surface under parent and pushed
        /// 0.012 out along the normal. The effect then follows parent and lives for at least 0.5 s.
        /// </summary>
        public static void SpawnBloodBleeding(ParticleSystem bloodPrefab, Transform parent, Vector3 position, Vector3 normal, float scale, float duration)
        {
            var safeNormal = GetSafeNormal(normal);
            var attachedPosition = ProjectToParentSurface(parent, position, safeNormal, 0.012f);

            if (bloodPrefab != null)
            {
                var instance = Object.Instantiate(bloodPrefab, attachedPosition, Quaternion.LookRotation(safeNormal), parent);
                // Only a parentless effect goes under the runtime root. Re-parenting a child there
                // would detach it from the body it bleeds on.
                if (parent == null)
                {
                    RuntimeHierarchy.ParentToRoot(instance.gameObject, RuntimeBloodRootName);
                }
                instance.transform.localScale *= Mathf.Max(0.01f, scale);
                instance.Play(true);
                Object.Destroy(instance.gameObject, Mathf.Max(0.5f, duration));
                return;
            }

            SpawnProceduralBleeding(parent, attachedPosition, safeNormal, scale, duration);
        }

        /// <summary>
        /// With a prefab, its up axis is turned to the ground normal and its scale is multiplied by
        /// radius. A null prefab is handed to the procedural overload.
        /// </summary>
        public static void SpawnBloodPuddle(ParticleSystem bloodPuddlePrefab, Vector3 origin, float radius, float lifetime)
        {
            if (bloodPuddlePrefab == null)
            {
                SpawnBloodPuddle(origin, radius, lifetime);
                return;
            }

            var sample = GetGroundSample(origin);
            var instance = Object.Instantiate(
                bloodPuddlePrefab,
                sample.Position,
                Quaternion.FromToRotation(Vector3.up, sample.Normal));
            RuntimeHierarchy.ParentToRoot(instance.gameObject, RuntimeBloodRootName);
            instance.transform.localScale *= Mathf.Max(0.01f, radius);
            instance.Play(true);
            Object.Destroy(instance.gameObject, Mathf.Max(1f, lifetime));
        }

        /// <summary>
        /// Emits one burst of flat particles with no speed or gravity over a circle on the ground.
        /// Their size is set relative to radius and they fade out before the object is destroyed.
        /// </summary>
        public static void SpawnBloodPuddle(Vector3 origin, float radius, float lifetime)
        {
            var sample = GetGroundSample(origin);
            var puddleObject = new GameObject("Лужа_Крови_Частицы");
            puddleObject.transform.position = sample.Position;
            puddleObject.transform.rotation = Quaternion.FromToRotation(Vector3.up, sample.Normal);
            RuntimeHierarchy.ParentToRoot(puddleObject, RuntimeBloodRootName);

            var particles = puddleObject.AddComponent<ParticleSystem>();
            PrepareForConfiguration(particles);

            var main = particles.main;
            main.duration = 0.06f;
            main.loop = false;
            main.playOnAwake = false;
            // For example, lifetime 4 gives particles 3.4 to 4 s and destroys the object at 4 s.
            // Lifetime 0.5 gives 1 to 1.2 s, with the object destroyed at 1 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(Mathf.Max(1f, lifetime * 0.85f), Mathf.Max(1.2f, lifetime));
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(radius * 0.45f, radius * 0.95f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.28f, 0.005f, 0.003f, 0.82f),
                new Color(0.08f, 0f, 0f, 0.68f));
            main.gravityModifier = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 48;

            var emission = particles.emission;
            emission.rateOverTime = 0f;
            // Emits a random count between 14 and 24 at time 0, within the 48-particle cap.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 14, 24) });

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius * 0.45f;
            shape.arc = 360f;

            var colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var fadeGradient = new Gradient();
            // Alpha eases from 0.82 to 0.72 over the first 82% of each particle's life and then
            // drops to 0, so the puddle fades out at the end rather than popping.
            fadeGradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.32f, 0.008f, 0.004f), 0f),
                    new GradientColorKey(new Color(0.12f, 0f, 0f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0.82f, 0f),
                    new GradientAlphaKey(0.72f, 0.82f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = fadeGradient;

            var renderer = puddleObject.GetComponent<ParticleSystemRenderer>();
            // HorizontalBillboard lays the particles in the world XZ plane, so on a slope they
            // stay level whatever the ground normal is.
            renderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            renderer.sharedMaterial = GetFallbackBloodParticleMaterial();
            renderer.sortingOrder = 2;

            particles.Play();
            Object.Destroy(puddleObject, Mathf.Max(1f, lifetime));
        }

        /// <summary>
        /// Casts down from 3 units above the origin over 30 units and takes the acceptable hit
        /// nearest in height to the origin, so neither a blade or ledge above the floor nor a
        /// lower floor under a raised one catches the puddle.
        /// </summary>
        private static GroundSample GetGroundSample(Vector3 origin)
        {
            // The ray starts 3 units above origin and runs 30 units, so it covers surfaces from
            // origin.y + 3 down to origin.y - 27. Trigger colliders are excluded by the query
            // itself.
            var hitCount = Physics.RaycastNonAlloc(
                origin + Vector3.up * 3f,
                Vector3.down,
                GroundHitBuffer,
                30f,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);

            if (hitCount > 0)
            {
                var found = false;
                var bestHit = default(RaycastHit);
                var bestHeightGap = float.PositiveInfinity;
                for (var i = 0; i < hitCount; i++)
                {
                    var hit = GroundHitBuffer[i];
                    // A normal.y below 0.35 rejects surfaces steeper than about 69.5 degrees, such
                    // as walls.
                    if (ShouldIgnoreGroundHit(hit) || hit.normal.y < 0.35f)
                    {
                        continue;
                    }

                    // For example, with origin.y = 1 and floors hit at y = 0.9 and y = -2, the
                    // gaps are 0.1 and 3, so the floor at 0.9 wins.
                    var heightGap = Mathf.Abs(hit.point.y - origin.y);
                    if (!found || heightGap < bestHeightGap)
                    {
                        found = true;
                        bestHit = hit;
                        bestHeightGap = heightGap;
                    }
                }

                if (found)
                {
                    return new GroundSample(bestHit.point + bestHit.normal * 0.012f, bestHit.normal);
                }

                // This runs when every hit was rejected. It takes the hit nearest along the ray,
                // which is still used if only its slope ruled it out; in that case it is lifted
                // straight up instead of along its normal.
                var nearest = GroundHitBuffer[0];
                for (var i = 1; i < hitCount; i++)
                {
                    if (GroundHitBuffer[i].distance < nearest.distance)
                    {
                        nearest = GroundHitBuffer[i];
                    }
                }

                if (!ShouldIgnoreGroundHit(nearest))
                {
                    return new GroundSample(nearest.point + Vector3.up * 0.012f, nearest.normal);
                }
            }

            // With no usable hit, the active terrain is tried. Failing that, the puddle lands on
            // the plane y = 0.012 facing up.
            if (TryGetTerrainSample(origin, out var terrainSample))
            {
                return terrainSample;
            }

            return new GroundSample(new Vector3(origin.x, 0.012f, origin.z), Vector3.up);
        }

        /// <summary>
        /// Returns true for missing or trigger colliders and for non-kinematic rigidbodies. It also
        /// returns true for anything under an enemy or a severed body part, so puddles land on
        /// static ground and not on moving bodies.
        /// </summary>
        private static bool ShouldIgnoreGroundHit(RaycastHit hit)
        {
            var collider = hit.collider;
            if (collider == null || collider.isTrigger)
            {
                return true;
            }

            var body = collider.attachedRigidbody;
            if (body != null && !body.isKinematic)
            {
                return true;
            }

            var hitTransform = collider.transform;
            return hitTransform.GetComponentInParent<TargetableEnemy>() != null
                || hitTransform.GetComponentInParent<DismemberedBodyPartBloodTrail>() != null
                || hitTransform.GetComponentInParent<DismemberedSoftBodyJiggle>() != null;
        }

        /// <summary>
        /// Only Terrain.activeTerrain is checked. SampleHeight is relative to the terrain, so the
        /// terrain's y position is added back. The normal is always world up, so slopes are not
        /// followed here.
        /// </summary>
        private static bool TryGetTerrainSample(Vector3 origin, out GroundSample sample)
        {
            sample = default;

            var terrain = Terrain.activeTerrain;
            if (terrain == null)
            {
                return false;
            }

            var terrainTransform = terrain.transform;
            var terrainPosition = terrainTransform.position;
            var terrainData = terrain.terrainData;
            if (terrainData == null)
            {
                return false;
            }

            var localPosition = origin - terrainPosition;
            // The bounds check offsets by the terrain position only. For example, a terrain at x =
            // 100 with size 500 accepts origin.x from 100 to 600.
            if (localPosition.x < 0f || localPosition.z < 0f
                || localPosition.x > terrainData.size.x || localPosition.z > terrainData.size.z)
            {
                return false;
            }

            var height = terrain.SampleHeight(origin) + terrainPosition.y;
            sample = new GroundSample(new Vector3(origin.x, height + 0.012f, origin.z), Vector3.up);
            return true;
        }

        /// <summary>
        /// Searches every collider under parent, including ones on inactive objects, but skips
        /// disabled ones. It keeps the ClosestPoint nearest to position, comparing squared
        /// distances. ClosestPoint returns position unchanged when position is already inside a
        /// collider. With no usable collider, position comes back without any offset.
        /// </summary>
        private static Vector3 ProjectToParentSurface(Transform parent, Vector3 position, Vector3 normal, float offset)
        {
            if (parent == null)
            {
                return position;
            }

            var colliders = parent.GetComponentsInChildren<Collider>(true);
            var bestDistance = float.PositiveInfinity;
            var bestPoint = position;
            var found = false;
            for (var i = 0; i < colliders.Length; i++)
            {
                var collider = colliders[i];
                if (collider == null || !collider.enabled)
                {
                    continue;
                }

                var closest = collider.ClosestPoint(position);
                var distance = (closest - position).sqrMagnitude;
                if (!found || distance < bestDistance)
                {
                    found = true;
                    bestDistance = distance;
                    bestPoint = closest;
                }
            }

            // A negative offset is clamped to 0, so the point is never pushed into the surface.
            return found ? bestPoint + normal * Mathf.Max(0f, offset) : position;
        }

        /// <summary>
        /// Builds a spray system plus a mist system on a child object, offset 0.04 out along the
        /// normal. The 3.5 s destroy outlasts the spray's longest run of 0.24 + 0.85 s and the
        /// mist's.
        /// </summary>
        private static void SpawnProceduralBloodBurst(Vector3 position, Vector3 normal, float scale)
        {
            var safeNormal = GetSafeNormal(normal);
            var burstObject = new GameObject("Всплеск_Крови_Частицы");
            burstObject.transform.SetPositionAndRotation(position + safeNormal * 0.04f, Quaternion.LookRotation(safeNormal));
            RuntimeHierarchy.ParentToRoot(burstObject, RuntimeBloodRootName);

            var spray = burstObject.AddComponent<ParticleSystem>();
            ConfigureSpray(spray, scale);

            var mistObject = new GameObject("Кровавый_Туман");
            // Passing false keeps a zero local pose, so the mist sits at the burst point with the
            // same orientation.
            mistObject.transform.SetParent(burstObject.transform, false);
            var mist = mistObject.AddComponent<ParticleSystem>();
            ConfigureMist(mist, scale);

            spray.Play();
            mist.Play();
            Object.Destroy(burstObject, 3.5f);
        }

        private static void SpawnProceduralBleeding(Transform parent, Vector3 position, Vector3 normal, float scale, float duration)
        {
            var safeNormal = GetSafeNormal(normal);
            var bleedObject = new GameObject("Кровотечение_Демона");
            // This 0.025 offset adds to the 0.012 that SpawnBloodBleeding already applied, leaving
            // the emitter 0.037 off the surface.
            bleedObject.transform.SetPositionAndRotation(position + safeNormal * 0.025f, Quaternion.LookRotation(safeNormal));
            if (parent != null)
            {
                // Passing true keeps the world pose just set while attaching the emitter to the
                // body.
                bleedObject.transform.SetParent(parent, true);
            }
            else
            {
                RuntimeHierarchy.ParentToRoot(bleedObject, RuntimeBloodRootName);
            }

            var bleed = bleedObject.AddComponent<ParticleSystem>();
            PrepareForConfiguration(bleed);

            var main = bleed.main;
            // Emission runs once for the requested duration; the object is destroyed 1.2 s after,
            // longer than the 0.95 s max particle lifetime, so the last drops finish falling.
            main.duration = Mathf.Max(0.5f, duration);
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
            // Unlike the burst path, scale is not floored here: scale 0 gives zero speed, size and
            // cone.
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f * scale, 1.15f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f * scale, 0.085f * scale);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.015f, 0.006f, 0.95f),
                new Color(0.18f, 0f, 0f, 0.86f));
            main.gravityModifier = 2.6f;
            // In world space, drops already emitted keep falling on their own path when the parent
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;

            var emission = bleed.emission;
            // For example, scale 0.5 gives 16 drops per second, and any scale of 1 or more gives
            // 24.
            emission.rateOverTime = Mathf.Lerp(8f, 24f, Mathf.Clamp01(scale));

            var shape = bleed.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.025f * scale;
            shape.length = 0.04f * scale;

            var sizeOverLifetime = bleed.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // The size multiplier is 1 at birth, 0.72 at 75% of life and 0.12 at death.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.75f, 0.72f),
                new Keyframe(1f, 0.12f)));

            var renderer = bleed.GetComponent<ParticleSystemRenderer>();
            // Stretch mode lengthens each drop along its velocity, so falling drops read as
            // streaks.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.035f;
            renderer.lengthScale = 2.6f;
            renderer.sharedMaterial = GetFallbackBloodParticleMaterial();

            bleed.Play();
            Object.Destroy(bleedObject, Mathf.Max(0.5f, duration) + 1.2f);
        }

        /// <summary>
        /// Sets up one burst of 34 to 58 stretched droplets in a 24 degree cone along the emitter's
        /// forward axis, pulled down by 1.7 times gravity. Scale is floored at 0.05: scale 1 gives
        /// speeds of 2.4 to 6.4, while scale 0.01 is raised to 0.05 and gives 0.12 to 0.32.
        /// </summary>
        private static void ConfigureSpray(ParticleSystem particles, float scale)
        {
            var safeScale = Mathf.Max(0.05f, scale);
            PrepareForConfiguration(particles);

            var main = particles.main;
            main.duration = 0.24f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.4f * safeScale, 6.4f * safeScale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f * safeScale, 0.13f * safeScale);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.7f, 0.02f, 0.01f, 0.95f),
                new Color(0.18f, 0f, 0f, 0.88f));
            main.gravityModifier = 1.7f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;

            var emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 34, 58) });

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 24f;
            shape.radius = 0.06f * safeScale;
            shape.length = 0.18f * safeScale;

            var sizeOverLifetime = particles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(0.68f, 0.82f),
                new Keyframe(1f, 0.08f)));

            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.055f;
            renderer.lengthScale = 3.2f;
            renderer.sharedMaterial = GetFallbackBloodParticleMaterial();
        }

        /// <summary>
        /// Sets up one burst of 12 to 20 large, faint particles from a small sphere. They barely
        /// sink and fade to transparent over their life.
        /// </summary>
        private static void ConfigureMist(ParticleSystem particles, float scale)
        {
            var safeScale = Mathf.Max(0.05f, scale);
            PrepareForConfiguration(particles);

            var main = particles.main;
            main.duration = 0.18f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f * safeScale, 1.2f * safeScale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.22f * safeScale, 0.56f * safeScale);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.44f, 0.015f, 0.01f, 0.30f),
                new Color(0.14f, 0f, 0f, 0.20f));
            main.gravityModifier = 0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;

            var emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 12, 20) });

            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.12f * safeScale;

            var colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var fadeGradient = new Gradient();
            fadeGradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.42f, 0.01f, 0.006f), 0f),
                    new GradientColorKey(new Color(0.08f, 0f, 0f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0.30f, 0f),
                    new GradientAlphaKey(0.12f, 0.55f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = fadeGradient;

            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = GetFallbackBloodParticleMaterial();
        }

        /// <summary>
        /// Unity rejects changing main.duration while a system is playing, and a freshly added
        /// system may already be running. Stopping and clearing first lets the settings that follow
        /// apply.
        /// </summary>
        private static void PrepareForConfiguration(ParticleSystem particles)
        {
            if (particles == null)
            {
                return;
            }

            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particles.Clear(true);
        }

        /// <summary>
        /// The threshold is on squared length, about 0.032 in length. Anything shorter, including
        /// zero, becomes world up.
        /// </summary>
        private static Vector3 GetSafeNormal(Vector3 normal)
        {
            return normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
        }

        /// <summary>
        /// For example, a prefab with a 1 s duration and a 2 s maximum start lifetime gives 1 + 2 +
        /// 0.25 = 3.25, which is raised to the 4 s fallback. constantMax holds the value for both
        /// constant and two-constant lifetimes.
        /// </summary>
        private static float GetParticleLifetime(ParticleSystem particles, float fallback)
        {
            if (particles == null)
            {
                return fallback;
            }

            var main = particles.main;
            var maxStartLifetime = main.startLifetime.constantMax;
            return Mathf.Max(fallback, main.duration + maxStartLifetime + 0.25f);
        }

        /// <summary>
        /// Tries the URP unlit particle shader, then the built-in unlit particle shader, then
        /// Standard. The result is cached so every procedural system shares one material.
        /// </summary>
        private static Material GetFallbackBloodParticleMaterial()
        {
            if (fallbackBloodParticleMaterial != null)
            {
                return fallbackBloodParticleMaterial;
            }

            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Standard Unlit");
            }

            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            fallbackBloodParticleMaterial = new Material(shader)
            {
                name = "M_Blood_Particles_Runtime",
                color = new Color(0.38f, 0.01f, 0.005f, 0.78f)
            };

            return fallbackBloodParticleMaterial;
        }

        /// <summary>
        /// Ground point and unit normal for a puddle. The constructor applies the same zero-normal
        /// rule as GetSafeNormal.
        /// </summary>
        private readonly struct GroundSample
        {
            public readonly Vector3 Position;
            public readonly Vector3 Normal;

            public GroundSample(Vector3 position, Vector3 normal)
            {
                Position = position;
                Normal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            }
        }
    }
}
