using UnityEngine;

namespace Devolution.Multiplayer
{
    /// <summary>
    /// The quota collector cutscene's models and sounds, loaded from Resources "QuotaCollector/Assets".
    /// </summary>
    public sealed class QuotaCollectorAssets : ScriptableObject
    {
        public GameObject limousine, collector, pistol;
        public AudioClip[] footsteps;
        public AudioClip door, payment, gunshot, tension;
    }
}
