/*
 * Resolves an admin teleport target, either the session's store spawn or the warehouse map
 * transform, and then searches around it for a spot where the player's character capsule can
 * stand. Candidates are tested in rings: each needs a nearly flat floor that is not on a
 * rigidbody, and a capsule-shaped space free of any collider except the player's own. The first
 * clear candidate replaces the position, while the rotation stays that of the destination.
 */
using UnityEngine;

namespace Devolution.Multiplayer
{
    public static class AdminTravel
    {
        /// <summary>
        /// The index into this array is the location number that TryDestination accepts: 0 is the
        /// store, 1 the warehouse.
        /// </summary>
        public static readonly string[] LocationNames = { "Store", "Warehouse" };

        public static bool TryDestination(int location, NetworkPlayer player, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (location < 0 || location >= LocationNames.Length || player == null)
            {
                return false;
            }
            Transform destination = null;
            if (location == 0)
            {
                position = MultiplayerSession.Instance.StoreSpawnPosition;
                rotation = MultiplayerSession.Instance.StoreSpawnRotation;
            }
            else if (WorldSync.Instance != null && WorldSync.Instance.Maps != null
                && WorldSync.Instance.Maps.Warehouse != null)
            {
                destination = WorldSync.Instance.Maps.Warehouse;
                position = destination.TransformPoint(Vector3.zero);
                rotation = destination.rotation;
            }
            else
            {
                return false;
            }
            // Flushes pending transform changes so the raycasts and overlap tests below see
            // current collider positions.
            Physics.SyncTransforms();
            CharacterController controller = player.GetComponent<CharacterController>();
            Vector3 horizontalCenter = position;
            // Ring 0 is the destination itself. Rings 1 to 4 each add eight points 45 degrees
            // apart at a radius of ring units, 33 candidates in all; for example, ring 2 step 1 is
            // offset about (1.41, 0, 1.41).
            for (int ring = 0; ring <= 4; ring++)
            {
                for (int step = 0; step < (ring == 0 ? 1 : 8); step++)
                {
                    float angle = step * Mathf.PI / 4f;
                    Vector3 candidateXZ = horizontalCenter + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * ring;
                    // The ray starts 2 units above the candidate and reaches 6 units, so floors
                    // from 2 above to 4 below count. Normals with y under 0.75, steeper than about
                    // 41 degrees, are rejected, and so are colliders on rigidbodies.
                    if (!Physics.Raycast(candidateXZ + Vector3.up * 2, Vector3.down, out RaycastHit floor, 6, Effects.TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore)
                        || floor.normal.y < 0.75f || floor.collider.attachedRigidbody != null)
                    {
                        continue;
                    }
                    Vector3 scale = player.transform.lossyScale;
                    float radius = controller.radius * Mathf.Max(scale.x, scale.z);
                    float halfHeight = Mathf.Max(radius, controller.height * scale.y * 0.5f);
                    Vector3 footOffset = rotation * Vector3.Scale(controller.center, scale);
                    // Lifts the transform so the capsule's bottom sits 0.08 above the floor. With
                    // height 2, radius 0.5, center (0,1,0) and unit scale, halfHeight is 1 and the
                    // capsule spans floor+0.08 to floor+2.08.
                    candidateXZ.y = floor.point.y + halfHeight - footOffset.y + 0.08f;
                    Vector3 world = candidateXZ + footOffset;
                    bool clear = true;
                    foreach (Collider hit in Physics.OverlapCapsule(world + Vector3.up * (halfHeight - radius),
                                 world - Vector3.up * (halfHeight - radius), radius, Effects.TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore))
                    {
                        if (!hit.transform.IsChildOf(player.transform))
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (clear)
                    {
                        position = candidateXZ;
                        return true;
                    }
                }
            }
            // No candidate fit, so position and rotation still hold the unadjusted destination.
            return false;
        }
    }
}
