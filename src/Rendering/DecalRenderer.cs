/*
 * A pooled decal that stores the pool it was rented from so Return hands it back just once. It
 * lazily caches its mesh's starting scale and the renderer group's starting color. Size and color
 * are then applied relative to those starting values, with color going through the renderer group.
 */
using NewBlood;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elnevel.Rendering
{
    public class DecalRenderer : MonoBehaviour, IPoolRentHandler, IEventSystemHandler, IPoolReturnHandler
    {
        private static int colorPropId = Shader.PropertyToID("_Color");
        
        [SerializeField] private RendererGroup rendererGroup;
        [SerializeField] private MeshRenderer meshRenderer;
        [SerializeField] private ObjectRecycle recycler;
        private float lifeTimer;
        private Vector3 startScale;
        private Color startColor;
        private MaterialPropertyBlock block;
        private Transform tr;
        private Transform meshTr;

        public Renderer Renderer => meshRenderer;
        public Transform Transform
        {
            get
            {
                TryInitialize();
                return tr;
            }
        }
        /// <summary>
        /// Set by OnRent and cleared by Return, so a second Return or one without a rent does
        /// nothing.
        /// </summary>
        private IPool<GameObject> ownerPool;
        private bool HasInitialized { get; set; }
        
        public void OnRent(IPool<GameObject> pool)
        {
            ownerPool = pool;
        }

        public void Return()
        {
            if (ownerPool == null) { return; }
            ownerPool.TryReturn(gameObject);
            ownerPool = null;
        }

        public void OnReturn(IPool<GameObject> pool) { }

        private void Initialize()
        {
            tr = GetComponent<Transform>();
            // Falls back to this object's transform when no mesh renderer is assigned.
            meshTr = meshRenderer ? meshRenderer.transform : tr;
            startScale = meshTr.localScale;

            if (rendererGroup)
            {
                startColor = rendererGroup.GetMaterialColor(colorPropId, 0, 0);
            }
            HasInitialized = true;
        }

        private void TryInitialize()
        {
            // The Transform getter calls this, so it works even before Awake has run.
            if (!HasInitialized) { Initialize(); }
        }

        private void Awake()
        {
            if (!HasInitialized) { Initialize(); }
        }

        //==============================//
        // setting props
        //------------------------------//
        public void SetRendererGroup(RendererGroup rendererGroup)
        {
            // Adds the mesh renderer to the new group and takes the group's color as the new base;
            // a null group keeps the old base color.
            this.rendererGroup = rendererGroup;
            if (rendererGroup)
            {
                rendererGroup.AddRenderer(meshRenderer);
                startColor = rendererGroup.GetMaterialColor(colorPropId, 0, 0);
            }
        }

        public void SetColor(Color color)
        {
            // Multiplies component-wise: base (1, 0.5, 0.5, 1) times (0.5, 1, 1, 0.8) gives (0.5,
            // 0.5, 0.5, 0.8). Without a group, no tint is applied.
            Color c = startColor * color;
            if (rendererGroup)
            {
                rendererGroup.SetMaterialColor(colorPropId, c);
            }
        }

        public void SetSize(float size)
        {
            // Scales relative to the cached starting scale, so size 2 doubles every axis and
            // repeated calls do not compound.
            meshTr.localScale = startScale * size;
        }
    }
}
