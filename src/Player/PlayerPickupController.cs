/*
 * Turns keyboard and mouse input into item pickup, drop, hotbar selection and interactions with
 * customers, a roulette and shelves, and poses the right arm and held prop every frame. Update
 * raycasts for a hovered target and then either acts directly on the single-player path or sends a
 * request through the NetworkPlayer; in networked play the held item arrives back through
 * SetNetworkHeldItem. LateUpdate runs after animation and solves two-bone arm IK. It drives both
 * the world avatar's arm and a hidden clone of the avatar used only as a first-person arm and
 * prop. Held-item state, finger rest poses and saved layers are shared between the pickup, drop
 * and presentation paths, and OnGUI draws the crosshair, hotbar and prompt from the same state.
 */
using System.Collections.Generic;
using Devolution.CarMechanic;
using Devolution.Combat;
using Devolution.Effects;
using Devolution.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Devolution.Player
{
    [DisallowMultipleComponent]
    public sealed class PlayerPickupController : MonoBehaviour
    {
        /// <summary>
        /// Fixed slot count used for digit keys, scroll wrap-around, slot validation and hotbar
        /// layout; the digit-key chain in Update handles exactly six keys.
        /// </summary>
        public const int InventoryCapacity = 6;
        [Header("Interaction")]
        [SerializeField, Min(0.5f)] private float interactionDistance = 3.25f;
        /// <summary>
        /// Combined with TrafficCrashPresentation.GameplayMask in the raycast, so a layer must be
        /// in both masks to be hovered.
        /// </summary>
        [SerializeField] private LayerMask interactionLayers = ~0;
        [SerializeField] private Camera playerCamera;
        [SerializeField] private Texture2D interactionKeyTexture;

        [Header("First-person hand presentation")]
        [SerializeField] private Vector3 handTargetFromCamera = new(0.23f, -0.22f, 0.52f);
        [SerializeField] private Vector3 heldItemOffset = new(-0.04f, 0.02f, 0.10f);
        [SerializeField] private Vector3 heldItemRotation = new(8f, 24f, -8f);
        [SerializeField, Min(0f)] private float firstPersonArmForwardOffset = 0.12f;
        [SerializeField] private Vector3 firstPersonPresentationOffset = new(0.15f, 0f, 0.08f);
        [SerializeField, Range(0f, 2f)] private float firstPersonViewBobAmount = 0.75f;
        [Header("Third-person world pose")]
        [SerializeField] private Vector3 worldHandTargetFromPlayer = new(0.22f, 1.28f, 0.32f);
        [SerializeField] private Vector3 worldElbowPoleFromPlayer = new(0.75f, 1.05f, 0.12f);
        [SerializeField] private Vector3 worldHeldItemOffset = Vector3.zero;
        [SerializeField, Min(0f)] private float dropForwardDistance = 1.25f;
        [SerializeField, Min(0f)] private float dropImpulse = 1.4f;

        private Animator animator;
        private DevolutionFirstPersonController movementController;
        private Transform rightUpperArm;
        private Transform rightLowerArm;
        private Transform rightHand;
        /// <summary>
        /// Only the colliders that were enabled at pickup, so a drop re-enables those and leaves
        /// colliders that were already off untouched.
        /// </summary>
        private readonly List<Collider> disabledHeldColliders = new();
        private PickupItem hoveredItem;
        private bool hoveredShelf;
        private bool shelfFull;
        private bool hoveredRoulette;
        private int rouletteAction;
        private PickupItem heldItem;
        private Rigidbody heldRigidbody;
        /// <summary>
        /// Original layer of each renderer object on the held world item, recorded before isolation
        /// so it can be restored on drop or swap.
        /// </summary>
        private readonly Dictionary<GameObject, int> heldWorldItemLayers = new();
        /// <summary>
        /// Rest local rotation per finger transform, captured lazily the first time a finger is
        /// posed; entries for world and first-person fingers coexist because the keys are distinct
        /// transforms.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> fingerRest = new();

        private GUIStyle slotNumberStyle;
        private GUIStyle slotNameStyle;
        private GameObject firstPersonRig;
        private Transform firstPersonUpperArm;
        private Transform firstPersonLowerArm;
        private Transform firstPersonHand;
        private GameObject firstPersonItem;
        private FirstPersonItemPose firstPersonPose;
        /// <summary>
        /// Camera-space bounds center of the scaled first-person clone, subtracted when placing it
        /// so the visual center, not the pivot, follows the hand.
        /// </summary>
        private Vector3 firstPersonVisualCenter;
        private const string FirstPersonViewModelLayer = "FirstPersonViewModel";
        private const string LocalPlayerBodyLayer = "LocalPlayerBody";
        private WeaponCombat firstPersonCombat;
        private NetworkPlayer networkPlayer;
        /// <summary>
        /// True when this instance renders the first-person view and reads input; without a
        /// NetworkPlayer that is always the case, otherwise ConfigureNetworkOwner sets it.
        /// </summary>
        private bool localPresentation = true;
        private int selectedSlot;
        /// <summary>
        /// Rest local scale of first-person fingers, kept so the pose's finger-length stretch can
        /// be undone when punching.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> firstPersonFingerScales = new();

        public PickupItem HeldItem => heldItem;
        public int SelectedSlot => selectedSlot;
        public bool IsHoldingItem => heldItem != null;
        /// <summary>
        /// Empty string rather than null when nothing is held, so GUI code can use it directly.
        /// </summary>
        public string HeldItemName => heldItem == null ? string.Empty : heldItem.DisplayName;

        private void Awake()
        {
            networkPlayer = GetComponent<NetworkPlayer>();
            // A networked avatar starts non-local here; ConfigureNetworkOwner later switches the
            // owner's copy to local and builds its rig.
            localPresentation = networkPlayer == null;
            movementController = GetComponent<DevolutionFirstPersonController>();
            if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>(true);
            // A leftover rig under the camera is removed by name so only the rig created below,
            // parented to the player, carries that name.
            var staleRig = playerCamera != null ? playerCamera.transform.Find("First Person Hand Rig") : null;
            if (staleRig != null) Destroy(staleRig.gameObject);
            animator = GetComponentInChildren<Animator>(true);
            // Keeps skinned meshes updating even when their bounds are offscreen, since LateUpdate
            // moves arm bones away from the animated pose.
            if (animator != null)
                foreach (var skinnedRenderer in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    skinnedRenderer.updateWhenOffscreen = true;
            CacheRightArmBones();
            // CreateFirstPersonRig checks for an existing rig, so a later
            // ConfigureNetworkOwner(true) call does not build a second one.
            if (localPresentation) CreateFirstPersonRig();
        }

        private void Update()
        {
            // Remote avatars, blocked input, unspawned or knocked-down network players read no
            // input at all, and hover state is not refreshed for them either.
            if (!localPresentation || MultiplayerSession.InputBlocked || networkPlayer != null && (!networkPlayer.IsSpawned || networkPlayer.KnockedDown.Value || movementController.IsKnockedDown)) return;
            UpdateHoveredItem();
            if (Keyboard.current == null) return;
            // Any interact or drop press cancels a dance before the action itself is resolved
            // below.
            if (Keyboard.current.eKey.wasPressedThisFrame || Keyboard.current.qKey.wasPressedThisFrame) movementController.StopDance();
            // The else-if chain applies at most one selection per frame, and the scroll wheel is
            // read only when no digit key was pressed.
            if (Keyboard.current.digit1Key.wasPressedThisFrame) SelectSlot(0);
            else if (Keyboard.current.digit2Key.wasPressedThisFrame) SelectSlot(1);
            else if (Keyboard.current.digit3Key.wasPressedThisFrame) SelectSlot(2);
            else if (Keyboard.current.digit4Key.wasPressedThisFrame) SelectSlot(3);
            else if (Keyboard.current.digit5Key.wasPressedThisFrame) SelectSlot(4);
            else if (Keyboard.current.digit6Key.wasPressedThisFrame) SelectSlot(5);
            else if (Mouse.current != null && Mathf.Abs(Mouse.current.scroll.ReadValue().y) > .01f)
                SelectSlot((selectedSlot + (Mouse.current.scroll.ReadValue().y > 0 ? -1 : 1) + InventoryCapacity) % InventoryCapacity);
            // The customer order is looked up every frame because it can appear or disappear with
            // each arrival.
            var customerOrder = WorldSync.Instance != null && WorldSync.Instance.Arrival != null ? WorldSync.Instance.Arrival.Order : null;
            // One E press performs only the first matching action, in the priority customer
            // handover, roulette, shelf, then item pickup.
            if (Keyboard.current.eKey.wasPressedThisFrame && networkPlayer != null && customerOrder != null && customerOrder.CanInteract(networkPlayer.EyePosition, networkPlayer.LookDirection, transform))
                networkPlayer.GiveCustomerRpc();
            else if (Keyboard.current.eKey.wasPressedThisFrame && hoveredRoulette)
                networkPlayer.RouletteRpc(rouletteAction, WorldSync.Instance.RouletteState.Round);
            else if (Keyboard.current.eKey.wasPressedThisFrame && hoveredShelf)
                networkPlayer.ShelveRpc();
            else if (Keyboard.current.eKey.wasPressedThisFrame && hoveredItem != null)
            {
                // In networked play only the item id is requested; the authoritative result comes
                // back through SetNetworkHeldItem rather than being applied here.
                if (networkPlayer != null) networkPlayer.PickUpRpc(WorldSync.Instance.IdOf(hoveredItem));
                else PickUp(hoveredItem);
            }

            // Dropping needs an item already in hand, so Q does nothing while holding nothing.
            if (Keyboard.current.qKey.wasPressedThisFrame && heldItem != null)
            {
                if (networkPlayer != null) networkPlayer.DropRpc();
                else DropHeldItem();
            }
        }

        /// <summary>
        /// Runs after the Animator has written its pose, so the IK and finger rotations set here
        /// override the animation for this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (heldItem == null)
            {
                var punching = networkPlayer != null && networkPlayer.IsPunching;
                // With empty hands the first-person rig is shown only while a punch is playing,
                // and only for the local view.
                if (firstPersonRig != null) firstPersonRig.SetActive(localPresentation && punching);
                // Attack poses must not leak past their RPC, or the next
                // network update can reinterpret LateUpdate's temporary pose
                // as this character's rest pose.
                if (punching) UpdatePunchPresentation();
                else foreach (var finger in fingerRest) if (finger.Key != null) finger.Key.localRotation = finger.Value;
                return;
            }
            // Bones are re-cached each frame because the lookup may have failed earlier;
            // already-found bones are skipped.
            CacheRightArmBones();
            PoseGunFingers(rightHand);
            if (rightUpperArm != null && rightLowerArm != null && rightHand != null && playerCamera != null)
            {
                var worldTarget = transform.TransformPoint(worldHandTargetFromPlayer);
                var worldPole = transform.TransformPoint(worldElbowPoleFromPlayer);
                // The third-person arm reaches a fixed point in front of the body, bending its
                // elbow toward the player-local pole.
                SolveArm(rightUpperArm, rightLowerArm, rightHand, worldTarget, worldPole);
                // The Humanoid avatar's palm/finger bones are not anatomically
                // aligned with the wrist. Aim the wrist, then give the prop a
                // separate overridable hold rotation so thumb/index/power-grip
                // Humanoid features do not add a second, mirrored transform.
                rightHand.rotation = transform.rotation * Quaternion.Euler(heldItemRotation);
                // The prop's own HoldRotation is layered on the wrist rotation; weapons ignore it
                // inside SetHeldItemPose and aim along the look ray instead.
                SetHeldItemPose(heldItem.transform, rightHand.TransformPoint(worldHeldItemOffset), rightHand.rotation * Quaternion.Euler(heldItem.HoldRotation));
                // Only the single-player path reparents the item to the hand; networked items keep
                // their parent and are repositioned here every frame.
                if (networkPlayer == null && heldItem.transform.parent != rightHand)
                    heldItem.transform.SetParent(rightHand, true);
                // The first-person clone is posed only after the world arm, so both views reflect
                // the same frame.
                if (localPresentation) UpdateFirstPersonPresentation();
            }
            else if (playerCamera != null)
            {
                // Without humanoid arm bones the item is placed from the camera, combining the
                // hand target with the item offset and both rotations.
                SetHeldItemPose(heldItem.transform, playerCamera.transform.TransformPoint(handTargetFromCamera + heldItemOffset), playerCamera.transform.rotation * Quaternion.Euler(heldItemRotation + heldItem.HoldRotation));
                if (networkPlayer == null && heldItem.transform.parent != transform)
                    heldItem.transform.SetParent(transform, true);
            }
        }

        /// <summary>
        /// Drives a punch on the world arm and, for the local view, on the first-person arm, from
        /// the network player's punch age.
        /// </summary>
        private void UpdatePunchPresentation()
        {
            CacheRightArmBones();
            // Progress is normalized to 0..1 over the punch duration and clamped, so a late frame
            // holds the final retracted pose.
            var progress = Mathf.Clamp01(networkPlayer.PunchAge / WeaponCombat.PunchDuration);
            // Strike rises over the first 35% and eases back over the remaining 65%: progress .175
            // gives SmoothStep(0,1,.5) = .5, progress .35 gives the full 1.
            var strike = progress < .35f ? Mathf.SmoothStep(0f, 1f, progress / .35f)
                : Mathf.SmoothStep(1f, 0f, (progress - .35f) / .65f);
            if (rightUpperArm != null && rightLowerArm != null && rightHand != null)
            {
                var eye = networkPlayer.EyePosition;
                var direction = Quaternion.LookRotation(networkPlayer.LookDirection);
                // At strike 0 the fist sits at (.25, -.16, .28) in look space and at strike 1 at
                // (.05, -.16, .8), moving inward and forward along the look direction.
                var target = eye + direction * new Vector3(
                    Mathf.Lerp(.25f, .05f, strike),
                    -.16f,
                    Mathf.Lerp(.28f, .8f, strike));
                SolveArm(rightUpperArm, rightLowerArm, rightHand, target, transform.TransformPoint(worldElbowPoleFromPlayer));
                // The fist is rolled -85 degrees about the look axis so the knuckles lead the
                // strike.
                rightHand.rotation = Quaternion.LookRotation(networkPlayer.LookDirection) * Quaternion.Euler(0f, 0f, -85f);
                PosePunchFingers(rightHand);
            }

            // Remote avatars and owners without first-person arm bones stop after posing the world
            // arm.
            if (!localPresentation || firstPersonUpperArm == null || firstPersonLowerArm == null || firstPersonHand == null) return;
            var camera = playerCamera.transform;
            // Keep the Claire viewmodel anchored to the shoulder, but solve the
            // remainder of the arm in camera space so walking bob and idle
            // breathing cannot lift the forearm or leave the hand behind.
            firstPersonUpperArm.position = camera.TransformPoint(new Vector3(.28f, -.34f, .16f));
            SolveArm(firstPersonUpperArm, firstPersonLowerArm, firstPersonHand,
                camera.TransformPoint(new Vector3(Mathf.Lerp(.25f, .06f, strike), -.18f, Mathf.Lerp(.3f, .78f, strike))),
                camera.TransformPoint(new Vector3(.85f, -.5f, .2f)));
            firstPersonHand.rotation = camera.rotation * Quaternion.Euler(0f, 0f, -85f);
            PosePunchFingers(firstPersonHand);
        }

        /// <summary>
        /// Curls every finger from its recorded rest, so repeated calls do not accumulate rotation.
        /// </summary>
        private void PosePunchFingers(Transform hand)
        {
            foreach (Transform finger in hand)
            {
                // Only direct children of the hand named finger… or thumb.R are posed; other
                // children are ignored.
                if (!finger.name.StartsWith("finger") && finger.name != "thumb.R") continue;
                if (!fingerRest.TryGetValue(finger, out var rest)) fingerRest[finger] = rest = finger.localRotation;
                // First-person fingers stretched by the held-item pose are put back to their rest
                // scale; world fingers have no stored scale and are unchanged.
                if (firstPersonFingerScales.TryGetValue(finger, out var scale)) finger.localScale = scale;
                // Closed hand: four knuckles curl across the punch while the
                // thumb rests along the side of the fist.
                finger.localRotation = rest * (finger.name == "thumb.R" ? Quaternion.Euler(0f, 0f, -40f) : Quaternion.Euler(115f, 0f, 0f));
            }
        }

        /// <summary>
        /// Chooses between a gun grip and the rest pose for the world hand, always computed from
        /// stored rests so the result does not depend on the previous frame.
        /// </summary>
        private void PoseGunFingers(Transform hand)
        {
            if (hand == null) return;
            // A pistol is grasped with flexed Humanoid finger bones and a
            // clamped thumb, while merchandise keeps the rest pose.
            var isGun = heldItem != null && WeaponCombat.IsWeapon(heldItem.Kind);
            foreach (Transform finger in hand)
            {
                if (!finger.name.StartsWith("finger") && finger.name != "thumb.R") continue;
                if (!fingerRest.TryGetValue(finger, out var rest)) fingerRest[finger] = rest = finger.localRotation;
                // The index finger (finger1.R) curls 75 degrees, less than the other fingers at
                // 115, and the thumb rolls -25 degrees.
                finger.localRotation = isGun
                    ? rest * (finger.name == "thumb.R" ? Quaternion.Euler(0f, 0f, -25f)
                        : Quaternion.Euler(finger.name == "finger1.R" ? 75f : 115f, 0f, 0f))
                    : rest;
            }
        }

        /// <summary>
        /// Recomputes every hover flag from scratch each frame, so a target that leaves reach is
        /// cleared without extra bookkeeping.
        /// </summary>
        private void UpdateHoveredItem()
        {
            hoveredItem = null;
            // Roulette and shelf targets exist only in networked play; the roulette query also
            // fills rouletteAction for the E handler.
            hoveredRoulette = networkPlayer != null && WorldSync.Instance != null &&
                WorldSync.Instance.Roulette != null &&
                WorldSync.Instance.Roulette.FindTarget(networkPlayer, out rouletteAction);
            hoveredShelf = false;
            shelfFull = false;
            if (networkPlayer != null && WorldSync.Instance != null)
                hoveredShelf = WorldSync.Instance.Shelves.FindTarget(networkPlayer, out _, out shelfFull);
            if (playerCamera == null) return;
            var ray = new Ray(playerCamera.transform.position, playerCamera.transform.forward);
            // Trigger colliders are ignored so only solid colliders can be hovered, and
            // GetComponentInParent lets a hit on any child collider find the item.
            if (Physics.Raycast(ray, out var hit, interactionDistance, interactionLayers & TrafficCrashPresentation.GameplayMask, QueryTriggerInteraction.Ignore))
                hoveredItem = hit.collider.GetComponentInParent<PickupItem>();
            // Merchandise belongs to a finished batch while it spins. Keep the
            // hit visible so physics and the idle bobble work, but do not offer
            // it for pickup until the side is chosen.
            if (hoveredItem != null && WorldSync.Instance != null)
            {
                var itemId = WorldSync.Instance.IdOf(hoveredItem);
                // A negative id skips the roulette check; otherwise a locked item stays physically
                // hittable but cannot be picked up.
                if (itemId >= 0 && WorldSync.Instance.RouletteLocked(WorldSync.Instance.Items[itemId])) hoveredItem = null;
            }
        }

        private void SelectSlot(int slot)
        {
            // Out-of-range slots, reselecting the current slot and switching during a punch are
            // all ignored, so no redundant RPC is sent.
            if (slot < 0 || slot >= InventoryCapacity || selectedSlot == slot || networkPlayer != null && networkPlayer.IsPunching) return;
            selectedSlot = slot;
            movementController?.StopDance();
            // The byte cast cannot overflow because the slot was just checked to be in 0..5.
            if (networkPlayer != null) networkPlayer.SelectInventorySlotRpc((byte)slot);
        }

        /// <summary>Applies a replicated slot without creating a duplicate
        /// select RPC.</summary>
        public void ApplyNetworkSelectedSlot(int slot)
        {
            // Incoming values outside 0..5 are dropped instead of clamped, leaving the current
            // selection as it was.
            if (slot < 0 || slot >= InventoryCapacity) return;
            selectedSlot = slot;
        }

        /// <summary>
        /// Single-player and host-side pickup: takes the item without any network exchange and
        /// turns its physics off while held.
        /// </summary>
        private void PickUp(PickupItem item)
        {
            heldItem = item;
            hoveredItem = null;
            disabledHeldColliders.Clear();
            // Pickup should feel like the item lifts into the hand, not like a
            // floor object being carried away by coincidence of spring physics.
            foreach (var collider in item.GetComponentsInChildren<Collider>(true))
            {
                // Colliders that were already disabled are not recorded, so dropping does not
                // switch on colliders the item never used.
                if (!collider.enabled) continue; disabledHeldColliders.Add(collider); collider.enabled = false;
            }
            heldRigidbody = item.GetComponent<Rigidbody>();
            if (heldRigidbody != null)
            {
                // Velocities are zeroed only while the body is still dynamic, before it becomes
                // kinematic and gravity-free.
                if (!heldRigidbody.isKinematic)
                {
                    heldRigidbody.linearVelocity = Vector3.zero;
                    heldRigidbody.angularVelocity = Vector3.zero;
                }
                heldRigidbody.isKinematic = true;
                heldRigidbody.useGravity = false;
            }
            if (localPresentation)
            {
                // The world item is moved off the owner's camera layer and replaced there by a
                // clone posed in camera space.
                HideWorldHeldItemFromFirstPerson();
                CreateFirstPersonItem(item);
            }
        }

        /// <summary>
        /// Releases the held item in front of the player with a small toss; public so other
        /// components can force a drop.
        /// </summary>
        public void DropHeldItem()
        {
            if (heldItem == null) return;
            var itemTransform = heldItem.transform;
            // Unparenting first keeps the world position, so the placement below is in world
            // space.
            itemTransform.SetParent(null, true);
            RestoreWorldHeldItemVisibility();
            var aim = playerCamera != null ? playerCamera.transform.forward : transform.forward;
            // Aim is limited to no steeper than -.15 downward: looking at (0, -.9, .436) becomes
            // about (0, -.325, .946), so the item lands 1.18 ahead and .74 above the feet.
            aim.y = Mathf.Max(aim.y, -.15f);
            itemTransform.position = transform.position + Vector3.up * 1.15f + aim.normalized * dropForwardDistance;
            foreach (var collider in disabledHeldColliders) if (collider != null) collider.enabled = true;
            if (heldRigidbody != null)
            {
                heldRigidbody.isKinematic = false;
                heldRigidbody.useGravity = true;
                // The toss uses the body's forward, not the camera, plus a small upward push;
                // insideUnitSphere gives a random spin of at most 1.5 radians per second.
                heldRigidbody.linearVelocity = transform.forward * dropImpulse + Vector3.up * .35f;
                heldRigidbody.angularVelocity = Random.insideUnitSphere * 1.5f;
            }
            disabledHeldColliders.Clear();
            heldRigidbody = null;
            heldItem = null;
            // Destroying the clone also deactivates the first-person rig.
            DestroyFirstPersonItem();
        }

        private void OnDisable()
        {
            // Networked players only clear presentation; their item is owned by network inventory,
            // so no drop happens here.
            if (networkPlayer != null) { SetNetworkHeldItem(null); return; }
            // A drop needs the object still active in hierarchy; otherwise only the saved layers
            // are restored.
            if (heldItem != null && gameObject.activeInHierarchy) DropHeldItem();
            else RestoreWorldHeldItemVisibility();
        }

        /// <summary>Assigns render responsibilities before NetworkBehaviour.Awake.
        /// A remote avatar is third-person; the owner gets the separate visual rig.</summary>
        public void ConfigureNetworkOwner(bool local)
        {
            // Must run before the first frame of the owner's presentation so the rig exists when
            // an item arrives.
            localPresentation = local;
            if (local) CreateFirstPersonRig();
        }

        /// <summary>Presentation hook for authoritative network inventory.</summary>
        public void SetNetworkHeldItem(PickupItem item)
        {
            // Repeating the same item returns early, so replicated updates do not rebuild the
            // first-person clone every time.
            if (heldItem == item) return;
            // The previous item's layers are restored and its clone destroyed before switching,
            // including when the new item is null.
            RestoreWorldHeldItemVisibility();
            DestroyFirstPersonItem();
            heldItem = item;
            hoveredItem = null;
            if (item != null && localPresentation)
            {
                HideWorldHeldItemFromFirstPerson();
                CreateFirstPersonItem(item);
            }
        }

        private void HideWorldHeldItemFromFirstPerson()
        {
            heldWorldItemLayers.Clear();
            if (heldItem == null) return;
            // NameToLayer returns -1 for an undefined layer; the item then keeps its layers and a
            // warning is logged.
            var isolatedLayer = LayerMask.NameToLayer(LocalPlayerBodyLayer);
            if (isolatedLayer < 0)
            {
                Debug.LogWarning("Held-item first-person isolation needs a 'LocalPlayerBody' layer.", this);
                return;
            }

            foreach (var renderer in heldItem.GetComponentsInChildren<Renderer>(true))
            {
                var go = renderer.gameObject;
                // An object with several renderers is recorded once, keeping the layer it had
                // before isolation.
                if (!heldWorldItemLayers.ContainsKey(go)) heldWorldItemLayers.Add(go, go.layer);
                go.layer = isolatedLayer;
            }
        }

        private void RestoreWorldHeldItemVisibility()
        {
            // Entries whose object was destroyed are skipped; the map is then emptied so a second
            // call does nothing.
            foreach (var original in heldWorldItemLayers)
                if (original.Key != null) original.Key.layer = original.Value;
            heldWorldItemLayers.Clear();
        }

        private void CreateFirstPersonRig()
        {
            // RenderingRegression can turn the hand rig off entirely, leaving the player without
            // first-person arms.
            if (RenderingRegression.Skip("hand")) return;
            if (animator == null || playerCamera == null || firstPersonRig != null) return;
            // Present Claire's authored arm to her own camera instead of
            // attaching a second copy of the whole third-person avatar.
            firstPersonRig = Instantiate(animator.gameObject, transform);
            firstPersonRig.name = "First Person Hand Rig";
            firstPersonRig.hideFlags = HideFlags.DontSave | HideFlags.HideInHierarchy;
            firstPersonRig.transform.SetLocalPositionAndRotation(animator.transform.localPosition, animator.transform.localRotation);
            firstPersonRig.transform.localScale = animator.transform.localScale;
            var viewModelLayer = LayerMask.NameToLayer(FirstPersonViewModelLayer);
            if (viewModelLayer >= 0)
            {
                SetLayerRecursively(firstPersonRig.transform, viewModelLayer);
                // Keep it world-space and layer-bound. Parenting to the camera
                // plus an explicit bob offset produced two drifting copies.
                playerCamera.cullingMask |= 1 << viewModelLayer;
            }
            // Claire's body itself shares some skinned materials. Present only
            // her right arm and the visible wrist/hand line in first person.
            foreach (var renderer in firstPersonRig.GetComponentsInChildren<Renderer>(true))
            {
                // Only the right arm, hand and finger renderers stay enabled, and none of them
                // cast shadows.
                renderer.enabled = IsFirstPersonArmRenderer(renderer.name);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (renderer is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
            }
            foreach (var collider in firstPersonRig.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            // These named bones must exist in the clone for any first-person posing; if any is
            // missing the presentation methods return early.
            firstPersonUpperArm = FindBone(firstPersonRig.transform, "upper_arm.R");
            firstPersonLowerArm = FindBone(firstPersonRig.transform, "forearm.R");
            firstPersonHand = FindBone(firstPersonRig.transform, "hand.R");
            // This is a cosmetic mirror pose-driven by LateUpdate. Disabling
            // its Animator prevents another rig update from overwriting it.
            foreach (var rigAnimator in firstPersonRig.GetComponentsInChildren<Animator>()) rigAnimator.enabled = false;
            firstPersonCombat = GetComponent<WeaponCombat>();
            // The rig stays inactive until an item is held or a punch starts.
            firstPersonRig.SetActive(false);
        }

        private static bool IsFirstPersonArmRenderer(string rendererName) => rendererName == "Sleeve_R"
            || rendererName == "UpperArm_R" || rendererName == "Forearm_R"
            || rendererName == "Palm_R" || rendererName == "Thumb_R"
            || rendererName.StartsWith("Finger_R_");
        /// <summary>
        /// Builds a visual-only copy of the item in the rig, then orients it and shrinks it to a
        /// size limit based on its product kind.
        /// </summary>
        private void CreateFirstPersonItem(PickupItem item)
        {
            DestroyFirstPersonItem();
            if (firstPersonRig == null) return;
            firstPersonRig.SetActive(true);
            // Passing true keeps the source's world transform at creation; LateUpdate repositions
            // it each frame.
            firstPersonItem = Instantiate(item.gameObject, firstPersonRig.transform, true);
            firstPersonItem.name = "First Person Held Item";
            firstPersonItem.hideFlags = HideFlags.DontSave | HideFlags.HideInHierarchy;
            var viewModelLayer = LayerMask.NameToLayer(FirstPersonViewModelLayer);
            if (viewModelLayer >= 0) SetLayerRecursively(firstPersonItem.transform, viewModelLayer);
            foreach (var renderer in firstPersonItem.GetComponentsInChildren<Renderer>(true))
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            foreach (var collider in firstPersonItem.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var body in firstPersonItem.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.useGravity = false;
                body.detectCollisions = false;
            }
            // Prefabs can contain app behaviours. Strip any copies, then pose
            // and scale only the renderable presentation from visual bounds.
            foreach (var behaviour in firstPersonItem.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
            var rotation = WeaponCombat.IsWeapon(item.Kind) ? Quaternion.identity
                : Quaternion.Euler(8f, 24f, -8f) * Quaternion.Euler(item.HoldRotation);
            // Cereal overrides the generic and item rotation with its own fixed orientation.
            if (item.Kind == ProductKind.Cereal)
                rotation = Quaternion.Euler(0f, 25f, 0f) * Quaternion.Euler(-90f, 0f, 0f);
            var rawBounds = WeaponCombat.IsWeapon(item.Kind) ? default
                : FirstPersonItemPose.CameraBounds(firstPersonItem.transform, rotation);
            if (!WeaponCombat.IsWeapon(item.Kind))
            {
                // Scale only shrinks, never enlarges: if MaximumSize were .2 and the largest bound
                // .5, the clone scales by .4; the .001 floor prevents division by zero.
                var scale = Mathf.Min(1f, FirstPersonItemPose.MaximumSize(item.Kind) / Mathf.Max(.001f,
                    rawBounds.size.x, rawBounds.size.y, rawBounds.size.z));
                firstPersonItem.transform.localScale *= scale;
            }
            // Bounds are measured again after scaling so the stored center matches the scaled
            // clone; weapons use default bounds.
            var bounds = WeaponCombat.IsWeapon(item.Kind) ? default
                : FirstPersonItemPose.CameraBounds(firstPersonItem.transform, rotation);
            firstPersonVisualCenter = bounds.center;
            // Weapons keep their model pivot instead of being normalized by
            // visual bounds.
            firstPersonPose = new FirstPersonItemPose(item.Kind, bounds, rotation);
        }

        /// <summary>
        /// Places the first-person shoulder, solves the arm to the pose's wrist point, then hangs
        /// the clone from the hand, all in camera space.
        /// </summary>
        private void UpdateFirstPersonPresentation()
        {
            if (firstPersonItem == null || firstPersonUpperArm == null || firstPersonLowerArm == null || firstPersonHand == null || playerCamera == null) return;
            var camera = playerCamera.transform;
            var pose = firstPersonPose;
            // View bob is scaled and added to shoulder, wrist and pole alike, so the whole arm
            // moves together.
            var bob = (movementController != null ? movementController.ViewBobOffset : Vector3.zero) * firstPersonViewBobAmount;
            // Recoil applies only to weapons and lifts the item, moves it slightly up and pulls it
            // back toward the camera.
            var recoil = WeaponCombat.IsWeapon(heldItem.Kind) && firstPersonCombat != null ? firstPersonCombat.Recoil : 0f;
            var visualRecoilRotation = Quaternion.Euler(-recoil * pose.RecoilLift, 0f, 0f);
            var wrist = pose.Center + pose.WristFromCenter + bob + new Vector3(0f, recoil * .012f, -recoil * pose.RecoilTravel);
            // Subtracting the default offset makes parentPose zero at default settings, so only
            // changes to the inspector offset move the arm.
            var parentPose = firstPersonPresentationOffset - new Vector3(.15f, 0f, .08f);
            wrist += parentPose;
            // With the default forward offset of .12 the shoulder depth is .16.
            var shoulder = new Vector3(.28f, -.34f, firstPersonArmForwardOffset + .04f) + bob + parentPose;
            firstPersonUpperArm.position = camera.TransformPoint(shoulder);
            SolveArm(firstPersonUpperArm, firstPersonLowerArm, firstPersonHand, camera.TransformPoint(wrist),
                camera.TransformPoint(new Vector3(.85f, -.55f, .22f) + bob + parentPose));
            // Arm keeps its direction lock under recoil. Only the wrist rolls
            // outward and the item rotates its pushed muzzle about Claire's
            // fixed palm, so the gun cannot translate beside the body.
            firstPersonHand.rotation = camera.rotation * visualRecoilRotation * pose.WristRotation;
            PoseFirstPersonFingers();
            var itemRotation = camera.rotation * visualRecoilRotation * pose.ItemRotation;
            firstPersonItem.transform.SetPositionAndRotation(
                firstPersonHand.position - camera.rotation * visualRecoilRotation * pose.WristFromCenter - camera.rotation * visualRecoilRotation * firstPersonVisualCenter,
                itemRotation);
        }

        /// <summary>Current presented muzzle anchor, without using public
        /// combat markers. This lets bullets originate from the Claire gun.</summary>
        public bool TryGetFirstPersonMuzzle(out Vector3 position)
        {
            position = default;
            // Only the local view holding a weapon with a live clone has a presented muzzle; the
            // caller must fall back on false.
            if (!localPresentation || firstPersonItem == null || heldItem == null || !WeaponCombat.IsWeapon(heldItem.Kind)) return false;
            // The pose is refreshed first so the muzzle is correct even when called before this
            // frame's LateUpdate.
            UpdateFirstPersonPresentation();
            // Bullets and their impact particles use the same local frame as
            // the visible barrel, independent of sight controls or vertical bob.
            var muzzle = heldItem.Kind == ProductKind.Pistol ? new Vector3(0, .077f, .14f) : new Vector3(0, .004f, .285f);
            position = firstPersonItem.transform.TransformPoint(muzzle);
            return true;
        }

        private void PoseFirstPersonFingers()
        {
            foreach (Transform finger in firstPersonHand)
            {
                if (!finger.name.StartsWith("finger") && finger.name != "thumb.R") continue;
                if (!fingerRest.TryGetValue(finger, out var rest)) fingerRest[finger] = rest = finger.localRotation;
                if (!firstPersonFingerScales.TryGetValue(finger, out var restScale))
                    firstPersonFingerScales[finger] = restScale = finger.localScale;
                // Keep the thumb length; only the fingers use the pose's
                // length factor.
                finger.localScale = Vector3.Scale(restScale,
                    new Vector3(1f, finger.name == "thumb.R" ? 1f : firstPersonPose.FingerLength, 1f));
                finger.localRotation = rest * (finger.name == "thumb.R"
                    ? Quaternion.Euler(0f, 0f, firstPersonPose.ThumbCurl)
                    : Quaternion.Euler(finger.name == "finger1.R" ? firstPersonPose.IndexCurl : firstPersonPose.FingerCurl, 0f, 0f));
            }
        }

        /// <summary>
        /// Places a prop so its visual center, not its pivot, sits at the hand point.
        /// </summary>
        private void SetHeldItemPose(Transform itemTransform, Vector3 handPosition, Quaternion rotation)
        {
            if (heldItem != null && WeaponCombat.IsWeapon(heldItem.Kind))
            {
                // Point the barrel along Claire's look ray and socket the prop
                // slightly above and ahead of the hand.
                rotation = Quaternion.LookRotation(networkPlayer != null ? networkPlayer.LookDirection : transform.forward);
                // Weapons ignore the passed rotation, face the look direction and sit slightly
                // above and ahead of the hand.
                handPosition += rotation * new Vector3(0f, .045f, .09f);
            }
            itemTransform.SetPositionAndRotation(handPosition, rotation);
            // TransformVector includes the item's scale and rotation, so the pivot offset is
            // removed in world units.
            itemTransform.position -= itemTransform.TransformVector(heldItem.HoldVisualCenterFromPivot);
        }

        private void DestroyFirstPersonItem()
        {
            if (firstPersonRig != null) firstPersonRig.SetActive(false);
            if (firstPersonItem == null) return;
            // Destroy is deferred by Unity, so the reference is cleared to stop this frame's code
            // from using the clone.
            UnityEngine.Object.Destroy(firstPersonItem);
            firstPersonItem = null;
        }

        private void CacheRightArmBones()
        {
            // Non-humanoid avatars never cache arm bones, which sends LateUpdate to the
            // camera-based fallback.
            if (animator == null || !animator.isHuman) return;
            if (rightUpperArm == null)
            {
                rightUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                // When the avatar does not map the bone, the first transform under the player with
                // that name is used.
                if (rightUpperArm == null) rightUpperArm = FindBone(transform, "upper_arm.R");
            }
            if (rightLowerArm == null)
            {
                rightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                if (rightLowerArm == null) rightLowerArm = FindBone(transform, "forearm.R");
            }
            if (rightHand == null)
            {
                rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                if (rightHand == null) rightHand = FindBone(transform, "hand.R");
            }
        }

        /// <summary>
        /// Walks the hierarchy including inactive children and returns the first exact name match,
        /// or null.
        /// </summary>
        private static Transform FindBone(Transform root, string boneName)
        {
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name == boneName) return transform;
            return null;
        }

        private static void SetLayerRecursively(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            foreach (Transform child in root) SetLayerRecursively(child, layer);
        }

        /// <summary>
        /// Two-bone IK: bone lengths come from the current pose, the elbow is found by the law of
        /// cosines in the plane containing the pole, then both bones are rotated.
        /// </summary>
        private static void SolveArm(Transform upperArm, Transform lowerArm, Transform hand, Vector3 target, Vector3 pole)
        {
            var shoulder = upperArm.position;
            var upperLength = Vector3.Distance(upperArm.position, lowerArm.position);
            var lowerLength = Vector3.Distance(lowerArm.position, hand.position);
            var direction = (target - shoulder);
            // Reach is clamped to 98.5% of full length so the arm never locks straight; with bones
            // of .3 and .25 the limit is .54175.
            var distance = Mathf.Clamp(direction.magnitude, .02f, (upperLength + lowerLength) * .985f);
            var toTarget = direction.normalized;
            var toPole = (pole - shoulder).normalized;
            var bendAxis = Vector3.Cross(toTarget, toPole).normalized;
            // When target and pole are nearly collinear the cross product vanishes, so world up
            // defines the bend plane instead.
            if (bendAxis.sqrMagnitude < .001f) bendAxis = Vector3.Cross(toTarget, Vector3.up).normalized;
            var bend = Vector3.Cross(bendAxis, toTarget).normalized;
            // Cosine of the shoulder angle: with bones .3 and .25 and distance .4, (.09 + .16 -
            // .0625) / .24 = .78125, giving elbow radius .234 and height about .187.
            var along = Mathf.Clamp((upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * upperLength * distance), -1f, 1f);
            var elbowRadius = upperLength * along;
            var elbowHeight = upperLength * Mathf.Sqrt(Mathf.Max(0f, 1f - along * along));
            var elbow = shoulder + toTarget * elbowRadius + bend * elbowHeight;
            // The upper arm must rotate first, because that moves the forearm and hand whose
            // positions the second rotation reads.
            RotateBoneToward(upperArm, lowerArm.position, elbow);
            RotateBoneToward(lowerArm, hand.position, target);
        }

        /// <summary>
        /// Applies the smallest world rotation that swings the child from its current position to
        /// the target, keeping the bone's twist otherwise.
        /// </summary>
        private static void RotateBoneToward(Transform bone, Vector3 currentChildPosition, Vector3 targetChildPosition)
        {
            var current = currentChildPosition - bone.position;
            var target = targetChildPosition - bone.position;
            // Near-zero vectors have no usable direction, so the bone is left as it is.
            if (current.sqrMagnitude < .0001f || target.sqrMagnitude < .0001f) return;
            bone.rotation = Quaternion.FromToRotation(current, target) * bone.rotation;
        }


        private void OnGUI()
        {
            // Remote avatars, blocked input and knocked-down players draw nothing, not even the
            // crosshair or hotbar.
            if (!localPresentation || MultiplayerSession.InputBlocked || networkPlayer != null && networkPlayer.KnockedDown.Value) return;
            EnsureGuiStyles();
            DrawCrosshair();
            DrawHotbar();
            if (hoveredItem == null && !hoveredShelf && !hoveredRoulette) return;
            // Customer-specific word dominates within reach; the hovered box
            // never changes order prices or deal state.
            var customerOrder = WorldSync.Instance != null && WorldSync.Instance.Arrival != null ? WorldSync.Instance.Arrival.Order : null;
            // A reachable customer takes priority, so the generic prompt is not drawn over it.
            if (networkPlayer != null && customerOrder != null && customerOrder.CanInteract(networkPlayer.EyePosition, networkPlayer.LookDirection, transform)) return;
            // A full shelf or a spinning roulette shows no prompt even while hovered.
            if (!shelfFull && (!hoveredRoulette || !WorldSync.Instance.RouletteState.Spinning)) InteractionPrompt.Draw();
        }

        private void DrawHotbar()
        {
            const float Size = 72f, Gap = 7f;
            // Six 72-pixel slots with five 7-pixel gaps give 467 pixels; on a 1920-wide screen the
            // bar starts at x = 726.5.
            var width = InventoryCapacity * Size + (InventoryCapacity - 1) * Gap;
            var x = (Screen.width - width) * .5f;
            var y = Screen.height - Size - 14f;
            var worldSync = WorldSync.Instance;
            var localOwnerId = networkPlayer != null ? networkPlayer.OwnerClientId : WorldSync.Nobody;
            for (var slot = 0; slot < InventoryCapacity; slot++)
            {
                var rect = new Rect(x + slot * (Size + Gap), y, Size, Size);
                DrawFlatRect(rect, slot == selectedSlot
                    ? new Color(.95f, .62f, .12f, 1f)
                    : new Color(.045f, .05f, .06f, .98f));
                DrawFlatRect(new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f),
                    new Color(.095f, .105f, .12f, 1f));
                GUI.Label(new Rect(rect.x + 7f, rect.y + 3f, 18f, 18f), (slot + 1).ToString(), slotNumberStyle);
                // Slot icons come from the networked inventory, so the single-player path shows
                // empty slots.
                var slotItem = worldSync == null || networkPlayer == null
                    ? null : worldSync.InventoryItem(localOwnerId, slot);
                var icon = slotItem?.Object != null ? slotItem.Object.Icon : null;
                if (icon != null)
                {
                    // Icons are drawn in untinted white, then the caller's GUI color is restored.
                    var previousColor = GUI.color; GUI.color = Color.white;
                    GUI.DrawTexture(new Rect(rect.x + 9f, rect.y + 14f, 54f, 54f), icon, ScaleMode.ScaleToFit, true);
                    GUI.color = previousColor;
                }
            }
            if (heldItem != null)
                GUI.Label(new Rect(0f, y - 28f, Screen.width, 24f), heldItem.DisplayName.ToUpperInvariant(), slotNameStyle);
        }

        /// <summary>
        /// Fills a rectangle in a solid color by tinting the white texture, restoring GUI.color
        /// afterward.
        /// </summary>
        private static void DrawFlatRect(Rect rect, Color color)
        {
            var previousColor = GUI.color;
            GUI.color = color;
            // A white texture deliberately avoids GUI.skin borders/padding.
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previousColor;
        }

        private void DrawCrosshair()
        {
            var previousColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, .85f);
            // Two centered bars, 2×12 and 12×2 pixels, form a plus at 85% opacity.
            GUI.DrawTexture(new Rect(Screen.width * .5f - 1f, Screen.height * .5f - 6f, 2f, 12f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(Screen.width * .5f - 6f, Screen.height * .5f - 1f, 12f, 2f), Texture2D.whiteTexture);
            GUI.color = previousColor;
        }

        /// <summary>
        /// Styles are built lazily here because GUI.skin can only be read inside OnGUI.
        /// </summary>
        private void EnsureGuiStyles()
        {
            // Shared hotbar typography.
            if (slotNumberStyle == null)
                slotNumberStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperLeft, fontSize = 12, fontStyle = FontStyle.Bold,
                    normal = {textColor = new Color(1f, 1f, 1f, .75f)},
                };
            // The held-item name label is centered across the full screen width.
            if (slotNameStyle == null)
                slotNameStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold,
                    normal = {textColor = Color.white},
                };
        }
    }
}
