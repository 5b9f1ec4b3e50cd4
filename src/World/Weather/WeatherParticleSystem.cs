/*
 * Pairs an inner and an outer particle layer and forwards each operation to both. Quality is
 * applied with the inner flag set only for the inner layer, so the outer layer's emission drops to
 * zero at Low and VeryLow. Each layer reports its stop back through OnProcessLayerStopped, which
 * deactivates the object once IsPlaying is false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.World.Weather
{
    public class WeatherParticleSystem : GameLoopComponent
    {
        [Header("Inner Module")]
        [SerializeField] private WeatherParticleSystemLayer innerParticles;
        /// <summary>
        /// These mask flags choose whether culling colliders go on the parent system, the child
        /// systems, or both.
        /// </summary>
        [SerializeField, EnumMask] private WeatherParticleSystemComponent innerEnableTriggerFlag;

        [Header("Outer Moduel")]
        [SerializeField] private WeatherParticleSystemLayer outerParticles;
        [SerializeField, EnumMask] private WeatherParticleSystemComponent outerEnableTriggerFlag;

        public WeatherParticleSystemLayer InnerParticles => innerParticles;
        public WeatherParticleSystemLayer OuterParticles => outerParticles;
        /// <summary>
        /// True only while both layers play, so one stopped layer makes it false.
        /// </summary>
        public bool IsPlaying => innerParticles.IsPlaying && outerParticles.IsPlaying;

        /// <summary>
        /// Passes replace as true, so each layer drops its existing trigger colliders before adding
        /// the given ones.
        /// </summary>
        public void SetupParticleCulling(List<Collider> colliders)
        {
            innerParticles.SetParticleCullingVolumes(colliders, true, innerEnableTriggerFlag);
            outerParticles.SetParticleCullingVolumes(colliders, true, outerEnableTriggerFlag);
        }

        public void SetParticleLayerSettings(WeatherParticleSystemLayerSettings innerSettings, WeatherParticleSystemLayerSettings outerSettings)
        {
            innerParticles.SetLayerSettings(innerSettings);
            outerParticles.SetLayerSettings(outerSettings);
        }

        public void SetWeatherQuality(WeatherQuality weatherQuality)
        {
            innerParticles.SetLayerWeatherQuality(weatherQuality, true);
            outerParticles.SetLayerWeatherQuality(weatherQuality, false);
        }

        public void Play()
        {
            innerParticles.Play();
            outerParticles.Play();
        }

        public void Stop(ParticleSystemStopBehavior stopBehavior)
        {
            innerParticles.Stop(stopBehavior);
            outerParticles.Stop(stopBehavior);
        }

        public void ClearBeforePrewarm()
        {
            innerParticles.ClearBeforePrewarm();
            outerParticles.ClearBeforePrewarm();
        }

        /// <summary>
        /// Because IsPlaying needs both layers playing, the first layer to stop is enough to
        /// deactivate the whole object.
        /// </summary>
        public void OnProcessLayerStopped()
        {
            if (!IsPlaying)
                gameObject.SetActive(false);
        }
    }
}
