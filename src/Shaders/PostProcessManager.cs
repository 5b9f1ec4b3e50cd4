/*
 * Finds the camera's post-processing components and applies the player's settings to them. Awake
 * caches the settings manager and looks the components up; OnSetup looks them up again, copies
 * brightness, contrast, gamma and pixel fill from settings, and sets up the detect-life manager.
 * The setters pass later settings changes on and do nothing when a component is missing.
 */
using Elnevel.Rendering;
using UnityEngine;

namespace Elnevel.Shaders
{
    public class PostProcessManager : MonoBehaviour
    {
        [SerializeField] private BrightnessContrastGamma bcg;
        [SerializeField] private BloomRenderer bloomRenderer;
        [SerializeField] private FlareLayer flareRenderer;
        [SerializeField] private PixelHoleFiller pixelHoleFiller;
        [SerializeField] private DetectLifePostProcessManager detectLifeManager;

        private Camera mainCamera;
        private SettingsManager settingsManager;

        public DetectLifePostProcessManager DetectLifeManager => detectLifeManager;

        void Awake()
        {
            // OnSetup reads from settingsManager, so Awake must run before it.
            settingsManager = GameManager.SettingsManager;
            FindReferences();
        }

        public void OnSetup()
        {
            // Searches again so components on a player camera that appeared after Awake are picked
            // up.
            FindReferences();

            if (bcg)
            {
                bcg.brightness = settingsManager.Brightness;
                bcg.contrast = settingsManager.Contrast;
                bcg.gamma = settingsManager.Gamma;
            }

            if (pixelHoleFiller)
            {
                pixelHoleFiller.enabled = settingsManager.PixelFill;
            }

            if (detectLifeManager)
            {
                detectLifeManager.OnSetup();
            }
        }

        public void FindReferences()
        {
            if (GameManager.Player)
            {
                // With a player, only the player's main camera and its children are searched.
                mainCamera = GameManager.Player.mainCamera;
                bcg = mainCamera.GetComponentInChildren<BrightnessContrastGamma>();
                bloomRenderer = mainCamera.GetComponentInChildren<BloomRenderer>();
                pixelHoleFiller = mainCamera.GetComponentInChildren<PixelHoleFiller>();
            }
            else
            {
                // Without a player the whole scene is searched for active components, and
                // pixelHoleFiller keeps its earlier value.
                bcg = FindObjectOfType<BrightnessContrastGamma>();
                bloomRenderer = FindObjectOfType<BloomRenderer>();
            }

            // Overwrites the serialized reference with what is found on this object or its
            // children, even when nothing is found.
            detectLifeManager = GetComponentInChildren<DetectLifePostProcessManager>();
        }

        public void SetBrightnessContrastGamma(float brightness, float contrast, float gamma)
        {
            if (bcg)
            {
                bcg.brightness = brightness;
                bcg.contrast = contrast;
                bcg.gamma = gamma;
            }
        }

        public void SetBloom(bool bloom)
        {
            if (bloomRenderer)
            {
                bloomRenderer.enabled = bloom;
            }
        }

        public void SetPixelFill(bool value)
        {
            if (pixelHoleFiller)
            {
                pixelHoleFiller.enabled = value;
            }
        }
    }
}
