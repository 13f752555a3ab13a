// Stand-in for the host engine (UnityEngine): Camera with a real perspective projection (draws nothing).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Read-only here, while Unity's aspect can be set and then no longer follows the pixel
        /// size.
        /// </summary>
        public float aspect => (float)pixelWidth / pixelHeight;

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

        /// <summary>
        /// An empty body, while Unity's Render draws the camera's view into its target.
        /// </summary>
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
    }
}
