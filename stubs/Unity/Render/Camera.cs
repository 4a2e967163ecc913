// Stand-in for UnityEngine.Camera (Unity engine): projection kept as data, screen/world conversions computed.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [System.Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture;
        public DepthTextureMode depthTextureMode;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        float aspectSet = -1f;

        public Camera()
        {
            RenderLoop.Track(RenderLoop.Cameras, this);
        }

        // The camera being rendered while the pipeline's camera events run; null otherwise, as in Unity.
        public static Camera current { get; internal set; }

        public static Camera main
        {
            get
            {
                foreach (var c in RenderLoop.Cameras)
                {
                    if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        // Enabled cameras in render order (depth ascending), as the pipeline would draw them.
        internal static List<Camera> SortedEnabled()
        {
            var list = new List<Camera>();
            foreach (var c in RenderLoop.Cameras)
            {
                if (c != null && c.isActiveAndEnabled) list.Add(c);
            }
            list.Sort((a, b) => a.depth.CompareTo(b.depth));
            return list;
        }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public float aspect
        {
            get
            {
                if (aspectSet > 0f) return aspectSet;
                var r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            set { aspectSet = value; }
        }

        // Takes every camera setting of the other camera, its transform placement included, as Unity's CopyFrom does.
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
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
            depthTextureMode = other.depthTextureMode;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            rect = other.rect;
            aspectSet = other.aspectSet;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        // Half extents of the view at distance 1 (perspective) or absolute (orthographic).
        float HalfHeight => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        Vector3 ToCameraSpace(Vector3 world)
        {
            return Quaternion.Inverse(transform.rotation) * (world - transform.position);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = ToCameraSpace(position);
            float hh = HalfHeight;
            float hw = hh * aspect;
            if (orthographic)
            {
                return new Vector3(0.5f + 0.5f * p.x / hw, 0.5f + 0.5f * p.y / hh, p.z);
            }
            // Points behind the camera mirror through the centre, as Unity's projection does.
            float z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(0.5f + 0.5f * p.x / (z * hw), 0.5f + 0.5f * p.y / (z * hh), p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            float hh = HalfHeight;
            float hw = hh * aspect;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Quaternion rot = transform.rotation;
            if (orthographic)
            {
                Vector3 o = transform.position + rot * new Vector3(nx * hw, ny * hh, nearClipPlane);
                return new Ray(o, rot * Vector3.forward);
            }
            Vector3 dir = new Vector3(nx * hw, ny * hh, 1f);
            // The ray starts on the near plane, like Unity's.
            return new Ray(transform.position + rot * (dir * nearClipPlane), (rot * dir).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }
    }
}
