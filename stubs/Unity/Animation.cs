// Stand-in for the Unity engine (animation): an Animator with no controller graph. It returns the
// parameters (not their values) and layer weights set on it and the state last played; nothing is
// animated.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    // With no controller there are no clips: the client only reads these from what the Animator hands out.
    public class AnimationEvent
    {
        public float time { get; }
        public string functionName { get; } = string.Empty;
    }

    public class AnimationClip : Object
    {
        public float length { get; }
        public AnimationEvent[] events { get; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object { }

    public class AnimatorControllerParameter
    {
        public int nameHash { get; internal set; }
        public AnimatorControllerParameterType type { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> _parameters = new List<AnimatorControllerParameter>();
        private readonly Dictionary<int, float> _layerWeights = new Dictionary<int, float>();
        private readonly Dictionary<int, AnimatorStateInfo> _states = new Dictionary<int, AnimatorStateInfo>();

        public RuntimeAnimatorController runtimeAnimatorController { get; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;

        /// <summary>Unity's name hash is a CRC32 of the UTF-8 name; the same here.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (var b in Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        /// <summary>The parameters set on this animator so far (their values are not read back).</summary>
        public AnimatorControllerParameter[] parameters => _parameters.ToArray();

        private void Set(int id, AnimatorControllerParameterType type)
        {
            if (!_parameters.Exists(p => p.nameHash == id)) _parameters.Add(new AnimatorControllerParameter { nameHash = id, type = type });
        }

        public void SetFloat(int id, float value) { Set(id, AnimatorControllerParameterType.Float); }
        public void SetInteger(int id, int value) { Set(id, AnimatorControllerParameterType.Int); }
        public void SetBool(int id, bool value) { Set(id, AnimatorControllerParameterType.Bool); }
        public void SetTrigger(int id) { Set(id, AnimatorControllerParameterType.Trigger); }

        /// <summary>No controller, so no named layers: -1, as for a missing layer.</summary>
        public int GetLayerIndex(string layerName) { return -1; }
        public float GetLayerWeight(int layerIndex) { return _layerWeights.TryGetValue(layerIndex, out var w) ? w : (layerIndex == 0 ? 1f : 0f); }
        public void SetLayerWeight(int layerIndex, float weight) { _layerWeights[layerIndex] = weight; }

        public bool HasState(int layerIndex, int stateID) { return false; }
        public bool IsInTransition(int layerIndex) { return false; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return _states.TryGetValue(layerIndex, out var s) ? s : default; }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return default; }
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) { clips.Clear(); }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            _states[layer < 0 ? 0 : layer] = new AnimatorStateInfo { fullPathHash = stateNameHash, normalizedTime = normalizedTime };
        }

        public void Update(float deltaTime) { }
    }
}
