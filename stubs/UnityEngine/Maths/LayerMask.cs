// Stand-in for the Unity engine: a bit mask of layers, convertible to and from int.
namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly string[] s_LayerNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>Layer index of a built-in layer name, -1 when unknown.</summary>
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_LayerNames.Length; i++)
            {
                if (s_LayerNames[i] != null && s_LayerNames[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Name of a layer index, empty when the layer has no name.</summary>
        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < s_LayerNames.Length && s_LayerNames[layer] != null ? s_LayerNames[layer] : string.Empty;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames != null)
            {
                foreach (string name in layerNames)
                {
                    int layer = NameToLayer(name);
                    if (layer != -1)
                    {
                        mask |= 1 << layer;
                    }
                }
            }
            return mask;
        }
    }
}
