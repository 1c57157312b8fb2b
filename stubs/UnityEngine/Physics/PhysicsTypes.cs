// Stand-in for Unity's physics value types and enums (see README): RaycastHit, ContactPoint, Collision,
// ControllerColliderHit, PhysicsMaterial, ForceMode and the other physics enums.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    /// <summary>
    /// Unity also defines Extrapolate (2); this stub has only None and Interpolate.
    /// </summary>
    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    /// <summary>
    /// This stub lacks Unity's Discrete (0) and Continuous (1), so a field of this type left at its
    /// default holds 0, which has no name here, though in Unity it is Discrete.
    /// </summary>
    public enum CollisionDetectionMode
    {
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public enum PhysicsMaterialCombine
    {
        Average = 0,
        Minimum = 2,
        Multiply = 1,
        Maximum = 3
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public float bounciness;
        public PhysicsMaterialCombine frictionCombine = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine = PhysicsMaterialCombine.Average;

        public PhysicsMaterial()
        {
        }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        internal static float Combine(float a, float b, PhysicsMaterialCombine ma, PhysicsMaterialCombine mb)
        {
            // Like Unity, the combine mode with the higher priority wins: Average < Minimum < Multiply < Maximum.
            PhysicsMaterialCombine mode = Priority(ma) >= Priority(mb) ? ma : mb;
            switch (mode)
            {
                case PhysicsMaterialCombine.Minimum: return Mathf.Min(a, b);
                case PhysicsMaterialCombine.Multiply: return a * b;
                case PhysicsMaterialCombine.Maximum: return Mathf.Max(a, b);
                default: return (a + b) * 0.5f;
            }
        }

        static int Priority(PhysicsMaterialCombine m)
        {
            switch (m)
            {
                case PhysicsMaterialCombine.Minimum: return 1;
                case PhysicsMaterialCombine.Multiply: return 2;
                case PhysicsMaterialCombine.Maximum: return 3;
                default: return 0;
            }
        }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body != null) return body.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Normal;

        public Vector3 normal => m_Normal;
    }

    /// <summary>What one side of a contact pair receives in OnCollisionEnter/Stay/Exit.</summary>
    public class Collision
    {
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        internal Vector3 m_RelativeVelocity;

        /// <summary>This body's velocity minus the other's, before the contact was solved.</summary>
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public class ControllerColliderHit
    {
        internal Vector3 m_Normal;

        public Vector3 normal => m_Normal;
    }
}
