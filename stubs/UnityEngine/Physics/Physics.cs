// Stand-in for Unity's UnityEngine.Physics (see README): settings, ignore lists and the scene queries
// (ray and sphere casts, sphere overlaps) against the live colliders, read from their transforms
// at each call. The fixed-step simulation is in PhysicsSimulation.cs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        /// <summary>Closing speeds below this do not bounce (Unity's default bounceThreshold).</summary>
        const float BounceThreshold = 2f;

        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly List<Joint> s_Joints = new List<Joint>();
        static readonly HashSet<Pair> s_Ignored = new HashSet<Pair>();
        static readonly bool[] s_LayerIgnored = new bool[32 * 32];

        /// <summary>An unordered pair of objects compared by reference.</summary>
        internal struct Pair : IEquatable<Pair>
        {
            public readonly object X;
            public readonly object Y;

            public Pair(object x, object y)
            {
                X = x;
                Y = y;
            }

            public bool Equals(Pair o)
            {
                return (ReferenceEquals(X, o.X) && ReferenceEquals(Y, o.Y)) || (ReferenceEquals(X, o.Y) && ReferenceEquals(Y, o.X));
            }

            public override bool Equals(object obj) => obj is Pair p && Equals(p);

            public override int GetHashCode()
            {
                return RuntimeHelpers.GetHashCode(X) ^ RuntimeHelpers.GetHashCode(Y);
            }
        }

        internal static void Register(Collider c) { if (!s_Colliders.Contains(c)) s_Colliders.Add(c); }
        internal static void Unregister(Collider c) { s_Colliders.Remove(c); }
        internal static void Register(Rigidbody b) { if (!s_Bodies.Contains(b)) s_Bodies.Add(b); }
        internal static void Unregister(Rigidbody b) { s_Bodies.Remove(b); }
        internal static void Register(Joint j) { if (!s_Joints.Contains(j)) s_Joints.Add(j); }
        internal static void Unregister(Joint j) { s_Joints.Remove(j); }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ReferenceEquals(collider1, null) || ReferenceEquals(collider2, null)) return;
            if (ignore) s_Ignored.Add(new Pair(collider1, collider2));
            else s_Ignored.Remove(new Pair(collider1, collider2));
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) return false;
            return s_LayerIgnored[layer1 * 32 + layer2];
        }

        /// <summary>May these two colliders touch (layer matrix, IgnoreCollision, same body)?</summary>
        internal static bool CanCollide(Collider a, Collider b)
        {
            if (ReferenceEquals(a, b)) return false;
            if (GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) return false;
            if (s_Ignored.Count > 0 && s_Ignored.Contains(new Pair(a, b))) return false;
            return true;
        }

        static bool PassesFilter(Collider c, int layerMask, QueryTriggerInteraction qti)
        {
            if (!c.IsLive) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            // UseGlobal always hits triggers here, which matches Unity only while
            // Physics.queriesHitTriggers keeps its default of true.
            return !c.isTrigger || qti != QueryTriggerInteraction.Ignore;
        }

        internal static List<Collider> LiveColliders()
        {
            List<Collider> list = new List<Collider>(s_Colliders.Count);
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (c != null && c.IsLive) list.Add(c);
            }
            return list;
        }

        internal static bool BoundsOverlap(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        /// <summary>Slab test of a ray (grown by pad) against an axis-aligned box.</summary>
        internal static bool RayTouchesBounds(Bounds b, float pad, Vector3 o, Vector3 d, float maxDistance)
        {
            Vector3 min = b.min - Vector3.one * pad, max = b.max + Vector3.one * pad;
            float t0 = 0f, t1 = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z;
                float di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z;
                float hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Mathf.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float ta = (lo - oi) / di, tb = (hi - oi) / di;
                if (ta > tb) { float tmp = ta; ta = tb; tb = tmp; }
                if (ta > t0) t0 = ta;
                if (tb < t1) t1 = tb;
                if (t0 > t1) return false;
            }
            return true;
        }

        /// <summary>Sweep of one collider; rays (a == b, r == 0) never hit a collider they start in.</summary>
        internal static bool CastOne(Collider c, Vector3 a, Vector3 b, float r, Vector3 direction, float maxDistance,
            bool skipInitialOverlap, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f) return false;
            Vector3 d = direction / len;
            PhysShape s = c.GetShape();
            Vector3 mid = (a + b) * 0.5f;
            float pad = (b - a).magnitude * 0.5f + r;
            Vector3 oc = s.Center - mid;
            float along = Mathf.Clamp(Vector3.Dot(oc, d), 0f, maxDistance);
            float reach = s.BoundRadius + pad + 1e-3f;
            if ((oc - d * along).sqrMagnitude > reach * reach) return false;
            if (!PhysGeo.Sweep(s, a, b, r, d, maxDistance, out float dist, out Vector3 point, out Vector3 normal, out bool inside))
                return false;
            if (inside)
            {
                bool isRay = r <= 0f && (b - a).sqrMagnitude < 1e-12f;
                if (isRay || skipInitialOverlap) return false;
                hit.m_Point = Vector3.zero;
                hit.m_Normal = -d;
                hit.m_Distance = 0f;
            }
            else
            {
                hit.m_Point = point;
                hit.m_Normal = normal;
                hit.m_Distance = dist;
            }
            hit.m_Collider = c;
            return true;
        }

        static List<RaycastHit> CastAll(Vector3 a, Vector3 b, float r, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction qti, bool skipInitialOverlap)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (c == null || !PassesFilter(c, layerMask, qti)) continue;
                if (CastOne(c, a, b, r, direction, maxDistance, skipInitialOverlap, out RaycastHit hit)) hits.Add(hit);
            }
            // Hits come back sorted nearest first here, while Unity promises no order for
            // RaycastAll, SphereCastAll or their NonAlloc results, so code that relies on this
            // order may behave differently in Unity.
            hits.Sort((x, y) => x.m_Distance.CompareTo(y.m_Distance));
            return hits;
        }

        static bool CastFirst(Vector3 a, Vector3 b, float r, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction qti, out RaycastHit hitInfo)
        {
            List<RaycastHit> hits = CastAll(a, b, r, direction, maxDistance, layerMask, qti, true);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        /// <summary>The NonAlloc queries: as many results as fit, and how many that was.</summary>
        static int CopyInto<T>(List<T> found, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }

        // ---- Raycast ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastFirst(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyInto(CastAll(origin, origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return CastFirst(start, start, 0f, d, d.magnitude, layerMask, queryTriggerInteraction, out hitInfo);
        }

        // ---- Sphere casts ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastFirst(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyInto(CastAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);
        }

        // ---- Overlaps ----

        static List<Collider> OverlapShape(PhysShape shape, int layerMask, QueryTriggerInteraction qti)
        {
            List<Collider> list = new List<Collider>();
            Bounds qb = shape.WorldBounds();
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (c == null || !PassesFilter(c, layerMask, qti)) continue;
                PhysShape s = c.GetShape();
                if (!BoundsOverlap(s.WorldBounds(), qb)) continue;
                if (PhysGeo.Overlaps(shape, s)) list.Add(c);
            }
            return list;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyInto(OverlapShape(PhysShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction), results);
        }
    }
}
