// Stand-in for UnityEngine.Camera: a perspective or orthographic projection; it renders nothing.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        float? aspectValue;
        public float aspect { get => aspectValue ?? (float)pixelWidth / pixelHeight; set => aspectValue = value; }
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;

        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>
        /// Copies only these six settings and the pose; Unity's CopyFrom copies all of the other
        /// camera's variables, such as clear flags and layer cull distances.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        public void Render() { }

        /// <summary>Pixel position (x right, y up) and the depth along the view direction.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            if (Mathf.Abs(halfHeight) < 1e-6f) halfHeight = 1e-6f;
            float x = local.x / (halfHeight * aspect), y = local.y / halfHeight;
            return new Vector3((x + 1) * 0.5f * pixelWidth, (y + 1) * 0.5f * pixelHeight, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            float y = position.y / pixelHeight * 2 - 1, x = position.x / pixelWidth * 2 - 1;
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 direction = orthographic ? Vector3.forward : new Vector3(x * halfHeight * aspect, y * halfHeight, 1);
            Vector3 origin = orthographic ? transform.position + transform.rotation * new Vector3(x * orthographicSize * aspect, y * orthographicSize, 0) : transform.position;
            return new Ray(origin, transform.rotation * direction);
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// depth and format are dropped here; Unity's RenderTexture keeps them as its depth and
        /// format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool Create() => true;
        public void Release() { }
    }
}
