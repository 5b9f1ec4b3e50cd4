/*
 * Configuration assets for an area's ambience. Soundscape sets the looping ambient track, its
 * volume and mixer group, propagation range modifiers and the random wait between ambient effects,
 * and lists SoundscapeAmbientEffect entries. Each entry describes one one-shot sound and the
 * ranges from which its play position is sampled around an emitter. Properties named Random draw a
 * new value on every read through MathHelper.RandomFloat, so callers read them once per use.
 */
using Elnevel.World.Rooms;
using UnityEngine;
using UnityEngine.Audio;

namespace Elnevel.Sound
{
    [CreateAssetMenu(fileName = "Soundscape", menuName = "Configs/Sounds/Soundscape", order = 40)]
    public class Soundscape : ScriptableObject
    {
        [SerializeField]
        private float ambientVolume = 1f;


        [Header("Propagation")]
        [SerializeField]
        private float propagationRangeMod = 1f;
        [SerializeField]
        private float playerHearRangeMod = 1f;


        [Header("Ambient FX")]
        [Min(0f)]
        [SerializeField]
        private float intervalMin = 8f;
        [Min(0f)]
        [SerializeField]
        private float intervalMax = 15f;


        [SerializeField]
        private bool instantTransition = false;
        [SerializeField]
        private AudioMixerGroup mixerGroup;
        [SerializeField]
        private SoundAsset ambientTrack;
        [SerializeField]
        private SoundscapeAmbientEffect[] ambientFX;


        public AudioMixerGroup MixerGroup => mixerGroup;
        public SoundAsset AmbientTrack => ambientTrack;
        public bool InstantTransition => instantTransition;
        public float AmbientVolume => ambientVolume;
        public float PropagationRangeMod => propagationRangeMod;
        public float PlayerHearRangeMod => playerHearRangeMod;
        /// <summary>
        /// Sampled anew on each read from the intervalMin and intervalMax bounds, both held
        /// non-negative in the inspector by the Min attribute.
        /// </summary>
        public float RandomInterval => MathHelper.RandomFloat(intervalMin, intervalMax);
        public SoundscapeAmbientEffect[] AmbientEffects => ambientFX;
    }

    /// <summary>
    /// One ambient effect entry: the sound, whether it propagates, its spatial blend, cooldown and
    /// attenuation, and the radius, height and angle ranges used to place it.
    /// </summary>
    [System.Serializable]
    public class SoundscapeAmbientEffect
    {
        [SerializeField]
        private string propertyId = "Ambient Effect";
        [SerializeField]
        private SoundAsset ambientSound = null;
        [Range(0f, 1f)]
        [SerializeField]
        private float weight = 1f;
        [SerializeField]
        private bool propagate = false;
        [Range(0f, 1f)]
        [SerializeField]
        private float spatialBlend = 0f;
        [Min(0f)]
        [SerializeField]
        private float cooldown = 0f;
        [Min(0f)]
        [SerializeField]
        private float attenuation = 1f;
        [Min(0f)]
        [SerializeField]
        private float radiusMin = 10f;
        [Min(0f)]
        [SerializeField]
        private float radiusMax = 10f;
        [SerializeField]
        private float heightMin = 0f;
        [SerializeField]
        private float heightMax = 0f;
        [SerializeField]
        private bool limitAngle = false;
        [Range(-360f, 360f)]
        [SerializeField]
        private int angleMin = 0;
        [Range(-360f, 360f)]
        [SerializeField]
        private int angleMax = 360;



        public SoundAsset AmbientSound => ambientSound;
        public bool Propagate => propagate;
        public float SpatialBlend => spatialBlend;
        public float Attenuation => attenuation;
        public bool LimitAngle => limitAngle;
        public float Cooldown => cooldown;
        public float RadiusMax => radiusMax;
        public float RandomRadius => MathHelper.RandomFloat(radiusMin, radiusMax);
        public float RandomHeight => MathHelper.RandomFloat(heightMin, heightMax);
        /// <summary>
        /// Angles are authored in degrees and returned in radians; without limitAngle the stored
        /// angles are ignored and the span is the full circle, 0 to 2π. With limitAngle, -90 and 90
        /// give -π/2 to π/2.
        /// </summary>
        public float AngleMin => (limitAngle ? angleMin : 0f) * Mathf.PI / 180f;
        public float AngleMax => (limitAngle ? angleMax : 360f) * Mathf.PI / 180f;
        public float RandomAngle => MathHelper.RandomFloat(AngleMin, AngleMax);
    }
}
