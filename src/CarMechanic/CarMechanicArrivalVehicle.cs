/*
 * Moves a pooled customer car along cubic Bézier route sections from the highway to a service
 * window and back out again, and mirrors its state to peers without world authority. RebuildRoute
 * samples the current route (arrival, or departure once departing) into cumulative distance,
 * speed-limit and section-end tables. Update calls AdvanceArrival each frame, which reads those
 * tables and combines stop lines, yield boxes, highway merge checks, one junction shared by all
 * cars and a forward overlap probe to set speed and distance. FinishArrival parks the car and
 * starts patience or a patience action, BeginDeparture switches to the exit route, and
 * FinishDeparture deactivates the car. PrepareCustomer and ApplyCustomerPresentation set up each
 * visit; CaptureNetworkState and ApplyNetworkState carry the state between peers.
 */
using System;
using Devolution;
using Devolution.Multiplayer;
using Devolution.Combat;
using Devolution.Effects;
using UnityEngine;
using ArrivalState = Devolution.Multiplayer.ArrivalState;

namespace Devolution.CarMechanic
{
    /// <summary>Drives the pooled customer car along authored arrival and departure route sections to and from the service window.</summary>
    [DisallowMultipleComponent]
    public sealed class CarMechanicArrivalVehicle : MonoBehaviour
    {
        /// <summary>
        /// Used only when the route is empty: EvaluateRoute then lerps from here to stopPosition
        /// with the distance treated as a 0..1 fraction. FinishArrival snaps to stopPosition and
        /// parkedRotation in every case.
        /// </summary>
        [SerializeField] private Vector3 startPosition;
        [SerializeField] private Vector3 stopPosition;
        [SerializeField] private Quaternion parkedRotation = Quaternion.identity;
        /// <summary>
        /// Seconds the route-less fallback lerp takes, divided by Pace.
        /// </summary>
        [SerializeField, Min(0.5f)] private float arrivalDuration = 5f;
        /// <summary>
        /// Reset to 100 per visit, or to the catalog health for a dinosaur species; DamageDriver
        /// lowers it and clamps it at zero.
        /// </summary>
        public int DriverHealth { get; private set; } = 100;
        public const int PlayerBoundaryLayer = 11;
        /// <summary>
        /// Overlap queries in YieldAreaBlocked and ClearDistanceAhead hit every layer except the
        /// cosmetic layer and PlayerBoundaryLayer.
        /// </summary>
        public const int ObstacleMask = ~(1 << TrafficCrashPresentation.CosmeticLayer | 1 << PlayerBoundaryLayer);
        /// <summary>
        /// Each Bézier section is flattened into 80 chords, so a three-section route yields 3 * 80
        /// + 1 = 241 distance samples.
        /// </summary>
        private const int SamplesPerSection = 80;
        /// <summary>
        /// Chance that a forest-map customer is rolled as the monkey customer.
        /// </summary>
        private const float BananaCustomerChance = .5f;
        /// <summary>
        /// Update ends a departure early when the car has gained less than 0.25 m for this many
        /// seconds, or once the departure reaches DepartureTimeout seconds in total.
        /// </summary>
        public const float DepartureStallTimeout = 15f;
        public const float DepartureTimeout = 90f;
        /// <summary>
        /// One cubic Bézier segment, start to end through two control points. speedLimit is scaled
        /// by 0.7 and Pace. The signal flags blink the indicators while the car is on the section,
        /// and yieldToTraffic, stopBeforeTurn and highwayMerge make the section's end a barrier in
        /// AdvanceArrival.
        /// </summary>
        [Serializable]
        public struct RouteSection
        {
            public Vector3 start;
            public Vector3 controlA;
            public Vector3 controlB;
            public Vector3 end;
            /// <summary>
            /// Feeds the speedLimits table; RebuildRoute may lower the value at each sample so the
            /// car can brake in time for slower samples ahead.
            /// </summary>
            [Min(0.1f)] public float speedLimit;
            public bool signalRight;
            public bool signalLeft;
            public bool yieldToTraffic;
            /// <summary>
            /// Requires a full stop of at least one second at the section's end, served once per
            /// section.
            /// </summary>
            public bool stopBeforeTurn;
            public bool highwayMerge;
            /// <summary>
            /// Axis-aligned world box checked for traffic when yieldToTraffic is set; a zero size
            /// falls back to frontageYieldArea.
            /// </summary>
            public Bounds yieldArea;
        }

        /// <summary>
        /// Arrival sections lead to the window; departureRoute starts from the window. CurrentRoute
        /// picks between them by departure state.
        /// </summary>
        [SerializeField] private RouteSection[] route = Array.Empty<RouteSection>();
        [SerializeField] private RouteSection[] departureRoute = Array.Empty<RouteSection>();
        [SerializeField, Min(0.1f)] private float acceleration = 2.5f;
        [SerializeField, Min(0.1f)] private float braking = 4f;
        [SerializeField, Min(0.05f)] private float headTurnDuration = .45f;
        /// <summary>
        /// Degrees the driver's head turns around the car's up axis when the car parks.
        /// </summary>
        [SerializeField] private float headTurnAngle = -90f;
        [SerializeField] private Renderer[] rightIndicators = Array.Empty<Renderer>();
        [SerializeField] private Renderer[] leftIndicators = Array.Empty<Renderer>();
        [SerializeField] private Renderer[] brakeLights = Array.Empty<Renderer>();
        [SerializeField] private GameObject[] customerCharacters = Array.Empty<GameObject>();
        /// <summary>
        /// Slot in carRenderer.sharedMaterials that holds the body paint.
        /// </summary>
        [SerializeField, Min(0)] private int carPaintMaterialIndex = 3;
        [SerializeField] private Bounds frontageYieldArea;
        [SerializeField] private Renderer carRenderer;
        /// <summary>
        /// Distances along the current route where the junction claim starts and ends; positive
        /// infinity means the route has no junction.
        /// </summary>
        private float junctionEntry = float.PositiveInfinity;
        private float junctionExit;
        /// <summary>
        /// Static, so one field is shared by every car: only one car at a time may hold the
        /// junction, and the others stop before junctionEntry.
        /// </summary>
        private static CarMechanicArrivalVehicle junctionOwner;
        /// <summary>
        /// distances holds the cumulative chord length at each sample, speedLimits the
        /// braking-limited target speed at each sample, and sectionEnds the distance at the end of
        /// each section.
        /// </summary>
        private float[] distances, speedLimits, sectionEnds;
        private float travelled, speed, elapsed, headTurnElapsed;
        /// <summary>
        /// nextYield is the next section that ends in a barrier, and stoppedSection is the stop
        /// line already served. displayedVisit and displayedMap cache what
        /// ApplyCustomerPresentation last showed; -1 forces a refresh.
        /// </summary>
        private int nextYield, stoppedSection = -1, visitIndex = -1, displayedVisit = -1;
        private int displayedMap = -1;
        /// <summary>
        /// The network light fields record the logical light state that SetLights last applied, and
        /// CaptureNetworkState sends them.
        /// </summary>
        private bool isArriving, isTurningHead, networkIndicator, networkBrake, isDeparting, departed, networkLeftIndicator;
        /// <summary>
        /// stopWait counts seconds spent at rest on a stop line. departureDelay holds the car in
        /// place while the head turns back.
        /// </summary>
        private float stopWait, departureDelay, departureAge, departureStall, lastDepartureProgress;
        public bool DepartureTimedOut { get; private set; }
        public float DepartureAge => departureAge;
        public float DepartureStall => departureStall;
        public int VisitIndex => visitIndex;
        /// <summary>
        /// Set only when the driver is killed: 10 s after death, or 20 s for a dinosaur.
        /// </summary>
        public float ReusableAt { get; private set; }
        /// <summary>
        /// Set by ClearDistanceAhead when the obstacle belongs to another customer car;
        /// IsStoppedOnArrival reads it to tell queuing from blockage.
        /// </summary>
        private CarMechanicArrivalVehicle blockingCustomer;
        private HighwayTraffic traffic;
        private CarMechanicArrivalButton arrivals;
        private Transform driverHead;
        private Quaternion neutralHeadLocalRotation;
        /// <summary>
        /// Buffer shared by both overlap queries; a result of exactly 64 hits counts as blocked,
        /// because more colliders may be hidden.
        /// </summary>
        private readonly Collider[] overlaps = new Collider[64];
        private BoxCollider vehicleCollider;
        private MaterialPropertyBlock lights;
        public bool IsArriving => isArriving;
        public bool IsDeparting => isDeparting;
        public bool HasDeparted => departed;
        /// <summary>
        /// True once the car has passed the end of the section that follows the first highwayMerge
        /// section by 3 m. With departure sectionEnds of [10, 25, 40] and the merge at index 0,
        /// that is travelled &gt;= 28. If the merge section is the last one or is missing, this
        /// stays false until departed.
        /// </summary>
        public bool HasRejoinedHighway
        {
            get
            {
                if (departed) return true;
                if (!isDeparting || sectionEnds == null) return false;
                for (int index = 0; index + 1 < departureRoute.Length; index++)
                    if (departureRoute[index].highwayMerge) return travelled >= sectionEnds[index + 1] + 3f;
                return false;
            }
        }
        /// <summary>
        /// Parked between arrival and departure; travelled &gt; 0 rules out a freshly reset car
        /// sitting at the route start.
        /// </summary>
        public bool IsAtWindow => gameObject.activeInHierarchy && !isArriving && !isDeparting && !departed && travelled > 0f;
        /// <summary>
        /// True for a stopped car (below 0.1 m/s) while the service exit is clear, when the car is
        /// either at the window or queued past the junction behind a customer still being served:
        /// that customer is not departing, still has patience, and is at the window or has started
        /// its patience timer.
        /// </summary>
        public bool IsStoppedOnArrival => gameObject.activeInHierarchy && !isDeparting && !departed && speed < .1f && (arrivals == null || !arrivals.IsServiceExitOccupied) &&
                                          (IsAtWindow || (isArriving && travelled >= junctionExit && blockingCustomer != null && !blockingCustomer.IsDeparting && blockingCustomer.Order != null && !blockingCustomer.Order.OutOfPatience && (blockingCustomer.IsAtWindow || blockingCustomer.Order.PatienceEndsAt > 0)));
        public CustomerOrder Order { get; private set; }
        public CavemanRaid Raid { get; private set; }
        public MonkeyAttack Monkey { get; private set; }
        public DinosaurAttack Dinosaur { get; private set; }
        private Material runtimeCarPaintMaterial;
        private ForestVehiclePresentation forestPresentation;
        private DinosaurVehiclePresentation dinosaurPresentation;
        public bool IsMonkey { get; private set; }
        private bool displayedMonkey;
        /// <summary>
        /// While this is true, Update freezes all movement and departure timeouts.
        /// </summary>
        public bool DriverOutside => (Raid != null && Raid.Active) || (Monkey != null && Monkey.Active) || (Dinosaur != null && Dinosaur.Active);
        public bool IsDinosaur => WorldSync.Instance != null && WorldSync.Instance.CurrentMap == 2;
        /// <summary>
        /// Species follows the visit index, with negative indices treated as 0.
        /// </summary>
        public int DinosaurSpecies => DinosaurCatalog.SpeciesFor(Mathf.Max(0, visitIndex));
        /// <summary>
        /// Falls back to a fixed seat offset in the car's local space when no head bone was found.
        /// </summary>
        public Vector3 DriverPosition => IsDinosaur ? transform.TransformPoint(DinosaurVehiclePresentation.ServicePoint) :
            driverHead != null ? driverHead.position : transform.TransformPoint(new Vector3(-.5f, 1.5f, .4f));
        /// <summary>
        /// Because of this switch, RebuildRoute must run after the departure flags change, or the
        /// tables describe the wrong route.
        /// </summary>
        private RouteSection[] CurrentRoute => isDeparting || departed ? departureRoute : route;
        public bool IsYielding { get; private set; }
        public float Speed => speed;
        /// <summary>
        /// An empty route makes movement use the timed lerp between startPosition and stopPosition
        /// instead.
        /// </summary>
        public bool HasRoute => CurrentRoute != null && CurrentRoute.Length != 0;

        /// <summary>
        /// Reuses or adds each helper component, finds the first HighwayTraffic and arrival button
        /// in the scene, and places the car at the start of its route.
        /// </summary>
        private void Awake()
        {
            // Attaches the shared vehicle sound to this car.
            VehicleAudio.Attach(gameObject, true, 0);
            vehicleCollider = GetComponent<BoxCollider>();
            lights = new MaterialPropertyBlock();
            Order = TryGetComponent(out CustomerOrder order) ? order : gameObject.AddComponent<CustomerOrder>();
            Raid = TryGetComponent(out CavemanRaid raid) ? raid : gameObject.AddComponent<CavemanRaid>();
            Monkey = TryGetComponent(out MonkeyAttack monkey) ? monkey : gameObject.AddComponent<MonkeyAttack>();
            Dinosaur = TryGetComponent(out DinosaurAttack dinosaur) ? dinosaur : gameObject.AddComponent<DinosaurAttack>();
            forestPresentation = TryGetComponent(out ForestVehiclePresentation forest) ? forest : gameObject.AddComponent<ForestVehiclePresentation>();
            traffic = UnityEngine.Object.FindAnyObjectByType<HighwayTraffic>();
            arrivals = UnityEngine.Object.FindAnyObjectByType<CarMechanicArrivalButton>();
            // Before any visit is prepared, visitIndex is -1, so the presentation starts from
            // visit 0.
            ApplyCustomerPresentation(Mathf.Max(0, visitIndex));
            RebuildRoute(); SetPose(0);
        }

        /// <summary>Clears pooled state before the manager activates a customer for the given visit.</summary>
        public void PrepareCustomer(int customerVisitIndex)
        {
            visitIndex = Mathf.Max(0, customerVisitIndex);
            DriverHealth = IsDinosaur ? DinosaurCatalog.HealthFor(DinosaurSpecies) : 100; if (Order == null) Order = TryGetComponent(out CustomerOrder order) ? order : gameObject.AddComponent<CustomerOrder>(); if (Raid == null) Raid = TryGetComponent(out CavemanRaid raid) ? raid : gameObject.AddComponent<CavemanRaid>(); if (Monkey == null) Monkey = TryGetComponent(out MonkeyAttack monkey) ? monkey : gameObject.AddComponent<MonkeyAttack>(); if (Dinosaur == null) Dinosaur = TryGetComponent(out DinosaurAttack dinosaur) ? dinosaur : gameObject.AddComponent<DinosaurAttack>(); if (forestPresentation == null) forestPresentation = TryGetComponent(out ForestVehiclePresentation forest) ? forest : gameObject.AddComponent<ForestVehiclePresentation>(); Raid.ResetVisit(true); Monkey.ResetVisit(true); Dinosaur?.ResetVisit();
            IsMonkey = WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.ForestMap && UnityEngine.Random.value < BananaCustomerChance; Order.ConfigureForVisit(visitIndex); ApplyCustomerPresentation(visitIndex);
        }

        /// <summary>Returns the pooled vehicle to its arrival route.</summary>
        public void PrepareArrivalRoute()
        {
            // The flags must clear before RebuildRoute so that CurrentRoute returns the arrival
            // sections.
            isDeparting = departed = false; RebuildRoute();
        }

        /// <summary>Swaps the route data when the world map changes and resets the current visit's combat state.</summary>
        public void SwitchWorldRoutes(RouteSection[] incoming, RouteSection[] outgoing)
        {
            // The window state is read before the reset below, because clearing the flags would
            // make IsAtWindow false.
            ReleaseJunction(); bool atWindow = IsAtWindow;
            // Only the world authority rerolls the monkey state; other peers receive IsMonkey
            // through ApplyNetworkState.
            Raid?.ResetVisit(true); Monkey?.ResetVisit(true); Dinosaur?.ResetVisit(); DriverHealth = IsDinosaur ? DinosaurCatalog.HealthFor(DinosaurSpecies) : 100; if (MultiplayerSession.WorldAuthority) IsMonkey = WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.ForestMap && UnityEngine.Random.value < BananaCustomerChance;
            // Clearing the cache forces the presentation to refresh for the new map.
            displayedVisit = -1; ApplyCustomerPresentation(Mathf.Max(0, visitIndex));
            if (MultiplayerSession.WorldAuthority && Order != null) Order.ConfigureForVisit(Mathf.Max(0, visitIndex));
            route = incoming; departureRoute = outgoing; isArriving = isDeparting = departed = isTurningHead = IsYielding = false;
            // RebuildRoute must run before RouteLength is read, since the length comes from the
            // new distance table. A car that was at the window is placed at the end of the new
            // arrival route.
            elapsed = headTurnElapsed = travelled = speed = 0; nextYield = 0; RebuildRoute(); travelled = atWindow ? RouteLength : 0; SetPose(travelled);
            // A car that was still on the road is hidden until it is used again.
            if (!atWindow) gameObject.SetActive(false);
        }

        /// <summary>
        /// Resets every movement, timeout and junction field for a new arrival. If no visit was
        /// prepared, visit 0 is prepared first.
        /// </summary>
        internal void BeginArrival()
        {
            ReleaseJunction();
            blockingCustomer = null; DepartureTimedOut = false; departureAge = departureStall = lastDepartureProgress = 0f;
            elapsed = headTurnElapsed = travelled = speed = stopWait = 0; nextYield = 0; stoppedSection = -1; isDeparting = departed = false;
            if (visitIndex < 0) PrepareCustomer(0); else Order.ConfigureForVisit(visitIndex); isArriving = true; isTurningHead = IsYielding = false; RebuildRoute(); SetPose(0);
            if (driverHead != null) driverHead.localRotation = neutralHeadLocalRotation;
            // The car enters at the first section's cruise speed instead of starting from rest.
            speed = EntrySpeed;
        }

        /// <summary>
        /// Runs only on the world authority. Departure timers advance before movement, so a timeout
        /// can end the departure before the car moves this frame.
        /// </summary>
        private void Update()
        {
            if (!MultiplayerSession.WorldAuthority || DriverOutside) return;
            if (isDeparting)
            {
                departureAge += Time.deltaTime;
                // Progress is measured against the last checkpoint. At 0.1 m/s the car gains 0.25
                // m in 2.5 s, which resets the stall timer long before the 15 s limit.
                if (travelled - lastDepartureProgress >= .25f) { departureStall = 0f; lastDepartureProgress = travelled; }
                else departureStall += Time.deltaTime;
                if (departureStall >= DepartureStallTimeout || departureAge >= DepartureTimeout) { DepartureTimedOut = true; FinishDeparture(); return; }
            }
            // During the departure delay the head turn runs backwards and the car stays put, but
            // the age and stall timers still run.
            if (isDeparting && departureDelay > 0f)
            {
                departureDelay = Mathf.Max(0, departureDelay - Time.deltaTime);
                headTurnElapsed = Mathf.Max(0, headTurnElapsed - Time.deltaTime);
                ApplyHeadPose();
            }
            else if (isArriving || isDeparting) AdvanceArrival(Time.deltaTime);
            if (isTurningHead) UpdateHeadTurn();
        }

        /// <summary>A raid anchors the already arrived automobile without advancing or changing its shared route.</summary>
        internal void PauseForRaid()
        {
            speed = 0; isTurningHead = false; SetLights(brakeLights, true, Color.red);
        }

        /// <summary>Begins departure from the current anchored position through the regular service exit route.</summary>
        internal void BeginDeparture()
        {
            // Ignored unless this peer has authority, the driver is inside, the car is parked at
            // the window, and an exit route exists.
            if (!MultiplayerSession.WorldAuthority || DriverOutside || !IsAtWindow || departureRoute.Length == 0) return;
            // With headTurnDuration at 0.45 s, the car waits 0.65 s so the head can return to
            // neutral. travelled resets because the departure route starts at the window.
            isTurningHead = false; isDeparting = true; departureAge = departureStall = lastDepartureProgress = 0f; departureDelay = headTurnDuration + .2f; elapsed = travelled = speed = stopWait = 0;
            // isDeparting is already set here, so RebuildRoute samples the departure route.
            nextYield = 0; stoppedSection = -1; RebuildRoute();
        }

        /// <summary>
        /// Builds the sample tables for CurrentRoute and locates the junction. Arc length is
        /// approximated by summing chords between evenly spaced Bézier parameters.
        /// </summary>
        public void RebuildRoute()
        {
            junctionEntry = float.PositiveInfinity;
            junctionExit = 0f;
            if (!HasRoute) return;
            var path = CurrentRoute; int samples = path.Length * SamplesPerSection + 1;
            distances = new float[samples]; speedLimits = new float[samples]; sectionEnds = new float[path.Length];
            Vector3 previous = path[0].start;
            // Sample 0 takes the first section's limit, scaled by 0.7 and Pace like every other
            // sample.
            speedLimits[0] = path[0].speedLimit * .7f * Pace;
            for (int sectionIndex = 0; sectionIndex < path.Length; sectionIndex++)
            {
                for (int sample = 1; sample <= SamplesPerSection; sample++)
                {
                    int i = sectionIndex * SamplesPerSection + sample;
                    Vector3 point = Point(path[sectionIndex], sample / (float)SamplesPerSection);
                    distances[i] = distances[i - 1] + Vector3.Distance(previous, point);
                    speedLimits[i] = path[sectionIndex].speedLimit * .7f * Pace; previous = point;
                }
                sectionEnds[sectionIndex] = distances[(sectionIndex + 1) * SamplesPerSection];
            }
            // Only arrivals must come to rest at the window; departures leave the route at cruise
            // speed.
            if (!isDeparting && !departed) speedLimits[samples - 1] = 0;
            // Backward pass that caps each sample at sqrt(next² + 2·braking·gap), so the required
            // deceleration never exceeds DrivingBraking. With braking 4, Pace 1 and an end speed
            // of 0, the sample 1 m earlier is capped at sqrt(8) ≈ 2.83 m/s.
            for (int i = samples - 2; i >= 0; i--) speedLimits[i] = Mathf.Min(speedLimits[i], Mathf.Sqrt(speedLimits[i + 1] * speedLimits[i + 1] + 2 * DrivingBraking * (distances[i + 1] - distances[i])));

            // The departure junction is the first highwayMerge section; the arrival junction is
            // the first yieldToTraffic section.
            int junction = Array.FindIndex(path, section => (isDeparting || departed) ? section.highwayMerge : section.yieldToTraffic);
            if (junction < 0 && !isDeparting && !departed)
            {
                Vector3 highwayDirection = (path[0].end - path[0].start).normalized;
                // Fallback for arrivals: the first section whose chord, crossed with the first
                // section's direction, has a magnitude above 2, meaning the chord length times the
                // sine of the turn angle exceeds 2 m.
                junction = Array.FindIndex(path, s => Vector3.Cross(s.end - s.start, highwayDirection).magnitude > 2);
            }
            // The claim starts 6 m before the junction section begins, never below 0.
            junctionEntry = junction < 0 ? float.PositiveInfinity : Mathf.Max(0, (junction == 0 ? 0 : sectionEnds[junction - 1]) - 6f);
            // The claim ends 4 m past the end of the section after the junction (or of the
            // junction section itself when it is last), capped at the route length. With
            // sectionEnds of [20, 35, 50] and the junction at 1, entry is 14 and exit is min(50,
            // 54) = 50.
            junctionExit = junction < 0 ? 0 : Mathf.Min(RouteLength, sectionEnds[Mathf.Min(junction + 1, path.Length - 1)] + 4f);
        }


        /// <summary>
        /// Returns how far this car may still drive before the junction: infinite once past the
        /// exit, while still far away, or while it holds the junction; otherwise the gap to
        /// junctionEntry.
        /// </summary>
        private float JunctionClearance()
        {
            if (travelled >= junctionExit) { ReleaseJunction(); return float.PositiveInfinity; }
            float gap = Mathf.Max(0, junctionEntry - travelled);
            // "Far" means beyond max(8 m, stopping distance + 2 m), so the claim is made only
            // inside the car's braking horizon.
            if (gap > Mathf.Max(8f, speed * speed / (2 * DrivingBraking) + 2f)) return float.PositiveInfinity;
            // An owner that was deactivated loses its claim to the first car that asks.
            if (junctionOwner == null || !junctionOwner.gameObject.activeInHierarchy) junctionOwner = this;
            return junctionOwner == this ? float.PositiveInfinity : gap;
        }

        private void ReleaseJunction() { if (junctionOwner == this) junctionOwner = null; }
        /// <summary>
        /// Deactivation, including FinishDeparture, frees the shared junction.
        /// </summary>
        private void OnDisable() { ReleaseJunction(); }

        /// <summary>
        /// Maps a distance along the route to a pose. The distance is located in the sample table,
        /// interpolated within its chord, and turned into a section-local parameter; the Bézier
        /// point and derivative are then evaluated there. For example, sample index 85 with
        /// fraction 0.5 gives section 1 at t = 5.5 / 80.
        /// </summary>
        public void EvaluateRoute(float distance, out Vector3 position, out Quaternion rotation)
        {
            // Without a route, the distance argument is used as a 0..1 lerp fraction.
            var path = CurrentRoute; if (!HasRoute) { position = Vector3.Lerp(startPosition, stopPosition, distance); rotation = parkedRotation; return; }
            if (distances == null) RebuildRoute();
            int index = SampleIndex(distance), section = Mathf.Min(index / SamplesPerSection, path.Length - 1);
            float fraction = Mathf.InverseLerp(distances[index], distances[index + 1], distance), sectionFraction = (index % SamplesPerSection + fraction) / SamplesPerSection;
            var r = path[section]; position = Point(r, sectionFraction);
            Vector3 tangent = 3 * (1 - sectionFraction) * (1 - sectionFraction) * (r.controlA - r.start) + 6 * (1 - sectionFraction) * sectionFraction * (r.controlB - r.controlA) + 3 * sectionFraction * sectionFraction * (r.end - r.controlB);
            // The tangent is flattened so the car only yaws; a near-zero tangent keeps
            // parkedRotation.
            tangent.y = 0; rotation = tangent.sqrMagnitude > .0001f ? Quaternion.LookRotation(tangent) : parkedRotation;
        }
        /// <summary>
        /// A missed BinarySearch returns the complement of the next larger index, so ~i - 1 is the
        /// sample below. The clamp keeps index + 1 valid, and the search relies on distances never
        /// decreasing, which the cumulative sums guarantee.
        /// </summary>
        private int SampleIndex(float distance) { int i = Array.BinarySearch(distances, Mathf.Clamp(distance, 0, RouteLength)); if (i < 0) i = ~i - 1; return Mathf.Clamp(i, 0, distances.Length - 2); }
        /// <summary>
        /// Cubic Bernstein form of the Bézier curve.
        /// </summary>
        private static Vector3 Point(RouteSection r, float t) { float m = 1 - t; return m * m * m * r.start + 3 * m * m * t * r.controlA + 3 * m * t * t * r.controlB + t * t * t * r.end; }
        private void SetPose(float distance) { EvaluateRoute(distance, out var position, out var rotation); transform.SetPositionAndRotation(position, rotation); }

        /// <summary>
        /// Moves the car in fixed steps of at most 0.02 s, with the frame time capped at 0.25 s;
        /// 0.05 s runs as 0.02, 0.02 and 0.01. Each step applies the speed limits in order: table
        /// limit, barrier, junction, then obstacle.
        /// </summary>
        private void AdvanceArrival(float deltaTime)
        {
            var path = CurrentRoute;
            float budget = Mathf.Min(deltaTime, .25f);
            while (budget > 0f && (isArriving || isDeparting))
            {
                float step = Mathf.Min(budget, .02f); budget -= step; elapsed += step;
                if (!HasRoute)
                {
                    // Smootherstep easing for the route-less fallback.
                    float t = Mathf.Clamp01(elapsed * Pace / arrivalDuration), eased = t * t * t * (t * (t * 6f - 15f) + 10f); SetPose(eased);
                    if (t >= 1f) { FinishArrival(); continue; }
                    continue;
                }
                while (nextYield < path.Length && ((!path[nextYield].yieldToTraffic && !path[nextYield].stopBeforeTurn && !path[nextYield].highwayMerge) || travelled > sectionEnds[nextYield] + .025f)) nextYield++;
                float barrier = nextYield < path.Length ? sectionEnds[nextYield] : float.PositiveInfinity;
                float limit = speedLimits[SampleIndex(travelled)];
                float gap = Mathf.Max(0, barrier - travelled);
                // A stop line still has to be served unless it was already marked as stopped.
                bool wait = nextYield < path.Length && path[nextYield].stopBeforeTurn && stoppedSection != nextYield;
                // After one second at rest within 0.025 m of the line, the stop counts as served
                // and the car may go on.
                if (wait && gap < .025f && speed < .1f) { stopWait += step; if (stopWait >= 1f) { stoppedSection = nextYield; stopWait = 0; wait = false; } }
                // The car yields only inside the braking horizon of the barrier, and only when a
                // stop is pending, the yield box is occupied, or HighwayTraffic refuses a
                // southbound merge at the section's end z.
                bool yield = nextYield < path.Length && gap < Mathf.Max(8f, speed * speed / (2 * DrivingBraking) + 2f) && (wait || YieldAreaBlocked(path[nextYield]) || (path[nextYield].highwayMerge && traffic != null && !traffic.CanMergeSouthbound(path[nextYield].end.z)));
                // Caps speed so the car can still stop at the barrier: v = sqrt(2·braking·gap).
                if (yield) limit = Mathf.Min(limit, Mathf.Sqrt(2 * DrivingBraking * gap));
                // At the barrier the car is held exactly at rest.
                IsYielding = yield && gap < .025f; if (IsYielding) speed = limit = 0;

                // Probes at least 3 m ahead, or stopping distance plus 2 m at speed.
                float clearDistance = ClearDistanceAhead(Mathf.Max(3f, speed * speed / (2 * DrivingBraking) + 2f));
                float junctionGap = JunctionClearance(); limit = Mathf.Min(limit, Mathf.Sqrt(2 * DrivingBraking * junctionGap));
                if (junctionGap < .025f) { IsYielding = true; speed = limit = 0f; }
                // Keeps a 0.5 m margin from the nearest obstacle ahead.
                limit = Mathf.Min(limit, Mathf.Sqrt(2 * DrivingBraking * Mathf.Max(0, clearDistance - .5f)));
                float previousSpeed = speed;
                // Braking rate applies when slowing down and acceleration rate when speeding up.
                speed = Mathf.MoveTowards(speed, limit, (limit < speed ? DrivingBraking : DrivingAcceleration) * step);
                // Trapezoid distance for the step, never closing within 0.3 m of the obstacle.
                float advance = Mathf.Min((previousSpeed + speed) * .5f * step, Mathf.Max(0, clearDistance - .3f));
                // Advance is also clipped so the car never crosses an active barrier or the
                // junction entry.
                if (yield) advance = Mathf.Min(advance, gap);
                advance = Mathf.Min(advance, junctionGap);
                travelled = Mathf.Min(RouteLength, travelled + advance);
                SetPose(travelled);
                int section = Mathf.Min(SampleIndex(travelled) / SamplesPerSection, path.Length - 1);
                // Indicators blink on an 0.8 s cycle: on for the first 0.4 s, based on elapsed
                // route time.
                SetLights(rightIndicators, path[section].signalRight && elapsed % .8f < .4f, new Color(1f, .38f, .015f));
                SetLights(leftIndicators, path[section].signalLeft && elapsed % .8f < .4f, new Color(1f, .38f, .015f));
                // Brake lights show when the target speed drops more than 0.05 below the previous
                // speed, while yielding, or when nearly stopped.
                SetLights(brakeLights, limit < previousSpeed - .05f || IsYielding || speed < .1f, Color.red);
                // Reaching within 0.015 m of the end finishes the phase and ends this frame's
                // loop.
                if (RouteLength - travelled < .015f) { if (isDeparting) FinishDeparture(); else FinishArrival(); return; }
            }
        }

        /// <summary>
        /// Only yieldToTraffic sections check their box; colliders belonging to this car are
        /// ignored.
        /// </summary>
        private bool YieldAreaBlocked(RouteSection section)
        {
            if (!section.yieldToTraffic) return false;
            Bounds area = section.yieldArea.size == Vector3.zero ? frontageYieldArea : section.yieldArea;
            int count = Physics.OverlapBoxNonAlloc(area.center, area.extents, overlaps, Quaternion.identity, ObstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) if (!overlaps[i].transform.IsChildOf(transform)) return true;
            return count == overlaps.Length; // Treat a saturated query as occupied.
        }

        /// <summary>
        /// Slides a box the size of the car's collider footprint along the route every 0.4 m and
        /// returns the first probe distance with a foreign collider. The box's half height is
        /// capped at 0.65 and its centre is lifted to local y = 1. With a 3 m lookahead the probes
        /// run 0, 0.4, … 2.8; a hit at 0 stops the car.
        /// </summary>
        private float ClearDistanceAhead(float lookahead)
        {
            // Cleared on every call, so it names only the current obstacle.
            blockingCustomer = null;
            if (vehicleCollider == null) return lookahead;
            Vector3 arrivalHalf = vehicleCollider.size * .5f; arrivalHalf.y = Mathf.Min(.65f, arrivalHalf.y);
            Vector3 arrivalCenter = vehicleCollider.center; arrivalCenter.y = 1f;
            for (float probe = 0; probe <= lookahead; probe += .4f)
            {
                EvaluateRoute(Mathf.Min(RouteLength, travelled + probe), out var position, out var rotation);
                int count = Physics.OverlapBoxNonAlloc(position + rotation * arrivalCenter, arrivalHalf, overlaps,
                    rotation, ObstacleMask, QueryTriggerInteraction.Ignore);
                // The obstacle may have no parent car, in which case blockingCustomer stays null.
                for (int i = 0; i < count; i++) if (!overlaps[i].transform.IsChildOf(transform)) { blockingCustomer = overlaps[i].GetComponentInParent<CarMechanicArrivalVehicle>(); return probe; }
                if (count == overlaps.Length) return probe; // Saturated overlap buffer: never assume hidden space is clear.
            }
            return lookahead;
        }

        /// <summary>
        /// Records the logical light state for the network before checking the renderers, then
        /// tints each renderer through the shared property block.
        /// </summary>
        private void SetLights(Renderer[] renderers, bool on, Color color)
        {
            // Monkey and dinosaur customers have their car lights turned off and hidden.
            if (IsMonkey || IsDinosaur) on = false;
            if (renderers == rightIndicators) networkIndicator = on; if (renderers == leftIndicators) networkLeftIndicator = on; if (renderers == brakeLights) networkBrake = on;
            if (renderers == null || lights == null) return;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue; renderer.forceRenderingOff = IsMonkey || IsDinosaur; renderer.GetPropertyBlock(lights);
                // Lights that are off keep 15% of their base colour and no emission; lights that
                // are on glow at three times the colour.
                lights.SetColor("_BaseColor", color * (on ? 1 : .15f));
                lights.SetColor("_EmissionColor", color * (on ? 3 : 0));
                renderer.SetPropertyBlock(lights);
            }
        }

        /// <summary>
        /// The opening customer drives 2.5 times faster. Acceleration and braking scale with Pace²,
        /// so stopping distance v²/(2a) stays the same in metres while the drive takes less time.
        /// </summary>
        private float Pace => IsOpeningCustomer ? 2.5f : 1f;
        private float DrivingAcceleration => acceleration * Pace * Pace;
        private float DrivingBraking => braking * Pace * Pace;
        /// <summary>
        /// Always read from the arrival route, whatever the current phase.
        /// </summary>
        public float EntrySpeed => route.Length == 0 ? 0f : route[0].speedLimit * .7f * Pace;
        /// <summary>
        /// True only for visit 1 on the car mechanic map on day 1.
        /// </summary>
        public bool IsOpeningCustomer => visitIndex == 1 && WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.CarMechanicMap && WorldSync.Instance.Day.DayNumber == 1;

        /// <summary>
        /// Zero until RebuildRoute has built the tables.
        /// </summary>
        public float RouteLength => distances == null ? 0 : distances[distances.Length - 1];
        public float DistanceTravelled => travelled;
        /// <summary>
        /// A rough estimate: a 60 m route gives 60 / 3 + 8 = 28 s.
        /// </summary>
        public float EstimatedDuration => HasRoute ? RouteLength / 3f + 8f : arrivalDuration;
        /// <summary>
        /// Runs the arrival setup and its completion in one call, so the car appears already
        /// parked.
        /// </summary>
        internal void StartParked()
        {
            BeginArrival(); FinishArrival();
        }

        /// <summary>
        /// Snaps the car to the authored parked pose rather than the route's end pose. travelled
        /// becomes the full route length, or 1 as the fallback lerp's full fraction.
        /// </summary>
        private void FinishArrival()
        {
            ReleaseJunction();
            transform.SetPositionAndRotation(stopPosition, parkedRotation);
            travelled = HasRoute ? RouteLength : 1; speed = 0; isArriving = IsYielding = false;
            // A customer that is already out of patience tries a patience action and departs at
            // once if none begins.
            if (Order.OutOfPatience) { if (!TryBeginPatienceAction()) BeginDeparture(); }
            else
            {
                // The head turn runs only when a head bone was found.
                Order.StartPatience(); isTurningHead = driverHead != null; headTurnElapsed = 0f;
                SetLights(rightIndicators, false, new Color(1f, .38f, .015f)); SetLights(leftIndicators, false, new Color(1f, .38f, .015f)); SetLights(brakeLights, true, Color.red);
            }
        }

        /// <summary>Applies direct shooter damage. A driver killed inside the vehicle explodes with it.</summary>
        public bool DamageDriver(int amount, out bool explosion, out Vector3 center, NetworkPlayer shooter = null)
        {
            explosion = false; center = transform.position + Vector3.up;
            if (!MultiplayerSession.WorldAuthority || DriverHealth <= 0 || !gameObject.activeInHierarchy || Order.IsTutorialCustomer) return false;
            DriverHealth = Mathf.Max(0, DriverHealth - amount);
            if (DriverHealth == 0)
            {
                // A dinosaur dies in place: the car stays active, releases the junction and
                // becomes reusable after 20 s.
                if (IsDinosaur) { explosion = true; ReleaseJunction(); Dinosaur.Die(); ReusableAt = Time.time + 20f; return true; }
                // An explosion happens only when the driver is inside the car; the car is removed
                // at once and becomes reusable after 10 s.
                explosion = !DriverOutside; ReusableAt = Time.time + 10f; FinishDeparture();
            }
            // A surviving dinosaur turns on the player who shot it.
            if (IsDinosaur && DriverHealth > 0 && shooter != null) Dinosaur.Provoke(shooter);
            return true;
        }

        private void FinishDeparture()
        {
            ReleaseJunction();
            // Deactivation also triggers OnDisable, which releases the junction again harmlessly.
            isDeparting = false; departed = true; IsYielding = false; gameObject.SetActive(false);
        }

        internal void RetireDinosaur() => FinishDeparture();

        /// <summary>Routes patience expiry to the dinosaur, monkey or raider before an anchored order may depart.</summary>
        internal bool TryBeginPatienceAction() => IsDinosaur ? Dinosaur.TryBegin() : IsMonkey ? Monkey.TryBegin() : Order.IsCaveman && Raid.TryBegin();

        /// <summary>
        /// Picks the seated character, car paint, light visibility and hitbox for a visit and the
        /// current map. The result is cached, so repeated calls for the same state do nothing.
        /// </summary>
        private void ApplyCustomerPresentation(int customerVisitIndex)
        {
            // Style cycles through the characters: visit 7 with 3 characters gives style 1. With
            // no characters, style is -1.
            int style = customerCharacters != null && customerCharacters.Length > 0 ? customerVisitIndex % customerCharacters.Length : -1; bool forest = WorldSync.Instance != null && WorldSync.Instance.CurrentMap == CityDefinition.ForestMap;
            // Equal visit indices alone do not prove unchanged presentation; also require the presented map,
            // the banana state and the required child references.
            if (displayedVisit == customerVisitIndex && displayedMap == (IsDinosaur ? 2 : forest ? 1 : 0) && displayedMonkey == IsMonkey && (driverHead != null || IsDinosaur)) return;
            // Only the chosen character is shown, and none on the forest map or for dinosaurs.
            if (customerCharacters != null)
                for (int i = 0; i < customerCharacters.Length; i++)
                    if (customerCharacters[i] != null)
                        customerCharacters[i].SetActive(!forest && !IsDinosaur && i == style);
            CombatHitbox.AddVehicleSurfaces(transform);
            dinosaurPresentation ??= TryGetComponent(out DinosaurVehiclePresentation presentation) ? presentation : gameObject.AddComponent<DinosaurVehiclePresentation>();
            // The dinosaur presentation is cleared first, then set below for the current state.
            dinosaurPresentation.SetDinosaur(false, 0, 0, null, null);
            forestPresentation.SetBanana(forest && IsMonkey);
            dinosaurPresentation.SetDinosaur(IsDinosaur, DinosaurSpecies, customerVisitIndex, this, null);
            SetLightVisibility(rightIndicators, !IsMonkey && !IsDinosaur); SetLightVisibility(leftIndicators, !IsMonkey && !IsDinosaur);
            SetLightVisibility(brakeLights, !IsMonkey && !IsDinosaur);
            Raid?.SetForest(forest && !IsMonkey);
            Monkey?.SetSelected(forest && IsMonkey);
            // The hitbox parent is the dinosaur passenger, the forest monkey or raider seat, the
            // chosen character, or the car itself when nothing else applies.
            Transform person = IsDinosaur ? dinosaurPresentation.Passenger.transform : forest && IsMonkey ? Monkey.Seated.transform : forest ? Raid.Seated.transform : style >= 0 ? customerCharacters[style].transform : transform;
            if (!forest && !IsDinosaur && style >= 0) ApplyMaleStyle(customerCharacters[style], style);
            // The seated models carry no reliable collider, so add a local hitbox for the person.
            if (!IsDinosaur && person.Find("Person hitbox") == null)
            {
                // Placed at a seat offset from the car (or just below the monkey's head), then
                // rescaled by the inverse of the parent's lossy scale so the boxes keep world-unit
                // sizes. The two boxes cover the body and the head.
                var hitbox = new GameObject("Person hitbox").transform;
                hitbox.SetParent(person, true);
                hitbox.SetPositionAndRotation(transform.TransformPoint(IsMonkey ? ForestVehiclePresentation.MonkeyHead - Vector3.up * .3f : new Vector3(-.48f, 1.22f, .34f)), transform.rotation);
                hitbox.localScale = new Vector3(1f / person.lossyScale.x, 1f / person.lossyScale.y, 1f / person.lossyScale.z);
                CombatHitbox.Attach(hitbox, Vector3.zero, new Vector3(.43f, .48f, .35f), this, null);
                CombatHitbox.Attach(hitbox, new Vector3(0f, .34f, 0f), new Vector3(.28f, .28f, .28f), this, null);
            }
            CombatHitbox.AddVehicleSurfaces(transform);
            // Searches the chosen person's hierarchy depth-first for a bone named "Head".
            driverHead = IsDinosaur ? null : FindDescendant(person, "Head");
            if (driverHead != null) neutralHeadLocalRotation = driverHead.localRotation;
            // The paint cycles through six colours by visit index.
            ApplyCarPaint(CarColors[customerVisitIndex % CarColors.Length]);
            displayedVisit = customerVisitIndex; displayedMap = IsDinosaur ? 2 : forest ? 1 : 0; displayedMonkey = IsMonkey;
        }

        /// <summary>
        /// Hides or shows the lights without changing their colour.
        /// </summary>
        private static void SetLightVisibility(Renderer[] renderers, bool visible) { foreach (var renderer in renderers) if (renderer != null) renderer.forceRenderingOff = !visible; }

        /// <summary>
        /// In play mode the paint slot gets one material copy that is recoloured for each customer,
        /// and any per-slot property block is cleared so it cannot override the new colour. Outside
        /// play mode only a property block is written, so no material is created.
        /// </summary>
        private void ApplyCarPaint(Color color)
        {
            if (carRenderer == null || carRenderer.sharedMaterials.Length <= carPaintMaterialIndex) return;
            if (Application.isPlaying)
            {
                // Create the paint instance material once and reuse it for every later customer.
                if (runtimeCarPaintMaterial == null)
                {
                    var materials = carRenderer.sharedMaterials;
                    var source = materials[carPaintMaterialIndex];
                    if (source == null) return;
                    runtimeCarPaintMaterial = new Material(source) { name = source.name + " (Customer Paint)" };
                    materials[carPaintMaterialIndex] = runtimeCarPaintMaterial;
                    carRenderer.sharedMaterials = materials;
                }
                SetMaterialColor(runtimeCarPaintMaterial, color);
                carRenderer.SetPropertyBlock(null, carPaintMaterialIndex);
            }
            if (!Application.isPlaying) { var block = new MaterialPropertyBlock(); carRenderer.GetPropertyBlock(block, carPaintMaterialIndex); block.SetColor(BaseColorId, color); block.SetColor(BaseColorFactorId, color); block.SetColor(ColorId, color); carRenderer.SetPropertyBlock(block, carPaintMaterialIndex); }
        }

        /// <summary>
        /// Each character object is styled once; since character i is always chosen with style i,
        /// one pass is enough. Only materials whose names contain "shirt" or "hair" are copied and
        /// recoloured, with shirt and hair colours cycling by style.
        /// </summary>
        private void ApplyMaleStyle(GameObject character, int styleIndex)
        {
            if (!Application.isPlaying || character == null || !styledCharacters.Add(character)) return;
            Color shirt = ShirtColors[styleIndex % ShirtColors.Length];
            foreach (var renderer in character.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials; bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var source = materials[i]; if (source == null) continue;
                    bool clothing = source.name.IndexOf("shirt", StringComparison.OrdinalIgnoreCase) >= 0,
                         grooming = source.name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!clothing && !grooming) continue;
                    var copy = new Material(source) { name = source.name + $" (Customer {styleIndex + 1})" };
                    Color[] hair = { new Color(.16f,.07f,.025f), new Color(.035f,.025f,.02f), new Color(.65f,.68f,.72f), new Color(.53f,.2f,.055f) };
                    // Copies are kept in a list so OnDestroy can destroy them.
                    SetMaterialColor(copy, clothing ? shirt : hair[styleIndex % hair.Length]); materials[i] = copy; runtimeCharacterMaterials.Add(copy); changed = true;
                }
                // Other materials stay shared; only the copied shirt and hair materials are assigned.
                if (changed) renderer.sharedMaterials = materials;
            }
        }
        /// <summary>
        /// Sets whichever of the three colour properties the shader defines.
        /// </summary>
        private static void SetMaterialColor(Material material, Color color)
        {
            if (material.HasProperty(BaseColorId)) material.SetColor(BaseColorId, color);
            if (material.HasProperty(BaseColorFactorId)) material.SetColor(BaseColorFactorId, color);
            if (material.HasProperty(ColorId)) material.SetColor(ColorId, color);
        }
        /// <summary>
        /// Destroys the material copies this component created.
        /// </summary>
        private void OnDestroy()
        {
            if (runtimeCarPaintMaterial != null) Destroy(runtimeCarPaintMaterial);
            foreach (var material in runtimeCharacterMaterials) if (material != null) Destroy(material);
            runtimeCharacterMaterials.Clear();
        }
        private static readonly Color[] CarColors =
        {
            new Color(.02f, .61f, .9f), new Color(.93f, .12f, .15f), new Color(.12f, .72f, .31f),
            new Color(.98f, .68f, .04f), new Color(.48f, .2f, .72f), new Color(.96f, .38f, .08f)
        };
        private static readonly Color[] ShirtColors =
        {
            new Color(.10f,.31f,.78f), new Color(.72f,.10f,.12f), new Color(.08f,.49f,.24f), new Color(.84f,.42f,.05f)
        };
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseColorFactorId = Shader.PropertyToID("baseColorFactor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private readonly System.Collections.Generic.List<Material> runtimeCharacterMaterials = new System.Collections.Generic.List<Material>();
        /// <summary>
        /// Holds the character objects already styled by ApplyMaleStyle.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<GameObject> styledCharacters = new System.Collections.Generic.HashSet<GameObject>();

        /// <summary>
        /// Advances the parking head turn until headTurnDuration has elapsed.
        /// </summary>
        private void UpdateHeadTurn()
        {
            headTurnElapsed += Time.deltaTime;
            ApplyHeadPose();
            if (headTurnElapsed >= headTurnDuration) isTurningHead = false;
        }

        /// <summary>
        /// Resets the head to its neutral local rotation, then turns it around the car's up axis by
        /// a smoothstep fraction of headTurnAngle. At t = 0.5 the eased fraction is 0.5, so an
        /// angle of -90 gives -45°.
        /// </summary>
        private void ApplyHeadPose()
        {
            if (driverHead == null) return;
            float t = Mathf.Clamp01(headTurnElapsed / headTurnDuration), eased = t * t * (3f - 2f * t);
            driverHead.localRotation = neutralHeadLocalRotation;
            Quaternion target = driverHead.rotation;
            driverHead.rotation = Quaternion.Slerp(target, Quaternion.AngleAxis(headTurnAngle, transform.up) * target, eased);
        }

        /// <summary>
        /// Takes a full snapshot for peers; missing components send default values.
        /// </summary>
        public ArrivalState CaptureNetworkState() => new ArrivalState
        {
            Position = transform.position, Rotation = transform.rotation, Active = gameObject.activeSelf,
            Speed = speed, Distance = travelled, Arriving = isArriving, Yielding = IsYielding, HeadTime = headTurnElapsed, Indicator = networkIndicator, LeftIndicator = networkLeftIndicator, Brake = networkBrake, Departing = isDeparting, Departed = departed, VisitIndex = visitIndex, DriverHealth = DriverHealth,
            IsMonkey = IsMonkey, DinosaurPhase = (byte)(Dinosaur != null ? (int)Dinosaur.Phase : 0), DinosaurPosition = Dinosaur != null ? Dinosaur.Position : Vector3.zero, DinosaurRotation = Dinosaur != null ? Dinosaur.Rotation : Quaternion.identity, DinosaurPhaseAt = Dinosaur != null ? Dinosaur.PhaseAt : 0, DinosaurStrikeAt = Dinosaur != null ? Dinosaur.StrikeAt : 0, DinosaurTarget = Dinosaur != null ? Dinosaur.TargetId : ulong.MaxValue, DinosaurHits = Dinosaur != null ? Dinosaur.Hits : 0, DinosaurJumpStart = Dinosaur != null ? Dinosaur.JumpStart : Vector3.zero, DinosaurJumpEnd = Dinosaur != null ? Dinosaur.JumpEnd : Vector3.zero,
            MonkeyPhase = (byte)(Monkey != null ? (int)Monkey.Phase : 0), MonkeyPosition = Monkey != null ? Monkey.Position : Vector3.zero, MonkeyRotation = Monkey != null ? Monkey.Rotation : Quaternion.identity, MonkeyGoalComplete = Monkey != null && Monkey.GoalComplete, MonkeyTarget = Monkey != null ? Monkey.TargetId : ulong.MaxValue, MonkeyHits = Monkey != null ? Monkey.Hits : 0, MonkeyPunchAt = Monkey != null ? Monkey.PunchAt : 0, FirstItem = Order != null ? Order.FirstItem : Player.ProductKind.RoastedChicken, SecondItem = Order != null ? Order.SecondItem : Player.ProductKind.Peanut, ThirdItem = Order != null ? Order.ThirdItem : Player.ProductKind.None, HasThirdItem = Order != null && Order.HasThirdItem, HasFirstItem = Order != null && Order.HasFirstItem, HasSecondItem = Order != null && Order.HasSecondItem, WrongUntil = Order != null ? Order.WrongUntil : 0, PatienceEndsAt = Order != null ? Order.PatienceEndsAt : 0, FarewellUntil = Order != null ? Order.FarewellUntil : 0, OutOfPatience = Order != null && Order.OutOfPatience,
            RaidPhase = (byte)(Raid != null ? (int)Raid.Phase : 0), RaiderPosition = Raid != null ? Raid.Position : Vector3.zero,
            RaiderRotation = Raid != null ? Raid.Rotation : Quaternion.identity, StolenFirst = Raid != null ? Raid.StolenFirst : -1,
            StolenSecond = Raid != null ? Raid.StolenSecond : -1, StolenThird = Raid != null ? Raid.StolenThird : -1
        };

        /// <summary>
        /// Mirrors an authority snapshot. The car is shown only when traffic is enabled or no map
        /// data exists, and the pose blends toward the snapshot by the given fraction.
        /// </summary>
        public void ApplyNetworkState(ArrivalState state, float blend)
        {
            bool eligibleToRender = WorldSync.Instance?.Maps == null || WorldSync.Instance.Maps.TrafficEnabled;
            gameObject.SetActive(state.Active && eligibleToRender);
            transform.SetPositionAndRotation(Vector3.Lerp(transform.position, state.Position, blend), Quaternion.Slerp(transform.rotation, state.Rotation, blend));
            // Tables are rebuilt only when the state flips between arrival and departure, so
            // CurrentRoute matches the peer. The presentation refresh relies on its cache.
            speed = state.Speed; travelled = state.Distance; isArriving = state.Arriving; IsYielding = state.Yielding; var nextDeparture = state.Departing || state.Departed; bool departureChanged = (isDeparting || departed) != nextDeparture; isDeparting = state.Departing; departed = state.Departed; if (departureChanged) RebuildRoute(); visitIndex = state.VisitIndex; DriverHealth = state.DriverHealth; IsMonkey = state.IsMonkey; ApplyCustomerPresentation(Mathf.Max(0, visitIndex));
            if (Order != null) Order.Apply(state.FirstItem, state.SecondItem, state.ThirdItem, state.HasFirstItem, state.HasSecondItem, state.HasThirdItem, state.WrongUntil, state.PatienceEndsAt, state.FarewellUntil, state.OutOfPatience);
            SetLights(rightIndicators, state.Indicator, new Color(1f, .38f, .015f)); SetLights(leftIndicators, state.LeftIndicator, new Color(1f, .38f, .015f)); SetLights(brakeLights, state.Brake, Color.red);
            Raid?.ApplyNetwork(state); Monkey?.ApplyNetwork(state); Dinosaur?.ApplyNetwork(state);
            headTurnElapsed = state.HeadTime;
            // Applies the head pose from the received head time rather than from local timing.
            ApplyHeadPose();
        }

        /// <summary>
        /// Depth-first search that returns the first match in child order, or null.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            foreach (Transform child in root)
            {
                if (child.name == objectName) return child;
                var match = FindDescendant(child, objectName);
                if (match != null) return match;
            }
            return null;
        }
    }
}
