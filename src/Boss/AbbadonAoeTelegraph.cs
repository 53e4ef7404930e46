using DorviNix.World;
using UnityEngine;

namespace DorviNix.Boss
{
    /// <summary>
    /// Flat red ground marker of Abbadon's area strike: a dark disc shows the whole radius and a
    /// bright disc fills it from the centre as the warning progresses. It has no colliders.
    /// </summary>
    public sealed class AbbadonAoeTelegraph : MonoBehaviour
    {
        // Lifted a little above the ground so the discs do not flicker against it.
        private const float GroundOffset = 0.03f;
        private const float DiscThickness = 0.02f;

        private Transform fill;
        private float radius;

        public static AbbadonAoeTelegraph Create(Vector3 center, float radius)
        {
            var root = new GameObject("Abbadon_AoE_Telegraph");
            root.transform.position = center + Vector3.up * GroundOffset;
            var telegraph = root.AddComponent<AbbadonAoeTelegraph>();
            telegraph.radius = radius;
            CreateDisc(root.transform, "Area", 0f, radius, new Color(0.32f, 0.015f, 0.01f), new Color(0.5f, 0f, 0f));
            // The fill sits just above the area disc and starts empty.
            telegraph.fill = CreateDisc(root.transform, "Fill", DiscThickness, 0f, new Color(0.85f, 0.04f, 0.02f), new Color(1.6f, 0.05f, 0.02f));
            return telegraph;
        }

        /// <summary>
        /// Progress is clamped to 0..1; at 0.5 the fill covers half the radius.
        /// </summary>
        public void SetProgress(float progress)
        {
            SetDiscRadius(fill, radius * Mathf.Clamp01(progress));
        }

        /// <summary>
        /// Shows the full circle for the impact and removes the marker after the delay.
        /// </summary>
        public void FinishAndDestroy(float delay)
        {
            SetProgress(1f);
            Destroy(gameObject, delay);
        }

        private static Transform CreateDisc(Transform parent, string discName, float height, float discRadius, Color baseColor, Color emissionColor)
        {
            var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = discName;
            disc.transform.SetParent(parent, false);
            disc.transform.localPosition = new Vector3(0f, height, 0f);
            SetDiscRadius(disc.transform, discRadius);
            // The marker is only a look, so the collider added by CreatePrimitive is removed.
            Destroy(disc.GetComponent<Collider>());
            var renderer = disc.GetComponent<Renderer>();
            renderer.sharedMaterial = VillageDemonAltar.CreateMaterial("Abbadon_AoE_" + discName + "_Runtime", baseColor, emissionColor);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return disc.transform;
        }

        private static void SetDiscRadius(Transform disc, float discRadius)
        {
            // The unit cylinder is 1 wide and 2 tall, so x and z take the diameter and y half the
            // thickness.
            disc.localScale = new Vector3(discRadius * 2f, DiscThickness * 0.5f, discRadius * 2f);
        }
    }
}
