// Stand-in for Unity's physics: the plain geometry (oriented boxes, spheres, capsules) behind colliders, queries and movement.
using System;

namespace UnityEngine
{
    // A collider placed in the world: an oriented box, or a capsule from A to B (a sphere has A == B).
    internal struct PhysicsShape
    {
        internal bool IsBox;
        internal Vector3 Center, Half, X, Y, Z, A, B, Min, Max;
        internal float Radius;

        internal static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            var s = new PhysicsShape { IsBox = true, Center = center, Half = half, X = rotation * Vector3.right, Y = rotation * Vector3.up, Z = rotation * Vector3.forward };
            s.Bound();
            return s;
        }

        internal static PhysicsShape Capsule(Vector3 a, Vector3 b, float radius)
        {
            var s = new PhysicsShape { A = a, B = b, Center = (a + b) * .5f, Radius = radius };
            s.Bound();
            return s;
        }

        void Bound()
        {
            if (IsBox)
            {
                var e = Abs(X) * Half.x + Abs(Y) * Half.y + Abs(Z) * Half.z;
                Min = Center - e; Max = Center + e;
            }
            else
            {
                var r = new Vector3(Radius, Radius, Radius);
                Min = new Vector3(Math.Min(A.x, B.x), Math.Min(A.y, B.y), Math.Min(A.z, B.z)) - r;
                Max = new Vector3(Math.Max(A.x, B.x), Math.Max(A.y, B.y), Math.Max(A.z, B.z)) + r;
            }
        }

        internal PhysicsShape Moved(Vector3 offset)
        {
            var s = this;
            s.Center += offset; s.A += offset; s.B += offset; s.Min += offset; s.Max += offset;
            return s;
        }

        // Turned by `turn` about `pivot`.
        internal PhysicsShape Turned(Quaternion turn, Vector3 pivot)
        {
            var s = this;
            s.Center = pivot + turn * (Center - pivot);
            s.A = pivot + turn * (A - pivot); s.B = pivot + turn * (B - pivot);
            s.X = turn * X; s.Y = turn * Y; s.Z = turn * Z;
            s.Bound();
            return s;
        }

        internal float Volume => IsBox ? 8f * Half.x * Half.y * Half.z
            : Mathf.PI * Radius * Radius * ((A - B).magnitude + Radius * 4f / 3f);

        internal bool Touches(Vector3 min, Vector3 max) =>
            Min.x <= max.x && Max.x >= min.x && Min.y <= max.y && Max.y >= min.y && Min.z <= max.z && Max.z >= min.z;

        internal Bounds Bounds { get { var b = new Bounds(); b.SetMinMax(Min, Max); return b; } }

        internal Vector3 Local(Vector3 p) { var d = p - Center; return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z)); }
        internal Vector3 LocalDirection(Vector3 d) => new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
        internal Vector3 World(Vector3 l) => Center + X * l.x + Y * l.y + Z * l.z;
        internal Vector3 WorldDirection(Vector3 l) => X * l.x + Y * l.y + Z * l.z;

        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        // The point of the shape nearest to p (p itself when inside).
        internal Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox)
            {
                var q = Local(p);
                return World(new Vector3(Mathf.Clamp(q.x, -Half.x, Half.x), Mathf.Clamp(q.y, -Half.y, Half.y), Mathf.Clamp(q.z, -Half.z, Half.z)));
            }
            var c = PhysicsGeometry.OnSegment(A, B, p);
            var d = p - c;
            float m = d.magnitude;
            return m <= Radius ? p : c + d * (Radius / m);
        }

        // Signed distance from p to the surface (negative inside), with the outward direction there.
        internal float Distance(Vector3 p, out Vector3 normal)
        {
            if (!IsBox)
            {
                var d = p - PhysicsGeometry.OnSegment(A, B, p);
                float m = d.magnitude;
                normal = m > 1e-6f ? d / m : Vector3.up;
                return m - Radius;
            }
            var q = Local(p);
            float dx = Math.Abs(q.x) - Half.x, dy = Math.Abs(q.y) - Half.y, dz = Math.Abs(q.z) - Half.z;
            if (dx > 0 || dy > 0 || dz > 0)
            {
                var o = new Vector3(Math.Max(dx, 0) * Sign(q.x), Math.Max(dy, 0) * Sign(q.y), Math.Max(dz, 0) * Sign(q.z));
                float m = o.magnitude;
                normal = WorldDirection(o / m);
                return m;
            }
            if (dx >= dy && dx >= dz) { normal = X * Sign(q.x); return dx; }
            if (dy >= dz) { normal = Y * Sign(q.y); return dy; }
            normal = Z * Sign(q.z); return dz;
        }

        // Of the box's faces through p (a point on its surface), the normal facing most upward; `fallback` if none.
        internal Vector3 UpmostFace(Vector3 p, Vector3 fallback)
        {
            var q = Local(p);
            var best = fallback;
            if (Math.Abs(q.x) >= Half.x - 2e-3f && X.y * Sign(q.x) > best.y) best = X * Sign(q.x);
            if (Math.Abs(q.y) >= Half.y - 2e-3f && Y.y * Sign(q.y) > best.y) best = Y * Sign(q.y);
            if (Math.Abs(q.z) >= Half.z - 2e-3f && Z.y * Sign(q.z) > best.y) best = Z * Sign(q.z);
            return best;
        }

        static float Sign(float v) => v < 0 ? -1f : 1f;
    }

    internal static class PhysicsGeometry
    {
        static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 With(Vector3 v, int i, float value) { if (i == 0) v.x = value; else if (i == 1) v.y = value; else v.z = value; return v; }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float length2 = Vector3.Dot(ab, ab);
            return length2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length2);
        }

        static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) { s = t = 0; }
            else if (a <= 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denominator = a * e - b * b;
                    s = denominator > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denominator) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        // Smallest signed distance from the segment a-b to the box (the box's distance is convex along a line).
        static float SegmentBox(in PhysicsShape box, Vector3 a, Vector3 b, out Vector3 normal)
        {
            var ab = b - a;
            if (ab.sqrMagnitude < 1e-12f) return box.Distance(a, out normal);
            const float ratio = 0.618034f;
            float lo = 0, hi = 1, x1 = hi - ratio, x2 = lo + ratio;
            float f1 = box.Distance(a + ab * x1, out _), f2 = box.Distance(a + ab * x2, out _);
            for (int i = 0; i < 32; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - ratio * (hi - lo); f1 = box.Distance(a + ab * x1, out _); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + ratio * (hi - lo); f2 = box.Distance(a + ab * x2, out _); }
            }
            float best = box.Distance(a + ab * ((lo + hi) * .5f), out normal);
            float da = box.Distance(a, out var na), db = box.Distance(b, out var nb);
            if (da < best) { best = da; normal = na; }
            if (db < best) { best = db; normal = nb; }
            return best;
        }

        // How deep a sinks into b (negative: the gap), and the direction that takes a out of b.
        internal static float Depth(in PhysicsShape a, in PhysicsShape b, out Vector3 normal)
        {
            if (!a.IsBox && !b.IsBox)
            {
                SegmentSegment(a.A, a.B, b.A, b.B, out var pa, out var pb);
                var d = pa - pb;
                float m = d.magnitude;
                normal = m > 1e-6f ? d / m : (a.Center - b.Center).sqrMagnitude > 1e-12f ? (a.Center - b.Center).normalized : Vector3.up;
                return a.Radius + b.Radius - m;
            }
            if (!a.IsBox) return a.Radius - SegmentBox(b, a.A, a.B, out normal);
            if (!b.IsBox)
            {
                float depth = b.Radius - SegmentBox(a, b.A, b.B, out var n);
                normal = -n;
                return depth;
            }
            return BoxBox(a, b, out normal);
        }

        // Separating axes: the least overlap over the 15 axes of two boxes (face axes win near-ties).
        static float BoxBox(in PhysicsShape a, in PhysicsShape b, out Vector3 normal)
        {
            var t = a.Center - b.Center;
            float best = float.MaxValue;
            normal = Vector3.up;
            for (int i = 0; i < 3; i++) Axis(a, b, t, Edge(a, i), 0, ref best, ref normal);
            for (int i = 0; i < 3; i++) Axis(a, b, t, Edge(b, i), 0, ref best, ref normal);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    var axis = Vector3.Cross(Edge(a, i), Edge(b, j));
                    float m = axis.magnitude;
                    if (m > 1e-3f) Axis(a, b, t, axis / m, 1e-4f, ref best, ref normal);
                }
            return Overlap(a, b, t, normal, out _);
        }

        static Vector3 Edge(in PhysicsShape s, int i) => i == 0 ? s.X : i == 1 ? s.Y : s.Z;

        static float Overlap(in PhysicsShape a, in PhysicsShape b, Vector3 t, Vector3 axis, out float along)
        {
            float ra = a.Half.x * Math.Abs(Vector3.Dot(a.X, axis)) + a.Half.y * Math.Abs(Vector3.Dot(a.Y, axis)) + a.Half.z * Math.Abs(Vector3.Dot(a.Z, axis));
            float rb = b.Half.x * Math.Abs(Vector3.Dot(b.X, axis)) + b.Half.y * Math.Abs(Vector3.Dot(b.Y, axis)) + b.Half.z * Math.Abs(Vector3.Dot(b.Z, axis));
            along = Vector3.Dot(t, axis);
            return ra + rb - Math.Abs(along);
        }

        static void Axis(in PhysicsShape a, in PhysicsShape b, Vector3 t, Vector3 axis, float bias, ref float best, ref Vector3 normal)
        {
            float overlap = Overlap(a, b, t, axis, out float along) + bias;
            if (overlap < best) { best = overlap; normal = along >= 0 ? axis : -axis; }
        }

        // Entry of a ray (unit direction) into the box with the given half extents in the box's frame; false when it
        // misses or starts inside.
        static bool RayLocalBox(Vector3 o, Vector3 d, Vector3 half, out float t, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1; float side = 0;
            t = 0; normal = default;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), hi = Get(half, i);
                if (Math.Abs(di) < 1e-9f) { if (Math.Abs(oi) > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > near) { near = t1; axis = i; side = s; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (axis < 0 || near < 0) return false;
            t = near;
            normal = With(Vector3.zero, axis, side);
            return true;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0;
            if (cc < 0) return false;
            float disc = b * b - cc;
            if (b > 0 || disc < 0) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0;
        }

        // Entry of a ray (unit direction) into a capsule; false when it misses or starts inside.
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = default;
            if ((o - OnSegment(a, b, o)).sqrMagnitude < r * r) return false;
            if (RaySphere(o, d, a, r, out float ta) && ta < t) t = ta;
            if (RaySphere(o, d, b, r, out float tb) && tb < t) t = tb;
            var ab = b - a;
            float length = ab.magnitude;
            if (length > 1e-6f)
            {
                var axis = ab / length;
                var ao = o - a;
                var dp = d - axis * Vector3.Dot(d, axis);
                var op = ao - axis * Vector3.Dot(ao, axis);
                float qa = Vector3.Dot(dp, dp), qb = 2 * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
                if (qa > 1e-12f)
                {
                    float disc = qb * qb - 4 * qa * qc;
                    if (disc >= 0)
                    {
                        float tc = (-qb - (float)Math.Sqrt(disc)) / (2 * qa);
                        float along = Vector3.Dot(ao + d * tc, axis);
                        if (tc >= 0 && along >= 0 && along <= length && tc < t) t = tc;
                    }
                }
            }
            if (float.IsPositiveInfinity(t)) return false;
            var hit = o + d * t;
            var n = hit - OnSegment(a, b, hit);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
            return true;
        }

        // A ray (radius 0) or a sphere (radius > 0) cast from o along the unit direction d: the distance travelled
        // to the first touch, the touching point on the shape and its normal. False when it misses or already overlaps.
        internal static bool Cast(in PhysicsShape s, Vector3 o, Vector3 d, float radius, out float t, out Vector3 point, out Vector3 normal)
        {
            point = default;
            if (!s.IsBox)
            {
                if (!RayCapsule(o, d, s.A, s.B, s.Radius + radius, out t, out normal)) return false;
                point = o + d * t - normal * radius;
                return true;
            }
            normal = default;
            var lo = s.Local(o);
            var ld = s.LocalDirection(d);
            if (radius <= 0)
            {
                if (!RayLocalBox(lo, ld, s.Half, out t, out var n)) return false;
                normal = s.WorldDirection(n);
                point = o + d * t;
                return true;
            }
            // The box grown by the sphere: three slabs, and twelve edges rounded into capsules.
            if (s.Distance(o, out _) < radius) { t = 0; return false; }
            t = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                var half = With(s.Half, i, Get(s.Half, i) + radius);
                if (RayLocalBox(lo, ld, half, out float ti, out _) && ti < t) t = ti;
            }
            var h = s.Half;
            for (int axis = 0; axis < 3; axis++)
                for (int corner = 0; corner < 4; corner++)
                {
                    int u = (axis + 1) % 3, v = (axis + 2) % 3;
                    var e = With(With(Vector3.zero, u, (corner & 1) == 0 ? -Get(h, u) : Get(h, u)), v, (corner & 2) == 0 ? -Get(h, v) : Get(h, v));
                    Vector3 e0 = With(e, axis, -Get(h, axis)), e1 = With(e, axis, Get(h, axis));
                    if (RayCapsule(lo, ld, e0, e1, radius, out float ti, out _) && ti < t) t = ti;
                }
            if (float.IsPositiveInfinity(t)) return false;
            var centre = o + d * t;
            point = s.ClosestPoint(centre);
            var away = centre - point;
            normal = away.sqrMagnitude > 1e-12f ? away.normalized : -d;
            return true;
        }
    }
}
