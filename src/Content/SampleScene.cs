using Devolution.Player;
using UnityEngine;

namespace Devolution.Content
{
    /// <summary>
    /// The scene "SampleScene" in its plainest working form: ground, and the scene's own player standing at the
    /// store spawn, whose pose becomes every network player's spawn.
    /// </summary>
    internal static class SampleScene
    {
        internal static readonly Vector3 SpawnPosition = new(0, 0, -3);

        internal static void Build()
        {
            var ground = new GameObject("Ground");
            var floor = ground.AddComponent<BoxCollider>();
            floor.center = new Vector3(0, -.5f, 0);
            floor.size = new Vector3(600, 1, 600);

            var player = PlayerRig.Build("Player", false);
            player.transform.SetPositionAndRotation(SpawnPosition, Quaternion.identity);
        }
    }
}
