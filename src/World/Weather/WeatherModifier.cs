/*
 * Supplies a weather override for one target WeatherConfig, choosing the override by the current
 * value of a LogicCounter. Initialization runs lazily on Start or on the first query. It finds the
 * scene's WeatherManager, takes a LogicCounter from the same object if none is assigned, and
 * bounds the counter from -1 to the last override index, where -1 means no override.
 * UpdateModifier and LoadModifier ask the manager to refresh modifiers for the target config.
 */
using Elnevel.Logic;
using UnityEngine;

namespace Elnevel.World.Weather
{
    public class WeatherModifier : MonoBehaviour
    {
        public enum ModifierType
        {
            None,
            Counter
        }

        [SerializeField] private WeatherOverride[] weatherOverrides;
        [SerializeField] private WeatherConfig configToApplyTo;

        private WeatherManager weather;

        private bool initialized = false;

        [SerializeField] private LogicCounter logicCounter;
        /// <summary>
        /// Stays None when no counter is found, and then every query returns false.
        /// </summary>
        private ModifierType type;

        void Start()
        {
            if (!initialized)
                Initialize();
        }

        private void Initialize()
        {
            // Get Weather Manager
            weather = FindObjectOfType<WeatherManager>();

            if (logicCounter == null && TryGetComponent(out LogicCounter counter))
                logicCounter = counter;

            // Get Counter if there is one
            if (logicCounter)
            {
                type = ModifierType.Counter;
                // E.g. with 3 overrides, the counter ranges from -1 to 2.
                logicCounter.SetInterval(-1, weatherOverrides.Length - 1);
            }

            initialized = true;
        }

        /// <summary>
        /// Returns false for a different config, for no counter, or for a negative counter value. A
        /// value past the array end still returns true, with pg left null.
        /// </summary>
        public bool TryGetWeatherModifier(WeatherConfig config, out WeatherOverride pg)
        {
            if (!initialized)
                Initialize();

            pg = null;

            if (config != configToApplyTo)
                return false;

            if (type == ModifierType.Counter)
            {
                int value = logicCounter.Value;

                if (value < 0)
                    return false;

                if (value < weatherOverrides.Length)
                    pg = weatherOverrides[value];

                return true;
            }

            return false;
        }

        /// <summary>
        /// Passes false where LoadModifier passes true. Because the manager is only looked up in
        /// Initialize, calling this before Start or a query does nothing.
        /// </summary>
        public void UpdateModifier()
        {
            if (weather)
                weather.RefreshWeatherModifiers(configToApplyTo, false);
        }

        /// <summary>
        /// Load into the weather modifier without updating the previous one
        /// </summary>
        public void LoadModifier()
        {
            if (weather)
                weather.RefreshWeatherModifiers(configToApplyTo, true);
        }
    }
}
