// Stand-in for Unity's AI navigation (NavMesh, NavMeshAgent): plain navigation on the ground the physics colliders form
// while NavMesh data is loaded; agents move straight toward their destination. Only what the game calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public sealed class NavMeshData : Object
    {
        public NavMeshData() : this(0) { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        // The agent type the data was built for (Humanoid, 0, unless given).
        internal readonly int agentTypeID;
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.loaded.ContainsKey(id);
        public void Remove() => NavMesh.RemoveNavMeshData(this);
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly Dictionary<int, NavMeshData> loaded = new();
        static int nextId;
        static NavMesh() { PlayerLoop.Resetting += () => loaded.Clear(); }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) throw new ArgumentNullException(nameof(navMeshData));
            loaded[++nextId] = navMeshData;
            return new NavMeshDataInstance { id = nextId };
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle) => loaded.Remove(handle.id);

        // Agent types from the project's navigation settings; Humanoid (0) always exists, as in Unity.
        static List<KeyValuePair<string, int>> AgentTypes()
        {
            var types = Settings.NavAgentTypes.OrderBy(t => t.Value).ToList();
            if (!types.Any(t => t.Value == 0)) types.Insert(0, new KeyValuePair<string, int>("Humanoid", 0));
            return types;
        }
        public static int GetSettingsCount() => AgentTypes().Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = AgentTypes()[index].Value };
        public static string GetSettingsNameFromID(int agentTypeID) => AgentTypes().Where(t => t.Value == agentTypeID).Select(t => t.Key).FirstOrDefault();

        internal static bool HasData(int? agentTypeID) => loaded.Values.Any(d => d != null && (agentTypeID == null || d.agentTypeID == agentTypeID));

        /// <summary>
        /// The areaMask argument is ignored, and loaded data of any agent type counts. In Unity,
        /// only NavMesh areas included in areaMask are sampled.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) =>
            Sample(sourcePosition, out hit, maxDistance, null);
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            Sample(sourcePosition, out hit, maxDistance, filter.agentTypeID);

        // The walkable surface is the static ground (colliders without a rigidbody, not characters) under or over the point.
        internal static bool Sample(Vector3 point, out NavMeshHit hit, float maxDistance, int? agentTypeID)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
            if (!HasData(agentTypeID) || maxDistance < 0f) return false;
            float best = float.PositiveInfinity;
            // Only the vertical line through the point is probed, from maxDistance above it to
            // maxDistance below, so ground off to the side is never found. Unity returns the
            // nearest NavMesh point within a sphere of radius maxDistance.
            foreach (var ground in Physics.RaycastAll(point + Vector3.up * maxDistance, Vector3.down, maxDistance * 2f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (ground.collider is CharacterController || ground.collider.attachedRigidbody != null) continue;
                float distance = Mathf.Abs(ground.point.y - point.y);
                if (distance > maxDistance || distance >= best) continue;
                best = distance;
                // The mask is always 1 here, whereas Unity reports the mask of the NavMesh area
                // actually hit.
                hit = new NavMeshHit { position = ground.point, normal = ground.normal, distance = distance, mask = 1, hit = true };
            }
            return hit.hit;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float acceleration = 8f;
        public float stoppingDistance;
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public bool autoBraking = true;

        [NonSerialized] bool placed, pending, stopped, pathSet;
        [NonSerialized] Vector3 target, currentVelocity;

        public bool isOnNavMesh => isActiveAndEnabled && Placed && NavMesh.HasData(agentTypeID);
        public bool isStopped { get => stopped; set => stopped = value; }
        public Vector3 destination => pathSet ? target : NavPosition;
        public Vector3 velocity { get => currentVelocity; set => currentVelocity = value; }

        Vector3 NavPosition => transform.position - Vector3.up * baseOffset;

        bool Place(Vector3 position)
        {
            if (!NavMesh.Sample(position, out var hit, Mathf.Max(height, radius * 2f), agentTypeID)) return false;
            transform.position = hit.position + Vector3.up * baseOffset;
            return true;
        }

        // An enabled agent is snapped onto the ground when first used, so one disabled again at once never moves.
        bool Placed
        {
            get
            {
                if (!pending) return placed;
                pending = false;
                placed = Place(NavPosition);
                if (!placed) Debug.LogWarning("Failed to create agent because it is not close enough to the NavMesh");
                return placed;
            }
        }

        void OnEnable() { pending = true; placed = false; }
        void OnDisable() { placed = pending = pathSet = false; currentVelocity = Vector3.zero; }

        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled) return false;
            pending = pathSet = false; currentVelocity = Vector3.zero;
            placed = Place(newPosition);
            return placed;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            // No path is planned and the target is kept exactly as given. In Unity, the agent
            // plans a path over the NavMesh.
            this.target = target; pathSet = true;
            return true;
        }

        // Straight toward the destination at full speed, halting within the stopping distance and turning to face the way it goes.
        void Update()
        {
            float dt = Time.deltaTime;
            if (!isOnNavMesh || !pathSet || stopped || dt <= 0f) { currentVelocity = Vector3.zero; return; }
            Vector3 from = NavPosition, to = target - from;
            float distance = to.magnitude;
            if (distance <= stoppingDistance || distance < 1e-4f) { currentVelocity = Vector3.zero; return; }
            // Full speed is reached at once, and acceleration and autoBraking are never used. The
            // step also includes height, so the agent leaves the ground when heading for a raised
            // or sunken target. A Unity agent accelerates, brakes and stays on the NavMesh
            // surface.
            Vector3 step = to / distance * Mathf.Min(speed * dt, distance);
            transform.position += step;
            currentVelocity = step / dt;
            var flat = Vector3.ProjectOnPlane(step, Vector3.up);
            if (flat.sqrMagnitude < 1e-8f) return;
            var facing = Quaternion.LookRotation(flat);
            float angle = Quaternion.Angle(transform.rotation, facing);
            transform.rotation = angle <= angularSpeed * dt ? facing : Quaternion.Slerp(transform.rotation, facing, angularSpeed * dt / angle);
        }
    }
}
