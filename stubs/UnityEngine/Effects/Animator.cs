// Stand-in for the Unity engine: the animator and its clips (parameters, states and bones as values, no animation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }

        public bool IsName(string name) => name != null && (Animator.StringToHash(name) == shortNameHash || Animator.StringToHash(name) == fullPathHash);
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; } = 1f;
    }

    public sealed class Avatar : Object
    {
        internal Avatar() { }

        public bool isHuman { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        private const string BaseLayer = "Base Layer.";
        private List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        private Dictionary<string, float> parameterValues = new Dictionary<string, float>();
        private List<string> stateNames = new List<string>();
        private string currentState;
        private int currentHash;

        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public AnimatorControllerParameter[] parameters => parameterList.ToArray();

        // Stable 32-bit FNV-1a hash of the name.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name ?? string.Empty)
            {
                hash = (hash ^ c) * 16777619;
            }

            return unchecked((int)hash);
        }

        // For the host: declare a parameter (as an animator controller would) or a state of the base layer.
        internal void AddParameter(string name, AnimatorControllerParameterType type)
        {
            if (!parameterList.Exists(p => p.name == name))
            {
                parameterList.Add(new AnimatorControllerParameter { name = name, type = type });
            }
        }

        internal void AddState(string name)
        {
            string shortName = name.StartsWith(BaseLayer, StringComparison.Ordinal) ? name.Substring(BaseLayer.Length) : name;
            if (!stateNames.Contains(shortName))
            {
                stateNames.Add(shortName);
            }
        }

        private void SetValue(string name, float value, AnimatorControllerParameterType type)
        {
            // An unknown name is declared on the spot, where Unity logs that the parameter does
            // not exist and sets nothing.
            AddParameter(name, type);
            parameterValues[name] = value;
        }

        private float GetValue(string name) => name != null && parameterValues.TryGetValue(name, out float v) ? v : 0f;

        public void SetBool(string name, bool value) => SetValue(name, value ? 1f : 0f, AnimatorControllerParameterType.Bool);
        public bool GetBool(string name) => GetValue(name) != 0f;
        public void SetInteger(string name, int value) => SetValue(name, value, AnimatorControllerParameterType.Int);
        public int GetInteger(string name) => (int)GetValue(name);
        public void SetFloat(string name, float value) => SetValue(name, value, AnimatorControllerParameterType.Float);
        public float GetFloat(string name) => GetValue(name);
        /// <summary>
        /// The trigger stays at 1 until ResetTrigger, since no transition consumes it as Unity's
        /// would.
        /// </summary>
        public void SetTrigger(string name) => SetValue(name, 1f, AnimatorControllerParameterType.Trigger);
        public void ResetTrigger(string name) => SetValue(name, 0f, AnimatorControllerParameterType.Trigger);

        // Damped set: moves the current value towards the target by deltaTime / dampTime of the gap.
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float current = GetValue(name);
            SetFloat(name, dampTime <= 0f ? value : current + (value - current) * Math.Clamp(deltaTime / dampTime, 0f, 1f));
        }

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && FindState(stateID) != null;

        private string FindState(int hash) => stateNames.Find(s => StringToHash(s) == hash || StringToHash(BaseLayer + s) == hash);

        /// <summary>
        /// layer and normalizedTime are ignored and the state changes at once, while Unity applies
        /// Play on its next update.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => SetState(stateName);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => SetState(stateNameHash);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => SetState(stateName);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => SetState(stateHashName);

        private void SetState(string stateName)
        {
            currentState = stateName != null && stateName.StartsWith(BaseLayer, StringComparison.Ordinal) ? stateName.Substring(BaseLayer.Length) : stateName;
            currentHash = StringToHash(currentState);
        }

        private void SetState(int hash)
        {
            currentState = FindState(hash);
            currentHash = currentState != null ? StringToHash(currentState) : hash;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (currentState == null && currentHash == 0)
            {
                return default;
            }

            // normalizedTime stays 0, length is fixed at 1 and the layer index is ignored, as no
            // clip is ever played.
            return new AnimatorStateInfo
            {
                shortNameHash = currentHash,
                fullPathHash = currentState != null ? StringToHash(BaseLayer + currentState) : currentHash,
                length = 1f,
            };
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        /// <summary>
        /// Always false with no next state, as cross-fades here jump straight to the target state.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman)
            {
                return null;
            }

            string boneName = humanBoneId.ToString();
            // Matches bones by a name containing the enum text, e.g. "mixamorig:LeftHand" for
            // LeftHand, whereas Unity looks them up through the avatar's bone mapping.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t != transform && t.name.IndexOf(boneName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return t;
                }
            }

            return null;
        }
    }
}
