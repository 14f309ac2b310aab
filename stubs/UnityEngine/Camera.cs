// Stand-in for Unity's UnityEngine.Camera and Ray: an orthographic camera that maps screen and world points by plain math; it renders nothing.
using System.Linq;

namespace UnityEngine
{
    public partial struct Ray
    {
        Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction
        {
            get => _direction;
            set => _direction = value.normalized;
        }
    }

    public partial class Camera : Behaviour
    {
        public static Camera main =>
            GameObject.All.Where(g => g && g.activeInHierarchy && g.CompareTag("MainCamera"))
                .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        [SerializeField] float m_OrthographicSize = 5f;

        public float orthographicSize
        {
            get => m_OrthographicSize;
            set => m_OrthographicSize = value;
        }
        public RenderTexture targetTexture { get; set; }

        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => PixelHeight == 0 ? 1f : (float)PixelWidth / PixelHeight;

        // Screen pixels to the camera's local plane: the view spans 2*orthographicSize high and aspect times that wide.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            // The camera is always treated as orthographic and full-screen, with no perspective or
            // viewport rect, whatever Unity's settings would be.
            float lx = (position.x / PixelWidth * 2f - 1f) * orthographicSize * aspect;
            float ly = (position.y / PixelHeight * 2f - 1f) * orthographicSize;
            var t = transform;
            return t.position + t.rotation * new Vector3(lx, ly, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float sx = (local.x / (orthographicSize * aspect) + 1f) * 0.5f * PixelWidth;
            float sy = (local.y / orthographicSize + 1f) * 0.5f * PixelHeight;
            return new Vector3(sx, sy, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            // The ray starts on the camera's own plane (z 0). Unity starts it on the near clip
            // plane.
            var origin = ScreenToWorldPoint(new Vector3(position.x, position.y, 0f));
            return new Ray(origin, transform.forward);
        }

        /// <summary>
        /// Render draws nothing and fills no targetTexture, unlike Unity's Camera.Render.
        /// </summary>
        public void Render()
        {
        }
    }
}
