/*
 * Drives a damped spring that trails the attached rigidbody's motion and collision hits, and bends
 * every cached child mesh copy by the spring's offset each frame. Initialize, or Awake as a
 * fallback, scales the strength and copies each usable child mesh along with its rest vertices.
 * LateUpdate builds a target offset from the body's velocities plus the collision impulse, steps
 * the spring, and then rewrites every copy through ApplyWobble. The collision callbacks only add
 * to externalImpulse, which LateUpdate later reads and decays. Non-finite values are reset to zero
 * at each stage so that a NaN cannot reach the vertices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Визуальное желе для рук и обрубков врагов. Не трогает sharedMesh
    /// и не добавляет физических коллайдеров.
    /// </summary>
    public sealed class DismemberedSoftBodyJiggle : MonoBehaviour
    {
        [Header("Мягкость")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Сила визуальной желейности от движения и ударов.")]
        private float wobbleStrength = 0.045f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Как быстро мясо возвращается к исходной форме.")]
        private float stiffness = 24f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Затухание желейного колебания.")]
        private float damping = 10f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Максимальное смещение вершин, чтобы кусок не ломался визуально.")]
        private float maxVertexOffset = 0.055f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Насколько столкновение с полом усиливает дрожание мяса.")]
        private float collisionImpulseScale = 0.018f;

        /// <summary>
        /// One entry per deforming mesh copy; all entries share the same wobbleOffset.
        /// </summary>
        private readonly List<MeshState> meshes = new List<MeshState>(8);

        private Rigidbody body;
        private Vector3 wobbleOffset;
        private Vector3 wobbleVelocity;
        private Vector3 externalImpulse;
        private bool initialized;

        /// <summary>
        /// Each call multiplies the current wobbleStrength again and re-caches the meshes.
        /// </summary>
        public void Initialize(Rigidbody attachedBody, float strengthMultiplier = 1f)
        {
            body = attachedBody != null ? attachedBody : GetComponent<Rigidbody>();
            // The multiplier is floored at 0.05, so a piece keeps some wobble: 0.045 × max(0.05,
            // 2) = 0.09, while a multiplier of 0 gives 0.045 × 0.05 = 0.00225.
            wobbleStrength = Mathf.Max(0f, wobbleStrength * Mathf.Max(0.05f, strengthMultiplier));
            CacheMeshes();
            initialized = true;
        }

        private void Awake()
        {
            // Initialize may already have run by the time Awake fires, and this guard stops a
            // second scaling in that case.
            if (!initialized)
            {
                Initialize(GetComponent<Rigidbody>(), 1f);
            }
        }

        private void OnDestroy()
        {
            // The per-filter mesh copies belong to this piece alone and go with it.
            for (int i = 0; i < meshes.Count; i++)
            {
                Destroy(meshes[i].Mesh);
            }
        }

        private void LateUpdate()
        {
            if (meshes.Count == 0)
            {
                return;
            }

            // The sign is negative so the flesh lags opposite to its motion. For example, falling
            // at (0,-5,0) with a strength of 0.045 gives (0,0.225,0), which the next clamp cuts to
            // 0.055. Spin counts at 18% of the strength.
            Vector3 targetOffset = body != null
                ? -body.linearVelocity * wobbleStrength + body.angularVelocity * (wobbleStrength * 0.18f)
                : Vector3.zero;
            if (!IsFinite(targetOffset))
            {
                targetOffset = Vector3.zero;
                // A non-finite target means the body's velocities were non-finite, so they are
                // zeroed as well.
                if (body != null)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }

            targetOffset = Vector3.ClampMagnitude(targetOffset + externalImpulse, maxVertexOffset);
            if (!IsFinite(targetOffset))
            {
                targetOffset = Vector3.zero;
                externalImpulse = Vector3.zero;
            }

            // Flooring dt keeps the spring stepping even on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // This is a semi-implicit Euler step with exponential damping, so the decay per second
            // does not depend on the frame rate.
            Vector3 springAccel = (targetOffset - wobbleOffset) * stiffness;
            wobbleVelocity += springAccel * dt;
            wobbleVelocity *= Mathf.Exp(-damping * dt);
            wobbleOffset += wobbleVelocity * dt;
            wobbleOffset = Vector3.ClampMagnitude(wobbleOffset, maxVertexOffset);
            if (!IsFinite(wobbleOffset) || !IsFinite(wobbleVelocity))
            {
                wobbleOffset = Vector3.zero;
                wobbleVelocity = Vector3.zero;
            }

            // At 60 fps, 1 − e^(−10/60) ≈ 0.15, so about 15% of the impulse fades each frame.
            externalImpulse = Vector3.Lerp(externalImpulse, Vector3.zero, 1f - Mathf.Exp(-10f * dt));

            for (int i = 0; i < meshes.Count; i++)
            {
                ApplyWobble(meshes[i]);
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            AddCollisionImpulse(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            AddCollisionImpulse(collision, 0.35f);
        }

        private void CacheMeshes()
        {
            meshes.Clear();
            MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                // Missing or empty meshes are skipped, so meshes may stay empty; LateUpdate then
                // returns at once.
                if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount == 0)
                {
                    continue;
                }

                // Reading filter.mesh gives this filter its own instance, which is the copy that
                // OnDestroy destroys.
                Mesh instanceMesh = filter.mesh;
                instanceMesh.MarkDynamic();
                Vector3[] originalVertices = instanceMesh.vertices;
                Bounds bounds = instanceMesh.bounds;
                meshes.Add(new MeshState
                {
                    Mesh = instanceMesh,
                    OriginalVertices = originalVertices,
                    AnimatedVertices = new Vector3[originalVertices.Length],
                    LocalCenter = bounds.center,
                    Radius = Mathf.Max(0.05f, bounds.extents.magnitude)
                });
            }
        }

        private void ApplyWobble(MeshState state)
        {
            if (state.Mesh == null || state.OriginalVertices == null)
            {
                return;
            }

            // The offset is held in world space and converted into this object's local axes.
            Vector3 localOffset = transform.InverseTransformDirection(wobbleOffset);
            if (!IsFinite(localOffset))
            {
                localOffset = Vector3.zero;
            }
            float time = Time.time * 9.5f;
            for (int i = 0; i < state.OriginalVertices.Length; i++)
            {
                Vector3 original = state.OriginalVertices[i];
                // The weight runs from 0.35 at the bounds centre to 1.2 at Radius or beyond, so
                // the outer vertices swing furthest.
                float distance = Mathf.Clamp01((original - state.LocalCenter).magnitude / state.Radius);
                // The ripple adds ±16% that varies with time and with vertex position, so the mesh
                // does not move as one rigid block.
                float ripple = Mathf.Sin(time + original.x * 6.3f + original.y * 4.7f + original.z * 5.1f) * 0.16f;
                Vector3 deformation = localOffset * (0.35f + distance * 0.85f) * (1f + ripple);
                Vector3 animatedVertex = original + Vector3.ClampMagnitude(deformation, maxVertexOffset);
                state.AnimatedVertices[i] = IsFinite(animatedVertex) ? animatedVertex : original;
            }

            state.Mesh.vertices = state.AnimatedVertices;
            // The bounds are recomputed so that culling follows the displaced vertices.
            state.Mesh.RecalculateBounds();
        }

        private void AddCollisionImpulse(Collision collision, float multiplier = 1f)
        {
            if (collision == null)
            {
                return;
            }

            // Continued contact passes 0.35, so resting on the floor adds much less than the first
            // hit.
            Vector3 incomingImpulse = collision.relativeVelocity * (collisionImpulseScale * multiplier);
            if (!IsFinite(incomingImpulse))
            {
                return;
            }

            // Each contact is capped at 1.5× maxVertexOffset, but contacts add up; LateUpdate
            // clamps the sum together with the velocity target.
            externalImpulse += Vector3.ClampMagnitude(incomingImpulse, maxVertexOffset * 1.5f);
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
        /// A reference type, so ApplyWobble fills the cached AnimatedVertices array in place.
        /// </summary>
        private sealed class MeshState
        {
            public Mesh Mesh;
            public Vector3[] OriginalVertices;
            public Vector3[] AnimatedVertices;
            public Vector3 LocalCenter;
            public float Radius;
        }
    }
}
