/*
 * Splits a demon's prepared body-part meshes into physics pieces when it is cut or hit. A split
 * sorts the enabled mesh renderers under the visual root into two groups by part key and copies
 * each group under a new piece root. A hand detach copies one hand part and hides its source
 * renderers. AddPhysics then gives every piece root colliders, a Rigidbody, a capped impulse and
 * helper components for jiggle, sway, blood, settling and fading. Part keys come from the
 * lowercase alphanumeric form of transform names, found by walking up from each renderer towards
 * the visual root.
 */
using System.Collections.Generic;
using DorviNix.Combat;
using DorviNix.Player;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Sealed component holding the tuning for prepared-part dismemberment and the hand-detach
    /// cooldown time; callers pass in the visual root, enemy root, attacker and blood settings on
    /// each call.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PreparedDemonDismembermentSplitter : MonoBehaviour
    {
        [Header("Prepared parts")]
        [SerializeField, Tooltip("Use the imported demon body parts instead of runtime mesh cutting.")]
        private bool enablePreparedDismemberment = true;
        /// <summary>
        /// Checked together with enablePreparedDismemberment; if either is off,
        /// TryDetachPreparedHand returns false at once.
        /// </summary>
        [SerializeField, Tooltip("Detach one prepared hand part when a normal attack hits.")]
        private bool detachHandsOnNormalHits = true;
        /// <summary>
        /// A hit passes this check when Random.value is at or below this value, so 0.32 lets about
        /// a third of eligible hits through; 0 still passes on a roll of exactly 0.
        /// </summary>
        [SerializeField, Range(0f, 1f), Tooltip("Chance that a normal hit detaches one hand part.")]
        private float normalHitHandDetachChance = 0.32f;
        /// <summary>
        /// Added to Time.time after a successful detach; detaches inside that window return false
        /// after the chance roll has been made.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Minimum delay before another normal hit can detach the second hand.")]
        private float normalHitHandDetachCooldown = 0.85f;
        [Header("Physics")]
        [SerializeField, Min(0.1f), Tooltip("Mass of each separated body group.")]
        private float pieceMass = 2.35f;
        [SerializeField, Min(0f), Tooltip("Linear damping of separated body groups.")]
        private float pieceLinearDamping = 0.95f;
        [SerializeField, Min(0f), Tooltip("Angular damping of separated body groups.")]
        private float pieceAngularDamping = 1.15f;
        /// <summary>
        /// Multiplies splitImpulse to get the horizontal push; with splitImpulse 3 the side part of
        /// the force is 0.21 before the 0.65 magnitude clamp.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Side impulse multiplier after dismemberment.")]
        private float pieceSideImpulseScale = 0.07f;
        /// <summary>
        /// Lower bound of the downward force; splitImpulse * 0.08 replaces it when larger, so
        /// splitImpulse 3 gives 0.24 down.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Down impulse that helps parts fall instead of standing upright.")]
        private float pieceDownImpulse = 0.08f;
        /// <summary>
        /// Base of the tipping torque; splitImpulse * 0.12 is added and the sum is clamped to
        /// magnitude 0.72, so 0.38 + 3 * 0.12 = 0.74 becomes 0.72.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Torque applied to separated body groups.")]
        private float pieceFallTorque = 0.38f;
        /// <summary>
        /// A box is sized from each copied mesh's local bounds; if this and addConvexMeshColliders
        /// both yield nothing, one fallback box is put on the piece root.
        /// </summary>
        [SerializeField, Tooltip("Add a box collider to each copied body part.")]
        private bool addPartBoxColliders = true;
        [SerializeField, Tooltip("Try convex mesh colliders in addition to box colliders.")]
        private bool addConvexMeshColliders;
        [SerializeField, Tooltip("Add soft body visual wobble to separated parts.")]
        private bool addSoftBodyJiggle = true;
        [SerializeField, Min(0.05f), Tooltip("Soft body wobble strength.")]
        private float softBodyJiggleStrength = 1.35f;
        [SerializeField, Min(0f), Tooltip("Visual connected-ragdoll sway strength for each separated group.")]
        private float groupRagdollVisualStrength = 1.25f;
        /// <summary>
        /// When on, every collider object other than the piece root gets its own Rigidbody and
        /// ConfigurableJoint to the root body; the group sway component is then only added when
        /// this yields at most one body.
        /// </summary>
        [SerializeField, Tooltip("Give each prepared mesh inside a separated group its own Rigidbody connected by joints. Off keeps each split half as one compound ragdoll group.")]
        private bool useConnectedGroupRagdoll;
        /// <summary>
        /// Linear limit of each connected joint, in the joint's own distance units.
        /// </summary>
        [SerializeField, Min(0.01f), Tooltip("How much each mesh can lag away from the group anchor.")]
        private float connectedGroupJointLimit = 0.13f;
        [SerializeField, Min(0f), Tooltip("Angular spring used by connected group joints.")]
        private float connectedGroupJointSpring = 10f;
        [SerializeField, Min(0f), Tooltip("Angular damping used by connected group joints.")]
        private float connectedGroupJointDamping = 4.5f;
        /// <summary>
        /// Chooses the settler delay: pieceSettleDelay when on, otherwise lifetime + 1.
        /// </summary>
        [SerializeField, Tooltip("Freeze separated parts after a short fall.")]
        private bool settlePieces = true;
        [SerializeField, Min(0.05f), Tooltip("Delay before separated parts settle.")]
        private float pieceSettleDelay = 1.35f;
        /// <summary>
        /// Upper cap on the fade component's start time; the per-call lifetime is first raised to
        /// at least 0.1 and then capped by this.
        /// </summary>
        [SerializeField, Min(0.1f), Tooltip("How long separated groups keep physics before they fade away.")]
        private float piecePhysicsLifetime = 5f;
        [SerializeField, Min(0.05f), Tooltip("How long separated groups take to disappear after physics stops.")]
        private float pieceFadeDuration = 0.85f;
        /// <summary>
        /// Only used together with settlePieces to decide whether a settler and collision relays
        /// are added; the fade component is added regardless.
        /// </summary>
        [SerializeField, Tooltip("Legacy destroy flag. Fade destroy is used for prepared parts.")]
        private bool destroyPiecesAfterLifetime = true;
        [SerializeField, Tooltip("Ignore collisions between separated demon parts and Galahad.")]
        private bool ignorePlayerCollision = true;

        /// <summary>
        /// Part keys must stay lowercase letters and digits only, because ResolvePartAlias compares
        /// them against NormalizeName output.
        /// </summary>
        private const string LeftBody = "leftbody";
        private const string LeftDownBody = "leftdownbody";
        private const string LeftHand = "lefthand";
        private const string LeftHead = "lefthead";
        private const string LeftUpBody = "leftupbody";
        private const string RightBody = "rightbody";
        private const string RightDownBody = "rightdownbody";
        private const string RightHand = "righthand";
        private const string RightHead = "righthead";
        private const string RightUpBody = "rightupbody";
        /// <summary>
        /// Name passed to RuntimeHierarchy.ParentToRoot for every piece root created here.
        /// </summary>
        private const string RuntimeRootName = "Runtime_DismemberedParts";
        /// <summary>
        /// Starts at 0, so the first hand detach is never blocked by the cooldown.
        /// </summary>
        private float nextHandDetachAllowedTime;

        /// <summary>
        /// Returns true only when both groups have at least one renderer and at least one copy
        /// each; the source renderers are left enabled here. Blood and physics settings pass
        /// straight through to AddPhysics for both halves.
        /// </summary>
        public bool TrySpawnPreparedSplit(
            GameObject visualRoot,
            Transform enemyRoot,
            PreparedDemonSplitMode splitMode,
            Vector3 cutCenter,
            Vector3 bodySize,
            Vector3 splitAxis,
            Transform attacker,
            float lifetime,
            float splitImpulse,
            float splitUpImpulse,
            ParticleSystem bloodBleedingPrefab = null,
            ParticleSystem bloodPuddlePrefab = null,
            float bloodScale = 0.55f,
            float bloodPuddleRadius = 0.45f,
            float partBleedingDuration = 8f)
        {
            if (!enablePreparedDismemberment || visualRoot == null || enemyRoot == null)
            {
                return false;
            }

            // The split mode decides which part keys go to each list; a renderer whose key fits
            // neither group is dropped.
            List<Renderer> firstGroup = new List<Renderer>(8);
            List<Renderer> secondGroup = new List<Renderer>(8);
            CollectRenderersForSplit(visualRoot.transform, splitMode, firstGroup, secondGroup);
            // A split that would leave one half empty is refused before any scene object is
            // created.
            if (firstGroup.Count == 0 || secondGroup.Count == 0)
            {
                return false;
            }

            GameObject firstRoot = CreatePieceRoot(GetFirstGroupName(splitMode), enemyRoot);
            GameObject secondRoot = CreatePieceRoot(GetSecondGroupName(splitMode), enemyRoot);
            int movedFirst = CopyRenderersToRoot(firstGroup, firstRoot.transform);
            int movedSecond = CopyRenderersToRoot(secondGroup, secondRoot.transform);
            // Roots are made before copying, so a failed copy must destroy both to leave nothing
            // behind.
            if (movedFirst == 0 || movedSecond == 0)
            {
                Destroy(firstRoot);
                Destroy(secondRoot);
                return false;
            }

            // Directions are computed once and then given to each half; AddPhysics normalizes them
            // and falls back to the enemy's right if one is near zero.
            GetSplitDirections(splitMode, enemyRoot, attacker, splitAxis, out Vector3 firstDirection, out Vector3 secondDirection);
            AddPhysics(firstRoot, enemyRoot, cutCenter, bodySize, firstDirection, lifetime, splitImpulse, splitUpImpulse, bloodBleedingPrefab, bloodPuddlePrefab, bloodScale, bloodPuddleRadius, partBleedingDuration);
            AddPhysics(secondRoot, enemyRoot, cutCenter, bodySize, secondDirection, lifetime, splitImpulse, splitUpImpulse, bloodBleedingPrefab, bloodPuddlePrefab, bloodScale, bloodPuddleRadius, partBleedingDuration);
            return true;
        }

        /// <summary>
        /// Detaches at most one hand per call and returns true only when a hand was copied and
        /// given physics. The order of checks is enable flags and roots, then the random chance,
        /// then the cooldown, so a roll is spent even while the cooldown is running.
        /// </summary>
        public bool TryDetachPreparedHand(
            GameObject visualRoot,
            Transform enemyRoot,
            Transform attacker,
            PlayerAttackKind attackKind,
            float lifetime,
            float splitImpulse,
            float splitUpImpulse,
            ParticleSystem bloodBleedingPrefab = null,
            ParticleSystem bloodPuddlePrefab = null,
            float bloodScale = 0.55f,
            float bloodPuddleRadius = 0.45f,
            float partBleedingDuration = 4f)
        {
            if (!enablePreparedDismemberment || !detachHandsOnNormalHits || visualRoot == null || enemyRoot == null)
            {
                return false;
            }

            if (Random.value > normalHitHandDetachChance)
            {
                return false;
            }

            if (Time.time < nextHandDetachAllowedTime)
            {
                return false;
            }

            // The list always holds both hand keys; the 45% swap below lets the less likely side
            // go first sometimes.
            string[] priority = GetHandDetachPriority(enemyRoot, attacker, attackKind);
            if (priority.Length > 1 && Random.value < 0.45f)
            {
                string first = priority[0];
                priority[0] = priority[1];
                priority[1] = first;
            }

            for (int i = 0; i < priority.Length; i++)
            {
                string partKey = priority[i];
                // Hands already detached earlier have disabled renderers, which CanCopyRenderer
                // rejects, so they return an empty list and the loop moves on to the other hand.
                List<Renderer> renderers = CollectRenderersForPart(visualRoot.transform, partKey);
                if (renderers.Count == 0)
                {
                    continue;
                }

                GameObject pieceRoot = CreatePieceRoot(partKey + "_detached", enemyRoot);
                int moved = CopyRenderersToRoot(renderers, pieceRoot.transform);
                if (moved == 0)
                {
                    Destroy(pieceRoot);
                    continue;
                }

                // Hiding the source after a successful copy keeps the hand from showing twice and
                // blocks it from being detached or split again.
                SetSourceRenderersEnabled(renderers, false);
                Vector3 directionAway = GetDetachDirection(enemyRoot, attacker, partKey);
                // The list is known to be non-empty here, which GetRendererGroupBounds requires;
                // the blood point is the centre of the hand's world bounds.
                Vector3 detachPoint = GetRendererGroupBounds(renderers).center;
                // The fixed small body size is only used if no collider can be made from the
                // copied meshes; impulse, blood scale and puddle radius are scaled down for a
                // hand-sized piece.
                AddPhysics(
                    pieceRoot,
                    enemyRoot,
                    detachPoint,
                    new Vector3(0.32f, 0.38f, 0.32f),
                    directionAway,
                    lifetime,
                    splitImpulse * 0.65f,
                    splitUpImpulse,
                    bloodBleedingPrefab,
                    bloodPuddlePrefab,
                    bloodScale * 0.58f,
                    bloodPuddleRadius * 0.3f,
                    partBleedingDuration);
                // The cooldown is only set on success, so failed attempts never block the next
                // one.
                nextHandDetachAllowedTime = Time.time + normalHitHandDetachCooldown;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Includes inactive children and keeps the order GetComponentsInChildren returns; each
        /// renderer is tested against the first group before the second, so a key matching both
        /// would land in the first.
        /// </summary>
        private void CollectRenderersForSplit(Transform visualRoot, PreparedDemonSplitMode splitMode, List<Renderer> firstGroup, List<Renderer> secondGroup)
        {
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!CanCopyRenderer(renderer))
                {
                    continue;
                }

                string partKey = ResolvePartKey(renderer.transform, visualRoot);
                if (partKey == null)
                {
                    continue;
                }

                if (BelongsToFirstGroup(partKey, splitMode))
                {
                    firstGroup.Add(renderer);
                }
                else if (BelongsToSecondGroup(partKey, splitMode))
                {
                    secondGroup.Add(renderer);
                }
            }
        }

        /// <summary>
        /// Finds every copyable renderer whose resolved key equals partKey exactly; the list may be
        /// empty.
        /// </summary>
        private List<Renderer> CollectRenderersForPart(Transform visualRoot, string partKey)
        {
            List<Renderer> output = new List<Renderer>(2);
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (CanCopyRenderer(renderer) && ResolvePartKey(renderer.transform, visualRoot) == partKey)
                {
                    output.Add(renderer);
                }
            }

            return output;
        }

        /// <summary>
        /// Disabled renderers are skipped, which is how earlier detaches exclude their parts; only
        /// skinned and plain mesh renderers qualify.
        /// </summary>
        private static bool CanCopyRenderer(Renderer renderer)
        {
            return renderer != null && renderer.enabled && (renderer is SkinnedMeshRenderer || renderer is MeshRenderer);
        }

        /// <summary>
        /// Returns how many renderers were copied, not how many were passed in; copies without a
        /// usable mesh are skipped.
        /// </summary>
        private int CopyRenderersToRoot(List<Renderer> sourceRenderers, Transform root)
        {
            int copied = 0;
            for (int i = 0; i < sourceRenderers.Count; i++)
            {
                if (TryCreateStaticRendererCopy(sourceRenderers[i], root))
                {
                    copied++;
                }
            }

            return copied;
        }

        /// <summary>
        /// Makes a static MeshFilter and MeshRenderer copy at the source's world pose, even for
        /// skinned sources, so pieces no longer follow bones.
        /// </summary>
        private bool TryCreateStaticRendererCopy(Renderer sourceRenderer, Transform parent)
        {
            if (!TryGetSourceMesh(sourceRenderer, out Mesh sourceMesh))
            {
                return false;
            }

            GameObject copy = new GameObject(sourceRenderer.gameObject.name);
            copy.transform.SetPositionAndRotation(sourceRenderer.transform.position, sourceRenderer.transform.rotation);
            // Scale is set to the source's world scale before parenting with world position kept;
            // piece roots have scale one, so the visible size is unchanged.
            copy.transform.localScale = sourceRenderer.transform.lossyScale;
            copy.transform.SetParent(parent, true);

            MeshFilter filter = copy.AddComponent<MeshFilter>();
            filter.sharedMesh = sourceMesh;

            MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = sourceRenderer.sharedMaterials;
            renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
            renderer.receiveShadows = sourceRenderer.receiveShadows;
            renderer.lightProbeUsage = sourceRenderer.lightProbeUsage;
            renderer.reflectionProbeUsage = sourceRenderer.reflectionProbeUsage;
            // The copy is turned off for motion vector output even though it moves under physics.
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return true;
        }

        /// <summary>
        /// For a skinned renderer a new Mesh is created and baked with the current pose on every
        /// call, so each copy owns its own mesh; for a plain renderer the MeshFilter's shared mesh
        /// is used as is.
        /// </summary>
        private bool TryGetSourceMesh(Renderer sourceRenderer, out Mesh sourceMesh)
        {
            sourceMesh = null;
            if (sourceRenderer is SkinnedMeshRenderer skinned)
            {
                if (skinned.sharedMesh == null)
                {
                    return false;
                }

                sourceMesh = new Mesh
                {
                    name = skinned.sharedMesh.name + "_PreparedPartPose"
                };
                skinned.BakeMesh(sourceMesh);
                // Bounds are recalculated from the baked vertices because AddColliders sizes box
                // colliders from sharedMesh.bounds.
                sourceMesh.RecalculateBounds();
                return true;
            }

            MeshFilter meshFilter = sourceRenderer.GetComponent<MeshFilter>();
            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                return false;
            }

            sourceMesh = meshFilter.sharedMesh;
            return true;
        }

        /// <summary>
        /// Turns a piece root into a physics object. Colliders come first because connected bodies,
        /// collision ignoring and relays all use the collider list. The impulse is built from a
        /// flattened direction, then the jiggle, sway, blood, fade and settler components are added
        /// and initialized.
        /// </summary>
        private void AddPhysics(
            GameObject pieceRoot,
            Transform enemyRoot,
            Vector3 bloodPoint,
            Vector3 bodySize,
            Vector3 impulseDirection,
            float lifetime,
            float splitImpulse,
            float splitUpImpulse,
            ParticleSystem bloodBleedingPrefab,
            ParticleSystem bloodPuddlePrefab,
            float bloodScale,
            float bloodPuddleRadius,
            float partBleedingDuration)
        {
            List<Collider> colliders = new List<Collider>(8);
            AddColliders(pieceRoot, colliders);
            // Only when no mesh collider could be made is a single box placed on the root, sized
            // from renderer bounds or bodySize.
            if (colliders.Count == 0)
            {
                AddFallbackBoxCollider(pieceRoot, bodySize, colliders);
            }

            Rigidbody rigidbody = pieceRoot.AddComponent<Rigidbody>();
            rigidbody.mass = pieceMass;
            rigidbody.linearDamping = pieceLinearDamping;
            rigidbody.angularDamping = pieceAngularDamping;
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rigidbody.constraints = RigidbodyConstraints.None;
            rigidbody.useGravity = true;
            rigidbody.isKinematic = false;
            // These caps together with the velocity clamp in ApplyConnectedImpulse keep pieces
            // falling slowly instead of flying away.
            rigidbody.maxAngularVelocity = 7f;
            rigidbody.maxDepenetrationVelocity = 2.2f;
            rigidbody.solverIterations = 12;
            rigidbody.solverVelocityIterations = 6;
            List<Rigidbody> connectedBodies = useConnectedGroupRagdoll
                ? BuildConnectedGroupRagdoll(pieceRoot, rigidbody, colliders)
                : null;

            // A near-zero direction falls back to the enemy's right, so normalizing never divides
            // by zero.
            Vector3 safeDirection = impulseDirection.sqrMagnitude > 0.001f ? impulseDirection.normalized : enemyRoot.right;
            float sideImpulse = splitImpulse * pieceSideImpulseScale;
            // Only the horizontal part of the direction drives the side push; a straight up or
            // down direction flattens to zero and is replaced by the enemy's forward.
            Vector3 flatSide = Vector3.ProjectOnPlane(safeDirection, Vector3.up);
            if (flatSide.sqrMagnitude <= 0.001f)
            {
                flatSide = enemyRoot.forward;
            }

            // Worked case with splitImpulse 3, splitUpImpulse 0.5 and default fields: side 0.21,
            // up capped at 0.04, down max(0.08, 0.24) = 0.24, so the pieces are pushed mostly down
            // and a little sideways.
            Vector3 force = flatSide.normalized * sideImpulse + Vector3.up * Mathf.Min(Mathf.Max(0f, splitUpImpulse), 0.04f) + Vector3.down * Mathf.Max(pieceDownImpulse, splitImpulse * 0.08f);
            // Crossing world up with the flat side gives a horizontal axis, so the torque tips the
            // piece over towards its push; the small random part varies the roll between pieces.
            Vector3 sideCross = Vector3.Cross(Vector3.up, flatSide.normalized) + Random.insideUnitSphere * 0.18f;
            if (sideCross.sqrMagnitude <= 0.001f)
            {
                sideCross = enemyRoot.right;
            }

            Vector3 torque = sideCross.normalized * (pieceFallTorque + splitImpulse * 0.12f);
            torque = Vector3.ClampMagnitude(torque, 0.72f);
            // The force is clamped to magnitude 0.65 before ApplyConnectedImpulse scales it again.
            ApplyConnectedImpulse(rigidbody, connectedBodies, Vector3.ClampMagnitude(force, 0.65f), torque);

            // Each collider looks up the player again, so the search runs once per collider.
            if (ignorePlayerCollision)
            {
                for (int i = 0; i < colliders.Count; i++)
                {
                    IgnorePlayerCollisions(colliders[i]);
                }
            }

            if (addSoftBodyJiggle)
            {
                DismemberedSoftBodyJiggle jiggle = pieceRoot.AddComponent<DismemberedSoftBodyJiggle>();
                jiggle.Initialize(rigidbody, softBodyJiggleStrength);
            }

            // A null list means connected mode is off; a list of at most one body means too few
            // colliders were found, so the whole group sways as one.
            if (connectedBodies == null || connectedBodies.Count <= 1)
            {
                DismemberedGroupRagdollMotion groupMotion = pieceRoot.AddComponent<DismemberedGroupRagdollMotion>();
                groupMotion.Initialize(rigidbody, groupRagdollVisualStrength);
            }

            DismemberedBodyPartBloodTrail bloodTrail = pieceRoot.AddComponent<DismemberedBodyPartBloodTrail>();
            // The bleed direction is opposite to the push; the final value is lifetime raised to
            // at least 8.
            bloodTrail.Initialize(
                bloodBleedingPrefab,
                bloodPuddlePrefab,
                bloodPoint,
                -safeDirection,
                partBleedingDuration,
                bloodScale,
                bloodPuddleRadius,
                Mathf.Max(8f, lifetime));

            DismemberedBodyPartFadeDestroy fadeDestroy = pieceRoot.AddComponent<DismemberedBodyPartFadeDestroy>();
            // With lifetime 8 and the default cap of 5 the fade starts after 5; with lifetime 0 it
            // starts after 0.1.
            fadeDestroy.Initialize(Mathf.Min(Mathf.Max(0.1f, lifetime), piecePhysicsLifetime), pieceFadeDuration);

            if (settlePieces || destroyPiecesAfterLifetime)
            {
                DismemberedBodyPartSettler settler = pieceRoot.AddComponent<DismemberedBodyPartSettler>();
                // The settler receives the root body, so in connected mode only the root is given
                // to it.
                settler.Initialize(rigidbody, settlePieces ? pieceSettleDelay : lifetime + 1f, 0f);
                AttachCollisionRelays(colliders, settler);
            }
        }

        /// <summary>
        /// Returns an empty list without changes when there are at most one collider, so the caller
        /// treats the group as a single body.
        /// </summary>
        private List<Rigidbody> BuildConnectedGroupRagdoll(GameObject pieceRoot, Rigidbody rootBody, List<Collider> colliders)
        {
            List<Rigidbody> bodies = new List<Rigidbody>(colliders.Count);
            if (pieceRoot == null || rootBody == null || colliders.Count <= 1)
            {
                return bodies;
            }

            // Default pieceMass 2.35 gives a root of 0.893 kg, lighter than a solo piece, so the
            // child bodies do not drag behind it too much.
            rootBody.mass = Mathf.Max(0.35f, pieceMass * 0.38f);
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider collider = colliders[i];
                // The fallback box sits on the piece root itself and belongs to the root body, so
                // it gets no joint.
                if (collider == null || collider.transform == pieceRoot.transform)
                {
                    continue;
                }

                // An object with both a box and a convex mesh collider is visited twice; the
                // existing Rigidbody and joint are reused and set up again.
                Rigidbody body = collider.GetComponent<Rigidbody>();
                if (body == null)
                {
                    body = collider.gameObject.AddComponent<Rigidbody>();
                }

                // The mass share uses the collider count with a floor of 2; with four colliders
                // and pieceMass 2.35 each body gets 0.5875 kg.
                body.mass = Mathf.Max(0.18f, pieceMass / Mathf.Max(2, colliders.Count));
                body.linearDamping = Mathf.Max(0.35f, pieceLinearDamping * 0.68f);
                body.angularDamping = Mathf.Max(0.45f, pieceAngularDamping * 0.72f);
                body.interpolation = RigidbodyInterpolation.Interpolate;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                body.maxAngularVelocity = 5f;
                body.maxDepenetrationVelocity = 1.8f;
                body.solverIterations = 12;
                body.solverVelocityIterations = 6;
                body.useGravity = true;
                body.isKinematic = false;

                ConfigurableJoint joint = collider.GetComponent<ConfigurableJoint>();
                if (joint == null)
                {
                    joint = collider.gameObject.AddComponent<ConfigurableJoint>();
                }

                ConfigureConnectedGroupJoint(joint, rootBody);
                bodies.Add(body);
            }

            // Internal collisions are only turned off in connected mode, where overlapping jointed
            // bodies would otherwise push each other apart.
            IgnoreInternalCollisions(colliders);
            return bodies;
        }

        /// <summary>
        /// Limits all six axes: linear travel up to connectedGroupJointLimit, X rotation between
        /// -28 and 28 degrees, Y and Z rotation up to 32 degrees. The angular drives spring back
        /// towards the rest pose.
        /// </summary>
        private void ConfigureConnectedGroupJoint(ConfigurableJoint joint, Rigidbody connectedBody)
        {
            joint.connectedBody = connectedBody;
            // The connected anchor is set automatically from where the bodies are when the joint
            // is made, so that starting pose is the rest pose.
            joint.autoConfigureConnectedAnchor = true;
            joint.xMotion = ConfigurableJointMotion.Limited;
            joint.yMotion = ConfigurableJointMotion.Limited;
            joint.zMotion = ConfigurableJointMotion.Limited;
            joint.angularXMotion = ConfigurableJointMotion.Limited;
            joint.angularYMotion = ConfigurableJointMotion.Limited;
            joint.angularZMotion = ConfigurableJointMotion.Limited;
            joint.enableCollision = false;
            joint.enablePreprocessing = false;
            // Projection pulls a body back once it drifts more than 0.12 or 18 degrees past its
            // limits, which hides joint stretch.
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = 0.12f;
            joint.projectionAngle = 18f;

            // SoftJointLimit is a struct, so each limit is read, changed and written back as a
            // whole.
            SoftJointLimit limit = joint.linearLimit;
            limit.limit = connectedGroupJointLimit;
            joint.linearLimit = limit;

            SoftJointLimit lowAngularLimit = joint.lowAngularXLimit;
            lowAngularLimit.limit = -28f;
            joint.lowAngularXLimit = lowAngularLimit;

            SoftJointLimit highAngularLimit = joint.highAngularXLimit;
            highAngularLimit.limit = 28f;
            joint.highAngularXLimit = highAngularLimit;

            SoftJointLimit yLimit = joint.angularYLimit;
            yLimit.limit = 32f;
            joint.angularYLimit = yLimit;

            SoftJointLimit zLimit = joint.angularZLimit;
            zLimit.limit = 32f;
            joint.angularZLimit = zLimit;

            // The drive force is capped at 24 so the springs cannot snap the pieces back hard.
            JointDrive drive = new JointDrive
            {
                positionSpring = connectedGroupJointSpring,
                positionDamper = connectedGroupJointDamping,
                maximumForce = 24f
            };
            joint.angularXDrive = drive;
            joint.angularYZDrive = drive;
        }

        /// <summary>
        /// Visits each unordered pair once, so n colliders make n*(n-1)/2 ignore calls.
        /// </summary>
        private static void IgnoreInternalCollisions(List<Collider> colliders)
        {
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider first = colliders[i];
                if (first == null)
                {
                    continue;
                }

                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider second = colliders[j];
                    if (second != null)
                    {
                        Physics.IgnoreCollision(first, second, true);
                    }
                }
            }
        }

        /// <summary>
        /// The root always gets 55% of the force and torque as a velocity change; with no connected
        /// bodies it is just woken. Each connected body gets 62% to 95% of the force plus a small
        /// random part, with upward speed capped at 0.02.
        /// </summary>
        private static void ApplyConnectedImpulse(Rigidbody rootBody, List<Rigidbody> connectedBodies, Vector3 force, Vector3 torque)
        {
            // VelocityChange ignores mass, so the lighter root in connected mode does not move
            // faster because of its lower mass.
            rootBody.AddForce(force * 0.55f, ForceMode.VelocityChange);
            rootBody.AddTorque(torque * 0.55f, ForceMode.VelocityChange);
            ClampBodyVelocity(rootBody);

            if (connectedBodies == null || connectedBodies.Count == 0)
            {
                rootBody.WakeUp();
                return;
            }

            for (int i = 0; i < connectedBodies.Count; i++)
            {
                Rigidbody body = connectedBodies[i];
                if (body == null)
                {
                    continue;
                }

                Vector3 bodyForce = force * Random.Range(0.62f, 0.95f) + Random.insideUnitSphere * 0.035f;
                bodyForce.y = Mathf.Min(bodyForce.y, 0.02f);
                body.AddForce(bodyForce, ForceMode.VelocityChange);
                body.AddTorque((torque + Random.insideUnitSphere * 0.18f) * Random.Range(0.7f, 1.05f), ForceMode.VelocityChange);
                ClampBodyVelocity(body);
                body.WakeUp();
            }
        }

        /// <summary>
        /// Caps linear speed at 1.65 and angular speed at 2.6 right after the impulses, on top of
        /// maxAngularVelocity.
        /// </summary>
        private static void ClampBodyVelocity(Rigidbody body)
        {
            if (body == null)
            {
                return;
            }

            body.linearVelocity = Vector3.ClampMagnitude(body.linearVelocity, 1.65f);
            body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity, 2.6f);
        }

        /// <summary>
        /// Every collider of the piece gets a relay pointed at the same settler, which lets hits on
        /// any child collider reach it; an existing relay is reused.
        /// </summary>
        private static void AttachCollisionRelays(List<Collider> colliders, DismemberedBodyPartSettler settler)
        {
            if (settler == null)
            {
                return;
            }

            for (int i = 0; i < colliders.Count; i++)
            {
                Collider collider = colliders[i];
                if (collider == null)
                {
                    continue;
                }

                DismemberedBodyPartCollisionRelay relay = collider.GetComponent<DismemberedBodyPartCollisionRelay>();
                if (relay == null)
                {
                    relay = collider.gameObject.AddComponent<DismemberedBodyPartCollisionRelay>();
                }

                relay.Initialize(settler);
            }
        }

        /// <summary>
        /// Box centre and size come from the mesh's local bounds on the collider's own object, so
        /// its transform scale applies as usual; each axis is at least 0.05 so flat meshes still
        /// collide.
        /// </summary>
        private void AddColliders(GameObject pieceRoot, List<Collider> colliders)
        {
            MeshFilter[] meshFilters = pieceRoot.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < meshFilters.Length; i++)
            {
                MeshFilter filter = meshFilters[i];
                if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0)
                {
                    continue;
                }

                if (addPartBoxColliders)
                {
                    BoxCollider box = filter.gameObject.AddComponent<BoxCollider>();
                    Bounds bounds = filter.sharedMesh.bounds;
                    box.center = bounds.center;
                    box.size = new Vector3(
                        Mathf.Max(0.05f, bounds.size.x),
                        Mathf.Max(0.05f, bounds.size.y),
                        Mathf.Max(0.05f, bounds.size.z));
                    colliders.Add(box);
                }

                // Any exception while adding the convex collider is caught and ignored, so a mesh
                // that fails here still keeps its box.
                if (addConvexMeshColliders)
                {
                    try
                    {
                        MeshCollider meshCollider = filter.gameObject.AddComponent<MeshCollider>();
                        meshCollider.sharedMesh = filter.sharedMesh;
                        meshCollider.convex = true;
                        colliders.Add(meshCollider);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Each axis is at least 0.08; the bounds are in the piece root's local space because the
        /// box sits on the root.
        /// </summary>
        private void AddFallbackBoxCollider(GameObject pieceRoot, Vector3 bodySize, List<Collider> colliders)
        {
            BoxCollider fallback = pieceRoot.AddComponent<BoxCollider>();
            Bounds bounds = CalculateLocalRendererBounds(pieceRoot.transform, bodySize);
            fallback.center = bounds.center;
            fallback.size = new Vector3(
                Mathf.Max(0.08f, bounds.size.x),
                Mathf.Max(0.08f, bounds.size.y),
                Mathf.Max(0.08f, bounds.size.z));
            colliders.Add(fallback);
        }

        /// <summary>
        /// Converts the eight corners of each renderer's world bounds into root space and encloses
        /// them. With no renderers it returns a box of fallbackSize lifted by half its height, so
        /// bodySize (0.6, 1.8, 0.6) gives a centre of (0, 0.9, 0).
        /// </summary>
        private static Bounds CalculateLocalRendererBounds(Transform root, Vector3 fallbackSize)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return new Bounds(Vector3.up * Mathf.Max(0.1f, fallbackSize.y * 0.5f), fallbackSize);
            }

            // Starting from the first centre with zero size keeps the origin out of the result
            // unless a renderer covers it.
            Bounds localBounds = new Bounds(root.InverseTransformPoint(renderers[0].bounds.center), Vector3.zero);
            for (int i = 0; i < renderers.Length; i++)
            {
                Bounds bounds = renderers[i].bounds;
                Vector3 min = bounds.min;
                Vector3 max = bounds.max;
                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        for (int z = 0; z < 2; z++)
                        {
                            Vector3 world = new Vector3(
                                x == 0 ? min.x : max.x,
                                y == 0 ? min.y : max.y,
                                z == 0 ? min.z : max.z);
                            localBounds.Encapsulate(root.InverseTransformPoint(world));
                        }
                    }
                }
            }

            return localBounds;
        }

        /// <summary>
        /// The caller must pass a non-empty list, because the first element seeds the bounds.
        /// </summary>
        private static Bounds GetRendererGroupBounds(List<Renderer> renderers)
        {
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Count; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            return bounds;
        }

        /// <summary>
        /// The root copies the enemy's position and rotation with unit scale, so the child copies
        /// keep their world pose when parented with world position kept.
        /// </summary>
        private static GameObject CreatePieceRoot(string pieceName, Transform enemyRoot)
        {
            GameObject pieceRoot = new GameObject(pieceName);
            pieceRoot.transform.SetPositionAndRotation(enemyRoot.position, enemyRoot.rotation);
            pieceRoot.transform.localScale = Vector3.one;
            RuntimeHierarchy.ParentToRoot(pieceRoot, RuntimeRootName);
            return pieceRoot;
        }

        private static void SetSourceRenderersEnabled(List<Renderer> renderers, bool enabled)
        {
            for (int i = 0; i < renderers.Count; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = enabled;
                }
            }
        }

        /// <summary>
        /// The away direction comes from splitAxis flattened onto the ground, then from the
        /// attacker-to-enemy vector, then enemy forward, then world forward; it ends normalized.
        /// The default mode pushes the two halves straight apart along the enemy's right axis.
        /// </summary>
        private static void GetSplitDirections(
            PreparedDemonSplitMode splitMode,
            Transform enemyRoot,
            Transform attacker,
            Vector3 splitAxis,
            out Vector3 firstDirection,
            out Vector3 secondDirection)
        {
            // Guards against a zero right axis by falling back to world right.
            Vector3 right = enemyRoot.right.sqrMagnitude > 0.001f ? enemyRoot.right : Vector3.right;
            Vector3 awayFromAttacker = Vector3.ProjectOnPlane(splitAxis, Vector3.up);
            if (awayFromAttacker.sqrMagnitude <= 0.001f)
            {
                awayFromAttacker = attacker != null ? Vector3.ProjectOnPlane(enemyRoot.position - attacker.position, Vector3.up) : enemyRoot.forward;
            }

            if (awayFromAttacker.sqrMagnitude <= 0.001f)
            {
                awayFromAttacker = Vector3.forward;
            }

            awayFromAttacker.Normalize();
            switch (splitMode)
            {
                case PreparedDemonSplitMode.HorizontalLowerUpper:
                    // Horizontal mode sends the first group back towards the attacker and the
                    // second away with a slight lift.
                    firstDirection = -awayFromAttacker;
                    secondDirection = awayFromAttacker + Vector3.up * 0.22f;
                    break;
                case PreparedDemonSplitMode.DiagonalRightLeft:
                    firstDirection = right + awayFromAttacker * 0.25f + Vector3.up * 0.18f;
                    secondDirection = -right - awayFromAttacker * 0.18f;
                    break;
                default:
                    firstDirection = -right;
                    secondDirection = right;
                    break;
            }
        }

        /// <summary>
        /// Example: attacker straight behind along world Z and a right hand with enemy right (1, 0,
        /// 0) gives (0.55, 0.12, 1) before normalizing, so the hand flies mostly away and partly to
        /// its own side.
        /// </summary>
        private static Vector3 GetDetachDirection(Transform enemyRoot, Transform attacker, string partKey)
        {
            Vector3 awayFromAttacker = attacker != null ? Vector3.ProjectOnPlane(enemyRoot.position - attacker.position, Vector3.up) : Vector3.zero;
            if (awayFromAttacker.sqrMagnitude <= 0.001f)
            {
                // A missing attacker or one standing at the enemy's position falls back to the
                // hand's own side.
                awayFromAttacker = partKey == RightHand ? enemyRoot.right : -enemyRoot.right;
            }

            Vector3 sideBias = partKey == RightHand ? enemyRoot.right : -enemyRoot.right;
            return (awayFromAttacker.normalized + sideBias * 0.55f + Vector3.up * 0.12f).normalized;
        }

        /// <summary>
        /// Returns a new two-element array on each call, so the caller may swap its entries in
        /// place.
        /// </summary>
        private static string[] GetHandDetachPriority(Transform enemyRoot, Transform attacker, PlayerAttackKind attackKind)
        {
            Vector3 toAttacker = attacker != null ? Vector3.ProjectOnPlane(attacker.position - enemyRoot.position, Vector3.up) : Vector3.zero;
            // An attacker on or to the right of the enemy's right side puts the right hand first,
            // whatever the attack kind.
            if (attacker != null && Vector3.Dot(toAttacker, enemyRoot.right) >= 0f)
            {
                return new[] { RightHand, LeftHand };
            }

            // Reached only when the attacker is to the left or missing; a right-to-left horizontal
            // attack then puts the left hand first.
            if (attackKind == PlayerAttackKind.HorizontalRightToLeft)
            {
                return new[] { LeftHand, RightHand };
            }

            return new[] { RightHand, LeftHand };
        }

        /// <summary>
        /// Horizontal mode takes only the two body keys; diagonal mode takes the heads, the upper
        /// bodies and the right hand; the default takes every key starting with left.
        /// </summary>
        private static bool BelongsToFirstGroup(string partKey, PreparedDemonSplitMode splitMode)
        {
            switch (splitMode)
            {
                case PreparedDemonSplitMode.HorizontalLowerUpper:
                    return partKey == LeftBody || partKey == RightBody;
                case PreparedDemonSplitMode.DiagonalRightLeft:
                    return partKey == LeftHead || partKey == LeftUpBody || partKey == RightHand || partKey == RightHead || partKey == RightUpBody;
                default:
                    return partKey.StartsWith("left");
            }
        }

        /// <summary>
        /// Diagonal mode takes the other five keys, so each of the ten keys falls in exactly one
        /// group; horizontal mode takes everything that is not a body key.
        /// </summary>
        private static bool BelongsToSecondGroup(string partKey, PreparedDemonSplitMode splitMode)
        {
            switch (splitMode)
            {
                case PreparedDemonSplitMode.HorizontalLowerUpper:
                    return partKey != LeftBody && partKey != RightBody;
                case PreparedDemonSplitMode.DiagonalRightLeft:
                    return partKey == RightBody || partKey == RightDownBody || partKey == LeftHand || partKey == LeftDownBody || partKey == LeftBody;
                default:
                    return partKey.StartsWith("right");
            }
        }

        /// <summary>
        /// These names are given to the new piece root GameObjects.
        /// </summary>
        private static string GetFirstGroupName(PreparedDemonSplitMode splitMode)
        {
            switch (splitMode)
            {
                case PreparedDemonSplitMode.HorizontalLowerUpper:
                    return "Demon_LowerPreparedHalf";
                case PreparedDemonSplitMode.DiagonalRightLeft:
                    return "Demon_DiagonalUpperPreparedHalf";
                default:
                    return "Demon_LeftPreparedHalf";
            }
        }

        private static string GetSecondGroupName(PreparedDemonSplitMode splitMode)
        {
            switch (splitMode)
            {
                case PreparedDemonSplitMode.HorizontalLowerUpper:
                    return "Demon_UpperPreparedHalf";
                case PreparedDemonSplitMode.DiagonalRightLeft:
                    return "Demon_DiagonalLowerPreparedHalf";
                default:
                    return "Demon_RightPreparedHalf";
            }
        }

        /// <summary>
        /// Walks up from the renderer and returns the first name that resolves, including the
        /// visual root's own name. If the renderer is not under the visual root, the walk goes on
        /// to the scene root.
        /// </summary>
        private static string ResolvePartKey(Transform source, Transform visualRoot)
        {
            for (Transform current = source; current != null; current = current.parent)
            {
                string alias = ResolvePartAlias(current.name);
                if (alias != null)
                {
                    return alias;
                }

                if (current == visualRoot)
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Normalizes the raw name first, then accepts either an exact part key or one of the fixed
        /// node names; anything else, including an empty or whitespace name, returns null.
        /// </summary>
        public static string ResolvePartAlias(string rawName)
        {
            string compact = NormalizeName(rawName);
            switch (compact)
            {
                case LeftBody:
                case LeftDownBody:
                case LeftHand:
                case LeftHead:
                case LeftUpBody:
                case RightBody:
                case RightDownBody:
                case RightHand:
                case RightHead:
                case RightUpBody:
                    return compact;
                case "node0": return RightBody;
                case "node0001": return LeftBody;
                case "node0002": return RightHead;
                case "node0003": return LeftHead;
                case "node0004": return LeftHand;
                case "node0005": return RightHand;
                case "node0006": return LeftUpBody;
                case "node0007": return RightUpBody;
                case "node0008": return RightDownBody;
                case "node0009": return LeftDownBody;
                default: return null;
            }
        }

        /// <summary>
        /// Removes the case-sensitive "(Clone)" suffix, lowercases, and keeps only ASCII letters
        /// and digits; "Left_Hand (Clone)" becomes "lefthand".
        /// </summary>
        private static string NormalizeName(string rawName)
        {
            if (string.IsNullOrWhiteSpace(rawName))
            {
                return string.Empty;
            }

            string trimmed = rawName.Replace("(Clone)", string.Empty);
            // The buffer is as long as the trimmed name, and only the filled length is turned into
            // the string.
            char[] chars = new char[trimmed.Length];
            int length = 0;
            for (int i = 0; i < trimmed.Length; i++)
            {
                char value = char.ToLowerInvariant(trimmed[i]);
                if ((value >= 'a' && value <= 'z') || (value >= '0' && value <= '9'))
                {
                    chars[length++] = value;
                }
            }

            return new string(chars, 0, length);
        }

        /// <summary>
        /// Only the first PlayerHealth found is used; every collider on it and its children,
        /// inactive ones included, stops colliding with this piece collider.
        /// </summary>
        private static void IgnorePlayerCollisions(Collider pieceCollider)
        {
            if (pieceCollider == null)
            {
                return;
            }

            PlayerHealth player = FindFirstObjectByType<PlayerHealth>();
            if (player == null)
            {
                return;
            }

            Collider[] playerColliders = player.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < playerColliders.Length; i++)
            {
                Collider playerCollider = playerColliders[i];
                if (playerCollider != null)
                {
                    Physics.IgnoreCollision(pieceCollider, playerCollider, true);
                }
            }
        }
    }
}
