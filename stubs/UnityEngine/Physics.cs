// Stand-in for Unity's physics (raycasts, overlaps, ignore rules, character and rigidbody movement): plain geometry, only what the game calls.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        public Rigidbody rigidbody => hitCollider != null ? hitCollider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                var body = rigidbody;
                return body != null ? body.transform : hitCollider != null ? hitCollider.transform : null;
            }
        }
    }

    // A physics world: a scene's own when the scene keeps local physics, otherwise the default one (handle 0).
    public struct PhysicsScene
    {
        internal int handle;
        public bool Simulate(float step) { Physics.Step(handle, step); return true; }
    }

    public static class PhysicsSceneExtensions
    {
        public static PhysicsScene GetPhysicsScene(this Scene scene) => new PhysicsScene { handle = Physics.IsLocal(scene.handle) ? scene.handle : 0 };
    }

    public static class Physics
    {
        // Gap kept between a moved shape and what stops it.
        const float Skin = .005f;
        static readonly Vector3 DefaultGravity = new Vector3(0, -9.81f, 0);
        public static Vector3 gravity { get; set; } = DefaultGravity;

        static readonly List<Collider> colliders = new();
        static readonly List<Rigidbody> bodies = new();
        static readonly uint[] ignoredLayers = new uint[32];
        static readonly Dictionary<int, HashSet<int>> ignoredPairs = new();
        static int epoch, epochFrame = -1, stepMark;

        static Physics() => PlayerLoop.Resetting += Reset;

        static void Reset()
        {
            gravity = DefaultGravity;
            foreach (var c in colliders) c.slot = -1;
            foreach (var b in bodies) b.listed = false;
            colliders.Clear(); bodies.Clear(); ignoredPairs.Clear();
            Array.Clear(ignoredLayers);
            epoch++;
        }

        // World shapes are read again from the transforms after each physics step, SyncTransforms call and frame.
        internal static int Epoch
        {
            get
            {
                if (Time.frameCount != epochFrame) { epochFrame = Time.frameCount; epoch++; }
                return epoch;
            }
        }
        public static void SyncTransforms() => epoch++;

        internal static void Enlist(Collider c)
        {
            if (c.slot >= 0) return;
            c.slot = colliders.Count;
            colliders.Add(c);
            c.Changed();
        }

        internal static void Delist(Collider c)
        {
            int i = c.slot;
            if (i < 0) return;
            var last = colliders[colliders.Count - 1];
            colliders[i] = last;
            last.slot = i;
            colliders.RemoveAt(colliders.Count - 1);
            c.slot = -1;
        }

        internal static void Forget(Collider c)
        {
            Delist(c);
            int id = c.GetInstanceID();
            if (ignoredPairs.Remove(id, out var partners))
                foreach (var p in partners) if (ignoredPairs.TryGetValue(p, out var back)) back.Remove(id);
        }

        internal static void Enlist(Rigidbody b) { if (!b.listed) { b.listed = true; bodies.Add(b); } }
        internal static void Delist(Rigidbody b) { if (b.listed) { b.listed = false; bodies.Remove(b); } }

        internal static Rigidbody BodyOf(Transform t)
        {
            for (; t is not null; t = t.parentValue)
                foreach (var c in t.gameObject.components)
                    if (c is Rigidbody body && !body.destroyed) return body;
            return null;
        }

        // Scenes made by CreateScene (the game makes them only with local physics) keep their own physics world.
        internal static bool IsLocal(int handle) => handle != PlayerLoop.ActiveSceneHandle && SceneManager.Names.ContainsKey(handle);
        internal static int SceneOf(GameObject go)
        {
            int handle = go.transform.root.gameObject.sceneHandle;
            return IsLocal(handle) ? handle : 0;
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) { ignoredLayers[layer1] |= 1u << layer2; ignoredLayers[layer2] |= 1u << layer1; }
            else { ignoredLayers[layer1] &= ~(1u << layer2); ignoredLayers[layer2] &= ~(1u << layer1); }
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (ignoredLayers[layer1] & (1u << layer2)) != 0;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            int a = collider1.GetInstanceID(), b = collider2.GetInstanceID();
            if (ignore) { Partners(a).Add(b); Partners(b).Add(a); }
            else
            {
                if (ignoredPairs.TryGetValue(a, out var pa)) pa.Remove(b);
                if (ignoredPairs.TryGetValue(b, out var pb)) pb.Remove(a);
            }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            ignoredPairs.TryGetValue(collider1.GetInstanceID(), out var partners) && partners.Contains(collider2.GetInstanceID());
        static HashSet<int> Partners(int id) => ignoredPairs.TryGetValue(id, out var set) ? set : ignoredPairs[id] = new HashSet<int>();

        // Whether `other` stops `mover`: solid, enabled, and no ignore rule or excluded layer between them.
        static bool Collides(Collider mover, Collider other)
        {
            if (ReferenceEquals(mover, other) || other.isTrigger || !other.enabled) return false;
            int a = mover.gameObject.layer, b = other.gameObject.layer;
            if (GetIgnoreLayerCollision(a, b) || (mover.excludeLayers & (1 << b)) != 0 || (other.excludeLayers & (1 << a)) != 0) return false;
            if (other.cachedBody is { } body && !body.detectCollisions) return false;
            return !GetIgnoreCollision(mover, other);
        }

        // Queries (default physics world; UseGlobal hits triggers, as Unity's default queriesHitTriggers).

        static bool Queried(Collider c, int layerMask, QueryTriggerInteraction query) =>
            c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        // Colliders the sphere already overlaps at its start are reported with distance 0 and point zero.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            Overlap(PhysicsShape.Capsule(point0, point1, Math.Abs(radius)), layerMask, queryTriggerInteraction, null, found);
            return found.ToArray();
        }
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(PhysicsShape.Capsule(point0, point1, Math.Abs(radius)), layerMask, queryTriggerInteraction, results, null);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(PhysicsShape.Box(center, orientation, new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z))), layerMask, queryTriggerInteraction, results, null);

        static int Overlap(PhysicsShape probe, int layerMask, QueryTriggerInteraction query, Collider[] results, List<Collider> found)
        {
            int count = 0;
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                if (!Queried(c, layerMask, query)) continue;
                c.Refresh();
                if (!c.cachedActive || c.cachedScene != 0 || !c.cached.Touches(probe.Min, probe.Max) || PhysicsGeometry.Depth(probe, c.cached, out _) <= 0) continue;
                if (results != null)
                {
                    if (count == results.Length) break;
                    results[count] = c;
                }
                else found.Add(c);
                count++;
            }
            return count;
        }

        static readonly List<RaycastHit> hits = new();

        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query, bool reportOverlaps)
        {
            hits.Clear();
            float length = direction.magnitude;
            if (!(length > 1e-9f) || !(maxDistance >= 0)) return hits;
            radius = Math.Abs(radius);
            var d = direction / length;
            // The probe's bounds end 100000 units along the ray even when maxDistance is larger,
            // so colliders lying wholly beyond that are culled, where Unity casts over the full
            // distance given.
            var end = origin + d * Math.Min(maxDistance, 1e5f);
            var r = new Vector3(radius, radius, radius);
            Vector3 min = new Vector3(Math.Min(origin.x, end.x), Math.Min(origin.y, end.y), Math.Min(origin.z, end.z)) - r;
            Vector3 max = new Vector3(Math.Max(origin.x, end.x), Math.Max(origin.y, end.y), Math.Max(origin.z, end.z)) + r;
            var sphere = PhysicsShape.Capsule(origin, origin, radius);
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                if (!Queried(c, layerMask, query)) continue;
                c.Refresh();
                if (!c.cachedActive || c.cachedScene != 0 || !c.cached.Touches(min, max)) continue;
                if (radius > 0 && PhysicsGeometry.Depth(sphere, c.cached, out _) > 0)
                {
                    if (reportOverlaps) hits.Add(new RaycastHit { hitCollider = c, normal = -d });
                    continue;
                }
                if (PhysicsGeometry.Cast(c.cached, origin, d, radius, out float t, out var point, out var normal) && t <= maxDistance)
                    hits.Add(new RaycastHit { hitCollider = c, point = point, normal = normal, distance = t });
            }
            return hits;
        }

        static bool Nearest(List<RaycastHit> found, out RaycastHit hit)
        {
            hit = default;
            if (found.Count == 0) return false;
            hit = found[0];
            foreach (var h in found) if (h.distance < hit.distance) hit = h;
            return true;
        }

        // Movement: the moving shapes, the solid shapes near them, which pairs touch and how deep each pair began.

        static readonly List<PhysicsShape> movers = new(), obstacles = new(), unturned = new();
        static readonly List<Collider> moverColliders = new();
        static bool[] pairs = new bool[256];
        static float[] startDepths = new float[256];
        static float stepLength;
        static int touched;

        static void Gather(Vector3 min, Vector3 max, int scene, Func<Collider, bool> skip)
        {
            obstacles.Clear();
            int m = movers.Count;
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                if (!c.enabled || c.isTrigger) continue;
                c.Refresh();
                if (!c.cachedActive || c.cachedScene != scene || !c.cached.Touches(min, max) || skip(c)) continue;
                int o = obstacles.Count;
                if (pairs.Length < (o + 1) * m) { Array.Resize(ref pairs, (o + 1) * m * 2); Array.Resize(ref startDepths, pairs.Length); }
                bool any = false;
                for (int j = 0; j < m; j++) any |= pairs[o * m + j] = Collides(moverColliders[j], c);
                if (any) obstacles.Add(c.cached);
            }
            // Steps no longer than the thinnest mover, so nothing is passed through between two checks.
            stepLength = float.MaxValue;
            foreach (var s in movers)
                stepLength = Math.Min(stepLength, s.IsBox ? Math.Min(s.Half.x, Math.Min(s.Half.y, s.Half.z)) : s.Radius);
            stepLength = Math.Max(stepLength, .005f);
        }

        static float PairDepth(int o, int j, Vector3 offset, out Vector3 normal) =>
            PhysicsGeometry.Depth(movers[j].Moved(offset), obstacles[o], out normal) + Skin;

        static void StartAt(Vector3 offset)
        {
            int m = movers.Count;
            for (int o = 0; o < obstacles.Count; o++)
                for (int j = 0; j < m; j++)
                    if (pairs[o * m + j]) startDepths[o * m + j] = Math.Max(0, PairDepth(o, j, offset, out _));
        }

        // The first pair sunk deeper at `offset` than it began, or -1.
        static int Blocked(Vector3 offset)
        {
            int m = movers.Count;
            var skin = new Vector3(Skin, Skin, Skin);
            for (int o = 0; o < obstacles.Count; o++)
                for (int j = 0; j < m; j++)
                {
                    int k = o * m + j;
                    if (!pairs[k]) continue;
                    var mover = movers[j];
                    if (!obstacles[o].Touches(mover.Min + offset - skin, mover.Max + offset + skin)) continue;
                    if (PairDepth(o, j, offset, out _) > startDepths[k] + 1e-5f) return k;
                }
            return -1;
        }

        // The fraction of `motion` the movers travel from `offset` before they touch an obstacle, and its normal there.
        static float Sweep(Vector3 offset, Vector3 motion, out Vector3 normal)
        {
            normal = Vector3.zero;
            float length = motion.magnitude;
            if (length < 1e-7f || obstacles.Count == 0) return 1;
            StartAt(offset);
            int steps = Math.Clamp((int)Math.Ceiling(length / stepLength), 1, 256);
            float free = 0;
            for (int k = 1; k <= steps; k++)
            {
                float f = (float)k / steps;
                int pair = Blocked(offset + motion * f);
                if (pair < 0) { free = f; continue; }
                float lo = free, hi = f;
                for (int i = 0; i < 14; i++)
                {
                    float mid = (lo + hi) * .5f;
                    int p = Blocked(offset + motion * mid);
                    if (p < 0) lo = mid;
                    else { hi = mid; pair = p; }
                }
                int m = movers.Count;
                touched = pair / m;
                PairDepth(touched, pair % m, offset + motion * hi, out normal);
                return lo;
            }
            return 1;
        }

        // Pushes the movers out of what they have sunk into, by at most `limit` per push (Unity's overlap recovery).
        static Vector3 Recover(Vector3 offset, float limit)
        {
            int m = movers.Count;
            for (int pass = 0; pass < 2; pass++)
                for (int o = 0; o < obstacles.Count; o++)
                    for (int j = 0; j < m; j++)
                    {
                        if (!pairs[o * m + j]) continue;
                        float depth = PhysicsGeometry.Depth(movers[j].Moved(offset), obstacles[o], out var n);
                        if (depth > 1e-4f) offset += n * Math.Min(depth + Skin, limit);
                    }
            return offset;
        }

        // Sideways motion that slides along walls; walkable slopes (up to cosLimit) are climbed.
        static Vector3 Slide(Vector3 offset, Vector3 motion, float cosLimit, ref CollisionFlags flags)
        {
            for (int i = 0; i < 4 && motion.sqrMagnitude > 1e-12f; i++)
            {
                float f = Sweep(offset, motion, out var n);
                offset += motion * f;
                if (f >= 1) break;
                motion *= 1 - f;
                if (n.y <= cosLimit)
                {
                    flags |= n.y < -.5f ? CollisionFlags.Above : CollisionFlags.Sides;
                    n.y = 0;
                    if (n.sqrMagnitude < 1e-8f) break;
                    n = n.normalized;
                }
                motion -= n * Vector3.Dot(motion, n);
            }
            return offset;
        }

        static float Flat(Vector3 v) => v.x * v.x + v.z * v.z;

        // Whether the obstacle last touched is ground to stand on: a slope up to the limit, or a box's top even at its edge.
        static bool Walkable(Vector3 offset, Vector3 normal, float cosLimit)
        {
            var s = obstacles[touched];
            if (!s.IsBox) return normal.y > cosLimit;
            var foot = movers[0].Moved(offset);
            return s.UpmostFace(s.ClosestPoint(foot.A.y < foot.B.y ? foot.A : foot.B), normal).y > cosLimit;
        }

        /// <summary>
        /// Unlike Unity's CharacterController.Move, this keeps the fixed 0.005 gap instead of the
        /// controller's skinWidth and has no minMoveDistance, so even the smallest nonzero motion
        /// is applied.
        /// </summary>
        internal static CollisionFlags MoveCharacter(CharacterController controller, Vector3 motion, out Vector3 offset)
        {
            var shape = controller.WorldShape();
            movers.Clear(); moverColliders.Clear();
            movers.Add(shape); moverColliders.Add(controller);
            float step = Math.Max(0, controller.stepOffset), cosLimit = Mathf.Cos(Mathf.Clamp(controller.slopeLimit, 0, 90) * Mathf.Deg2Rad);
            float margin = step + shape.Radius + Skin * 4;
            var reach = new Vector3(Math.Abs(motion.x) + margin, Math.Abs(motion.y) + margin, Math.Abs(motion.z) + margin);
            var root = controller.transform;
            // Its own object and children never stop it.
            Gather(shape.Min - reach, shape.Max + reach, SceneOf(controller.gameObject), c => c.transform.IsChildOf(root));
            offset = Recover(Vector3.zero, Math.Max(shape.Radius, .05f));
            var flags = CollisionFlags.None;
            var side = new Vector3(motion.x, 0, motion.z);
            if (side.sqrMagnitude > 0)
            {
                var sideFlags = CollisionFlags.None;
                var slid = Slide(offset, side, cosLimit, ref sideFlags);
                if ((sideFlags & CollisionFlags.Sides) != 0 && step > 0 && motion.y <= 0)
                {
                    // Over a low ledge: up by the step offset, across, then down onto it.
                    var lifted = offset + Vector3.up * (step * Sweep(offset, Vector3.up * step, out _));
                    var stepFlags = CollisionFlags.None;
                    var across = Slide(lifted, side, cosLimit, ref stepFlags);
                    float rise = across.y - offset.y;
                    if (rise > 1e-4f)
                    {
                        float down = Sweep(across, Vector3.down * rise, out var ground);
                        var landed = across + Vector3.down * (rise * down);
                        if (down < 1 && Walkable(landed, ground, cosLimit) && Flat(landed - offset) > Flat(slid - offset) + 1e-6f)
                        {
                            slid = landed;
                            sideFlags = stepFlags | CollisionFlags.Below;
                        }
                    }
                }
                offset = slid;
                flags |= sideFlags;
            }
            if (motion.y != 0)
            {
                var vertical = new Vector3(0, motion.y, 0);
                float f = Sweep(offset, vertical, out _);
                offset += vertical * f;
                if (f < 1) flags |= motion.y < 0 ? CollisionFlags.Below : CollisionFlags.Above;
            }
            return flags;
        }

        // Rigidbodies: the default world steps after each FixedUpdate; a local one when its scene's Simulate is called.

        internal static void AutoSimulate(float dt) => Step(0, dt);

        static readonly List<Rigidbody> stepping = new();
        static Vector3[] positions = new Vector3[16];
        static Quaternion[] rotations = new Quaternion[16];

        internal static void Step(int scene, float dt)
        {
            epoch++;
            stepping.Clear();
            stepMark++;
            foreach (var b in bodies)
                if (!b.destroyed && !b.isKinematic && b.gameObject.activeInHierarchy && SceneOf(b.gameObject) == scene) { stepping.Add(b); b.mark = stepMark; b.parts.Clear(); }
            if (stepping.Count == 0 || dt <= 0) return;
            for (int i = 0; i < colliders.Count; i++)
            {
                var c = colliders[i];
                if (!c.enabled || c.isTrigger) continue;
                c.Refresh();
                if (c.cachedActive && c.cachedBody is { } b && b.mark == stepMark) b.parts.Add(c);
            }
            stepping.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            if (positions.Length < stepping.Count) { positions = new Vector3[stepping.Count * 2]; rotations = new Quaternion[positions.Length]; }
            for (int i = 0; i < stepping.Count; i++) { positions[i] = stepping[i].transform.position; rotations[i] = stepping[i].transform.rotation; }
            for (int i = 0; i < stepping.Count; i++) Advance(stepping[i], dt, scene, ref positions[i], ref rotations[i]);
            // Parents first, so each body ends at its own pose whatever its parent body did.
            for (int i = 0; i < stepping.Count; i++)
            {
                var t = stepping[i].transform;
                if ((t.position - positions[i]).sqrMagnitude > 1e-12f || Math.Abs(Quaternion.Dot(t.rotation, rotations[i])) < 1 - 1e-7f)
                    t.SetPositionAndRotation(positions[i], rotations[i]);
            }
            epoch++;
        }

        static int Depth(Transform t) { int d = 0; for (; t.parentValue is not null; t = t.parentValue) d++; return d; }

        // A body come to rest lies down as toppling would leave it: a box on the face it leans to, a capsule along the ground.
        static void Settle(Vector3 up, Vector3 offset, int scene, Func<Collider, bool> own, ref Vector3 position, ref Quaternion rotation)
        {
            int main = 0;
            for (int j = 0; j < movers.Count; j++)
            {
                movers[j] = movers[j].Moved(offset);
                if (movers[j].Volume > movers[main].Volume) main = j;
            }
            var s = movers[main];
            Vector3 from, to;
            if (s.IsBox)
            {
                var d = s.LocalDirection(-up);
                float rx = Math.Abs(d.x) / Math.Max(s.Half.x, 1e-6f), ry = Math.Abs(d.y) / Math.Max(s.Half.y, 1e-6f), rz = Math.Abs(d.z) / Math.Max(s.Half.z, 1e-6f);
                from = rx >= ry && rx >= rz ? s.X * Math.Sign(d.x) : ry >= rz ? s.Y * Math.Sign(d.y) : s.Z * Math.Sign(d.z);
                to = -up;
            }
            else if ((s.B - s.A).sqrMagnitude > 1e-8f)
            {
                from = (s.B - s.A).normalized;
                to = from - up * Vector3.Dot(from, up);
                if (to.sqrMagnitude < 1e-6f) to = Vector3.Cross(up, Math.Abs(up.x) < .9f ? Vector3.right : Vector3.forward);
                to = to.normalized;
            }
            else return;
            var turn = Quaternion.FromToRotation(from, to);
            if (Math.Abs(turn.w) > .99999f) return;
            Vector3 pivot = Vector3.zero, min = s.Min, max = s.Max;
            float total = 0;
            foreach (var m in movers)
            {
                float volume = Math.Max(m.Volume, 1e-9f);
                pivot += m.Center * volume; total += volume;
                min = new Vector3(Math.Min(min.x, m.Min.x), Math.Min(min.y, m.Min.y), Math.Min(min.z, m.Min.z));
                max = new Vector3(Math.Max(max.x, m.Max.x), Math.Max(max.y, m.Max.y), Math.Max(max.z, m.Max.z));
            }
            pivot /= total;
            float size = (max - min).magnitude;
            var reach = new Vector3(size, size, size);
            Gather(min - reach, max + reach, scene, own);
            unturned.Clear(); unturned.AddRange(movers);
            for (int j = 0; j < movers.Count; j++) movers[j] = movers[j].Turned(turn, pivot);
            // Up clear of the ground, then down onto it again; kept as it landed if that fails or leaves it sunk in something.
            float lift = size * Sweep(Vector3.zero, up * size, out _);
            float fall = Sweep(up * lift, -up * (lift + size), out _);
            var rest = up * (lift - (lift + size) * fall);
            bool sunk = false;
            int count = movers.Count;
            for (int o = 0; o < obstacles.Count && !sunk; o++)
                for (int j = 0; j < count && !sunk; j++)
                    sunk = pairs[o * count + j] && PhysicsGeometry.Depth(movers[j].Moved(rest), obstacles[o], out _) > .02f;
            if (fall >= 1 || sunk) { movers.Clear(); movers.AddRange(unturned); return; }
            rotation = turn * rotation;
            position = pivot + turn * (position - pivot) + rest;
        }

        /// <summary>
        /// Far simpler than Unity's solver: mass, friction, bounciness and contact forces play no
        /// part, bodies never push one another, and on a hit only the velocity into the surface is
        /// removed. A turn that would sink the body into something is dropped and its angular
        /// velocity zeroed, where Unity would collide and respond.
        /// </summary>
        static void Advance(Rigidbody body, float dt, int scene, ref Vector3 position, ref Quaternion rotation)
        {
            movers.Clear(); moverColliders.Clear();
            if (body.detectCollisions)
                foreach (var c in body.parts) { movers.Add(c.cached); moverColliders.Add(c); }
            var g = body.useGravity ? gravity : Vector3.zero;
            var up = gravity.sqrMagnitude > 1e-12f ? -gravity.normalized : Vector3.up;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int j = 0; j < movers.Count; j++)
            {
                var s = movers[j];
                if (j == 0) { min = s.Min; max = s.Max; }
                else
                {
                    min = new Vector3(Math.Min(min.x, s.Min.x), Math.Min(min.y, s.Min.y), Math.Min(min.z, s.Min.z));
                    max = new Vector3(Math.Max(max.x, s.Max.x), Math.Max(max.y, s.Max.y), Math.Max(max.z, s.Max.z));
                }
            }
            Func<Collider, bool> own = c => ReferenceEquals(c.cachedBody, body);
            if (body.sleeping)
            {
                // A sleeping body wakes when what it rests on goes away.
                if (g.sqrMagnitude == 0 || movers.Count == 0) return;
                var near = new Vector3(Skin * 4, Skin * 4, Skin * 4);
                Gather(min - near, max + near, scene, own);
                if (Sweep(Vector3.zero, -up * (Skin * 2), out _) < 1) return;
                body.sleeping = false;
            }
            var v = (body.velocityValue + g * dt) * (1f / (1f + dt * Math.Max(0, body.linearDamping)));
            var w = body.angularValue * (1f / (1f + dt * Math.Max(0, body.angularDamping)));
            float wMax = Math.Max(0, body.maxAngularVelocity);
            if (w.sqrMagnitude > wMax * wMax) w = w.normalized * wMax;
            var turn = w.sqrMagnitude > 1e-12f ? Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) : Quaternion.identity;
            if (movers.Count == 0)
            {
                position += v * dt;
                rotation = turn * rotation;
            }
            else
            {
                var motion = v * dt;
                float spin = (max - min).magnitude * w.magnitude * dt;
                float extra = spin + Skin * 4;
                var reach = new Vector3(Math.Abs(motion.x) + extra, Math.Abs(motion.y) + extra, Math.Abs(motion.z) + extra);
                Gather(min - reach, max + reach, scene, own);
                if (w.sqrMagnitude > 1e-12f)
                {
                    // Turn about the centre of mass, unless that would sink it into something.
                    Vector3 pivot = Vector3.zero; float total = 0;
                    foreach (var s in movers) { float volume = Math.Max(s.Volume, 1e-9f); pivot += s.Center * volume; total += volume; }
                    pivot /= total;
                    StartAt(Vector3.zero);
                    unturned.Clear(); unturned.AddRange(movers);
                    for (int j = 0; j < movers.Count; j++) movers[j] = movers[j].Turned(turn, pivot);
                    if (Blocked(Vector3.zero) >= 0)
                    {
                        movers.Clear(); movers.AddRange(unturned);
                        w = Vector3.zero;
                    }
                    else
                    {
                        rotation = turn * rotation;
                        position = pivot + turn * (position - pivot);
                    }
                }
                var offset = Vector3.zero;
                bool rests = false;
                for (int i = 0; i < 3 && motion.sqrMagnitude > 1e-14f; i++)
                {
                    float f = Sweep(offset, motion, out var n);
                    offset += motion * f;
                    if (f >= 1) break;
                    // Any contact whose normal lies within 60 degrees of up ends the move, and the
                    // body settles and sleeps at once with zero velocity. A body therefore never
                    // bounces, and on a 45 degree slope (normal dot up about 0.71) it stops where
                    // a Unity body could slide.
                    if (g.sqrMagnitude > 0 && Vector3.Dot(n, up) > .5f) { rests = true; break; }
                    float into = Vector3.Dot(v, n);
                    if (into < 0) v -= n * into;
                    motion *= 1 - f;
                    motion -= n * Vector3.Dot(motion, n);
                }
                position += offset;
                if (rests)
                {
                    Settle(up, offset, scene, own, ref position, ref rotation);
                    body.sleeping = true;
                    v = w = Vector3.zero;
                }
            }
            // Only a gravity-free body falls asleep by slowing down, below a fixed squared speed
            // of 1e-4, where Unity compares each body's kinetic energy per unit mass with its
            // sleepThreshold.
            if (g.sqrMagnitude == 0 && v.sqrMagnitude < 1e-4f && w.sqrMagnitude < 1e-4f) { body.sleeping = true; v = w = Vector3.zero; }
            float length = (float)Math.Sqrt(Quaternion.Dot(rotation, rotation));
            if (length > 1e-6f) rotation = new Quaternion(rotation.x / length, rotation.y / length, rotation.z / length, rotation.w / length);
            body.velocityValue = v;
            body.angularValue = w;
        }
    }
}
