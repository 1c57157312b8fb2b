// Stand-in for Unity's physics step (see README): Physics.Simulate integrates the non-kinematic Rigidbodies,
// sweeps them (as spheres) against static, kinematic and character colliders with bounce and friction from
// the materials, separates overlapping bodies, keeps jointed bodies at their distance, and sends the
// OnCollision* and OnTrigger* messages for pairs that begin, go on and end.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        sealed class BodySphere
        {
            public Collider Collider;
            public Vector3 Offset;
            public float Radius;
        }

        sealed class BodyState
        {
            public Rigidbody Body;
            public Vector3 Start;
            public Vector3 Pos;
            public Quaternion Rot;
            public Vector3 V;
            public Vector3 W;
            public float InvMass;
            public int Depth;
            public readonly List<BodySphere> Spheres = new List<BodySphere>();
        }

        struct Contact
        {
            public Collider A;
            public Collider B;
            public Vector3 Normal;
            public Vector3 RelativeVelocity;
            public Vector3 Impulse;
        }

        static Dictionary<Pair, Contact> s_Contacts = new Dictionary<Pair, Contact>();
        static Dictionary<Pair, Pair> s_Triggers = new Dictionary<Pair, Pair>();
        const float Margin = 0.01f;

        /// <summary>One physics step of the given length (the engine loop calls it once per fixed step).</summary>
        public static void Simulate(float step)
        {
            if (step <= 0f) return;

            // Scripted moves first, so colliders are read at their new places.
            List<BodyState> states = new List<BodyState>();
            Dictionary<Rigidbody, BodyState> byBody = new Dictionary<Rigidbody, BodyState>(ReferenceEqualityComparer.Instance);
            foreach (Rigidbody rb in s_Bodies.ToArray())
            {
                if (rb == null || !rb.IsLive) continue;
                Transform t = rb.transform;
                if (rb.m_HasMovePosition)
                {
                    rb.m_KinematicVelocity = (rb.m_MovePosition - t.position) / step;
                    t.position = rb.m_MovePosition;
                    rb.m_HasMovePosition = false;
                }
                else
                {
                    rb.m_KinematicVelocity = Vector3.zero;
                }
                if (rb.m_HasMoveRotation)
                {
                    t.rotation = rb.m_MoveRotation;
                    rb.m_HasMoveRotation = false;
                }
                if (rb.isKinematic) continue;
                BodyState st = new BodyState();
                st.Body = rb;
                st.Start = t.position;
                st.Pos = st.Start;
                st.Rot = t.rotation;
                st.V = rb.RawVelocity;
                st.W = rb.RawAngularVelocity;
                st.InvMass = 1f / Mathf.Max(rb.mass, 1e-6f);
                for (Transform p = t.parent; p != null; p = p.parent) st.Depth++;
                states.Add(st);
                byBody[rb] = st;
            }

            List<Collider> live = LiveColliders();
            int n = live.Count;
            PhysShape[] shapes = new PhysShape[n];
            Bounds[] bounds = new Bounds[n];
            Rigidbody[] owners = new Rigidbody[n];
            bool[] solid = new bool[n];
            for (int i = 0; i < n; i++)
            {
                Collider c = live[i];
                shapes[i] = c.GetShape();
                bounds[i] = shapes[i].WorldBounds();
                owners[i] = c.attachedRigidbody;
                solid[i] = !c.isTrigger && Detects(owners[i]);
                if (solid[i] && owners[i] != null && byBody.TryGetValue(owners[i], out BodyState st))
                {
                    BodySphere sp = new BodySphere();
                    sp.Collider = c;
                    sp.Offset = shapes[i].Center - st.Start;
                    sp.Radius = SphereRadius(shapes[i]);
                    st.Spheres.Add(sp);
                }
            }

            bool[] obstacle = new bool[n];
            for (int i = 0; i < n; i++) obstacle[i] = solid[i] && !IsDynamic(owners[i], byBody);
            Dictionary<Pair, Contact> contacts = new Dictionary<Pair, Contact>();

            // Integrate and sweep each dynamic body against everything that is not itself dynamic.
            foreach (BodyState st in states)
            {
                Rigidbody rb = st.Body;
                if (rb.useGravity) st.V += gravity * step;
                st.V += rb.m_ForceAccel * step;
                st.W += rb.m_TorqueAccel * step;
                rb.m_ForceAccel = Vector3.zero;
                rb.m_TorqueAccel = Vector3.zero;
                st.V *= 1f / (1f + step * Mathf.Max(0f, rb.linearDamping));
                st.W *= 1f / (1f + step * Mathf.Max(0f, rb.angularDamping));
                if (st.W.magnitude > rb.maxAngularVelocity) st.W = st.W.normalized * rb.maxAngularVelocity;

                float timeLeft = step;
                for (int iter = 0; iter < 4 && timeLeft > 0f; iter++)
                {
                    Vector3 disp = st.V * timeLeft;
                    float len = disp.magnitude;
                    if (len < 1e-9f) break;
                    Vector3 dir = disp / len;
                    float best = float.MaxValue;
                    int bestIndex = -1;
                    BodySphere bestSphere = null;
                    Vector3 bestNormal = Vector3.zero;
                    foreach (BodySphere sp in st.Spheres)
                    {
                        Vector3 c = st.Pos + sp.Offset;
                        for (int i = 0; i < n; i++)
                        {
                            if (!obstacle[i] || !RayTouchesBounds(bounds[i], sp.Radius + 1e-3f, c, dir, len)) continue;
                            if (!CanCollide(sp.Collider, live[i])) continue;
                            if (!PhysGeo.Sweep(shapes[i], c, c, sp.Radius, dir, len, out float dist, out _, out Vector3 normal, out bool inside))
                                continue;
                            if (inside)
                            {
                                PhysGeo.Penetration(shapes[i], c, c, sp.Radius, out normal, out _, out _);
                                if (Vector3.Dot(st.V - OtherVelocity(live[i], owners[i]), normal) >= 0f) continue;
                                dist = 0f;
                            }
                            if (dist < best)
                            {
                                best = dist;
                                bestIndex = i;
                                bestSphere = sp;
                                bestNormal = normal;
                            }
                        }
                    }
                    if (bestIndex < 0)
                    {
                        st.Pos += disp;
                        break;
                    }
                    float move = Mathf.Max(0f, best - 1e-4f);
                    st.Pos += dir * move;
                    timeLeft -= timeLeft * (move / len);
                    Resolve(st, bestSphere, live[bestIndex], owners[bestIndex], bestNormal, contacts);
                }

                if (st.W.sqrMagnitude > 1e-12f)
                {
                    float w = st.W.magnitude;
                    st.Rot = Quaternion.AngleAxis(w * step * Mathf.Rad2Deg, st.W / w) * st.Rot;
                }
            }

            // Push bodies out of what they still overlap, and note resting contacts.
            foreach (BodyState st in states)
            {
                foreach (BodySphere sp in st.Spheres)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (!obstacle[i]) continue;
                        Vector3 c = st.Pos + sp.Offset;
                        if (!BoundsOverlap(bounds[i], new Bounds(c, Vector3.one * (2f * (sp.Radius + Margin))))) continue;
                        if (!CanCollide(sp.Collider, live[i])) continue;
                        if (!PhysGeo.Penetration(shapes[i], c, c, sp.Radius + Margin, out Vector3 normal, out float depth, out _)) continue;
                        float push = depth - Margin;
                        if (push > 0f) st.Pos += normal * push;
                        Resolve(st, sp, live[i], owners[i], normal, contacts);
                    }
                }
            }

            // Dynamic bodies against each other: separate and exchange momentum along the normal.
            for (int a = 0; a < states.Count; a++)
            {
                for (int b = a + 1; b < states.Count; b++)
                {
                    BodyState sa = states[a], sb = states[b];
                    foreach (BodySphere pa in sa.Spheres)
                    {
                        foreach (BodySphere pb in sb.Spheres)
                        {
                            if (!CanCollide(pa.Collider, pb.Collider)) continue;
                            Vector3 ca = sa.Pos + pa.Offset, cb = sb.Pos + pb.Offset;
                            Vector3 d = ca - cb;
                            float dist = d.magnitude, reach = pa.Radius + pb.Radius;
                            if (dist >= reach + Margin) continue;
                            Vector3 nrm = dist > 1e-6f ? d / dist : Vector3.up;
                            float wsum = sa.InvMass + sb.InvMass;
                            if (dist < reach)
                            {
                                float overlap = reach - dist;
                                sa.Pos += nrm * (overlap * sa.InvMass / wsum);
                                sb.Pos -= nrm * (overlap * sb.InvMass / wsum);
                            }
                            // Two dynamic bodies exchange only a normal impulse here, with no
                            // friction or spin transfer. Unity also applies the materials'
                            // friction to such pairs.
                            Vector3 rel = sa.V - sb.V;
                            float vn = Vector3.Dot(rel, nrm);
                            Vector3 impulse = Vector3.zero;
                            if (vn < 0f)
                            {
                                float e = -vn < BounceThreshold ? 0f : Bounce(pa.Collider, pb.Collider);
                                float j = -(1f + e) * vn / wsum;
                                sa.V += nrm * (j * sa.InvMass);
                                sb.V -= nrm * (j * sb.InvMass);
                                impulse = nrm * j;
                            }
                            AddContact(contacts, pa.Collider, pb.Collider, nrm, rel, impulse);
                        }
                    }
                }
            }

            SolveJoints(byBody);

            // Write the new poses, parents before children.
            states.Sort((x, y) => x.Depth.CompareTo(y.Depth));
            foreach (BodyState st in states)
            {
                Transform t = st.Body.transform;
                t.SetPositionAndRotation(st.Pos, st.Rot);
                st.Body.RawVelocity = st.V;
                st.Body.RawAngularVelocity = st.W;
            }

            SendCollisionMessages(contacts);
            UpdateTriggers();
        }

        /// <summary>Does a collider with this body (or none) take part in contacts (its detectCollisions)?</summary>
        internal static bool Detects(Rigidbody owner)
        {
            return owner == null || owner.detectCollisions;
        }

        static bool IsDynamic(Rigidbody owner, Dictionary<Rigidbody, BodyState> byBody)
        {
            return owner != null && byBody.ContainsKey(owner);
        }

        /// <summary>A body collider as a sphere: exact for spheres, the largest extent for boxes and capsules.</summary>
        static float SphereRadius(PhysShape s)
        {
            // Boxes and capsules become one bounding sphere here: a box's largest half-extent, or
            // half the capsule segment plus its radius. Unity sweeps the actual shape, so corners
            // and flat faces of dynamic bodies behave differently.
            if (s.IsBox) return Mathf.Max(s.Half.x, Mathf.Max(s.Half.y, s.Half.z));
            return (s.B - s.A).magnitude * 0.5f + s.Radius;
        }

        static Vector3 OtherVelocity(Collider c, Rigidbody owner)
        {
            if (owner != null) return owner.ContactVelocity;
            CharacterController cc = c as CharacterController;
            return cc != null ? cc.velocity : Vector3.zero;
        }

        static PhysicsMaterial MaterialOf(Collider c)
        {
            return c.sharedMaterial;
        }

        static float Bounce(Collider a, Collider b)
        {
            PhysicsMaterial ma = MaterialOf(a), mb = MaterialOf(b);
            return PhysicsMaterial.Combine(ma != null ? ma.bounciness : 0f, mb != null ? mb.bounciness : 0f,
                ma != null ? ma.bounceCombine : PhysicsMaterialCombine.Average, mb != null ? mb.bounceCombine : PhysicsMaterialCombine.Average);
        }

        static float Friction(Collider a, Collider b)
        {
            PhysicsMaterial ma = MaterialOf(a), mb = MaterialOf(b);
            // Only dynamicFriction is read here. staticFriction is ignored, whereas Unity also
            // uses staticFriction for bodies at rest. The 0.6 fallback used when there is no
            // material matches Unity's default material.
            return PhysicsMaterial.Combine(ma != null ? ma.dynamicFriction : 0.6f, mb != null ? mb.dynamicFriction : 0.6f,
                ma != null ? ma.frictionCombine : PhysicsMaterialCombine.Average, mb != null ? mb.frictionCombine : PhysicsMaterialCombine.Average);
        }

        /// <summary>
        /// Contact of a dynamic body's sphere with a non-dynamic collider (normal points toward the body):
        /// bounce along the normal (none under BounceThreshold), Coulomb friction that turns sliding into rolling.
        /// </summary>
        static void Resolve(BodyState st, BodySphere sp, Collider other, Rigidbody otherBody, Vector3 normal,
            Dictionary<Pair, Contact> contacts)
        {
            Vector3 rel = st.V - OtherVelocity(other, otherBody);
            float vn = Vector3.Dot(rel, normal);
            Vector3 impulse = Vector3.zero;
            if (vn < 0f)
            {
                float e = -vn < BounceThreshold ? 0f : Bounce(sp.Collider, other);
                Vector3 dvn = normal * (-(1f + e) * vn);
                float r = Mathf.Max(sp.Radius, 1e-4f);
                Vector3 slip = rel - normal * vn + Vector3.Cross(st.W, -normal * r);
                // The -2/7 and -2.5/r factors come from the inertia of a solid sphere of radius r.
                // Every body spins as such a sphere, whatever its rb.inertiaTensor, unlike Unity,
                // which uses the body's inertia tensor.
                Vector3 dvt = slip * (-2f / 7f);
                float limit = Friction(sp.Collider, other) * dvn.magnitude;
                if (dvt.magnitude > limit) dvt = dvt.normalized * limit;
                st.V += dvn + dvt;
                st.W += Vector3.Cross(normal, dvt) * (-2.5f / r);
                impulse = (dvn + dvt) * st.Body.mass;
            }
            AddContact(contacts, sp.Collider, other, normal, rel, impulse);
        }

        static void AddContact(Dictionary<Pair, Contact> contacts, Collider a, Collider b, Vector3 normal,
            Vector3 rel, Vector3 impulse)
        {
            Pair key = new Pair(a, b);
            if (contacts.TryGetValue(key, out Contact old) && (old.Impulse.sqrMagnitude >= impulse.sqrMagnitude)) return;
            Contact c = new Contact();
            c.A = a;
            c.B = b;
            c.Normal = normal;
            c.RelativeVelocity = rel;
            c.Impulse = impulse;
            contacts[key] = c;
        }

        /// <summary>Keeps each jointed dynamic body at the distance it had from its connected body.</summary>
        static void SolveJoints(Dictionary<Rigidbody, BodyState> byBody)
        {
            // Every Joint is handled as a rigid distance between the two bodies' positions.
            // Anchors, connectedAnchor, rotation limits, springs and break forces are all ignored,
            // unlike Unity, where each joint type has its own constraint around its anchors.
            if (s_Joints.Count == 0) return;
            for (int iter = 0; iter < 4; iter++)
            {
                foreach (Joint j in s_Joints)
                {
                    if (j == null || j.connectedBody == null || !j.gameObject.activeInHierarchy || j.gameObject.IsPrefabAsset) continue;
                    Rigidbody body = j.GetComponent<Rigidbody>();
                    if (body == null) continue;
                    byBody.TryGetValue(body, out BodyState a);
                    byBody.TryGetValue(j.connectedBody, out BodyState b);
                    if (a == null && b == null)
                    {
                        j.m_HasRest = false;
                        continue;
                    }
                    if (!j.m_HasRest)
                    {
                        j.m_RestLength = ((a != null ? a.Start : body.transform.position) - (b != null ? b.Start : j.connectedBody.transform.position)).magnitude;
                        j.m_HasRest = true;
                    }
                    Vector3 pa = a != null ? a.Pos : body.transform.position;
                    Vector3 pb = b != null ? b.Pos : j.connectedBody.transform.position;
                    Vector3 d = pa - pb;
                    float len = d.magnitude;
                    if (len < 1e-6f) continue;
                    Vector3 nrm = d / len;
                    float wa = a != null ? a.InvMass : 0f, wb = b != null ? b.InvMass : 0f;
                    float corr = (len - j.m_RestLength) / (wa + wb);
                    if (a != null) a.Pos -= nrm * (corr * wa);
                    if (b != null) b.Pos += nrm * (corr * wb);
                    Vector3 va = a != null ? a.V : Vector3.zero, vb = b != null ? b.V : Vector3.zero;
                    float vn = Vector3.Dot(va - vb, nrm) / (wa + wb);
                    if (a != null) a.V -= nrm * (vn * wa);
                    if (b != null) b.V += nrm * (vn * wb);
                }
            }
        }

        static void Send(GameObject go, string message, object arg)
        {
            if (go == null) return;
            try
            {
                go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Sends to the collider's GameObject and, when different, its Rigidbody's GameObject.</summary>
        static void SendBoth(Collider c, string message, object arg)
        {
            if (c == null) return;
            GameObject go = c.gameObject;
            Send(go, message, arg);
            Rigidbody rb = c.attachedRigidbody;
            if (rb != null && !ReferenceEquals(rb.gameObject, go)) Send(rb.gameObject, message, arg);
        }

        static Collision MakeCollision(Vector3 normal, Vector3 rel)
        {
            // The Collision built here carries only relativeVelocity and a single ContactPoint
            // with its normal. Contact position, separation, impulse and the other collider,
            // rigidbody and gameObject are left unset, whereas Unity fills these from the contact.
            Collision col = new Collision();
            col.m_RelativeVelocity = rel;
            ContactPoint cp = new ContactPoint();
            cp.m_Normal = normal;
            col.m_Contacts = new[] { cp };
            return col;
        }

        static void SendCollision(Contact c, string message)
        {
            if (c.A == null || c.B == null) return;
            SendBoth(c.A, message, MakeCollision(c.Normal, c.RelativeVelocity));
            if (c.A == null || c.B == null) return;
            SendBoth(c.B, message, MakeCollision(-c.Normal, -c.RelativeVelocity));
        }

        /// <summary>
        /// The messages for this step's pairs against the last step's: prefix + "Enter" or "Stay" for each pair
        /// now, prefix + "Exit" for each pair gone that mayExit accepts.
        /// </summary>
        static List<KeyValuePair<string, T>> Transitions<T>(Dictionary<Pair, T> previous, Dictionary<Pair, T> now,
            string prefix, Func<T, bool> mayExit)
        {
            string enter = prefix + "Enter", stay = prefix + "Stay", exit = prefix + "Exit";
            List<KeyValuePair<string, T>> sends = new List<KeyValuePair<string, T>>();
            foreach (KeyValuePair<Pair, T> kv in now)
            {
                sends.Add(new KeyValuePair<string, T>(previous.ContainsKey(kv.Key) ? stay : enter, kv.Value));
            }
            foreach (KeyValuePair<Pair, T> kv in previous)
            {
                if (now.ContainsKey(kv.Key) || !mayExit(kv.Value)) continue;
                sends.Add(new KeyValuePair<string, T>(exit, kv.Value));
            }
            return sends;
        }

        static void SendCollisionMessages(Dictionary<Pair, Contact> contacts)
        {
            Dictionary<Pair, Contact> previous = s_Contacts;
            s_Contacts = contacts;
            foreach (KeyValuePair<string, Contact> s in Transitions(previous, contacts, "OnCollision", c => c.A != null && c.B != null))
            {
                SendCollision(s.Value, s.Key);
            }
        }

        /// <summary>Finds trigger overlaps (one side a Rigidbody or CharacterController) and sends enter/stay/exit.</summary>
        static void UpdateTriggers()
        {
            List<Collider> live = LiveColliders();
            int n = live.Count;
            PhysShape[] shapes = new PhysShape[n];
            Bounds[] bounds = new Bounds[n];
            Rigidbody[] owners = new Rigidbody[n];
            bool[] active = new bool[n];
            bool anyTrigger = false;
            for (int i = 0; i < n; i++)
            {
                owners[i] = live[i].attachedRigidbody;
                active[i] = Detects(owners[i]);
                if (live[i].isTrigger && active[i]) anyTrigger = true;
            }
            Dictionary<Pair, Pair> now = new Dictionary<Pair, Pair>();
            if (anyTrigger)
            {
                for (int i = 0; i < n; i++)
                {
                    shapes[i] = live[i].GetShape();
                    bounds[i] = shapes[i].WorldBounds();
                }
                for (int i = 0; i < n; i++)
                {
                    Collider t = live[i];
                    if (!t.isTrigger || !active[i]) continue;
                    for (int j = 0; j < n; j++)
                    {
                        if (j == i || !active[j]) continue;
                        Collider o = live[j];
                        if (o.isTrigger && j < i) continue;
                        bool moving = owners[i] != null || owners[j] != null || t is CharacterController || o is CharacterController;
                        if (!moving) continue;
                        if (owners[i] != null && ReferenceEquals(owners[i], owners[j])) continue;
                        if (!CanCollide(t, o)) continue;
                        if (!BoundsOverlap(bounds[i], bounds[j]) || !PhysGeo.Overlaps(shapes[i], shapes[j])) continue;
                        now[new Pair(t, o)] = new Pair(t, o);
                    }
                }
            }
            Dictionary<Pair, Pair> previous = s_Triggers;
            s_Triggers = now;
            List<KeyValuePair<string, Pair>> sends = Transitions(previous, now, "OnTrigger", p =>
            {
                Collider t = (Collider)p.X, o = (Collider)p.Y;
                return t != null && o != null && t.IsLive && o.IsLive;
            });
            foreach (KeyValuePair<string, Pair> s in sends)
            {
                Collider t = (Collider)s.Value.X, o = (Collider)s.Value.Y;
                if (t == null || o == null) continue;
                SendBoth(t, s.Key, o);
                if (t == null || o == null) continue;
                SendBoth(o, s.Key, t);
            }
        }
    }
}
