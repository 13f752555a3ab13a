// Stand-in for the host engine (UnityEngine): Camera with a real perspective projection (draws nothing).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        private float? _aspect;
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }
        public void ResetAspect() => _aspect = null;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public static Camera main
        {
            get
            {
                foreach (Object o in AllLive)
                    if (o is Camera c && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Object o in AllLive) if (o is Camera c && c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        public static int allCamerasCount => allCameras.Length;

        public void Render() { }

        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Camera space: x right, y up, z = depth along the view direction (negative behind).
        private Vector3 ToCameraSpace(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = ToCameraSpace(position);
            if (orthographic)
                return new Vector3(0.5f + c.x / (2f * orthographicSize * aspect), 0.5f + c.y / (2f * orthographicSize), c.z);
            float z = c.z == 0f ? 1e-7f : c.z;
            return new Vector3(0.5f + 0.5f * c.x / (z * TanHalf * aspect), 0.5f + 0.5f * c.y / (z * TanHalf), c.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // A viewport point (z = distance along the view direction) back in the world.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Vector3 local = orthographic
                ? new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, position.z)
                : new Vector3(nx * TanHalf * aspect * position.z, ny * TanHalf * position.z, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);

        // Rays start on the near plane.
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.forward : near - transform.position;
            return new Ray(near, dir);
        }

        public Ray ScreenPointToRay(Vector3 position) =>
            ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, 0f));

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                // Unity's camera space looks down -z.
                Matrix4x4 flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
        }

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
    }
}
