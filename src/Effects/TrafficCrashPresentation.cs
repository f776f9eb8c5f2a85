/*
 * Plays a client-side crash for a player hit by a traffic car: a ragdoll copy of the humanoid is
 * thrown, a blackened copy of the car can fly off, and the local camera follows. CreateState turns
 * a hit direction and the serialized tuning into a TrafficCrashState, and Begin consumes that
 * state. Begin hides the original renderers, builds bodies and joints on the copy and, when the
 * crash is already under way, moves everything forward along its ballistic path. Update drives age
 * and fires Launch once the delay passes, while LateUpdate steers the chase camera. BeginGetUp
 * freezes the ragdoll and blends it back onto the original pose. Finish, called first by Begin and
 * from OnDisable, restores the camera and renderers and destroys the copies.
 */
using System;
using System.Collections.Generic;
using Devolution.CarMechanic;
using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.Effects
{
    /// <summary>
    /// Cosmetic human ragdoll for a player hit by a traffic car.
    /// </summary>
    [DefaultExecutionOrder(100), DisallowMultipleComponent]
    public sealed class TrafficCrashPresentation : MonoBehaviour
    {
        /// <summary>
        /// Seconds the get-up blend takes; GetUpProgress divides elapsed server time by it.
        /// </summary>
        public const float GetUpDuration = .28f;
        /// <summary>
        /// The ragdoll and wreck copies are moved to this layer.
        /// </summary>
        public const int CosmeticLayer = 10;
        /// <summary>
        /// Every layer bit except the cosmetic one, so the raycasts and sphere casts below never
        /// hit the ragdoll or wreck; with layer 10 only bit 1024 is cleared.
        /// </summary>
        public const int GameplayMask = ~(1 << CosmeticLayer);

        /// <summary>
        /// Elevation in degrees above horizontal; at 65 and a speed of 25 the launch is about 10.6
        /// m/s sideways and 22.7 m/s upward.
        /// </summary>
        [SerializeField, Range(35, 85)] private float launchAngle = 65f;
        [SerializeField, Min(1)] private float launchSpeed = 25f;
        /// <summary>
        /// Seconds between the crash start and Launch, during which the bodies coast on
        /// InitialVelocity.
        /// </summary>
        [SerializeField, Range(.05f, .4f)] private float launchDelay = .15f;
        [SerializeField, Min(2)] private float duration = 4.5f;
        /// <summary>
        /// Copied into the state; false makes CreateWreck return without spawning a car.
        /// </summary>
        [SerializeField] private bool flyingWreck = true;
        /// <summary>
        /// When its squared length is above .01 it replaces the hit direction for the launch
        /// heading only; InitialVelocity still uses the real direction.
        /// </summary>
        [SerializeField] private Vector3 directionOverride;

        /// <summary>
        /// Everything below reads timing and tuning from this snapshot rather than the serialized
        /// fields, so a replayed state keeps the values it was created with.
        /// </summary>
        private TrafficCrashState state;
        private GameObject visual;
        private GameObject wreck;
        private Material wreckMaterial;
        private Rigidbody pelvis, wreckBody;
        /// <summary>
        /// Parallel to rendererEnabled: the enabled flags saved before hiding, put back in Finish.
        /// </summary>
        private Renderer[] originalRenderers;
        private bool[] rendererEnabled;
        private Camera view;
        /// <summary>
        /// Camera local pose, FOV and culling mask saved in Begin; Finish restores them and the
        /// get-up blend aims at them.
        /// </summary>
        private Vector3 cameraPosition;
        private Quaternion cameraRotation;
        private float cameraFov, age;
        private int cameraMask;
        private bool launched;
        private NetworkPlayer networkPlayer;
        private Animator originalAnimator;
        private Transform ragdollHead, originalHead;
        private Vector3 getUpRootPosition;
        private Quaternion getUpRootRotation;
        private Vector3 getUpCameraPosition;
        private Quaternion getUpCameraRotation;
        private float getUpCameraFov;
        /// <summary>
        /// Server time the get-up began; -1 means no get-up is running.
        /// </summary>
        private double getUpStartedAt = -1;
        private readonly List<Rigidbody> bodies = new List<Rigidbody>();
        /// <summary>
        /// A ragdoll bone, its namesake on the original rig, and the pose captured at BeginGetUp
        /// (world space for the root entry, local for the rest).
        /// </summary>
        private struct GetUpBone { public Transform Bone, Target; public Vector3 Position; public Quaternion Rotation; }
        private readonly List<GetUpBone> getUpBones = new List<GetUpBone>();

        public float Duration => state.Duration;
        /// <summary>
        /// Prefers the ragdoll head while active, then the original head, then this object's
        /// forward.
        /// </summary>
        public Vector3 VisibleHeadForward
            => Active && ragdollHead != null ? ragdollHead.forward
                : originalHead != null ? originalHead.forward : transform.forward;
        public bool GettingUp => Active && getUpStartedAt >= 0;
        /// <summary>
        /// Needs networkPlayer, which Begin sets; 0.14 s after the start this gives 0.5.
        /// </summary>
        public float GetUpProgress => GettingUp
            ? Mathf.Clamp01((float)(networkPlayer.NetworkManager.ServerTime.Time - getUpStartedAt) / GetUpDuration)
            : 0f;
        public bool Active { get; private set; }
        public bool Launched => Active && launched;
        public int BodyCount => bodies.Count;
        public Vector3 PelvisPosition => pelvis != null ? pelvis.transform.position : transform.position;
        public Vector3 PelvisVelocity => pelvis != null ? pelvis.linearVelocity : Vector3.zero;
        public Vector3 PelvisUp => pelvis != null ? pelvis.transform.up : Vector3.up;
        public float Age => age;

        public TrafficCrashState CreateState(Vector3 direction, float speed, int carId, uint sequence, double now)
        {
            // With no traffic or an out-of-range carId, hit stays null and the car pose falls back
            // to the player position and a rotation facing the launch heading.
            HighwayTraffic traffic = WorldSync.Instance != null ? WorldSync.Instance.Traffic : FindAnyObjectByType<HighwayTraffic>();
            HighwayTraffic.Car hit = traffic != null && carId >= 0 && carId < traffic.Cars.Length ? traffic.Cars[carId] : null;
            Vector3 flat = Vector3.ProjectOnPlane(directionOverride.sqrMagnitude > .01f ? directionOverride : direction, Vector3.up).normalized;
            // A vertical or zero direction normalizes to zero, so the player's forward is used
            // instead.
            if (flat.sqrMagnitude < .1f) flat = transform.forward;
            float angle = launchAngle * Mathf.Deg2Rad;
            return new TrafficCrashState
            {
                Sequence = sequence,
                StartedAt = now,
                Position = transform.position,
                Rotation = transform.rotation,
                InitialVelocity = direction.normalized * Mathf.Clamp(speed * .15f, 3, 7) + Vector3.up * 2,
                LaunchVelocity = (flat * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle)) * launchSpeed,
                Spin = Vector3.Cross(Vector3.up, flat) * 4.5f + Vector3.up * 1.5f,
                CarId = carId,
                Seed = (int)sequence * 7919 + carId * 397,
                CarPosition = hit != null ? hit.Transform.position : transform.position,
                CarRotation = hit != null ? hit.Transform.rotation : Quaternion.LookRotation(flat),
                LaunchDelay = launchDelay,
                Duration = duration,
                FlyingWreck = flyingWreck
            };
        }

        public void Begin(TrafficCrashState crash, Animator original, Camera camera, bool local, float elapsed)
        {
            // Tears down any earlier crash first, so its camera values are restored before being
            // saved again and its copies are not leaked.
            Finish();
            originalAnimator = original;
            state = crash;
            // elapsed is how far into the crash this client starts; negative values count as zero.
            age = Mathf.Max(0, elapsed);
            launched = false;
            // Returns inactive when the crash is already over or the animator is missing or not
            // humanoid, since bone lookup needs a humanoid rig.
            if (age >= state.Duration || original == null || !original.isHuman) return;
            networkPlayer = GetComponent<NetworkPlayer>();
            Active = true;
            visual = Instantiate(original.gameObject, original.transform.position, original.transform.rotation);
            visual.name = "Local crash ragdoll";
            // The clone has no parent, so setting its local scale to the original's world scale
            // gives it the same size.
            visual.transform.localScale = original.transform.lossyScale;
            originalHead = original.GetBoneTransform(HumanBodyBones.Head);
            Animator visibleAnimator = visual.GetComponent<Animator>();
            ragdollHead = visibleAnimator.GetBoneTransform(HumanBodyBones.Head);
            // With the animator off, only physics moves the bones.
            visibleAnimator.enabled = false;
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = CosmeticLayer;
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true)) { r.enabled = true; r.forceRenderingOff = false; }
            // Bones flung far from the rest pose would leave stale bounds and get culled without
            // this.
            foreach (SkinnedMeshRenderer s in visual.GetComponentsInChildren<SkinnedMeshRenderer>()) s.updateWhenOffscreen = true;
            originalRenderers = original.GetComponentsInChildren<Renderer>(true);
            rendererEnabled = new bool[originalRenderers.Length];
            for (int i = 0; i < originalRenderers.Length; i++) { rendererEnabled[i] = originalRenderers[i].enabled; originalRenderers[i].enabled = false; }
            BuildRagdoll(visibleAnimator);
            // Shifts the copy by the gap between the recorded crash position and where this object
            // is now.
            visual.transform.position += state.Position - transform.position;
            // Only a fifth of the spin is used before launch.
            ApplyVelocity(state.InitialVelocity, state.Spin * .2f);
            CreateWreck();
            HighwayTraffic traffic = WorldSync.Instance != null ? WorldSync.Instance.Traffic : FindAnyObjectByType<HighwayTraffic>();
            // Hides the real car for the time left, e.g. duration 4.5 at age 1 hides it for 3.5 s.
            traffic?.HideCrashedCar(state.CarId, Mathf.Max(0, state.Duration - age));
            // Only the local player's camera is taken over; its local pose is saved because
            // LateUpdate moves it in world space.
            if (local && camera != null)
            {
                view = camera;
                cameraPosition = view.transform.localPosition;
                cameraRotation = view.transform.localRotation;
                cameraFov = view.fieldOfView;
                cameraMask = view.cullingMask;
                // Clears bit 8 of the culling mask; Finish puts the saved mask back.
                view.cullingMask &= ~(1 << 8);
            }
            // Joining late: launch now, then add the closed-form path instead of simulating it.
            if (age >= state.LaunchDelay)
            {
                Launch();
                float late = age - state.LaunchDelay;
                // Drift during the delay, plus launch travel, plus ½gt²; with late = .5 and
                // gravity -9.81 the drop term is about -1.23 m.
                Vector3 displacement = state.InitialVelocity * state.LaunchDelay + state.LaunchVelocity * late + Physics.gravity * (.5f * late * late);
                foreach (Rigidbody body in bodies)
                {
                    body.position += displacement;
                    // Launch already set the launch velocity, so only the gravity gained over late
                    // is added.
                    body.linearVelocity += Physics.gravity * late;
                }
                if (wreckBody != null)
                {
                    // The wreck is spawned at the car pose, so it gets no pre-launch drift term.
                    wreckBody.position += WreckVelocity * late + Physics.gravity * (.5f * late * late);
                    wreckBody.linearVelocity = WreckVelocity + Physics.gravity * late;
                }
            }
        }

        /// <summary>
        /// Looks down 4 m from 1.5 m above the pelvis for a standing spot the CharacterController
        /// capsule fits in.
        /// </summary>
        public Vector3 FindGetUpPosition()
        {
            CharacterController character = GetComponent<CharacterController>();
            RaycastHit[] hits = Physics.RaycastAll(PelvisPosition + Vector3.up * 1.5f, Vector3.down, 4, GameplayMask, QueryTriggerInteraction.Ignore);
            // The hits are sorted by distance so the highest surface under the pelvis is tried
            // first.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // Skips surfaces steeper than a normal y of .65 (about 49°), surfaces on
                // rigidbodies, and this player's own colliders.
                if (hit.normal.y < .65f || hit.collider.attachedRigidbody != null || hit.transform.IsChildOf(transform)) continue;
                Vector3 candidate = hit.point + Vector3.up * .04f;
                float radius = character.radius;
                Vector3 bottom = candidate + Vector3.up * radius;
                Vector3 top = candidate + Vector3.up * (character.height - radius);
                bool crowded = false;
                // Radius is shrunk by 2 cm so the capsule just touching the floor 4 cm below does
                // not count as blocked.
                foreach (Collider blocker in Physics.OverlapCapsule(bottom, top, radius - .02f, GameplayMask, QueryTriggerInteraction.Ignore))
                {
                    if (blocker.transform.IsChildOf(transform)) continue;
                    crowded = true;
                    break;
                }
                if (!crowded) return candidate;
            }
            // If no candidate is clear, the player goes back to where the crash started.
            return state.Position;
        }

        /// <summary>
        /// Does nothing unless a ragdoll is active and no get-up is already running.
        /// </summary>
        public void BeginGetUp(double startedAt)
        {
            // Walks the copy's hierarchy depth first, matching each child by name under the
            // original; a child with no match is skipped along with its subtree.
            void Pair(Transform bone, Transform target)
            {
                getUpBones.Add(new GetUpBone { Bone = bone, Target = target, Position = bone.localPosition, Rotation = bone.localRotation });
                for (int i = 0; i < bone.childCount; i++)
                {
                    Transform child = bone.GetChild(i);
                    Transform match = target.Find(child.name);
                    if (match != null) Pair(child, match);
                }
            }
            if (!Active || visual == null || originalAnimator == null || GettingUp) return;
            getUpStartedAt = startedAt;
            getUpRootPosition = originalAnimator.transform.position;
            getUpRootRotation = originalAnimator.transform.rotation;
            // Kinematic and without collisions, the bodies no longer fight the blend.
            foreach (Rigidbody body in bodies)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
                body.detectCollisions = false;
                body.interpolation = RigidbodyInterpolation.None;
            }
            Pair(visual.transform, originalAnimator.transform);
            // The first entry is the copy's root; its captured pose is switched to world space
            // because UpdateGetUp moves it in world space toward the original's root.
            GetUpBone root = getUpBones[0];
            root.Position = visual.transform.position;
            root.Rotation = visual.transform.rotation;
            getUpBones[0] = root;
            if (view != null)
            {
                // The camera's current world pose becomes the blend start.
                getUpCameraPosition = view.transform.position;
                getUpCameraRotation = view.transform.rotation;
                getUpCameraFov = view.fieldOfView;
            }
        }

        private void UpdateGetUp()
        {
            float raw = GetUpProgress;
            // Ease-out cubic: at raw .5 the pose is already 87.5% of the way.
            float ease = 1 - Mathf.Pow(1 - raw, 3);
            for (int i = 0; i < getUpBones.Count; i++)
            {
                GetUpBone bone = getUpBones[i];
                if (bone.Bone == null || bone.Target == null) continue;
                if (i == 0)
                {
                    // A sine arc lifts the root by up to 9 cm halfway through the blend.
                    Vector3 lift = Vector3.up * (.09f * Mathf.Sin(Mathf.PI * raw));
                    bone.Bone.SetPositionAndRotation(Vector3.Lerp(bone.Position, getUpRootPosition, ease) + lift,
                        Quaternion.Slerp(bone.Rotation, getUpRootRotation, ease));
                }
                else bone.Bone.SetLocalPositionAndRotation(Vector3.Lerp(bone.Position, bone.Target.localPosition, ease),
                    Quaternion.Slerp(bone.Rotation, bone.Target.localRotation, ease));
            }
            if (view == null) return;
            float cameraRaw = Mathf.SmoothStep(0, 1, raw);
            // The saved local pose is resolved through the parent's current transform, so the
            // camera needs a parent.
            Transform frame = view.transform.parent;
            view.transform.SetPositionAndRotation(
                Vector3.Lerp(getUpCameraPosition, frame.TransformPoint(cameraPosition), cameraRaw),
                Quaternion.Slerp(getUpCameraRotation, frame.rotation * cameraRotation, cameraRaw));
            view.fieldOfView = Mathf.Lerp(getUpCameraFov, cameraFov, cameraRaw);
        }

        /// <summary>
        /// Adds a capsule and rigidbody to each of twelve humanoid bones, then links each to its
        /// nearest ancestor with a body.
        /// </summary>
        private void BuildRagdoll(Animator rig)
        {
            Dictionary<Transform, Rigidbody> map = new Dictionary<Transform, Rigidbody>();
            void Bone(HumanBodyBones id, HumanBodyBones end, float radius, float mass)
            {
                Transform bone = rig.GetBoneTransform(id);
                Transform nextBone = end == HumanBodyBones.LastBone ? null : rig.GetBoneTransform(end);
                // Missing bones are skipped, and a bone mapped twice keeps its first setup.
                if (bone == null || map.ContainsKey(bone)) return;
                // Reach points to the next bone, or 18 cm up for the head; length is at least the
                // capsule diameter.
                Vector3 reach = nextBone != null ? nextBone.position - bone.position : Vector3.up * .18f;
                float length = Mathf.Max(reach.magnitude, radius * 2);
                // Collider sizes are in the bone's local space, so world sizes are divided by its
                // x scale.
                float boneScale = Mathf.Max(.001f, Mathf.Abs(bone.lossyScale.x));
                CapsuleCollider capsule = bone.gameObject.AddComponent<CapsuleCollider>();
                Vector3 localReach = bone.InverseTransformDirection(reach.normalized);
                // The capsule's axis is the local axis (0 x, 1 y, 2 z) with the largest share of
                // the reach.
                capsule.direction = Mathf.Abs(localReach.x) > Mathf.Abs(localReach.y)
                    ? Mathf.Abs(localReach.x) > Mathf.Abs(localReach.z) ? 0 : 2
                    : Mathf.Abs(localReach.y) > Mathf.Abs(localReach.z) ? 1 : 2;
                // Centered 45% of the way toward the next bone.
                capsule.center = bone.InverseTransformVector(reach * .45f);
                capsule.radius = radius / boneScale;
                capsule.height = Mathf.Max(length, radius * 2) / boneScale;
                Rigidbody body = bone.gameObject.AddComponent<Rigidbody>();
                body.mass = mass;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                body.linearDamping = .08f; body.angularDamping = .3f;
                body.solverIterations = 8; body.solverVelocityIterations = 3;
                body.maxAngularVelocity = 12;
                map.Add(bone, body); bodies.Add(body);
                // The hips body is the pelvis that the camera, velocity and get-up code read.
                if (id == HumanBodyBones.Hips) pelvis = body;
            }
            Bone(HumanBodyBones.Hips, HumanBodyBones.Spine, .13f, 7);
            Bone(HumanBodyBones.Spine, HumanBodyBones.Chest, .12f, 4);
            Bone(HumanBodyBones.Chest, HumanBodyBones.Neck, .14f, 5);
            Bone(HumanBodyBones.Head, HumanBodyBones.LastBone, .12f, 2);
            Bone(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, .06f, 1.5f);
            Bone(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, .05f, 1);
            Bone(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, .06f, 1.5f);
            Bone(HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, .05f, 1);
            Bone(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, .08f, 3);
            Bone(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, .065f, 2);
            Bone(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, .08f, 3);
            Bone(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, .065f, 2);
            foreach (KeyValuePair<Transform, Rigidbody> entry in map)
            {
                if (entry.Value == pelvis) continue;
                Transform parent = entry.Key.parent;
                while (parent != null && !map.ContainsKey(parent)) parent = parent.parent;
                if (parent == null) continue;
                CharacterJoint joint = entry.Key.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = map[parent];
                joint.enableProjection = true;
                joint.projectionDistance = .08f;
                joint.projectionAngle = 15;
                joint.lowTwistLimit = new SoftJointLimit { limit = -35 };
                joint.highTwistLimit = new SoftJointLimit { limit = 55 };
                joint.swing1Limit = new SoftJointLimit { limit = 50 };
                joint.swing2Limit = new SoftJointLimit { limit = 40 };
                joint.enablePreprocessing = false;
            }
            // A project-wide setting: ragdoll and wreck parts stop colliding with each other and
            // it is not reset by Finish.
            Physics.IgnoreLayerCollision(CosmeticLayer, CosmeticLayer);
            IgnoreGameplayBodies(visual);
        }

        /// <summary>
        /// Every collider outside the cosmetic layer that has a rigidbody or is a
        /// CharacterController excludes the cosmetic layer, so the copies cannot push players or
        /// dynamic objects; static colliders are left alone so the ragdoll still lands on the
        /// ground.
        /// </summary>
        private static void IgnoreGameplayBodies(GameObject cosmetic)
        {
            foreach (Collider c in FindObjectsByType<Collider>(FindObjectsInactive.Include))
            {
                if (c.gameObject.layer == CosmeticLayer || (c.attachedRigidbody == null && !(c is CharacterController))) continue;
                c.excludeLayers |= 1 << CosmeticLayer;
            }
        }

        private void CreateWreck()
        {
            HighwayTraffic traffic = WorldSync.Instance != null ? WorldSync.Instance.Traffic : FindAnyObjectByType<HighwayTraffic>();
            // Needs the flag and a valid car index; otherwise no wreck is made and Launch only
            // spawns the explosion.
            if (!state.FlyingWreck || traffic == null || state.CarId < 0 || state.CarId >= traffic.Cars.Length) return;
            wreck = Instantiate(traffic.Cars[state.CarId].Transform.gameObject, state.CarPosition, state.CarRotation);
            wreck.name = "Local blackened flying car";
            VehicleAudio.SilenceWreck(wreck);
            foreach (Transform t in wreck.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = CosmeticLayer;
            // One material per crash, owned here and destroyed in Finish.
            wreckMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Charred traffic car" };
            wreckMaterial.SetColor("_BaseColor", new Color(.065f, .07f, .075f));
            wreckMaterial.SetFloat("_Smoothness", 0);
            foreach (Renderer r in wreck.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = wreckMaterial;
                    // Clearing the per-slot and whole-renderer property blocks stops copied
                    // overrides from replacing the dark base color.
                    r.SetPropertyBlock(null, i);
                }
                r.SetPropertyBlock(null);
                r.sharedMaterials = materials;
            }
            // The wreck stays kinematic and inactive until Launch.
            wreckBody = wreck.TryGetComponent(out Rigidbody body) ? body : wreck.AddComponent<Rigidbody>();
            wreckBody.isKinematic = true;
            wreckBody.useGravity = true;
            wreckBody.mass = 500;
            wreckBody.interpolation = RigidbodyInterpolation.Interpolate;
            wreckBody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            wreck.SetActive(false);
        }

        /// <summary>
        /// With speed 25 at 65°: about 3.2 m/s sideways and 6.8 + 9 = 15.8 m/s up.
        /// </summary>
        private Vector3 WreckVelocity => state.LaunchVelocity * .3f + Vector3.up * 9;
        /// <summary>
        /// Treats the ragdoll as one rigid body spinning about the pelvis (v + ω × r), so the limbs
        /// turn together instead of each spinning in place.
        /// </summary>
        private void ApplyVelocity(Vector3 velocity, Vector3 spin)
        {
            Vector3 center = pelvis != null ? pelvis.worldCenterOfMass : state.Position + Vector3.up;
            foreach (Rigidbody body in bodies)
            {
                body.linearVelocity = velocity + Vector3.Cross(spin, body.worldCenterOfMass - center);
                body.angularVelocity = spin;
            }
        }
        private void Launch()
        {
            launched = true;
            ApplyVelocity(state.LaunchVelocity, state.Spin);
            if (wreck != null)
            {
                wreck.SetActive(true);
                wreckBody.isKinematic = false;
                IgnoreGameplayBodies(wreck);
                wreckBody.linearVelocity = WreckVelocity;
                // The wreck turns the opposite way at 80% of the spin.
                wreckBody.angularVelocity = -state.Spin * .8f;
            }
            if (state.CarId >= 0)
                LowPolyTrafficExplosion.Spawn(state.CarPosition + Vector3.up * .8f, state.Seed, Mathf.Max(0, age - state.LaunchDelay));
        }

        private void Update()
        {
            if (!Active) return;
            // While spawned, age comes from server time, so each peer reaches the same stage
            // together; otherwise frame time accumulates.
            age = networkPlayer != null && networkPlayer.IsSpawned
                ? Mathf.Max(0, (float)(networkPlayer.NetworkManager.ServerTime.Time - state.StartedAt))
                : age + Time.deltaTime;
            if (!launched && age >= state.LaunchDelay) Launch();
        }

        /// <summary>
        /// A running get-up owns the camera; otherwise the chase camera is placed here, after
        /// Update has advanced age.
        /// </summary>
        private void LateUpdate()
        {
            if (GettingUp) { UpdateGetUp(); return; }
            if (!Active || view == null || pelvis == null) return;
            Vector3 body = pelvis.position + Vector3.up * .3f;
            // Over the first .85 s the focus slides from halfway between body and car to the body
            // alone.
            float settle = Mathf.SmoothStep(0, 1, age / .85f);
            Vector3 focus = Vector3.Lerp((body + state.CarPosition + Vector3.up) * .5f, body, settle);
            Vector3 threat = -state.LaunchVelocity; threat.y = 0; threat = threat.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, threat);
            // Offset back toward the car's side of the body, sideways and up; its length is about
            // 6.5 m.
            Vector3 wanted = threat * 4.5f + side * 4 + Vector3.up * 2.5f;
            float distance = wanted.magnitude;
            if (Physics.SphereCast(focus, .2f, wanted.normalized, out RaycastHit blocker, distance, GameplayMask, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(.25f, blocker.distance - .12f);
            // 1 - e^(-12dt) makes the smoothing frame-rate independent: about .18 per frame at 60
            // fps.
            view.transform.position = Vector3.Lerp(view.transform.position, focus + wanted.normalized * distance, 1 - Mathf.Exp(-Time.deltaTime * 12));
            view.transform.rotation = Quaternion.LookRotation(focus - view.transform.position, Vector3.up);
            // A 7 cm shake fades linearly over .25 s after launch.
            float shake = launched ? Mathf.Max(0, 1 - (age - state.LaunchDelay) / .25f) * .07f : 0;
            view.transform.position += view.transform.right * (Mathf.Sin(age * 137) * shake);
            // The FOV widens 7° once launched and eases toward that.
            view.fieldOfView = Mathf.Lerp(view.fieldOfView, cameraFov + (launched ? 7 : 0), 1 - Mathf.Exp(-Time.deltaTime * 8));
        }

        /// <summary>
        /// Can run repeatedly, since each step checks before undoing; the copies are deactivated
        /// first because Destroy only takes effect at the end of the frame.
        /// </summary>
        public void Finish()
        {
            Active = false;
            getUpStartedAt = -1;
            getUpBones.Clear();
            originalAnimator = null;
            if (view != null)
            {
                view.transform.localPosition = cameraPosition;
                view.transform.localRotation = cameraRotation;
                view.fieldOfView = cameraFov;
                view.cullingMask = cameraMask;
                view = null;
            }
            if (originalRenderers != null)
                for (int i = 0; i < originalRenderers.Length; i++) if (originalRenderers[i] != null) originalRenderers[i].enabled = rendererEnabled[i];
            originalRenderers = null;
            if (visual != null) { visual.SetActive(false); Destroy(visual); }
            if (wreck != null) { wreck.SetActive(false); Destroy(wreck); }
            if (wreckMaterial != null) Destroy(wreckMaterial);
            bodies.Clear(); pelvis = null; ragdollHead = null; wreck = null; wreckBody = null;
        }
        /// <summary>
        /// Disabling the component ends any crash and restores the player.
        /// </summary>
        private void OnDisable() => Finish();
    }
}
