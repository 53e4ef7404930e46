// Stand-in for the Unity engine: renderers, mesh filters, trails and lines (values only, nothing is drawn).
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                }

                shared[0] = value;
            }
        }

        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = value == null ? new Material[0] : (Material[])value.Clone(); }

        // The first read gives this renderer its own copy of the shared material, which it then keeps.
        public Material material { get => shared.Length > 0 ? OwnCopy(0) : null; set => sharedMaterial = value; }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++)
                {
                    OwnCopy(i);
                }

                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material OwnCopy(int index)
        {
            if (shared[index] != null && shared[index].instanceOwner != this)
            {
                shared[index] = new Material(shared[index]) { instanceOwner = this };
            }

            return shared[index];
        }

        // World-space box of the mesh bounds through the transform; an empty box at the position without a mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }

                Bounds local = mesh.bounds;
                Bounds world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }

                return world;
            }
        }

        internal virtual Mesh BoundsMesh => null;
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh BoundsMesh => sharedMesh;

        /// <summary>
        /// Copies the shared mesh unchanged, or clears the target when there is none, whereas Unity
        /// bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.CopyDataFrom(sharedMesh != null ? sharedMesh : new Mesh());
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // The first read replaces the shared mesh by a copy that this filter keeps.
        public Mesh mesh
        {
            // With no shared mesh this returns null, whereas Unity creates a new mesh and assigns
            // it.
            get
            {
                if (sharedMesh != null && sharedMesh.instanceOwner != this)
                {
                    var copy = new Mesh { name = sharedMesh.name + " Instance", instanceOwner = this };
                    copy.CopyDataFrom(sharedMesh);
                    sharedMesh = copy;
                }

                return sharedMesh;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }

        public void Clear() { }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => positions.Length; set => System.Array.Resize(ref positions, Mathf.Max(0, value)); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }

        /// <summary>
        /// An index outside positionCount throws here; Unity logs an error instead.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}
