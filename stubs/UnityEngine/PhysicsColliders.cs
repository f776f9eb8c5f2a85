// Stand-in for Unity's colliders (box, sphere, capsule, CharacterController): plain shapes placed through the transform hierarchy.
using System;

namespace UnityEngine
{
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Collider : Component
    {
        bool enabledValue = true;
        public bool enabled { get => enabledValue; set { enabledValue = value; Changed(); } }
        public bool isTrigger { get; set; }
        public LayerMask excludeLayers { get; set; }
        public Rigidbody attachedRigidbody => Physics.BodyOf(transform);
        // Empty when the collider is disabled or its object inactive, as in Unity.
        public Bounds bounds => enabledValue && gameObject.activeInHierarchy ? WorldShape().Bounds : default;
        public Vector3 ClosestPoint(Vector3 position) => WorldShape().ClosestPoint(position);

        // Registry slot while active, and the world shape as of the physics world's last sync.
        [NonSerialized] internal int slot = -1;
        [NonSerialized] internal int cachedEpoch = -1, cachedScene;
        [NonSerialized] internal bool cachedActive;
        [NonSerialized] internal PhysicsShape cached;
        [NonSerialized] internal Rigidbody cachedBody;

        internal virtual PhysicsShape WorldShape() { var p = transform.position; return PhysicsShape.Capsule(p, p, 0); }
        internal void Changed() => cachedEpoch = -1;
        internal void Refresh()
        {
            int epoch = Physics.Epoch;
            if (cachedEpoch == epoch) return;
            cached = WorldShape();
            cachedBody = Physics.BodyOf(transform);
            cachedScene = Physics.SceneOf(gameObject);
            cachedActive = gameObject.activeInHierarchy;
            cachedEpoch = epoch;
        }

        // World position, rotation and (lossy) scale in one walk up the hierarchy.
        internal static void Pose(Transform t, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            var parent = t.parentValue;
            if (parent is null) { position = t.localPosition; rotation = t.localRotation; scale = t.localScale; return; }
            Pose(parent, out var p, out var r, out var s);
            position = p + r * Vector3.Scale(s, t.localPosition);
            rotation = r * t.localRotation;
            scale = Vector3.Scale(s, t.localScale);
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        void OnEnable() => Physics.Enlist(this);
        void OnDisable() => Physics.Delist(this);
        void OnDestroy() => Physics.Forget(this);
    }

    public class BoxCollider : Collider
    {
        Vector3 centerValue, sizeValue = Vector3.one;
        public Vector3 center { get => centerValue; set { centerValue = value; Changed(); } }
        public Vector3 size { get => sizeValue; set { sizeValue = value; Changed(); } }

        internal override PhysicsShape WorldShape()
        {
            Pose(transform, out var p, out var r, out var s);
            var half = new Vector3(Math.Abs(sizeValue.x * s.x), Math.Abs(sizeValue.y * s.y), Math.Abs(sizeValue.z * s.z)) * .5f;
            return PhysicsShape.Box(p + r * Vector3.Scale(s, centerValue), r, half);
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 centerValue;
        float radiusValue = .5f;
        public Vector3 center { get => centerValue; set { centerValue = value; Changed(); } }
        public float radius { get => radiusValue; set { radiusValue = value; Changed(); } }

        internal override PhysicsShape WorldShape()
        {
            Pose(transform, out var p, out var r, out var s);
            var c = p + r * Vector3.Scale(s, centerValue);
            return PhysicsShape.Capsule(c, c, Math.Abs(radiusValue) * Math.Max(MaxAbs(s.x, s.y), Math.Abs(s.z)));
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 centerValue;
        float radiusValue = .5f, heightValue = 2f;
        int directionValue = 1;
        public Vector3 center { get => centerValue; set { centerValue = value; Changed(); } }
        public float radius { get => radiusValue; set { radiusValue = value; Changed(); } }
        public float height { get => heightValue; set { heightValue = value; Changed(); } }
        // The capsule's axis in the object's frame: 0 = x, 1 = y, 2 = z.
        public int direction { get => directionValue; set { directionValue = value; Changed(); } }

        internal override PhysicsShape WorldShape()
        {
            Pose(transform, out var p, out var rotation, out var s);
            Vector3 axis; float along, across;
            switch (directionValue)
            {
                case 0: axis = Vector3.right; along = Math.Abs(s.x); across = MaxAbs(s.y, s.z); break;
                case 2: axis = Vector3.forward; along = Math.Abs(s.z); across = MaxAbs(s.x, s.y); break;
                default: axis = Vector3.up; along = Math.Abs(s.y); across = MaxAbs(s.x, s.z); break;
            }
            float r = Math.Abs(radiusValue) * across;
            float half = Math.Max(0, Math.Abs(heightValue) * along * .5f - r);
            var c = p + rotation * Vector3.Scale(s, centerValue);
            var a = rotation * axis * half;
            return PhysicsShape.Capsule(c - a, c + a, r);
        }
    }

    // An upright capsule moved by Move: it slides along walls, stops under ceilings and stands on what is below it.
    public class CharacterController : Collider
    {
        Vector3 centerValue;
        float radiusValue = .5f, heightValue = 2f;
        public Vector3 center { get => centerValue; set { centerValue = value; Changed(); } }
        public float radius { get => radiusValue; set { radiusValue = value; Changed(); } }
        public float height { get => heightValue; set { heightValue = value; Changed(); } }
        public float stepOffset { get; set; } = .3f;
        public float slopeLimit { get; set; } = 45f;
        [NonSerialized] bool grounded;
        public bool isGrounded => grounded;

        internal override PhysicsShape WorldShape()
        {
            Pose(transform, out var p, out var rotation, out var s);
            float r = Math.Abs(radiusValue) * MaxAbs(s.x, s.z);
            float half = Math.Max(0, Math.Abs(heightValue * s.y) * .5f - r);
            var c = p + rotation * Vector3.Scale(s, centerValue);
            return PhysicsShape.Capsule(c - Vector3.up * half, c + Vector3.up * half, r);
        }

        /// <summary>
        /// This stub's controller has no skinWidth, minMoveDistance, velocity or SimpleMove, all of
        /// which Unity's CharacterController provides.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            var flags = Physics.MoveCharacter(this, motion, out var offset);
            if (offset.sqrMagnitude > 0) transform.position += offset;
            Changed();
            grounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }
    }
}
