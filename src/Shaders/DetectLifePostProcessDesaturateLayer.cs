/*
 * Image effect that blits the camera image through a desaturation material whose intensity and
 * tint the owning manager sets. Switching the layer on or off toggles the component, which starts
 * or stops OnRenderImage. When destroyed it removes itself from its owner and sets the material's
 * intensity back to 0.
 */
using UnityEngine;

namespace Elnevel.Shaders
{
    public class DetectLifePostProcessDesaturateLayer : MonoBehaviour
    {
        [Header("Effect Settings")]
        [SerializeField] private bool useParticleTex;
        [SerializeField] private Material imageEffectMaterial;

        private DetectLifePostProcessManager owner;
        private Camera cam;

        private bool hasInitialized;

        // Property IDs
        private const string intensityPropId = "_DesaturateIntensity";
        private const string colorPropId = "_Color";

        void Awake()
        {
            TryInitialize();
        }

        void Initialize()
        {
            cam = GetComponent<Camera>();
            hasInitialized = true;
        }

        void TryInitialize()
        {
            if (!hasInitialized)
            {
                Initialize();
            }
        }

        public void SetLayerOwner(DetectLifePostProcessManager manager)
        {
            owner = manager;
        }

        /// <summary>
        /// TryInitialize covers a layer found while inactive, whose Awake has not run yet.
        /// </summary>
        public void SetLayerActive(bool active)
        {
            TryInitialize();
            enabled = active;
        }

        public void SetLayerIntensity(float intensity)
        {
            // Writes straight into the referenced material, so every user of that material sees
            // the new value.
            imageEffectMaterial.SetFloat(intensityPropId, intensity);
        }

        public void SetLayerColor(Color color)
        {
            imageEffectMaterial.SetColor(colorPropId, color);
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (imageEffectMaterial != null)
            {
                Graphics.Blit(source, destination, imageEffectMaterial);
            }
            else
            {
                // Without a material the image is copied unchanged, so the camera still produces
                // output.
                Graphics.Blit(source, destination);
            }
        }

        void OnDestroy()
        {
            if (owner)
            {
                // Keeps the manager from using this layer after it is destroyed.
                owner.RemoveLayer(this);
            }

            if (imageEffectMaterial)
            {
                // Resets the referenced material so it is not left desaturated after this layer is
                // gone.
                imageEffectMaterial.SetFloat(intensityPropId, 0);
            }
        }
    }
}
