/*
 * Loads the clip set from Resources once and caches it; a destroyed cached asset tests false and
 * is reloaded.
 */
using UnityEngine;

namespace Devolution.Effects
{
    public sealed class WorldAudioClips : ScriptableObject
    {
        public AudioClip engine, horn, city, forest, doorbell;
        static WorldAudioClips cached;
        public static WorldAudioClips Load() =>
            cached ? cached : cached = Resources.Load<WorldAudioClips>("Audio/WorldAudioClips");
    }
}
