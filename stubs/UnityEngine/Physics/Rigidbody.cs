// Stand-in for the Unity engine: rigidbody values (no simulation), forces changing velocity, collision holders.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyConstraints
    {
        None = 0
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>
        /// Sleep and WakeUp do nothing here, while Unity changes the body's sleep state.
        /// </summary>
        public void Sleep() { }

        public void WakeUp() { }

        /// <summary>
        /// The velocity changes at once here, whereas Unity accumulates the force and applies it in
        /// the next physics step, so a velocity read right after the call is still unchanged there.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic)
            {
                linearVelocity += VelocityDelta(force, mode);
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (!isKinematic)
            {
                // Torque is turned into angular velocity through mass alone here, not through an
                // inertia tensor as in Unity.
                angularVelocity = Vector3.ClampMagnitude(angularVelocity + VelocityDelta(torque, mode), maxAngularVelocity);
            }
        }

        private Vector3 VelocityDelta(Vector3 f, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            switch (mode)
            {
                case ForceMode.Force: return f * (Time.fixedDeltaTime / m);
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / m;
                default: return f;
            }
        }
    }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public class Collision
    {
        public Vector3 relativeVelocity { get; set; }
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public int contactCount => contacts.Length;

        public ContactPoint GetContact(int index) => contacts[index];
    }
}
