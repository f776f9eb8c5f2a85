/*
 * Runs one player in a Unity Netcode session, on the server authority for health, knockdown,
 * recovery and every validated action, and on the owner for camera, view state and movement. The
 * owner's input reaches the server through owner-only RPCs, each gated by state checks and
 * cooldowns before it calls into WorldSync or WeaponCombat. The server writes the results into
 * network variables, and change callbacks on every peer drive the crash, get-up and inventory
 * presentation. Spawned players are kept in a static registry keyed by owner client id, and the
 * owning instance is exposed as Local.
 */
using System.Collections.Generic;
using Devolution.Combat;
using Devolution.Effects;
using Devolution.Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Devolution.Multiplayer
{
    /// <summary>
    /// The negative execution order makes this component's Awake and Update run before scripts at
    /// the default order.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// After any damage, regeneration waits this many seconds and then restores health at
        /// RegenerationPerSecond.
        /// </summary>
        public const float RegenerationDelay = 5f;
        public const float RegenerationPerSecond = 10f;
        static readonly int Speed = Animator.StringToHash("Speed");
        /// <summary>
        /// Filled in OnNetworkSpawn, emptied per player in OnNetworkDespawn, and cleared entirely
        /// by ResetStatics.
        /// </summary>
        public static readonly Dictionary<ulong, NetworkPlayer> Players = new Dictionary<ulong, NetworkPlayer>();
        /// <summary>
        /// regenerationRemainder carries fractional health between frames, because Health is an int
        /// and only whole points are applied.
        /// </summary>
        float regenerateAfter, regenerationRemainder, nextWeaponShot, nextPunch;
        /// <summary>
        /// Set only by TakePunchDamage; when the knockdown ends, it chooses getting up in place
        /// over a full heal and respawn.
        /// </summary>
        bool recoveringFromPunch;
        Animator animator;
        Vector3 spawnPosition;
        Quaternion spawnRotation;
        /// <summary>
        /// recoverAt and immuneUntil are compared with Time.time on the server, while
        /// nextViewUpdate, nextInteraction and nextDanceStart use unscaled time.
        /// </summary>
        float nextViewUpdate, recoverAt, immuneUntil, nextInteraction, nextDanceStart;
        /// <summary>
        /// Captured in Awake so Update can restore the far clip plane after extending it.
        /// </summary>
        float defaultViewDistance;
        public readonly NetworkVariable<FixedString64Bytes> DisplayName = new NetworkVariable<FixedString64Bytes>();
        /// <summary>
        /// Packs look pitch in x, move amount in y and a sprint flag (1 or 0) in z, all written by
        /// the owner.
        /// </summary>
        public readonly NetworkVariable<Vector3> ViewState = new NetworkVariable<Vector3>(Vector3.zero,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> Crouching = new NetworkVariable<bool>(false,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Uses default write permission, so only the server changes it.
        /// </summary>
        public readonly NetworkVariable<int> Health = new NetworkVariable<int>(WeaponCombat.MaximumHealth);
        public readonly NetworkVariable<Vector3> GetUpPosition = new NetworkVariable<Vector3>();
        /// <summary>
        /// Timestamps here are server times, and -1 means the phase is not running.
        /// </summary>
        public readonly NetworkVariable<double> GetUpStartedAt = new NetworkVariable<double>(-1d);
        public readonly NetworkVariable<double> PunchStartedAt = new NetworkVariable<double>(-1d);
        public string LastShotSurface { get; set; } = "";
        public readonly NetworkVariable<bool> KnockedDown = new NetworkVariable<bool>();
        /// <summary>
        /// Each new knockdown increments Sequence, which lets OnCrashChanged tell a fresh crash
        /// from an unchanged value.
        /// </summary>
        public readonly NetworkVariable<TrafficCrashState> Crash = new NetworkVariable<TrafficCrashState>();
        public readonly NetworkVariable<byte> SelectedInventorySlot = new NetworkVariable<byte>();
        public readonly NetworkVariable<double> DanceStartedAt = new NetworkVariable<double>(-1d);
        public static NetworkPlayer Local { get; private set; }
        /// <summary>
        /// Infinity when no punch is recorded or the object is not spawned, so IsPunching is false
        /// then; for a punch stamped at 10.0 and a server time of 10.2, the age is 0.2.
        /// </summary>
        public float PunchAge => PunchStartedAt.Value < 0 || !IsSpawned
            ? float.PositiveInfinity : Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - PunchStartedAt.Value));
        public bool IsPunching => PunchAge < WeaponCombat.PunchDuration;
        public int ShotsFired { get; private set; }
        public DevolutionFirstPersonController Movement { get; private set; }
        public PlayerPickupController Pickup { get; private set; }
        public Camera ViewCamera { get; private set; }
        public LivePlayerPortrait Portrait { get; private set; }
        public bool LocalInput => IsSpawned && IsOwner;
        /// <summary>
        /// The owner reads pitch straight from local movement; other peers use the synced
        /// ViewState.x, which is updated only about every 0.066 s.
        /// </summary>
        public float Pitch => IsOwner ? Movement.LookPitch : ViewState.Value.x;

        /// <summary>
        /// Caches components, adds WeaponCombat and PlayerDamageOverlay if they are absent, and
        /// disables every child camera and audio listener so that only EnableLocalView can turn the
        /// local player's back on.
        /// </summary>
        private void Awake()
        {
            Movement = GetComponent<DevolutionFirstPersonController>();
            Pickup = GetComponent<PlayerPickupController>();
            ViewCamera = GetComponentInChildren<Camera>(true);
            defaultViewDistance = ViewCamera.farClipPlane;
            animator = GetComponentInChildren<Animator>(true);
            if (GetComponent<WeaponCombat>() == null) gameObject.AddComponent<WeaponCombat>();
            if (GetComponent<PlayerDamageOverlay>() == null) gameObject.AddComponent<PlayerDamageOverlay>();
            CombatHitbox.AttachPlayer(this);
            foreach (Camera camera in GetComponentsInChildren<Camera>(true)) camera.enabled = false;
            foreach (AudioListener listener in GetComponentsInChildren<AudioListener>(true)) listener.enabled = false;
        }

        public override void OnNetworkSpawn()
        {
            // Indexing instead of Add overwrites any stale entry for the same client id.
            Players[OwnerClientId] = this;
            Portrait = gameObject.AddComponent<LivePlayerPortrait>();
            Crash.OnValueChanged += OnCrashChanged;
            GetUpStartedAt.OnValueChanged += OnGetUpChanged;
            KnockedDown.OnValueChanged += OnKnockdownChanged;
            SelectedInventorySlot.OnValueChanged += OnSelectedInventorySlotChanged;
            // The spawn transform becomes the respawn point used after a lethal knockdown, until
            // TravelWithCrew replaces it.
            spawnPosition = transform.position;
            spawnRotation = transform.rotation;
            Movement.ConfigureNetworkOwner(IsOwner, spawnPosition, spawnRotation);
            Pickup.ConfigureNetworkOwner(IsOwner);
            if (IsOwner) Pickup.ApplyNetworkSelectedSlot(SelectedInventorySlot.Value);
            // A player spawned while already knocked down replays the handlers against the current
            // values; passing default as the previous state makes the sequences differ, so
            // OnCrashChanged does not skip it.
            if (KnockedDown.Value && Crash.Value.Sequence != 0)
            {
                OnCrashChanged(default, Crash.Value);
                if (GetUpStartedAt.Value >= 0d) OnGetUpChanged(-1d, GetUpStartedAt.Value);
            }
            WorldSync.Instance.RefreshInventoryPresentation();
            // Only the owning peer becomes Local, sends its name to the server and reports
            // readiness to the session.
            if (IsOwner)
            {
                Local = this;
                SetNameRpc(new FixedString64Bytes(MultiplayerSession.Instance.PlayerName));
                MultiplayerSession.Instance.PlayerReady();
            }
        }

        /// <summary>
        /// Turns on the cameras and listeners that Awake disabled, and does nothing on non-owners.
        /// </summary>
        internal void EnableLocalView()
        {
            if (!IsOwner) return;
            foreach (Camera camera in GetComponentsInChildren<Camera>(true)) camera.enabled = true;
            foreach (AudioListener listener in GetComponentsInChildren<AudioListener>(true)) listener.enabled = true;
        }

        /// <summary>
        /// Unsubscribes the callbacks added in OnNetworkSpawn and ends any crash state. The server
        /// also drops the player's items before the registry entry, the portrait and the Local
        /// reference are cleared.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            Crash.OnValueChanged -= OnCrashChanged;
            GetUpStartedAt.OnValueChanged -= OnGetUpChanged;
            KnockedDown.OnValueChanged -= OnKnockdownChanged;
            SelectedInventorySlot.OnValueChanged -= OnSelectedInventorySlotChanged;
            Movement.EndTrafficCrash();
            if (IsServer && WorldSync.Instance != null) WorldSync.Instance.DropFor(this);
            Pickup?.SetNetworkHeldItem(null);
            Players.Remove(OwnerClientId);
            if (Portrait != null) Destroy(Portrait);
            if (Local == this) Local = null;
        }

        private void Update()
        {
            if (!IsSpawned) return;
            // While CurrentMap is 2, the owner's far clip plane is raised to at least 3500;
            // otherwise the value captured in Awake is restored.
            if (IsOwner) ViewCamera.farClipPlane = WorldSync.Instance.CurrentMap == 2
                ? Mathf.Max(defaultViewDistance, 3500f) : defaultViewDistance;
            if (IsOwner && Time.unscaledTime >= nextViewUpdate)
            {
                // Throttles the owner's writes to about 15 per second instead of one per frame.
                nextViewUpdate = Time.unscaledTime + 0.066f;
                Crouching.Value = Movement.IsCrouching;
                ViewState.Value = new Vector3(Movement.LookPitch, Movement.MoveAmount, Movement.Sprinting ? 1f : 0f);
            }
            else if (!IsOwner && animator != null)
            {
                Vector3 remote = ViewState.Value;
                // Remote animation speed comes from synced state: crouching uses the movement
                // multiplier, sprinting plays at 1.35 × 1.25 = 1.6875, and anything else at 1.
                animator.speed = Crouching.Value
                    ? Movement.CrouchSpeedMultiplier : remote.z > 0.5f ? 1.35f * 1.25f : 1f;
                // A knocked-down player's Speed parameter is driven toward 0, damped over 0.08 s.
                animator.SetFloat(Speed, KnockedDown.Value ? 0f : remote.y, 0.08f, Time.deltaTime);
            }
            // Recovery on the server has two paths. A non-lethal punch first enters a timed get-up
            // phase and returns; when recoverAt passes again, GetUpStartedAt is already set and
            // the code falls through. Traffic, lethal combat damage or a lethal punch heal the
            // player fully and respawn them at spawnPosition.
            if (IsServer && KnockedDown.Value && Time.time >= recoverAt)
            {
                bool getUp = recoveringFromPunch && Health.Value > 0;
                if (getUp && GetUpStartedAt.Value < 0)
                {
                    GetUpPosition.Value = Movement.TrafficCrash.FindGetUpPosition();
                    // Extends the knockdown by the get-up animation and keeps the player immune
                    // for all of it.
                    recoverAt = Time.time + TrafficCrashPresentation.GetUpDuration;
                    immuneUntil = recoverAt;
                    GetUpStartedAt.Value = NetworkManager.ServerTime.Time;
                    return;
                }
                recoveringFromPunch = false;
                // Only the respawn path restores full health; a player who gets up keeps their
                // reduced health and regenerates normally.
                if (!getUp) { Health.Value = WeaponCombat.MaximumHealth; regenerationRemainder = 0f; }
                KnockedDown.Value = false;
                GetUpStartedAt.Value = -1;
                if (!getUp) RespawnRpc(spawnPosition, spawnRotation);
                WorldSync.Instance.RefreshInventoryPresentation();
            }
            // Regeneration runs only on the server, for a living player who is not knocked down,
            // below maximum health and past the delay.
            if (IsServer && !KnockedDown.Value && Health.Value > 0 && Health.Value < WeaponCombat.MaximumHealth &&
                Time.time > regenerateAfter)
            {
                // Clamping to Time.time - regenerateAfter counts only the part of the first frame
                // after the delay ended. At 10 per second and 0.02 s frames, 0.2 accrues per
                // frame, and one point is applied every fifth frame.
                regenerationRemainder += Mathf.Min(Time.deltaTime, Time.time - regenerateAfter) *
                    RegenerationPerSecond;
                int gained = Mathf.FloorToInt(regenerationRemainder);
                if (gained > 0)
                {
                    Health.Value = Mathf.Min(WeaponCombat.MaximumHealth, Health.Value + gained);
                    regenerationRemainder -= gained;
                }
            }
        }

        /// <summary>
        /// The server cleans the client-supplied name before it is published to everyone.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = true)]
        void SetNameRpc(FixedString64Bytes value) =>
            DisplayName.Value = new FixedString64Bytes(MultiplayerSession.CleanName(value.ToString()));

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void SetDancingRpc(bool dancing)
        {
            // Stopping is always accepted. Starting is refused while knocked down, punching,
            // crouching, already dancing, when no dance length is set, or within 0.25 s of the
            // last start.
            if (!dancing) { DanceStartedAt.Value = -1; return; }
            if (KnockedDown.Value || IsPunching || Crouching.Value ||
                DanceStartedAt.Value >= 0 || Movement.DanceLength <= 0 ||
                Time.unscaledTime < nextDanceStart) return;
            nextDanceStart = Time.unscaledTime + 0.25f;
            DanceStartedAt.Value = NetworkManager.ServerTime.Time;
        }

        /// <summary>
        /// The interaction RPCs here all pass through CanInteract, which also starts a cooldown and
        /// cancels dancing.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void PickUpRpc(int itemId) { if (CanInteract()) WorldSync.Instance.TryPickUp(this, itemId); }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void RouletteRpc(int action, int round)
        {
            if (CanInteract()) WorldSync.Instance.TryRoulette(this, action, round);
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void ShelveRpc() { if (CanInteract()) WorldSync.Instance.TryShelve(this); }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void DropRpc() { if (CanInteract()) WorldSync.Instance.DropSelectedFor(this); }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void SelectInventorySlotRpc(byte slot)
        {
            // The slot is a byte, so only the upper bound needs checking; switching is refused
            // while knocked down or mid-punch.
            if (slot >= PlayerPickupController.InventoryCapacity || KnockedDown.Value || IsPunching) return;
            SelectedInventorySlot.Value = slot;
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void ArrivalRpc() { if (CanInteract()) WorldSync.Instance.TryArrival(this); }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void GiveCustomerRpc() { if (CanInteract()) WorldSync.Instance.TryGiveCustomer(this); }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void AdminTeleportRpc(int location)
        {
            // Only client id 0's player may use this, and only with UnlimitedCash on, the session
            // menu open and interaction allowed.
            if (OwnerClientId != 0 || !WorldSync.Instance.UnlimitedCash ||
                !MultiplayerSession.Instance.MenuOpen || !CanInteract()) return;
            if (!AdminTravel.TryDestination(location, this, out Vector3 position, out Quaternion rotation))
            {
                NoticeRpc(new FixedString128Bytes("That location is blocked. Try again in a moment."));
                return;
            }
            // The 2 s immunity covers the player's arrival at the new position.
            immuneUntil = Time.time + 2f;
            RespawnRpc(position, rotation);
            MultiplayerSession.Instance.SetMenu(false);
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void AdminSwitchWorldRpc(int world)
        {
            if (OwnerClientId != 0 || !WorldSync.Instance.UnlimitedCash ||
                !MultiplayerSession.Instance.MenuOpen || !CanInteract()) return;
            if (!WorldSync.Instance.SwitchMap(world))
            {
                NoticeRpc(new FixedString128Bytes("World travel is unavailable. Wait for everyone to recover."));
                return;
            }
            MultiplayerSession.Instance.SetMenu(false);
            // WorldName is read after SwitchMap succeeded, so the notice names the world just
            // switched to.
            NoticeRpc(new FixedString128Bytes("Crew moved to the " + WorldSync.Instance.Maps.WorldName +
                " world."));
        }

        /// <summary>
        /// Places each player at the store spawn, offset along x by 1.2 m per slot (slot 3 is 3.6 m
        /// over), and makes that the new respawn point.
        /// </summary>
        internal void TravelWithCrew(int slot)
        {
            MultiplayerSession session = MultiplayerSession.Instance;
            Vector3 position = session.StoreSpawnPosition + new Vector3(slot * 1.2f, 0f, 0f);
            spawnPosition = position;
            spawnRotation = session.StoreSpawnRotation;
            immuneUntil = Time.time + 2f;
            RespawnRpc(position, spawnRotation);
        }
        /// <summary>
        /// Calling this has side effects: when it passes, it starts a 0.08 s interaction cooldown
        /// and stops any dance, so each RPC should call it once.
        /// </summary>
        bool CanInteract()
        {
            if (WorldSync.Instance.Day.ShowDayEnd || KnockedDown.Value || IsPunching || Time.unscaledTime < nextInteraction)
                return false;
            nextInteraction = Time.unscaledTime + 0.08f;
            DanceStartedAt.Value = -1;
            return true;
        }

        /// <summary>
        /// Server-only. Hits are ignored during the day-end screen, while knocked down, while
        /// immune, and below speed 3. An accepted hit sets health to 0 and drops the player's
        /// items, and immunity lasts 2 s past the crash duration.
        /// </summary>
        public bool HitByTraffic(Vector3 direction, float speed, int carId = -1)
        {
            if (!IsServer || WorldSync.Instance.Day.ShowDayEnd || KnockedDown.Value || Time.time < immuneUntil || speed < 3f)
                return false;
            Health.Value = 0;
            WorldSync.Instance.DropFor(this);
            DanceStartedAt.Value = -1;
            // Passing the current sequence plus one guarantees the change callbacks treat this as
            // a new crash.
            TrafficCrashState crash = Movement.TrafficCrash.CreateState(
                direction, speed, carId, Crash.Value.Sequence + 1,
                NetworkManager.ServerTime.Time);
            recoverAt = Time.time + crash.Duration;
            immuneUntil = recoverAt + 2f;
            KnockedDown.Value = true;
            Crash.Value = crash;
            return true;
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void FireWeaponRpc(Vector3 direction)
        {
            // The server checks state, the cooldown and an open day, then requires the selected
            // slot to hold a paid, unconsumed weapon.
            if (KnockedDown.Value || IsPunching || Health.Value <= 0 || Time.time < nextWeaponShot ||
                WorldSync.Instance.Day == null || !WorldSync.Instance.Day.IsOpen) return;
            var item = WorldSync.Instance.InventoryItem(OwnerClientId, SelectedInventorySlot.Value);
            if (item == null || !item.Paid || item.Consumed || !WeaponCombat.IsWeapon(item.Object.Kind)) return;
            // The direction must be finite with a squared length between 0.9 and 1.1. After
            // normalizing, its dot product with the look direction must be at least 0.7, about
            // 45.6 degrees.
            if (!float.IsFinite(direction.x) || !float.IsFinite(direction.y) || !float.IsFinite(direction.z) ||
                direction.sqrMagnitude < 0.9f || direction.sqrMagnitude > 1.1f) return;
            direction.Normalize();
            if (Vector3.Dot(direction, LookDirection) < 0.7f) return;
            // Subtracting 5 ms from the weapon interval lets a shot sent exactly one interval
            // later pass the check.
            nextWeaponShot = Time.time + WeaponCombat.Interval(item.Object.Kind) - 0.005f;
            DanceStartedAt.Value = -1;
            ShotsFired++;
            WeaponCombat.Fire(this, direction);
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void PunchRpc(Vector3 direction)
        {
            WorldSync world = WorldSync.Instance;
            // Punches also wait out the weapon cooldown, so firing blocks punching for one weapon
            // interval.
            if (KnockedDown.Value || Health.Value <= 0 || Time.time < nextPunch || Time.time < nextWeaponShot ||
                world == null || world.Day == null || !world.Day.IsOpen) return;
            if (!float.IsFinite(direction.x) || !float.IsFinite(direction.y) || !float.IsFinite(direction.z) ||
                direction.sqrMagnitude < 0.9f || direction.sqrMagnitude > 1.1f) return;
            direction.Normalize();
            if (Vector3.Dot(direction, LookDirection) < 0.7f) return;
            // The punch cooldown is started before the empty-slot search, so a punch refused for
            // lack of space still uses it up.
            nextPunch = Time.time + WeaponCombat.PunchInterval;
            int slot = SelectedInventorySlot.Value;
            // Punching needs an empty hand: if the selected slot holds an item, selection moves to
            // the first empty slot, and with none free the punch is refused.
            if (world.InventoryItem(OwnerClientId, slot) != null)
            {
                slot = -1;
                for (int i = 0; i < PlayerPickupController.InventoryCapacity; i++)
                    if (world.InventoryItem(OwnerClientId, i) == null) { slot = i; break; }
                if (slot < 0)
                {
                    NoticeRpc(new FixedString128Bytes("You need an empty inventory slot to punch."));
                    return;
                }
                SelectedInventorySlot.Value = (byte)slot;
            }
            DanceStartedAt.Value = -1;
            PunchStartedAt.Value = NetworkManager.ServerTime.Time;
            bool hit = WeaponCombat.Punch(this, direction);
            // The sound plays half a metre in front of the eye on every peer, with the hit result
            // choosing the variant.
            PunchEffectRpc(EyePosition + direction * 0.5f, hit);
        }

        [Rpc(SendTo.Everyone)]
        public void PunchEffectRpc(Vector3 position, bool hit)
        {
            WeaponCombat.PlayPunchSound(position, hit);
        }

        /// <summary>
        /// Server-only. Deducts punch damage, restarts the regeneration delay and always knocks the
        /// player into a short ragdoll. Items are dropped only when health reaches 0, and only a
        /// lethal punch adds 2 s of immunity.
        /// </summary>
        public bool TakePunchDamage(Vector3 direction)
        {
            if (!IsServer || WorldSync.Instance.Day.ShowDayEnd || KnockedDown.Value || Health.Value <= 0 ||
                Time.time < immuneUntil) return false;
            Health.Value = Mathf.Max(0, Health.Value - WeaponCombat.PunchDamage);
            regenerateAfter = Time.time + RegenerationDelay;
            regenerationRemainder = 0f;
            DanceStartedAt.Value = -1;
            if (Health.Value == 0) WorldSync.Instance.DropFor(this);
            TrafficCrashState crash = Movement.TrafficCrash.CreateState(
                direction, 3f, -1, Crash.Value.Sequence + 1, NetworkManager.ServerTime.Time);
            crash.FlyingWreck = false;
            crash.Duration = WeaponCombat.PunchRagdollDuration;
            crash.LaunchDelay = 0f;
            // A weak push along the hit direction with a slight upward lift; the spin axis
            // Cross(up, direction) is horizontal and perpendicular to the push.
            crash.InitialVelocity = crash.LaunchVelocity = direction * 1.5f + Vector3.up * 0.5f;
            crash.Spin = Vector3.Cross(Vector3.up, direction) * 2f;
            recoveringFromPunch = true;
            recoverAt = Time.time + crash.Duration;
            immuneUntil = recoverAt + (Health.Value == 0 ? 2f : 0f);
            KnockedDown.Value = true;
            Crash.Value = crash;
            WorldSync.Instance.RefreshInventoryPresentation();
            return true;
        }

        [Rpc(SendTo.Everyone)]
        public void ShotEffectRpc(Vector3 origin, Vector3 end, bool hit)
        {
            ShotPresentation.Show(this, origin, end, hit);
        }

        [Rpc(SendTo.Everyone)]
        public void ExplosionEffectRpc(Vector3 position)
        {
            // The integer argument is the rounded squared distance from the origin, so every peer
            // derives the same value from the same position.
            LowPolyTrafficExplosion.Spawn(position, Mathf.RoundToInt(position.sqrMagnitude), 0f);
        }

        [Rpc(SendTo.Everyone)]
        public void CavemanDeathEffectRpc(Vector3 position, Quaternion rotation, bool monkey, Vector3 impulse)
        {
            FallenCaveman.Spawn(position, rotation, monkey, impulse);
        }

        [Rpc(SendTo.Everyone)]
        public void DinosaurDeathEffectRpc(Vector3 position, Quaternion rotation, int species, double startedAt)
        {
            FallenDinosaur.Spawn(position, rotation, species, startedAt);
        }

        /// <summary>
        /// Server-only. Non-positive damage is rejected. A non-lethal hit only lowers health and
        /// restarts the regeneration delay, then returns true. A lethal hit drops items and
        /// launches a 4 s ragdoll that ends in the respawn path, because recoveringFromPunch stays
        /// false.
        /// </summary>
        public bool TakeCombatDamage(int damage, Vector3 direction)
        {
            if (!IsServer || WorldSync.Instance.Day.ShowDayEnd || KnockedDown.Value || Health.Value <= 0 || damage <= 0 ||
                Time.time < immuneUntil) return false;
            Health.Value = Mathf.Max(0, Health.Value - damage);
            regenerateAfter = Time.time + RegenerationDelay;
            regenerationRemainder = 0f;
            if (Health.Value > 0) return true;
            WorldSync.Instance.DropFor(this);
            DanceStartedAt.Value = -1;
            TrafficCrashState crash = Movement.TrafficCrash.CreateState(
                direction, 8f, -1, Crash.Value.Sequence + 1, NetworkManager.ServerTime.Time);
            crash.FlyingWreck = false;
            crash.Duration = 4f;
            crash.LaunchVelocity = direction * 3f + Vector3.up * 2f;
            recoverAt = Time.time + crash.Duration;
            immuneUntil = recoverAt + 2f;
            KnockedDown.Value = true;
            Crash.Value = crash;
            return true;
        }

        void OnCrashChanged(TrafficCrashState previous, TrafficCrashState current)
        {
            // Sequence 0 means no crash has happened, and an unchanged sequence is not a new
            // crash.
            if (current.Sequence == 0 || current.Sequence == previous.Sequence) return;
            // Starting the animation at the server-time offset puts late or lagging peers at the
            // same point in the crash. Once a get-up has begun, the offset is clamped to just
            // before the crash's end.
            float elapsed = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.StartedAt));
            if (GetUpStartedAt.Value >= 0d)
                elapsed = Mathf.Min(elapsed, current.Duration - 0.001f);
            Movement.BeginTrafficCrash(current, elapsed);
        }

        /// <summary>
        /// Moves the body to the server-chosen get-up spot while keeping the camera's world pose,
        /// so the view does not jump. The owner also teleports its network transform so the move is
        /// not interpolated.
        /// </summary>
        void OnGetUpChanged(double previous, double current)
        {
            if (current < 0d || !KnockedDown.Value) return;
            Vector3 eyePosition = ViewCamera.transform.position;
            Quaternion eyeRotation = ViewCamera.transform.rotation;
            transform.position = GetUpPosition.Value;
            if (IsOwner) GetComponent<OwnerNetworkTransform>().Teleport(
                transform.position, transform.rotation, transform.localScale);
            ViewCamera.transform.SetPositionAndRotation(eyePosition, eyeRotation);
            Movement.TrafficCrash.BeginGetUp(current);
        }
        /// <summary>
        /// Only the transition to not knocked down matters here; the start is driven by
        /// OnCrashChanged.
        /// </summary>
        void OnKnockdownChanged(bool previous, bool current)
        {
            if (!current)
            {
                Movement.EndTrafficCrash();
                WorldSync.Instance.RefreshInventoryPresentation();
            }
        }

        void OnSelectedInventorySlotChanged(byte previous, byte current)
        {
            // The owner's local selection follows the server's value, including slot changes
            // forced by PunchRpc.
            if (IsOwner) Pickup.ApplyNetworkSelectedSlot(current);
            WorldSync.Instance.RefreshInventoryPresentation();
        }

        /// <summary>
        /// Runs only on the owner, because position is applied through the owner's
        /// OwnerNetworkTransform.
        /// </summary>
        [Rpc(SendTo.Owner)]
        void RespawnRpc(Vector3 position, Quaternion rotation)
        {
            Movement.NetworkRespawn(position, rotation);
            GetComponent<OwnerNetworkTransform>().Teleport(position, rotation, transform.localScale);
        }

        [Rpc(SendTo.Owner)]
        public void NoticeRpc(FixedString128Bytes message) =>
            MultiplayerSession.Instance.ShowNotice(message.ToString());
        public Vector3 EyePosition => Movement.EyePosition;
        /// <summary>
        /// Yaw comes from the body's rotation and pitch from Pitch, so the server can check aim
        /// directions against the synced view.
        /// </summary>
        public Vector3 LookDirection => transform.rotation * Quaternion.Euler(Pitch, 0f, 0f) * Vector3.forward;
        /// <summary>
        /// Runs at subsystem registration so the static registry and Local do not carry over
        /// between play sessions when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Players.Clear(); Local = null; }
    }
}
