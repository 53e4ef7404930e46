// Stand-in for the Unity engine: gradients and animation curves (keys kept, linear evaluation).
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

    public class Gradient
    {
        private GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f) };
        private GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                if (i == 0 || colorKeys[i - 1].time < time)
                {
                    c = i == 0 || colorKeys[i].time <= time ? colorKeys[i].color
                        : Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, (time - colorKeys[i - 1].time) / (colorKeys[i].time - colorKeys[i - 1].time));
                }
            }

            float a = 1f;
            for (int i = 0; i < alphaKeys.Length; i++)
            {
                if (i == 0 || alphaKeys[i - 1].time < time)
                {
                    a = i == 0 || alphaKeys[i].time <= time ? alphaKeys[i].alpha
                        : Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, (time - alphaKeys[i - 1].time) / (alphaKeys[i].time - alphaKeys[i - 1].time));
                }
            }

            c.a = a;
            return c;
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

    public class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();

        // Linear between keys, held flat before the first key and after the last.
        public float Evaluate(float time)
        {
            float value = 0f;
            for (int i = 0; i < keys.Length; i++)
            {
                if (i == 0 || keys[i - 1].time < time)
                {
                    value = i == 0 || keys[i].time <= time ? keys[i].value
                        : Mathf.Lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
                }
            }

            return value;
        }
    }
}
