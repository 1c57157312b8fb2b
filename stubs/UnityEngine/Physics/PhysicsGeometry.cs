// Stand-in helper for Unity's physics (see README): world shapes (capsule/sphere and oriented box) and the
// distance, overlap, ray and sweep math the queries, the simulation and CharacterController.Move share.

namespace UnityEngine
{
    /// <summary>A collider in world space: a capsule (a sphere when A == B) or an oriented box.</summary>
    internal struct PhysShape
    {
        public bool IsBox;
        public Vector3 A;
        public Vector3 B;
        public float Radius;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 Half;

        public static PhysShape Capsule(Vector3 a, Vector3 b, float radius)
        {
            PhysShape s = new PhysShape();
            s.A = a;
            s.B = b;
            s.Radius = radius;
            s.Center = (a + b) * 0.5f;
            s.Rotation = Quaternion.identity;
            return s;
        }

        public static PhysShape Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            PhysShape s = new PhysShape();
            s.IsBox = true;
            s.Center = center;
            s.Rotation = rotation;
            s.Half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
            return s;
        }

        public PhysShape Moved(Vector3 delta)
        {
            PhysShape s = this;
            s.A += delta;
            s.B += delta;
            s.Center += delta;
            return s;
        }

        /// <summary>Radius of a sphere around Center that holds the shape.</summary>
        public float BoundRadius => IsBox ? Half.magnitude : (B - A).magnitude * 0.5f + Radius;

        public Bounds WorldBounds()
        {
            if (!IsBox)
            {
                Vector3 min = Vector3.Min(A, B) - Vector3.one * Radius;
                Vector3 max = Vector3.Max(A, B) + Vector3.one * Radius;
                return new Bounds((min + max) * 0.5f, max - min);
            }
            Vector3 ax = Rotation * new Vector3(Half.x, 0f, 0f);
            Vector3 ay = Rotation * new Vector3(0f, Half.y, 0f);
            Vector3 az = Rotation * new Vector3(0f, 0f, Half.z);
            Vector3 ext = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(Center, ext * 2f);
        }
    }

    internal static class PhysGeo
    {
        const float Eps = 1e-6f;

        public static float SegmentParam(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return 0f;
            return Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        /// <summary>Closest point of the solid shape to p (p itself when inside).</summary>
        public static Vector3 ClosestPoint(PhysShape s, Vector3 p)
        {
            if (s.IsBox)
            {
                Quaternion inv = Quaternion.Inverse(s.Rotation);
                Vector3 l = inv * (p - s.Center);
                l = new Vector3(Mathf.Clamp(l.x, -s.Half.x, s.Half.x), Mathf.Clamp(l.y, -s.Half.y, s.Half.y), Mathf.Clamp(l.z, -s.Half.z, s.Half.z));
                return s.Center + s.Rotation * l;
            }
            Vector3 c = Vector3.Lerp(s.A, s.B, SegmentParam(s.A, s.B, p));
            Vector3 d = p - c;
            float m = d.magnitude;
            if (m <= s.Radius) return p;
            return c + d * (s.Radius / m);
        }

        /// <summary>For a point inside (or touching) the shape: the way out and how deep it is.</summary>
        public static void InsideExit(PhysShape s, Vector3 p, out Vector3 normal, out float depth)
        {
            if (s.IsBox)
            {
                Vector3 l = Quaternion.Inverse(s.Rotation) * (p - s.Center);
                float dx = s.Half.x - Mathf.Abs(l.x), dy = s.Half.y - Mathf.Abs(l.y), dz = s.Half.z - Mathf.Abs(l.z);
                Vector3 n;
                if (dy <= dx && dy <= dz) { n = new Vector3(0f, l.y >= 0f ? 1f : -1f, 0f); depth = dy; }
                else if (dx <= dz) { n = new Vector3(l.x >= 0f ? 1f : -1f, 0f, 0f); depth = dx; }
                else { n = new Vector3(0f, 0f, l.z >= 0f ? 1f : -1f); depth = dz; }
                normal = s.Rotation * n;
                return;
            }
            Vector3 c = Vector3.Lerp(s.A, s.B, SegmentParam(s.A, s.B, p));
            Vector3 d = p - c;
            float m = d.magnitude;
            if (m < Eps)
            {
                Vector3 axis = s.B - s.A;
                normal = Mathf.Abs(Vector3.Dot(axis.normalized, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
            }
            else
            {
                normal = d / m;
            }
            depth = s.Radius - m;
        }

        /// <summary>Closest points between segment [a,b] and segment [c,d].</summary>
        public static void SegmentSegment(Vector3 a, Vector3 b, Vector3 c, Vector3 d, out Vector3 p, out Vector3 q)
        {
            Vector3 d1 = b - a, d2 = d - c, r = a - c;
            float aa = Vector3.Dot(d1, d1), ee = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (aa < 1e-12f && ee < 1e-12f)
            {
                p = a;
                q = c;
                return;
            }
            if (aa < 1e-12f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / ee);
            }
            else
            {
                float cc = Vector3.Dot(d1, r);
                if (ee < 1e-12f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-cc / aa);
                }
                else
                {
                    float bb = Vector3.Dot(d1, d2);
                    float denom = aa * ee - bb * bb;
                    s = denom > 1e-12f ? Mathf.Clamp01((bb * f - cc * ee) / denom) : 0f;
                    t = (bb * s + f) / ee;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-cc / aa); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((bb - cc) / aa); }
                }
            }
            p = a + d1 * s;
            q = c + d2 * t;
        }

        /// <summary>
        /// Distance between segment [a,b] and the solid shape, with the closest points on each
        /// (0 and a point on the segment inside the shape when they meet).
        /// </summary>
        public static float SegmentDistance(PhysShape s, Vector3 a, Vector3 b, out Vector3 onSegment, out Vector3 onShape)
        {
            if (!s.IsBox)
            {
                SegmentSegment(a, b, s.A, s.B, out onSegment, out Vector3 axisPoint);
                Vector3 d = onSegment - axisPoint;
                float m = d.magnitude;
                if (m <= s.Radius)
                {
                    onShape = onSegment;
                    return 0f;
                }
                onShape = axisPoint + d * (s.Radius / m);
                return m - s.Radius;
            }
            // Work in the box's frame; the distance to a convex set along a segment is convex, so a
            // golden-section search finds its minimum.
            Quaternion inv = Quaternion.Inverse(s.Rotation);
            Vector3 la = inv * (a - s.Center), lb = inv * (b - s.Center);
            Vector3 h = s.Half;
            float best;
            if ((lb - la).sqrMagnitude < 1e-12f)
            {
                best = 0f;
            }
            else
            {
                float lo = 0f, hi = 1f;
                const float g = 0.618034f;
                float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
                float f1 = LocalBoxDist2(la, lb, x1, h), f2 = LocalBoxDist2(la, lb, x2, h);
                for (int i = 0; i < 26 && f1 > 0f && f2 > 0f; i++)
                {
                    if (f1 <= f2)
                    {
                        hi = x2; x2 = x1; f2 = f1;
                        x1 = hi - g * (hi - lo);
                        f1 = LocalBoxDist2(la, lb, x1, h);
                    }
                    else
                    {
                        lo = x1; x1 = x2; f1 = f2;
                        x2 = lo + g * (hi - lo);
                        f2 = LocalBoxDist2(la, lb, x2, h);
                    }
                }
                best = f1 <= f2 ? x1 : x2;
                float fm = Mathf.Min(f1, f2), fa = LocalBoxDist2(la, lb, 0f, h), fb = LocalBoxDist2(la, lb, 1f, h);
                if (fa <= fm && fa <= fb) best = 0f;
                else if (fb <= fm) best = 1f;
            }
            Vector3 lp = la + (lb - la) * best;
            Vector3 lq = new Vector3(Mathf.Clamp(lp.x, -h.x, h.x), Mathf.Clamp(lp.y, -h.y, h.y), Mathf.Clamp(lp.z, -h.z, h.z));
            onSegment = Vector3.Lerp(a, b, best);
            onShape = s.Center + s.Rotation * lq;
            return (lq - lp).magnitude;
        }

        static float LocalBoxDist2(Vector3 la, Vector3 lb, float t, Vector3 h)
        {
            float px = la.x + (lb.x - la.x) * t, py = la.y + (lb.y - la.y) * t, pz = la.z + (lb.z - la.z) * t;
            float dx = px < -h.x ? -h.x - px : (px > h.x ? px - h.x : 0f);
            float dy = py < -h.y ? -h.y - py : (py > h.y ? py - h.y : 0f);
            float dz = pz < -h.z ? -h.z - pz : (pz > h.z ? pz - h.z : 0f);
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>Does the capsule/sphere [a,b] with radius r touch the shape?</summary>
        public static bool CapsuleOverlaps(PhysShape s, Vector3 a, Vector3 b, float r)
        {
            return SegmentDistance(s, a, b, out _, out _) <= r;
        }

        public static bool Overlaps(PhysShape x, PhysShape y)
        {
            if (!x.IsBox) return CapsuleOverlaps(y, x.A, x.B, x.Radius);
            if (!y.IsBox) return CapsuleOverlaps(x, y.A, y.B, y.Radius);
            return BoxBox(x, y);
        }

        /// <summary>Separating-axis test of two oriented boxes.</summary>
        static bool BoxBox(PhysShape p, PhysShape q)
        {
            Vector3[] ap = { p.Rotation * Vector3.right, p.Rotation * Vector3.up, p.Rotation * Vector3.forward };
            Vector3[] aq = { q.Rotation * Vector3.right, q.Rotation * Vector3.up, q.Rotation * Vector3.forward };
            Vector3 t = q.Center - p.Center;
            for (int i = 0; i < 3; i++)
            {
                if (Separated(ap[i], t, p, ap, q, aq)) return false;
                if (Separated(aq[i], t, p, ap, q, aq)) return false;
            }
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vector3 axis = Vector3.Cross(ap[i], aq[j]);
                    if (axis.sqrMagnitude < 1e-8f) continue;
                    if (Separated(axis.normalized, t, p, ap, q, aq)) return false;
                }
            }
            return true;
        }

        static bool Separated(Vector3 axis, Vector3 t, PhysShape p, Vector3[] ap, PhysShape q, Vector3[] aq)
        {
            float rp = p.Half.x * Mathf.Abs(Vector3.Dot(ap[0], axis)) + p.Half.y * Mathf.Abs(Vector3.Dot(ap[1], axis)) + p.Half.z * Mathf.Abs(Vector3.Dot(ap[2], axis));
            float rq = q.Half.x * Mathf.Abs(Vector3.Dot(aq[0], axis)) + q.Half.y * Mathf.Abs(Vector3.Dot(aq[1], axis)) + q.Half.z * Mathf.Abs(Vector3.Dot(aq[2], axis));
            return Mathf.Abs(Vector3.Dot(t, axis)) > rp + rq;
        }

        static float Axis(Vector3 v, int i)
        {
            return i == 0 ? v.x : i == 1 ? v.y : v.z;
        }

        /// <summary>First t >= 0 where the ray meets the sphere; -1 when it does not.</summary>
        static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d);
            float cc = Vector3.Dot(oc, oc) - r * r;
            float h = b * b - cc;
            if (h < 0f) return -1f;
            float t = -b - Mathf.Sqrt(h);
            return t >= 0f ? t : -1f;
        }

        /// <summary>Ray (unit direction) against the capsule [a,b] of radius r, from outside.</summary>
        static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            float best = -1f;
            Vector3 ba = b - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                Vector3 oa = o - a;
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard;
                float qb = baba * rdoa - baoa * bard;
                float qc = baba * oaoa - baoa * baoa - r * r * baba;
                if (qa > 1e-9f)
                {
                    float h = qb * qb - qa * qc;
                    if (h >= 0f)
                    {
                        float t = (-qb - Mathf.Sqrt(h)) / qa;
                        float y = baoa + t * bard;
                        if (t >= 0f && y > 0f && y < baba) best = t;
                    }
                }
            }
            float t1 = RaySphere(o, d, a, r);
            if (t1 >= 0f && (best < 0f || t1 < best)) best = t1;
            float t2 = RaySphere(o, d, b, r);
            if (t2 >= 0f && (best < 0f || t2 < best)) best = t2;
            return best;
        }

        /// <summary>Ray against the oriented box from outside: entry distance and face normal.</summary>
        static float RayBox(PhysShape s, Vector3 o, Vector3 d, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(s.Rotation);
            Vector3 lo = inv * (o - s.Center), ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(lo, i), di = Axis(ld, i), hi = Axis(s.Half, i);
                if (Mathf.Abs(di) < 1e-12f)
                {
                    if (oi < -hi || oi > hi) { normal = Vector3.zero; return -1f; }
                    continue;
                }
                float ta = (-hi - oi) / di, tb = (hi - oi) / di;
                float sgn = -1f;
                if (ta > tb) { float tmp = ta; ta = tb; tb = tmp; sgn = 1f; }
                if (ta > tmin) { tmin = ta; axis = i; sign = sgn; }
                if (tb < tmax) tmax = tb;
                if (tmin > tmax) { normal = Vector3.zero; return -1f; }
            }
            if (axis < 0 || tmin < 0f) { normal = Vector3.zero; return -1f; }
            Vector3 n = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            normal = s.Rotation * n;
            return tmin;
        }

        /// <summary>
        /// Sweeps the capsule [a,b] of radius r (a sphere when a == b, a ray when r == 0 too) along the unit
        /// direction d up to maxDistance. Returns false when it does not reach the shape; startsInside is true
        /// (and distance 0) when it already overlaps at the start.
        /// </summary>
        public static bool Sweep(PhysShape s, Vector3 a, Vector3 b, float r, Vector3 d, float maxDistance,
            out float distance, out Vector3 point, out Vector3 normal, out bool startsInside)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = -d;
            startsInside = false;
            float gap0 = SegmentDistance(s, a, b, out _, out _);
            if (gap0 <= r)
            {
                startsInside = true;
                return true;
            }
            bool cast = (b - a).sqrMagnitude < 1e-12f;
            float t = -1f;
            if (cast && !s.IsBox)
            {
                t = RayCapsule(a, d, s.A, s.B, s.Radius + r);
            }
            else if (cast && r <= 0f)
            {
                t = RayBox(s, a, d, out normal);
                if (t >= 0f && t <= maxDistance)
                {
                    distance = t;
                    point = a + d * t;
                    return true;
                }
                return false;
            }
            else if (!s.IsBox && (s.B - s.A).sqrMagnitude < 1e-12f)
            {
                // A moving capsule meets a sphere when the sphere's centre, moving the other way, meets
                // the capsule grown by the sphere's radius.
                float back = RayCapsule(s.A, -d, a, b, r + s.Radius);
                t = back;
            }
            else
            {
                t = ConvexRoot(s, a, b, r, d, Mathf.Min(maxDistance, gap0 + 2f * s.BoundRadius + (b - a).magnitude + r + 1f));
            }
            if (t < 0f || t > maxDistance) return false;
            distance = t;
            if (!s.IsBox && cast)
            {
                // The sphere's centre touches the grown capsule: the normal is radial from the axis.
                Vector3 p = a + d * t;
                Vector3 c = Vector3.Lerp(s.A, s.B, SegmentParam(s.A, s.B, p));
                Vector3 n0 = p - c;
                normal = n0.sqrMagnitude > 1e-12f ? n0.normalized : -d;
                point = c + normal * s.Radius;
                return true;
            }
            if (!s.IsBox && (s.B - s.A).sqrMagnitude < 1e-12f)
            {
                Vector3 q = Vector3.Lerp(a + d * t, b + d * t, SegmentParam(a + d * t, b + d * t, s.A));
                Vector3 n1 = q - s.A;
                normal = n1.sqrMagnitude > 1e-12f ? n1.normalized : -d;
                point = s.A + normal * s.Radius;
                return true;
            }
            SegmentDistance(s, a + d * t, b + d * t, out Vector3 onSegment, out Vector3 onShape);
            Vector3 n = onSegment - onShape;
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
            point = onShape;
            return true;
        }

        /// <summary>First t in [0, tMax] where gap(t) - r reaches zero; gap is convex in t.</summary>
        static float ConvexRoot(PhysShape s, Vector3 a, Vector3 b, float r, Vector3 d, float tMax)
        {
            if (float.IsInfinity(tMax) || tMax < 0f) return -1f;
            float lo = 0f, hi = tMax;
            if (Gap(s, a, b, r, d, hi) > 0f)
            {
                // Find the minimum of the convex gap; no root if it stays positive.
                const float g = 0.618034f;
                float x1 = hi - g * hi, x2 = g * hi;
                float f1 = Gap(s, a, b, r, d, x1), f2 = Gap(s, a, b, r, d, x2);
                float l = 0f, h = hi;
                for (int i = 0; i < 26 && f1 > 0f && f2 > 0f; i++)
                {
                    if (f1 <= f2) { h = x2; x2 = x1; f2 = f1; x1 = h - g * (h - l); f1 = Gap(s, a, b, r, d, x1); }
                    else { l = x1; x1 = x2; f1 = f2; x2 = l + g * (h - l); f2 = Gap(s, a, b, r, d, x2); }
                }
                if (f1 <= 0f) hi = x1;
                else if (f2 <= 0f) hi = x2;
                else return -1f;
            }
            for (int i = 0; i < 26; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Gap(s, a, b, r, d, mid) > 0f) lo = mid;
                else hi = mid;
            }
            return lo;
        }

        static float Gap(PhysShape s, Vector3 a, Vector3 b, float r, Vector3 d, float t)
        {
            return SegmentDistance(s, a + d * t, b + d * t, out _, out _) - r;
        }

        /// <summary>How to push the capsule [a,b] of radius r out of the shape: direction and depth (> 0 when overlapping).</summary>
        public static bool Penetration(PhysShape s, Vector3 a, Vector3 b, float r, out Vector3 normal, out float depth, out Vector3 point)
        {
            float dist = SegmentDistance(s, a, b, out Vector3 onSegment, out Vector3 onShape);
            point = onShape;
            if (dist > 1e-5f)
            {
                normal = (onSegment - onShape) / dist;
                depth = r - dist;
                return depth > 0f;
            }
            InsideExit(s, onSegment, out normal, out float inside);
            // The segment's far end may stick out further along the exit normal.
            float ea = Vector3.Dot(a - onSegment, normal), eb = Vector3.Dot(b - onSegment, normal);
            depth = inside + r + Mathf.Max(0f, -Mathf.Min(ea, eb));
            return true;
        }
    }
}
