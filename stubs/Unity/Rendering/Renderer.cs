// Stand-in for UnityEngine.Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, LineRenderer, TrailRenderer and UnityEngine.Rendering's renderer enums (Unity engine).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
}

namespace UnityEngine
{

    /// <summary>Holds what is set on it; nothing is drawn. Bounds come from the mesh and the transform unless set.</summary>
    public partial class Renderer : Component
    {
        internal Material[] m_Materials = new Material[0];
        // per slot: the instance made by .material/.materials, so asking again gives the same copy
        [NonSerialized] internal Material[] m_Instances = new Material[0];
        [NonSerialized] private MaterialPropertyBlock m_Block;
        [NonSerialized] private MaterialPropertyBlock[] m_SlotBlocks = new MaterialPropertyBlock[0];
        private bool m_HasBounds, m_HasLocalBounds;
        private Bounds m_Bounds, m_LocalBounds;

        public bool enabled { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool forceRenderingOff { get; set; }
        public int rendererPriority { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        /// <summary>
        /// Fixed at false here; Unity reports true for renderers merged by static batching.
        /// </summary>
        public bool isPartOfStaticBatch => false;
        public int lightmapIndex { get; set; } = -1;

        /// <summary>Seen by some enabled camera: enabled, active and its bounds inside that camera's frustum.</summary>
        public bool isVisible => IsVisibleTo(CameraPlanes());

        private static List<(Camera cam, Plane[] planes)> CameraPlanes()
        {
            var list = new List<(Camera, Plane[])>();
            foreach (Camera cam in Camera.allCameras) list.Add((cam, cam.FrustumPlanes()));
            return list;
        }

        /// <summary>
        /// Visibility here is only a frustum and culling-mask test per camera; occlusion culling,
        /// shadow casting and the Scene view, which Unity's isVisible also counts, play no part.
        /// </summary>
        private bool IsVisibleTo(List<(Camera cam, Plane[] planes)> cameras)
        {
            if (!enabled || forceRenderingOff || gameObject == null || !gameObject.activeInHierarchy || cameras.Count == 0) return false;
            Bounds b = bounds;
            foreach (var (cam, planes) in cameras)
                if ((cam.cullingMask & (1 << gameObject.layer)) != 0 && Camera.TestPlanesAABB(planes, b)) return true;
            return false;
        }

        // ---- OnBecameVisible / OnBecameInvisible for the scripts beside a renderer ----
        private static readonly List<Renderer> s_All = new List<Renderer>();
        [NonSerialized] private bool m_WasVisible;

        static Renderer() { EngineLoop.AfterUpdate += SendVisibilityMessages; }
        public Renderer() { lock (s_All) s_All.Add(this); }
        internal override void OnComponentDestroying() { lock (s_All) s_All.Remove(this); base.OnComponentDestroying(); }

        private static void SendVisibilityMessages()
        {
            Renderer[] all;
            lock (s_All) all = s_All.ToArray();
            List<(Camera, Plane[])> cameras = null;
            foreach (Renderer r in all)
            {
                if (!IsAlive(r) || r.gameObject == null) continue;
                MonoBehaviour[] scripts = r.gameObject.GetComponents<MonoBehaviour>();
                bool listens = false;
                foreach (MonoBehaviour mb in scripts)
                    if (Messages.Has(mb, "OnBecameVisible") || Messages.Has(mb, "OnBecameInvisible")) { listens = true; break; }
                if (!listens) continue;
                cameras ??= CameraPlanes();
                bool visible = r.IsVisibleTo(cameras);
                if (visible == r.m_WasVisible) continue;
                r.m_WasVisible = visible;
                foreach (MonoBehaviour mb in scripts)
                    if (IsAlive(mb)) Messages.Invoke(mb, visible ? "OnBecameVisible" : "OnBecameInvisible", null, false);
            }
        }

        // ---- materials ----
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                if (m_Instances == null || m_Instances.Length != m_Materials.Length) Array.Resize(ref m_Instances, m_Materials.Length);
                m_Materials[0] = value; m_Instances[0] = null;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; m_Instances = new Material[m_Materials.Length]; }
        }

        /// <summary>The first slot's own copy of its material, made the first time it is asked for, as Unity does.</summary>
        public Material material
        {
            get => m_Materials.Length > 0 ? Instance(0) : null;
            set { sharedMaterial = value; if (m_Instances.Length > 0) m_Instances[0] = value; }
        }

        public Material[] materials
        {
            get
            {
                var result = new Material[m_Materials.Length];
                for (int i = 0; i < result.Length; i++) result[i] = Instance(i);
                return result;
            }
            set { sharedMaterials = value; for (int i = 0; i < m_Instances.Length; i++) m_Instances[i] = m_Materials[i]; }
        }

        private Material Instance(int i)
        {
            Material shared = m_Materials[i];
            if (shared == null) return null;
            if (m_Instances == null || m_Instances.Length != m_Materials.Length) Array.Resize(ref m_Instances, m_Materials.Length);
            if (m_Instances[i] != null && (object)m_Instances[i] == shared) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            m_Materials[i] = copy; m_Instances[i] = copy;
            return copy;
        }

        public int GetMaterialCount() => m_Materials.Length;
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }

        // ---- property blocks ----
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            (m_Block ??= new MaterialPropertyBlock()).CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (materialIndex < 0) throw new IndexOutOfRangeException("materialIndex");
            if (materialIndex >= m_SlotBlocks.Length) Array.Resize(ref m_SlotBlocks, materialIndex + 1);
            if (properties == null) { m_SlotBlocks[materialIndex] = null; return; }
            (m_SlotBlocks[materialIndex] ??= new MaterialPropertyBlock()).CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (m_Block != null) dest.CopyFrom(m_Block); else dest.Clear();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            MaterialPropertyBlock b = materialIndex >= 0 && materialIndex < m_SlotBlocks.Length ? m_SlotBlocks[materialIndex] : null;
            if (b != null) dest.CopyFrom(b); else dest.Clear();
        }

        // ---- bounds ----
        /// <summary>The bounds in the object's own space: set, or the mesh's (or positions') bounds.</summary>
        internal virtual Bounds ComputeLocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Matrix4x4 BoundsMatrix => transform.localToWorldMatrix;

        public Bounds localBounds
        {
            get => m_HasLocalBounds ? m_LocalBounds : ComputeLocalBounds();
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }

        public Bounds bounds
        {
            get => m_HasBounds ? m_Bounds : TransformBounds(localBounds, BoundsMatrix);
            set { m_Bounds = value; m_HasBounds = true; }
        }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds ComputeLocalBounds()
        {
            Mesh mesh = gameObject != null && gameObject.TryGetComponent(out MeshFilter f) ? f.sharedMesh : null;
            return mesh != null ? mesh.bounds : base.ComputeLocalBounds();
        }
    }

    public partial class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private bool m_Instanced;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Instanced = false; } }

        /// <summary>The filter's own copy of its mesh, made the first time it is asked for.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Instanced)
                {
                    Mesh copy = Object.Instantiate(m_Mesh);
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy; m_Instanced = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instanced = true; }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [NonSerialized] private Dictionary<int, float> m_BlendWeights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        /// <summary>
        /// Stored only: the bounds here never read it, while in Unity it decides whether the bounds
        /// follow the skinned pose while offscreen.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds ComputeLocalBounds() => sharedMesh != null ? sharedMesh.bounds : base.ComputeLocalBounds();
        internal override Matrix4x4 BoundsMatrix => rootBone != null ? rootBone.localToWorldMatrix : transform.localToWorldMatrix;

        public float GetBlendShapeWeight(int index)
        {
            m_BlendWeights ??= new Dictionary<int, float>();
            return m_BlendWeights.TryGetValue(index, out float w) ? w : 0f;
        }
        public void SetBlendShapeWeight(int index, float value)
        {
            m_BlendWeights ??= new Dictionary<int, float>();
            m_BlendWeights[index] = value;
        }

        /// <summary>No skinning is computed here: the baked mesh is the shared mesh's rest pose.</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// useScale and the blend shape weights are ignored here: the result is a copy of the
        /// shared mesh's geometry, bounds included. Unity bakes the current skinned pose with blend
        /// shapes applied.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.CopyGeometryFrom(sharedMesh);
        }
    }

    /// <summary>Keeps its positions, widths and colours; bounds are those of its positions.</summary>
    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set { if (value < 0) value = 0; Array.Resize(ref m_Positions, value); }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < m_Positions.Length ? m_Positions[index] : Vector3.zero;
        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, n);
        }

        internal override Matrix4x4 BoundsMatrix => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
        internal override Bounds ComputeLocalBounds() => PointBounds(m_Positions, Math.Max(startWidth, endWidth));

        internal static Bounds PointBounds(IList<Vector3> points, float width)
        {
            if (points.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(points[0], Vector3.zero);
            for (int i = 1; i < points.Count; i++) b.Encapsulate(points[i]);
            b.Expand(width);
            return b;
        }
    }

    /// <summary>Keeps its settings and the points laid down while emitting (each lives for <see cref="time"/> seconds).</summary>
    public partial class TrailRenderer : Renderer
    {
        private static readonly List<TrailRenderer> s_Trails = new List<TrailRenderer>();
        [NonSerialized] private List<(Vector3 p, float t)> m_Points = new List<(Vector3, float)>();

        static TrailRenderer() { EngineLoop.AfterUpdate += Tick; }
        public TrailRenderer() { lock (s_Trails) s_Trails.Add(this); }

        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public int positionCount => m_Points.Count;

        public void Clear() => m_Points.Clear();
        public Vector3 GetPosition(int index) => m_Points[index].p;

        internal override Matrix4x4 BoundsMatrix => Matrix4x4.identity;
        internal override Bounds ComputeLocalBounds()
        {
            var pts = new List<Vector3>();
            foreach (var e in m_Points) pts.Add(e.p);
            if (transform != null) pts.Add(transform.position);
            return LineRenderer.PointBounds(pts, Math.Max(startWidth, endWidth));
        }

        internal override void OnComponentDestroying() { lock (s_Trails) s_Trails.Remove(this); base.OnComponentDestroying(); }

        /// <summary>Each frame: drop points older than time, lay a new one where the object has moved far enough.</summary>
        internal static void Tick()
        {
            TrailRenderer[] all;
            lock (s_Trails) all = s_Trails.ToArray();
            foreach (TrailRenderer tr in all)
            {
                if (!IsAlive(tr) || tr.gameObject == null) continue;
                tr.m_Points ??= new List<(Vector3, float)>();
                float now = Time.time;
                tr.m_Points.RemoveAll(e => now - e.t > tr.time);
                if (!tr.enabled || !tr.emitting || !tr.gameObject.activeInHierarchy) continue;
                Vector3 pos = tr.transform.position;
                if (tr.m_Points.Count == 0 || (tr.m_Points[tr.m_Points.Count - 1].p - pos).magnitude >= tr.minVertexDistance)
                    tr.m_Points.Add((pos, now));
            }
        }
    }
}
