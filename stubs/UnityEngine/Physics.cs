// Stand-in for the Unity engine (written from the project's callers, not from Unity's source):
// plain physics. Bodies fall and move each fixed step, are pushed out of the colliders they overlap and
// lose their velocity into them; queries trace spheres along a ray against boxes and capsules.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    /// <summary>
    /// Only Ignore exists here, whereas Unity also has UseGlobal and Collide; none of the queries
    /// below reads this argument, so any value gives the same result.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore = 1 }
    /// <summary>
    /// Average has no name here; the zero default falls to the averaging branch of Friction, as
    /// Unity's Average does.
    /// </summary>
    public enum PhysicsMaterialCombine { Minimum = 1, Multiply, Maximum }

    public sealed class PhysicsMaterial : Object
    {
        public float staticFriction { get; set; } = 0.6f;
        public float dynamicFriction { get; set; } = 0.6f;
        /// <summary>
        /// The step never reads bounciness or static friction, so contacts never bounce and only
        /// dynamic friction slows sliding, unlike Unity.
        /// </summary>
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public sealed class Rigidbody : Component
    {
        internal Vector3 pendingVelocity;
        internal Quaternion? pendingRotation;

        public Vector3 linearVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: pendingVelocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: pendingVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: pendingVelocity += force / mass; break;
                default: pendingVelocity += force; break;
            }
        }

        public void MoveRotation(Quaternion rotation) => pendingRotation = rotation;

        /// <summary>
        /// Sleep here is a plain check: speed under 0.05 (its square under 0.0025) with nothing
        /// pending, rather than Unity's energy threshold.
        /// </summary>
        public bool IsSleeping() => linearVelocity.sqrMagnitude < 0.0025f && pendingVelocity.sqrMagnitude < 1e-8f;
    }

    public abstract class Collider : Component
    {
        public PhysicsMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>The point on the collider nearest to p; p itself when it is inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 p);

        /// <summary>Signed distance from the surface (negative inside).</summary>
        internal abstract float Distance(Vector3 p);

        internal abstract Vector3 WorldCenter { get; }
        internal abstract float BoundingRadius { get; }

        /// <summary>Points of this shape that are tested against other colliders, and the radius around them.</summary>
        internal abstract Vector3[] Samples(out float radius);

        internal Vector3 Normal(Vector3 p)
        {
            const float e = 1e-3f;
            var n = new Vector3(
                Distance(p + new Vector3(e, 0, 0)) - Distance(p - new Vector3(e, 0, 0)),
                Distance(p + new Vector3(0, e, 0)) - Distance(p - new Vector3(0, e, 0)),
                Distance(p + new Vector3(0, 0, e)) - Distance(p - new Vector3(0, 0, e)));
            return n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        }

        /// <summary>Smallest distance from the segment a-b to this collider, and the point on the segment.</summary>
        internal float SegmentDistance(Vector3 a, Vector3 b, out Vector3 at)
        {
            at = Physics.OnSegment(a, b, WorldCenter);
            for (int i = 0; i < 8; i++) at = Physics.OnSegment(a, b, ClosestPoint(at));
            float best = Distance(at);
            for (int i = 0; i <= 8; i++)
            {
                var p = Vector3.Lerp(a, b, i / 8f);
                float d = Distance(p);
                if (d < best) { best = d; at = p; }
            }
            return best;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        Vector3 Half
        {
            get
            {
                var s = Vector3.Scale(size, transform.lossyScale);
                return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f;
            }
        }

        internal override Vector3 WorldCenter => transform.TransformPoint(center);
        internal override float BoundingRadius => Half.magnitude;

        Vector3 Local(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - WorldCenter);

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = Local(p), h = Half;
            var c = new Vector3(Mathf.Clamp(d.x, -h.x, h.x), Mathf.Clamp(d.y, -h.y, h.y), Mathf.Clamp(d.z, -h.z, h.z));
            return WorldCenter + transform.rotation * c;
        }

        internal override float Distance(Vector3 p)
        {
            Vector3 d = Local(p), h = Half;
            var q = new Vector3(Mathf.Abs(d.x) - h.x, Mathf.Abs(d.y) - h.y, Mathf.Abs(d.z) - h.z);
            var outside = new Vector3(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f), Mathf.Max(q.z, 0f)).magnitude;
            return outside + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
        }

        internal override Vector3[] Samples(out float radius)
        {
            radius = 0f;
            var list = new List<Vector3>();
            Vector3 h = Half;
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        list.Add(WorldCenter + transform.rotation * new Vector3(x * h.x, y * h.y, z * h.z));
            return list.ToArray();
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override Vector3 WorldCenter => transform.TransformPoint(center);

        float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            }
        }

        /// <summary>
        /// The capsule always lies along the local Y axis; Unity's direction setting, which
        /// defaults to Y, does not exist here.
        /// </summary>
        void Segment(out Vector3 a, out Vector3 b)
        {
            var s = transform.lossyScale;
            float half = Mathf.Max(height * Mathf.Abs(s.y) * 0.5f - WorldRadius, 0f);
            Vector3 w = transform.rotation * Vector3.up * half;
            a = WorldCenter - w;
            b = WorldCenter + w;
        }

        internal override float BoundingRadius
        {
            get
            {
                Segment(out var a, out var b);
                return (b - a).magnitude * 0.5f + WorldRadius;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b);
            var s = Physics.OnSegment(a, b, p);
            var d = p - s;
            float r = WorldRadius;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }

        internal override float Distance(Vector3 p)
        {
            Segment(out var a, out var b);
            return (p - Physics.OnSegment(a, b, p)).magnitude - WorldRadius;
        }

        internal override Vector3[] Samples(out float r)
        {
            Segment(out var a, out var b);
            r = WorldRadius;
            return new[] { a, b };
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public sealed class Collision
    {
        public Rigidbody rigidbody { get; internal set; }
        public Collider collider { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
        public int contactCount => contacts.Length;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        const float ContactOffset = 0.01f;

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        static IEnumerable<Collider> Colliders(int layerMask) =>
            Object.FindObjectsByType<Collider>().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>Sphere tracing along the ray; colliders that hold (or touch) the start are not hit.</summary>
        static bool Trace(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (c.Distance(origin) <= radius + 1e-4f) return false;
            float t = 0f;
            for (int i = 0; i < 256 && t <= maxDistance; i++)
            {
                Vector3 p = origin + dir * t;
                float s = c.Distance(p) - radius;
                if (s < 1e-4f)
                {
                    Vector3 n = c.Normal(p);
                    hit = new RaycastHit { point = p - n * radius, normal = n, distance = t, collider = c };
                    return true;
                }
                t += s;
            }
            return false;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask))
                if (Trace(c, ray.origin, ray.direction, 0f, maxDistance, out var h))
                    hits.Add(h);
            return hits.ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (var c in Colliders(layerMask))
                if (Trace(c, origin, direction.normalized, radius, maxDistance, out var h) && (!found || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    found = true;
                }
            return found;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask).Where(c => c.SegmentDistance(point0, point1, out _) < radius).ToArray();

        // ---- the step -------------------------------------------------------------

        internal static void Simulate(float dt)
        {
            var bodies = Object.FindObjectsByType<Rigidbody>().ToList();
            foreach (var b in bodies)
            {
                var v = b.linearVelocity + b.pendingVelocity;
                if (b.useGravity) v += gravity * dt;
                b.pendingVelocity = Vector3.zero;
                // Bodies have no angular velocity, so rotation changes only through MoveRotation
                // and contacts never turn a body, unlike Unity.
                if (b.pendingRotation.HasValue) b.transform.rotation = b.pendingRotation.Value;
                b.pendingRotation = null;
                b.transform.position += v * dt;
                b.linearVelocity = v;
            }

            var all = Object.FindObjectsByType<Collider>().ToList();
            var bodyOf = all.ToDictionary(c => c, c => c.attachedRigidbody);   // looked up once a step
            var touching = new Dictionary<(Collider, Collider), Collision>();
            for (int pass = 0; pass < 3; pass++)
                foreach (var b in bodies)
                    foreach (var own in all.Where(c => bodyOf[c] == b))
                        foreach (var other in all)
                        {
                            var ob = bodyOf[other];
                            if (ob == b) continue;
                            if (ob != null && bodies.IndexOf(ob) < bodies.IndexOf(b)) continue;   // each pair once
                            if ((own.WorldCenter - other.WorldCenter).magnitude > own.BoundingRadius + other.BoundingRadius + ContactOffset) continue;
                            Resolve(b, own, ob, other, touching);
                        }

            foreach (var kv in touching)
            {
                var (own, other) = kv.Key;
                var c = kv.Value;
                Send(bodyOf[own].gameObject, c);
                var back = new Collision
                {
                    rigidbody = bodyOf[own], collider = own, impulse = -c.impulse,
                    contacts = new[] { new ContactPoint { point = c.contacts[0].point, normal = -c.contacts[0].normal } }
                };
                Send(bodyOf[other] != null ? bodyOf[other].gameObject : other.gameObject, back);
            }
        }

        /// <summary>
        /// Only OnCollisionStay is sent, including on the first step of a contact; Unity also sends
        /// OnCollisionEnter and OnCollisionExit.
        /// </summary>
        static void Send(GameObject go, Collision c)
        {
            foreach (var mb in go.GetComponents<MonoBehaviour>())
                if (Engine.IsLive(mb)) Engine.Call(mb, "OnCollisionStay", c);
        }

        // Pushes body b (and the other body, if any) apart along the deepest point of b's shape.
        static void Resolve(Rigidbody b, Collider own, Rigidbody ob, Collider other, Dictionary<(Collider, Collider), Collision> touching)
        {
            var samples = own.Samples(out float radius);
            float depth = float.MinValue;
            Vector3 at = own.WorldCenter;
            if (samples.Length == 2)
            {
                depth = radius - other.SegmentDistance(samples[0], samples[1], out at);
            }
            else
                foreach (var p in samples)
                {
                    float d = radius - other.Distance(p);
                    if (d > depth) { depth = d; at = p; }
                }
            if (depth < -ContactOffset) return;

            Vector3 n = other.Normal(at);
            Vector3 impulse = Vector3.zero;
            if (depth > 0f)
            {
                float share = ob != null ? ob.mass / (b.mass + ob.mass) : 1f;
                b.transform.position += n * (depth * share);
                if (ob != null) ob.transform.position -= n * (depth * (1f - share));

                Vector3 vRel = b.linearVelocity - (ob != null ? ob.linearVelocity : Vector3.zero);
                float vn = Vector3.Dot(vRel, n);
                if (vn < 0f)
                {
                    float inv = 1f / b.mass + (ob != null ? 1f / ob.mass : 0f);
                    float j = -vn / inv;
                    Vector3 tangent = vRel - n * vn;
                    float mu = Friction(own.sharedMaterial, other.sharedMaterial);
                    float jt = Mathf.Min(tangent.magnitude / inv, mu * j);
                    impulse = n * j - tangent.normalized * jt;
                    b.linearVelocity += impulse / b.mass;
                    if (ob != null) ob.linearVelocity -= impulse / ob.mass;
                }
            }
            var key = (own, other);
            if (touching.TryGetValue(key, out var c))
                c.impulse += impulse;
            else
                touching[key] = new Collision
                {
                    rigidbody = ob, collider = other, impulse = impulse,
                    contacts = new[] { new ContactPoint { point = other.ClosestPoint(at), normal = n } }
                };
        }

        static float Friction(PhysicsMaterial a, PhysicsMaterial b)
        {
            float fa = a != null ? a.dynamicFriction : 0.6f, fb = b != null ? b.dynamicFriction : 0.6f;
            var mode = (PhysicsMaterialCombine)Math.Max((int)(a?.frictionCombine ?? 0), (int)(b?.frictionCombine ?? 0));
            switch (mode)
            {
                case PhysicsMaterialCombine.Minimum: return Mathf.Min(fa, fb);
                case PhysicsMaterialCombine.Multiply: return fa * fb;
                case PhysicsMaterialCombine.Maximum: return Mathf.Max(fa, fb);
                default: return (fa + fb) * 0.5f;
            }
        }
    }
}
