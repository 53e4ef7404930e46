// Stand-in for the Unity engine: playable graphs, clip playables and animation outputs (values only, nothing is evaluated).
namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            public string name;
            public bool valid = true;
            public bool playing;
            public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        }

        internal Data data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data { name = name } };

        public bool IsValid() => data != null && data.valid;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => data?.updateMode = value;
        public void Play() => data?.playing = IsValid();
        public void Stop() => data?.playing = false;
        /// <summary>
        /// Evaluate does nothing here, so no clip is sampled and no Animator pose changes, unlike
        /// Unity, where it advances the graph by deltaTime and applies the outputs.
        /// </summary>
        public void Evaluate(float deltaTime = 0f) { }
        public void Destroy() => data?.valid = data.playing = false;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal sealed class Data
        {
            public PlayableGraph graph;
            public AnimationClip clip;
            public double time;
            public double speed = 1.0;
            public bool applyFootIK = true;
        }

        internal Data data;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { data = new Data { graph = graph, clip = clip } };

        public void SetTime(double value) => data?.time = value;
        public void SetSpeed(double value) => data?.speed = value;
        public void SetApplyFootIK(bool value) => data?.applyFootIK = value;
    }

    public struct AnimationPlayableOutput
    {
        internal sealed class Data
        {
            public PlayableGraph graph;
            public string name;
            public Animator target;
            public AnimationClipPlayable source;
        }

        internal Data data;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { data = new Data { graph = graph, name = name, target = target } };

        public void SetSourcePlayable(AnimationClipPlayable value, int port = 0) => data?.source = value;
    }
}
