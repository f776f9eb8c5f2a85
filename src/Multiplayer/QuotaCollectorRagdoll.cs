/*
 * Builds a physics ragdoll copy of a humanoid character in its own scene, which has a local 3D
 * physics scene, so it can be stepped by hand apart from the main world. The constructor clones
 * the source and turns off the clone's colliders and Animator. It lays a box at the ground found
 * by raycast, gives each listed bone a capsule and a Rigidbody, joins each body to its nearest
 * ancestor that also has a body, and starts the figure toppling along the impulse. Sample advances
 * the private scene in fixed steps up to a capped time, and Dispose destroys the stage and unloads
 * the scene.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Devolution.Multiplayer
{
    internal sealed class QuotaCollectorRagdoll : System.IDisposable
    {
        public int BodyCount => bodies.Count;
        public int JointCount => joints.Count;
        public Vector3 PelvisPosition => pelvis.position;
        /// <summary>
        /// Point 55% of the way from pelvis to head, e.g. pelvis at height 1 and head at 1.6 give
        /// 1.33.
        /// </summary>
        public Vector3 Focus => Vector3.Lerp(pelvis.position, head.position, .55f);

        /// <summary>
        /// Largest angle in degrees between any jointed bone and the body it hangs from;
        /// Enumerable.Max needs at least one joint.
        /// </summary>
        public float LimbSpread => joints.Max(j => Quaternion.Angle(j.transform.rotation, j.connectedBody.rotation));

        private const float Step = .02f, SettleTime = 6f;
        private readonly Scene scene;
        private readonly PhysicsScene physics;
        private readonly GameObject root;
        private readonly Rigidbody pelvis;
        private readonly Transform head;
        private readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private readonly List<CharacterJoint> joints = new List<CharacterJoint>();
        /// <summary>
        /// Steps already run in the private physics scene, which Sample only ever moves forward.
        /// </summary>
        private int simulatedSteps;

        public QuotaCollectorRagdoll(GameObject source, Vector3 impulseDirection)
        {
            scene = SceneManager.CreateScene("Big Brother ragdoll physics", new CreateSceneParameters(LocalPhysicsMode.Physics3D));
            physics = scene.GetPhysicsScene();
            root = new GameObject("Big Brother ragdoll stage");
            SceneManager.MoveGameObjectToScene(root, scene);
            GameObject body = Object.Instantiate(source, root.transform);
            body.name = "Big Brother ragdoll";
            body.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // The stage root has unit scale, so copying the source's world scale keeps the clone
            // the same size.
            body.transform.localScale = source.transform.lossyScale;
            // Colliders copied from the source, such as a character controller, are switched off, so only the
            // ragdoll's own capsules and the pavement collide.
            foreach (Collider copied in body.GetComponentsInChildren<Collider>(true)) copied.enabled = false;
            Animator rig = body.GetComponentInChildren<Animator>();
            head = rig.GetBoneTransform(HumanBodyBones.Head);
            // With the Animator off, nothing overwrites the bone transforms, and physics alone
            // moves them.
            rig.enabled = false;

            float groundY = source.transform.position.y;
            // Casts 4 units down from 2 above the source, nearest hit first, and the mask ~4 skips
            // layer 2. The first hit that faces up (normal y above .8), has no Rigidbody and is
            // not a CharacterController sets the ground; with none, the source's own height stays.
            foreach (RaycastHit h in Physics.RaycastAll(source.transform.position + Vector3.up * 2f, Vector3.down, 4f, ~4, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (h.normal.y > .8f && h.rigidbody == null && !(h.collider is CharacterController)) { groundY = h.point.y; break; }
            GameObject pavement = new GameObject("Cinematic pavement collider");
            pavement.transform.SetParent(root.transform);
            // The box is .2 thick and centred .1 below the ground, so its top face lies at
            // groundY; it spans 30 by 30 around the source.
            pavement.transform.position = new Vector3(source.transform.position.x, groundY - .1f, source.transform.position.z);
            pavement.AddComponent<BoxCollider>().size = new Vector3(30f, .2f, 30f);

            Dictionary<Transform, Rigidbody> map = new Dictionary<Transform, Rigidbody>();
            List<Collider> shapes = new List<Collider>();
            // Gives bone id a capsule reaching toward bone end, adds a Rigidbody, records both and
            // returns the body; LastBone means no end bone, and a fixed .24 upward segment is used
            // instead.
            Rigidbody Segment(HumanBodyBones id, HumanBodyBones end, float radius, float mass)
            {
                Transform t = rig.GetBoneTransform(id);
                Transform child = end == HumanBodyBones.LastBone ? null : rig.GetBoneTransform(end);
                Vector3 toChild = child != null ? child.position - t.position : Vector3.up * .24f;
                // Sizes are given in world units and divided by the bone's scale, e.g.
                // lossyScale.x .01 and radius .06 give a local radius of 6.
                float scale = Mathf.Max(.001f, Mathf.Abs(t.lossyScale.x));
                CapsuleCollider shape = t.gameObject.AddComponent<CapsuleCollider>();
                Vector3 local = t.InverseTransformDirection(toChild.normalized);
                // The capsule axis (0 X, 1 Y, 2 Z) is the local axis with the largest share of the
                // direction to the child bone.
                shape.direction = Mathf.Abs(local.x) > Mathf.Abs(local.y) ? (Mathf.Abs(local.x) > Mathf.Abs(local.z) ? 0 : 2) : (Mathf.Abs(local.y) > Mathf.Abs(local.z) ? 1 : 2);
                // The centre sits 45% along the segment, and the height is at least the diameter
                // so short segments still form a capsule.
                shape.center = t.InverseTransformVector(toChild * .45f);
                shape.radius = radius / scale;
                shape.height = Mathf.Max(toChild.magnitude, radius * 2f) / scale;
                Rigidbody rb = t.gameObject.AddComponent<Rigidbody>();
                rb.mass = mass;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                rb.linearDamping = .12f;
                rb.angularDamping = .5f;
                rb.solverIterations = 12;
                rb.solverVelocityIterations = 4;
                rb.maxAngularVelocity = 12f;
                rb.maxDepenetrationVelocity = 3f;
                map.Add(t, rb);
                bodies.Add(rb);
                shapes.Add(shape);
                return rb;
            }

            pelvis = Segment(HumanBodyBones.Hips, HumanBodyBones.Spine, .13f, 7f);
            Segment(HumanBodyBones.Spine, HumanBodyBones.Chest, .12f, 4f);
            Segment(HumanBodyBones.Chest, HumanBodyBones.Neck, .14f, 5f);
            Rigidbody headBody = Segment(HumanBodyBones.Head, HumanBodyBones.LastBone, .16f, 2f);
            Segment(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, .06f, 1.5f);
            Segment(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, .05f, 1f);
            Segment(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, .06f, 1.5f);
            Segment(HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, .05f, 1f);
            Segment(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, .08f, 3f);
            Segment(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, .065f, 2f);
            Segment(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, .08f, 3f);
            Segment(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, .065f, 2f);
            // Each body except the pelvis is linked to the first ancestor transform that also has
            // a body, so unlisted bones in between are skipped; a body with no such ancestor stays
            // free.
            foreach (KeyValuePair<Transform, Rigidbody> pair in map)
            {
                if (pair.Value == pelvis) continue;
                Transform parent = pair.Key.parent;
                while (parent != null && !map.ContainsKey(parent)) parent = parent.parent;
                if (parent == null) continue;
                CharacterJoint joint = pair.Key.gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = map[parent];
                // Both axes come from the source's right and forward, put into each bone's local
                // space, so all joints share one world orientation for their limits.
                joint.axis = pair.Key.InverseTransformDirection(source.transform.right);
                joint.swingAxis = pair.Key.InverseTransformDirection(source.transform.forward);
                joint.lowTwistLimit = new SoftJointLimit { limit = -35f };
                joint.highTwistLimit = new SoftJointLimit { limit = 55f };
                joint.swing1Limit = new SoftJointLimit { limit = 50f };
                joint.swing2Limit = new SoftJointLimit { limit = 40f };
                joint.enableProjection = true;
                joint.projectionDistance = .025f;
                joint.projectionAngle = 10f;
                joint.enablePreprocessing = false;
                joints.Add(joint);
            }
            // Each pair of ragdoll capsules ignores the other, leaving them to collide only with
            // the pavement.
            for (int a = 0; a < shapes.Count; a++)
                for (int b = a + 1; b < shapes.Count; b++) Physics.IgnoreCollision(shapes[a], shapes[b]);

            // Only the horizontal part of the impulse counts; a vertical or zero direction
            // normalizes to zero, leaving just the small upward speed.
            Vector3 forward = Vector3.ProjectOnPlane(impulseDirection, Vector3.up).normalized;
            // The spin axis is horizontal and at right angles to forward: forward +Z gives +X at
            // 2.1 rad/s, which carries points above the pelvis toward +Z, so the body pitches over
            // in the push direction.
            Vector3 spin = Vector3.Cross(Vector3.up, forward) * 2.1f;
            foreach (Rigidbody rb in bodies)
            {
                // Adding spin crossed with the offset from the pelvis starts all bodies turning as
                // one rigid piece about the pelvis.
                rb.linearVelocity = forward * 1.05f + Vector3.up * .15f + Vector3.Cross(spin, rb.worldCenterOfMass - pelvis.worldCenterOfMass);
                rb.angularVelocity = spin;
            }
            headBody.linearVelocity += forward * 1.2f;
        }

        public void Sample(float secondsSinceShot)
        {
            // E.g. 10 seconds is clamped to 6, giving a target of about 300 steps of .02; a time
            // that has already been simulated runs nothing.
            int target = Mathf.FloorToInt(Mathf.Clamp(secondsSinceShot, 0f, SettleTime) / Step);
            while (simulatedSteps < target) { physics.Simulate(Step); simulatedSteps++; }
        }

        public void Dispose()
        {
            // Deactivating first hides the stage at once, because Object.Destroy only takes effect
            // at the end of the frame.
            if (root != null) { root.SetActive(false); Object.Destroy(root); }
            if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
        }
    }

    public static class RenderingRegression
    {
        /// <summary>
        /// True when one whole command-line argument is "-render-skip-" followed by the feature
        /// name.
        /// </summary>
        public static bool Skip(string feature) => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-render-skip-" + feature) >= 0;
    }
}
