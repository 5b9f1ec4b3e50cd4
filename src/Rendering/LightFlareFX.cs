/*
 * Drives a LensFlare, or else a renderer group's emissive color, for a light. Each update it hides
 * the flare while its mesh is not visible, advances a timed brightness fade, and skips positions
 * outside the viewport. It then scales flare brightness by distance and by a directional cone.
 * Every public setter initializes lazily, so these methods are valid before Awake. At camera
 * pre-cull, cameras whose culling mask excludes renderLayers see a zero-brightness flare, and
 * other cameras get the flare recomputed from the last camera position.
 */
using UnityEngine;
using Elnevel.World.Lighting;

namespace Elnevel.Rendering
{
    public class LightFlareFX : LightFXRenderer
    {
        [SerializeField] private LayerMask renderLayers;
        [SerializeField] private Light light;
        [SerializeField] private LightSource lightSource;
        [SerializeField] private RendererGroup rendererGroup;
        [SerializeField] private MeshRenderer meshRenderer;

        /// <summary>
        /// This is the cone width in degrees around the light's forward axis. 360 disables the
        /// test, and at 90 the flare stays on within 45 degrees of forward.
        /// </summary>
        [SerializeField, Range(0, 360)] private int angle = 360;

        private const float fadeDistanceSqr = 8f * 8f;
        /// <summary>
        /// Duration in seconds of one fade between brightness targets.
        /// </summary>
        private const float transitionTime = 0.25f;
        //----
        private bool hasLight;
        private bool hasRenderer;
        private bool isOccluded;

        private LensFlare flare;

        private Color baseColor;
        private Color colorModifier;

        private float baseBrightness;
        private float brightnessMod = 1f;

        private float lastBrightness;
        private float targetBrightness;
        /// <summary>
        /// transitionMod is the current fade factor multiplied into flare brightness.
        /// lastBrightness and targetBrightness are the endpoints it lerps between.
        /// </summary>
        private float transitionMod = 1f;
        private float transitionTimer;

        private Vector3 lastCameraPosition;
        private Vector3 lastPosition;

        private Transform tr;
        private Transform lightTr;

        public Color BaseColor => baseColor;
        public LensFlare Flare => flare;

        public LightSource LightSource => lightSource;


        private RenderManager RenderManager => GameManager.RenderManager;
        private SettingsManager SettingsManager => GameManager.SettingsManager;


        private bool HasFlare { get; set; }
        private bool HasLightSource { get; set; }
        private bool HasRendererGroup { get; set; }
        private bool WasDestroyed { get; set; }

        /// <summary>
        /// This hides the base method and adds more requirements: a target camera, not being
        /// destroyed, and the global LightFlares setting.
        /// </summary>
        public bool ShouldUpdate => HasInitialized && HasTargetCamera && IsRendered && !WasDestroyed && SettingsManager.LightFlares;

        public override void OnUpdate(Vector3 viewPosition, float deltaTime)
        {
            if (ShouldUpdate)
            {
                if (hasRenderer)
                {
                    // A renderer with forced rendering off still counts as visible, so the flare
                    // stays enabled.
                    if (meshRenderer.isVisible || meshRenderer.forceRenderingOff)
                    {
                        if (HasFlare) flare.enabled = true;
                    }
                    else
                    {
                        if (HasFlare) flare.enabled = false;
                        // Returning here also skips the lastCameraPosition update below.
                        return;
                    }
                }

                lastPosition = tr.position;

                if (transitionTimer > 0f)
                {
                    transitionTimer -= deltaTime;
                    // Lerp clamps its parameter, so when the timer goes negative the factor lands
                    // exactly on the target. For example, 0.1 s into a 0.25 s fade from 1 to 0,
                    // the timer is 0.15, t is 0.4 and the factor is 0.6.
                    transitionMod = Mathf.Lerp(lastBrightness, targetBrightness, 1f - transitionTimer / transitionTime);
                }

                Vector3 screenPosition = targetCamera.WorldToViewportPoint(lastPosition);

                // Viewport coordinates run from 0 to 1 across the screen. Off-screen flares keep
                // whatever brightness they last had.
                if (screenPosition.x < 0f || screenPosition.x > 1f || screenPosition.y < 0f || screenPosition.y > 1f)
                {
                    return;
                }

                ApplyViewPosition(viewPosition);
            }

            // The camera position is recorded even when ShouldUpdate is false, so OnCameraPreCull
            // has a current position to work with.
            lastCameraPosition = viewPosition;
        }


        protected override void Initialize()
        {
            // A flare takes precedence over the renderer group as the source of the base color and
            // brightness.
            HasFlare = TryGetComponent(out flare);
            HasLightSource = lightSource != null;
            HasRendererGroup = rendererGroup != null;

            tr = GetComponent<Transform>();

            if (HasFlare)
            {
                baseColor = flare.color;
                baseBrightness = flare.brightness;

                targetBrightness = flare.brightness;
            }
            else if (HasRendererGroup)
            {
                baseColor = rendererGroup.GetMaterialEmissiveStartColor();
                baseBrightness = 1f;

                targetBrightness = 1f;
            }

            lastBrightness = 1f;

            if (light)
            {
                hasLight = true;
                lightTr = light.transform;
            }

            if (meshRenderer)
            {
                hasRenderer = true;
            }

            if (HasLightSource)
            {
                // A source whose target brightness is zero starts unrendered.
                IsRendered = lightSource.GetTargetBrightness() > 0;
            }
            else
            {
                IsRendered = true;
            }

            if (HasFlare)
            {
                flare.enabled = SettingsManager.LightFlares;
            }
            //----
            GameManager.RenderManager.AddLightFXRenderer(this);
            HasInitialized = true;
        }


        public void ApplyViewPosition(Vector3 viewPosition)
        {
            if (WasDestroyed) return;

            if (!HasInitialized)
            {
                Initialize();
            }

            // An angle of 360 means omnidirectional; below that, lightTr must have been set
            // from the assigned light or through SetLight before this runs.
            if (angle < 360)
            {
                // lightTr must already be set, either from the assigned light or through SetLight.
                Vector3 direction = (viewPosition - lightTr.position).normalized;

                if (Vector3.Angle(lightTr.forward, direction) > angle * 0.5f)
                {
                    // A transition starts only when the camera crosses the cone edge, so the timer
                    // is not restarted every frame.
                    if (targetBrightness > 0)
                    {
                        StartTransition(0f);
                    }
                }
                else if(targetBrightness <= 0)
                {
                    StartTransition(1f);
                }
            }

            if (HasFlare)
            {
                if (transitionMod > 0f)
                {
                    // Brightness falls with the square root of distance. With base 2, mod 1, a
                    // full fade factor and a distance of 16, the square root is 4 and the
                    // brightness is 0.5.
                    float distance = Mathf.Sqrt(Vector3.Distance(lastPosition, viewPosition));
                    flare.brightness = baseBrightness * brightnessMod / distance * transitionMod;
                }
                else
                {
                    flare.brightness = 0f;
                }
            }
        }


        private void StartTransition(float targetBrightness)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            //----
            lastBrightness = transitionMod;
            this.targetBrightness = targetBrightness;
            transitionTimer = transitionTime;
        }


        public override void SetRendered(bool isRendered)
        {
            if (!HasInitialized)
            {
                Initialize();
            }

            base.SetRendered(isRendered);

            if (HasFlare)
            {
                // The flare is enabled only when the global setting is on and the object is
                // rendered.
                flare.enabled = SettingsManager.LightFlares && IsRendered;
            }
        }

        public void SetLight(Light light)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            //----
            this.light = light;
            lightTr = light.transform;
            hasLight = true;
        }


        public void SetBaseColor(Color color)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            //----
            baseColor = color;

            if (HasFlare)
            {
                // This writes the unmodified base color, which replaces any tint applied earlier
                // by SetColorModifier.
                flare.color = baseColor;
            }

            if (rendererGroup)
            {
                rendererGroup.SetMaterialEmissiveColor(color);
            }
        }

        public void SetColorModifier(Color color)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            //----
            colorModifier = color;

            if (HasFlare)
            {
                flare.color = baseColor * color;
            }
        }

        public void SetBaseBrightness(float brightness)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            //----
            baseBrightness = brightness;
        }

        public void SetBrightnessModifier(float modifier)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            //----
            brightnessMod = modifier;

            if (HasRendererGroup)
            {
                // The modifier scales the group's emissive color. The flare's brightness picks up
                // brightnessMod later, in ApplyViewPosition.
                rendererGroup.SetMaterialEmissiveColor(baseColor * modifier);
            }
        }

        public override void OnCameraPreCull(int cullingMask)
        {
            if (!IsRendered) return;

            // No shared bit between the culling mask and renderLayers means this camera should not
            // show the flare.
            if ((cullingMask & renderLayers.value) == 0)
            {
                if (HasFlare)
                {
                    flare.brightness = 0f;
                }
            }
            else
            {
                ApplyViewPosition(lastCameraPosition);
            }
        }


        protected override void OnDestroy()
        {
            base.OnDestroy();
            //----
            HasFlare = false;
            HasLightSource = false;
            HasRendererGroup = false;
            // After this, ApplyViewPosition returns at once and ShouldUpdate is false, so the
            // destroyed flare is not touched.
            WasDestroyed = true;
        }
    }
}
