// Stand-in for the Unity engine: meshes (vertex data kept, bounds computed) and unit primitives.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] vertexData = new Vector3[0];
        private Vector2[] uvData = new Vector2[0];
        private int[] triangleData = new int[0];
        private Bounds boundsValue;
        internal MeshFilter instanceOwner;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexData.Clone();
            set
            {
                vertexData = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector2[] uv { get => (Vector2[])uvData.Clone(); set => uvData = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        /// <summary>
        /// No index is checked against vertexCount here; Unity rejects a triangle array that refers
        /// past the vertices.
        /// </summary>
        public int[] triangles { get => (int[])triangleData.Clone(); set => triangleData = value == null ? new int[0] : (int[])value.Clone(); }
        public Bounds bounds { get => boundsValue; set => boundsValue = value; }
        public int vertexCount => vertexData.Length;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The channel argument is ignored and the list always replaces uv, whereas Unity writes
        /// the given UV channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the list replaces the single triangle array, whereas
        /// Unity sets only that submesh's indices.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void MarkDynamic() { }

        // Normals are not kept: nothing in the stand-in reads them.
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0)
            {
                boundsValue = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }

            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (Vector3 v in vertexData)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }

            boundsValue = new Bounds((min + max) * 0.5f, max - min);
        }

        internal void CopyDataFrom(Mesh source)
        {
            vertexData = (Vector3[])source.vertexData.Clone();
            uvData = (Vector2[])source.uvData.Clone();
            triangleData = (int[])source.triangleData.Clone();
            boundsValue = source.boundsValue;
        }

        // A coarse unit-sized shape with the primitive's bounds (sphere 1, capsule/cylinder 1x2x1, plane 10x10, quad 1x1).
        internal static Mesh CreateUnitPrimitive(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Cube:
                    var corners = new Vector3[8];
                    for (int i = 0; i < 8; i++)
                    {
                        corners[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    }

                    mesh.vertices = corners;
                    mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                    mesh.vertices = type == PrimitiveType.Plane
                        ? new[] { new Vector3(-h, 0f, -h), new Vector3(h, 0f, -h), new Vector3(-h, 0f, h), new Vector3(h, 0f, h) }
                        : new[] { new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f) };
                    mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                    mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                    break;
                case PrimitiveType.Sphere:
                    Lathe(mesh, new[] { -0.5f, -0.35f, 0f, 0.35f, 0.5f }, new[] { 0f, 0.35f, 0.5f, 0.35f, 0f });
                    break;
                case PrimitiveType.Capsule:
                    Lathe(mesh, new[] { -1f, -0.5f, 0.5f, 1f }, new[] { 0f, 0.5f, 0.5f, 0f });
                    break;
                default:
                    Lathe(mesh, new[] { -1f, -1f, 1f, 1f }, new[] { 0f, 0.5f, 0.5f, 0f });
                    break;
            }

            return mesh;
        }

        // Rings of 8 vertices at the given heights and radii, joined by quads.
        private static void Lathe(Mesh mesh, float[] heights, float[] radii)
        {
            const int sides = 8;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int r = 0; r < heights.Length; r++)
            {
                for (int s = 0; s < sides; s++)
                {
                    float angle = s * Mathf.PI * 2f / sides;
                    verts.Add(new Vector3(Mathf.Cos(angle) * radii[r], heights[r], Mathf.Sin(angle) * radii[r]));
                    if (r > 0)
                    {
                        int a = (r - 1) * sides + s, b = (r - 1) * sides + (s + 1) % sides;
                        tris.AddRange(new[] { a, a + sides, b, b, a + sides, b + sides });
                    }
                }
            }

            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
        }
    }
}
