/*
 * Drives a first-person character on a Unity CharacterController. It handles mouse look, WASD
 * walking, sprinting, crouching, a dance toggle, being knocked down by traffic, and respawning.
 * For the local player, Update reads input and then updates stance, look, movement and dance in
 * that order; the camera's local position is rebuilt from its rest position, the crouch drop and
 * the view bob, then kept inside the capsule. For remote players, it only mirrors the replicated
 * crouch flag and plays the dance pose. LateUpdate overwrites the animated head rotation with an
 * eased pitch. Mouse sensitivity is a static multiplier that is loaded before scenes start and
 * saved in PlayerPrefs.
 */
using System.Collections.Generic;
using Devolution.Effects;
using Devolution.Multiplayer;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace Devolution.Player
{
    [RequireComponent(typeof(CharacterController))]
    public sealed class DevolutionFirstPersonController : MonoBehaviour
    {
        /// <summary>
        /// Full-path state hashes ("Base Layer.…") are what Animator.Play and CrossFadeInFixedTime
        /// expect; hashing once avoids a string lookup every frame.
        /// </summary>
        private static readonly int CrouchingParameter = Animator.StringToHash("Crouching");
        private static readonly int SpeedParameter = Animator.StringToHash("Speed");
        private static readonly int DanceState = Animator.StringToHash("Base Layer.Macarena");
        private static readonly int IdleState = Animator.StringToHash("Base Layer.Idle");

        /// <summary>
        /// Bounds that SetSensitivity clamps the saved multiplier into.
        /// </summary>
        public const float MinimumSensitivity = 0.25f;
        public const float MaximumSensitivity = 3f;

        [SerializeField] private Camera playerCamera;
        [SerializeField] private Animator animator;
        [SerializeField] private AnimationClip macarenaDance;
        [SerializeField] private float moveSpeed = 3.2f;
        [SerializeField] private float sprintSpeed = 5.4f;

        [Header("Crouching")]
        [SerializeField, Min(0.1f)] private float crouchHeight = 1.1f;
        [SerializeField, Min(0f)] private float crouchSpeed = 1.6f;
        [SerializeField, Min(0.1f)] private float stanceChangeSpeed = 4.5f;

        [SerializeField] private float mouseSensitivity = 0.12f;
        [SerializeField] private float gravity = -24f;
        [SerializeField] private float maximumLookAngle = 85f;
        [SerializeField, Range(0f, 1f)] private float headPitchInfluence = 1f;
        [SerializeField, Range(0f, 85f)] private float maximumHeadPitchAngle = 55f;
        [SerializeField, Min(0f)] private float headPitchSpeed = 180f;

        [Header("View Collision")]
        [SerializeField, Min(0f)] private float wallViewSafetyMargin = 0.03f;

        [Header("Local First-Person Visibility")]
        [FormerlySerializedAs("hideOwnHead")]
        [SerializeField] private bool hideOwnWorldAvatar = true;

        [Header("View Bobbing")]
        [SerializeField, Min(0f)] private float viewBobFrequency = 1.8f;
        [SerializeField, Min(0f)] private float viewBobVerticalAmplitude = 0.045f;
        [SerializeField, Min(0f)] private float viewBobHorizontalAmplitude = 0.025f;
        [SerializeField, Min(0f)] private float viewBobSmoothing = 14f;

        /// <summary>
        /// Reusable result buffer for the standing-clearance overlap test; CanStand treats a
        /// completely full buffer as blocked.
        /// </summary>
        private readonly Collider[] standingObstructions = new Collider[32];
        private float baseAnimatorSpeed = 1f;
        private const string LocalPlayerBodyLayer = "LocalPlayerBody";
        /// <summary>
        /// Maps each hidden renderer to its original layer so RestoreLocalAvatarVisibility can put
        /// every one back.
        /// </summary>
        private readonly Dictionary<Renderer, int> originalAvatarLayers = new();
        /// <summary>
        /// -1 means "not dancing"; IsDancing only accepts a non-negative start time.
        /// </summary>
        private double offlineDanceStartedAt = -1d;
        /// <summary>
        /// The start stamp seen on the previous frame; a change clears danceStopRequested so a new
        /// dance can be stopped again.
        /// </summary>
        private double observedDanceStartedAt = -1d;

        /// <summary>
        /// Static, so every controller instance shares one multiplier.
        /// </summary>
        public static float SensitivityMultiplier { get; private set; } = 1f;
        public bool IsCrouching { get; private set; }
        /// <summary>
        /// Crouch speed relative to walk speed, e.g. 1.6 / 3.2 = 0.5; the Max keeps a zero
        /// moveSpeed from dividing by zero.
        /// </summary>
        public float CrouchSpeedMultiplier => crouchSpeed / Mathf.Max(moveSpeed, 0.01f);
        /// <summary>
        /// Without a camera, the eye falls back to a point 0.2 below the top of the current-height
        /// capsule, measured from the standing center.
        /// </summary>
        public Vector3 EyePosition =>
            playerCamera != null
            ? playerCamera.transform.position
            : transform.TransformPoint(standingCenter + Vector3.up * (characterController.height * 0.5f - 0.2f));
        public TrafficCrashPresentation TrafficCrash => trafficCrash;
        public float LookPitch => cameraPitch;
        public float MoveAmount { get; private set; }
        public bool Sprinting { get; private set; }
        /// <summary>
        /// Offline controllers (no NetworkPlayer) always count as local.
        /// </summary>
        private bool IsLocal => networkPlayer == null || networkPlayer.LocalInput;
        public bool IsKnockedDown => knockdownRemaining > 0f;

        /// <summary>
        /// Runs at subsystem registration, before any scene loads, so the saved multiplier is in
        /// place before the first Update; save is false so the value just read is not written back.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void LoadSensitivity()
        {
            SetSensitivity(PlayerPrefs.GetFloat(SensitivityPreference, 1f), false);
        }

        /// <summary>
        /// NaN or infinite values reset to 1 instead of being clamped; finite ones are clamped,
        /// e.g. 5 becomes 3 and 0.1 becomes 0.25.
        /// </summary>
        public static void SetSensitivity(float value, bool save = true)
        {
            SensitivityMultiplier = float.IsFinite(value)
                ? Mathf.Clamp(value, MinimumSensitivity, MaximumSensitivity)
                : 1f;
            if (save)
                PlayerPrefs.SetFloat(SensitivityPreference, SensitivityMultiplier);
        }
        public int TrafficHitCount { get; private set; }
        public Vector3 ViewBobOffset { get; private set; }
        public float DanceLength =>
            macarenaDance != null ? macarenaDance.length : 0f;

        /// <summary>
        /// Whenever a NetworkPlayer exists, its replicated stamp replaces the offline one.
        /// </summary>
        public double DanceStartedAt =>
            networkPlayer != null
            ? networkPlayer.DanceStartedAt.Value
            : offlineDanceStartedAt;

        /// <summary>
        /// Networked players additionally need to be spawned and not flagged as knocked down on the
        /// network, besides the local knockdown timer.
        /// </summary>
        public bool IsDancing =>
            DanceStartedAt >= 0d
            && DanceLength > 0f
            && !IsKnockedDown
            && (networkPlayer == null
                || (networkPlayer.IsSpawned && !networkPlayer.KnockedDown.Value));

        /// <summary>
        /// Elapsed time divided by clip length, wrapped to one cycle: with a 4 s clip and 9 s
        /// elapsed, 2.25 % 1 = 0.25. If the clock reads earlier than the stamp the result is
        /// negative, which UpdateDanceAnimation wraps again.
        /// </summary>
        public float DancePhase =>
            IsDancing
            ? (float)((DanceClock - DanceStartedAt) / DanceLength % 1d)
            : 0f;

        /// <summary>
        /// Networked players measure against server time, the same timeline as the shared start
        /// stamp, so peers derive the same phase.
        /// </summary>
        private double DanceClock =>
            networkPlayer != null
            ? networkPlayer.NetworkManager.ServerTime.Time
            : Time.timeAsDouble;
        private CharacterController characterController;
        /// <summary>
        /// Looked up lazily in LateUpdate and nulled by ResetRuntimeState so it is fetched again.
        /// </summary>
        private Transform headBone;
        /// <summary>
        /// Standing height, center and step offset are captured once in Awake; every stance change
        /// is measured against them.
        /// </summary>
        private float standingHeight;
        private float standingStepOffset;
        private Vector3 standingCenter;
        /// <summary>
        /// Accumulates gravity in units per second; it is pinned to -2 while grounded.
        /// </summary>
        private float verticalVelocity;
        private float cameraPitch;
        private float currentHeadPitch;
        private float viewBobTime;
        /// <summary>
        /// The camera's rest position, already constrained inside the capsule; the crouch drop and
        /// the bob are added on top of it.
        /// </summary>
        private Vector3 cameraRestLocalPosition;
        private int originalCameraCullingMask;
        /// <summary>
        /// Pairs Apply and Restore so the saved culling mask and layers are not overwritten by a
        /// second Apply.
        /// </summary>
        private bool localAvatarVisibilityApplied;
        private Vector3 respawnPosition;
        private TrafficCrashPresentation trafficCrash;
        /// <summary>
        /// Incremented for each accepted offline hit and passed to CreateState as that crash's
        /// sequence number.
        /// </summary>
        private uint offlineCrashSequence;
        private Quaternion respawnRotation;
        /// <summary>
        /// Seconds of knockdown left; any positive value means knocked down.
        /// </summary>
        private float knockdownRemaining;
        /// <summary>
        /// Time.time before which offline traffic hits are ignored; set to 2 s after each respawn.
        /// </summary>
        private float trafficImmunityUntil;
        private PlayerPickupController pickupController;
        /// <summary>
        /// Records whether the pickup controller was enabled when the crash began, so
        /// EndTrafficCrash re-enables it only in that case.
        /// </summary>
        private bool restorePickup;
        private NetworkPlayer networkPlayer;
        /// <summary>
        /// Previous frame's dancing state, so the cross-fade to idle fires only on the frame the
        /// dance ends.
        /// </summary>
        private bool danceWasPlaying;
        /// <summary>
        /// Blocks repeated stop RPCs until the stop shows up as a changed DanceStartedAt.
        /// </summary>
        private bool danceStopRequested;
        private const string SensitivityPreference = "settings.mouseSensitivity";

        /// <summary>
        /// Caches components and the standing capsule shape, makes sure a crash presentation
        /// component exists, and records the spawn pose as the offline respawn point.
        /// </summary>
        private void Awake()
        {
            networkPlayer = GetComponent<NetworkPlayer>();
            characterController = GetComponent<CharacterController>();
            standingHeight = characterController.height;
            standingCenter = characterController.center;
            standingStepOffset = characterController.stepOffset;
            // Colliders on the crash presentation's cosmetic layer no longer collide with the
            // capsule.
            characterController.excludeLayers |= 1 << TrafficCrashPresentation.CosmeticLayer;
            trafficCrash = TryGetComponent(out TrafficCrashPresentation crash) ? crash
                           : gameObject.AddComponent<TrafficCrashPresentation>();
            // For networked players, ConfigureNetworkOwner later overwrites this respawn pose.
            respawnPosition = transform.position;
            respawnRotation = transform.rotation;
            pickupController = GetComponent<PlayerPickupController>();
            if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>(true);
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            if (animator != null)
                baseAnimatorSpeed = animator.speed;
            if (playerCamera != null)
            {
                originalCameraCullingMask = playerCamera.cullingMask;
                // The authored camera position is pulled inside the capsule up front, so the rest
                // position already keeps the near plane off walls.
                cameraRestLocalPosition = ConstrainCameraToController(
                    playerCamera.transform.localPosition);
                playerCamera.transform.localPosition = cameraRestLocalPosition;
            }
            // Only offline play locks the cursor here; UpdateCursorState also does nothing when a
            // NetworkPlayer is present.
            if (networkPlayer == null)
                LockCursor();
        }
        /// <summary>
        /// Starts from a standing, level-view state and hides the player's own body from their
        /// camera if this is the local player.
        /// </summary>
        private void OnEnable()
        {
            ResetRuntimeState();
            if (IsLocal)
                ApplyLocalAvatarVisibility();
        }

        /// <summary>
        /// Ends any crash presentation and restores the stance, camera pose, animator speed and
        /// avatar layers, so a re-enable starts clean.
        /// </summary>
        private void OnDisable()
        {
            trafficCrash?.Finish();
            ResetStance();
            offlineDanceStartedAt = -1d;
            danceWasPlaying = false;
            ViewBobOffset = Vector3.zero;
            if (playerCamera != null)
            {
                playerCamera.transform.localPosition = cameraRestLocalPosition;
                playerCamera.transform.localRotation = Quaternion.identity;
            }
            if (animator != null)
                animator.speed = baseAnimatorSpeed;
            RestoreLocalAvatarVisibility();
        }

        private void Update()
        {
            // A changed stamp means a dance started or ended, so any pending stop request is
            // settled.
            if (observedDanceStartedAt != DanceStartedAt)
            {
                observedDanceStartedAt = DanceStartedAt;
                danceStopRequested = false;
            }

            // Remote players only mirror the replicated crouch flag; checkClearance is false, so
            // the value is applied without the overhead test. Stance is left alone while knocked
            // down.
            if (!IsLocal)
            {
                if (!IsKnockedDown)
                {
                    UpdateStance(
                        networkPlayer.IsSpawned && networkPlayer.Crouching.Value,
                        false);
                }

                UpdateDanceAnimation();
                return;
            }

            // When input is blocked, movement outputs are zeroed. Without a knockdown the frame
            // ends here; a knockdown still counts down below, but the cursor state is not updated.
            if (MultiplayerSession.InputBlocked)
            {
                MoveAmount = 0f;
                Sprinting = false;
                if (!IsKnockedDown)
                {
                    UpdateDanceAnimation();
                    return;
                }
            }
            else
            {
                UpdateCursorState();
            }
            if (IsKnockedDown)
            {
                UpdateTrafficKnockdown(Time.deltaTime);
                UpdateDanceAnimation();
                return;
            }

            // Keys only count when networked or when the offline cursor is locked. Walking or
            // holding crouch stops a dance; B toggles it only while standing still.
            if (!MultiplayerSession.InputBlocked
                && (networkPlayer != null || Cursor.lockState == CursorLockMode.Locked))
            {
                bool walking = ReadMovementInput().sqrMagnitude > 0f;
                if ((walking || IsCrouchHeld()) && IsDancing)
                    StopDance();
                else if (!walking && Keyboard.current != null
                         && Keyboard.current.bKey.wasPressedThisFrame)
                    ToggleDance();
            }

            // Clearance is checked here, so releasing crouch under a low ceiling keeps the player
            // crouched.
            UpdateStance(
                IsCrouchHeld()
                && (networkPlayer != null || Cursor.lockState == CursorLockMode.Locked),
                true);
            // Stance runs before movement so sprint and speed see the updated height. The dance
            // runs last so, while dancing, its animator speed of 1 replaces the speed
            // UpdateMovement just set.
            UpdateLook();
            UpdateMovement();
            UpdateDanceAnimation();
        }

        /// <summary>
        /// Refused for remote players, blocked input, knockdown, crouching or a held crouch key,
        /// and when there is no clip. A networked start only sends an RPC; IsDancing turns true
        /// once the replicated stamp arrives. Offline, the stamp is set at once.
        /// </summary>
        public void ToggleDance()
        {
            if (!IsLocal || MultiplayerSession.InputBlocked || IsKnockedDown
                || IsCrouching || IsCrouchHeld() || DanceLength <= 0f)
            {
                return;
            }

            if (IsDancing)
            {
                StopDance();
                return;
            }

            if (networkPlayer != null)
                networkPlayer.SetDancingRpc(true);
            else
                offlineDanceStartedAt = DanceClock;
        }

        /// <summary>
        /// danceStopRequested keeps a networked stop from sending one RPC per frame while the stamp
        /// has not yet changed; offline clears the stamp immediately.
        /// </summary>
        public void StopDance()
        {
            if (!IsLocal || !IsDancing || danceStopRequested) return;

            danceStopRequested = true;
            if (networkPlayer != null)
                networkPlayer.SetDancingRpc(false);
            else
                offlineDanceStartedAt = -1d;
        }

        /// <summary>
        /// While dancing, the pose is set every frame at the clock-derived normalized time, so it
        /// follows the shared clock rather than the animator's own playback. On the first
        /// non-dancing frame, it cross-fades to idle over 0.12 s.
        /// </summary>
        private void UpdateDanceAnimation()
        {
            if (animator == null || !animator.isInitialized) return;

            if (IsDancing)
            {
                animator.speed = 1f;
                animator.Play(
                    DanceState, 0, Mathf.Repeat(DancePhase, 1f));
            }
            else if (danceWasPlaying)
            {
                animator.CrossFadeInFixedTime(IdleState, 0.12f);
            }

            danceWasPlaying = IsDancing;
        }
        /// <summary>
        /// Returns whether the hit was accepted. Networked players delegate entirely to
        /// NetworkPlayer. Offline hits are rejected while disabled, knocked down, within the
        /// immunity window, or when the car is slower than 3; accepted hits start the crash at
        /// elapsed 0.
        /// </summary>
        public bool HitByTraffic(Vector3 direction, float carSpeed,
                                 int carId = -1)
        {
            if (networkPlayer != null)
                return networkPlayer.HitByTraffic(direction, carSpeed, carId);
            if (!enabled || IsKnockedDown || Time.time < trafficImmunityUntil
                || carSpeed < 3f)
            {
                return false;
            }

            BeginTrafficCrash(
                trafficCrash.CreateState(
                    direction, carSpeed, carId,
                    ++offlineCrashSequence, Time.timeAsDouble),
                0f);
            return true;
        }

        /// <summary>
        /// Wrapper that discards the result and uses the default car id.
        /// </summary>
        public void BeginTrafficKnockdown(Vector3 direction, float carSpeed)
        {
            HitByTraffic(direction, carSpeed);
        }

        /// <summary>
        /// elapsed is how far into the crash this call starts; a value at or past the duration does
        /// nothing. For example, duration 3 and elapsed 1.2 leave 1.8 s of knockdown. The 0.01
        /// floor keeps IsKnockedDown true for tiny remainders. The controller and pickup are
        /// switched off while the presentation runs.
        /// </summary>
        public void BeginTrafficCrash(TrafficCrashState state, float elapsed)
        {
            if (!enabled || elapsed >= state.Duration) return;
            ResetStance();
            TrafficHitCount++;
            offlineDanceStartedAt = -1d;
            knockdownRemaining = Mathf.Max(
                0.01f, state.Duration - elapsed);
            MoveAmount = 0f;
            Sprinting = false;
            restorePickup = pickupController != null
                && pickupController.enabled;
            if (restorePickup)
                pickupController.enabled = false;

            if (animator != null)
                animator.SetFloat(SpeedParameter, 0f);
            characterController.enabled = false;
            trafficCrash.Begin(
                state, animator, playerCamera, IsLocal, elapsed);
        }

        /// <summary>
        /// Networked players never count below 0.001, so the knockdown only ends through
        /// EndTrafficCrash or NetworkRespawn. Offline, reaching zero teleports to the respawn pose
        /// while the controller is still disabled, then ends the crash, resets state and grants 2 s
        /// of immunity.
        /// </summary>
        private void UpdateTrafficKnockdown(float dt)
        {
            knockdownRemaining = Mathf.Max(
                networkPlayer != null ? 0.001f : 0f,
                knockdownRemaining - dt);

            if (networkPlayer != null || knockdownRemaining > 0f) return;

            transform.SetPositionAndRotation(respawnPosition, respawnRotation);
            EndTrafficCrash();
            ResetRuntimeState();
            trafficImmunityUntil = Time.time + 2f;
        }

        /// <summary>
        /// Public so the networked path can end a crash. It re-enables the controller, and
        /// re-enables the pickup controller only if it was enabled at crash start.
        /// </summary>
        public void EndTrafficCrash()
        {
            trafficCrash?.Finish();
            knockdownRemaining = 0f;
            characterController.enabled = true;
            if (restorePickup && pickupController != null)
                pickupController.enabled = true;
            restorePickup = false;
        }

        /// <summary>
        /// Runs after animation and replaces the head bone's animated rotation outright. The target
        /// is look pitch times influence, clamped, e.g. pitch 70, influence 1, limit 55 gives 55;
        /// the head then eases toward it at headPitchSpeed degrees per second. Only body yaw and
        /// this pitch remain.
        /// </summary>
        private void LateUpdate()
        {
            if (animator == null || !animator.isInitialized) return;

            headBone ??= animator.GetBoneTransform(HumanBodyBones.Head);
            if (headBone == null) return;

            float lookPitch = networkPlayer != null
                              ? networkPlayer.Pitch
                              : cameraPitch;
            float targetHeadPitch = Mathf.Clamp(
                lookPitch * headPitchInfluence,
                -maximumHeadPitchAngle,
                maximumHeadPitchAngle);
            currentHeadPitch = Mathf.MoveTowardsAngle(
                currentHeadPitch, targetHeadPitch,
                headPitchSpeed * Time.deltaTime);
            headBone.rotation = transform.rotation
                                * Quaternion.AngleAxis(
                                    currentHeadPitch, Vector3.right);
        }

        /// <summary>
        /// Stores the networked respawn pose and hides or restores the own-avatar layers, depending
        /// on whether this peer owns the player.
        /// </summary>
        public void ConfigureNetworkOwner(bool local, Vector3 position,
                                          Quaternion rotation)
        {
            respawnPosition = position;
            respawnRotation = rotation;
            if (local) ApplyLocalAvatarVisibility();
            else RestoreLocalAvatarVisibility();
        }

        /// <summary>
        /// The controller is disabled around the teleport so its own position tracking does not
        /// fight the direct transform change. The knockdown is cleared and the player gets the same
        /// 2 s immunity as an offline respawn.
        /// </summary>
        public void NetworkRespawn(Vector3 position, Quaternion rotation)
        {
            EndTrafficCrash();
            characterController.enabled = false;
            transform.SetPositionAndRotation(position, rotation);
            characterController.enabled = true;
            knockdownRemaining = 0f;
            ResetRuntimeState();
            trafficImmunityUntil = Time.time + 2f;
        }

        /// <summary>
        /// Returns to standing, level view and rest camera; headBone is cleared so LateUpdate
        /// fetches it again.
        /// </summary>
        private void ResetRuntimeState()
        {
            ResetStance();
            MoveAmount = 0f;
            Sprinting = false;
            headBone = null;
            verticalVelocity = 0f;
            cameraPitch = 0f;
            currentHeadPitch = 0f;
            viewBobTime = 0f;
            ViewBobOffset = Vector3.zero;
            if (playerCamera != null)
            {
                playerCamera.transform.localPosition = cameraRestLocalPosition;
                playerCamera.transform.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Offline only. Escape frees the cursor and returns, so a click in the same frame does not
        /// relock it; a left click locks it again.
        /// </summary>
        private void UpdateCursorState()
        {
            if (networkPlayer != null || Keyboard.current == null) return;

            if (Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return;
            }

            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                LockCursor();
        }

        private static void LockCursor()
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>
        /// Works only while the cursor is locked. Horizontal delta yaws the whole body; vertical
        /// delta pitches only the camera. Subtracting it means moving the mouse down gives positive
        /// (downward) pitch, e.g. delta (10, -5) at 0.12 and 1 gives 1.2° yaw and 0.6° pitch.
        /// </summary>
        private void UpdateLook()
        {
            if (playerCamera == null || Mouse.current == null
                || Cursor.lockState != CursorLockMode.Locked)
                return;

            Vector2 delta = Mouse.current.delta.ReadValue()
                            * mouseSensitivity * SensitivityMultiplier;
            transform.Rotate(0f, delta.x, 0f);
            cameraPitch = Mathf.Clamp(cameraPitch - delta.y,
                                      -maximumLookAngle, maximumLookAngle);
            playerCamera.transform.localRotation =
                Quaternion.Euler(cameraPitch, 0f, 0f);
        }

        /// <summary>
        /// Sprinting needs a fully restored standing height (within 0.001), so it cannot start
        /// mid-rise from a crouch. The ratio to walk speed, e.g. 5.4 / 3.2 ≈ 1.69 while sprinting,
        /// scales both the animator speed and the bob rate.
        /// </summary>
        private void UpdateMovement()
        {
            Vector2 input = ReadMovementInput();
            bool sprint = !IsCrouching
                          && characterController.height
                          >= standingHeight - 0.001f
                          && IsSprintHeld() && input.sqrMagnitude > 0f;
            MoveAmount = input.magnitude;
            Sprinting = sprint;
            float speed = IsCrouching ? crouchSpeed
                          : sprint ? sprintSpeed
                          : moveSpeed;
            float animationSpeedMultiplier =
                speed / Mathf.Max(moveSpeed, 0.01f);
            Vector3 horizontal = (transform.right * input.x + transform.forward * input.y) * speed;

            // Grounded downward velocity is pinned to -2 instead of growing, which keeps the
            // capsule pressed to the ground; gravity is then added each frame.
            if (characterController.isGrounded && verticalVelocity < 0f)
                verticalVelocity = -2f;
            verticalVelocity += gravity * Time.deltaTime;

            Vector3 motion = horizontal + Vector3.up * verticalVelocity;
            characterController.Move(motion * Time.deltaTime);
            UpdateViewBobbing(input.magnitude, animationSpeedMultiplier);

            if (animator != null)
            {
                animator.speed = baseAnimatorSpeed * animationSpeedMultiplier;
                // Damped over 0.08 s, so the blend parameter eases instead of snapping between 0
                // and 1.
                animator.SetFloat(
                    SpeedParameter, input.magnitude, 0.08f,
                    Time.deltaTime);
            }
        }

        /// <summary>
        /// The bob phase advances 2π × frequency × speed ratio per second. The vertical wave uses
        /// double the phase, giving two dips per side-to-side sway, and crouching halves the
        /// amplitude. The blend 1 − e^(−smoothing·dt) is independent of frame rate: at 60 fps and
        /// 14 it is about 0.21. With no input, the offset eases back to zero.
        /// </summary>
        private void UpdateViewBobbing(float inputMagnitude,
                                       float speedMultiplier)
        {
            if (playerCamera == null) return;

            bool moving = characterController.isGrounded
                          && inputMagnitude > 0.01f;
            Vector3 rawOffset = Vector3.zero;
            if (moving)
            {
                viewBobTime += Time.deltaTime * viewBobFrequency
                               * speedMultiplier * Mathf.PI * 2f;
                float amount = inputMagnitude * (IsCrouching ? 0.5f : 1f);
                rawOffset = new Vector3(
                    Mathf.Cos(viewBobTime) * viewBobHorizontalAmplitude
                    * amount,
                    Mathf.Sin(viewBobTime * 2f) * viewBobVerticalAmplitude
                    * amount,
                    0f);
            }

            float blend = 1f
                          - Mathf.Exp(-viewBobSmoothing * Time.deltaTime);
            ViewBobOffset = Vector3.Lerp(ViewBobOffset, rawOffset, blend);
            UpdateStanceCamera();
        }

        /// <summary>
        /// The camera drops by exactly the height the capsule has lost, e.g. standing 1.8 and
        /// current 1.1 gives 0.7 down, and is then kept inside the capsule.
        /// </summary>
        private void UpdateStanceCamera()
        {
            if (playerCamera == null) return;

            float cameraDrop = standingHeight - characterController.height;
            Vector3 stanceOffset = cameraRestLocalPosition + Vector3.down * cameraDrop;
            playerCamera.transform.localPosition =
                ConstrainCameraToController(
                    stanceOffset + ViewBobOffset);
        }

        /// <summary>
        /// Restores standing shape instantly, with no clearance check; used on disable, crash and
        /// reset.
        /// </summary>
        private void ResetStance()
        {
            IsCrouching = false;
            if (characterController == null) return;

            characterController.height = standingHeight;
            characterController.center = standingCenter;
            characterController.stepOffset = standingStepOffset;
            if (animator != null)
                animator.SetBool(CrouchingParameter, false);
        }

        /// <summary>
        /// When standing is requested with checkClearance and the capsule is still short, the
        /// player stays crouched if CanStand fails. Height moves toward the target at
        /// stanceChangeSpeed per second, and the target is never under twice the radius. The center
        /// drops by half the lost height to keep the feet in place: center 0.9 and height 1.1 from
        /// 1.8 give 0.55. Step offset stays at or below half the height.
        /// </summary>
        private void UpdateStance(bool requested, bool checkClearance)
        {
            if (!requested && checkClearance
                && characterController.height < standingHeight - 0.001f)
            {
                requested = !CanStand();
            }

            IsCrouching = requested;
            float target = requested
                ? Mathf.Clamp(crouchHeight,
                              characterController.radius * 2f,
                              standingHeight)
                : standingHeight;
            float height = Mathf.MoveTowards(
                characterController.height, target,
                stanceChangeSpeed * Time.deltaTime);
            characterController.stepOffset = Mathf.Min(
                standingStepOffset, height * 0.5f);
            characterController.height = height;
            characterController.center = new Vector3(
                standingCenter.x,
                standingCenter.y - (standingHeight - height) * 0.5f,
                standingCenter.z);
            if (animator != null)
                animator.SetBool(CrouchingParameter, IsCrouching);
            UpdateStanceCamera();
        }

        /// <summary>
        /// Tests the space the head would sweep while standing up: a capsule from the current top
        /// hemisphere center up by the missing height, in world units via lossy scale. The radius
        /// is shrunk by 0.01 so touching walls do not count. The mask drops the controller's
        /// excluded layers and any layer the collision matrix ignores for this object's layer.
        /// </summary>
        private bool CanStand()
        {
            Vector3 lossyScale = transform.lossyScale;
            float radius = characterController.radius
                           * Mathf.Max(Mathf.Abs(lossyScale.x),
                                       Mathf.Abs(lossyScale.z));
            float halfHeight = characterController.height
                               * Mathf.Abs(lossyScale.y) * 0.5f;
            Vector3 center = transform.TransformPoint(characterController.center);
            Vector3 lowerSphere = center + transform.up * (halfHeight - radius);
            Vector3 upperSphere = lowerSphere
                                  + transform.up
                                  * ((standingHeight - characterController.height)
                                     * Mathf.Abs(lossyScale.y));
            int mask = ~characterController.excludeLayers;
            for (int layer = 0; layer < 32; layer++)
            {
                if (Physics.GetIgnoreLayerCollision(gameObject.layer, layer))
                    mask &= ~(1 << layer);
            }
            int count = Physics.OverlapCapsuleNonAlloc(
                lowerSphere, upperSphere,
                Mathf.Max(0.01f, radius - 0.01f),
                standingObstructions, mask,
                QueryTriggerInteraction.Ignore);
            // A full buffer may hide more hits, so it is treated as blocked.
            if (count == standingObstructions.Length) return false;

            for (int i = 0; i < count; i++)
            {
                Collider obstruction = standingObstructions[i];
                // The player's own colliders, its children and pairs set to ignore the controller
                // do not block standing.
                if (obstruction == characterController
                    || obstruction.transform.IsChildOf(transform)
                    || Physics.GetIgnoreCollision(
                        characterController, obstruction))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Either Ctrl key or C counts as crouch.
        /// </summary>
        private static bool IsCrouchHeld()
        {
            return Keyboard.current != null
                   && (Keyboard.current.leftCtrlKey.isPressed
                       || Keyboard.current.rightCtrlKey.isPressed
                       || Keyboard.current.cKey.isPressed);
        }

        /// <summary>
        /// Keeps the camera horizontally inside the capsule at its own height, leaving room for the
        /// near plane and the safety margin; height itself is not changed. Example: radius 0.3,
        /// height 1.8, center y 0.9, camera y 1.6 gives an excess of 0.1 past the 0.6 cylinder
        /// half, a radius of √(0.09 − 0.01) ≈ 0.283, and with near 0.01 and margin 0.03 a limit of
        /// 0.243.
        /// </summary>
        private Vector3 ConstrainCameraToController(Vector3 localPosition)
        {
            if (characterController == null || playerCamera == null)
                return localPosition;

            float radius = characterController.radius;
            float centralHalfHeight = Mathf.Max(
                0f, characterController.height * 0.5f - radius);
            float verticalOffset = Mathf.Abs(
                localPosition.y - characterController.center.y);
            float verticalExcess = Mathf.Max(
                0f, verticalOffset - centralHalfHeight);
            float capsuleRadiusAtCamera = Mathf.Sqrt(
                Mathf.Max(0f,
                          radius * radius
                          - verticalExcess * verticalExcess));
            float maximumHorizontalDistance = Mathf.Max(
                0f,
                capsuleRadiusAtCamera - playerCamera.nearClipPlane
                - wallViewSafetyMargin);
            Vector2 horizontalOffset = new Vector2(
                localPosition.x - characterController.center.x,
                localPosition.z - characterController.center.z);
            // The tiny-length check avoids normalizing a near-zero offset.
            if (horizontalOffset.sqrMagnitude
                > maximumHorizontalDistance * maximumHorizontalDistance
                && horizontalOffset.sqrMagnitude > 0.000001f)
            {
                horizontalOffset =
                    horizontalOffset.normalized * maximumHorizontalDistance;
                localPosition.x = characterController.center.x
                                  + horizontalOffset.x;
                localPosition.z = characterController.center.z
                                  + horizontalOffset.y;
            }
            return localPosition;
        }

        /// <summary>
        /// Moves every renderer under the animator onto the LocalPlayerBody layer and removes that
        /// layer from this player's camera only. If the layer is missing, it warns and leaves the
        /// flag unset, so a later call tries again. The flag is set even when no renderers were
        /// found.
        /// </summary>
        private void ApplyLocalAvatarVisibility()
        {
            if (!Application.isPlaying || !hideOwnWorldAvatar
                || playerCamera == null || animator == null
                || localAvatarVisibilityApplied) return;

            int bodyLayer = LayerMask.NameToLayer(LocalPlayerBodyLayer);
            if (bodyLayer < 0)
            {
                Debug.LogWarning(
                    "First-person avatar hiding needs a 'LocalPlayerBody' layer.",
                    this);
                return;
            }

            originalCameraCullingMask = playerCamera.cullingMask;
            playerCamera.cullingMask &= ~(1 << bodyLayer);
            originalAvatarLayers.Clear();
            foreach (Renderer renderer in animator.GetComponentsInChildren<Renderer>(true))
            {
                originalAvatarLayers[renderer] = renderer.gameObject.layer;
                renderer.gameObject.layer = bodyLayer;
            }
            if (originalAvatarLayers.Count == 0)
            {
                Debug.LogWarning(
                    "Local first-person visibility could not find any world-avatar renderers to hide.",
                    this);
            }
            else
            {
                Debug.Log(
                    $"Local first-person visibility active: {originalAvatarLayers.Count} world-avatar renderers hidden from this player's camera; the dedicated first-person arm remains visible.",
                    this);
            }
            localAvatarVisibilityApplied = true;
        }

        /// <summary>
        /// Skips renderers destroyed since they were hidden, then clears the map so a later Apply
        /// starts fresh.
        /// </summary>
        private void RestoreLocalAvatarVisibility()
        {
            if (!localAvatarVisibilityApplied) return;

            if (playerCamera != null)
                playerCamera.cullingMask = originalCameraCullingMask;
            foreach (KeyValuePair<Renderer, int> original in originalAvatarLayers)
            {
                if (original.Key != null)
                    original.Key.gameObject.layer = original.Value;
            }
            originalAvatarLayers.Clear();
            localAvatarVisibilityApplied = false;
        }

        /// <summary>
        /// WASD, with opposing keys cancelling out. A diagonal of (1, 1) is clamped to length 1,
        /// about 0.707 per axis, so diagonal walking is not faster.
        /// </summary>
        private static Vector2 ReadMovementInput()
        {
            if (Keyboard.current == null) return Vector2.zero;

            Vector2 input = Vector2.zero;
            input.x = (Keyboard.current.dKey.isPressed ? 1f : 0f)
                      - (Keyboard.current.aKey.isPressed ? 1f : 0f);
            input.y = (Keyboard.current.wKey.isPressed ? 1f : 0f)
                      - (Keyboard.current.sKey.isPressed ? 1f : 0f);
            return Vector2.ClampMagnitude(input, 1f);
        }

        /// <summary>
        /// Either Shift key counts as sprint.
        /// </summary>
        private static bool IsSprintHeld()
        {
            return Keyboard.current != null
                   && (Keyboard.current.leftShiftKey.isPressed
                       || Keyboard.current.rightShiftKey.isPressed);
        }
    }
}
