// Stand-in for the Unity engine's physics queries and colliders: the engine cannot be had here, and the mod's
// hit detection, landing checks, wall run and safety checks query the colliders that exist. Each collider is
// a signed-distance shape (box, sphere, capsule; a mesh collider is its mesh's bounds); rays and sweeps march
// along that distance, overlaps compare it with the radius. Only colliders active in the scene are hit; a
// query ignores a collider it starts inside, as the engine's casts do.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers ray, line, sphere and capsule casts and overlap tests against the live colliders in
    /// a static registry, filtered by layer mask and trigger setting. Casts march each candidate's
    /// signed distance on its own and sort the hits by distance. Nothing simulates bodies or
    /// contacts, so each query sees the transforms as they are at the moment of the call.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>Layer names as the game's project settings set them (the game stand-in fills them).</summary>
        public static readonly string[] names = Enumerable.Repeat("", 32).ToArray();
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        [SerializeField] bool enabled_ = true;
        public bool isTrigger;
        protected Collider() { all.Add(this); }
        public bool enabled { get => enabled_; set => enabled_ = value; }
        /// <summary>
        /// Unlike Unity, whose bounds are the world-axis box around the rotated shape, this box is
        /// not rotated. It also gives a capsule its largest half-size on every axis, so a rotated
        /// box or a capsule gets other bounds here.
        /// </summary>
        public Bounds bounds { get { var c = WorldCenter(); var e = Extent(); return new Bounds(c, e * 2f); } }
        internal bool Live => this && enabled_ && gameObject.activeInHierarchy;

        /// <summary>Signed distance from p to the shape's surface, negative inside.</summary>
        internal abstract float Distance(Vector3 p);
        internal abstract Vector3 WorldCenter();
        internal abstract Vector3 Extent();
        internal float MaxScale { get { var s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }

        public Vector3 ClosestPoint(Vector3 p)
        {
            float d = Distance(p);
            return d <= 0f ? p : p - Physics.Normal(this, p) * d;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Vector3 WorldCenter() => transform.TransformPoint(center);
        internal override Vector3 Extent() { var s = transform.lossyScale; return new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * .5f; }
        internal override float Distance(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - WorldCenter()), e = Extent();
            Vector3 q = new Vector3(Mathf.Abs(l.x) - e.x, Mathf.Abs(l.y) - e.y, Mathf.Abs(l.z) - e.z);
            return Vector3.Max(q, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override Vector3 WorldCenter() => transform.TransformPoint(center);
        internal override Vector3 Extent() => Vector3.one * radius * MaxScale;
        internal override float Distance(Vector3 p) => (p - WorldCenter()).magnitude - radius * MaxScale;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2f;
        /// <summary>The axis of the capsule: 0 X, 1 Y, 2 Z.</summary>
        public int direction = 1;
        internal override Vector3 WorldCenter() => transform.TransformPoint(center);
        internal override Vector3 Extent() => Vector3.one * Mathf.Max(radius, height * .5f) * MaxScale;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            r = radius * MaxScale;
            float half = Mathf.Max(0f, height * .5f * MaxScale - r);
            Vector3 c = WorldCenter(), d = transform.rotation * axis * half;
            a = c - d; b = c + d;
        }
        internal override float Distance(Vector3 p) { Segment(out var a, out var b, out var r); return (p - Physics.OnSegment(a, b, p)).magnitude - r; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        Bounds Local => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        internal override Vector3 WorldCenter() => transform.TransformPoint(Local.center);
        internal override Vector3 Extent() => Vector3.Scale(Local.extents, transform.lossyScale);
        internal override float Distance(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - WorldCenter()), e = Extent();
            Vector3 q = new Vector3(Mathf.Abs(l.x) - Mathf.Abs(e.x), Mathf.Abs(l.y) - Mathf.Abs(e.y), Mathf.Abs(l.z) - Mathf.Abs(e.z));
            return Vector3.Max(q, Vector3.zero).magnitude + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f);
        }
    }


    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers = true;
        public const int DefaultRaycastLayers = ~4;
        const float Hit = 1E-3f;

        /// <summary>
        /// This is empty and needs no body here, because every query reads the transforms when it
        /// runs, while Unity must first push transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        /// <summary>The stand-in's layer collision matrix ignores no pair of layers.</summary>
        public static bool GetIgnoreLayerCollision(int a, int b) => false;
        /// <summary>Nothing simulates contacts between colliders, so there is nothing to ignore.</summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Collider.all.Where(c => c.Live && (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)).ToList();

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static Vector3 Normal(Collider c, Vector3 p)
        {
            const float e = 1E-3f;
            var n = new Vector3(c.Distance(p + Vector3.right * e) - c.Distance(p - Vector3.right * e),
                c.Distance(p + Vector3.up * e) - c.Distance(p - Vector3.up * e), c.Distance(p + Vector3.forward * e) - c.Distance(p - Vector3.forward * e));
            return n.normalized;
        }
        /// <summary>Distance from a capsule (segment a-b, radius r) to the collider, sampled along the segment.</summary>
        static float CapsuleDistance(Collider c, Vector3 a, Vector3 b, float r)
        {
            int n = Mathf.Clamp(Mathf.CeilToInt((b - a).magnitude / Mathf.Max(r * .25f, .05f)), 1, 64);
            float d = float.MaxValue;
            for (int i = 0; i <= n; i++) d = Mathf.Min(d, c.Distance(Vector3.Lerp(a, b, i / (float)n)));
            return d - r;
        }

        /// <summary>Marches from origin along dir until the shape's distance falls to zero while approaching it; a start inside is no hit.</summary>
        internal static bool March(Collider c, Vector3 origin, Vector3 dir, float max, Func<Vector3, float> distance, out RaycastHit hit)
        {
            hit = default; dir = dir.normalized;
            if (dir == Vector3.zero || distance(origin) <= 0f) return false;
            float t = 0f;
            for (int i = 0; i < 512 && t <= max; i++)
            {
                float d = distance(origin + dir * t);
                // Touching a surface while moving along or away from it is no hit: the march slides on.
                if (d < Hit && d > 0f && distance(origin + dir * (t + .01f)) >= d - 1E-4f) { t += .02f; continue; }
                if (d < Hit)
                {
                    Vector3 at = origin + dir * t, surface = c.ClosestPoint(at);
                    hit = new RaycastHit { point = surface, normal = Normal(c, at + (at - surface).normalized * Hit), distance = t, collider = c };
                    if (hit.normal == Vector3.zero) hit.normal = -dir;
                    return true;
                }
                t += Mathf.Max(d, Hit * .5f);
            }
            return false;
        }

        static RaycastHit[] Cast(Vector3 origin, Vector3 dir, float max, int mask, QueryTriggerInteraction q, Func<Collider, Func<Vector3, float>> shape)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(mask, q)) if (March(c, origin, dir, max, shape(c), out var h)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }
        static bool First(RaycastHit[] all, out RaycastHit hit) { hit = all.FirstOrDefault(); return all.Length > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            First(RaycastAll(origin, direction, maxDistance, layerMask, q), out hit);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, q, c => c.Distance);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            First(SphereCastAll(origin, radius, direction, maxDistance, layerMask, q), out hit);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, q, c => p => c.Distance(p) - radius);
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CapsuleCast(p1, p2, radius, direction, out _, maxDistance, layerMask, q);
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            First(CapsuleCastAll(p1, p2, radius, direction, maxDistance, layerMask, q), out hit);
        /// <summary>
        /// The hit point and normal are taken at the p1 end moved along the cast, unlike Unity,
        /// which reports the real contact. A hit made by another part of the capsule therefore
        /// reports the point nearest that end.
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(p1, direction, maxDistance, layerMask, q, c => p => CapsuleDistance(c, p, p + (p2 - p1), radius));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => c.Distance(position) < radius).ToArray();
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, q).Where(c => CapsuleDistance(c, p0, p1, radius) < 0f).ToArray();
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(start, end, radius, layerMask, q).Length > 0;
    }
}

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    /// <summary>A physics body: keeps its values (the engine's solver is not rebuilt, so nothing moves it).</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public bool isKinematic, useGravity = true;
        public float mass = 1f;
        public float drag, angularDrag = .05f, maxAngularVelocity = 7f, maxDepenetrationVelocity = 1E+32f, sleepThreshold = .005f;
        public int solverIterations = 6, solverVelocityIterations = 1;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>Changes the velocity at once as the force would over one fixed step.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float m = Mathf.Max(mass, 1E-6f);
            velocity += mode == ForceMode.VelocityChange ? force : mode == ForceMode.Impulse ? force / m
                : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime : force / m * Time.fixedDeltaTime;
        }
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor, axis = Vector3.right;
        public bool autoConfigureConnectedAnchor = true, enableCollision, enablePreprocessing = true;
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis = Vector3.up;
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
        public bool enableProjection;
        public float projectionDistance = .1f, projectionAngle = 180f;
    }
}
