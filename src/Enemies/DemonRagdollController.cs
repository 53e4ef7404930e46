/*
 * Turns the demon's existing bone hierarchy into a physics ragdoll at runtime. Each bone found by
 * name gets a Rigidbody and a collider, a share of the total mass, and a CharacterJoint to its
 * parent bone. Awake builds the ragdoll and leaves it kinematic. EnableRagdoll switches off the
 * Animator and CharacterController, turns physics on and kicks the hip. While the ragdoll is live,
 * FixedUpdate caps its speeds and a coroutine strips upward velocity; a second timer can later
 * freeze the body kinematic. ConfigureCutPlaneFilter discards the current build, so the next build
 * keeps only bones on one side of a plane.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DorviNix.Player;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Строит plausible ragdoll по существующему риг-иерархии демона и не требует внешних контроллеров.
    /// </summary>
    public sealed class DemonRagdollController : MonoBehaviour
    {
        /// <summary>
        /// Describes one bone. ParentName picks the body it is jointed to, EndBoneName is the bone
        /// whose position sets the capsule's length and direction, and FallbackLength sizes spheres
        /// and any capsule whose end bone is missing.
        /// </summary>
        private readonly struct BoneSpec
        {
            public readonly string BoneName;
            public readonly string ParentName;
            public readonly string EndBoneName;
            public readonly ColliderKind ColliderKind;
            /// <summary>
            /// A relative weight, not kilograms: the real mass is totalMass times this weight
            /// divided by the sum of weights of the bones actually included.
            /// </summary>
            public readonly float MassWeight;
            /// <summary>
            /// For capsules the radius is the bone-to-end length times this value, clamped to
            /// 0.025..0.18; for spheres it is FallbackLength times this value, with a minimum of
            /// 0.035.
            /// </summary>
            public readonly float RadiusScale;
            public readonly float FallbackLength;

            public BoneSpec(
                string boneName,
                string parentName,
                string endBoneName,
                ColliderKind colliderKind,
                float massWeight,
                float radiusScale,
                float fallbackLength)
            {
                BoneName = boneName;
                ParentName = parentName;
                EndBoneName = endBoneName;
                ColliderKind = colliderKind;
                MassWeight = massWeight;
                RadiusScale = radiusScale;
                FallbackLength = fallbackLength;
            }
        }

        /// <summary>
        /// One entry per bone that was found and passed the cut-plane filter. Collider may be a
        /// collider that was already on the bone rather than one created here.
        /// </summary>
        private sealed class RagdollPart
        {
            public Rigidbody Body;
            public Collider Collider;
            public float MassWeight;
        }

        private enum ColliderKind
        {
            Capsule,
            Sphere
        }

        /// <summary>
        /// The hip comes first, so when it is found parts[0] is the hip, which the hip lookups fall
        /// back to. The weights sum to 23.15 when every bone is present.
        /// </summary>
        private static readonly BoneSpec[] BoneSpecs =
        {
            new BoneSpec("CC_Base_Hip", null, "CC_Base_Waist", ColliderKind.Capsule, 3.2f, 0.34f, 0.28f),
            new BoneSpec("CC_Base_Waist", "CC_Base_Hip", "CC_Base_Spine01", ColliderKind.Capsule, 2.4f, 0.34f, 0.25f),
            new BoneSpec("CC_Base_Spine01", "CC_Base_Waist", "CC_Base_Spine02", ColliderKind.Capsule, 2.6f, 0.36f, 0.28f),
            new BoneSpec("CC_Base_Spine02", "CC_Base_Spine01", "CC_Base_NeckTwist01", ColliderKind.Capsule, 2.4f, 0.34f, 0.25f),
            new BoneSpec("CC_Base_Head", "CC_Base_Spine02", null, ColliderKind.Sphere, 1.35f, 0.18f, 0.22f),

            new BoneSpec("CC_Base_L_Upperarm", "CC_Base_Spine02", "CC_Base_L_Forearm", ColliderKind.Capsule, 1.05f, 0.26f, 0.28f),
            new BoneSpec("CC_Base_L_Forearm", "CC_Base_L_Upperarm", "CC_Base_L_Hand", ColliderKind.Capsule, 0.85f, 0.24f, 0.26f),
            new BoneSpec("CC_Base_L_Hand", "CC_Base_L_Forearm", null, ColliderKind.Sphere, 0.35f, 0.095f, 0.12f),
            new BoneSpec("CC_Base_R_Upperarm", "CC_Base_Spine02", "CC_Base_R_Forearm", ColliderKind.Capsule, 1.05f, 0.26f, 0.28f),
            new BoneSpec("CC_Base_R_Forearm", "CC_Base_R_Upperarm", "CC_Base_R_Hand", ColliderKind.Capsule, 0.85f, 0.24f, 0.26f),
            new BoneSpec("CC_Base_R_Hand", "CC_Base_R_Forearm", null, ColliderKind.Sphere, 0.35f, 0.095f, 0.12f),

            new BoneSpec("CC_Base_L_Thigh", "CC_Base_Hip", "CC_Base_L_Calf", ColliderKind.Capsule, 1.6f, 0.3f, 0.38f),
            new BoneSpec("CC_Base_L_Calf", "CC_Base_L_Thigh", "CC_Base_L_Foot", ColliderKind.Capsule, 1.2f, 0.26f, 0.34f),
            new BoneSpec("CC_Base_L_Foot", "CC_Base_L_Calf", "CC_Base_L_ToeBase", ColliderKind.Capsule, 0.55f, 0.22f, 0.18f),
            new BoneSpec("CC_Base_R_Thigh", "CC_Base_Hip", "CC_Base_R_Calf", ColliderKind.Capsule, 1.6f, 0.3f, 0.38f),
            new BoneSpec("CC_Base_R_Calf", "CC_Base_R_Thigh", "CC_Base_R_Foot", ColliderKind.Capsule, 1.2f, 0.26f, 0.34f),
            new BoneSpec("CC_Base_R_Foot", "CC_Base_R_Calf", "CC_Base_R_ToeBase", ColliderKind.Capsule, 0.55f, 0.22f, 0.18f)
        };

        [Header("Ссылки")]
        [SerializeField]
        [Tooltip("Визуальный корень с ригом демона.")]
        private Transform visualRoot;

        [SerializeField]
        [Tooltip("Animator демона, который отключается при ragdoll-смерти.")]
        private Animator animator;

        [SerializeField]
        [Tooltip("CharacterController демона, который отключается при ragdoll-смерти.")]
        private CharacterController characterController;

        [Header("Физика")]
        [SerializeField]
        [Min(1f)]
        [Tooltip("Суммарная масса ragdoll-тела.")]
        private float totalMass = 34f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Линейное торможение костей ragdoll.")]
        private float linearDamping = 0.55f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Угловое торможение костей ragdoll.")]
        private float angularDamping = 0.85f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Множитель импульса смерти на таз.")]
        private float deathImpulseMultiplier = 0.38f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Множитель вертикального импульса смерти на таз.")]
        private float deathUpImpulseMultiplier = 0.08f;

        [SerializeField]
        [Tooltip("Отключить столкновение ragdoll с Галахадом, чтобы трупы не блокировали игрока.")]
        private bool ignorePlayerCollision = true;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Сколько секунд после смерти принудительно гасить скорость ragdoll вверх.")]
        private float suppressUpwardVelocityDuration = 0.65f;

        [SerializeField]
        [Tooltip("После короткой физической смерти замораживать ragdoll, чтобы трупы не получали новые импульсы от ударов рядом.")]
        private bool freezeRagdollAfterDeath = true;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Через сколько секунд после смерти ragdoll становится кинематическим и перестаёт сталкиваться.")]
        private float freezeRagdollDelay = 1.35f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Ограничение скорости ragdoll, чтобы тело не улетало слишком резко.")]
        private float maxLinearSpeed = 2f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Ограничение скорости падения ragdoll для стабильного контакта с землей.")]
        private float maxFallSpeed = 3.2f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Ограничение угловой скорости ragdoll.")]
        private float maxAngularSpeed = 4f;

        /// <summary>
        /// Holds only the bones found by the last build, so its count can be lower than
        /// BoneSpecs.Length when bones are missing or cut away.
        /// </summary>
        private readonly List<RagdollPart> parts = new List<RagdollPart>(20);
        /// <summary>
        /// Keyed by the spec's bone name. It resolves joint parents during the build and the hip
        /// for impulses.
        /// </summary>
        private readonly Dictionary<string, Rigidbody> bodiesByBone = new Dictionary<string, Rigidbody>();

        /// <summary>
        /// Set at the start of a build even if no bone matches. An empty rig therefore stays empty
        /// until ConfigureCutPlaneFilter clears this flag.
        /// </summary>
        private bool built;
        /// <summary>
        /// True while the bodies are simulated. FreezeRagdoll clears it as well as
        /// SetRagdollActive(false).
        /// </summary>
        private bool active;
        /// <summary>
        /// Once set, FixedUpdate stops clamping and AddRootImpulse is ignored. Only
        /// SetRagdollActive(true) clears it.
        /// </summary>
        private bool frozen;
        private Coroutine suppressUpwardVelocityRoutine;
        private Coroutine freezeRagdollRoutine;
        /// <summary>
        /// The cut-plane fields are read only inside BuildIfNeeded, so a change affects only the
        /// next build.
        /// </summary>
        private bool useCutPlaneFilter;
        private Vector3 cutPlaneCenter;
        private Vector3 cutPlaneNormal = Vector3.right;
        private float cutPlaneSideSign = 1f;
        private float cutPlanePadding = 0.08f;

        /// <summary>
        /// References are resolved first so the build searches the right root. The bodies are then
        /// made kinematic with colliders off, so the animated rig is not disturbed by physics until
        /// death.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            BuildIfNeeded();
            SetRagdollActive(false);
        }

        private void FixedUpdate()
        {
            // Caps speeds on every physics step between enabling and freezing.
            if (active && !frozen)
            {
                ClampRagdollMotion();
            }
        }

        /// <summary>
        /// Returns false only when no bone could be found. It still returns true when the hip is
        /// missing, in which case no kick is applied. It can be called again after a freeze to
        /// restart the simulation.
        /// </summary>
        public bool EnableRagdoll(Transform attacker, float impulse, float upImpulse)
        {
            ResolveReferences();
            BuildIfNeeded();
            if (parts.Count == 0)
            {
                return false;
            }

            if (animator != null)
            {
                // The Animator must stop, or it would keep writing bone poses over the simulated
                // ones.
                animator.enabled = false;
            }

            if (characterController != null)
            {
                characterController.enabled = false;
            }

            SetRagdollActive(true);
            frozen = false;
            ResetRagdollVelocities();
            // Must follow SetRagdollActive(true), because IgnorePlayerCollisions returns early
            // unless the ragdoll is active.
            IgnorePlayerCollisions();

            Rigidbody hip = FindBody("CC_Base_Hip") ?? parts[0].Body;
            if (hip == null)
            {
                return true;
            }

            // The push is horizontal, pointing from the attacker toward the demon. Without an
            // attacker the body falls backward.
            Vector3 away = attacker != null ? Vector3.ProjectOnPlane(transform.position - attacker.position, Vector3.up) : -transform.forward;
            // An attacker at the same horizontal spot gives a near-zero vector that cannot be
            // normalised, so backward is used instead.
            if (away.sqrMagnitude <= 0.001f)
            {
                away = -transform.forward;
            }

            // The kick is applied downward and is kept within 0.05..0.35. For
            // example, impulse 2 and upImpulse 5 with the default multiplier 0.08 give 2*0.08 +
            // 5*0.08*0.1 = 0.16 + 0.04 = 0.2.
            float downKick = Mathf.Min(0.35f, Mathf.Max(0.05f, impulse * 0.08f + upImpulse * deathUpImpulseMultiplier * 0.1f));
            // With impulse 2 and the default multiplier 0.38, the horizontal part is 0.76 and the
            // down part is 0.2. The magnitude is about 0.786, so the next line clamps it to 0.75.
            Vector3 force = away.normalized * (impulse * deathImpulseMultiplier) + Vector3.down * downKick;
            hip.AddForce(Vector3.ClampMagnitude(force, 0.75f), ForceMode.Impulse);
            // Adds a random spin of magnitude max(0.12, impulse*0.18), capped at 0.65. An impulse
            // of 2 gives 0.36.
            hip.AddTorque(Vector3.ClampMagnitude(UnityEngine.Random.insideUnitSphere * Mathf.Max(0.12f, impulse * 0.18f), 0.65f), ForceMode.Impulse);
            ClampUpwardVelocity();
            ClampRagdollMotion();
            // Restarting both timers means the upward suppression and the freeze countdown are
            // measured from this kick.
            StartSuppressingUpwardVelocity();
            StartFreezeRagdollTimer();
            return true;
        }

        /// <summary>
        /// The existing build is made kinematic before its lists are cleared. The Rigidbodies,
        /// colliders and joints stay on the bones, and the next build reuses them through
        /// GetComponent. Bones excluded by the new plane keep those components, but in the
        /// kinematic, collider-off state left here.
        /// </summary>
        public void ConfigureCutPlaneFilter(Vector3 center, Vector3 normal, float sideSign, float padding)
        {
            if (built)
            {
                StopFreezeRagdollTimer();
                SetRagdollActive(false);
                parts.Clear();
                bodiesByBone.Clear();
                built = false;
            }

            // A zero normal turns the filter off, and every bone is included again.
            useCutPlaneFilter = normal.sqrMagnitude > 0.001f;
            cutPlaneCenter = center;
            cutPlaneNormal = useCutPlaneFilter ? normal.normalized : Vector3.right;
            // Only the sign matters, and zero counts as the positive side.
            cutPlaneSideSign = sideSign >= 0f ? 1f : -1f;
            cutPlanePadding = Mathf.Max(0f, padding);
        }

        /// <summary>
        /// Extra hits on an already enabled ragdoll. They do nothing before EnableRagdoll, because
        /// the hip is still kinematic, and nothing after a freeze.
        /// </summary>
        public void AddRootImpulse(Vector3 force, Vector3 torque)
        {
            if (frozen)
            {
                return;
            }

            Rigidbody hip = FindBody("CC_Base_Hip") ?? (parts.Count > 0 ? parts[0].Body : null);
            if (hip == null || hip.isKinematic)
            {
                return;
            }

            // Any upward part of the push is dropped, so hits can slide or topple the body but
            // never lift it.
            if (force.y > 0f)
            {
                force.y = 0f;
            }

            hip.AddForce(force, ForceMode.Impulse);
            hip.AddTorque(torque, ForceMode.Impulse);
            ClampUpwardVelocity();
            ClampRagdollMotion();
            // Every hit restarts both timers, so repeated hits postpone the freeze.
            StartSuppressingUpwardVelocity();
            StartFreezeRagdollTimer();
        }

        /// <summary>
        /// A negative delay becomes 0, which freezes the ragdoll as soon as the timer next starts.
        /// Turning the freeze off cancels a pending freeze but does not thaw a frozen body.
        /// </summary>
        public void ConfigureFreezeAfterDeath(bool enabled, float delay)
        {
            freezeRagdollAfterDeath = enabled;
            freezeRagdollDelay = Mathf.Max(0f, delay);
            if (!freezeRagdollAfterDeath)
            {
                StopFreezeRagdollTimer();
            }
        }

        /// <summary>
        /// Fills only the fields left empty in the inspector. The visual root defaults to the first
        /// Animator's transform, inactive ones included, or to this object.
        /// </summary>
        private void ResolveReferences()
        {
            if (visualRoot == null)
            {
                Animator foundAnimator = GetComponentInChildren<Animator>(true);
                visualRoot = foundAnimator != null ? foundAnimator.transform : transform;
            }

            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>(true);
            }

            if (characterController == null)
            {
                characterController = GetComponent<CharacterController>();
            }
        }

        private void BuildIfNeeded()
        {
            if (built)
            {
                return;
            }

            built = true;
            parts.Clear();
            bodiesByBone.Clear();

            float totalWeight = 0f;
            for (int i = 0; i < BoneSpecs.Length; i++)
            {
                BoneSpec spec = BoneSpecs[i];
                // A missing bone is skipped without error, and specs under it are still searched
                // by their own names.
                Transform bone = FindChildRecursive(visualRoot != null ? visualRoot : transform, spec.BoneName);
                if (bone == null || !ShouldIncludeBoneInRagdoll(bone))
                {
                    continue;
                }

                // An existing Rigidbody is reused, but its settings are overwritten by EnsureBody
                // on every build.
                Rigidbody body = EnsureBody(bone);
                Collider collider = EnsureCollider(bone, spec);

                parts.Add(new RagdollPart
                {
                    Body = body,
                    Collider = collider,
                    MassWeight = spec.MassWeight
                });
                bodiesByBone[spec.BoneName] = body;
                totalWeight += spec.MassWeight;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                RagdollPart part = parts[i];
                // With every bone present and the default 34 kg, the hip gets 34*3.2/23.15, about
                // 4.70 kg, and each hand gets about 0.51 kg.
                part.Body.mass = totalWeight <= 0f ? totalMass / parts.Count : totalMass * (part.MassWeight / totalWeight);
            }

            // Joints are made in a second pass so that every parent body already exists. A bone
            // whose parent was filtered out gets no joint, loses one an earlier build gave it, and
            // moves on its own.
            for (int i = 0; i < BoneSpecs.Length; i++)
            {
                BoneSpec spec = BoneSpecs[i];
                if (string.IsNullOrWhiteSpace(spec.ParentName) ||
                    !bodiesByBone.TryGetValue(spec.BoneName, out Rigidbody body) ||
                    !bodiesByBone.TryGetValue(spec.ParentName, out Rigidbody parentBody))
                {
                    if (bodiesByBone.TryGetValue(spec.BoneName, out Rigidbody orphan) && orphan.TryGetComponent(out CharacterJoint staleJoint))
                    {
                        Destroy(staleJoint);
                    }

                    continue;
                }

                // A joint left from an earlier build is reused and reconfigured rather than
                // duplicated.
                CharacterJoint joint = body.GetComponent<CharacterJoint>();
                if (joint == null)
                {
                    joint = body.gameObject.AddComponent<CharacterJoint>();
                }

                ConfigureJoint(joint, parentBody);
            }
        }

        /// <summary>
        /// Keeps a bone when its signed distance from the plane, on the chosen side, is at least
        /// -padding. With normal right, side +1 and padding 0.08, a bone 0.05 to the left scores
        /// -0.05 and is kept; one 0.1 to the left is dropped.
        /// </summary>
        private bool ShouldIncludeBoneInRagdoll(Transform bone)
        {
            if (!useCutPlaneFilter || bone == null)
            {
                return true;
            }

            return Vector3.Dot(bone.position - cutPlaneCenter, cutPlaneNormal) * cutPlaneSideSign >= -cutPlanePadding;
        }

        /// <summary>
        /// Interpolation smooths rendering between physics steps. The solver iteration counts and
        /// depenetration cap make joint chains settle steadily instead of jittering apart.
        /// </summary>
        private Rigidbody EnsureBody(Transform bone)
        {
            Rigidbody body = bone.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = bone.gameObject.AddComponent<Rigidbody>();
            }

            body.linearDamping = linearDamping;
            body.angularDamping = angularDamping;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // Floored at 1 so a zero maxAngularSpeed setting cannot stop the bodies from rotating
            // at all.
            body.maxAngularVelocity = Mathf.Max(1f, maxAngularSpeed);
            body.maxDepenetrationVelocity = 2.2f;
            body.solverIterations = 12;
            body.solverVelocityIterations = 6;
            return body;
        }

        private Collider EnsureCollider(Transform bone, BoneSpec spec)
        {
            // A collider already on the bone is returned unchanged, whatever its shape or size.
            Collider existing = bone.GetComponent<Collider>();
            if (existing != null)
            {
                return existing;
            }

            Transform end = !string.IsNullOrWhiteSpace(spec.EndBoneName)
                ? FindChildRecursive(visualRoot != null ? visualRoot : transform, spec.EndBoneName)
                : null;

            if (spec.ColliderKind == ColliderKind.Sphere || end == null)
            {
                SphereCollider sphere = bone.gameObject.AddComponent<SphereCollider>();
                // For example, the head gets max(0.035, 0.22*0.18) = 0.0396, and each hand gets
                // max(0.035, 0.0114) = 0.035.
                sphere.radius = Mathf.Max(0.035f, spec.FallbackLength * spec.RadiusScale);
                return sphere;
            }

            Vector3 worldDirection = end.position - bone.position;
            float length = Mathf.Max(0.035f, worldDirection.magnitude);
            // The capsule axis is the local axis closest to the bone-to-end direction.
            int dominantAxis = GetDominantAxis(bone.InverseTransformDirection(worldDirection.normalized));
            float radius = Mathf.Clamp(length * spec.RadiusScale, 0.025f, 0.18f);

            CapsuleCollider capsule = bone.gameObject.AddComponent<CapsuleCollider>();
            capsule.direction = dominantAxis;
            capsule.radius = radius;
            // The height includes both end caps, so the capsule reaches 0.7 radius past each
            // joint. For example, length 0.4 with scale 0.3 gives radius 0.12 and height
            // max(0.264, 0.568) = 0.568.
            capsule.height = Mathf.Max(radius * 2.2f, length + radius * 1.4f);
            // Centred halfway between the bone and its end bone, converted into the bone's local
            // space.
            capsule.center = bone.InverseTransformPoint((bone.position + end.position) * 0.5f);
            return capsule;
        }

        private static void ConfigureJoint(CharacterJoint joint, Rigidbody connectedBody)
        {
            joint.connectedBody = connectedBody;
            // Collision between the parent and child is turned off, because their overlapping
            // capsules would otherwise push the joint apart.
            joint.enableCollision = false;
            // Projection snaps a child back toward its joint once it drifts more than 0.12 in
            // distance or 18 degrees.
            joint.enableProjection = true;
            joint.projectionDistance = 0.12f;
            joint.projectionAngle = 18f;

            // The limits allow ±35 degrees of twist and 42 degrees of swing on both axes, the same
            // for every bone.
            SoftJointLimit lowTwist = joint.lowTwistLimit;
            lowTwist.limit = -35f;
            joint.lowTwistLimit = lowTwist;

            SoftJointLimit highTwist = joint.highTwistLimit;
            highTwist.limit = 35f;
            joint.highTwistLimit = highTwist;

            SoftJointLimit swing1 = joint.swing1Limit;
            swing1.limit = 42f;
            joint.swing1Limit = swing1;

            SoftJointLimit swing2 = joint.swing2Limit;
            swing2.limit = 42f;
            joint.swing2Limit = swing2;
        }

        /// <summary>
        /// Also turns colliders on or off, so an inactive ragdoll neither collides nor is
        /// simulated.
        /// </summary>
        private void SetRagdollActive(bool value)
        {
            active = value;
            if (value)
            {
                frozen = false;
            }
            for (int i = 0; i < parts.Count; i++)
            {
                RagdollPart part = parts[i];
                if (part.Collider != null)
                {
                    part.Collider.enabled = value;
                }

                if (part.Body != null)
                {
                    // Velocities are cleared while the body is still dynamic, just before it
                    // becomes kinematic.
                    if (!value && !part.Body.isKinematic)
                    {
                        part.Body.linearVelocity = Vector3.zero;
                        part.Body.angularVelocity = Vector3.zero;
                    }

                    part.Body.isKinematic = !value;
                    part.Body.useGravity = value;
                    part.Body.detectCollisions = value;
                }
            }
        }

        /// <summary>
        /// Called after SetRagdollActive(true). Running it earlier would skip every body, because
        /// they would still be kinematic.
        /// </summary>
        private void ResetRagdollVelocities()
        {
            for (int i = 0; i < parts.Count; i++)
            {
                Rigidbody body = parts[i].Body;
                if (body == null || body.isKinematic)
                {
                    continue;
                }

                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Only a positive vertical speed is zeroed; horizontal motion and falling are left
        /// untouched.
        /// </summary>
        private void ClampUpwardVelocity()
        {
            for (int i = 0; i < parts.Count; i++)
            {
                Rigidbody body = parts[i].Body;
                if (body == null || body.isKinematic || body.linearVelocity.y <= 0f)
                {
                    continue;
                }

                Vector3 velocity = body.linearVelocity;
                velocity.y = 0f;
                body.linearVelocity = velocity;
            }
        }

        /// <summary>
        /// The total speed is capped first, then the fall speed. With the defaults the 2 m/s cap
        /// already keeps vertical speed above -2, so the 3.2 fall cap only takes effect when
        /// maxLinearSpeed is 0 or above 3.2.
        /// </summary>
        private void ClampRagdollMotion()
        {
            for (int i = 0; i < parts.Count; i++)
            {
                Rigidbody body = parts[i].Body;
                if (body == null || body.isKinematic)
                {
                    continue;
                }

                if (maxLinearSpeed > 0f)
                {
                    body.linearVelocity = Vector3.ClampMagnitude(body.linearVelocity, maxLinearSpeed);
                }

                if (maxFallSpeed > 0f && body.linearVelocity.y < -maxFallSpeed)
                {
                    Vector3 velocity = body.linearVelocity;
                    velocity.y = -maxFallSpeed;
                    body.linearVelocity = velocity;
                }

                if (maxAngularSpeed > 0f)
                {
                    body.angularVelocity = Vector3.ClampMagnitude(body.angularVelocity, maxAngularSpeed);
                }
            }
        }

        /// <summary>
        /// A running suppression is restarted, so the duration counts from the latest kick or hit.
        /// </summary>
        private void StartSuppressingUpwardVelocity()
        {
            if (suppressUpwardVelocityDuration <= 0f)
            {
                return;
            }

            if (suppressUpwardVelocityRoutine != null)
            {
                StopCoroutine(suppressUpwardVelocityRoutine);
            }

            suppressUpwardVelocityRoutine = StartCoroutine(SuppressUpwardVelocityForDuration());
        }

        private IEnumerator SuppressUpwardVelocityForDuration()
        {
            // Uses scaled time, so slow motion stretches the suppression in real time.
            float endTime = Time.time + suppressUpwardVelocityDuration;
            while (Time.time < endTime)
            {
                ClampUpwardVelocity();
                // Waits for the end of each fixed step, so any upward velocity the solver produced
                // is stripped before the next step.
                yield return new WaitForFixedUpdate();
            }

            suppressUpwardVelocityRoutine = null;
        }

        private void StartFreezeRagdollTimer()
        {
            if (!freezeRagdollAfterDeath)
            {
                return;
            }

            // An earlier countdown is cancelled so that only the newest one can freeze the body.
            StopFreezeRagdollTimer();
            if (freezeRagdollDelay <= 0f)
            {
                FreezeRagdoll();
                return;
            }

            freezeRagdollRoutine = StartCoroutine(FreezeRagdollAfterDelay());
        }

        private void StopFreezeRagdollTimer()
        {
            if (freezeRagdollRoutine == null)
            {
                return;
            }

            StopCoroutine(freezeRagdollRoutine);
            freezeRagdollRoutine = null;
        }

        private IEnumerator FreezeRagdollAfterDelay()
        {
            // WaitForSeconds uses scaled time, like the suppression timer.
            yield return new WaitForSeconds(freezeRagdollDelay);
            freezeRagdollRoutine = null;
            FreezeRagdoll();
        }

        /// <summary>
        /// Does nothing before the ragdoll is enabled or once it is already frozen. Clearing active
        /// stops FixedUpdate clamping, and a later EnableRagdoll can restart the simulation.
        /// </summary>
        private void FreezeRagdoll()
        {
            if (!active || frozen)
            {
                return;
            }

            // The suppression coroutine is stopped because there is nothing left for it to clamp
            // once every body is kinematic.
            if (suppressUpwardVelocityRoutine != null)
            {
                StopCoroutine(suppressUpwardVelocityRoutine);
                suppressUpwardVelocityRoutine = null;
            }

            frozen = true;
            active = false;
            for (int i = 0; i < parts.Count; i++)
            {
                RagdollPart part = parts[i];
                if (part.Body != null)
                {
                    if (!part.Body.isKinematic)
                    {
                        part.Body.linearVelocity = Vector3.zero;
                        part.Body.angularVelocity = Vector3.zero;
                    }

                    part.Body.isKinematic = true;
                    part.Body.useGravity = false;
                    part.Body.detectCollisions = false;
                    // Sleep asks the physics engine to stop simulating the body until something
                    // wakes it.
                    part.Body.Sleep();
                }

                if (part.Collider != null)
                {
                    part.Collider.enabled = false;
                }
            }
        }

        private Rigidbody FindBody(string boneName)
        {
            return bodiesByBone.TryGetValue(boneName, out Rigidbody body) ? body : null;
        }

        /// <summary>
        /// Searches the scene on every enable for the first PlayerHealth and the first
        /// PlayerAttackController. Each ragdoll collider is then set to ignore every collider under
        /// them, so a corpse cannot block the player.
        /// </summary>
        private void IgnorePlayerCollisions()
        {
            if (!active || !ignorePlayerCollision)
            {
                return;
            }

            PlayerHealth player = FindFirstObjectByType<PlayerHealth>();
            PlayerAttackController attackController = FindFirstObjectByType<PlayerAttackController>();
            Collider[] playerColliders = CollectPlayerColliders(player, attackController);
            if (playerColliders.Length == 0)
            {
                return;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                Collider ragdollCollider = parts[i].Collider;
                if (ragdollCollider == null)
                {
                    continue;
                }

                for (int j = 0; j < playerColliders.Length; j++)
                {
                    Collider playerCollider = playerColliders[j];
                    if (playerCollider != null)
                    {
                        Physics.IgnoreCollision(ragdollCollider, playerCollider, true);
                    }
                }
            }
        }

        private static Collider[] CollectPlayerColliders(PlayerHealth player, PlayerAttackController attackController)
        {
            List<Collider> result = new List<Collider>(12);
            // Inactive child colliders are included, so a player collider that switches on later
            // is already ignored.
            AddUniqueColliders(result, player != null ? player.GetComponentsInChildren<Collider>(true) : null);
            AddUniqueColliders(result, attackController != null ? attackController.GetComponentsInChildren<Collider>(true) : null);
            return result.ToArray();
        }

        /// <summary>
        /// Contains is a linear search, which keeps the list free of a collider that is present
        /// under both components.
        /// </summary>
        private static void AddUniqueColliders(List<Collider> target, Collider[] source)
        {
            if (target == null || source == null)
            {
                return;
            }

            for (int i = 0; i < source.Length; i++)
            {
                Collider collider = source[i];
                if (collider != null && !target.Contains(collider))
                {
                    target.Add(collider);
                }
            }
        }

        /// <summary>
        /// Returns 0, 1 or 2 for x, y or z, the same numbering that CapsuleCollider.direction uses.
        /// Ties go to x, then y. For example, (0.1, -0.9, 0.3) gives 1.
        /// </summary>
        private static int GetDominantAxis(Vector3 localDirection)
        {
            Vector3 abs = new Vector3(Mathf.Abs(localDirection.x), Mathf.Abs(localDirection.y), Mathf.Abs(localDirection.z));
            if (abs.x >= abs.y && abs.x >= abs.z)
            {
                return 0;
            }

            return abs.y >= abs.z ? 1 : 2;
        }

        /// <summary>
        /// A depth-first search that checks the root itself first and returns the first match in
        /// child order, so a duplicated bone name resolves to the earliest one.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            if (root == null || string.IsNullOrWhiteSpace(childName))
            {
                return null;
            }

            if (root.name == childName)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildRecursive(root.GetChild(i), childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
