// Stand-in for the Unity engine: shaders, materials (property values kept) and textures (pixels kept).
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum TextureFormat { RGBA32 = 4 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();

        // Any name gives a shader: the stand-in has no shader library to miss.
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids[name] = idNames.Count;
                idNames.Add(name);
            }

            return id;
        }

        internal static string NameOf(int id) => idNames[id];
    }

    public class Material : Object
    {
        // Properties every common shader has, so HasProperty reports them before they are set.
        private static readonly HashSet<string> commonProperties = new HashSet<string>
        {
            "_Color", "_BaseColor", "_MainTex", "_BaseMap", "_EmissionColor", "_Cutoff", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite"
        };

        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly List<string> keywords = new List<string>();
        private Shader shaderValue;
        internal Renderer instanceOwner;

        private Material() { }
        public Material(Shader shader) => shaderValue = shader;
        public Material(Material source)
        {
            name = source.name + " (Instance)";
            shaderValue = source.shaderValue;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new List<string>(source.keywords);
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader => shaderValue;
        public int renderQueue { get; set; } = (int)Rendering.RenderQueue.Geometry;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set
            {
                SetColor("_Color", value);
                SetColor("_BaseColor", value);
            }
        }

        /// <summary>
        /// A name counts as present here once it has been set with any setter, whatever the shader,
        /// whereas Unity reports only properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name) || commonProperties.Contains(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetVector(int nameID, Vector4 value) => properties[Shader.NameOf(nameID)] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword))
            {
                keywords.Add(keyword);
            }
        }


        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color[] pixels;

        /// <summary>
        /// Format and mipChain are ignored here, unlike Unity: every texture keeps one Color per
        /// pixel, row by row from y = 0.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white, Color.white });
                }

                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => System.Array.Copy(colors, pixels, System.Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, while Unity clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Does nothing here, and pixels set above can be read back at once, while Unity uploads
        /// the changes to the GPU.
        /// </summary>
        public void Apply() { }
    }
}
