/*
 * Switches the active world among up to three map roots, also toggling the city-only objects. It
 * hands the matching arrival and departure routes to the arrival button, then asks any highway
 * traffic to refresh. Apply is the entry point, and the Current it sets drives WorldName and
 * Warehouse.
 */
using Devolution.CarMechanic;
using Devolution.Effects;
using UnityEngine;

namespace Devolution.Multiplayer
{
    /// <summary>Authoritative map id, traffic policy, and map-owned vehicle routes.</summary>
    public sealed class WorldMapController : MonoBehaviour
    {
        [SerializeField] private GameObject cityMap, forestMap, dinoMap;
        [SerializeField] private GameObject[] cityOnly;
        [SerializeField] private Transform cityWarehouse, forestWarehouse, dinoWarehouse;

        [SerializeField] private CarMechanicArrivalVehicle.RouteSection[] cityArrival, cityDeparture, forestArrival, forestDeparture, dinoArrival, dinoDeparture;

        public const int WorldCount = 3;
        public int Current { get; private set; }
        /// <summary>
        /// Any index outside 0 to 2 is named "Unknown".
        /// </summary>
        public static string NameOf(int world) => world == 0 ? "City" : world == 1 ? "Forest" : world == 2 ? "Dino" : "Unknown";
        /// <summary>
        /// A world counts only when its index is in range and its map root is assigned.
        /// </summary>
        public bool HasWorld(int world) => world >= 0 && world < WorldCount && (world == 0 ? cityMap : world == 1 ? forestMap : dinoMap) != null;
        public bool TrafficEnabled => true;
        public string WorldName => NameOf(Current);
        /// <summary>
        /// Any Current other than 0 or 1 maps to the dino warehouse.
        /// </summary>
        public Transform Warehouse => Current == 0 ? cityWarehouse : Current == 1 ? forestWarehouse : dinoWarehouse;

        private void Awake()
        {
            // Each helper is added only when missing, so repeated setup never duplicates it.
            if (GetComponent<WorldAmbience>() == null) gameObject.AddComponent<WorldAmbience>();
            if (GetComponent<EmployeeDoorbell>() == null) gameObject.AddComponent<EmployeeDoorbell>();
        }

        public void Apply(int world, CarMechanicArrivalButton arrivals)
        {
            // An unavailable world is ignored, leaving Current and the scene unchanged.
            if (!HasWorld(world)) return;
            Current = world;
            // Calls SetExploring(false) on the day only when both a WorldSync instance and its day
            // exist.
            WorldSync.Instance?.Day?.SetExploring(false);
            cityMap.SetActive(world == 0);
            foreach (GameObject ornament in cityOnly) if (ornament != null) ornament.SetActive(world == 0);
            forestMap.SetActive(world == 1);
            if (dinoMap != null) dinoMap.SetActive(world == 2);
            arrivals.SetWorldTraffic(TrafficEnabled);
            // Route arrays are chosen by the same index as the map roots.
            arrivals.SwitchWorldRoutes(world == 0 ? cityArrival : world == 1 ? forestArrival : dinoArrival, world == 0 ? cityDeparture : world == 1 ? forestDeparture : dinoDeparture);
            // Any HighwayTraffic in the scene is refreshed after the routes change.
            FindAnyObjectByType<HighwayTraffic>()?.RefreshWorld();
            Physics.SyncTransforms(); // Finish map-switch collision changes before the next physics step.
        }
    }
}
