using UnityEngine;

namespace Elnevel.Sound
{
    /// <summary>
    /// Defines a grouping of tracks by Weather.
    /// </summary>
    [CreateAssetMenu(fileName = "WeatherSoundProfile", menuName = "Configs/Sounds/WeatherSoundProfile", order = 40)]
    public class WeatherSoundProfile : ScriptableObject
    {
        /// <summary>
        /// The grouping of tracks by weather, strength and location.
        /// </summary>
        [SerializeField]
        WeatherTrackGroup weatherTracks;
        /// <summary>
        /// Read-only access to the serialized track grouping.
        /// </summary>
        public WeatherTrackGroup WeatherTrackGroup
        {
            get { return weatherTracks; }
        }
    }

    /// <summary>
    /// Data class holding collections of ambient weather tracks.
    /// </summary>
    [System.Serializable]
    public class WeatherTrackGroup
    {
        [Header("Rain - Interior")]
        public WeatherAmbientTrack[] rainTrackInt;

        [Header("Rain - Exterior")]
        public WeatherAmbientTrack[] rainTrackExt;

        [Header("Snow - Interior")]
        public WeatherAmbientTrack[] snowTrackInt;

        [Header("Snow - Exterior")]
        public WeatherAmbientTrack[] snowTrackExt;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="rainInt">Interior rain tracks.</param>
        /// <param name="rainExt">Exterior rain tracks.</param>
        /// <param name="snowInt">Interior snow tracks.</param>
        /// <param name="snowExt">Exterior snow tracks.</param>
        public WeatherTrackGroup(WeatherAmbientTrack[] rainInt, WeatherAmbientTrack[] rainExt,
            WeatherAmbientTrack[] snowInt, WeatherAmbientTrack[] snowExt)
        {
            rainTrackInt = rainInt;
            rainTrackExt = rainExt;
            snowTrackInt = snowInt;
            snowTrackExt = snowExt;
        }

        /// <summary>
        /// Returns an ambient track based on state and strength.
        /// </summary>
        /// <param name="trackType">The weather state to pick the tracks for.</param>
        /// <param name="weatherStrength">The strength used as the track index.</param>
        /// <returns>The matching track, or null if there is none.</returns>
        public WeatherAmbientTrack GetWeatherTrack(SFXWeatherState trackType, SFXWeatherStrength weatherStrength)
        {
            // Strength is used as an array index.
            int intStrength = (int)weatherStrength;

            switch (trackType)
            {
                case SFXWeatherState.RainExt:
                    if (rainTrackExt == null || rainTrackExt.Length == 0)
                    {
                        return null;
                    }
                    // Clamped so that a strength beyond the configured tracks uses the last one.
                    // Example: strength 2 with 2 tracks picks index 1.
                    intStrength = Mathf.Clamp(intStrength, 0, rainTrackExt.Length - 1);
                    return rainTrackExt[intStrength];
                case SFXWeatherState.RainInt:
                    if (rainTrackInt == null || rainTrackInt.Length == 0)
                    {
                        return null;
                    }
                    // Same clamp as the rain exterior case.
                    intStrength = Mathf.Clamp(intStrength, 0, rainTrackInt.Length - 1);
                    return rainTrackInt[intStrength];
                case SFXWeatherState.SnowExt:
                    if (snowTrackExt == null || snowTrackExt.Length == 0)
                    {
                        return null;
                    }
                    // Same clamp as the rain exterior case.
                    intStrength = Mathf.Clamp(intStrength, 0, snowTrackExt.Length - 1);
                    return snowTrackExt[intStrength];
                case SFXWeatherState.SnowInt:
                    if (snowTrackInt == null || snowTrackInt.Length == 0)
                    {
                        return null;
                    }
                    // Same clamp as the rain exterior case.
                    intStrength = Mathf.Clamp(intStrength, 0, snowTrackInt.Length - 1);
                    return snowTrackInt[intStrength];
                default:
                    // SFXWeatherState.None and any other state have no tracks.
                    return null;
            }
        }
    }

    /// <summary>
    /// A weather sound track payload class.
    /// </summary>
    [System.Serializable]
    public class WeatherAmbientTrack
    {
        public SoundAsset weatherTrack;
        /// <summary>
        /// This is the fade-in target used by the emitter's crossfade.
        /// </summary>
        public float volume;
    }
}
