// Stand-in for the Unity engine: physics queries (overlaps, raycasts, sphere casts) and ignored collision pairs.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;
        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

        /// <summary>
        /// Only records the pair, keyed by the two instance IDs in ascending order so argument
        /// order does not matter; nothing here simulates contacts, whereas in Unity the two
        /// colliders stop colliding with each other.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }

            if (ignore)
            {
                ignoredPairs.Add(PairKey(collider1, collider2));
            }
            else
            {
                ignoredPairs.Remove(PairKey(collider1, collider2));
            }
        }

        internal static bool IsCollisionIgnored(Collider a, Collider b) => a != null && b != null && ignoredPairs.Contains(PairKey(a, b));

        internal static void ResetState() => ignoredPairs.Clear();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }

                if ((c.Shape().ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                {
                    results[count++] = c;
                }
            }

            return count;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if ((c.Shape().ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Hits are handed back nearest first because Cast sorts them, while Unity's
        /// RaycastNonAlloc and SphereCastNonAlloc fill the results array in no defined order.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return CopyHits(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return CopyHits(Cast(origin, Mathf.Max(0f, radius), direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        private static (int, int) PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            var list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c != null && c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore))
                {
                    list.Add(c);
                }
            }

            return list;
        }

        // Sweeps a sphere of the given radius (0 for a ray); hits sorted by distance. A sweep that starts
        // overlapping a collider reports distance 0, point zero and the normal against the direction.
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-6f || maxDistance < 0f)
            {
                return hits;
            }

            Vector3 dir = direction / length;
            foreach (Collider c in Candidates(layerMask, query))
            {
                int result = c.Shape().Cast(origin, dir, radius, maxDistance, out float t, out Vector3 n);
                if (result != 0)
                {
                    hits.Add(new RaycastHit { point = result == 2 ? Vector3.zero : origin + dir * t - n * radius, normal = n, distance = t, collider = c });
                }
            }

            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static int CopyHits(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i];
            }

            return count;
        }
    }
}
