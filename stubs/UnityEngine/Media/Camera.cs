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

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public enum StereoTargetEyeMask
    {
        None = 0,
        Left = 1,
        Right = 2,
        Both = 3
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
        public int eventMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture;
        public int targetDisplay;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public bool useOcclusionCulling = true;
        public bool usePhysicalProperties;
        public bool forceIntoRenderTexture;
        public DepthTextureMode depthTextureMode = DepthTextureMode.None;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        public float[] layerCullDistances = new float[32];
        public bool layerCullSpherical;
        public float stereoSeparation = 0.022f;
        public Vector2 sensorSize = new Vector2(36f, 24f);
        public float focalLength = 50f;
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

        public static Camera[] allCameras => Live().ToArray();

        public static int allCamerasCount => Live().Count;

        public static int GetAllCameras(Camera[] cameras)
        {
            List<Camera> live = Live();
            int n = Math.Min(cameras.Length, live.Count);
            for (int i = 0; i < n; i++) cameras[i] = live[i];
            return n;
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

        public int scaledPixelWidth => pixelWidth;

        public int scaledPixelHeight => pixelHeight;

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

        public void ResetAspect() { m_Aspect = -1f; }

        public Vector3 velocity => Vector3.zero;

        private float HalfHeightAt(float distance)
        {
            return orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0) * distance;
        }

        /// <summary>Camera-local point (x right, y up, z forward) for a viewport point at a distance.</summary>
        private Vector3 ViewportToLocal(Vector3 v)
        {
            float halfH = HalfHeightAt(v.z);
            float halfW = halfH * aspect;
            return new Vector3((v.x * 2f - 1f) * halfW, (v.y * 2f - 1f) * halfH, v.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = HalfHeightAt(local.z);
            float halfW = halfH * aspect;
            if (orthographic)
            {
                return new Vector3(local.x / halfW * 0.5f + 0.5f, local.y / halfH * 0.5f + 0.5f, local.z);
            }
            // Behind the camera the division flips sign, as in Unity's projection.
            float z = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            halfH = HalfHeightAt(z);
            halfW = halfH * aspect;
            return new Vector3(local.x / halfW * 0.5f + 0.5f, local.y / halfH * 0.5f + 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            return transform.position + transform.rotation * ViewportToLocal(position);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        /// <summary>The ray starts on the near plane and goes through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Quaternion rot = transform.rotation;
            if (orthographic)
            {
                Vector3 local = ViewportToLocal(new Vector3(position.x, position.y, nearClipPlane));
                return new Ray(transform.position + rot * local, rot * Vector3.forward);
            }
            Vector3 dir = ViewportToLocal(new Vector3(position.x, position.y, 1f));
            Vector3 origin = transform.position + rot * (dir * nearClipPlane);
            return new Ray(origin, (rot * dir).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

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
