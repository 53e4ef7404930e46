// Stand-in for the Unity engine: gradients and animation curves (keys kept).
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>
    /// Keys are only stored; nothing here blends them as Unity's Gradient.Evaluate does.
    /// </summary>
    public class Gradient
    {
        private GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f) };
        private GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>
    /// Keys are only kept; there is no Evaluate as in Unity.
    /// </summary>
    public class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
    }
}
