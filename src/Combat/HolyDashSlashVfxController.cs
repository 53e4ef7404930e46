/*
 * Builds holy-themed dash and slash effects entirely from code. There is one long-lived effect
 * attached to an owner, plus several fire-and-forget spawners for blink paths, afterimages,
 * impacts and cut glows. CreateAttached clamps the blade size, builds seven looping particle
 * systems and a trail on a child of the owner, and starts in charge mode. Callers then switch
 * between SetChargeMode and SetActionMode, which change only emission rates and the trail, and
 * finish with StopAndDestroy. Each static spawner makes a root object, fills it with world-space
 * lines and one-shot bursts, and schedules its own destruction. All effects share seven lazily
 * built static materials, each using the first shader found in a fallback list.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DorviNix.Combat
{
    public sealed class HolyDashSlashVfxController : MonoBehaviour
    {
        /// <summary>
        /// Passed to RuntimeHierarchy.ParentToRoot together with each static spawner's root in
        /// CreateRuntimeRoot.
        /// </summary>
        private const string RuntimeVfxRootName = "Runtime_VFX";
        /// <summary>
        /// First choice in both shader fallback lists. When Shader.Find cannot resolve it, the URP
        /// and built-in shaders after it are tried in order.
        /// </summary>
        private const string TransparentVfxShaderName = "DorviNix/VFX/TransparentVertexColor";

        /// <summary>
        /// These defaults equal the short CreateAttached overload's arguments. The long overload
        /// overwrites both with clamped values before BuildAttachedVfx reads them.
        /// </summary>
        private float bladeLength = 1.25f;
        private float bladeRadius = 0.12f;

        /// <summary>
        /// Static and built lazily by the matching Get methods, so every controller and spawner
        /// shares one instance of each. A null entry means the material is not built yet or no
        /// shader was found, and the getter tries again on its next call.
        /// </summary>
        private static Material glowMaterial;
        private static Material streakMaterial;
        private static Material windMaterial;
        private static Material dustMaterial;
        private static Material sparkMaterial;
        private static Material ringMaterial;
        private static Material afterimageMaterial;

        /// <summary>
        /// Looping systems owned by the attached instance. They are assigned once in
        /// BuildAttachedVfx and afterwards only retuned by the mode methods. They are children of
        /// this object, so destroying it removes them.
        /// </summary>
        private ParticleSystem bladeCore;
        private ParticleSystem bladeWrap;
        private ParticleSystem bladeAscension;
        private ParticleSystem aura;
        private ParticleSystem sparks;
        private ParticleSystem wind;
        private ParticleSystem streaks;
        /// <summary>
        /// Added to the attached root itself, so it traces the root's path as the owner moves.
        /// </summary>
        private TrailRenderer trail;

        /// <summary>
        /// Convenience overload with identity rotation and the default blade size of 1.25 by 0.12.
        /// </summary>
        public static HolyDashSlashVfxController CreateAttached(Transform owner, Vector3 localOffset)
        {
            return CreateAttached(owner, localOffset, Quaternion.identity, 1.25f, 0.12f);
        }

        /// <summary>
        /// The root is parented with worldPositionStays false, so the offset and rotation are read
        /// in the owner's space. Blade length is clamped to 0.55–2.6 and radius to 0.035–0.22; for
        /// example, a radius of 0.5 becomes 0.22. The fields must be set before BuildAttachedVfx,
        /// which sizes every emitter from them. The returned controller is already emitting in
        /// charge mode.
        /// </summary>
        public static HolyDashSlashVfxController CreateAttached(Transform owner, Vector3 localOffset, Quaternion localRotation, float bladeLength, float bladeRadius)
        {
            GameObject root = new GameObject("VFX_HolyDashSlash_Attached");
            root.transform.SetParent(owner, false);
            root.transform.localPosition = localOffset;
            root.transform.localRotation = localRotation;
            root.transform.localScale = Vector3.one;

            HolyDashSlashVfxController controller = root.AddComponent<HolyDashSlashVfxController>();
            controller.bladeLength = Mathf.Clamp(bladeLength, 0.55f, 2.6f);
            controller.bladeRadius = Mathf.Clamp(bladeRadius, 0.035f, 0.22f);
            controller.BuildAttachedVfx();
            return controller;
        }

        /// <summary>
        /// These rates equal the rates BuildAttachedVfx passes to CreateLoop, so this restores the
        /// build-time look. The trail stops adding points, but points it already has fade out over
        /// its 0.22 s time.
        /// </summary>
        public void SetChargeMode()
        {
            SetEmissionRate(bladeCore, 118f);
            SetEmissionRate(bladeWrap, 128f);
            SetEmissionRate(bladeAscension, 180f);
            SetEmissionRate(aura, 72f);
            SetEmissionRate(sparks, 140f);
            SetEmissionRate(wind, 34f);
            SetEmissionRate(streaks, 48f);
            if (trail != null)
            {
                trail.emitting = false;
            }
        }

        /// <summary>
        /// Raises every loop to between about 2.3 and 6.2 times its charge rate; for example, wind
        /// goes from 34 to 210 per second and core from 118 to 270. The trail is cleared before it
        /// starts emitting, so no segment joins the new path to points left from earlier motion.
        /// </summary>
        public void SetActionMode()
        {
            SetEmissionRate(bladeCore, 270f);
            SetEmissionRate(bladeWrap, 330f);
            SetEmissionRate(bladeAscension, 460f);
            SetEmissionRate(aura, 175f);
            SetEmissionRate(sparks, 360f);
            SetEmissionRate(wind, 210f);
            SetEmissionRate(streaks, 285f);
            if (trail != null)
            {
                trail.Clear();
                trail.emitting = true;
            }
        }

        /// <summary>
        /// Stops all seven loops and the trail, then destroys the root after the delay, floored at
        /// 0.01 s so that 0 or a negative delay becomes 0.01. With clearParticles true, live
        /// particles and trail points vanish at once. With false, they remain until the destroy
        /// fires.
        /// </summary>
        public void StopAndDestroy(float delay = 0.08f, bool clearParticles = true)
        {
            StopSystem(bladeCore, clearParticles);
            StopSystem(bladeWrap, clearParticles);
            StopSystem(bladeAscension, clearParticles);
            StopSystem(aura, clearParticles);
            StopSystem(sparks, clearParticles);
            StopSystem(wind, clearParticles);
            StopSystem(streaks, clearParticles);
            if (trail != null)
            {
                trail.emitting = false;
                if (clearParticles)
                {
                    trail.Clear();
                }
            }

            // Detaching with worldPositionStays true leaves the root at its current world pose.
            // The remaining local-space particles then stop following the owner and survive the
            // owner being destroyed first.
            if (!clearParticles)
            {
                transform.SetParent(null, true);
            }

            Destroy(gameObject, Mathf.Max(0.01f, delay));
        }

        /// <summary>
        /// A sqrMagnitude of 0.0025 is a distance of 0.05 units; any shorter blink spawns nothing
        /// at all.
        /// </summary>
        public static void SpawnBlinkSlash(Vector3 start, Vector3 end, Vector3 direction)
        {
            Vector3 delta = end - start;
            if (delta.sqrMagnitude <= 0.0025f)
            {
                return;
            }

            // Facing falls back in order: the given direction flattened onto the ground plane,
            // then the flattened start-to-end path, then world forward. This way a vertical
            // direction and a vertical path still give LookRotation a usable vector.
            Vector3 forward = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (forward.sqrMagnitude <= 0.001f)
            {
                forward = Vector3.ProjectOnPlane(delta, Vector3.up);
            }
            if (forward.sqrMagnitude <= 0.001f)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();
            // The root sits midway along the path. The slash lines use world-space points, though,
            // so the root's pose only places and orients the air-split burst and groups the
            // objects for destruction.
            Vector3 center = (start + end) * 0.5f;
            GameObject root = CreateRuntimeRoot("VFX_HolyDashSlash_BlinkPath");
            root.transform.SetPositionAndRotation(center, Quaternion.LookRotation(forward, Vector3.up));

            // A wide core line plus two thin glow lines, offset 0.18 units to either side of the
            // path. The side vector comes from the path itself inside CreateSlashLine.
            CreateSlashLine("Holy Blink Core", root.transform, start, end, 0f, GetStreakMaterial(), 0.34f, 0.025f);
            CreateSlashLine("Holy Blink Edge A", root.transform, start, end, 0.18f, GetGlowMaterial(), 0.085f, 0.004f);
            CreateSlashLine("Holy Blink Edge B", root.transform, start, end, -0.18f, GetGlowMaterial(), 0.085f, 0.004f);

            // For boxes, CreateOneShot turns the radius argument into box depth of max(0.4, 2 ×
            // radius) along the root's forward. A 4 unit blink gives radius 2 and a 4 unit deep
            // box. Any blink under 1 unit hits the 0.5 floor and gets a 1 unit deep box.
            CreateOneShot(
                "Holy Blink Air Split",
                root.transform,
                Vector3.zero,
                ParticleSystemShapeType.Box,
                windMaterial != null ? windMaterial : GetWindMaterial(),
                96,
                7.5f,
                0.18f,
                new ParticleSystem.MinMaxCurve(0.018f, 0.055f),
                new ParticleSystem.MinMaxGradient(new Color(0.72f, 0.96f, 1f, 0.42f), new Color(1f, 0.86f, 0.38f, 0.50f)),
                ParticleSystemRenderMode.Stretch,
                Mathf.Max(0.5f, delta.magnitude * 0.5f),
                0f,
                0.32f,
                false);

            // 0.36 s is longer than the burst's own 0.32 s self-destroy, so the burst goes first
            // and this call removes the lines.
            Destroy(root, 0.36f);
        }

        /// <summary>
        /// Creates a frozen, translucent copy of a character's current pose. Each enabled
        /// SkinnedMeshRenderer that has a mesh is baked into a new Mesh and drawn with the shared
        /// afterimage material. The search includes inactive children. Nothing is created when
        /// sourceRoot is null, no skinned renderers exist, or no shader can be found for the
        /// material.
        /// </summary>
        public static void SpawnAfterimage(Transform sourceRoot, float lifetime = 0.22f)
        {
            if (sourceRoot == null)
            {
                return;
            }

            SkinnedMeshRenderer[] renderers = sourceRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (renderers == null || renderers.Length == 0)
            {
                return;
            }

            Material material = GetAfterimageMaterial();
            if (material == null)
            {
                return;
            }

            GameObject root = CreateRuntimeRoot("VFX_HolyDashSlash_Afterimage");
            // The root copies the source's world pose, lossy scale and layer. Each ghost is placed
            // in world space first and then parented with worldPositionStays true, so it keeps its
            // renderer's world pose whatever the root's scale.
            root.transform.SetPositionAndRotation(sourceRoot.position, sourceRoot.rotation);
            root.transform.localScale = sourceRoot.lossyScale;
            root.layer = sourceRoot.gameObject.layer;

            int createdGhosts = 0;
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                SkinnedMeshRenderer source = renderers[rendererIndex];
                if (source == null || !source.enabled || source.sharedMesh == null)
                {
                    continue;
                }

                // Each bake allocates a new runtime Mesh that must be destroyed explicitly. A bake
                // with no vertices is freed at once and produces no ghost.
                Mesh bakedMesh = new Mesh();
                bakedMesh.name = source.sharedMesh.name + "_HolyAfterimage";
                source.BakeMesh(bakedMesh);
                if (bakedMesh.vertexCount == 0)
                {
                    Destroy(bakedMesh);
                    continue;
                }

                GameObject ghost = new GameObject("Ghost_" + source.name);
                ghost.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                ghost.transform.localScale = source.transform.lossyScale;
                ghost.transform.SetParent(root.transform, true);

                MeshFilter filter = ghost.AddComponent<MeshFilter>();
                filter.sharedMesh = bakedMesh;

                MeshRenderer meshRenderer = ghost.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = material;
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
                meshRenderer.lightProbeUsage = LightProbeUsage.Off;
                meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Scheduled 0.08 s after the root's own destruction, so the mesh stays alive for
                // as long as the ghost renders it. With the default lifetime of 0.22, the root
                // goes at 0.22 s and the mesh at 0.30 s.
                Destroy(bakedMesh, lifetime + 0.08f);
                createdGhosts++;
            }

            // If every renderer was skipped, the empty root is removed after 0.01 s rather than
            // lingering for the full lifetime.
            Destroy(root, createdGhosts > 0 ? lifetime : 0.01f);
        }

        /// <summary>
        /// Four world-space bursts under one root, lifted 0.08 units and facing the flattened
        /// direction. If the direction is vertical or zero, the root faces world forward.
        /// </summary>
        public static void SpawnImpact(Vector3 position, Vector3 direction)
        {
            Vector3 flatDirection = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (flatDirection.sqrMagnitude <= 0.001f)
            {
                flatDirection = Vector3.forward;
            }

            flatDirection.Normalize();
            GameObject root = CreateRuntimeRoot("VFX_HolyDashSlash_Impact");
            root.transform.SetPositionAndRotation(position + Vector3.up * 0.08f, Quaternion.LookRotation(flatDirection, Vector3.up));

            // Two zero-speed particles from a zero-radius circle appear after 0.125 s and lie flat
            // as horizontal billboards. They grow on the size curve: a start size of 1.2 begins
            // near 0.14, reaches about 0.98 at 24% of the 0.36 s life, and ends near 1.26. The
            // particle cap floors to 8 because 2 × 2 is below it.
            CreateOneShot(
                "Holy Impact Ring",
                root.transform,
                Vector3.zero,
                ParticleSystemShapeType.Circle,
                ringMaterial != null ? ringMaterial : GetRingMaterial(),
                2,
                0f,
                0.36f,
                new ParticleSystem.MinMaxCurve(0.75f, 1.45f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.90f, 0.52f, 0.68f)),
                ParticleSystemRenderMode.HorizontalBillboard,
                0f,
                0.125f,
                1.35f,
                true);

            // Cones get a 24° spread and a gravity modifier of 0.22 in CreateOneShot, so these
            // lines and the dust below fan outward and sag slightly. Box, circle and sphere bursts
            // have no gravity.
            CreateOneShot(
                "Holy Impact Speed Lines",
                root.transform,
                Vector3.up * 0.18f,
                ParticleSystemShapeType.Cone,
                streakMaterial != null ? streakMaterial : GetStreakMaterial(),
                68,
                10.5f,
                0.22f,
                new ParticleSystem.MinMaxCurve(0.04f, 0.11f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.88f, 0.38f, 0.82f), new Color(0.58f, 0.88f, 1f, 0.48f)),
                ParticleSystemRenderMode.Stretch,
                0.28f,
                0f,
                0.75f,
                false);

            // The slowest and longest-lived burst, with 0.55 s particles. It starts 0.08 s after
            // the others, so it rises as the ring and sparks appear.
            CreateOneShot(
                "Holy Impact Dust",
                root.transform,
                Vector3.zero,
                ParticleSystemShapeType.Cone,
                dustMaterial != null ? dustMaterial : GetDustMaterial(),
                74,
                2.1f,
                0.55f,
                new ParticleSystem.MinMaxCurve(0.12f, 0.38f),
                new ParticleSystem.MinMaxGradient(new Color(0.62f, 0.57f, 0.43f, 0.34f), new Color(0.95f, 0.78f, 0.36f, 0.28f)),
                ParticleSystemRenderMode.Billboard,
                0.42f,
                0.08f,
                1.5f,
                false);

            // A sphere of radius 0.32, raised 0.25 units, throws sparks in all directions with no
            // gravity, since only cones get gravity.
            CreateOneShot(
                "Holy Impact Sparks",
                root.transform,
                Vector3.up * 0.25f,
                ParticleSystemShapeType.Sphere,
                sparkMaterial != null ? sparkMaterial : GetSparkMaterial(),
                96,
                8.6f,
                0.36f,
                new ParticleSystem.MinMaxCurve(0.025f, 0.075f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.92f, 0.48f, 1f), new Color(0.48f, 0.85f, 1f, 0.72f)),
                ParticleSystemRenderMode.Billboard,
                0.32f,
                0.02f,
                1.1f,
                false);

            // 2.3 s is longer than the largest child destroyAfter of 1.5 s, so every burst removes
            // itself before the root does.
            Destroy(root, 2.3f);
        }

        /// <summary>
        /// Draws a glowing cut across a body: a line through center, perpendicular to the flattened
        /// forward direction, sized from bodyWidth clamped to 0.45–2.2.
        /// </summary>
        public static void SpawnDemonCutGlow(Vector3 center, Vector3 forwardDirection, float bodyWidth)
        {
            Vector3 flatForward = Vector3.ProjectOnPlane(forwardDirection, Vector3.up);
            if (flatForward.sqrMagnitude <= 0.001f)
            {
                flatForward = Vector3.forward;
            }

            flatForward.Normalize();
            // Cross(up, forward) gives the horizontal perpendicular. flatForward is horizontal and
            // of unit length here, so the result already has unit length and the fallback covers
            // only the degenerate case.
            Vector3 lateral = Vector3.Cross(Vector3.up, flatForward);
            if (lateral.sqrMagnitude <= 0.001f)
            {
                lateral = Vector3.right;
            }

            lateral.Normalize();
            float width = Mathf.Clamp(bodyWidth, 0.45f, 2.2f);
            // The line spans 1.44 × width. A bodyWidth of 1 puts the ends 0.72 units either side
            // of center; a bodyWidth of 3 clamps to 2.2 and spans about 3.17 units.
            Vector3 start = center - lateral * width * 0.72f;
            Vector3 end = center + lateral * width * 0.72f;
            GameObject root = CreateRuntimeRoot("VFX_HolyDashSlash_DemonCutGlow");
            root.transform.SetPositionAndRotation(center, Quaternion.LookRotation(flatForward, Vector3.up));

            // The halos sit 0.035 units above and below the core. CreateSlashLine takes its side
            // vector as Cross(up, lateral), which works out to minus the flattened forward. The
            // ±0.05 offsets therefore move Halo A 0.05 units backward, against forwardDirection,
            // and Halo B 0.05 units forward.
            CreateSlashLine("Holy Cut Core", root.transform, start, end, 0f, GetStreakMaterial(), width * 0.22f, width * 0.08f);
            CreateSlashLine("Holy Cut Halo A", root.transform, start + Vector3.up * 0.035f, end + Vector3.up * 0.035f, 0.05f, GetGlowMaterial(), width * 0.42f, width * 0.04f);
            CreateSlashLine("Holy Cut Halo B", root.transform, start - Vector3.up * 0.035f, end - Vector3.up * 0.035f, -0.05f, GetGlowMaterial(), width * 0.32f, width * 0.02f);

            // A radius of width × 0.5 gives a box depth of max(0.4, width). CreateOneShot lays
            // this box along the root's local z axis, which faces flatForward.
            CreateOneShot(
                "Holy Cut Sparks",
                root.transform,
                Vector3.zero,
                ParticleSystemShapeType.Box,
                sparkMaterial != null ? sparkMaterial : GetSparkMaterial(),
                54,
                2.4f,
                0.42f,
                new ParticleSystem.MinMaxCurve(0.018f, 0.052f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.92f, 0.48f, 0.95f), new Color(0.58f, 0.9f, 1f, 0.58f)),
                ParticleSystemRenderMode.Stretch,
                width * 0.5f,
                0f,
                0.9f,
                false);

            // Mist sizes start at 0.24–0.5 × width and are then scaled by the growth curve, so
            // wider bodies get larger, softer puffs.
            CreateOneShot(
                "Holy Cut Glow Mist",
                root.transform,
                Vector3.zero,
                ParticleSystemShapeType.Box,
                glowMaterial != null ? glowMaterial : GetGlowMaterial(),
                28,
                0.35f,
                0.65f,
                new ParticleSystem.MinMaxCurve(width * 0.24f, width * 0.5f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.86f, 0.38f, 0.32f), new Color(0.72f, 0.96f, 1f, 0.18f)),
                ParticleSystemRenderMode.Billboard,
                width * 0.45f,
                0f,
                1.1f,
                true);

            Destroy(root, 1.15f);
        }

        /// <summary>
        /// Sizes every emitter from the clamped fields, doubling the radius into a thickness. With
        /// the defaults 1.25 and 0.12, the length is 1.25, the thickness 0.24, and the core box
        /// about 0.149 × 0.149 × 1.31 along local z. Every loop has zero start speed. All motion
        /// comes from the last two CreateLoop arguments, which ConfigureLocalRise turns into drift
        /// along local +z plus sideways jitter.
        /// </summary>
        private void BuildAttachedVfx()
        {
            float length = Mathf.Max(0.55f, bladeLength);
            float radius = Mathf.Max(0.05f, bladeRadius * 2f);
            Vector3 bladeShape = new Vector3(radius * 0.62f, radius * 0.62f, length * 1.05f);
            Vector3 wrapShape = new Vector3(radius * 1.48f, radius * 1.48f, length * 1.12f);
            Vector3 ascensionShape = new Vector3(radius * 2.08f, radius * 2.08f, length * 1.16f);
            Vector3 auraShape = new Vector3(radius * 1.62f, radius * 1.62f, length * 1.10f);
            Vector3 windShape = new Vector3(radius * 0.9f, radius * 0.9f, length * 1.16f);

            bladeCore = CreateLoop(
                "DorviNix Core",
                transform,
                Vector3.zero,
                ParticleSystemShapeType.Box,
                GetGlowMaterial(),
                118f,
                new ParticleSystem.MinMaxCurve(0.10f, 0.24f),
                new ParticleSystem.MinMaxCurve(0.022f, 0.060f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.96f, 0.66f, 0.78f), new Color(0.68f, 0.96f, 1f, 0.48f)),
                0f,
                bladeShape,
                ParticleSystemSimulationSpace.Local,
                ParticleSystemRenderMode.Billboard,
                0.72f,
                0.026f);

            bladeWrap = CreateLoop(
                "DorviNix Wrap",
                transform,
                Vector3.zero,
                ParticleSystemShapeType.Box,
                GetSparkMaterial(),
                128f,
                new ParticleSystem.MinMaxCurve(0.14f, 0.32f),
                new ParticleSystem.MinMaxCurve(0.008f, 0.030f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.96f, 0.56f, 1f), new Color(0.66f, 0.92f, 1f, 0.78f)),
                0f,
                wrapShape,
                ParticleSystemSimulationSpace.Local,
                ParticleSystemRenderMode.Billboard,
                1.05f,
                0.10f);

            bladeAscension = CreateLoop(
                "DorviNix Ascension",
                transform,
                Vector3.zero,
                ParticleSystemShapeType.Box,
                GetGlowMaterial(),
                180f,
                new ParticleSystem.MinMaxCurve(0.18f, 0.42f),
                new ParticleSystem.MinMaxCurve(0.012f, 0.045f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.98f, 0.78f, 0.72f), new Color(0.82f, 0.98f, 1f, 0.42f)),
                0f,
                new Vector3(radius * 0.7f, radius * 0.7f, length * 1.08f),
                ParticleSystemSimulationSpace.Local,
                ParticleSystemRenderMode.Billboard,
                1.75f,
                0.045f);

            aura = CreateLoop(
                "Holy Aura",
                transform,
                Vector3.zero,
                ParticleSystemShapeType.Box,
                GetGlowMaterial(),
                72f,
                new ParticleSystem.MinMaxCurve(0.22f, 0.46f),
                new ParticleSystem.MinMaxCurve(0.07f, 0.20f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.92f, 0.56f, 0.34f), new Color(0.70f, 0.95f, 1f, 0.24f)),
                0f,
                ascensionShape,
                ParticleSystemSimulationSpace.Local,
                ParticleSystemRenderMode.Billboard,
                0.58f,
                0.065f);

            sparks = CreateLoop(
                "Holy Sparks",
                transform,
                Vector3.zero,
                ParticleSystemShapeType.Box,
                GetSparkMaterial(),
                140f,
                new ParticleSystem.MinMaxCurve(0.18f, 0.44f),
                new ParticleSystem.MinMaxCurve(0.012f, 0.042f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.94f, 0.52f, 0.96f), new Color(0.56f, 0.9f, 1f, 0.68f)),
                0f,
                auraShape,
                ParticleSystemSimulationSpace.Local,
                ParticleSystemRenderMode.Billboard,
                1.25f,
                0.14f);

            // Cones read only x as radius and z as length (see CreateLoop). With the defaults,
            // wind and light streaks therefore emit from a cone of radius 0.216, and both reuse
            // windShape.
            wind = CreateLoop(
                "Holy Wind Streaks",
                transform,
                Vector3.zero,
                ParticleSystemShapeType.Cone,
                GetWindMaterial(),
                34f,
                new ParticleSystem.MinMaxCurve(0.12f, 0.24f),
                new ParticleSystem.MinMaxCurve(0.018f, 0.050f),
                new ParticleSystem.MinMaxGradient(new Color(0.82f, 0.96f, 1f, 0.22f), new Color(1f, 0.88f, 0.46f, 0.16f)),
                0f,
                windShape,
                ParticleSystemSimulationSpace.Local,
                ParticleSystemRenderMode.Stretch,
                1.35f,
                0.035f);

            streaks = CreateLoop(
                "Holy Light Streaks",
                transform,
                Vector3.zero,
                ParticleSystemShapeType.Cone,
                GetStreakMaterial(),
                48f,
                new ParticleSystem.MinMaxCurve(0.08f, 0.16f),
                new ParticleSystem.MinMaxCurve(0.020f, 0.068f),
                new ParticleSystem.MinMaxGradient(new Color(1f, 0.90f, 0.44f, 0.76f), new Color(0.62f, 0.92f, 1f, 0.48f)),
                0f,
                windShape,
                ParticleSystemSimulationSpace.Local,
                ParticleSystemRenderMode.Stretch,
                1.8f,
                0.055f);

            // Width tapers from 0.065 to 0.006 across 0.22 s of history. Sorting order 2 places
            // the trail between the particles at 1 and the slash lines at 3. The trail starts
            // switched off and only emits once SetActionMode turns it on.
            trail = gameObject.AddComponent<TrailRenderer>();
            trail.material = GetStreakMaterial();
            trail.time = 0.22f;
            trail.minVertexDistance = 0.025f;
            trail.widthMultiplier = 0.065f;
            trail.startWidth = 0.065f;
            trail.endWidth = 0.006f;
            trail.alignment = LineAlignment.View;
            trail.textureMode = LineTextureMode.Stretch;
            trail.numCapVertices = 2;
            trail.emitting = false;
            trail.sortingOrder = 2;

            // Re-applies the charge rates the loops were just built with, and keeps the trail
            // switched off.
            SetChargeMode();
        }

        /// <summary>
        /// Draws a two-point world-space line, shifted by sideOffset along Cross(up, path
        /// direction); for a path heading along +z, that side is +x. A vertical path falls back to
        /// world right. useWorldSpace means the parent's transform never moves the points;
        /// parenting only ties the line's lifetime to the root. The color always fades from gold to
        /// almost transparent blue, whatever the material.
        /// </summary>
        private static void CreateSlashLine(string name, Transform parent, Vector3 start, Vector3 end, float sideOffset, Material material, float startWidth, float endWidth)
        {
            Vector3 path = end - start;
            Vector3 forward = path.sqrMagnitude > 0.001f ? path.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            if (side.sqrMagnitude <= 0.001f)
            {
                side = Vector3.right;
            }

            side.Normalize();
            GameObject lineObject = new GameObject(name);
            lineObject.transform.SetParent(parent, false);

            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, start + side * sideOffset);
            line.SetPosition(1, end + side * sideOffset);
            // A null material, meaning no shader was found, leaves the line renderer's default
            // material in place.
            if (material != null)
            {
                line.material = material;
            }

            line.startWidth = startWidth;
            line.endWidth = endWidth;
            line.numCapVertices = 2;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.startColor = new Color(1f, 0.90f, 0.42f, 0.82f);
            line.endColor = new Color(0.55f, 0.9f, 1f, 0.08f);
            line.sortingOrder = 3;
        }

        /// <summary>
        /// Builds one looping emitter as a child at localPosition with identity local rotation, so
        /// its shape axes follow the parent's axes.
        /// </summary>
        private static ParticleSystem CreateLoop(
            string name,
            Transform parent,
            Vector3 localPosition,
            ParticleSystemShapeType shapeType,
            Material material,
            float emissionRate,
            ParticleSystem.MinMaxCurve lifetime,
            ParticleSystem.MinMaxCurve size,
            ParticleSystem.MinMaxGradient color,
            float speed,
            Vector3 shapeScale,
            ParticleSystemSimulationSpace simulationSpace,
            ParticleSystemRenderMode renderMode,
            float upwardLocalVelocity = 0f,
            float sidewaysDrift = 0f)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.identity;

            ParticleSystem particles = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before the main module is edited, because Unity
            // does not allow changing duration on a playing system. playOnAwake is also turned
            // off, so the Play(true) at the end is the only start.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 1f;
            main.startLifetime = lifetime;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = color;
            main.simulationSpace = simulationSpace;
            main.gravityModifier = 0f;
            // At action rates the largest live counts are about 460 × 0.42 ≈ 193 for ascension and
            // 360 × 0.44 ≈ 158 for sparks, both well below this cap.
            main.maxParticles = 960;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = emissionRate;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = shapeType;
            // One scale vector feeds both kinds of shape. Cones read radius from x and length from
            // z, with a narrow 7° spread and no further scale, and boxes use the full scale.
            shape.radius = Mathf.Max(0.01f, shapeScale.x);
            shape.angle = 7f;
            shape.length = Mathf.Max(0.05f, shapeScale.z);
            shape.scale = shapeType == ParticleSystemShapeType.Box ? shapeScale : Vector3.one;
            shape.rotation = Vector3.zero;

            // Alpha fades in from 0.04 to full at 20% of each particle's life, then out to 0.
            ConfigureFade(particles, 0.04f, 1f, 0f);
            ConfigureLocalRise(particles, upwardLocalVelocity, sidewaysDrift);
            ConfigureRenderer(particles, material, renderMode);

            particles.Play(true);
            return particles;
        }

        /// <summary>
        /// Builds a one-shot emitter: no continuous rate, one burst of burstCount at t = 0, delayed
        /// by startDelay. It simulates in world space, so its particles stay where they spawned
        /// even if the root moves, and it destroys itself after destroyAfter regardless of the
        /// root. The burst count is a short to match the ParticleSystem.Burst constructor it feeds.
        /// </summary>
        private static ParticleSystem CreateOneShot(
            string name,
            Transform parent,
            Vector3 localPosition,
            ParticleSystemShapeType shapeType,
            Material material,
            short burstCount,
            float speed,
            float lifetime,
            ParticleSystem.MinMaxCurve size,
            ParticleSystem.MinMaxGradient color,
            ParticleSystemRenderMode renderMode,
            float radius,
            float startDelay,
            float destroyAfter,
            bool growOverLifetime)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.identity;

            ParticleSystem particles = go.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            // Duration is floored at 0.05 s, while startLifetime keeps the raw lifetime value.
            main.duration = Mathf.Max(0.05f, lifetime);
            main.startDelay = startDelay;
            main.startLifetime = lifetime;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = color;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = shapeType == ParticleSystemShapeType.Cone ? 0.22f : 0f;
            // The cap is twice the burst and at least 8; for example, a burst of 96 gets a cap of
            // 192.
            main.maxParticles = Mathf.Max(8, burstCount * 2);

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, burstCount) });

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = shapeType;
            shape.radius = radius;
            // Only cones spread, at 24°. Boxes get a fixed 0.42 × 0.18 cross-section and a depth
            // of max(0.4, 2 × radius), so for boxes radius acts as half the depth. For circles,
            // cones and spheres it acts as a real radius.
            shape.angle = shapeType == ParticleSystemShapeType.Cone ? 24f : 0f;
            if (shapeType == ParticleSystemShapeType.Box)
            {
                shape.scale = new Vector3(0.42f, 0.18f, Mathf.Max(0.4f, radius * 2f));
            }

            // Alpha rises from 0 to 0.72 at 20% of life and falls back to 0, so no one-shot
            // particle ever shows its full start alpha.
            ConfigureFade(particles, 0, 0.72f, 0);
            if (growOverLifetime)
            {
                ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = particles.sizeOverLifetime;
                sizeOverLifetime.enabled = true;
                // The size multiplier is 0.12 at birth, 0.82 at 24% of life and 1.05 at death.
                // Most of the growth happens early, then eases off.
                sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.12f),
                    new Keyframe(0.24f, 0.82f),
                    new Keyframe(1f, 1.05f)));
            }

            ConfigureRenderer(particles, material, renderMode);
            particles.Play(true);
            Destroy(go, destroyAfter);
            return particles;
        }

        /// <summary>
        /// Every static spawner's root is created here, so a change to this parenting affects all
        /// fire-and-forget effects.
        /// </summary>
        private static GameObject CreateRuntimeRoot(string name)
        {
            GameObject root = new GameObject(name);
            RuntimeHierarchy.ParentToRoot(root, RuntimeVfxRootName);
            return root;
        }

        /// <summary>
        /// Adding a ParticleSystem also adds its ParticleSystemRenderer, so this GetComponent finds
        /// one. A null material keeps the renderer's default. For Stretch mode, a length scale of
        /// 2.35 and a velocity scale of 0.24 make faster particles longer, and camera motion is
        /// ignored.
        /// </summary>
        private static void ConfigureRenderer(ParticleSystem particles, Material material, ParticleSystemRenderMode renderMode)
        {
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = renderMode;
            if (material != null)
            {
                renderer.material = material;
            }

            renderer.sortingOrder = 1;
            if (renderMode == ParticleSystemRenderMode.Stretch)
            {
                renderer.lengthScale = 2.35f;
                renderer.velocityScale = 0.24f;
                renderer.cameraVelocityScale = 0f;
            }
        }

        /// <summary>
        /// White color keys leave RGB as the start color set it; only alpha is shaped, scaling the
        /// start color's alpha at keys 0, 0.2 and 1.
        /// </summary>
        private static void ConfigureFade(ParticleSystem particles, float startAlpha, float midAlpha, float endAlpha)
        {
            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(startAlpha, 0f),
                    new GradientAlphaKey(midAlpha, 0.20f),
                    new GradientAlphaKey(endAlpha, 1f)
                });
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
        }

        /// <summary>
        /// The null check lets the mode methods run on systems that are missing or already
        /// destroyed, since Unity's == treats a destroyed object as null.
        /// </summary>
        private static void SetEmissionRate(ParticleSystem particles, float rate)
        {
            if (particles == null)
            {
                return;
            }

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rate;
        }

        /// <summary>
        /// Returns early when neither value is positive, leaving velocity over lifetime disabled.
        /// Otherwise each particle gets x and y speeds within ±drift and a z speed between 65% and
        /// 100% of upwardLocalVelocity. For the core's 0.72, z lies between 0.468 and 0.72 units
        /// per second. Because the space is local, z is the parent's forward axis. Noise is added
        /// only when drift is positive, with strength equal to the drift.
        /// </summary>
        private static void ConfigureLocalRise(ParticleSystem particles, float upwardLocalVelocity, float sidewaysDrift)
        {
            if (particles == null || (upwardLocalVelocity <= 0f && sidewaysDrift <= 0f))
            {
                return;
            }

            ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime = particles.velocityOverLifetime;
            velocityOverLifetime.enabled = true;
            velocityOverLifetime.space = ParticleSystemSimulationSpace.Local;
            velocityOverLifetime.x = new ParticleSystem.MinMaxCurve(-sidewaysDrift, sidewaysDrift);
            velocityOverLifetime.y = new ParticleSystem.MinMaxCurve(-sidewaysDrift, sidewaysDrift);
            velocityOverLifetime.z = new ParticleSystem.MinMaxCurve(upwardLocalVelocity * 0.65f, upwardLocalVelocity);

            if (sidewaysDrift <= 0f)
            {
                return;
            }

            ParticleSystem.NoiseModule noise = particles.noise;
            noise.enabled = true;
            noise.strength = sidewaysDrift;
            noise.frequency = 0.85f;
            noise.scrollSpeed = 0.35f;
        }

        /// <summary>
        /// Stop(true) also stops child systems. The flag chooses between clearing live particles
        /// and letting them finish their lifetimes.
        /// </summary>
        private static void StopSystem(ParticleSystem particles, bool clearParticles)
        {
            if (particles != null)
            {
                particles.Stop(true, clearParticles ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// Each getter returns its cached material or builds it once. If CreateParticleMaterial
        /// returns null, the field stays null and the next call tries again. The final argument
        /// selects additive blending: true for glow, streak, spark and ring, false for wind and
        /// dust.
        /// </summary>
        private static Material GetGlowMaterial()
        {
            if (glowMaterial != null)
            {
                return glowMaterial;
            }

            return glowMaterial = CreateParticleMaterial(
                "M_VFX_HolyDashSlash_Glow",
                "VFX/HolyDashSlash/Holy_Glow_Soft",
                new Color(1f, 0.84f, 0.38f, 0.72f),
                true);
        }

        private static Material GetStreakMaterial()
        {
            if (streakMaterial != null)
            {
                return streakMaterial;
            }

            return streakMaterial = CreateParticleMaterial(
                "M_VFX_HolyDashSlash_Streak",
                "VFX/HolyDashSlash/Holy_Streak",
                new Color(1f, 0.86f, 0.42f, 0.86f),
                true);
        }

        private static Material GetWindMaterial()
        {
            if (windMaterial != null)
            {
                return windMaterial;
            }

            return windMaterial = CreateParticleMaterial(
                "M_VFX_HolyDashSlash_Wind",
                "VFX/HolyDashSlash/Wind_Streak",
                new Color(0.72f, 0.92f, 1f, 0.42f),
                false);
        }

        private static Material GetDustMaterial()
        {
            if (dustMaterial != null)
            {
                return dustMaterial;
            }

            return dustMaterial = CreateParticleMaterial(
                "M_VFX_HolyDashSlash_Dust",
                "VFX/HolyDashSlash/Dust_Puff",
                new Color(0.75f, 0.62f, 0.36f, 0.62f),
                false);
        }

        private static Material GetSparkMaterial()
        {
            if (sparkMaterial != null)
            {
                return sparkMaterial;
            }

            return sparkMaterial = CreateParticleMaterial(
                "M_VFX_HolyDashSlash_Spark",
                "VFX/HolyDashSlash/Holy_Spark",
                new Color(1f, 0.90f, 0.42f, 1f),
                true);
        }

        private static Material GetRingMaterial()
        {
            if (ringMaterial != null)
            {
                return ringMaterial;
            }

            return ringMaterial = CreateParticleMaterial(
                "M_VFX_HolyDashSlash_Ring",
                "VFX/HolyDashSlash/Shock_Ring",
                new Color(1f, 0.82f, 0.38f, 0.82f),
                true);
        }

        /// <summary>
        /// Tries plain unlit shaders before particle shaders, in a different order from
        /// CreateParticleMaterial. Returns null, with nothing cached, when no shader resolves, and
        /// SpawnAfterimage then spawns nothing.
        /// </summary>
        private static Material GetAfterimageMaterial()
        {
            if (afterimageMaterial != null)
            {
                return afterimageMaterial;
            }

            Shader shader = FindRuntimeShader(
                TransparentVfxShaderName,
                "Universal Render Pipeline/Unlit",
                "Unlit/Color",
                "Sprites/Default",
                "Universal Render Pipeline/Particles/Unlit",
                "Particles/Standard Unlit",
                "Standard");
            if (shader == null)
            {
                return null;
            }

            afterimageMaterial = new Material(shader);
            afterimageMaterial.name = "M_VFX_HolyDashSlash_Afterimage";
            afterimageMaterial.hideFlags = HideFlags.HideAndDontSave;

            // A faint gold tint at 0.22 alpha with fixed additive blend factors. Unlike
            // CreateParticleMaterial, both _BaseColor and _Color are set whenever the shader
            // declares them.
            Color color = new Color(1f, 0.88f, 0.42f, 0.22f);
            if (afterimageMaterial.HasProperty("_BaseColor"))
            {
                afterimageMaterial.SetColor("_BaseColor", color);
            }
            if (afterimageMaterial.HasProperty("_Color"))
            {
                afterimageMaterial.SetColor("_Color", color);
            }
            if (afterimageMaterial.HasProperty("_Surface"))
            {
                afterimageMaterial.SetFloat("_Surface", 1f);
            }
            if (afterimageMaterial.HasProperty("_Blend"))
            {
                afterimageMaterial.SetFloat("_Blend", 2f);
            }
            if (afterimageMaterial.HasProperty("_SrcBlend"))
            {
                afterimageMaterial.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            }
            if (afterimageMaterial.HasProperty("_DstBlend"))
            {
                afterimageMaterial.SetFloat("_DstBlend", (float)BlendMode.One);
            }
            if (afterimageMaterial.HasProperty("_ZWrite"))
            {
                afterimageMaterial.SetFloat("_ZWrite", 0f);
            }
            if (afterimageMaterial.HasProperty("_Intensity"))
            {
                afterimageMaterial.SetFloat("_Intensity", 1f);
            }
            if (afterimageMaterial.HasProperty("_AdditiveBlend"))
            {
                afterimageMaterial.SetFloat("_AdditiveBlend", 0f);
            }
            // 3000 is Unity's Transparent queue, so the ghosts draw after opaque geometry.
            afterimageMaterial.renderQueue = 3000;
            return afterimageMaterial;
        }

        /// <summary>
        /// Builds a transparent particle material from the first available shader and an optional
        /// texture from Resources. Each property is set only when the chosen shader declares it, so
        /// the same code can configure either URP or built-in shaders.
        /// </summary>
        private static Material CreateParticleMaterial(string name, string texturePath, Color color, bool additive)
        {
            Shader shader = FindRuntimeShader(
                TransparentVfxShaderName,
                "Universal Render Pipeline/Particles/Unlit",
                "Particles/Standard Unlit",
                "Sprites/Default",
                "Universal Render Pipeline/Unlit",
                "Unlit/Color",
                "Standard");

            if (shader == null)
            {
                return null;
            }

            Material material = new Material(shader);
            material.name = name;
            material.hideFlags = HideFlags.HideAndDontSave;
            // Resources.Load returns null when no texture exists at the path; the material then
            // keeps the shader's default texture and shows only the tint.
            Texture texture = Resources.Load<Texture2D>(texturePath);
            if (texture != null)
            {
                if (material.HasProperty("_BaseMap"))
                {
                    material.SetTexture("_BaseMap", texture);
                }
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", texture);
                }
            }

            // Color goes to _BaseColor when present, otherwise to _Color; a shader with neither
            // keeps its own default color.
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            else if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            if (material.HasProperty("_Surface"))
            {
                material.SetFloat("_Surface", 1f);
            }
            if (material.HasProperty("_Blend"))
            {
                material.SetFloat("_Blend", additive ? 2f : 0f);
            }
            // SrcAlpha with One gives additive blending, and SrcAlpha with OneMinusSrcAlpha gives
            // ordinary alpha blending. Turning ZWrite off keeps overlapping transparent particles
            // from hiding one another.
            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            }
            if (material.HasProperty("_DstBlend"))
            {
                material.SetFloat("_DstBlend", additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
            }
            if (material.HasProperty("_ZWrite"))
            {
                material.SetFloat("_ZWrite", 0f);
            }
            if (material.HasProperty("_Intensity"))
            {
                // Additive materials get an intensity of 1.15 and alpha-blended ones 0.82, but
                // only on shaders that expose _Intensity.
                material.SetFloat("_Intensity", additive ? 1.15f : 0.82f);
            }
            if (material.HasProperty("_AdditiveBlend"))
            {
                material.SetFloat("_AdditiveBlend", additive ? 1f : 0f);
            }

            material.renderQueue = 3000;
            return material;
        }

        /// <summary>
        /// Returns the first name Shader.Find resolves, in argument order, or null when none
        /// resolves. Both material builders pass that null straight back to their callers.
        /// </summary>
        private static Shader FindRuntimeShader(params string[] shaderNames)
        {
            for (int i = 0; i < shaderNames.Length; i++)
            {
                Shader shader = Shader.Find(shaderNames[i]);
                if (shader != null)
                {
                    return shader;
                }
            }

            return null;
        }
    }
}
