/*
 * Turns a standing caveman or monkey prefab into a short-lived physics ragdoll. Spawn puts the
 * prefab under a new root that carries this component and switches off the model's own scripts,
 * animators and colliders. Build then adds capsule bodies to named bones, puts a head sphere on
 * the pelvis body, joints each other body to its nearest physical ancestor, and launches every
 * body with the impulse plus a spin. Update lets physics run for PhysicsDuration seconds, then
 * freezes the pieces and sinks the root until it is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using Devolution.Effects;
using UnityEngine;

namespace Devolution.Combat {
    public sealed class FallenCaveman : MonoBehaviour {
        /// <summary>
        /// Update destroys the root once Age reaches the sum of these two, 8.5 seconds.
        /// </summary>
        public const float PhysicsDuration = 6f, SinkDuration = 2.5f;
        /// <summary>
        /// Build fills these lists once. Each Segment call adds one body and one capsule in call
        /// order, shapes also gets the head sphere, and joints gets one entry per non-pelvis body
        /// that has a physical ancestor.
        /// </summary>
        readonly List<Rigidbody> bodies = new List<Rigidbody>();
        readonly List<Collider> shapes = new List<Collider>();
        readonly List<CharacterJoint> joints = new List<CharacterJoint>();
        /// <summary>
        /// Body of the first segment built. It carries the head sphere, gets no joint, and is the
        /// spin centre for the launch.
        /// </summary>
        Rigidbody pelvis;
        public bool IsMonkey { get; private set; }
        public bool Sinking { get; private set; }
        public float Age { get; private set; }
        public int BodyCount => bodies.Count;
        public int JointCount => joints.Count;
        /// <summary>
        /// Allocates a new array on each read, in joint order.
        /// </summary>
        public Quaternion[] LimbRotations => joints.Select(j => j.transform.localRotation).ToArray();
        public Vector3 PelvisPosition => pelvis != null ? pelvis.position : transform.position;
        public Quaternion PelvisRotation => pelvis != null ? pelvis.rotation : transform.rotation;
        public float LimbSpread {
            get {
                float angle = 0f;
                // Largest angle in degrees between any linked joint's bone and its connected body,
                // or 0 when there are none. A forearm at 30° to its arm and a thigh at 50° to the
                // hips gives 50.
                foreach (var j in joints) if (j != null && j.connectedBody != null) angle = Mathf.Max(angle, Quaternion.Angle(j.transform.rotation, j.connectedBody.rotation));
                return angle;
            }
        }
        public static void Spawn(Vector3 position, Quaternion rotation, bool monkey, Vector3 impulse) {
            // Nothing is created if Resources has no such prefab. Build's tip vectors are later
            // measured in the root's frame, so the model must be parented to the root.
            var prefab = Resources.Load<GameObject>(monkey ? "Monkeys/Standing" : "Cavemen/Standing");
            if (prefab == null) return;
            var root = new GameObject(monkey ? "Monkey ragdoll" : "Caveman ragdoll");
            root.transform.SetPositionAndRotation(position, rotation);
            var ragdoll = root.AddComponent<FallenCaveman>();
            ragdoll.IsMonkey = monkey;
            var model = Object.Instantiate(prefab, root.transform);
            // Only the bodies that Build adds will move and collide, so the model's own scripts,
            // animators and colliders are switched off.
            foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>()) behaviour.enabled = false;
            foreach (var animator in model.GetComponentsInChildren<Animator>()) animator.enabled = false;
            foreach (var collider in model.GetComponentsInChildren<Collider>()) collider.enabled = false;
            // Keep the whole skin shell on a dedicated layer.
            foreach (var child in model.GetComponentsInChildren<Transform>()) child.gameObject.layer = TrafficCrashPresentation.CosmeticLayer;
            // Skinned meshes recompute their bounds every frame, so a limb flung far from its rest
            // pose is not culled by stale bounds.
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>()) renderer.updateWhenOffscreen = true;
            // IsMonkey must already be set, because Build picks the bone set from it.
            ragdoll.Build(model, impulse);
        }
        void Build(GameObject model, Vector3 impulse) {
            var bones = new Dictionary<string, Transform>();
            // TryAdd keeps the first transform found when several bones share a name.
            foreach (var bone in model.GetComponentsInChildren<Transform>()) bones.TryAdd(bone.name, bone);
            var physics = new Dictionary<Transform, Rigidbody>();
            // Adds a capsule and a rigid body to the named bone, sized from localTip, the
            // segment's extent in the root's frame. It throws KeyNotFoundException if the model
            // lacks that bone.
            Rigidbody Segment(string name, Vector3 localTip, float radius, float mass) {
                var bone = bones[name];
                // Any bone whose name contains "arm", forearms included, gets its tip x pointed
                // toward the bone's own side. A bone at root-local x -0.2 turns a tip x of 0.16
                // into -0.16.
                if (name.IndexOf("arm", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    float side = Mathf.Sign(transform.InverseTransformPoint(bone.position).x);
                    localTip.x = side * Mathf.Abs(localTip.x);
                }
                var worldTip = transform.TransformVector(localTip);
                var capsule = bone.gameObject.AddComponent<CapsuleCollider>();
                var axis = bone.InverseTransformVector(worldTip).normalized;
                // Picks the bone-local axis with the largest component of the tip direction, with
                // ties going to the later axis. A direction of (0.1, -0.9, 0.2) gives 1, the y
                // axis.
                capsule.direction = Mathf.Abs(axis.x) > Mathf.Abs(axis.y) ? (Mathf.Abs(axis.x) > Mathf.Abs(axis.z) ? 0 : 2) : (Mathf.Abs(axis.y) > Mathf.Abs(axis.z) ? 1 : 2);
                // The half-tip centre makes the capsule span from the bone origin to the tip.
                capsule.center = bone.InverseTransformVector(worldTip * .5f);
                // Collider sizes are in bone-local units, so world sizes are divided by the x
                // scale, floored at 0.001. The height is at least 2r so the capsule never goes
                // below a sphere: a 0.32 tip with radius 0.065 gives 0.385 world height.
                float scale = Mathf.Max(.001f, Mathf.Abs(bone.lossyScale.x));
                capsule.radius = radius / scale;
                capsule.height = Mathf.Max(worldTip.magnitude + radius, radius * 2f) / scale;
                var body = bone.gameObject.AddComponent<Rigidbody>();
                body.mass = mass; body.useGravity = true;
                body.interpolation = RigidbodyInterpolation.Interpolate;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                body.linearDamping = .15f; body.angularDamping = .5f;
                // Extra solver iterations tighten the joint solution, and the velocity caps limit
                // spin and the push-out speed from overlaps.
                body.solverIterations = 12; body.solverVelocityIterations = 4;
                body.maxAngularVelocity = 10f; body.maxDepenetrationVelocity = 3f;
                bodies.Add(body); shapes.Add(capsule); physics.Add(bone, body);
                return body;
            }
            // Monkeys get one segment per limb (20 mass in all) and cavemen get two (27). The
            // first segment built becomes pelvis.
            if (IsMonkey) {
                pelvis = Segment("Body", new Vector3(0, .55f, 0), .19f, 10); // torso
                Segment("ArmL", new Vector3(.16f, -.56f, -.03f), .065f, 2);
                Segment("ArmR", new Vector3(-.16f, -.56f, -.03f), .065f, 2);
                Segment("LegL", new Vector3(0, -.48f, .02f), .08f, 3);
                Segment("LegR", new Vector3(0, -.48f, .02f), .08f, 3);
            } else {
                pelvis = Segment("Hips", new Vector3(0, .58f, 0), .19f, 12); // upright pelvis to chest
                Segment("Left arm", new Vector3(-.08f, -.32f, 0), .065f, 1.5f);
                Segment("Right arm", new Vector3(.08f, -.32f, 0), .065f, 1.5f);
                Segment("Left forearm", new Vector3(0, -.30f, .02f), .055f, 1);
                Segment("Right forearm", new Vector3(0, -.30f, .02f), .055f, 1);
                Segment("Left thigh", new Vector3(0, -.41f, 0), .09f, 3);
                Segment("Right thigh", new Vector3(0, -.41f, 0), .09f, 3);
                Segment("Left shin", new Vector3(0, -.34f, .02f), .065f, 2);
                Segment("Right shin", new Vector3(0, -.34f, .02f), .065f, 2);
            }
            var head = pelvis.gameObject.AddComponent<SphereCollider>();
            // The head height (1.56 for a caveman, 1.16 for a monkey) is taken above the root and
            // converted into pelvis-local space. The sphere belongs to the pelvis body and has no
            // body of its own.
            head.center = pelvis.transform.InverseTransformPoint(transform.TransformPoint(new Vector3(0, IsMonkey ? 1.16f : 1.56f, .015f)));
            head.radius = IsMonkey ? .14f : .16f; shapes.Add(head);
            // Each body other than pelvis joins the body of its nearest ancestor bone that has
            // one. A forearm joins its upper arm, and a monkey arm walks up to Body. A body with
            // no such ancestor gets no joint.
            foreach (var pair in physics) {
                if (pair.Value == pelvis) continue;
                var parent = pair.Key.parent;
                while (parent != null && !physics.ContainsKey(parent)) parent = parent.parent;
                if (parent == null) continue;
                var joint = pair.Key.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = physics[parent];
                // The twist axis is the root's right and the swing axis is the root's forward,
                // both in bone space, so every limb bends in one shared frame. The limits are in
                // degrees.
                joint.axis = pair.Key.InverseTransformDirection(transform.right);
                joint.swingAxis = pair.Key.InverseTransformDirection(transform.forward);
                joint.lowTwistLimit = new SoftJointLimit { limit = -55 };
                joint.highTwistLimit = new SoftJointLimit { limit = 70 };
                joint.swing1Limit = new SoftJointLimit { limit = 55 };
                joint.swing2Limit = new SoftJointLimit { limit = 40 };
                // Projection snaps a piece back once it drifts past 0.025 units or 10 degrees.
                joint.enableProjection = true; joint.projectionDistance = .025f; joint.projectionAngle = 10f;
                joint.enablePreprocessing = false;
                joints.Add(joint);
            }
            // Ragdoll pieces are on the cosmetic layer and do not collide with one another or with other
            // ragdolls.
            Physics.IgnoreLayerCollision(TrafficCrashPresentation.CosmeticLayer, TrafficCrashPresentation.CosmeticLayer);
            // This pass includes inactive objects but runs only once, when the ragdoll is built.
            foreach (var collider in Object.FindObjectsByType<Collider>(UnityEngine.FindObjectsInactive.Include)) {
                if (collider.gameObject.layer == TrafficCrashPresentation.CosmeticLayer) continue;
                // Only moving entities are ignored.
                if (collider.attachedRigidbody == null && !(collider is CharacterController)) continue;
                foreach (var mine in shapes) Physics.IgnoreCollision(mine, collider);
            }
            // The spin axis is horizontal, at right angles to the impulse, at 2 rad/s. An impulse
            // along +z gives (2,0,0), and a zero impulse gives no spin.
            var sideways = Vector3.Cross(Vector3.up, impulse.normalized) * 2f; // spin around the fall axis
            foreach (var body in bodies) {
                // Each body gets the velocity of a rigid spin about the pelvis's centre of mass,
                // so the figure tumbles as one piece. With spin (2,0,0), a body 1 unit above the
                // pelvis gets an extra (0,0,2).
                body.linearVelocity = impulse + Vector3.Cross(sideways, body.worldCenterOfMass - pelvis.worldCenterOfMass);
                body.angularVelocity = sideways;
            }
        }
        /// <summary>
        /// On the first frame at or past PhysicsDuration, the shapes are disabled and the bodies
        /// made kinematic so the root can be moved by hand. It then sinks 0.8 units per second,
        /// about 2 units before destruction.
        /// </summary>
        void Update() {
            Age += Time.deltaTime;
            if (Age < PhysicsDuration) return;
            if (!Sinking) {
                Sinking = true;
                foreach (var shape in shapes) shape.enabled = false;
                foreach (var body in bodies) body.isKinematic = true;
            }
            transform.position -= Vector3.up * (.8f * Time.deltaTime);
            if (Age >= PhysicsDuration + SinkDuration) Destroy(gameObject);
        }
    }
}
