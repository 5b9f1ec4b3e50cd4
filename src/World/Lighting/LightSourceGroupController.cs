/*
 * Applies colour and brightness changes to a fixed set of light sources as a group, using a config
 * chosen by index or the inspector overrides, and switches the whole group on or off. The selected
 * config index is registered with the save system in Start. It is saved only once Apply has run
 * and the index differs from the start index, and loading restores it and re-applies. Initialize
 * seeds the index from startConfigIndex only if nothing has applied yet, so an earlier Apply keeps
 * its index.
 */
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.World.Lighting
{
    public class LightSourceGroupController : MonoBehaviour, ISaveComponent
    {
        [System.Serializable]
        public struct StateData
        {
            /// <summary>
            /// Only the config index is persisted; colour and brightness overrides always come from
            /// the inspector.
            /// </summary>
            public int configIndex;
        }
        
        [SerializeField] private LightSource[] lightSources;
        [SerializeField] private LightSourceConfig[] configs;

        [Header("Parameters")]
        [SerializeField] private bool applyOnStart;
        [SerializeField] private int startConfigIndex;
        [SerializeField] private LightSourceConfig targetConfig;

        [SerializeField] private bool applyColor;
        [SerializeField] private Color targetColor = Color.white;
        [SerializeField] private bool applyBrightness;
        [SerializeField] private float targetBrightness = 1f;
        [SerializeField] private bool resetColor;
        
        private static SaveVersion saveVersion = new SaveVersion(0,0,0);
        
        private int configIndex;
        
        private bool HasApplied { get; set; }
        private bool HasInitialized { get; set; }

        #region Save
        private const string loadID = "light_controller";

        public string LoadID => loadID;
        /// <summary>
        /// Nothing is saved in the starting state: with startConfigIndex 0, applying index 0 is
        /// skipped but applying index 2 is saved.
        /// </summary>
        public bool ShouldSave => HasApplied && startConfigIndex != configIndex;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
        public object SaveData()
        {
            return new StateData
            {
                configIndex = configIndex,
            };
        }

        /// <summary>
        /// Data of any other type is ignored.
        /// </summary>
        public void LoadData(object dataIn)
        {
            if(dataIn is StateData data)
            {
                configIndex = data.configIndex;
                Apply();
            }
        }
        #endregion

        private void Initialize()
        {
            if (!HasApplied)
            {
                configIndex = startConfigIndex;
            }
            
            SaveLoadManager.AddSaveComponent(gameObject, this);
            HasInitialized = true;
        }

        private void Start()
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            
            if(applyOnStart)
            {
                Apply();
            }
        }

        /// <summary>
        /// Only stores the index; Apply must run for it to take effect.
        /// </summary>
        public void SetConfigIndex(int index)
        {
            configIndex = index;
        }

        public void TurnOn(GameObject instigator)
        {
            var len = lightSources.Length;
            for (int i = 0; i < len; i++)
            {
                LightSource lightSource = lightSources[i];
                lightSource.TurnOn(instigator);
            }
        }
        
        public void TurnOff(GameObject instigator)
        {
            var len = lightSources.Length;
            for (int i = 0; i < len; i++)
            {
                LightSource lightSource = lightSources[i];
                lightSource.TurnOff(instigator);
            }
        }

        public void SetLit(bool lit)
        {
            var len = lightSources.Length;
            for (int i = 0; i < len; i++)
            {
                LightSource lightSource = lightSources[i];
                lightSource.SetLit(lit);
            }
        }

        /// <summary>
        /// An in-range index replaces targetConfig, while an out-of-range one leaves the previous
        /// or inspector-set config in place. For each source the config's emissive and light
        /// colours go first, then the colour override, which can replace or reset the config
        /// colour, then the brightness modifier.
        /// </summary>
        public void Apply()
        {

            if(TryGetConfig(configIndex, out var config))
            {
                targetConfig = config;
            }
            
            var len = lightSources.Length;
            for (var i = 0; i < len; i++)
            {
                LightSource lightSource = lightSources[i];

                if (targetConfig)
                {
                    lightSource.SetEmissiveColor(targetConfig.EmissiveColor);
                    lightSource.SetLightColor(targetConfig.LightColor);
                }

                if (applyColor)
                {
                    if (resetColor)
                    {
                        lightSource.ResetLightColor();
                    }
                    else
                    {
                        lightSource.SetLightColor(targetColor);
                    }
                }

                if (applyBrightness)
                {
                    lightSource.SetLightBrightnessModifier(targetBrightness);
                }
            }

            HasApplied = true;
        }
        
        public void Apply(int configIndex)
        {
            SetConfigIndex(configIndex);
            Apply();
        }

        /// <summary>
        /// Mirrors Apply. With a config, both emissive and light colours reset; without one, only
        /// light colour resets, and only when colour overriding is on. Brightness modifiers are not
        /// reset.
        /// </summary>
        public void ResetGroup()
        {
            var len = lightSources.Length;
            for (var i = 0; i < len; i++)
            {
                LightSource lightSource = lightSources[i];

                if(targetConfig)
                {
                    lightSource.ResetEmissiveColor();
                    lightSource.ResetLightColor();
                }
                else
                {
                    if (applyColor)
                    {
                        lightSource.ResetLightColor();
                    }

                }
            }
        }

        private bool TryGetConfig(int index, out LightSourceConfig config)
        {
            // Rejects both negative indices and indices past the end; with 3 configs, only indices
            // 0 to 2 succeed.
            if (index >= 0 && configs.Length > index)
            {
                config = configs[index];
                return true;
            }

            config = null;
            return false;
        }

        /// <summary>
        /// Removes the save registration made in Initialize.
        /// </summary>
        private void OnDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
