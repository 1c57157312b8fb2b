// Stand-in for Unity's Camera (see README): settings held, `main` looked up among the live cameras, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Live cameras (not prefab assets) are kept in attach order until destroyed. `main` is the
    /// first enabled, active camera tagged "MainCamera".
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_Cameras = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float depth;

        public static Camera main
        {
            get
            {
                lock (s_Cameras)
                {
                    foreach (Camera cam in s_Cameras)
                    {
                        if (cam.isActiveAndEnabled && cam.CompareTag("MainCamera"))
                        {
                            return cam;
                        }
                    }
                }
                return null;
            }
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
    }
}
