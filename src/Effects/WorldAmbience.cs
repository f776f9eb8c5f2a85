/*
 * Plays two non-spatial looping ambience beds: city on map 0 and forest on map 1. Each frame it
 * fades each toward a target volume. The forest level is quieter near the highway and louder
 * farther from the road bounds. The component needs a WorldMapController on the same object and
 * finds HighwayTraffic once in Awake.
 */
using UnityEngine;
using Devolution.CarMechanic;
using Devolution.Multiplayer;

namespace Devolution.Effects
{
    /// Decoupled neighborhood and canopy beds. They are quiet and create no
    /// collisions, objectives, or network state.
    [DisallowMultipleComponent]
    public sealed class WorldAmbience : MonoBehaviour
    {
        WorldMapController maps;
        HighwayTraffic traffic;
        AudioSource city, forest;
        public float CityVolume => city ? city.volume : 0f;
        public float ForestVolume => forest ? forest.volume : 0f;

        void Awake()
        {
            // Update reads maps.Current every frame, so this component must exist.
            maps = GetComponent<WorldMapController>();
            traffic = FindAnyObjectByType<HighwayTraffic>();
            var clips = WorldAudioClips.Load();
            // With no clips, city and forest stay null and Update never runs.
            if (!clips) { enabled = false; return; }
            city = CreateLoop("City ambience", clips.city);
            forest = CreateLoop("Forest ambience", clips.forest);
        }

        AudioSource CreateLoop(string label, AudioClip clip)
        {
            var child = new GameObject(label).transform;
            child.SetParent(transform, false);
            var source = child.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.clip = clip; source.loop = true;
            // A spatialBlend of 0 makes both beds 2D, so the listener's position does not change
            // them.
            source.spatialBlend = 0f; source.dopplerLevel = 0f; source.volume = 0f;
            source.priority = 100;
            return source;
        }

        void Update()
        {
            bool play = MultiplayerSession.Instance == null || MultiplayerSession.Instance.InGame;
            Fade(city, play && maps.Current == 0 ? .065f : 0f);
            Fade(forest, play && maps.Current == 1 ? ForestLevel() : 0f);
        }

        float ForestLevel()
        {
            var camera = NetworkPlayer.Local ? NetworkPlayer.Local.ViewCamera : Camera.main;
            // Without traffic or a camera, the forest bed uses its full level.
            if (traffic == null || camera == null) return .0455f;
            // The camera height is dropped before the distance to the road bounds is measured.
            var point = camera.transform.position; point.y = 0f;
            float distance = Vector3.Distance(point, traffic.RoadBounds.ClosestPoint(point));
            // For example, 5 m or closer gives 0.0105 and 40 m or farther gives 0.0455. At 22.5 m,
            // InverseLerp and SmoothStep both give 0.5, so the level is about 0.028.
            float quiet = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5f, 40f, distance));
            return Mathf.Lerp(.0105f, .0455f, quiet);
        }

        static void Fade(AudioSource source, float target)
        {
            // The source starts before fading up, and it stops only once its volume has reached
            // zero. At 0.065 per second, the city fades in over one second.
            if (target > 0f && !source.isPlaying) source.Play();
            source.volume = Mathf.MoveTowards(source.volume, target, Time.unscaledDeltaTime * .065f);
            if (target == 0f && source.volume == 0f && source.isPlaying) source.Stop();
        }

        void OnDisable() { if (city) { city.Stop(); city.volume = 0f; } if (forest) { forest.Stop(); forest.volume = 0f; } }
    }
}
