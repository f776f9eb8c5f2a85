/*
 * Runs a pool of sixty highway cars across five alternating-direction lanes, recycling each car
 * when it leaves the road or crashes. Start builds the pool, and ConfigureLanes then switches
 * lanes on or off to match LaneCount. On the world authority, FixedUpdate feeds Simulate, which
 * splits frame time into fixed 0.02 steps of AdvanceTraffic. Each step first releases queued cars
 * on each lane's schedule. It then sets every active car's speed from the nearest car or arrival
 * vehicle ahead in its lane, and finally moves, sweeps and requeues the cars. The cars array, the
 * per-lane waiting queues and SimulationTick are the state all of these share, and ApplyNetworkCar
 * writes car state directly without simulating.
 */
using System;
using System.Collections.Generic;
using Devolution.Combat;
using Devolution.Effects;
using Devolution.Multiplayer;
using Devolution.Player;
using UnityEngine;

namespace Devolution.CarMechanic
{
    [DisallowMultipleComponent]
    public sealed class HighwayTraffic : MonoBehaviour
    {
        /// <summary>
        /// X of lane 0's centre; lanes step 3.5 units in +X, so lane 4 sits at firstLaneX + 14.
        /// </summary>
        [SerializeField]
        private float firstLaneX = 53.18f;
        /// <summary>
        /// Together with roadLength this sets the Z limits; the defaults give MinimumZ -279.82 and
        /// MaximumZ 320.18.
        /// </summary>
        [SerializeField]
        private float roadCenterZ = 20.18f;
        [SerializeField, Min(100f)]
        private float roadLength = 600f;
        [SerializeField, Min(1f)]
        private float acceleration = 8f;
        /// <summary>
        /// Used as a per-second rate by MoveTowards and in the v²/(2·braking) stopping distances of
        /// the follow, entry and merge checks.
        /// </summary>
        [SerializeField, Min(1f)]
        private float braking = 14f;
        /// <summary>
        /// Bumper gap left behind a stopped leader; it is subtracted from the measured gap before
        /// any speed is derived.
        /// </summary>
        [SerializeField, Min(0.5f)]
        private float stoppedGap = 1.5f;
        /// <summary>
        /// Caps speed at desired gap / followingTime, so a 5.5 unit desired gap allows at most 10
        /// units per second.
        /// </summary>
        [SerializeField, Min(0.1f)]
        private float followingTime = 0.55f;

        [SerializeField]
        private GameObject carPrefab;
        [SerializeField]
        private CarMechanicArrivalVehicle kioskCar;

        /// <summary>
        /// Mutable per-car record; Id equals the car's index in cars and hideCrashUntil, and Pass
        /// rises by one on each release.
        /// </summary>
        public sealed class Car
        {
            public Transform Transform;
            public HighwayOccupant Occupant;
            public BoxCollider Collider;
            public Renderer[] BrakeLights;
            public int Lane;
            public int Id;
            public int Pass;
            public long EntryTick;
            /// <summary>
            /// Earliest SimulationTick at which a queued car may re-enter; it stays 0 until a crash
            /// or DestroyCar sets it.
            /// </summary>
            public long RecycleAfterTick;
            public bool Active;
            public bool Braking;
            public float Direction;
            public float CruiseSpeed;
            public float Speed;
            /// <summary>
            /// NextSpeed and Step are filled in the first pass of AdvanceTraffic and applied in the
            /// second, so every car decides from the same pre-step positions.
            /// </summary>
            public float NextSpeed;
            public float Step;
        }

        /// <summary>
        /// Counts AdvanceTraffic steps, 50 per simulated second at the 0.02 step.
        /// </summary>
        public long SimulationTick { get; private set; }

        /// <summary>
        /// Twelve cars in each of five lanes gives the 60 slots used by cars and hideCrashUntil.
        /// </summary>
        private const int CarsPerLane = 12;
        public const float SimulationStep = 0.02f;
        /// <summary>
        /// Worked example: lane 1, id 0, pass 0 gives (42 + 1.7) × 0.49 = 21.413.
        /// </summary>
        public const float CruiseSpeedMultiplier = 0.49f;
        /// <summary>
        /// Twelve starting distances per lane, measured from that lane's entry end against a
        /// 600-unit road and rescaled to roadLength in Start.
        /// </summary>
        private static readonly float[][] StartOffsets =
        {
            new[] { 8f, 43f, 119f, 146f, 204f, 242f, 335f, 367f, 420f, 449f, 522f, 567f },
            new[] { 27f, 91f, 126f, 169f, 250f, 279f, 332f, 410f, 437f, 496f, 531f, 580f },
            new[] { 16f, 49f, 102f, 188f, 217f, 281f, 322f, 353f, 427f, 474f, 502f, 563f },
            new[] { 39f, 72f, 148f, 181f, 225f, 306f, 335f, 398f, 449f, 482f, 546f, 578f },
            new[] { 5f, 66f, 95f, 162f, 201f, 289f, 321f, 375f, 407f, 481f, 514f, 568f }
        };
        /// <summary>
        /// Ticks between releases per lane; the rows differ in length, and entryIndex cycles
        /// through each row modulo its length.
        /// </summary>
        private static readonly int[][] EntryDelays =
        {
            new[] { 44, 108, 62, 37, 91, 53, 128, 46, 72, 39, 96, 57, 81 },
            new[] { 78, 34, 103, 49, 66, 121, 38, 87, 55, 41, 98, 63, 112, 36, 74, 47, 92 },
            new[] { 51, 117, 42, 83, 36, 69, 105, 48, 94, 59, 33, 126, 73, 45, 88, 54, 101, 40, 67 },
            new[] { 94, 39, 58, 112, 43, 76, 35, 99, 61, 129, 46, 82, 52, 107, 37, 71, 91, 49, 119, 64, 41, 86, 56 },
            new[] { 36, 89, 124, 51, 74, 42, 106, 63, 33, 97, 57 }
        };
        private static readonly float[] LaneSpeeds = { 32f, 42f, 37f, 45f, 39f };
        private static readonly float[] SpeedOffsets = { 1.7f, -2.4f, 0.3f, 2.8f, -0.8f, 1.1f, -1.9f, 2.2f, -0.2f, -2.7f, 0.8f, 2.5f, -1.3f };
        /// <summary>
        /// SimulationTick before which a lane releases nothing.
        /// </summary>
        private static readonly int[] FirstEntryTicks = { 31, 79, 13, 106, 51 };

        // Five independent authored flows.
        private readonly Queue<Car>[] waiting = new Queue<Car>[5];
        private readonly long[] nextEntryTick = new long[5];
        private readonly int[] entryIndex = new int[5];
        private Car[] cars = Array.Empty<Car>();
        /// <summary>
        /// Unscaled-time deadlines by car id; ApplyNetworkCar keeps a car's object hidden until its
        /// deadline passes.
        /// </summary>
        private readonly float[] hideCrashUntil = new float[60];
        /// <summary>
        /// Reused buffer for OverlapBoxNonAlloc; one sweep reports at most 32 colliders.
        /// </summary>
        private readonly Collider[] impacts = new Collider[32];
        /// <summary>
        /// Time left over below one step, carried into the next Simulate call.
        /// </summary>
        private float accumulatedTime;
        private CarMechanicArrivalVehicle[] customerCars = Array.Empty<CarMechanicArrivalVehicle>();
        private MaterialPropertyBlock lightBlock;
        // No lanes are configured before the first ConfigureLanes, so traffic that is already off at start
        // still parks every car.
        private int configuredLanes = -1;
        /// <summary>
        /// Last map for which occupants were refreshed; -1 makes the first Update refresh them.
        /// </summary>
        private int occupantMap = -1;
        /// <summary>
        /// Snapshot by car Id of which cars were Active when traffic dropped to zero lanes,
        /// restored when lanes return.
        /// </summary>
        private bool[] pausedCars;
        private int pausedLaneCount;
        private FirstDayHighwayLayout layout;

        public Car[] Cars => cars;
        public float RoadLength => roadLength;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the title preview alone gives 5 lanes, as does
        /// the forest map or any day after the first. Otherwise it is 3 lanes, and disabled traffic
        /// gives 0.
        /// </summary>
        public int LaneCount => WorldSync.Instance != null && WorldSync.Instance.Maps != null &&
            !WorldSync.Instance.Maps.TrafficEnabled ? 0
            : MultiplayerSession.Instance != null && MultiplayerSession.Instance.TitleTrafficPreview ||
                (WorldSync.Instance != null && (WorldSync.Instance.CurrentMap == CityDefinition.ForestMap || WorldSync.Instance.Day.DayNumber > 1)) ? 5 : 3;
        public float MinimumZ => roadCenterZ - roadLength * 0.5f;
        public float MaximumZ => roadCenterZ + roadLength * 0.5f;

        /// <summary>
        /// Centres X midway across the lanes and adds one lane of width as margin; with 3 lanes
        /// that is firstLaneX + 3.5 and 14 wide.
        /// </summary>
        public Bounds RoadBounds => new(new Vector3(
                firstLaneX + (LaneCount - 1) * 3.5f * 0.5f,
                0f,
                roadCenterZ),
            new Vector3((LaneCount + 1) * 3.5f, 1f, roadLength));

        private void Start()
        {
            // Without a prefab the component disables itself and cars stays empty, which the other
            // methods check for.
            if (carPrefab == null)
            {
                enabled = false;
                return;
            }
            // Gathered once here, inactive objects included; AdvanceTraffic skips any entry that
            // is null or inactive when it runs.
            customerCars = FindObjectsByType<CarMechanicArrivalVehicle>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            lightBlock = new MaterialPropertyBlock();
            cars = new Car[60];
            Color[] paint =
            {
                new(0.92f, 0.12f, 0.07f), new(0.07f, 0.45f, 0.95f), new(1f, 0.70f, 0.04f),
                new(0.10f, 0.72f, 0.32f), new(0.65f, 0.12f, 0.85f), new(0.05f, 0.75f, 0.80f),
                new(0.92f, 0.89f, 0.80f), new(0.15f, 0.17f, 0.22f)
            };
            for (int lane = 0; lane < 5; lane++)
            {
                waiting[lane] = new Queue<Car>();
                // Every lane has its own entry schedule.
                nextEntryTick[lane] = FirstEntryTicks[lane];
                for (int i = 0; i < CarsPerLane; i++)
                {
                    // Even lanes head toward -Z and odd lanes toward +Z. Lane 0's first car at the
                    // default length starts at 320.18 - 8 = 312.18.
                    float direction = lane % 2 == 0 ? -1f : 1f;
                    float start = StartOffsets[lane][i] / 600f * roadLength;
                    float z = direction > 0f ? MinimumZ + start : MaximumZ - start;
                    var car = Instantiate(carPrefab,
                        new Vector3(firstLaneX + lane * 3.5f, 0f, z),
                        Quaternion.LookRotation(Vector3.forward * direction),
                        transform);
                    car.name = $"Highway car {lane + 1}-{i + 1:00}";
                    // The prefab must contain a child named "Brake lights".
                    var lights = car.transform.Find("Brake lights").GetComponentsInChildren<Renderer>();
                    var block = new MaterialPropertyBlock();
                    // The paint index is offset by three per lane, so lane 1's first car gets
                    // paint[3]. The colour is written under three property names and only applied
                    // to material slots whose name contains "TrafficPaint".
                    block.SetColor("_BaseColor", paint[(i + lane * 3) % paint.Length]);
                    block.SetColor("_Color", paint[(i + lane * 3) % paint.Length]);
                    block.SetColor("baseColorFactor", paint[(i + lane * 3) % paint.Length]);
                    foreach (var paintedRenderer in car.GetComponentsInChildren<Renderer>())
                    {
                        var materials = paintedRenderer.sharedMaterials;
                        for (int material = 0; material < materials.Length; material++)
                            if (materials[material] != null &&
                                materials[material].name.Contains("TrafficPaint"))
                                paintedRenderer.SetPropertyBlock(block, material);
                    }
                    // Ids run lane by lane, so lane 2's fifth car has id 28.
                    int id = lane * CarsPerLane + i;
                    // Cars start at their pass-0 speed; releases later use Pass + 1.
                    float cruise = ScheduledSpeed(lane, id, 0);
                    cars[id] = new Car
                    {
                        Transform = car.transform,
                        Collider = car.GetComponent<BoxCollider>(),
                        BrakeLights = lights,
                        Id = id,
                        Active = true,
                        Lane = lane,
                        Direction = direction,
                        CruiseSpeed = cruise,
                        Speed = cruise
                    };
                    cars[id].Occupant = car.AddComponent<HighwayOccupant>();
                    cars[id].Occupant.Initialize(this, id);
                    VehicleAudio.Attach(car, false, id);
                }
            }
            // The layout must exist before ConfigureLanes so it receives SetThreeLanes, and
            // SyncTransforms lets physics queries see the new cars at once.
            layout = gameObject.AddComponent<FirstDayHighwayLayout>();
            layout.Configure(firstLaneX, MinimumZ, MaximumZ);
            ConfigureLanes();
            Physics.SyncTransforms();
        }

        private void Update()
        {
            // This is cheap when the lane count is unchanged. On a map change, each occupant gets
            // Apply again with its current Health and Pass.
            ConfigureLanes();
            int world = WorldSync.Instance != null ? WorldSync.Instance.CurrentMap : 0;
            if (world == occupantMap || cars.Length == 0) return;
            occupantMap = world;
            foreach (var c in cars) c.Occupant.Apply(c.Occupant.Health, c.Pass);
        }

        public void RefreshWorld() => ConfigureLanes();

        // Day 1 starts with three lanes; later days add the other two. Only the lanes that
        // change are touched, so the current cars keep their passes, positions and crash timers.
        private void ConfigureLanes()
        {
            if (cars.Length == 0 || configuredLanes == LaneCount) return;
            int previous = configuredLanes;
            configuredLanes = LaneCount;
            if (configuredLanes == 0 && previous > 0)
            {
                // Traffic can be switched off mid-day. Remember which existing cars were
                // flowing, then park their unchanged passes until the lanes return.
                pausedCars = System.Array.ConvertAll(cars, car => car.Active);
                pausedLaneCount = previous;
            }
            foreach (var car in cars)
            {
                if (car.Lane < Mathf.Min(previous, configuredLanes)) continue;
                bool enabled = car.Lane < configuredLanes;
                if (previous == 0 && pausedCars != null && car.Lane < pausedLaneCount)
                    enabled &= pausedCars[car.Id];
                car.Active = enabled;
                car.Speed = enabled ? car.CruiseSpeed : 0f;
                car.Transform.gameObject.SetActive(enabled);
            }
            if (configuredLanes > 0)
            {
                // Queues of lanes at or above the count are emptied; at zero lanes they are kept
                // for the pause.
                for (int lane = configuredLanes; lane < waiting.Length; lane++) waiting[lane].Clear();
                pausedCars = null;
            }
            layout?.SetThreeLanes(configuredLanes == 3);
        }

        // Refuses an entry while a car in the entry lane is too close to brake behind
        // the arriving car or sits just ahead of its start point.
        public bool CanEnter(CarMechanicArrivalVehicle arrival)
        {
            // Route time 0 is the arrival's start point and facing. A car counts when it is within
            // 2.5 in X, under the 3.5 lane spacing. Its distance is signed along that facing.
            arrival.EvaluateRoute(0f, out var point, out var rotation);
            float entrySpeed = arrival.EntrySpeed;
            foreach (var car in cars)
            {
                if (!car.Active || Mathf.Abs(car.Transform.position.x - point.x) > 2.5f)
                    continue;
                float distanceAhead = (car.Transform.position.z - point.z) *
                    (rotation * Vector3.forward).z;
                // Example: a lane car at 20 against entry speed 10 needs (400 - 100)/28 + 9 =
                // 19.71 behind. Entry is refused while the car lies between that distance behind
                // and 12 ahead.
                float required = Mathf.Max(10f,
                    (car.Speed * car.Speed - entrySpeed * entrySpeed) / (2f * braking) + 9f);
                if (distanceAhead > -required && distanceAhead < 12f) return false;
            }
            return true;
        }

        // A southbound car arriving from the on-ramp may merge only into a true gap; a car already
        // in lane one is never forced sideways or allowed to brake for the junction.
        public bool CanMergeSouthbound(float junctionZ)
        {
            foreach (var car in cars)
            {
                // Lane 0 travels toward -Z, so a positive distanceAhead means the car has not yet
                // reached junctionZ.
                if (!car.Active || car.Lane != 0) continue;
                float distanceAhead = car.Transform.position.z - junctionZ;
                // This allows 1.5 seconds of travel plus stopping distance plus 8. At speed 20
                // that is 30 + 14.29 + 8 = 52.29, so merging is refused from 14 past the junction
                // to 52.29 before it.
                float required = car.Speed * 1.5f + car.Speed * car.Speed / (2f * braking) + 8f;
                if (distanceAhead > -14f && distanceAhead < required) return false;
            }
            return true;
        }

        // Only the world authority advances traffic, so every player sees the same cars.
        private void FixedUpdate()
        {
            if (MultiplayerSession.WorldAuthority)
                Simulate(Time.fixedDeltaTime);
        }

        /// <summary>Advance traffic in fixed simulation steps.</summary>
        public void Simulate(float dt)
        {
            // While there are no lanes or the day-end screen shows, time is not accumulated, so
            // the paused time is never caught up in a burst.
            if (LaneCount == 0 || WorldSync.Instance != null &&
                WorldSync.Instance.Day.ShowDayEnd) return;
            if (dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt) || cars.Length == 0) return;
            accumulatedTime += dt;
            // The epsilon lets a rounded 0.0199999 still run a step, and Max stops that leaving a
            // negative remainder. A dt of 0.05 runs two steps and carries 0.01.
            while (accumulatedTime + 0.000001f >= SimulationStep)
            {
                accumulatedTime = Mathf.Max(0f, accumulatedTime - SimulationStep);
                AdvanceTraffic();
            }
        }

        private void AdvanceTraffic()
        {
            SimulationTick++;
            ReleaseScheduledCars();
            foreach (var car in cars)
            {
                if (!car.Active) continue;
                // With no leader the car sees a road-length gap at its own cruise speed, which
                // leaves it free to cruise.
                float gap = roadLength;
                float leadSpeed = car.CruiseSpeed;
                if (car.Occupant.DriverOutside)
                {
                    // An abandoned car stays where it is; followers brake for it.
                    car.Speed = car.NextSpeed = car.Step = 0f;
                    SetBrakeLights(car, true);
                    continue;
                }
                // The collider's local centre z is flipped by Direction because each car faces its
                // travel direction.
                float carFront = car.Transform.position.z +
                    car.Direction * car.Collider.center.z;
                foreach (var other in cars)
                {
                    if (!other.Active || other == car || other.Lane != car.Lane)
                        continue;
                    // Centre-to-centre distance along travel, minus half of each length, gives the
                    // bumper gap; centres 10 apart with 4.5-long cars leave 5.5.
                    float ahead = (other.Transform.position.z +
                        other.Direction * other.Collider.center.z - carFront) *
                        car.Direction;
                    if (ahead <= 0f) continue;
                    ahead -= (car.Collider.size.z + other.Collider.size.z) * 0.5f;
                    if (ahead < gap)
                    {
                        gap = ahead;
                        leadSpeed = other.Speed;
                    }
                }
                // Cars already on the road cannot see the route validation of cars still pulling
                // in. Yield to their settled front bumpers so merge and pit aprons cannot be shared.
                foreach (var arrival in customerCars)
                {
                    if (arrival == null || !arrival.gameObject.activeInHierarchy) continue;
                    var otherCollider = arrival.GetComponent<BoxCollider>();
                    if (otherCollider == null) continue;
                    var bounds = otherCollider.bounds;
                    float carX = car.Transform.position.x;
                    // An arrival counts only if its bounds overlap the car's width in X. Its speed
                    // is projected onto the car's direction and clamped at 0, so an oncoming
                    // arrival is treated as stopped.
                    if (carX + car.Collider.size.x * 0.5f <= bounds.min.x ||
                        carX - car.Collider.size.x * 0.5f >= bounds.max.x)
                        continue;
                    float ahead = (bounds.center.z - carFront) * car.Direction;
                    if (ahead <= 0f) continue;
                    ahead -= bounds.extents.z + car.Collider.size.z * 0.5f;
                    if (ahead < gap)
                    {
                        gap = ahead;
                        leadSpeed = Mathf.Max(0f, arrival.Speed *
                            arrival.transform.forward.z * car.Direction);
                    }
                }
                // Example: a gap of 10 leaves 8.5 desired. A stopped leader then allows √238 ≈
                // 15.43, and 8.5/0.55 ≈ 15.45, so safe is 15.43 unless cruise is lower. The speed
                // then changes at most 14 × 0.02 = 0.28 this step.
                float desired = Mathf.Max(0f, gap - stoppedGap);
                float safe = Mathf.Min(car.CruiseSpeed,
                    Mathf.Sqrt(leadSpeed * leadSpeed + 2f * braking * desired));
                safe = Mathf.Min(safe, desired / followingTime);
                car.NextSpeed = Mathf.MoveTowards(car.Speed, safe,
                    (safe < car.Speed ? braking : acceleration) * SimulationStep);
                // Trapezoid distance for the step, capped so the car never closes inside
                // stoppedGap. If the cap cuts the step below half of NextSpeed's travel, NextSpeed
                // drops to match the real movement.
                car.Step = Mathf.Min((car.Speed + car.NextSpeed) * 0.5f *
                    SimulationStep, desired);
                if (car.Step < car.NextSpeed * SimulationStep * 0.5f)
                    car.NextSpeed = car.Step / SimulationStep;
                // Lights come on for a drop of more than 0.02 per step, 1 unit per second squared,
                // or below speed 1.
                SetBrakeLights(car, car.NextSpeed < car.Speed - SimulationStep ||
                    car.NextSpeed < 1f);
            }
            foreach (var car in cars)
            {
                if (!car.Active) continue;
                // The sweep runs before the move and may remove the car after a player hit, so
                // Active is checked again.
                SweepImpacts(car, car.Step);
                if (!car.Active) continue;
                var p = car.Transform.position;
                p.z += car.Step * car.Direction;
                car.Transform.position = p;
                car.Speed = car.NextSpeed;
                // A car past either end is parked and queued behind its lane's other waiting cars.
                if (p.z < MinimumZ || p.z > MaximumZ)
                {
                    car.Active = false;
                    car.Speed = 0f;
                    car.Transform.gameObject.SetActive(false);
                    waiting[car.Lane].Enqueue(car);
                }
            }
            // Moved transforms must reach physics before the next step's overlap queries.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Example: id 13 on pass 1 picks offset (91 + 5) % 13 = 5, which is 1.1. Lane 1 then gives
        /// (42 + 1.1) × 0.49 = 21.119.
        /// </summary>
        private static float ScheduledSpeed(int lane, int id, int pass) =>
            (LaneSpeeds[lane] + SpeedOffsets[(id * 7 + pass * 5) % SpeedOffsets.Length]) * CruiseSpeedMultiplier;

        private void ReleaseScheduledCars()
        {
            for (int lane = 0; lane < LaneCount; lane++)
            {
                // Only lanes below LaneCount release, at most one car per lane per tick, and
                // always the car at the head of the queue.
                if (waiting[lane].Count == 0 || SimulationTick < nextEntryTick[lane]) continue;
                var next = waiting[lane].Peek();
                // A crashed car stays out until its recycle tick; its replacement waits
                // instead of teleporting a new car through the wreck.
                if (SimulationTick < next.RecycleAfterTick) continue;
                float start = next.Direction > 0f ? MinimumZ : MaximumZ;
                float speed = ScheduledSpeed(lane, next.Id, next.Pass + 1);
                bool safe = true;
                foreach (var lead in cars)
                {
                    if (!lead.Active || lead.Lane != lane) continue;
                    // Gap from the entry point to the lead car's rear, against the larger of a
                    // time-headway gap and a stopping gap. At speed 20 behind a lead at 15 that is
                    // max(12.5, 7.75) = 12.5. An unsafe check retries next tick without moving the
                    // schedule.
                    float ahead = (lead.Transform.position.z - start) * next.Direction -
                        (next.Collider.size.z + lead.Collider.size.z) * 0.5f;
                    float required = Mathf.Max(
                        stoppedGap + speed * followingTime,
                        stoppedGap + (speed * speed - lead.Speed * lead.Speed) /
                            (2f * braking));
                    if (ahead < required)
                    {
                        safe = false;
                        break;
                    }
                }
                if (!safe) continue;
                waiting[lane].Dequeue();
                next.Pass++;
                // The occupant is refreshed with the new pass before the car reappears.
                next.Occupant.Apply(100, next.Pass);
                next.EntryTick = SimulationTick;
                next.CruiseSpeed = next.Speed = speed;
                next.Transform.position = new Vector3(firstLaneX + lane * 3.5f, 0f, start);
                next.Active = true;
                next.Transform.gameObject.SetActive(true);
                SetBrakeLights(next, false);
                // The schedule only advances on a successful release.
                int entry = entryIndex[lane]++;
                nextEntryTick[lane] = SimulationTick +
                    EntryDelays[lane][entry % EntryDelays[lane].Length];
            }
        }

        // A continuous direction-aware swept box prevents high-speed tunnelling and respects finite bumpers/spoilers.
        private void SweepImpacts(Car car, float distance)
        {
            // Slow cars and zero steps skip the sweep. The box is the collider stretched by half
            // the step at each end and shifted half a step forward. A 0.4 step therefore covers up
            // to 0.4 past the front bumper.
            if (car.Speed < 3f || distance <= 0f) return;
            var forward = Vector3.forward * car.Direction;
            var center = car.Transform.TransformPoint(car.Collider.center) + forward * (distance * 0.5f);
            var half = car.Collider.size * 0.5f;
            half.z += distance * 0.5f;
            int hit = Physics.OverlapBoxNonAlloc(center, half, impacts, car.Transform.rotation,
                TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hit; i++)
            {
                var collider = impacts[i];
                var player = collider.GetComponentInParent<DevolutionFirstPersonController>();
                if (player != null)
                {
                    // When the player accepts the hit, the car is held for max(5, duration +
                    // 0.5)/0.02 ticks, so a 3-second crash gives 175 ticks, and no further hits
                    // from this sweep are handled.
                    if (player.HitByTraffic(forward, car.Speed, car.Id))
                    {
                        car.Active = false;
                        car.Speed = 0f;
                        car.RecycleAfterTick = SimulationTick +
                            Mathf.CeilToInt(Mathf.Max(5f, player.TrafficCrash.Duration + 0.5f) / SimulationStep);
                        car.Transform.gameObject.SetActive(false);
                        waiting[car.Lane].Enqueue(car);
                        break;
                    }
                    continue;
                }
                // Thrown scrap yields visible motion; parked drivable cars remain immovable.
                if (collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic)
                    collider.attachedRigidbody.AddForce(forward *
                        Mathf.Min(car.Speed, 25f) + Vector3.up * 7f, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// One block is reused for every car and rewritten just before it is applied.
        /// </summary>
        private void SetBrakeLights(Car car, bool brakingNow)
        {
            car.Braking = brakingNow;
            lightBlock.SetColor("_BaseColor", new Color(brakingNow ? 1f : 0.18f, 0.015f, 0.005f));
            lightBlock.SetColor("_EmissionColor", brakingNow ? Color.red * 4f : Color.black);
            foreach (var light in car.BrakeLights) light.SetPropertyBlock(lightBlock);
        }

        public void DestroyCar(int id)
        {
            var car = cars[id];
            // An inactive car is ignored, so a car already queued is not queued twice.
            if (!car.Active) return;
            car.Active = false;
            car.Speed = 0f;
            car.RecycleAfterTick = SimulationTick + 500; // ten simulated seconds
            car.Transform.gameObject.SetActive(false);
            waiting[car.Lane].Enqueue(car);
        }

        // Hides a crashed car immediately after an explosion (sim tick hasn't run yet).
        public void HideCrashedCar(int id, float seconds)
        {
            // Only the object is hidden; the car's Active flag and simulation state are left
            // unchanged.
            if (id < 0 || id >= cars.Length) return;
            hideCrashUntil[id] = Time.unscaledTime + seconds;
            cars[id].Transform.gameObject.SetActive(false);
        }

        public void ApplyNetworkCar(int id, bool active, float speed, bool brakingNow)
        {
            var car = cars[id];
            // Cars in lanes beyond LaneCount are forced inactive. Position is left unchanged, and
            // brake lights are rewritten only when their state differs.
            active &= car.Lane < LaneCount;
            car.Active = active;
            car.Speed = speed;
            // Don't let the sim tick re-enable a car we've deliberately hidden during a crash.
            car.Transform.gameObject.SetActive(active && Time.unscaledTime >= hideCrashUntil[id]);
            if (car.Braking != brakingNow)
                SetBrakeLights(car, brakingNow);
        }
    }
}
