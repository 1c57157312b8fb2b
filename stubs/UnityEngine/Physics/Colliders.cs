// Stand-in for Unity's Collider, SphereCollider, BoxCollider, CapsuleCollider and MeshCollider (see README):
// plain shapes read from the transform on every use; a mesh collider counts as its mesh's bounds box.
namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;
        PhysicsMaterial m_Material;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger { get; set; }

        public PhysicsMaterial sharedMaterial
        {
            get { return m_Material; }
            set { m_Material = value; }
        }

        /// <summary>The collider's material (one shared object here, not an instance copy).</summary>
        public PhysicsMaterial material
        {
            get
            {
                if (m_Material == null) m_Material = new PhysicsMaterial();
                return m_Material;
            }
            set { m_Material = value; }
        }

        /// <summary>The Rigidbody on this GameObject or its nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                Transform t = transform;
                while (t != null)
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                    t = t.parent;
                }
                return null;
            }
        }

        public Bounds bounds => IsLive ? GetShape().WorldBounds() : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>Closest point on the collider to position (position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            return PhysGeo.ClosestPoint(GetShape(), position);
        }

        /// <summary>Enabled, on an active scene object (not a prefab asset), not destroyed.</summary>
        internal bool IsLive
        {
            get
            {
                if (this == null || !m_Enabled) return false;
                GameObject go = gameObject;
                return go != null && go.activeInHierarchy && !go.IsPrefabAsset;
            }
        }

        internal virtual PhysShape GetShape()
        {
            return PhysShape.Capsule(transform.position, transform.position, 0f);
        }

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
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

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override PhysShape GetShape()
        {
            Vector3 s = AbsScale(transform);
            Vector3 c = transform.TransformPoint(center);
            return PhysShape.Capsule(c, c, Mathf.Abs(radius) * Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override PhysShape GetShape()
        {
            return PhysShape.Box(transform.TransformPoint(center), transform.rotation, Vector3.Scale(size * 0.5f, AbsScale(transform)));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Local axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override PhysShape GetShape()
        {
            Vector3 s = AbsScale(transform);
            Vector3 axis;
            float along, across;
            if (direction == 0) { axis = Vector3.right; along = s.x; across = Mathf.Max(s.y, s.z); }
            else if (direction == 2) { axis = Vector3.forward; along = s.z; across = Mathf.Max(s.x, s.y); }
            else { axis = Vector3.up; along = s.y; across = Mathf.Max(s.x, s.z); }
            float r = Mathf.Abs(radius) * across;
            float half = Mathf.Max(0f, Mathf.Abs(height) * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = (transform.rotation * axis).normalized;
            return PhysShape.Capsule(c - w * half, c + w * half, r);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override PhysShape GetShape()
        {
            // A mesh collider with no mesh counts here as a unit box around the object's origin,
            // while in Unity a mesh collider without a mesh has no shape that queries or bodies
            // can hit.
            Bounds local = sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            return PhysShape.Box(transform.TransformPoint(local.center), transform.rotation, Vector3.Scale(local.extents, AbsScale(transform)));
        }
    }
}
