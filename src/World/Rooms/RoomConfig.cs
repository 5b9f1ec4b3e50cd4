/*
 * Editor-created asset holding per-room settings: indoor flag, visibility, audio propagation
 * range, weather choices, soundscape and mixer routing, music flags and physics multipliers. Most
 * values are serialized privately and exposed read-only through properties. Weather can be set
 * either as a single config or as an indexed array, and TryGetWeatherConfiguration resolves which
 * of the two applies.
 */
using Elnevel.Sound;
using Elnevel.World.Weather;
using UnityEngine;

namespace Elnevel.World.Rooms
{
    [CreateAssetMenu(fileName = "Room", menuName = "Room/Room Config")]
    public class RoomConfig : ScriptableObject
    {
        public bool indoors = false;
        public float visibility = 1.0f;

        [Header("Audio")]
        public float propagationRange = 1.0f;

        [Header("Atmosphere")]
        [SerializeField] private WeatherConfig weather;
        [SerializeField] private WeatherConfig[] weatherConfigs;       

        [SerializeField] private Soundscape soundscape;
        public UnityEngine.Audio.AudioMixerGroup mixerGroup;
        public AmbientTracks ambience;

        [Header("Weather Audio")]
        [Tooltip("Use if you want to override any default weather SFX")]
        [SerializeField] private WeatherSoundProfile weatherSoundProfile;
        [SerializeField] private bool forceNoWeatherSound;

        [Header("Music")]
        [SerializeField] private bool playMusic = false;
        [SerializeField] private bool blockMusic = false;
        [SerializeField] private string musicTrackId;

        [Header("Physics")]
        [SerializeField] private bool customPhysics = false;
        [SerializeField] private float gravityForceMultiplier = 1.0f;
        [SerializeField] private float gravityTerminalVelocityMultiplier = 1.0f;
        [SerializeField] private float fallDamageMultiplier = 1.0f;
        [SerializeField] private float projectileSpeedMultiplier = 1.0f;

        /// <summary>
        /// A null array counts as empty, which sends lookups to the single weather field.
        /// </summary>
        public int WeatherConfigurationCount => weatherConfigs != null ? weatherConfigs.Length : 0;
        public Soundscape Soundscape => soundscape;
        public WeatherSoundProfile WeatherSoundProfile => weatherSoundProfile;
        public bool ForceNoWeatherSound => forceNoWeatherSound;
        public bool PlayMusic => playMusic;
        public bool BlockMusic => blockMusic;
        public string MusicTrackId => musicTrackId;
        public bool CustomPhysics => customPhysics;
        public float GravityForceMultiplier => gravityForceMultiplier;
        public float GravityTerminalVelocityMultiplier => gravityTerminalVelocityMultiplier;
        public float FallDamageMultiplier => fallDamageMultiplier;
        public float ProjectileSpeedMultiplier => projectileSpeedMultiplier;

        /// <summary>
        /// An index in range returns that entry, and an out-of-range index returns entry 0 while
        /// still reporting true; e.g. index 5 with 3 configs gives element 0. The single weather
        /// field is used only when the array is empty, and the method returns false only when
        /// neither source is set.
        /// </summary>
        public bool TryGetWeatherConfiguration(int index, out WeatherConfig config)
        {
            // Try to get a weather configuration, else fall back to the default one

            if (WeatherConfigurationCount > 0)
            {
                if (index >= 0 && index < weatherConfigs.Length)
                {
                    config = weatherConfigs[index];
                    return true;
                }
                else
                {
                    config = weatherConfigs[0];
                    return true;
                }
            }
            else
            {
                if (weather)
                {
                    config = weather;
                    return true;
                }
            }

            config = null;
            return false;
        }
    }
}
