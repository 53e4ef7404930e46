/*
 * Returns a scene object found by name to act as a parent for runtime-spawned objects, or creates
 * one at the world origin with unit scale if none is found. A blank name falls back to a default.
 */
using UnityEngine;

namespace DorviNix
{
    /// <summary>
    /// Keeps temporary generated objects away from the scene root.
    /// </summary>
    public static class RuntimeHierarchy
    {
        public static Transform GetOrCreateRoot(string rootName)
        {
            if (string.IsNullOrWhiteSpace(rootName))
            {
                rootName = "Runtime";
            }

            // GameObject.Find only returns active objects, so an inactive root with this name
            // leads to a second one being created.
            GameObject root = GameObject.Find(rootName);
            if (root != null)
            {
                return root.transform;
            }

            GameObject instance = new GameObject(rootName);
            instance.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            instance.transform.localScale = Vector3.one;
            return instance.transform;
        }

        public static void ParentToRoot(GameObject instance, string rootName)
        {
            if (instance == null)
            {
                return;
            }

            // Passing true keeps the instance's world position, rotation and scale as it moves
            // under the root.
            instance.transform.SetParent(GetOrCreateRoot(rootName), true);
        }
    }
}
