// Stand-in for Unity's rigidbodies and joints: bodies fall under gravity until they rest, then sleep; joints only hold their settings.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public class Rigidbody : Component
    {
        bool kinematic;
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic
        {
            get => kinematic;
            set
            {
                if (kinematic == value) return;
                kinematic = value;
                velocityValue = angularValue = Vector3.zero;
                sleeping = false;
            }
        }
        public Vector3 linearVelocity { get => velocityValue; set { if (kinematic) return; velocityValue = value; if (value.sqrMagnitude > 0) sleeping = false; } }
        public Vector3 angularVelocity { get => angularValue; set { if (kinematic) return; angularValue = value; if (value.sqrMagnitude > 0) sleeping = false; } }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = .05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 position { get => transform.position; set => Place(value, transform.rotation); }
        public Quaternion rotation { get => transform.rotation; set => Place(transform.position, value); }

        // From the body's own solid colliders, weighted by volume.
        public Vector3 worldCenterOfMass
        {
            get
            {
                Vector3 sum = Vector3.zero;
                float total = 0;
                foreach (var c in GetComponentsInChildren<Collider>(true))
                {
                    if (!c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy || !ReferenceEquals(Physics.BodyOf(c.transform), this)) continue;
                    var s = c.WorldShape();
                    float volume = Math.Max(s.Volume, 1e-9f);
                    sum += s.Center * volume;
                    total += volume;
                }
                return total > 0 ? sum / total : transform.position;
            }
        }

        /// <summary>
        /// AddForce is the only way to push a body in this stub. Unity's Rigidbody also offers
        /// AddTorque, AddForceAtPosition, AddRelativeForce and MovePosition, which are absent here.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (kinematic) return;
            float m = mass > 0 ? mass : 1f;
            linearVelocity = velocityValue + mode switch
            {
                ForceMode.VelocityChange => force,
                ForceMode.Impulse => force / m,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                _ => force / m * Time.fixedDeltaTime
            };
        }

        public bool IsSleeping() => kinematic || sleeping;

        [NonSerialized] internal Vector3 velocityValue, angularValue;
        [NonSerialized] internal bool sleeping, listed;
        [NonSerialized] internal int mark;
        [NonSerialized] internal readonly List<Collider> parts = new();

        // Teleports the body; bodies below it that physics moves keep their own world pose, as in Unity.
        void Place(Vector3 position, Quaternion rotation)
        {
            var kept = new List<(Transform t, Vector3 p, Quaternion r)>();
            void Keep(Transform node)
            {
                foreach (var child in node.children)
                {
                    var body = child.GetComponent<Rigidbody>();
                    if (body != null && !body.isKinematic) kept.Add((child, child.position, child.rotation));
                    else Keep(child);
                }
            }
            Keep(transform);
            transform.SetPositionAndRotation(position, rotation);
            foreach (var (t, p, r) in kept) t.SetPositionAndRotation(p, r);
            Physics.SyncTransforms();
        }

        void OnEnable() => Physics.Enlist(this);
        void OnDisable() => Physics.Delist(this);
    }

    /// <summary>
    /// Holds only the limit angle, while Unity's SoftJointLimit also carries bounciness and
    /// contactDistance.
    /// </summary>
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool enablePreprocessing { get; set; } = true;
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; } = new SoftJointLimit { limit = -20f };
        public SoftJointLimit highTwistLimit { get; set; } = new SoftJointLimit { limit = 70f };
        public SoftJointLimit swing1Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public SoftJointLimit swing2Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = .1f;
        public float projectionAngle { get; set; } = 180f;
    }
}
