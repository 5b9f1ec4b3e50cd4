/*
 * Drives a gem's material colours, point light and flare plane from one brightness value, using a
 * LightGemConfig. SetTargetBrightness records the start and target, resets the timer and wakes the
 * component. OnUpdate then lerps toward the target each tick, and ShouldSleep lets it sleep once
 * the timer is spent. Start moves the light and flare onto the attach bone and parents them there.
 */
using UnityEngine;
using Elnevel.Rendering;
using NewBlood.Rendering;

namespace Elnevel.Entity.Items
{
    public class LightGemRing : GameLoopComponent
    {
        [SerializeField] private LightGemConfig config;
        [SerializeField] private Transform attachBone;
        /// <summary>
        /// These offsets are added to the config's offsets, so each ring can adjust the shared
        /// placement.
        /// </summary>
        [SerializeField] private Vector3 lightPositionOffset;
        [SerializeField] private Vector3 flarePositionOffset;

        [Header("Components")]
        [SerializeField, RequiredObject] private Renderer gemRenderer;
        [SerializeField] private int materialIndex;
        [SerializeField] private Light gemLight;
        [SerializeField] private Transform flareParent;
        [SerializeField] private MeshRenderer flarePlane;

        private Material gemMaterial;
        private PropertyBlockGroup gemBlock;
        private PropertyBlockGroup flareBlock;
        /// <summary>
        /// The emissive colour captured at initialization, used as the base for every emissive
        /// change so that repeated calls do not compound.
        /// </summary>
        private Color startEmissiveColor;

        private float currentBrightness;
        private float targetBrightness;
        private float lastBrightness;
        private float brightnessTimer;

        /// <summary>
        /// Reused on every update to avoid allocations. Only x and y change, so z stays at 1.
        /// </summary>
        private Vector3 flareScale;

        private static readonly int colorProp = Shader.PropertyToID("_Color");
        private static readonly int tintColorProp = Shader.PropertyToID("_TintColor");
        private static readonly int emissionColorProp = Shader.PropertyToID("_EmissionColor");

        protected override void OnInitialize()
        {
            if (config == null)
            {
                gameObject.SetActive(false);
            }

            tr = GetComponent<Transform>();
            // Colours go through a property block group so the shared material asset itself is
            // left untouched.
            gemBlock = PropertyBlockGroup.GetOrCreate(gemRenderer);
            gemMaterial = gemRenderer.sharedMaterials[materialIndex];
            startEmissiveColor = gemBlock.GetColor(emissionColorProp, materialIndex);
            flareScale = Vector3.one;

            if (flarePlane)
            {
                flareBlock = PropertyBlockGroup.GetOrCreate(flarePlane);
            }
        }

        private void Start()
        {
            if (attachBone)
            {
                // Initialization runs first, because the placement below needs tr and config.
                TryInitialize();

                Vector3 pos;

                if (flareParent)
                {
                    pos = attachBone.TransformPoint(config.FlarePositionOffset + flarePositionOffset);
                    flareParent.transform.SetPositionAndRotation(pos, attachBone.rotation);
                    // Keeping the world position means the offset point computed in bone space is
                    // preserved after parenting.
                    flareParent.transform.SetParent(attachBone, true);
                }

                pos = attachBone.TransformPoint(config.LightPositionOffset + lightPositionOffset);
                tr.SetPositionAndRotation(pos, attachBone.rotation);
                tr.SetParent(attachBone, true);
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (brightnessTimer > 0f)
            {
                // With transitionSpeed 8 and a delta of 0.05, the timer drops from 1 to 0.6,
                // giving t = 0.4. Once the timer goes negative, t goes past 1, but Mathf.Lerp
                // clamps, so brightness settles on the target.
                brightnessTimer -= deltaTime * config.transitionSpeed;
                float t = 1f - brightnessTimer;
                float brightness = Mathf.Lerp(lastBrightness, targetBrightness, t);
                SetBrightness(brightness);
            }
        }

        protected override bool ShouldSleep()
        {
            // Stays awake only while a transition is running, so an idle gem costs no updates.
            if (brightnessTimer > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Can be called directly to set brightness immediately. It initializes on demand, so
        /// calling it before the component's own initialization still works.
        /// </summary>
        public void SetBrightness(float value)
        {
            TryInitialize();

            currentBrightness = value;
            float evalBrightness = config.brightnessCurve.Evaluate(value);
            Color baseColor = Color.Lerp(config.baseColorMin, config.baseColorMax, evalBrightness);
            Color emissiveColor = startEmissiveColor * Color.Lerp(config.emissiveColorMin, config.emissiveColorMax, evalBrightness);
            gemBlock.SetColor(colorProp, materialIndex, baseColor);
            gemBlock.SetColor(emissionColorProp, materialIndex, emissiveColor);

            if (gemLight)
            {
                float lightIntensity = Mathf.Lerp(config.lightIntensityMin, config.lightIntensityMax, evalBrightness);
                lightIntensity = MathHelper.Round(lightIntensity, 3);
                // After MathHelper.Round, the light turns off when the result is not above zero,
                // and its intensity is only written while it is lit.
                gemLight.enabled = lightIntensity > 0;

                if (lightIntensity > 0)
                {
                    gemLight.intensity = lightIntensity;
                }
            }

            if (flarePlane)
            {
                float flareScale = config.GetFlareScaleSize(evalBrightness);
                Color flareColor = config.GetFlareColor(evalBrightness);
                this.flareScale.x = flareScale;
                this.flareScale.y = flareScale;
                flarePlane.transform.localScale = this.flareScale;
                // The flare colour goes into material slot 0 of the flare plane's block.
                flareBlock.SetColor(colorProp, 0, flareColor);
            }
        }

        /// <summary>
        /// Starts from the current brightness, so a new target set mid-transition continues from
        /// where the last one stopped.
        /// </summary>
        public void SetTargetBrightness(float value)
        {
            lastBrightness = currentBrightness;
            targetBrightness = value;
            brightnessTimer = 1f;
            Wake();
        }
    }
}
