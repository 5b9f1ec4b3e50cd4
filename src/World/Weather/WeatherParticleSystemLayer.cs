/*
 * Wraps one ParticleSystem and its children for a weather layer. On first initialization it caches
 * the starting emission rate and shape x-scale, so layer settings can fall back to them. Emitted
 * rate is the base rate from SetLayerSettings times the multiplier from SetLayerWeatherQuality,
 * and each method reapplies the product using the other's last value. It also manages trigger
 * colliders used for culling, and notifies the parent WeatherParticleSystem when the system stops.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.World.Weather
{
    public class WeatherParticleSystemLayer : MonoBehaviour
    {
        /// <summary>
        /// Found with includeInactive, so a parent on a disabled object is still linked.
        /// </summary>
        private WeatherParticleSystem parent;
        private ParticleSystem mainSystem;
        private ParticleSystem[] children;

        private float emissionRateQualityMultiplier = 1.0f;
        private float sizeQualityMultiplier = 1.0f;
        private float startEmissionRate;
        private float startSize;

        private float currentEmissionRate;
        private float currentSize;

        private WeatherQuality currentWeatherQuality;

        private bool hasInitialized;

        /// <summary>
        /// These multipliers apply only to the inner ring; the outer ring gets zero at these
        /// presets.
        /// </summary>
        private const float lowPresetEmissionRateMultiplier = 0.8f;
        private const float veryLowPresetEmissionRateMultiplier = 0.5f;

        public bool IsPlaying => mainSystem.isPlaying;

        void Awake()
        {
            TryInitialize();
        }

        /// <summary>
        /// Requires a ParticleSystem on this same object. Reading rateOverTime.constant gives only
        /// the constant part of the rate.
        /// </summary>
        private void Initialize()
        {
            mainSystem = GetComponent<ParticleSystem>();
            // GetComponentsInChildren also returns this object's own system, which is why the
            // children loop skips mainSystem.
            children = GetComponentsInChildren<ParticleSystem>(true);
            parent = GetComponentInParent<WeatherParticleSystem>(true);

            // Store initial start values
            startEmissionRate = mainSystem.emission.rateOverTime.constant;
            // Only the x scale is cached, and later size changes apply it to both x and y.
            startSize = mainSystem.shape.scale.x;

            hasInitialized = true;
        }

        private void TryInitialize()
        {
            if (!hasInitialized)
                Initialize();
        }

        /// <summary>
        /// The two flags are tested independently, so a mask with both set updates the main system
        /// and every child.
        /// </summary>
        public void SetParticleCullingVolumes(List<Collider> colliders, bool replace, WeatherParticleSystemComponent flag)
        {
            // Apply on main system
            if (flag.HasFlag(WeatherParticleSystemComponent.Parent))
                SetParticleCullingVolumes(mainSystem, colliders, replace);

            // Apply on children if we can
            if (flag.HasFlag(WeatherParticleSystemComponent.Children))
            {
                foreach (var child in children)
                {
                    // Exclude main system
                    if (mainSystem == child)
                        continue;

                    SetParticleCullingVolumes(child, colliders, replace);
                }
            }
        }

        /// <summary>
        /// Unity modules are views onto the system, so writes through this copy take effect.
        /// </summary>
        private void SetParticleCullingVolumes(ParticleSystem ps, List<Collider> colliders, bool replace)
        {
            // Cache the trigger module
            var trigger = ps.trigger;
            trigger.enabled = true;

            // Remove previous colliders
            if (replace)
            {
                // Removes from the last index down, so each removal does not shift entries still
                // to be visited.
                for (int i = trigger.colliderCount - 1; i >= 0; i--)
                    trigger.RemoveCollider(i);
            }

            // Add our own
            for (int i = 0; i < colliders.Count; i++)
                trigger.AddCollider(colliders[i]);
        }

        /// <summary>
        /// Uses cached start values, so it relies on Awake having initialized the layer first.
        /// </summary>
        public void SetLayerSettings(WeatherParticleSystemLayerSettings layerSettings)
        {
            // Set the gradient
            var main = mainSystem.main;
            var gradient = main.startColor;
            gradient.colorMin = layerSettings.maxColor;
            gradient.colorMax = layerSettings.minColor;
            main.startColor = gradient;

            // Sub-emitters receive the same start color; main is reused to hold each sub-emitter's
            // module.
            var subSystems = mainSystem.subEmitters;

            for (int i = 0; i < subSystems.subEmittersCount; i++)
            {
                main = subSystems.GetSubEmitterSystem(i).main;
                main.startColor = gradient;
            }

            var mainEmmision = mainSystem.emission;
            var mainShape = mainSystem.shape;

            // A positive value is used as given, exactly -1 turns emission off, and anything else,
            // such as 0 or -2, keeps the cached start rate.
            var rate = startEmissionRate;
            if(layerSettings.emissionRate > 0)
            {
                rate = layerSettings.emissionRate;
            }
            else if (layerSettings.emissionRate == -1)
            {
                rate = 0.0f;
            }

            var size = startSize;
            if (layerSettings.size > 0)
            {
                size = layerSettings.size;
            }
            else if (layerSettings.size == -1)
            {
                size = 0.0f;
            }

            // Set start changing values
            currentEmissionRate = rate;
            currentSize = size;

            // Applies the quality multiplier last set by SetLayerWeatherQuality.
            mainEmmision.rateOverTime = currentEmissionRate * emissionRateQualityMultiplier;
            mainShape.scale = new Vector3(currentSize, currentSize, 0) * sizeQualityMultiplier;
        }

        /// <summary>
        /// Returns early when the requested quality matches the cached one, so repeated calls do
        /// not rewrite the modules.
        /// </summary>
        public void SetLayerWeatherQuality(WeatherQuality weatherQuality, bool isAnInnerRing)
        {
            TryInitialize();

            // Ignore process if quality has already been applied
            if (currentWeatherQuality == weatherQuality)
                return;

            var mainCollision = mainSystem.collision;
            var mainEmission = mainSystem.emission;
            var mainShape = mainSystem.shape;

            switch (weatherQuality)
            {
                // Normal
                case WeatherQuality.Normal:
                    mainCollision.enabled = true;
                    emissionRateQualityMultiplier = 1.0f;;
                break;

                // Low
                case WeatherQuality.Low:
                    mainCollision.enabled = true;
                    // E.g. with a current rate of 100, the inner ring emits 80 and the outer ring
                    // emits 0; VeryLow gives 50 and 0 and also turns collision off.
                    emissionRateQualityMultiplier = isAnInnerRing ? lowPresetEmissionRateMultiplier : 0.0f;
                break;

                // Very low
                case WeatherQuality.VeryLow:
                    mainCollision.enabled = false;
                    emissionRateQualityMultiplier = isAnInnerRing ? veryLowPresetEmissionRateMultiplier : 0.0f;
                break;
            }

            mainEmission.rateOverTime = emissionRateQualityMultiplier * currentEmissionRate;
            mainShape.scale = new Vector3(currentSize, currentSize, 1.0f) * sizeQualityMultiplier;

            // Cache current weather quality
            currentWeatherQuality = weatherQuality;
        }

        /// <summary>
        /// Reactivates the object first, because OnParticleSystemStopped deactivates it and an
        /// inactive system would not play.
        /// </summary>
        public void Play()
        {
            gameObject.SetActive(true);
            mainSystem.Play();
        }

        public void Stop(ParticleSystemStopBehavior stopBehaviour)
        {
            mainSystem.Stop(true, stopBehaviour);
        }

        /// <summary>
        /// Only prewarmed systems are stopped and cleared, so the next Play starts from an empty
        /// system.
        /// </summary>
        public void ClearBeforePrewarm()
        {
            if (mainSystem.main.prewarm)
            {
                mainSystem.Stop();
                mainSystem.Clear();
            }
        }

        /// <summary>
        /// This Unity message arrives when the system stops with its stop action set to Callback.
        /// It hides this layer and lets the parent decide whether to hide itself.
        /// </summary>
        private void OnParticleSystemStopped()
        {
            gameObject.SetActive(false);

            if (parent)
                parent.OnProcessLayerStopped();
        }
    }
}
