/*
 * Swaps the defense config used by a set of linked entities' health components, choosing from an
 * indexed list of EntityDefenseConfig assets. It takes part in saving through ISaveComponent.
 * Start registers it with SaveLoadManager and, if applyOnStart is set, applies startConfigIndex.
 * LoadData restores the saved index and re-applies it. ResetGroup clears the overrides, and
 * OnDestroy unregisters.
 */
using Elnevel.Saving;
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityDefenseController : MonoBehaviour, ISaveComponent
    {

        [SerializeField]
        private bool applyOnStart;
        [SerializeField]
        private int startConfigIndex;

        [SerializeField]
        private EntityDefenseConfig[] configs;

        [SerializeField]
        private EntityLink[] targets;

        /// <summary>
        /// Index into configs. It is the only state that is saved.
        /// </summary>
        private int configIndex;
        /// <summary>
        /// The last config Apply resolved. It starts as null and is kept when a later index is out
        /// of range.
        /// </summary>
        private EntityDefenseConfig targetConfig;

        [Serializable]
        public struct StateData
        {
            public int configIndex;
        }

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        private const string loadID = "defense_controller";

        // loadable

        private bool HasApplied
        {
            get;
            set;
        }

        private bool HasInitialized
        {
            get;
            set;
        }

        public string LoadID
        {
            get
            {
                return loadID;
            }
        }

        /// <summary>
        /// Nothing is saved until Apply has run, and again after ResetGroup.
        /// </summary>
        public bool ShouldSave
        {
            get
            {
                return HasApplied;
            }
        }

        public SaveVersion SaveVersion
        {
            get
            {
                return saveVersion;
            }
        }

        public SaveComponentFlags SaveFlags
        {
            get
            {
                return SaveComponentFlags.None;
            }
        }

        public object SaveData()
        {
            StateData stateData = new StateData()
            {
                configIndex = configIndex
            };

            return stateData;
        }

        /// <summary>
        /// Data of any other type is ignored, leaving index and targets unchanged.
        /// </summary>
        public void LoadData(object dataIn)
        {
            if (dataIn is StateData stateData)
            {
                configIndex = stateData.configIndex;
                Apply();
            }
        }

        private void Start()
        {
            if (!HasInitialized)
            {
                Initialize();
            }

            if (applyOnStart)
            {
                // Initialize has already set configIndex to 0, and this line replaces that with
                // the start index.
                SetConfigIndex(startConfigIndex);
                Apply();
            }

        }

        /// <summary>
        /// Registration with SaveLoadManager happens here, so save and load calls only reach this
        /// component after Start has run.
        /// </summary>
        private void Initialize()
        {
            configIndex = 0;

            SaveLoadManager.AddSaveComponent(gameObject, this);
            HasInitialized = true;
        }

        /// <summary>
        /// Only stores the index. Targets change when Apply is called.
        /// </summary>
        public void SetConfigIndex(int index)
        {
            configIndex = index;
        }

        /// <summary>
        /// An out-of-range configIndex does not clear targetConfig, so targets get whatever config
        /// was resolved before. On the first Apply that value is null. Targets without a linked
        /// entity or an EntityHealth component are skipped.
        /// </summary>
        public void Apply()
        {

            // Set config

            if (TryGetConfig(configIndex, out EntityDefenseConfig config))
            {
                targetConfig = config;
            }

            int targetCount = targets.Length;
            if (targetCount > 0)
            {
                for (int i = 0; i < targetCount; i++)
                {
                    EntityLink targetLink = targets[i];

                    // Set Defense

                    if (targetLink.HasEntity && targetLink.EntityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth))
                    {
                        entityHealth.SetDefenseConfigOverride(targetConfig);
                    }

                }

            }

            HasApplied = true;
        }

        public void ResetGroup()
        {

            // The index and HasApplied are reset; targetConfig stays as it was. A later save
            // writes nothing until Apply runs again.
            configIndex = 0;
            HasApplied = false;

            int targetCount = targets.Length;
            if (targetCount > 0)
            {
                for (int i = 0; i < targetCount; i++)
                {
                    EntityLink targetLink = targets[i];

                    // Reset Defense

                    if (targetLink.HasEntity && targetLink.EntityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth))
                    {
                        entityHealth.ClearDefenseConfigOverride();
                    }

                }

            }

        }

        /// <summary>
        /// Bounds check for both ends. Example: with 3 configs, index 3 or -1 gives null and false.
        /// </summary>
        private bool TryGetConfig(int index, out EntityDefenseConfig config)
        {
            if (index >= 0 && configs.Length > index)
            {
                config = configs[index];
                return true;
            }

            config = null;
            return false;
        }

        private void OnDestroy()
        {
            // Unregisters by GameObject, the same key Initialize registered with.
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
