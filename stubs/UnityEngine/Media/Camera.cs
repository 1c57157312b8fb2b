// Stand-in for Unity's Camera (see README): settings held, pinhole projection math done for real, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    /// <summary>
    /// Live cameras are kept in attach order. `main` is the first enabled, active camera tagged
    /// "MainCamera"; projections use Screen.width/height (or the target texture's size) and the
    /// camera's world position and rotation (scale is ignored).
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_Cameras = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR = true;
        public bool allowMSAA = true;
        [SerializeField] private float m_Aspect = -1f;

        public static Camera current => null;

        public static Camera main
        {
            get
            {
                foreach (Camera cam in Live())
                {
                    if (cam.CompareTag("MainCamera"))
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        private static List<Camera> Live()
        {
            var result = new List<Camera>();
            lock (s_Cameras)
            {
                for (int i = s_Cameras.Count - 1; i >= 0; i--)
                {
                    if (s_Cameras[i] == null)
                    {
                        s_Cameras.RemoveAt(i);
                    }
                }
                foreach (Camera cam in s_Cameras)
                {
                    if (cam.isActiveAndEnabled && !cam.gameObject.IsPrefabAsset)
                    {
                        result.Add(cam);
                    }
                }
            }
            return result;
        }

        internal override void OnAttached()
        {
            base.OnAttached();
            if (gameObject.IsPrefabAsset)
            {
                return;
            }
            lock (s_Cameras)
            {
                if (!s_Cameras.Contains(this)) s_Cameras.Add(this);
            }
        }

        internal override void OnDetached()
        {
            base.OnDetached();
            lock (s_Cameras)
            {
                s_Cameras.Remove(this);
            }
        }

        public int pixelWidth => Math.Max(1, (int)Math.Round(rect.width * TargetWidth));

        public int pixelHeight => Math.Max(1, (int)Math.Round(rect.height * TargetHeight));

        public Rect pixelRect
        {
            get { return new Rect(rect.x * TargetWidth, rect.y * TargetHeight, pixelWidth, pixelHeight); }
            set
            {
                float w = TargetWidth;
                float h = TargetHeight;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        private float TargetWidth => targetTexture != null ? targetTexture.width : Math.Max(1, Screen.width);

        private float TargetHeight => targetTexture != null ? targetTexture.height : Math.Max(1, Screen.height);

        public float aspect
        {
            get { return m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight; }
            set { m_Aspect = value; }
        }

        public Vector3 velocity => Vector3.zero;

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                var m = new Matrix4x4();
                float n = nearClipPlane;
                float f = farClipPlane;
                if (orthographic)
                {
                    float w = orthographicSize * aspect;
                    m.m00 = 1f / w;
                    m.m11 = 1f / orthographicSize;
                    m.m22 = -2f / (f - n);
                    m.m23 = -(f + n) / (f - n);
                    m.m33 = 1f;
                    return m;
                }
                float cot = 1f / (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
                m.m00 = cot / aspect;
                m.m11 = cot;
                m.m22 = -(f + n) / (f - n);
                m.m23 = -2f * f * n / (f - n);
                m.m32 = -1f;
                return m;
            }
        }

        public void Render() { }

        public void CopyFrom(Camera other)
        {
            if (other == null)
            {
                return;
            }
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            rect = other.rect;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }
}
