/*
 * Plays a dinosaur's death animation on a collider-free copy of its walking prefab, timed by
 * server time. Spawn makes the copy. Each LateUpdate samples the Death clip at the time elapsed
 * since the given start, and removes the copy once that passes the corpse lifetime or the map
 * changes.
 */
using Devolution.CarMechanic;
using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.Combat {
    public sealed class FallenDinosaur : MonoBehaviour {
        DinosaurMotion motion;
        double startedAt;
        int map;
        public static void Spawn(Vector3 position, Quaternion rotation, int species, double at) {
            // Species indexes outside the catalog are ignored.
            if (species < 0 || species >= DinosaurCatalog.Count) return;
            var copy = Object.Instantiate(Resources.Load<GameObject>("Dinosaurs/Walking/" + DinosaurCatalog.Names[species]), position, rotation);
            copy.name = "Fallen dinosaur";
            foreach (var collider in copy.GetComponentsInChildren<Collider>()) collider.enabled = false;
            var fallen = copy.AddComponent<FallenDinosaur>();
            fallen.motion = copy.GetComponent<DinosaurMotion>();
            fallen.startedAt = at;
            fallen.map = WorldSync.Instance.CurrentMap;
        }
        void LateUpdate() {
            if (WorldSync.Instance == null || WorldSync.Instance.CurrentMap != map) Destroy(gameObject);
            else {
                // Because elapsed time is measured from the server-side start, a copy spawned late
                // begins mid-animation.
                double elapsed = MultiplayerSession.Instance.Manager.ServerTime.Time - startedAt;
                motion.Sample("Death", elapsed);
                if (elapsed > motion.CorpseLifetime) Destroy(gameObject);
            }
        }
    }
}
