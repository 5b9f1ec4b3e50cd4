/*
 * Sends its assigned weather config to the game's weather manager when ApplyPreset is called, and
 * does nothing if no config is assigned.
 */
using UnityEngine;

namespace Elnevel.World.Weather
{
    public class WeatherController : MonoBehaviour
    {
        public WeatherConfig targetConfig;

        public void ApplyPreset()
        {
            if (targetConfig)
            {
                GameManager.WeatherManager.SetWeatherConfig(targetConfig);
            }
        }
    }
}
