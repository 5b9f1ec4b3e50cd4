// Stand-in for UnityEngine.Camera, CameraClearFlags and DepthTextureMode (Unity engine): nothing is drawn, the projection maths is real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds camera settings and derives projection and view matrices from them, so that points,
    /// rays and frustum tests can be computed without drawing anything. Each constructed camera
    /// joins a static list guarded by a lock. The main and allCameras properties filter that list
    /// by live state, and a camera leaves the list when its component is destroyed. Aspect,
    /// projection and view matrix are recomputed on each read from the current settings, the
    /// transform and the target size, unless a setter has fixed them. The two Reset methods undo
    /// that fixing for the projection and the view matrix.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public partial class Camera : Behaviour
    {
        private static readonly List<Camera> s_All = new List<Camera>();

        public delegate void CameraCallback(Camera cam);
        /// <summary>
        /// Nothing in this stub raises this event, unlike Unity, which calls it before any camera
        /// culls.
        /// </summary>
        public static event CameraCallback onPreCull;

        private bool m_HasProjection, m_HasWorldToCamera, m_HasAspect;
        private Matrix4x4 m_Projection, m_WorldToCamera;
        private float m_Aspect;
        [NonSerialized] private Dictionary<CameraEvent, List<CommandBuffer>> m_Buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public Camera() { lock (s_All) s_All.Add(this); }
        internal override void OnComponentDestroying() { lock (s_All) s_All.Remove(this); base.OnComponentDestroying(); }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowMSAA { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // ---- registry ----
        private static bool Live(Camera c) => IsAlive(c) && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy;

        /// <summary>The first enabled, active camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                lock (s_All)
                    foreach (Camera c in s_All)
                        if (Live(c) && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }


        /// <summary>Enabled, active cameras, by depth.</summary>
        internal static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                lock (s_All) foreach (Camera c in s_All) if (Live(c)) list.Add(c);
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }


        // ---- command buffers ----
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            // Buffers are only stored per event and never run here, unlike Unity, which executes
            // them at that point in the camera's rendering.
            m_Buffers ??= new Dictionary<CameraEvent, List<CommandBuffer>>();
            if (!m_Buffers.TryGetValue(evt, out List<CommandBuffer> list)) m_Buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_Buffers != null && m_Buffers.TryGetValue(evt, out List<CommandBuffer> list)) list.RemoveAll(b => ReferenceEquals(b, buffer));
        }

        // ---- size ----
        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        private Rect pixelRect
        {
            get
            {
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.xMin), y0 = Mathf.Clamp01(r.yMin), x1 = Mathf.Clamp01(r.xMax), y1 = Mathf.Clamp01(r.yMax);
                return new Rect(x0 * TargetWidth, y0 * TargetHeight, (x1 - x0) * TargetWidth, (y1 - y0) * TargetHeight);
            }
        }

        /// <summary>Width over height of the camera's part of its target (the screen or its texture) unless set.</summary>
        public float aspect
        {
            get
            {
                if (m_HasAspect) return m_Aspect;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set { m_Aspect = value; m_HasAspect = true; }
        }

        // ---- matrices ----
        /// <summary>OpenGL-style projection (camera space looks down -z) unless set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_HasProjection) return m_Projection;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set { m_Projection = value; m_HasProjection = true; }
        }
        public void ResetProjectionMatrix() => m_HasProjection = false;

        /// <summary>World to camera space: the transform's inverse (scale left out) with z flipped, unless set.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_HasWorldToCamera) return m_WorldToCamera;
                Transform t = transform;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            }
            set { m_WorldToCamera = value; m_HasWorldToCamera = true; }
        }
        public void ResetWorldToCameraMatrix() => m_HasWorldToCamera = false;
        private Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>The projection with its near plane replaced by <paramref name="clipPlane"/> (in camera space).</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 p = projectionMatrix;
            Vector4 q = p.inverse * new Vector4(Math.Sign(clipPlane.x), Math.Sign(clipPlane.y), 1f, 1f);
            Vector4 c = clipPlane * (2f / Vector4.Dot(clipPlane, q));
            p.m20 = c.x - p.m30; p.m21 = c.y - p.m31; p.m22 = c.z - p.m32; p.m23 = c.w - p.m33;
            return p;
        }

        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio)
            => 2f * Mathf.Atan(Mathf.Tan(verticalFieldOfView * Mathf.Deg2Rad * 0.5f) * aspectRatio) * Mathf.Rad2Deg;

        // ---- points ----
        /// <summary>x, y in 0..1 across the camera's rect; z the distance in front of the camera in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 cam = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(cam.x, cam.y, cam.z, 1f);
            if (Math.Abs(clip.w) < 1e-12f) clip.w = 1e-12f;
            return new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, -cam.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }
        private Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width != 0f ? (position.x - p.x) / p.width : 0f, p.height != 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }


        /// <summary>From the near plane through the viewport point.</summary>
        private Ray ViewportPointToRay(Vector3 position)
        {
            Unproject(position, out Vector3 near, out Vector3 far);
            Matrix4x4 c2w = cameraToWorldMatrix;
            Vector3 a = c2w.MultiplyPoint3x4(near), b = c2w.MultiplyPoint3x4(far);
            return new Ray(a, (b - a).normalized);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));

        // the camera-space points on the near and far planes under a viewport position
        private void Unproject(Vector3 viewport, out Vector3 near, out Vector3 far)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float nx = viewport.x * 2f - 1f, ny = viewport.y * 2f - 1f;
            Vector4 a = inv * new Vector4(nx, ny, -1f, 1f), b = inv * new Vector4(nx, ny, 1f, 1f);
            near = new Vector3(a.x / a.w, a.y / a.w, a.z / a.w);
            far = new Vector3(b.x / b.w, b.y / b.w, b.z / b.w);
        }

        /// <summary>The six frustum planes (left, right, bottom, top, near, far), normals pointing inward.</summary>
        internal Plane[] FrustumPlanes() => FrustumPlanes(projectionMatrix * worldToCameraMatrix);
        internal static Plane[] FrustumPlanes(Matrix4x4 m)
        {
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] eq = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            var planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                var n = new Vector3(eq[i].x, eq[i].y, eq[i].z);
                float len = n.magnitude;
                planes[i] = new Plane(n / len, eq[i].w / len);
            }
            return planes;
        }

        internal static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (Vector3.Dot(n, c) + p.distance + r < 0f) return false;
            }
            return true;
        }
    }
}
