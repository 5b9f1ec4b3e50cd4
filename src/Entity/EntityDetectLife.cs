/*
 * Turns the detect-life post-process effect on and off for one entity, driven by an
 * EntityDetectLifeConfig that is set directly or through the "detectLife" entity property.
 * Initialization caches the optional mobility component and the DetectLifePostProcessManager from
 * GameManager.PostProcessManager, and every later call relies on that cached manager. While a
 * config is held the component stays awake. Each update compares AllowDetectLife with the
 * manager's IsActive flag, so Enable or Disable is issued only when the two differ.
 */
using Elnevel.Shaders;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityDetectLife : EntityComponent
    {
        private static PropertyName componentId = new PropertyName("component_detectLife");
        private static PropertyName detectLifePropertyId = new PropertyName("detectLife");

        /// <summary>
        /// Null means detect life is off; Unity's object truth test used below also treats a
        /// destroyed asset as absent.
        /// </summary>
        protected EntityDetectLifeConfig config = null;

        // MOBILITY ==========================================
        private EntityMobility mobility = null;
        // ===================================================

        // Managers ==========================================
        private DetectLifePostProcessManager detectLifeManager = null;
        // ===================================================
        
        public override PropertyName GetComponentId()
        {
            return componentId;
        }

        protected override void OnEntityInitialize()
        {
            // Mobility is optional; without it the stillness rule in AllowDetectLife never blocks
            // the effect.
            if (entityBehaviour.TryGetComponent<EntityMobility>(EntityComponentFlags.Mobility, out var mobility))
            {
                this.mobility = mobility;
            }

            detectLifeManager = GameManager.PostProcessManager.DetectLifeManager;
        }

        protected override void AddProperties()
        {
            AddProperty(new EntityProperty(detectLifePropertyId, SetDetectLifePropertyValue, GetDetectLifePropertyResult));
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (config)
            {
                bool allowDetectLife = AllowDetectLife();
                // The manager is called only when the wanted state differs from IsActive, so
                // EnableDetectLife is not repeated every frame.
                if (allowDetectLife && !detectLifeManager.IsActive)
                {
                    detectLifeManager.EnableDetectLife(entityBehaviour.Transform, config);
                }
                else if (!allowDetectLife && detectLifeManager.IsActive)
                {
                    detectLifeManager.DisableDetectLife(config.ExitTransitionTime);
                }
            }
        }

        protected override bool ShouldSleep()
        {
            // Returning false keeps OnUpdate running, so the stillness check is re-evaluated while
            // a config is held.
            if (config)
                return false;

            return true;
        }

        protected virtual bool AllowDetectLife()
        {
            bool allow = true;

            if (config.ActivateOnStillness)
            {
                // Example: with threshold 1, a StillnessTime of 0.4 blocks the effect; exactly 1
                // allows it, because the test is strictly less-than.
                if (mobility && mobility.StillnessTime < config.StillnessThreshold)
                {
                    allow = false;
                }
            }

            return allow;
        }

        // Methods
        public void SetDetectLifeConfig(EntityDetectLifeConfig detectLifeConfig)
        {
            if (detectLifeConfig)
            {
                config = detectLifeConfig;
                // Wake is needed because ShouldSleep returned true while config was null.
                Wake();
            }
            else
            {
                ResetDetectLifeConfig();
            }
        }

        private void ResetDetectLifeConfig()
        {
            // With a config the effect is disabled using its exit time; without one it is disabled
            // only if the manager reports it active.
            if (config)
            {
                detectLifeManager.DisableDetectLife(config.ExitTransitionTime);
            }
            else if (detectLifeManager.IsActive)
            {
                detectLifeManager.DisableDetectLife();
            }
            config = null;
        }

        public EntityPropertyResult GetDetectLifePropertyResult()
        {
            var result = EntityPropertyResult.Default;
            result.intValue = config != null ? 1 : 0;

            return result;
        }

        private void SetDetectLifePropertyValue(EntityPropertyParams propertyParams)
        {
            // A non-positive intValue clears the config; a positive one with a missing or
            // non-config object changes nothing.
            if (propertyParams.intValue > 0)
            {
                if (propertyParams.objectValue)
                {
                    if (propertyParams.objectValue is EntityDetectLifeConfig config)
                    {
                        SetDetectLifeConfig(config);
                    }
                }
            }
            else
            {
                ResetDetectLifeConfig();
            }
        }
    }
}
