// Stand-in for the Unity engine: Camera with real perspective/orthographic projection over the
// Screen size (WorldToScreenPoint, ScreenPointToRay and the viewport forms); it renders nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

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
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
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
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// Half the view's height and width at one unit in front of a perspective camera.
        private Vector2 HalfExtent => orthographic
            ? new Vector2(orthographicSize * aspect, orthographicSize)
            : new Vector2(MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect, MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad));

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            Vector2 half = HalfExtent;
            float divide = orthographic ? 1f : local.z;
            if (divide == 0f) divide = 1e-7f;
            return new Vector3(
                (local.x / divide / half.x + 1f) * 0.5f,
                (local.y / divide / half.y + 1f) * 0.5f,
                local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Transform t = transform;
            Vector2 half = HalfExtent;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            if (orthographic)
            {
                var origin = new Vector3(nx * half.x, ny * half.y, nearClipPlane);
                return new Ray(t.position + t.rotation * origin, t.forward);
            }
            var direction = new Vector3(nx * half.x, ny * half.y, 1f);
            return new Ray(t.position + t.rotation * (direction * nearClipPlane), t.rotation * direction);
        }

        public Ray ScreenPointToRay(Vector3 pos) =>
            ViewportPointToRay(new Vector3(pos.x / pixelWidth, pos.y / pixelHeight, 0f));
    }
}
