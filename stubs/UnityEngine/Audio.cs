// Stand-in for Unity's audio (clips, sources, listener): plain holders that keep play state for a clip's length; nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public sealed class AudioClip : Object
    {
        [NonSerialized] int sampleCount, channelCount, sampleRate;
        [NonSerialized] float[] data;

        AudioClip() { }

        public int samples => sampleCount;
        public int channels => channelCount;
        public int frequency => sampleRate;
        public float length => sampleRate > 0 ? (float)sampleCount / sampleRate : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than zero.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            return new AudioClip { name = name, sampleCount = lengthSamples, channelCount = channels, sampleRate = frequency };
        }

        // Samples are interleaved by channel; offsetSamples counts sample frames, as in Unity.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            this.data ??= new float[sampleCount * channelCount];
            int start = offsetSamples * channelCount;
            for (int i = 0; i < data.Length && start + i < this.data.Length; i++) this.data[start + i] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public int priority = 128;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        [SerializeField] AnimationCurve[] m_Curves = new AnimationCurve[4];

        // Playback is runtime state: the main clip's position, and the one-shots still sounding (seconds left).
        [NonSerialized] bool playing, seeked;
        [NonSerialized] float position;
        [NonSerialized] List<float> oneShots;

        public AudioClip clip
        {
            get => m_Clip;
            set { if (ReferenceEquals(value, m_Clip)) return; m_Clip = value; playing = seeked = false; position = 0f; }
        }
        public float time
        {
            get => position;
            set { position = m_Clip != null ? Mathf.Clamp(value, 0f, m_Clip.length) : 0f; seeked = true; }
        }
        public bool isPlaying => playing || oneShots is { Count: > 0 };

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_Curves[(int)type] = curve;

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (m_Clip == null) return;
            // Starts from the start, or from the time set since the last Play.
            if (!seeked) position = 0f;
            seeked = false;
            playing = true;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            (oneShots ??= new List<float>()).Add(clip.length);
        }

        public void Stop() { playing = seeked = false; position = 0f; oneShots?.Clear(); }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length);
        }

        void OnEnable() { if (playOnAwake && m_Clip != null) Play(); }
        void OnDisable() => Stop();

        // Audio runs on the real clock, so playback follows unscaled time; pitch speeds it up or slows it down.
        void Update()
        {
            // Only the size of pitch is used, so a negative pitch still moves playback forward,
            // whereas Unity plays the clip backward.
            float step = Time.unscaledDeltaTime * Mathf.Abs(pitch);
            if (oneShots != null)
                for (int i = oneShots.Count - 1; i >= 0; i--)
                    if ((oneShots[i] -= step) <= 0f) oneShots.RemoveAt(i);
            if (!playing) return;
            seeked = false;
            float length = m_Clip != null ? m_Clip.length : 0f;
            position += step;
            if (position < length) return;
            if (loop) position = length > 0f ? position % length : 0f;
            else { playing = false; position = 0f; }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        static float masterVolume = 1f;
        static AudioListener() { PlayerLoop.Resetting += () => masterVolume = 1f; }
        public static float volume { get => masterVolume; set => masterVolume = value; }
    }
}
