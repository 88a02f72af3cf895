// Stand-in for the Unity engine: Camera with real perspective projection over the Screen size
// (WorldToScreenPoint, ScreenPointToRay); it renders nothing. The client never makes a camera
// orthographic, so that flag is only kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_cameras = new List<Camera>();

        public Camera() { s_cameras.Add(this); }

        /// The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c._destroyed);
                foreach (Camera c in s_cameras)
                {
                    if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                s_cameras.RemoveAll(c => c._destroyed);
                return s_cameras.FindAll(c => c.isActiveAndEnabled).ToArray();
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// This is always Screen.height, even with a targetTexture set, while Unity's value follows
        /// the camera's viewport rect and its render target.
        /// </summary>
        public int pixelHeight => Screen.height;

        /// Half the view's width and height at one unit in front of the camera.
        private Vector2 HalfExtent
        {
            get
            {
                float tan = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                return new Vector2(tan * Screen.width / Mathf.Max(1, Screen.height), tan);
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            Vector2 half = HalfExtent;
            float divide = local.z != 0f ? local.z : 1e-7f;
            return new Vector3(
                (local.x / divide / half.x + 1f) * 0.5f * Screen.width,
                (local.y / divide / half.y + 1f) * 0.5f * Screen.height,
                local.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Transform t = transform;
            Vector2 half = HalfExtent;
            var direction = new Vector3((pos.x / Screen.width * 2f - 1f) * half.x, (pos.y / Screen.height * 2f - 1f) * half.y, 1f);
            return new Ray(t.position + t.rotation * (direction * nearClipPlane), t.rotation * direction);
        }
    }
}
