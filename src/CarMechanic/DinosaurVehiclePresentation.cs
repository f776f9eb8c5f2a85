/*
 * Three components change how a vehicle or the highway looks without moving or owning anything
 * networked. The two vehicle presenters share one pattern: on their first call they cache the body
 * renderers, the signal lamps and the BoxCollider's original center and size. Enabling hides those
 * renderers, spawns a replacement prefab from Resources under the vehicle and resizes the
 * collider. Disabling restores the cached values. The highway layout builds a stripe mesh once
 * from the map's lane-marking bounds and then switches between that mesh and the original
 * markings.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Devolution.CarMechanic
{
    /// Player-only presentation attached to the existing roaming Voodoo Jalopy
    /// representation. Network Vehicle authority and positions are untouched.
    public sealed class DinosaurVehiclePresentation : MonoBehaviour
    {
        /// Service lineup near the left roadside, just behind the existing car.
        public static readonly Vector3 ServicePoint = new(-0.5f, 1.5f, 0.4f);
        /// <summary>
        /// Convertible instance, created on the first enable and reused afterwards.
        /// </summary>
        private GameObject car;
        private Renderer[] normal, lamps;
        private BoxCollider hull;
        private Vector3 center, size;
        /// <summary>
        /// -1 means no passenger has been spawned; compared with the requested index to decide
        /// whether to respawn.
        /// </summary>
        private int species = -1;
        /// <summary>
        /// Last enabled value passed to SetDinosaur, which SetDestroyed reads to decide what may be
        /// shown.
        /// </summary>
        private bool active;
        public DinosaurPassenger Passenger { get; private set; }
        public bool CarVisible => car != null && car.activeInHierarchy;
        /// <summary>
        /// The convertible reappears only if dinosaur mode is on, and the roof only if it is off;
        /// both stay hidden while destroyed. The passenger is not touched here.
        /// </summary>
        public void SetDestroyed(bool destroyed)
        {
            if (car != null) car.SetActive(active && !destroyed);
            if (hull != null) hull.enabled = !destroyed;
            Transform shell = transform.Find("Bullet hull"); if (shell != null) shell.gameObject.SetActive(!destroyed);
            Transform roof = transform.Find("Bullet roof"); if (roof != null) roof.gameObject.SetActive(!active && !destroyed);
        }
        public void SetDinosaur(bool enabled, int selected, int paint,
            CarMechanicArrivalVehicle customer = null, Devolution.Combat.HighwayOccupant traffic = null)
        {
            // Disabling a vehicle that was never enabled does nothing, so a plain car never builds
            // the cache or spawns prefabs.
            if (!enabled && !active) return;
            // Runs on the first real call. The convertible does not exist yet, so its renderers
            // are kept out of these arrays; includeInactive keeps hidden renderers in them.
            if (normal == null)
            {
                Transform body = transform.Find("Normal Car") ?? transform.Find("Car body");
                normal = body != null ? body.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
                // Lamps match "indicator" in any case, or exactly "Brake light" or "Brake lamp".
                lamps = Array.FindAll(GetComponentsInChildren<Renderer>(true),
                    r => r.name.IndexOf("indicator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         r.name == "Brake light" || r.name == "Brake lamp");
                hull = GetComponent<BoxCollider>(); if (hull != null) { center = hull.center; size = hull.size; }
            }
            if (enabled && car == null)
            {
                car = Instantiate(Resources.Load<GameObject>("Dinosaurs/Convertible"), transform);
                car.name = "Dinosaur convertible";
                VehicleWheelAnimation.AttachConvertible(car, transform);
            }
            // A passenger is respawned only when none exists or the species index changed; the
            // same selection keeps the current one.
            if (enabled && (Passenger == null || species != selected))
            {
                if (Passenger != null)
                {
                    // Destroy is deferred to the end of the frame, so deactivating first hides the
                    // old passenger at once.
                    Passenger.gameObject.SetActive(false);
                    Destroy(Passenger.gameObject);
                }
                // selected must be a valid index into DinosaurCatalog.Names.
                GameObject prefab = Resources.Load<GameObject>("Dinosaurs/" + DinosaurCatalog.Names[selected]);
                Passenger = Instantiate(prefab, transform).GetComponent<DinosaurPassenger>();
                species = selected;
                Devolution.Combat.CombatHitbox.BindDinosaur(Passenger.transform, customer, traffic);
            }
            active = enabled;
            foreach (var r in normal) r.enabled = !enabled;
            foreach (var l in lamps) l.enabled = !enabled;
            if (car != null) car.SetActive(enabled);
            if (Passenger != null) Passenger.gameObject.SetActive(enabled);
            // In dinosaur mode the collider is 1.96 by 1.3 by 4.6 centered 0.65 up; otherwise the
            // cached values return.
            if (hull != null) { hull.center = enabled ? new Vector3(0, 0.65f, 0) : center; hull.size = enabled ? new Vector3(1.96f, 1.3f, 4.6f) : size; }
            Transform roof = transform.Find("Bullet roof");
            if (roof != null) roof.gameObject.SetActive(!enabled);
            if (!enabled) return;
            // A property block sets _PaintColor per renderer without creating material copies. It
            // replaces any block already set on those renderers.
            MaterialPropertyBlock paintBlock = new();
            paintBlock.SetColor("_PaintColor", DinosaurCatalog.PaintFor(paint));
            foreach (Renderer r in car.GetComponentsInChildren<Renderer>())
            {
                r.SetPropertyBlock(paintBlock);
            }
        }
    }

    /// Logical three-lane decoration for the closed map slot. The normal map's
    /// recessed lane markings remain disabled except for the real shoulder edges.
    public sealed class FirstDayHighwayLayout : MonoBehaviour
    {
        /// <summary>
        /// Stays null if the map or renderer is not found, and then SetThreeLanes does nothing.
        /// </summary>
        private Renderer markings;
        private GameObject stripes;
        private Mesh stripeMesh;
        public void Configure(float firstLane, float minZ, float maxZ)
        {
            GameObject map = GameObject.Find("Corrected City Map");
            if (map == null) return;
            markings = System.Linq.Enumerable.FirstOrDefault(map.GetComponentsInChildren<Renderer>(),
                renderer => renderer.name == "HW_LaneMarkings");
            if (markings == null) return;
            // The stripes span the existing markings' full z extent.
            minZ = markings.bounds.min.z;
            maxZ = markings.bounds.max.z;
            // Lifted just above the top of the old markings so the two surfaces do not overlap.
            float y = markings.bounds.max.y + 0.004f;
            List<Vector3> vertices = new(); List<int> triangles = new();
            // Continuous borders at both guardrails, separate dashes between the
            // two Highway car lanes, then a demarcated recovery shoulder.
            for (int lane = 0; lane <= 3; lane++)
            {
                float x = firstLane - 1.75f + lane * 3.5f;
                if (lane == 0 || lane == 3) AddStripe(new(x, y, minZ), new(x, y, maxZ), 0.12f, ref vertices, ref triangles);
                else for (float z = minZ; z < maxZ; z += 9f)
                        AddStripe(new(x, y, z), new(x, y, Mathf.Min(z + 3f, maxZ)), 0.12f, ref vertices, ref triangles);
            }
            // Hatching runs diagonally from x firstLane+9 to firstLane+15.5 over 6.5 in z,
            // repeating every 12. The loop stops at maxZ-6.5 so no hatch passes maxZ.
            float shoulderInner = firstLane + 9f, shoulderOuter = firstLane + 15.5f;
            for (float z = minZ; z < maxZ - 6.5f; z += 12f)
                AddStripe(new(shoulderInner, y, z), new(shoulderOuter, y, z + 6.5f), 0.12f, ref vertices, ref triangles);
            AddStripe(new(shoulderOuter + 0.25f, y, minZ), new(shoulderOuter + 0.25f, y, maxZ), 0.12f, ref vertices, ref triangles);
            stripes = new GameObject("First day three lane markings");
            // worldPositionStays keeps the new object at the world origin, so the world-space
            // vertex coordinates line up with the map.
            stripes.transform.SetParent(map.transform, true);
            stripeMesh = new Mesh { name = "Three lanes and closed shoulder" };
            stripeMesh.SetVertices(vertices); stripeMesh.SetTriangles(triangles, 0);
            stripeMesh.RecalculateNormals(); stripeMesh.RecalculateBounds();
            stripes.AddComponent<MeshFilter>().sharedMesh = stripeMesh;
            MeshRenderer r = stripes.AddComponent<MeshRenderer>();
            // Reuses the original markings' material. The object starts hidden until
            // SetThreeLanes(true).
            r.sharedMaterial = markings.sharedMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            stripes.SetActive(false);
        }
        /// <summary>
        /// Exactly one of the original markings and the new stripes is shown.
        /// </summary>
        public void SetThreeLanes(bool enabled)
        {
            if (markings == null) return;
            markings.enabled = !enabled; stripes.SetActive(enabled);
        }
        /// <summary>
        /// The mesh was created by Configure, so this component releases it.
        /// </summary>
        private void OnDestroy() { if (stripeMesh != null) Destroy(stripeMesh); }
        private static void AddStripe(Vector3 from, Vector3 to, float width,
            ref List<Vector3> vertices, ref List<int> triangles)
        {
            // Crossing up with the direction gives a horizontal perpendicular of half the width. A
            // stripe along +z with width 0.12 gives side (0.06, 0, 0), so the quad spans x ±0.06.
            Vector3 side = Vector3.Cross(Vector3.up, (to - from).normalized) * width * 0.5f;
            int start = vertices.Count;
            vertices.Add(from - side); vertices.Add(from + side); vertices.Add(to + side); vertices.Add(to - side);
            // Two triangles over the four corners form one quad.
            triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
        }
    }

    /// Swaps the roaming Voodoo Jalopy presentation for the Forest's Banana Car.
    /// Runtime Vehicle gameplay data is untouched; monkeys ride in the car.
    public sealed class ForestVehiclePresentation : MonoBehaviour
    {
        /// <summary>
        /// Local offsets inside the car; MonkeyHead works out to (0, 1.68, 0.14).
        /// </summary>
        public static readonly Vector3 MonkeySeat = new(0f, 0.96f, 0.12f);
        public static readonly Vector3 MonkeyHead = MonkeySeat + new Vector3(0f, 0.72f, 0.02f);
        /// <summary>
        /// Each lamp is stored with its activeSelf at caching time, so turning the banana off
        /// restores lamps that were already off as off.
        /// </summary>
        private readonly List<(GameObject signal, bool wasActive)> signals = new();
        private GameObject banana;
        private Renderer[] normal;
        private BoxCollider hull;
        public bool IsBanana { get; private set; }
        private Vector3 originalCenter, originalSize;
        private Transform bulletRoof;
        public void SetBanana(bool enabled)
        {
            // Unlike the dinosaur presenter, this runs even when the first call disables, so the
            // cache is always built.
            if (normal == null)
            {
                Transform body = transform.Find("Normal Car") ?? transform.Find("Car body");
                VehicleWheelAnimation.AttachNormal(body, transform);
                normal = body != null ? body.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    if (r.name.IndexOf("indicator",
                        StringComparison.OrdinalIgnoreCase) >= 0 || r.name == "Brake light" || r.name == "Brake lamp")
                        signals.Add((r.gameObject, r.gameObject.activeSelf));
                hull = GetComponent<BoxCollider>();
                if (hull != null) { originalCenter = hull.center; originalSize = hull.size; }
                bulletRoof = transform.Find("Bullet roof");
            }
            if (enabled && banana == null)
            {
                banana = Instantiate(Resources.Load<GameObject>("Monkeys/BananaCar"), transform);
                banana.name = "Banana car";
                VehicleWheelAnimation.AttachBanana(banana, transform);
            }
            IsBanana = enabled;
            // The Banana Car uses its own lights; park the shared signals.
            foreach ((GameObject signal, bool wasActive) in signals) signal.SetActive(!enabled && wasActive);
            foreach (Renderer r in normal) r.enabled = !enabled;
            if (banana != null) banana.SetActive(enabled);
            // The banana collider is 1.7 by 1.3 by 4.05 centered 0.65 up; the cached values return
            // when disabled.
            if (hull != null) { hull.center = enabled ? new Vector3(0f, 0.65f, 0f) : originalCenter;
                hull.size = enabled ? new Vector3(1.7f, 1.3f, 4.05f) : originalSize; }
            if (bulletRoof != null) bulletRoof.gameObject.SetActive(!enabled);
        }
    }
}
