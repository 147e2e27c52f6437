// Stand-in for the engine's Animator: it keeps its parameters (floats, bools, triggers) and the state
// last played; nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely,
    }

    public class Animator : Behaviour
    {
        private static readonly Dictionary<string, int> hashes = new Dictionary<string, int>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        private readonly HashSet<int> triggers = new HashSet<int>();

        public AnimatorCullingMode cullingMode { get; set; }

        public static int StringToHash(string name)
        {
            if (!hashes.TryGetValue(name, out int hash))
            {
                unchecked
                {
                    hash = (int)2166136261;
                    foreach (char c in name) hash = (hash ^ c) * 16777619;
                }
                hashes[name] = hash;
            }
            return hash;
        }

        /// <summary>
        /// Unity warns and ignores a parameter that its controller lacks, but this stub stores a
        /// value under any id.
        /// </summary>
        public void SetFloat(int id, float value) => floats[id] = value;

        public void SetBool(int id, bool value) => bools[id] = value;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);

        public bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;

        public bool GetBool(string name) => GetBool(StringToHash(name));

        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;

        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;

        // The state last played, jumped to at once.
        public string playing { get; private set; }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => playing = stateName;

        /// <summary>
        /// A trigger here stays set until ResetTrigger, whereas in Unity a transition that uses the
        /// trigger also clears it.
        /// </summary>
        public void SetTrigger(int id) => triggers.Add(id);

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public void ResetTrigger(int id) => triggers.Remove(id);

        // The state last crossfaded to.
        public int crossFadedTo { get; private set; }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => crossFadedTo = stateHashName;

        // The stand-in's own: whether the trigger is set and not yet reset.
        public bool IsTriggered(string name) => triggers.Contains(StringToHash(name));
    }
}
