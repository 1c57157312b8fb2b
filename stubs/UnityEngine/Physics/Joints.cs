// Stand-in for Unity's Joint, CharacterJoint, FixedJoint and the joint limit structs (see README): the
// settings are held; Physics.Simulate only keeps a joined body at its distance from the connected body.
namespace UnityEngine
{
    public struct SoftJointLimit
    {
        public float limit;
        public float bounciness;
        public float contactDistance;
    }

    public struct SoftJointLimitSpring
    {
        public float spring;
        public float damper;
    }

    public class Joint : Component
    {
        Rigidbody m_Connected;
        internal bool m_HasRest;
        internal float m_RestLength;

        public Rigidbody connectedBody
        {
            get { return m_Connected; }
            set
            {
                m_Connected = value;
                m_HasRest = false;
            }
        }

        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
        public Vector3 currentForce => Vector3.zero;
        public Vector3 currentTorque => Vector3.zero;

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

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimitSpring twistLimitSpring { get; set; }
        public SoftJointLimitSpring swingLimitSpring { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; } = new SoftJointLimit { limit = -20f };
        public SoftJointLimit highTwistLimit { get; set; } = new SoftJointLimit { limit = 70f };
        public SoftJointLimit swing1Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public SoftJointLimit swing2Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    public class FixedJoint : Joint
    {
    }
}
