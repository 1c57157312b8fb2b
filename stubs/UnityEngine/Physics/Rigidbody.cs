// Stand-in for Unity's UnityEngine.Rigidbody (see README): state that Physics.Simulate integrates each fixed
// step (gravity, forces, damping); VelocityChange/Impulse apply at once, Force/Acceleration at
// the next step.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        Vector3 m_Velocity;
        Vector3 m_AngularVelocity;
        bool m_Kinematic;
        internal Vector3 m_ForceAccel;
        internal Vector3 m_TorqueAccel;
        internal bool m_HasMovePosition;
        internal Vector3 m_MovePosition;
        internal bool m_HasMoveRotation;
        internal Quaternion m_MoveRotation;
        /// <summary>Velocity of a kinematic body from its last MovePosition, for contacts.</summary>
        internal Vector3 m_KinematicVelocity;

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public bool detectCollisions { get; set; } = true;

        public bool isKinematic
        {
            get { return m_Kinematic; }
            set { m_Kinematic = value; }
        }

        public Vector3 linearVelocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return m_AngularVelocity; }
            set { m_AngularVelocity = value; }
        }

        /// <summary>The body's world position (its transform's).</summary>
        public Vector3 position
        {
            get { return transform.position; }
            // Writing the position moves the transform at once in this stub; in Unity the
            // transform follows a set Rigidbody.position only after the next physics step.
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            // Rotation is the same: written straight to the transform here, but applied by Unity
            // only at the next physics step.
            set { transform.rotation = value; }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_Kinematic) return;
            float m = Mathf.Max(mass, 1e-7f);
            switch (mode)
            {
                case ForceMode.VelocityChange: m_Velocity += force; break;
                case ForceMode.Impulse: m_Velocity += force / m; break;
                case ForceMode.Acceleration: m_ForceAccel += force; break;
                default: m_ForceAccel += force / m; break;
            }
        }

        /// <summary>Torque, treating the body as a unit-inertia solid (inertia = mass).</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_Kinematic) return;
            float m = Mathf.Max(mass, 1e-7f);
            switch (mode)
            {
                case ForceMode.VelocityChange: m_AngularVelocity += torque; break;
                case ForceMode.Impulse: m_AngularVelocity += torque / m; break;
                case ForceMode.Acceleration: m_TorqueAccel += torque; break;
                default: m_TorqueAccel += torque / m; break;
            }
        }

        /// <summary>Bodies never sleep here, so there is nothing to wake.</summary>
        public void WakeUp()
        {
        }

        internal Vector3 RawVelocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; }
        }

        internal Vector3 RawAngularVelocity
        {
            get { return m_AngularVelocity; }
            set { m_AngularVelocity = value; }
        }

        /// <summary>Velocity other bodies see in a contact.</summary>
        internal Vector3 ContactVelocity => m_Kinematic ? m_KinematicVelocity : m_Velocity;

        internal bool IsLive
        {
            get
            {
                if (this == null) return false;
                GameObject go = gameObject;
                return go != null && go.activeInHierarchy && !go.IsPrefabAsset;
            }
        }

        internal override void OnAttached()
        {
            base.OnAttached();
            Physics.Register(this);
        }

        internal override void OnDetached()
        {
            Physics.Unregister(this);
            base.OnDetached();
        }
    }
}
