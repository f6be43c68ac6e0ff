// A plain stand-in for Unity's physics: every collider is its world box (axis-aligned), rays and
// shapes are tested against those boxes, and a CharacterController is a box that slides, steps
// up and lands against them. No rigid-body simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        Collider hit;
        internal RaycastHit(Collider c, Vector3 p, Vector3 n, float d) : this() { hit = c; point = p; normal = n; distance = d; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hit;
    }

    public class PhysicMaterial : Object { }

    public class Rigidbody : Component { }

    /// <summary>A world box: the plumbing every query and the controller work on.</summary>
    internal struct Box
    {
        public Vector3 Lo, Hi;
        public Box(Vector3 lo, Vector3 hi) { Lo = lo; Hi = hi; }
        public static float At(Vector3 v, int a) => a == 0 ? v.x : a == 1 ? v.y : v.z;
        public static Vector3 Add(Vector3 v, int a, float d) { if (a == 0) v.x += d; else if (a == 1) v.y += d; else v.z += d; return v; }
        public Vector3 Clamp(Vector3 p) =>
            new Vector3(Mathf.Clamp(p.x, Lo.x, Hi.x), Mathf.Clamp(p.y, Lo.y, Hi.y), Mathf.Clamp(p.z, Lo.z, Hi.z));
        public Box Grow(float r) => new Box(Lo - new Vector3(r, r, r), Hi + new Vector3(r, r, r));
        // Overlapping by more than eps on every axis (touching is not overlapping)
        public bool Overlaps(Box o, float eps)
        {
            for (int a = 0; a < 3; a++)
                if (At(Lo, a) >= At(o.Hi, a) - eps || At(Hi, a) <= At(o.Lo, a) + eps) return false;
            return true;
        }
        // Slabs: the distance along a unit ray to where it enters, and the axis of the face it
        // enters by. A ray starting inside does not hit (as Unity's).
        public bool Ray(Vector3 o, Vector3 d, float max, out float t, out int axis)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            t = 0f; axis = -1;
            for (int a = 0; a < 3; a++)
            {
                float oa = At(o, a), da = At(d, a), lo = At(Lo, a), hi = At(Hi, a);
                if (Math.Abs(da) < 1e-9f) { if (oa < lo || oa > hi) return false; continue; }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; axis = a; }
                if (t2 < far) far = t2;
            }
            if (axis < 0 || near > far || near < 0f || near > max) return false;
            t = near;
            return true;
        }
        public Bounds Bounds => new Bounds((Lo + Hi) * 0.5f, Hi - Lo);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        /// <summary>The world box; empty while switched off, as Unity's.</summary>
        public Bounds bounds => Live && World(out Box b) ? b.Bounds : default(Bounds);

        public Vector3 ClosestPoint(Vector3 position) => World(out Box b) ? b.Clamp(position) : position;

        internal bool Live => enabled && gameObject.activeInHierarchy;

        /// <summary>The box in the collider's own space; false when there is none.</summary>
        internal virtual bool Local(out Vector3 center, out Vector3 extents)
        {
            center = extents = new Vector3(0f, 0f, 0f);
            return false;
        }

        /// <summary>The world box: the bounds of the local box's eight corners through the transform
        /// (its centre, and each half-axis through the transform, summed by size on each world axis).</summary>
        internal virtual bool World(out Box box)
        {
            box = default(Box);
            if (!Local(out Vector3 c, out Vector3 e)) return false;
            Transform t = transform;
            Vector3 mid = t.TransformPoint(c), reach = new Vector3(0f, 0f, 0f);
            for (int a = 0; a < 3; a++)
            {
                Vector3 d = t.TransformPoint(Box.Add(c, a, Box.At(e, a))) - mid;
                reach += new Vector3(Math.Abs(d.x), Math.Abs(d.y), Math.Abs(d.z));
            }
            box = new Box(mid - reach, mid + reach);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        internal override bool Local(out Vector3 c, out Vector3 e) { c = center; e = size * 0.5f; return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool Local(out Vector3 c, out Vector3 e) { c = center; e = new Vector3(radius, radius, radius); return true; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis it runs along: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        internal override bool Local(out Vector3 c, out Vector3 e)
        {
            c = center;
            e = Box.Add(new Vector3(radius, radius, radius), direction, Math.Max(0f, height * 0.5f - radius));
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override bool Local(out Vector3 c, out Vector3 e)
        {
            c = e = new Vector3(0f, 0f, 0f);
            if (sharedMesh == null) return false;
            Bounds b = sharedMesh.bounds;
            c = b.center;
            e = b.extents;
            return true;
        }
    }

    public class CharacterController : Collider
    {
        const float Eps = 1e-4f;

        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }

        // Upright whatever the transform's turn: the centre through the transform, the size as set
        internal override bool World(out Box box)
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 e = new Vector3(radius, Math.Max(height * 0.5f, radius), radius);
            box = new Box(c - e, c + e);
            return true;
        }

        /// <summary>
        /// Moves axis by axis, up or down first, then x and z, each stopped where it would meet a
        /// solid box; a box met sideways whose top is within stepOffset of the feet is stepped
        /// onto. What it already overlaps at the start is left out, after a shallow overlap from
        /// above (standing a little in a floor) has been lifted out of.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live || motion.magnitude < minMoveDistance) return CollisionFlags.None;
            var boxes = new List<Box>();
            int layer = gameObject.layer;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c != this && !c.isTrigger && c.Live && c.gameObject != gameObject
                    && !Physics.GetIgnoreLayerCollision(layer, c.gameObject.layer) && c.World(out Box b))
                    boxes.Add(b);

            World(out Box me);
            Vector3 start = me.Lo;
            bool[] skip = new bool[boxes.Count];
            float lift = 0f;
            for (int i = 0; i < boxes.Count; i++)
                if (skip[i] = me.Overlaps(boxes[i], Eps))
                {
                    float rise = boxes[i].Hi.y - me.Lo.y;
                    if (rise <= stepOffset) lift = Math.Max(lift, rise);
                }
            if (lift > 0f)
            {
                Shift(ref me, 1, Sweep(boxes, skip, me, 1, lift, out _));
                for (int i = 0; i < boxes.Count; i++) skip[i] = me.Overlaps(boxes[i], Eps);
            }

            var flags = CollisionFlags.None;
            float dy = Sweep(boxes, skip, me, 1, motion.y, out _);
            if (dy != motion.y) flags |= motion.y < 0f ? CollisionFlags.Below : CollisionFlags.Above;
            Shift(ref me, 1, dy);

            for (int a = 0; a < 3; a += 2)
            {
                float want = Box.At(motion, a);
                if (want == 0f) continue;
                float got = Sweep(boxes, skip, me, a, want, out int hit);
                if (got == want) { Shift(ref me, a, got); continue; }
                // Met something: step up onto it when it is low enough and there is room above
                float step = boxes[hit].Hi.y - me.Lo.y;
                if (step > Eps && step <= stepOffset + Eps && Sweep(boxes, skip, me, 1, step, out _) >= step - Eps)
                {
                    Box up = me;
                    Shift(ref up, 1, step);
                    float further = Sweep(boxes, skip, up, a, want, out _);
                    if (Math.Abs(further) > Math.Abs(got) + 1e-6f)
                    {
                        me = up;
                        got = further;
                    }
                }
                if (got != want) flags |= CollisionFlags.Sides;
                Shift(ref me, a, got);
            }

            transform.position += me.Lo - start;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        static void Shift(ref Box b, int a, float d)
        {
            b.Lo = Box.Add(b.Lo, a, d);
            b.Hi = Box.Add(b.Hi, a, d);
        }

        // How far box can go along axis a, up to d, before it meets one of the boxes (hit: which)
        static float Sweep(List<Box> boxes, bool[] skip, Box box, int a, float d, out int hit)
        {
            hit = -1;
            for (int i = 0; i < boxes.Count; i++)
            {
                if (skip[i]) continue;
                Box o = boxes[i];
                bool across = true;
                for (int k = 0; k < 3; k++)
                    if (k != a && (Box.At(box.Lo, k) >= Box.At(o.Hi, k) - Eps || Box.At(box.Hi, k) <= Box.At(o.Lo, k) + Eps)) across = false;
                if (!across) continue;
                if (d > 0f && Box.At(box.Hi, a) <= Box.At(o.Lo, a) + Eps)
                {
                    float gap = Math.Max(0f, Box.At(o.Lo, a) - Box.At(box.Hi, a));
                    if (gap < d) { d = gap; hit = i; }
                }
                else if (d < 0f && Box.At(box.Lo, a) >= Box.At(o.Hi, a) - Eps)
                {
                    float gap = Math.Min(0f, Box.At(o.Hi, a) - Box.At(box.Lo, a));
                    if (gap > d) { d = gap; hit = i; }
                }
            }
            return d;
        }
    }

    public static class Physics
    {
        // The stand-in game has every layer collide with every other.
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction, null);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = new List<RaycastHit>();
            Cast(origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction, all);
            return all.ToArray();
        }

        /// <summary>A sphere swept along the ray: the ray against each box grown by the radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction, null);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Touching(start, end, radius, layerMask, queryTriggerInteraction)) return true;
            return false;
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in Touching(point0, point1, radius, layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }

        // The colliders a query sees, with their world boxes
        static IEnumerable<KeyValuePair<Collider, Box>> Seen(int mask, QueryTriggerInteraction q)
        {
            // UseGlobal as Unity's default has it: triggers are hit.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.Live && (triggers || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0 && c.World(out Box b))
                    yield return new KeyValuePair<Collider, Box>(c, b);
        }

        // The nearest hit along the ray (into all, when given, every hit)
        static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float max,
            int mask, QueryTriggerInteraction q, List<RaycastHit> all)
        {
            hitInfo = default(RaycastHit);
            float length = direction.magnitude;
            if (length < 1e-9f) return false;
            Vector3 d = direction / length;
            bool any = false;
            foreach (var kv in Seen(mask, q))
            {
                if (!kv.Value.Grow(radius).Ray(origin, d, max, out float t, out int axis)) continue;
                if (any && all == null && t >= hitInfo.distance) continue;
                Vector3 at = origin + d * t;
                var hit = new RaycastHit(kv.Key, radius > 0f ? kv.Value.Clamp(at) : at,
                    Box.Add(new Vector3(0f, 0f, 0f), axis, Box.At(d, axis) > 0f ? -1f : 1f), t);
                if (all != null) all.Add(hit);
                if (!any || t < hitInfo.distance) hitInfo = hit;
                any = true;
            }
            return any;
        }

        // Colliders whose box is nearer the segment than radius. The distance from a point moving
        // along a segment to a box is convex, so a ternary search finds its least.
        static IEnumerable<Collider> Touching(Vector3 p0, Vector3 p1, float radius, int mask, QueryTriggerInteraction q)
        {
            foreach (var kv in Seen(mask, q))
            {
                Box b = kv.Value;
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40 && hi - lo > 1e-5f; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (Gap(b, p0 + (p1 - p0) * m1) <= Gap(b, p0 + (p1 - p0) * m2)) hi = m2; else lo = m1;
                }
                if (Gap(b, p0 + (p1 - p0) * ((lo + hi) * 0.5f)) < radius * radius - 1e-6f) yield return kv.Key;
            }
        }

        static float Gap(Box b, Vector3 p) => (b.Clamp(p) - p).sqrMagnitude;
    }
}
