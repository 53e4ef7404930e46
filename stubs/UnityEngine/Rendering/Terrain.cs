// Stand-in for the Unity engine: terrains (values only; the height field is not rebuilt, so heights are flat at 0).
namespace UnityEngine
{
    public class TerrainData : Object
    {
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
    }

    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }

        // The first enabled terrain on an active object, or null.
        public static Terrain activeTerrain
        {
            get
            {
                foreach (Terrain terrain in FindObjectsByType<Terrain>(FindObjectsSortMode.None))
                {
                    if (terrain.enabled)
                    {
                        return terrain;
                    }
                }

                return null;
            }
        }

        // Height above the terrain's own position; the stand-in's terrain is flat.
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }
}
