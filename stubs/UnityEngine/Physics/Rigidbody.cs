// Stand-in for Unity's UnityEngine.Rigidbody (see README): state that Physics.Simulate integrates each fixed
// step (gravity, forces, damping, constraints); VelocityChange/Impulse apply at once, Force/Acceleration at
// the next step.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        Vector3 m_Velocity;
        Vector3 m_AngularVelocity;
        bool m_Kinematic;
        bool m_Sleeping;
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
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public bool detectCollisions { get; set; } = true;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public bool automaticCenterOfMass { get; set; } = true;
        public bool automaticInertiaTensor { get; set; } = true;

        public bool isKinematic
        {
            get { return m_Kinematic; }
            set
            {
                m_Kinematic = value;
                if (!value) m_Sleeping = false;
            }
        }

        public Vector3 linearVelocity
        {
            get { return m_Velocity; }
            set
            {
                m_Velocity = value;
                m_Sleeping = false;
            }
        }

        [System.Obsolete("Use linearVelocity")]
        public Vector3 velocity
        {
            get { return linearVelocity; }
            set { linearVelocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return m_AngularVelocity; }
            set
            {
                m_AngularVelocity = value;
                m_Sleeping = false;
            }
        }

        public bool freezeRotation
        {
            get { return (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; }
            set
            {
                constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
            }
        }

        /// <summary>The body's world position (its transform's).</summary>
        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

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
            m_Sleeping = false;
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force)
        {
            AddForce(new Vector3(x, y, z), mode);
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            AddForce(transform.TransformDirection(force), mode);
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
            m_Sleeping = false;
        }

        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force)
        {
            AddTorque(new Vector3(x, y, z), mode);
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            AddTorque(transform.TransformDirection(torque), mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>Unity's explosion: force falls off linearly with distance, optional upward lift.</summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
            float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 center = worldCenterOfMass;
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 dir = center - from;
            float dist = (center - explosionPosition).magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 n = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.up;
            AddForce(n * (explosionForce * scale), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);
        }

        public Vector3 GetRelativePointVelocity(Vector3 relativePoint)
        {
            return GetPointVelocity(transform.TransformPoint(relativePoint));
        }

        /// <summary>Moves the body at the next physics step (a kinematic body gets the matching velocity for contacts).</summary>
        public void MovePosition(Vector3 position)
        {
            m_HasMovePosition = true;
            m_MovePosition = position;
        }

        public void MoveRotation(Quaternion rot)
        {
            m_HasMoveRotation = true;
            m_MoveRotation = rot;
        }

        public void Move(Vector3 position, Quaternion rotation)
        {
            MovePosition(position);
            MoveRotation(rotation);
        }

        public void Sleep()
        {
            m_Sleeping = true;
            m_Velocity = Vector3.zero;
            m_AngularVelocity = Vector3.zero;
        }

        public void WakeUp()
        {
            m_Sleeping = false;
        }

        public bool IsSleeping()
        {
            return m_Sleeping;
        }

        internal bool Sleeping
        {
            get { return m_Sleeping; }
            set { m_Sleeping = value; }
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

        public void ResetCenterOfMass()
        {
            centerOfMass = Vector3.zero;
        }

        public void ResetInertiaTensor()
        {
            inertiaTensor = Vector3.one;
        }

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
