/*
 * One instance lives on the WorldSync object and is added by the first ForWorld call. Sample loads
 * the navigation data for the current map before each query. Update removes the added data as soon
 * as the map differs from the one it was loaded for, and the next Sample reloads it.
 */
using Devolution.Multiplayer;
using UnityEngine;
using UnityEngine.AI;

namespace Devolution.CarMechanic
{
    /// <summary>Loads the forest NavMesh for the current map and removes it when the map changes.</summary>
    public sealed class MonkeyNavigation : MonoBehaviour
    {
        NavMeshData data;
        NavMeshDataInstance instance;
        /// <summary>
        /// -1 means nothing has been loaded yet.
        /// </summary>
        int map = -1;

        public static MonkeyNavigation ForWorld()
        {
            WorldSync world = WorldSync.Instance;
            // Callers must ensure WorldSync.Instance exists before calling.
            return world.TryGetComponent(out MonkeyNavigation navigation) ? navigation : world.gameObject.AddComponent<MonkeyNavigation>();
        }

        public void EnsureReady()
        {
            int current = WorldSync.Instance.CurrentMap;
            if (data != null && map == current)
            {
                return;
            }
            Clear();
            map = current;
            data = Resources.Load<NavMeshData>("Monkeys/ForestNavigation");
            // The asset is loaded on any map, but it is only added to the NavMesh on the forest
            // map.
            if (current == CityDefinition.ForestMap && data != null)
            {
                instance = NavMesh.AddNavMeshData(data);
            }
        }

        public bool Sample(Vector3 point, out Vector3 result, float distance = 3f)
        {
            EnsureReady();
            bool found = NavMesh.SamplePosition(point, out NavMeshHit hit, distance, NavMesh.AllAreas);
            // hit.position is copied even when nothing was found, so callers must check the return
            // value.
            result = hit.position;
            return found;
        }

        void Update()
        {
            if (WorldSync.Instance != null && map != WorldSync.Instance.CurrentMap)
            {
                Clear();
            }
        }

        void Clear()
        {
            if (instance.valid) instance.Remove();
            data = null;
        }

        void OnDestroy() => Clear();
    }
}
