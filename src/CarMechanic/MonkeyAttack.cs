/*
 * On the world authority, a forest vehicle's monkey driver can start one raid per visit through
 * TryBegin. It is placed on the NavMesh beside the car, then each frame chases the nearest
 * eligible player and punches when close with a clear line. Once its target is knocked down, it
 * walks back to its start point and lets the vehicle depart. SetSelected must run first, since it
 * builds the seated and walking models, hitbox, motion and agent. Other peers mirror phase, pose
 * and punch timing through ApplyNetwork.
 */
using Devolution.Combat;
using Devolution.Effects;
using Devolution.Multiplayer;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Devolution.CarMechanic
{
    public sealed class MonkeyAttack : MonoBehaviour
    {
        /// <summary>
        /// Byte-backed so it fits ArrivalState.MonkeyPhase; any value other than Seated counts as
        /// Active.
        /// </summary>
        public enum AttackPhase : byte { Seated, Chasing, Attacking, Returning }
        CarMechanicArrivalVehicle vehicle;
        GameObject walker;
        NavMeshAgent agent;
        MonkeyMotion motion;
        /// <summary>
        /// attempted blocks a second TryBegin until a new visit clears it, even if the first
        /// attempt failed.
        /// </summary>
        bool selected, attempted;
        /// <summary>
        /// NavMesh point beside the vehicle where the walker starts and must return to.
        /// </summary>
        Vector3 passenger;
        /// <summary>
        /// Time.time deadlines that throttle path requests and punches.
        /// </summary>
        float nextPath, nextPunch;
        double punchAt;
        public AttackPhase Phase { get; private set; }
        public bool Active => Phase != AttackPhase.Seated;
        public bool GoalComplete { get; private set; }
        public int Hits { get; private set; }
        public GameObject Seated { get; private set; }
        public Vector3 Position => walker != null ? walker.transform.position : transform.position;
        public Quaternion Rotation => walker != null ? walker.transform.rotation : transform.rotation;
        public double PunchAt => punchAt;
        /// <summary>
        /// ulong.MaxValue means no target.
        /// </summary>
        public ulong TargetId { get; private set; } = ulong.MaxValue;

        public void SetSelected(bool enabled)
        {
            // The first enabled call builds the models; later calls only change visibility, and
            // disabling never destroys them.
            selected = enabled;
            if (enabled && Seated == null)
            {
                vehicle = GetComponent<CarMechanicArrivalVehicle>();
                Seated = Instantiate(Resources.Load<GameObject>("Monkeys/Seated"), transform);
                Seated.name = "Monkey driver";
                Seated.transform.localPosition = ForestVehiclePresentation.MonkeySeat;
                walker = Instantiate(Resources.Load<GameObject>("Monkeys/Standing"), transform);
                walker.name = "Monkey pursuer";
                // The centre at .65 with height 1.3 spans 0 to 1.3, so the box stands on the
                // walker's feet.
                CombatHitbox.Attach(walker.transform, new Vector3(0, .65f, 0), new Vector3(.7f, 1.3f, .55f), vehicle, null);
                motion = walker.AddComponent<MonkeyMotion>();
                agent = walker.AddComponent<NavMeshAgent>();
                // Stays off until TryBegin has a sampled NavMesh point to warp it to.
                agent.enabled = false;
                agent.radius = .22f; agent.height = 1.3f; agent.speed = 6.2f; agent.acceleration = 22f;
                agent.angularSpeed = 720f; agent.stoppingDistance = .8f; agent.autoBraking = true;
            }
            Show();
        }

        void Show()
        {
            // When not selected, both models are hidden; otherwise exactly one of them shows.
            if (Seated != null) Seated.SetActive(selected && !Active);
            if (walker != null) walker.SetActive(selected && Active);
        }

        public void ResetVisit(bool newVisit = true)
        {
            if (agent != null) agent.enabled = false;
            Phase = AttackPhase.Seated;
            // newVisit false keeps attempted, GoalComplete and Hits, so an ended or failed raid
            // cannot restart within the same visit and keeps its results.
            if (newVisit) { attempted = GoalComplete = false; Hits = 0; }
            TargetId = ulong.MaxValue;
            nextPath = nextPunch = 0;
            punchAt = 0;
            Show();
        }

        void OnDisable() => ResetVisit();

        internal bool TryBegin()
        {
            if (!MultiplayerSession.WorldAuthority || WorldSync.Instance == null || !selected || Active || attempted || vehicle == null)
            {
                return false;
            }

            // Set before sampling, so a failed sample still spends the visit's only attempt.
            attempted = true;
            MonkeyNavigation nav = MonkeyNavigation.ForWorld();
            // 1.35 units to the vehicle's right and .1 forward.
            Vector3 source = transform.TransformPoint(new Vector3(1.35f, 0, .1f));
            if (!nav.Sample(source, out passenger, 3f))
            {
                return false;
            }

            Phase = AttackPhase.Chasing;
            agent.stoppingDistance = .8f;
            Show();
            walker.transform.SetPositionAndRotation(passenger, transform.rotation);
            agent.enabled = true;
            if (!agent.Warp(passenger))
            {
                // A failed warp returns to the seat but keeps the attempt spent.
                ResetVisit(false);
                return false;
            }
            // The vehicle is paused only after the walker is placed.
            vehicle.PauseForRaid();
            return true;
        }

        static bool Eligible(NetworkPlayer player) => player != null && player.IsSpawned && !player.KnockedDown.Value && player.Health.Value > 0;

        NetworkPlayer ChooseTarget()
        {
            // Keeps the current target while it stays eligible; otherwise picks the nearest
            // eligible player by squared distance.
            if (NetworkPlayer.Players.TryGetValue(TargetId, out NetworkPlayer current) && Eligible(current))
            {
                return current;
            }

            NetworkPlayer nearest = null;
            float best = Mathf.Infinity;
            foreach (NetworkPlayer player in NetworkPlayer.Players.Values)
            {
                if (!Eligible(player)) continue;
                float distance = (player.transform.position - Position).sqrMagnitude;
                if (distance < best) { nearest = player; best = distance; }
            }
            TargetId = nearest != null ? nearest.OwnerClientId : ulong.MaxValue;
            return nearest;
        }

        void Update()
        {
            if (!MultiplayerSession.WorldAuthority || !Active)
            {
                return;
            }
            // Leaving the open day or the forest map aborts the raid as a full new-visit reset.
            if (WorldSync.Instance == null || !WorldSync.Instance.Day.IsOpen || WorldSync.Instance.CurrentMap != CityDefinition.ForestMap)
            {
                ResetVisit();
                return;
            }
            if (!agent.isOnNavMesh)
            {
                return;
            }
            if (Phase == AttackPhase.Returning)
            {
                // The tight stopping distance lets the walker get inside the .4 arrival check
                // below.
                agent.stoppingDistance = .12f;
                if (Time.time >= nextPath)
                {
                    agent.SetDestination(passenger);
                    nextPath = Time.time + .4f;
                }
                if (Vector3.Distance(Position, passenger) < .4f)
                {
                    ResetVisit(false);
                    vehicle.BeginDeparture();
                }
                return;
            }

            NetworkPlayer target = ChooseTarget();
            if (target == null)
            {
                // With nobody to attack, the walker halts and keeps its current phase.
                agent.isStopped = true;
                return;
            }

            Vector3 offset = target.transform.position - Position;
            Vector3 horizontal = Vector3.ProjectOnPlane(offset, Vector3.up);
            // Example: a player 1.0 ahead and 0.3 higher counts as close, unless geometry blocks
            // the chest-height ray.
            bool close = horizontal.magnitude <= 1.25f && Mathf.Abs(offset.y) < 1.5f && CanReach(target);
            agent.isStopped = close;
            Phase = close ? AttackPhase.Attacking : AttackPhase.Chasing;
            if (close)
            {
                // Only turns when the flat offset exceeds .1, so the look rotation never gets a
                // near-zero vector.
                if (horizontal.sqrMagnitude > .01f) walker.transform.rotation = Quaternion.LookRotation(horizontal);
                if (Time.time < nextPunch) return;
                nextPunch = Time.time + .65f;
                // Stored in server time so remote copies start the punch arc at the same moment.
                punchAt = MultiplayerSession.Instance.Manager.ServerTime.Time;
                motion.Punch(punchAt);
                if (target.TakeCombatDamage(25, horizontal.normalized))
                {
                    Hits += 1;
                    // A knockdown completes the goal; nextPath 0 makes the return path request on
                    // the next frame.
                    if (target.KnockedDown.Value) { GoalComplete = true; Phase = AttackPhase.Returning; agent.isStopped = false; nextPath = 0; }
                }
            }
            else if (Time.time >= nextPath)
            {
                nextPath = Time.time + .35f;
                // If no NavMesh point lies within 3 units of the target, the previous destination
                // stays.
                if (MonkeyNavigation.ForWorld().Sample(target.transform.position, out Vector3 result)) agent.SetDestination(result);
            }
        }

        bool CanReach(NetworkPlayer target)
        {
            // Both ends sit .8 up; any non-trigger hit on the gameplay mask that belongs to
            // neither the walker nor the target blocks the attack.
            Vector3 from = Position + Vector3.up * .8f;
            Vector3 to = target.transform.position + Vector3.up * .8f;
            foreach (RaycastHit hit in Physics.RaycastAll(from, (to - from).normalized, Vector3.Distance(from, to), TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore))
            {
                if (!hit.transform.IsChildOf(walker.transform) && !hit.transform.IsChildOf(target.transform))
                {
                    return false;
                }
            }
            return true;
        }

        public void ApplyNetwork(ArrivalState state)
        {
            if (MultiplayerSession.WorldAuthority)
            {
                return;
            }
            // A seated state ends any running raid locally, then takes the authority's goal and
            // hit results.
            if (state.MonkeyPhase == (byte)AttackPhase.Seated)
            {
                if (Active) ResetVisit();
                GoalComplete = state.MonkeyGoalComplete;
                Hits = state.MonkeyHits;
                return;
            }
            if (!selected || walker == null)
            {
                return;
            }
            Phase = (AttackPhase)state.MonkeyPhase;
            TargetId = state.MonkeyTarget;
            GoalComplete = state.MonkeyGoalComplete;
            Hits = state.MonkeyHits;
            walker.transform.SetPositionAndRotation(state.MonkeyPosition, state.MonkeyRotation);
            Show();
            // Punch ignores times it has already seen, so repeated snapshots do not restart the
            // swing.
            motion.Punch(state.MonkeyPunchAt);
        }
    }
}
