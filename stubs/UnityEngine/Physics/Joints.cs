// Stand-in for Unity's Joint, CharacterJoint and the joint limit structs (see README): the
// settings are held; Physics.Simulate only keeps a joined body at its distance from the connected body.
namespace UnityEngine
{
    public struct SoftJointLimit
    {
        /// <summary>
        /// Unity's SoftJointLimit also carries bounciness and contactDistance, which this stub does
        /// not hold.
        /// </summary>
        public float limit;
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

        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }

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
        public SoftJointLimitSpring twistLimitSpring { get; set; }
        public SoftJointLimitSpring swingLimitSpring { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; } = new SoftJointLimit { limit = -20f };
        public SoftJointLimit highTwistLimit { get; set; } = new SoftJointLimit { limit = 70f };
        public SoftJointLimit swing1Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public SoftJointLimit swing2Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public bool enableProjection { get; set; }
    }
}
