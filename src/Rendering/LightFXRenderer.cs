/*
 * Base class for light effects that the render manager drives. Initialize registers the object
 * with RenderManager, and OnDestroy unregisters it. Subclasses override the OnUpdate and
 * OnCameraPreCull hooks. Visibility follows Unity's OnBecameVisible and OnBecameInvisible
 * callbacks, and an optional target camera is kept for subclasses.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    public class LightFXRenderer : MonoBehaviour
    {
        protected Camera targetCamera;

        public bool IsRendered { get; protected set; }
        public bool HasInitialized { get; protected set; }
        public bool HasTargetCamera { get; private set; }

        protected bool IsVisible { get; set; }

        private void OnBecameVisible()
        {
            IsVisible = true;
        }

        private void OnBecameInvisible()
        {
            IsVisible = false;
        }


        protected virtual void Awake()
        {
            // The guard lets a subclass initialize early, from a setter called before Awake,
            // without registering twice.
            if (!HasInitialized)
            {
                Initialize();
            }
        }

        protected virtual void Initialize()
        {
            IsRendered = true;
            // Registration happens before HasInitialized is set, so an override that skips
            // base.Initialize must register and set the flag itself.
            GameManager.RenderManager.AddLightFXRenderer(this);
            HasInitialized = true;
        }


        public bool ShouldUpdate()
        {
            // This method is not virtual, so subclasses hide it with their own ShouldUpdate
            // property instead of overriding it.
            return IsRendered;
        }

        public virtual void OnUpdate(Vector3 viewPosition, float deltaTime)
        {

        }

        public virtual void SetRendered(bool isRendered)
        {
            IsRendered = isRendered;
        }

        public void SetTargetCamera(Camera camera)
        {
            targetCamera = camera;
            // The flag is cleared again when a null camera is passed.
            HasTargetCamera = camera != null;
        }

        public virtual void OnCameraPreCull(int cullingMask)
        {

        }


        protected virtual void OnDestroy()
        {
            GameManager.RenderManager.RemoveLightFXRenderer(this);
        }
    }
}
