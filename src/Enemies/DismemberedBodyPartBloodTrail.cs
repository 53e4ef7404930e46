/*
 * Keeps a severed body part bleeding for a set time and asks BloodFxSpawner for puddles at a point
 * that moves with the part. Initialize, or Start if nothing called it, arms a countdown and spawns
 * one bleeding effect. Update then spends the countdown and requests a puddle every puddleInterval
 * seconds at the bleed point's current world position. That point is stored in the local space of
 * the nearest child collider, so it follows that piece as physics moves it. Initialize must set
 * the anchor before StartBleeding runs, and its order of steps ensures this.
 */
using DorviNix.Combat;
using UnityEngine;

namespace DorviNix.Enemies
{
    /// <summary>
    /// Держит уже летящую/лежащую отделённую часть тела в кровотечении.
    /// Кровь уходит назад из указанной точки, а лужи появляются только когда
    /// эффект реально трогает твёрдый пол, стену или другую поверхность.
    /// </summary>
    public sealed class DismemberedBodyPartBloodTrail : MonoBehaviour
    {
        [Header("Кровотечение части тела")]
        [SerializeField, Tooltip("Префаб частиц кровотечения.")]
        private ParticleSystem bloodBleedingPrefab;

        [SerializeField, Tooltip("Префаб частиц лужи крови.")]
        private ParticleSystem bloodPuddlePrefab;

        [SerializeField, Min(0.1f), Tooltip("Сколько секунд часть тела кровоточит после разруба.")]
        private float bleedingDuration = 8.0f;

        [SerializeField, Min(0.05f), Tooltip("Как часто часть тела оставляет кровь на полу.")]
        private float puddleInterval = 0.55f;

        [SerializeField, Min(0.01f), Tooltip("Размер кровотечения из части тела.")]
        private float bloodScale = 0.55f;

        [SerializeField, Min(0.01f), Tooltip("Размер луж крови от части тела.")]
        private float puddleRadius = 0.42f;

        [SerializeField, Min(0.1f), Tooltip("Сколько секунд живут лужи крови от части тела.")]
        private float puddleLifetime = 26.0f;

        /// <summary>
        /// Seconds of bleeding left. Once it reaches zero, Update does nothing, so puddles stop
        /// even though the component stays enabled.
        /// </summary>
        private float bleedingTimer;
        /// <summary>
        /// Time.time at which the next puddle is due. It is set to the current time on start, so
        /// the first puddle is requested on the next Update.
        /// </summary>
        private float nextPuddleTime;
        /// <summary>
        /// Set by Initialize so that Start does not spawn a second bleeding effect when the
        /// component was configured right after being added.
        /// </summary>
        private bool initialized;
        [SerializeField, Tooltip("Локальная точка, откуда течёт кровь.")]
        private Vector3 localBleedingPoint;
        [SerializeField, Tooltip("Мировое направление кровотечения.")]
        private Vector3 bleedingNormal = Vector3.up;
        /// <summary>
        /// Child collider transform chosen by GetBleedingAnchorPoint. It stays null when Initialize
        /// is not called, and both callers then fall back to this transform.
        /// </summary>
        private Transform bleedingAnchor;

        public void Initialize(
            ParticleSystem bleedingPrefab,
            ParticleSystem puddlePrefab,
            Vector3 bleedingWorldPoint,
            Vector3 normal,
            float duration,
            float scale,
            float radius,
            float floorPuddleLifetime)
        {
            bloodBleedingPrefab = bleedingPrefab;
            bloodPuddlePrefab = puddlePrefab;
            // A normal with squared length of 0.001 or less falls back to world up, so a zero
            // vector never becomes the direction.
            bleedingNormal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            // Must run before StartBleeding, which reads bleedingAnchor and localBleedingPoint.
            localBleedingPoint = GetBleedingAnchorPoint(bleedingWorldPoint, bleedingNormal, out bleedingAnchor);
            // These clamps match the inspector Min values, except puddle lifetime, which is raised
            // to at least one second here.
            bleedingDuration = Mathf.Max(0.1f, duration);
            bloodScale = Mathf.Max(0.01f, scale);
            puddleRadius = Mathf.Max(0.01f, radius);
            puddleLifetime = Mathf.Max(1.0f, floorPuddleLifetime);
            initialized = true;
            StartBleeding();
        }

        private void Start()
        {
            if (!initialized)
            {
                StartBleeding();
            }
        }

        private void Update()
        {
            if (bleedingTimer <= 0.0f)
            {
                return;
            }

            bleedingTimer = Mathf.Max(0.0f, bleedingTimer - Time.deltaTime);
            // With the defaults of 8 s and 0.55 s, puddles are requested at about 0, 0.55, 1.1 s
            // and so on, roughly fifteen in all depending on frame timing.
            if (Time.time >= nextPuddleTime)
            {
                nextPuddleTime = Time.time + puddleInterval;
                // The world point is recomputed on each request, so puddles follow the part as it
                // moves. Whether a puddle actually appears is left to the spawner.
                BloodFxSpawner.SpawnBloodPuddle(
                    bloodPuddlePrefab,
                    GetWorldBleedingPoint(),
                    puddleRadius,
                    puddleLifetime);
            }
        }

        private void StartBleeding()
        {
            bleedingTimer = bleedingDuration;
            nextPuddleTime = Time.time;
            // Passes the anchor, or this transform when no anchor was found, together with the
            // world point and normal. The effect's duration matches the countdown.
            BloodFxSpawner.SpawnBloodBleeding(
                bloodBleedingPrefab,
                bleedingAnchor != null ? bleedingAnchor : transform,
                GetWorldBleedingPoint(),
                bleedingNormal,
                bloodScale,
                bleedingDuration);
        }

        private Vector3 GetWorldBleedingPoint()
        {
            Transform anchor = bleedingAnchor != null ? bleedingAnchor : transform;
            return anchor.TransformPoint(localBleedingPoint);
        }

        /// <summary>
        /// Returns the closest surface point over all enabled child colliders on active objects, in
        /// the chosen anchor's local space; with no usable collider it keeps the raw point relative
        /// to this transform.
        /// </summary>
        private Vector3 GetBleedingAnchorPoint(Vector3 worldPoint, Vector3 normal, out Transform anchor)
        {
            Collider[] colliders = GetComponentsInChildren<Collider>(true);
            float bestDistance = float.PositiveInfinity;
            Vector3 bestPoint = worldPoint;
            anchor = transform;
            bool found = false;

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider part = colliders[i];
                if (part == null || !part.enabled || !part.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Vector3 surfacePoint = part.ClosestPoint(worldPoint);
                float distance = (surfacePoint - worldPoint).sqrMagnitude;
                // Squared distances are compared. On a tie the earlier collider is kept, because
                // only a strictly closer one replaces it.
                if (found && distance >= bestDistance)
                {
                    continue;
                }

                found = true;
                bestDistance = distance;
                bestPoint = surfacePoint;
                anchor = part.transform;
            }

            Transform anchorTransform = anchor != null ? anchor : transform;
            // The nearest surface point is moved 0.012 units along the normal, so the bleed point
            // sits just off that surface.
            Vector3 worldAnchorPoint = found
                ? bestPoint + normal.normalized * 0.012f
                : worldPoint;
            // Storing the point in the anchor's local space is what lets GetWorldBleedingPoint
            // follow that child later.
            return anchorTransform.InverseTransformPoint(worldAnchorPoint);
        }
    }
}
