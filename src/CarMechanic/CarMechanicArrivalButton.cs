/*
 * Keeps a fixed pool of customer vehicles built from one scene vehicle and, on the world
 * authority, releases one into play at a timed cadence while the shop is open. Awake hides the
 * host object, clones the kiosk vehicle into VehicleCount slots and schedules the first arrival
 * one second later. Update then recomputes the current customer and calls ActivateOnHost once
 * nextArrivalAt has passed. ActivateOnHost takes an inactive slot whose reuse time has passed. It
 * parks the first tutorial customer directly, and otherwise starts the vehicle's arrival route if
 * the entrance is clear and highway traffic allows it. Shop open and close, world-traffic toggles
 * and route switches reset the timer or deactivate vehicles, and the network setters let other
 * instances mirror the activated flag and slot.
 */
using System;
using System.Linq;
using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.CarMechanic
{
    /// <summary>
    /// Host-side scheduler for the customer vehicles that drive up to the service kiosk.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-100)]
    public sealed class CarMechanicArrivalButton : MonoBehaviour
    {
        /// <summary>
        /// Template vehicle; it becomes slot 0 and is cloned for every other slot. If it is left
        /// unset, vehicles stays null and every method that checks for null does nothing.
        /// </summary>
        [SerializeField] private GameObject vehicleAtKiosk;
        /// <summary>
        /// Seconds between successful arrivals; it is applied only after a vehicle is actually
        /// released, so a blocked attempt is retried on every frame.
        /// </summary>
        [SerializeField, Min(0f)] private float nextCustomerDelay = 30f;

        private CarMechanicArrivalVehicle[] vehicles;
        /// <summary>
        /// hasActivated is true while some vehicle is active and neither departing nor departed;
        /// worldTrafficEnabled gates all scheduling.
        /// </summary>
        private bool hasActivated, worldTrafficEnabled = true;
        /// <summary>
        /// Number of customers released so far, passed to PrepareCustomer as the visit number; zero
        /// selects the parked tutorial path while the tutorial is active.
        /// </summary>
        private int nextCustomer;
        /// <summary>
        /// Time.time after which the next arrival may be attempted.
        /// </summary>
        private float nextArrivalAt;
        private const float FirstCustomerDelay = 1f;
        public const int VehicleCount = 8;
        private HighwayTraffic traffic;

        public bool HasActivated => hasActivated;
        /// <summary>
        /// True while an active departing vehicle has travelled less than 8 units, so it is still
        /// near the service exit.
        /// </summary>
        public bool IsServiceExitOccupied => vehicles != null && Array.Exists(vehicles,
            vehicle => vehicle != null && vehicle.gameObject.activeInHierarchy && vehicle.IsDeparting && vehicle.DistanceTravelled < 8f);
        // The slot of the oldest customer still arriving or parked at the service window.
        public int CurrentSlot { get; private set; }
        public CarMechanicArrivalVehicle CurrentVehicle => GetVehicle(CurrentSlot);
        /// <summary>
        /// Returns null for slots outside the pool or before the pool exists.
        /// </summary>
        public CarMechanicArrivalVehicle GetVehicle(int slot)
            => vehicles == null || slot < 0 || slot >= vehicles.Length ? null : vehicles[slot];
        private void Awake()
        {
            // This object is only a source: it stays hidden and without collision.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = false;

            if (vehicleAtKiosk == null) return;

            // The template is hidden before cloning, so each copy also starts inactive.
            vehicleAtKiosk.SetActive(false);
            vehicles = new CarMechanicArrivalVehicle[VehicleCount];
            vehicles[0] = vehicleAtKiosk.GetComponent<CarMechanicArrivalVehicle>();
            for (int slot = 1; slot < vehicles.Length; slot++)
            {
                GameObject copy = Instantiate(vehicleAtKiosk, vehicleAtKiosk.transform.parent);
                copy.name = $"Customer vehicle {slot + 1}";
                vehicles[slot] = copy.GetComponent<CarMechanicArrivalVehicle>();
            }
            // Every slot starts with visit 0, so it holds customer data before its first
            // activation.
            foreach (var vehicle in vehicles) vehicle.PrepareCustomer(0);
            // May be null; arrivals then skip the highway entry check.
            traffic = FindAnyObjectByType<HighwayTraffic>();
            nextArrivalAt = Time.time + FirstCustomerDelay;
        }

        private void Update()
        {
            // Clients and disabled traffic stop here, so only the authority recomputes CurrentSlot
            // in this path; clients receive it through SetNetworkSlot.
            if (!worldTrafficEnabled || !MultiplayerSession.WorldAuthority || vehicles == null) return;
            UpdateCurrentCustomer();

            // Host scheduling is the sole source of customer timing. Client Update becomes a no-op.
            if (WorldSync.Instance == null || WorldSync.Instance.Day.IsOpen)
                if (Time.time >= nextArrivalAt) ActivateOnHost();
        }

        // The oldest visit that is active and not yet departing is the current customer.
        private void UpdateCurrentCustomer()
        {
            // Recomputed from scratch on each call: active visits 5 in slot 2 and 3 in slot 6 give
            // CurrentSlot 6. With no vehicle active, CurrentSlot keeps its last value and only
            // hasActivated drops.
            hasActivated = false;
            int oldest = int.MaxValue;
            for (int slot = 0; slot < vehicles.Length; slot++)
            {
                CarMechanicArrivalVehicle vehicle = vehicles[slot];
                if (!vehicle.gameObject.activeSelf || vehicle.IsDeparting || vehicle.HasDeparted) continue;
                hasActivated = true;
                if (vehicle.VisitIndex < oldest) { oldest = vehicle.VisitIndex; CurrentSlot = slot; }
            }
        }
        public void ActivateOnHost()
        {
            if (!worldTrafficEnabled) return;
            // Arrive only while the mechanic shop is open.
            if (WorldSync.Instance != null && (!WorldSync.Instance.Day.IsOpen
                || nextCustomer > 0 && WorldSync.Instance.Tutorial.Active)) return;
            // With the tutorial active, only the first customer (nextCustomer 0) gets past the
            // check above; the authority, pool and timer checks here make direct calls obey the
            // schedule too.
            if (!MultiplayerSession.WorldAuthority || vehicles == null || Time.time < nextArrivalAt) return;

            // First inactive slot whose ReusableAt has passed; if all eight are busy or cooling
            // down, nothing arrives and the expired timer makes the next Update retry.
            int slot = Array.FindIndex(vehicles, vehicle => !vehicle.gameObject.activeSelf && Time.time >= vehicle.ReusableAt);
            if (slot < 0) return;
            CarMechanicArrivalVehicle sedan = vehicles[slot];
            // Prepared before the tutorial branch, so both paths carry the new visit number.
            sedan.PrepareCustomer(nextCustomer);
            // During the tutorial the first customer appears already parked, without the route,
            // entrance and traffic checks.
            if (nextCustomer == 0 && WorldSync.Instance != null && WorldSync.Instance.Tutorial.Active)
            {
                nextCustomer++;
                sedan.gameObject.SetActive(true);
                sedan.StartParked();
                UpdateCurrentCustomer();
                nextArrivalAt = Time.time + nextCustomerDelay;
                return;
            }
            // The route must be prepared before EvaluateRoute at 0 can give the entrance pose.
            sedan.PrepareArrivalRoute();
            Vector3 entrance;
            Quaternion entranceFacing;
            sedan.EvaluateRoute(0f, out entrance, out entranceFacing);
            // Any active vehicle within 12 units of the entrance blocks this arrival. Returning
            // before nextCustomer++ leaves the prepared slot inactive so it can be tried again
            // later.
            foreach (var existing in vehicles)
                if (existing.gameObject.activeSelf && Vector3.Distance(existing.transform.position, entrance) < 12f) return;
            if (traffic != null && !traffic.CanEnter(sedan)) return;
            nextCustomer++;
            sedan.gameObject.SetActive(true);
            sedan.BeginArrival();
            // Refreshed at once, so CurrentSlot and HasActivated include the new arrival in this
            // frame.
            UpdateCurrentCustomer();
            nextArrivalAt = Time.time + nextCustomerDelay;
        }

        public void CloseShop()
        {
            if (!MultiplayerSession.WorldAuthority || vehicles == null) return;
            // Closing the shop removes every customer vehicle.
            foreach (var vehicle in vehicles) vehicle.gameObject.SetActive(false);
            // nextArrivalAt is left unchanged; OpenShop resets it.
            hasActivated = false;
        }

        public void OpenShop()
        {
            if (!MultiplayerSession.WorldAuthority) return;
            // The kiosk begins another ordinary drive as soon as the office opens.
            nextArrivalAt = Time.time;
            ActivateOnHost();
        }

        public void SetWorldTraffic(bool enabled)
        {
            worldTrafficEnabled = enabled;
            // Enabling only resumes scheduling; no vehicle is reactivated here.
            if (enabled || vehicles == null) return;
            // Without world traffic no customer vehicle stays out.
            foreach (var vehicle in vehicles) vehicle.gameObject.SetActive(false);
            hasActivated = false;
        }

        public void SwitchWorldRoutes(
            CarMechanicArrivalVehicle.RouteSection[] incoming,
            CarMechanicArrivalVehicle.RouteSection[] outgoing)
        {
            if (vehicles == null) return;
            // Captured before the switch, so a vehicle waiting at the window keeps hasActivated
            // true afterwards.
            bool atWindow = worldTrafficEnabled && CurrentVehicle.IsAtWindow;
            foreach (var vehicle in vehicles) vehicle.SwitchWorldRoutes(incoming, outgoing);
            hasActivated = atWindow;
            // Reapplying the disabled state deactivates every vehicle again after the route
            // switch.
            if (!worldTrafficEnabled) SetWorldTraffic(false);
            // The first arrival on each route is separate from the mechanic's visit-to-visit cadence.
            nextArrivalAt = Time.time;
        }

        /// <summary>
        /// Client-side mirror of the host flag; it stays false while world traffic is off, whatever
        /// the host sends.
        /// </summary>
        public void SetNetworkActivated(bool activated) => hasActivated = worldTrafficEnabled && activated;
        /// <summary>
        /// Clamped so a network value always indexes the pool: 9 becomes 7 and -1 becomes 0.
        /// </summary>
        public void SetNetworkSlot(int slot) => CurrentSlot = Mathf.Clamp(slot, 0, VehicleCount - 1);
    }
}
