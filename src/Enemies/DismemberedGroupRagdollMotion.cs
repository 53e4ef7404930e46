/*
 * Adds a visual wobble to the child meshes of a severed group, driven by the group's rigidbody
 * motion and its collisions. Initialize, or Awake as a fallback, scales the strength settings and
 * records each child mesh's rest pose and influence. Each LateUpdate turns body velocity plus
 * decaying collision impulses into a target offset and follows that target with a damped spring.
 * It then rewrites each piece's local position and rotation from its rest pose plus the offset.
 * Intermediate vectors are checked for NaN or infinity and reset to zero when they fail.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Визуальный отклик для разрубаемой группы частей без перегиба их иерархии.
    /// </summary>
    public sealed class DismemberedGroupRagdollMotion : MonoBehaviour
    {
        private readonly List<PieceState> pieces = new List<PieceState>(8);
        private Rigidbody body;
        /// <summary>
        /// Current spring offset in world space, capped at positionOffset.
        /// </summary>
        private Vector3 swayOffset;
        private Vector3 swayVelocity;
        /// <summary>
        /// Accumulated collision push, which decays toward zero every frame.
        /// </summary>
        private Vector3 externalImpulse;
        private bool initialized;

        public void Initialize(Rigidbody attachedBody, float strengthMultiplier = 1f)
        {
            body = attachedBody != null ? attachedBody : GetComponent<Rigidbody>();
            // The multiplier is floored at 0.05. It scales the offset cap, the tilt and the
            // collision response, but not stiffness or damping.
            float multiplier = Mathf.Max(0.05f, strengthMultiplier);
            positionOffset *= multiplier;
            rotationDegrees *= multiplier;
            collisionImpulseScale *= multiplier;
            CachePieces();
            initialized = true;
        }

        private void Awake()
        {
            // Fallback for when nothing called Initialize first. It uses the attached rigidbody
            // and a multiplier of 1.
            if (!initialized)
            {
                Initialize(GetComponent<Rigidbody>());
            }
        }

        private void LateUpdate()
        {
            if (pieces.Count == 0)
            {
                return;
            }

            // Sway opposes linear velocity. For example, a velocity of (2, 0, 0) with no spin
            // gives (-0.044, 0, 0), which the default 0.028 cap then cuts to (-0.028, 0, 0).
            Vector3 targetSway = body != null
                ? -body.linearVelocity * 0.022f + body.angularVelocity * 0.006f
                : Vector3.zero;
            // A non-finite target also zeroes the body's velocities, because the target was
            // computed from them.
            if (!IsFinite(targetSway))
            {
                targetSway = Vector3.zero;
                ResetBodyVelocity();
            }

            targetSway = Vector3.ClampMagnitude(targetSway + externalImpulse, positionOffset);
            if (!IsFinite(targetSway))
            {
                targetSway = Vector3.zero;
                externalImpulse = Vector3.zero;
            }

            // A floor on delta time keeps the spring and decay terms non-zero on a zero-length
            // frame.
            float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
            // The spring pulls velocity toward the target by stiffness, damps it exponentially,
            // and then integrates it into the offset.
            swayVelocity += (targetSway - swayOffset) * stiffness * deltaTime;
            swayVelocity *= Mathf.Exp(-damping * deltaTime);
            swayOffset += swayVelocity * deltaTime;
            swayOffset = Vector3.ClampMagnitude(swayOffset, positionOffset);
            if (!IsFinite(swayOffset) || !IsFinite(swayVelocity))
            {
                swayOffset = Vector3.zero;
                swayVelocity = Vector3.zero;
            }

            // Decay that does not depend on frame rate: the impulse shrinks by a factor of e every
            // 1/9 s, about 0.11 s.
            externalImpulse = Vector3.Lerp(
                externalImpulse,
                Vector3.zero,
                1f - Mathf.Exp(-9f * deltaTime));

            // The offset is applied in this transform's local space, so pieces sway relative to
            // the group's own orientation.
            Vector3 localSway = transform.InverseTransformDirection(swayOffset);
            if (!IsFinite(localSway))
            {
                localSway = Vector3.zero;
            }
            for (int i = 0; i < pieces.Count; i++)
            {
                ApplySway(pieces[i], localSway);
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            AddCollisionImpulse(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            AddCollisionImpulse(collision, 0.22f);
        }

        private void CachePieces()
        {
            pieces.Clear();
            MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true);
            Bounds bounds = CalculateLocalBounds(filters);
            // The length of the bounds' extents sets the distance at which a piece gets full
            // influence. It is floored at 0.05.
            float maxDistance = Mathf.Max(0.05f, bounds.extents.magnitude);

            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                // The root itself and filters without a mesh are skipped, so only child meshes
                // move.
                if (filter == null || filter.transform == transform || filter.sharedMesh == null)
                {
                    continue;
                }

                Vector3 localPosition = filter.transform.localPosition;
                // Example: with an extent length of 0.5, a piece 0.25 from the centre gets 0.5
                // here and an influence of 0.725. Pieces at the centre get 0.45, and pieces at or
                // beyond the extent get 1.
                float normalizedDistance = Mathf.Clamp01((localPosition - bounds.center).magnitude / maxDistance);
                // The rest pose is captured here, and ApplySway always writes from it, so offsets
                // never accumulate. A random phase for each piece keeps the pieces out of step.
                pieces.Add(new PieceState
                {
                    Transform = filter.transform,
                    LocalPosition = localPosition,
                    LocalRotation = filter.transform.localRotation,
                    Influence = Mathf.Lerp(0.45f, 1f, normalizedDistance),
                    Phase = Random.Range(0f, Mathf.PI * 2f)
                });
            }
        }

        private void ApplySway(PieceState piece, Vector3 localSway)
        {
            if (piece?.Transform == null)
            {
                return;
            }

            // The wave varies the sway by ±18% at 7.5 rad/s, which is a period of about 0.84 s.
            float wave = 1f + Mathf.Sin(Time.time * 7.5f + piece.Phase) * 0.18f;
            // Capped again because influence and wave together can raise the sway to 1.18 times
            // its input.
            Vector3 appliedSway = Vector3.ClampMagnitude(localSway * piece.Influence * wave, positionOffset);
            piece.Transform.localPosition = piece.LocalPosition + appliedSway;

            // The tilt axis is horizontal and perpendicular to the sway. For a purely vertical or
            // zero sway it falls back to the right axis.
            Vector3 axis = Vector3.Cross(Vector3.up, appliedSway);
            if (axis.sqrMagnitude <= 0.00001f)
            {
                axis = Vector3.right;
            }

            // Tilt grows with the sway relative to the cap. A full-cap sway on a piece with
            // influence 1 tilts it by the whole rotationDegrees, 5.5° by default.
            float angle = Mathf.Clamp(appliedSway.magnitude / Mathf.Max(0.0001f, positionOffset), 0f, 1f)
                          * rotationDegrees
                          * piece.Influence;
            piece.Transform.localRotation = piece.LocalRotation
                                           * Quaternion.AngleAxis(angle, axis.normalized);
        }

        private void AddCollisionImpulse(Collision collision, float multiplier = 1f)
        {
            if (collision == null)
            {
                return;
            }

            // Stay events use 0.22 of the enter strength, so resting contact adds only a light,
            // continuous push.
            Vector3 impulse = collision.relativeVelocity * (collisionImpulseScale * multiplier);
            if (!IsFinite(impulse))
            {
                return;
            }

            // Each single impulse is capped at 1.35 times the offset cap. The sum can grow past
            // that, but LateUpdate caps the target.
            externalImpulse += Vector3.ClampMagnitude(impulse, positionOffset * 1.35f);
        }

        private void ResetBodyVelocity()
        {
            if (body == null || body.isKinematic)
            {
                return;
            }

            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        private static Bounds CalculateLocalBounds(MeshFilter[] filters)
        {
            // A 0.1-unit box at the origin is returned when no filter has a mesh.
            Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 0.1f);
            bool initialized = false;

            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds meshBounds = filter.sharedMesh.bounds;
                // Each mesh box is placed at the child's local position plus its mesh centre,
                // using the mesh's own size.
                Vector3 center = filter.transform.localPosition + meshBounds.center;
                if (!initialized)
                {
                    bounds = new Bounds(center, meshBounds.size);
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(new Bounds(center, meshBounds.size));
                }
            }

            return bounds;
        }

        private static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Caps the sway offset and serves as the reference length for tilt. Initialize scales it.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Сила визуального покачивания связанных частей группы.")]
        private float positionOffset = 0.028f;

        [SerializeField, Min(0f), Tooltip("Максимальный визуальный поворот частей группы.")]
        private float rotationDegrees = 5.5f;

        /// <summary>
        /// How strongly the spring pulls the offset toward its target each second.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Насколько быстро группа догоняет физическое движение.")]
        private float stiffness = 14.0f;

        /// <summary>
        /// Exponential decay rate of the spring velocity. Higher values stop the wobble sooner.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("Затухание покачивания группы.")]
        private float damping = 8.5f;

        [SerializeField, Min(0f), Tooltip("Насколько столкновения с полом дают мягкий отклик группе.")]
        private float collisionImpulseScale = 0.028f;

        /// <summary>
        /// Rest pose of each piece, its influence between 0.45 and 1, and its wave phase.
        /// </summary>
        private sealed class PieceState
        {
            public Transform Transform;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public float Influence;
            public float Phase;
        }
    }
}
