// Stand-in for Unity's animation (Animator, controllers, clips, avatars): plain holders that keep parameters, the current state
// and the humanoid bone map; no pose is computed. Content describes a controller's states and parameters and an avatar's bones
// through the public stand-in-only members marked below.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LastBone = 55
    }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, Fixed = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimationClip : Object
    {
        // Stand-in only: settable, since there is no imported curve data to measure (Unity's is read-only).
        public float length { get; set; } = 1f;
    }

    public class Avatar : Object
    {
        // Stand-in only: the humanoid mapping (what Unity's HumanDescription holds), human bone -> name of the transform
        // under the Animator. An avatar with any mapping is human.
        public readonly Dictionary<HumanBodyBones, string> HumanBones = new();
        public bool isHuman => HumanBones.Count > 0;
    }

    public class RuntimeAnimatorController : Object
    {
        // Stand-in only: the controller's states by full path ("Base Layer.Walk") with their clips (null: a 1 s state);
        // the first is the default state. And its parameters by name. Both empty: any state or parameter is accepted.
        public readonly OrderedDictionary<string, AnimationClip> States = new();
        public readonly Dictionary<string, AnimatorControllerParameterType> Parameters = new();
    }

    public class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;
        [SerializeField] Avatar m_Avatar;
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;

        // Runtime state, reset when the controller changes or the Animator is disabled (as with keepAnimatorStateOnDisable off).
        [NonSerialized] Dictionary<int, float> floats;
        [NonSerialized] Dictionary<int, bool> bools;
        [NonSerialized] bool hasState;
        [NonSerialized] int fullHash, shortHash, playedFrame = -1;
        [NonSerialized] float normalized, stateLength = 1f;
        [NonSerialized] HashSet<int> warned;
        [NonSerialized] Dictionary<HumanBodyBones, Transform> boneCache;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set { if (ReferenceEquals(value, m_Controller)) return; m_Controller = value; ResetState(); }
        }
        public Avatar avatar { get => m_Avatar; set { m_Avatar = value; boneCache = null; } }
        public bool isHuman => m_Avatar != null && m_Avatar.isHuman;
        public bool isInitialized => isActiveAndEnabled && m_Controller != null;

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        void ResetState() { floats = null; bools = null; hasState = false; normalized = 0f; }

        bool ParameterExists(int id, string name)
        {
            if (m_Controller == null) return false;
            if (m_Controller.Parameters.Count == 0 || m_Controller.Parameters.Keys.Any(p => StringToHash(p) == id)) return true;
            if ((warned ??= new HashSet<int>()).Add(id)) Debug.LogWarning($"Parameter '{name ?? id.ToString()}' does not exist.");
            return false;
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value, name);
        public void SetFloat(int id, float value) => SetFloat(id, value, null);
        void SetFloat(int id, float value, string name) { if (ParameterExists(id, name)) (floats ??= new())[id] = value; }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            SetFloat(id, dampTime > 0f ? current + (value - current) * (1f - Mathf.Exp(-deltaTime / dampTime)) : value);
        }
        float GetFloat(int id) => floats != null && floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value, name);
        public void SetBool(int id, bool value) => SetBool(id, value, null);
        void SetBool(int id, bool value, string name) { if (ParameterExists(id, name)) (bools ??= new())[id] = value; }

        static string ShortName(string path) => path.Substring(path.LastIndexOf('.') + 1);

        // Finds a state by full-path or short-name hash; name, when known, stands in for an undeclared state.
        bool Resolve(int hash, string name, out int full, out int shortName, out float length)
        {
            full = shortName = hash; length = 1f;
            if (m_Controller == null) return false;
            if (m_Controller.States.Count == 0)
            {
                if (name != null) { full = StringToHash(name.Contains('.') ? name : "Base Layer." + name); shortName = StringToHash(ShortName(name)); }
                return true;
            }
            foreach (var (path, clip) in m_Controller.States)
            {
                int f = StringToHash(path), s = StringToHash(ShortName(path));
                if (hash != f && hash != s) continue;
                full = f; shortName = s; length = clip != null ? clip.length : 1f;
                return true;
            }
            if ((warned ??= new HashSet<int>()).Add(hash)) Debug.LogWarning($"Animator.GotoState: State could not be found ({name ?? hash.ToString()})");
            return false;
        }

        void EnsureState()
        {
            if (hasState || m_Controller == null || m_Controller.States.Count == 0) return;
            var (path, clip) = m_Controller.States.GetAt(0);
            GoTo(StringToHash(path), StringToHash(ShortName(path)), clip != null ? clip.length : 1f, 0f);
        }

        void GoTo(int full, int shortName, float length, float normalizedTime)
        {
            fullHash = full; shortHash = shortName; stateLength = Mathf.Max(length, 1e-4f); normalized = normalizedTime; hasState = true;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => PlayState(StringToHash(stateName), stateName, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => PlayState(stateNameHash, null, normalizedTime);
        void PlayState(int hash, string name, float normalizedTime)
        {
            if (!Resolve(hash, name, out int full, out int shortName, out float length)) return;
            EnsureState();
            bool same = hasState && full == fullHash;
            GoTo(full, shortName, length, float.IsNegativeInfinity(normalizedTime) ? (same ? normalized : 0f) : normalizedTime);
            playedFrame = Time.frameCount;
        }

        // The transition is not blended: the destination state starts at once.
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration)
        {
            if (!Resolve(stateHashName, null, out int full, out int shortName, out float length)) return;
            GoTo(full, shortName, length, 0f);
            playedFrame = Time.frameCount;
        }

        public void Update(float deltaTime) => Advance(deltaTime);

        void Advance(float deltaTime)
        {
            if (m_Controller == null) return;
            EnsureState();
            if (hasState) normalized += deltaTime * speed / stateLength;
        }

        // The engine's own animation step, once a frame; a state just set by Play or CrossFade starts from the time given.
        void Update()
        {
            if (playedFrame == Time.frameCount) return;
            Advance(updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        void OnDisable() => ResetState();

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            if (!isHuman || !m_Avatar.HumanBones.TryGetValue(humanBoneId, out string boneName)) return null;
            boneCache ??= new Dictionary<HumanBodyBones, Transform>();
            if (boneCache.TryGetValue(humanBoneId, out var cached) && cached != null && cached.name == boneName && cached.IsChildOf(transform)) return cached;
            return boneCache[humanBoneId] = FindBone(transform, boneName);
        }

        static Transform FindBone(Transform root, string boneName)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (node.name == boneName) return node;
                for (int i = 0; i < node.childCount; i++) queue.Enqueue(node.GetChild(i));
            }
            return null;
        }
    }

    // The legacy Animation component: a holder; it plays nothing.
    public sealed class Animation : Behaviour
    {
        public bool playAutomatically = true;
        public void Stop() { }
    }
}
