// Stand-in for Unity's UnityEngine.CharacterController (see README): an upright capsule collider whose Move
// sweeps against the solid colliders around it, slides along what blocks it, steps over low ledges and
// reports isGrounded, collisionFlags, velocity and OnControllerColliderHit.
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        /// <summary>
        /// Move stops Gap short of what it hits, and skinWidth only enlarges the search box,
        /// whereas Unity keeps the capsule skinWidth away from colliders.
        /// </summary>
        const float Gap = 0.002f;
        /// <summary>Shorter moves are ignored (Unity's default minMoveDistance).</summary>
        const float MinMoveDistance = 0.001f;

        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override PhysShape GetShape()
        {
            Vector3 s = AbsScale(transform);
            float r = Mathf.Abs(radius) * Mathf.Max(s.x, s.z);
            float half = Mathf.Max(0f, Mathf.Abs(height) * s.y * 0.5f - r);
            Vector3 c = transform.position + Vector3.Scale(center, transform.lossyScale);
            return PhysShape.Capsule(c - Vector3.up * half, c + Vector3.up * half, r);
        }

        struct Hit
        {
            public Collider Collider;
            public float Distance;
            public Vector3 Point;
            public Vector3 Normal;
        }

        /// <summary>A solid collider near the move, with its shape (nothing else moves during Move).</summary>
        struct Obstacle
        {
            public Collider Collider;
            public PhysShape Shape;
        }

        List<Obstacle> Obstacles(Bounds reach)
        {
            List<Obstacle> list = new List<Obstacle>();
            foreach (Collider c in Physics.LiveColliders())
            {
                if (ReferenceEquals(c, this) || c.isTrigger) continue;
                if (!Physics.Detects(c.attachedRigidbody)) continue;
                if (!Physics.CanCollide(this, c)) continue;
                PhysShape s = c.GetShape();
                if (!Physics.BoundsOverlap(s.WorldBounds(), reach)) continue;
                list.Add(new Obstacle { Collider = c, Shape = s });
            }
            return list;
        }

        bool Sweep(List<Obstacle> obstacles, PhysShape me, Vector3 dir, float dist, out Hit hit)
        {
            hit = new Hit();
            hit.Distance = float.MaxValue;
            foreach (Obstacle o in obstacles)
            {
                PhysShape s = o.Shape;
                if (!PhysGeo.Sweep(s, me.A, me.B, me.Radius, dir, dist, out float d, out Vector3 point, out Vector3 normal, out bool inside))
                    continue;
                if (inside)
                {
                    PhysGeo.Penetration(s, me.A, me.B, me.Radius, out normal, out _, out point);
                    if (Vector3.Dot(dir, normal) >= 0f) continue;
                    d = 0f;
                }
                if (d < hit.Distance)
                {
                    hit.Collider = o.Collider;
                    hit.Distance = d;
                    hit.Point = point;
                    hit.Normal = normal;
                }
            }
            return hit.Collider != null;
        }

        CollisionFlags Classify(PhysShape me, Hit hit)
        {
            float lower = Mathf.Min(me.A.y, me.B.y), upper = Mathf.Max(me.A.y, me.B.y);
            float tol = me.Radius * 0.1f;
            if (hit.Normal.y > 1e-3f && hit.Point.y < lower - tol) return CollisionFlags.Below;
            if (hit.Normal.y < -1e-3f && hit.Point.y > upper + tol) return CollisionFlags.Above;
            return CollisionFlags.Sides;
        }

        /// <summary>Moves by motion, stopped or deflected by solid colliders; returns where it was blocked.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsLive) return CollisionFlags.None;
            Vector3 start = transform.position;
            float dt = Time.deltaTime;
            // The threshold is fixed here, whereas Unity exposes it as the settable
            // minMoveDistance property.
            if (motion.magnitude < MinMoveDistance)
            {
                velocity = Vector3.zero;
                return collisionFlags;
            }

            PhysShape shape = GetShape();
            Vector3 offset = shape.Center - start;
            Vector3 pos = start;
            Bounds own = shape.WorldBounds();
            Bounds reach = new Bounds(own.center, own.size + Vector3.one * (2f * (motion.magnitude + stepOffset + skinWidth + 0.1f)));
            List<Obstacle> obstacles = Obstacles(reach);

            for (int iter = 0; iter < 3; iter++)
            {
                bool moved = false;
                foreach (Obstacle o in obstacles)
                {
                    PhysShape me = shape.Moved(pos - start);
                    if (PhysGeo.Penetration(o.Shape, me.A, me.B, me.Radius, out Vector3 n, out float depth, out _) && depth > 1e-4f)
                    {
                        pos += n * (depth + Gap);
                        moved = true;
                    }
                }
                if (!moved) break;
            }

            float cosLimit = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            CollisionFlags flags = CollisionFlags.None;
            List<Hit> hits = new List<Hit>();
            Vector3 remaining = motion;
            bool stepped = false;
            for (int iter = 0; iter < 6; iter++)
            {
                float len = remaining.magnitude;
                if (len < 1e-6f) break;
                Vector3 dir = remaining / len;
                PhysShape me = shape.Moved(pos - start);
                if (!Sweep(obstacles, me, dir, len + Gap, out Hit hit))
                {
                    pos += remaining;
                    break;
                }
                float move = Mathf.Clamp(hit.Distance - Gap, 0f, len);
                pos += dir * move;
                remaining -= dir * move;
                CollisionFlags kind = Classify(me.Moved(dir * move), hit);
                hits.Add(hit);

                bool walkable = kind == CollisionFlags.Below && hit.Normal.y >= cosLimit;
                float bottom = Mathf.Min(me.A.y, me.B.y) + dir.y * move - me.Radius;
                if (!walkable && kind != CollisionFlags.Above && !stepped && stepOffset > 0f && hit.Point.y - bottom <= stepOffset + Gap
                    && (isGrounded || (flags & CollisionFlags.Below) != 0))
                {
                    stepped = true;
                    if (TryStep(obstacles, shape, start, ref pos, ref remaining, cosLimit))
                    {
                        flags |= CollisionFlags.Below;
                        continue;
                    }
                }
                flags |= kind;

                float into = Vector3.Dot(remaining, hit.Normal);
                if (walkable)
                {
                    // Walkable ground: the downward part stops here, the rest follows the slope.
                    if (remaining.y < 0f) remaining.y = 0f;
                    into = Vector3.Dot(remaining, hit.Normal);
                    if (into < 0f) remaining -= hit.Normal * into;
                }
                else
                {
                    if (into < 0f) remaining -= hit.Normal * into;
                    // Too steep to climb: sliding may not lift the character.
                    if (kind != CollisionFlags.Above && motion.y <= 0f && remaining.y > 0f) remaining.y = 0f;
                }
            }

            transform.position = pos;
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            velocity = dt > 0f ? (pos - start) / dt : Vector3.zero;

            foreach (Hit h in hits)
            {
                if (this == null || h.Collider == null) break;
                ControllerColliderHit info = new ControllerColliderHit();
                // Only m_Normal is assigned, so the collider and point recorded in h are not
                // passed on, whereas Unity's hit also reports the collider, point, move direction
                // and move length.
                info.m_Normal = h.Normal;
                try
                {
                    gameObject.SendMessage("OnControllerColliderHit", info, SendMessageOptions.DontRequireReceiver);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return flags;
        }

        /// <summary>Up by stepOffset, across, then down onto walkable ground; kept only if it gets further.</summary>
        bool TryStep(List<Obstacle> obstacles, PhysShape shape, Vector3 start, ref Vector3 pos, ref Vector3 remaining, float cosLimit)
        {
            Vector3 across = new Vector3(remaining.x, 0f, remaining.z);
            float acrossLen = across.magnitude;
            if (acrossLen < 1e-5f) return false;
            Vector3 p = pos;
            float up = stepOffset;
            if (Sweep(obstacles, shape.Moved(p - start), Vector3.up, up + Gap, out Hit h)) up = Mathf.Max(0f, h.Distance - Gap);
            p += Vector3.up * up;
            Vector3 dir = across / acrossLen;
            float go = acrossLen;
            if (Sweep(obstacles, shape.Moved(p - start), dir, acrossLen + Gap, out h)) go = Mathf.Max(0f, h.Distance - Gap);
            if (go < 1e-4f) return false;
            p += dir * go;
            float down = up + Gap + 0.01f;
            if (!Sweep(obstacles, shape.Moved(p - start), Vector3.down, down, out h) || h.Normal.y < cosLimit) return false;
            p += Vector3.down * Mathf.Max(0f, h.Distance - Gap);
            pos = p;
            remaining = new Vector3(0f, remaining.y < 0f ? 0f : remaining.y, 0f) + dir * (acrossLen - go);
            return true;
        }
    }
}
