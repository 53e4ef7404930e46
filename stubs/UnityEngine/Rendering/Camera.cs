// Stand-in for the Unity engine: cameras (real projection maths), lights, render settings and gizmos.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Flat = 3 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    /// <summary>
    /// Holds settings only and renders nothing, and it has no aspect of its own: the projection
    /// always uses Screen.width / Screen.height, while a Unity camera's aspect can be set
    /// separately.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        // The first enabled camera on an active object tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }

                return null;
            }
        }

        // x and y from 0 to 1 across the view (y up), z the depth along the camera's forward axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * view.z;
            float aspect = (float)Screen.width / Screen.height;
            return new Vector3(0.5f + view.x / (2f * halfHeight * aspect), 0.5f + view.y / (2f * halfHeight), view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
        }
    }

    /// <summary>
    /// Values are only stored here and light nothing, unlike Unity.
    /// </summary>
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; }
    }

    /// <summary>
    /// Only stored; no fog or ambient light is applied to anything here.
    /// </summary>
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float reflectionIntensity { get; set; } = 1f;
    }

    // Gizmos draw nothing outside the editor.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
