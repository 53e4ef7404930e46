/*
 * Limits the speeds of a severed part's rigidbodies while it tumbles, freezes it once it has
 * rested on the ground long enough, and can destroy it after a lifetime. Ground contact comes from
 * this object's own collision callbacks and from DismemberedBodyPartCollisionRelay components that
 * call RegisterExternalCollision. Update checks for settling and for the destroy time, and
 * FixedUpdate clamps velocities until the part settles. Initialize collects the bodies and sets
 * the timers. Without it the body list is empty, CanSettle returns true on the first Update, and
 * the component only marks itself settled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorviNix.Enemies
{
    public sealed class DismemberedBodyPartSettler : MonoBehaviour
    {
        [SerializeField, Min(0f), Tooltip("Максимальная скорость, при которой часть можно заморозить на земле.")]
        private float settleLinearSpeed = 0.12f;

        [SerializeField, Min(0f), Tooltip("Максимальная угловая скорость, при которой часть можно заморозить на земле.")]
        private float settleAngularSpeed = 0.50f;

        [SerializeField, Min(0f), Tooltip("Сколько секунд часть должна касаться земли перед заморозкой.")]
        private float groundedGraceDuration = 0.28f;

        [SerializeField, Min(0f), Tooltip("Ограничение скорости, чтобы части не улетали и не пробивали землю.")]
        private float maxLinearSpeed = 2.2f;

        [SerializeField, Min(0f), Tooltip("Ограничение скорости падения для стабильного контакта с землей.")]
        private float maxFallSpeed = 3.2f;

        [SerializeField, Min(0f), Tooltip("Ограничение угловой скорости для более плавного рэгдолла.")]
        private float maxAngularSpeed = 3.2f;

        /// <summary>
        /// Every rigidbody in this hierarchy plus the attached one, without duplicates. Both
        /// clamping and freezing work over this list.
        /// </summary>
        private readonly List<Rigidbody> bodies = new List<Rigidbody>(8);
        private Rigidbody body;
        /// <summary>
        /// Settling is not checked before this time.
        /// </summary>
        private float earliestSettleAt;
        /// <summary>
        /// Zero means this component never destroys the object itself.
        /// </summary>
        private float destroyAt;
        /// <summary>
        /// Starts far in the past so no recent contact is reported before a real one happens.
        /// </summary>
        private float lastGroundContactTime = -999.0f;
        /// <summary>
        /// Negative until the first ground contact, after which it holds the time of that contact.
        /// </summary>
        private float groundedSince = -1.0f;
        private bool settled;

        public void Initialize(Rigidbody attachedBody, float settleDelay, float lifetime)
        {
            body = attachedBody != null ? attachedBody : GetComponent<Rigidbody>();
            CacheBodies();
            // Settling waits at least 0.05 s, even when the delay passed in is zero or negative.
            earliestSettleAt = Time.time + Mathf.Max(0.05f, settleDelay);
            // The lifetime is extended to at least settleDelay + 0.1. For example, a delay of 2
            // and a lifetime of 1 destroy the part 2.1 s from now.
            destroyAt = lifetime > 0.0f ? Time.time + Mathf.Max(settleDelay + 0.1f, lifetime) : 0.0f;
        }

        public void RegisterExternalCollision(Collision collision)
        {
            RegisterGroundContact(collision);
        }

        private void Update()
        {
            if (!settled && Time.time >= earliestSettleAt && CanSettle())
            {
                Settle();
            }

            // This also runs after settling, so a settled part is still removed at destroyAt.
            if (destroyAt > 0.0f && Time.time >= destroyAt)
            {
                Destroy(gameObject);
            }
        }

        private void FixedUpdate()
        {
            ClampBodyMotion();
        }

        private void OnCollisionEnter(Collision collision)
        {
            RegisterGroundContact(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            RegisterGroundContact(collision);
        }

        private void RegisterGroundContact(Collision collision)
        {
            if (collision == null)
            {
                return;
            }

            for (int i = 0; i < collision.contactCount; i++)
            {
                // Only contacts whose normal has a y component of at least 0.35 count as ground,
                // which means surfaces within about 69.5° of level. Steeper walls and undersides
                // are ignored.
                if (collision.GetContact(i).normal.y < 0.35f)
                {
                    continue;
                }

                lastGroundContactTime = Time.time;
                if (groundedSince < 0.0f)
                {
                    groundedSince = Time.time;
                }
                // The first qualifying contact is enough, so the remaining contacts are not
                // checked.
                return;
            }
        }

        private bool CanSettle()
        {
            if (bodies.Count == 0)
            {
                return true;
            }

            // Both conditions must hold: a ground contact within the last 0.18 s, and at least
            // groundedGraceDuration since the first ground contact.
            bool recentGroundContact = Time.time - lastGroundContactTime <= 0.18f;
            bool lingeredOnGround = groundedSince > 0.0f && Time.time - groundedSince >= groundedGraceDuration;
            if (!recentGroundContact || !lingeredOnGround)
            {
                return false;
            }

            // Squared thresholds avoid square roots. With the default 0.12, the linear check
            // compares sqrMagnitude against 0.0144.
            float sqrLinearSpeed = settleLinearSpeed * settleLinearSpeed;
            float sqrAngularSpeed = settleAngularSpeed * settleAngularSpeed;

            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody rigidbody = bodies[i];
                // Kinematic bodies are ignored, so they never block settling.
                if (rigidbody == null || rigidbody.isKinematic)
                {
                    continue;
                }

                if (rigidbody.linearVelocity.sqrMagnitude > sqrLinearSpeed ||
                    rigidbody.angularVelocity.sqrMagnitude > sqrAngularSpeed)
                {
                    return false;
                }
            }

            return true;
        }

        private void ClampBodyMotion()
        {
            if (settled)
            {
                return;
            }

            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody rigidbody = bodies[i];
                if (rigidbody == null || rigidbody.isKinematic)
                {
                    continue;
                }

                // Each cap is skipped when its setting is zero.
                if (maxLinearSpeed > 0.0f)
                {
                    rigidbody.linearVelocity = Vector3.ClampMagnitude(rigidbody.linearVelocity, maxLinearSpeed);
                }

                // Downward speed is capped separately on y only, after the overall clamp.
                if (maxFallSpeed > 0.0f && rigidbody.linearVelocity.y < -maxFallSpeed)
                {
                    Vector3 velocity = rigidbody.linearVelocity;
                    velocity.y = -maxFallSpeed;
                    rigidbody.linearVelocity = velocity;
                }

                if (maxAngularSpeed > 0.0f)
                {
                    rigidbody.angularVelocity = Vector3.ClampMagnitude(rigidbody.angularVelocity, maxAngularSpeed);
                }
            }
        }

        private void Settle()
        {
            settled = true;
            if (bodies.Count == 0)
            {
                return;
            }

            // A single body standing nearly upright is tipped 68° before freezing, so it ends up
            // lying over rather than standing on end. Nearly upright means a dot above 0.72, or
            // its up axis within about 44° of world up.
            if (bodies.Count <= 1 && Vector3.Dot(transform.up, Vector3.up) > 0.72f)
            {
                // The tip axis is forward projected onto the ground plane, or right when forward
                // points almost straight up or down.
                Vector3 fallDirection = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                if (fallDirection.sqrMagnitude <= 0.001f)
                {
                    fallDirection = Vector3.ProjectOnPlane(transform.right, Vector3.up);
                }

                if (fallDirection.sqrMagnitude > 0.001f)
                {
                    transform.rotation = Quaternion.AngleAxis(68.0f, fallDirection.normalized) * transform.rotation;
                }
            }

            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody rigidbody = bodies[i];
                if (rigidbody == null)
                {
                    continue;
                }

                // Zeroed velocities, discrete detection, no interpolation and kinematic mode
                // together stop the body's simulation. ClampBodyMotion stops touching it because
                // settled is now true.
                rigidbody.linearVelocity = Vector3.zero;
                rigidbody.angularVelocity = Vector3.zero;
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
                rigidbody.interpolation = RigidbodyInterpolation.None;
                rigidbody.isKinematic = true;
                rigidbody.Sleep();
            }
        }

        private void CacheBodies()
        {
            bodies.Clear();
            Rigidbody[] childBodies = GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < childBodies.Length; i++)
            {
                if (childBodies[i] != null && !bodies.Contains(childBodies[i]))
                {
                    bodies.Add(childBodies[i]);
                }
            }

            // The attached body is added even when it sits outside this hierarchy.
            if (body != null && !bodies.Contains(body))
            {
                bodies.Add(body);
            }
        }
    }
}
