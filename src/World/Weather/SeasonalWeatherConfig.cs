/*
 * An asset that links one weather config to the names of the levels that use it as their seasonal
 * weather.
 */
using UnityEngine;

namespace Elnevel.World.Weather
{
    [CreateAssetMenu(fileName = "Weather", menuName = "Weather/Seasonal Weather Config")]
    public class SeasonalWeatherConfig : ScriptableObject
    {
        [SerializeField]
        private WeatherConfig seasonalConfig;

        [SerializeField]
        private string[] levelNames;

        public WeatherConfig SeasonalConfig { get { return seasonalConfig; } }

        /// <summary>
        /// Matches a name only if it is exactly equal, with case counted. A null list or no match
        /// returns false.
        /// </summary>
        public bool LevelHasSeasonalWeather(string levelName)
        {
            if (levelNames != null)
            {
                for (int i = 0; i < levelNames.Length; i++)
                {
                    if (levelNames[i] == levelName)
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }
    }
}
