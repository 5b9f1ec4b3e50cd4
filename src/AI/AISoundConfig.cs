/*
 * Sound asset for AI entities. It extends the entity sound config with a vocal pitch range,
 * ambient bark settings and greeting rules. VocalPitch and Greeting.Cooldown draw a new random
 * value on each read, so a caller that needs a single value should read it once and keep it.
 */
using System;
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISound", menuName = "Entity/AI/Sound")]
    public class AISoundConfig : EntitySoundConfig
    {
        [Serializable]
        public class Vocal
        {
            public float pitchMin = 1.0f;
            public float pitchMax = 1.0f;
        }

        /// <summary>
        /// Greeting settings: a check interval, a target filter, which detected sort flags count
        /// (Allied by default), a minimum sight level, contact time and range limits, and a
        /// cooldown range.
        /// </summary>
        [Serializable]
        public class GreetVariables
        {
            [SerializeField] bool enabled;
            [SerializeField] float intervalTime = 1.5f;
            [SerializeField] EntityTargetFilterProperty targetFilter;
            [SerializeField][EnumMask] AIDetectSortFlags detectSortFlags = AIDetectSortFlags.Allied;
            [SerializeField] AIDetectLevel sightLevelMin = AIDetectLevel.Moderate;
            [SerializeField] float contactTimeMax = 15.0f;
            [SerializeField] float rangeMax = 15.0f;
            [SerializeField] float cooldownMin = 30.0f;
            [SerializeField] float cooldownMax = 45.0f;

            public bool Enabled => enabled;
            public float IntervalTime => intervalTime;
            public EntityTargetFilterProperty TargetFilter => targetFilter;
            public AIDetectSortFlags DetectSortFlags => detectSortFlags;
            public AIDetectLevel SightLevelMin => sightLevelMin;
            public float ContactTimeMax => contactTimeMax;
            public float RangeMax => rangeMax;
            /// <summary>
            /// Each read returns a new value from MathHelper.RandomFloat between cooldownMin and
            /// cooldownMax.
            /// </summary>
            public float Cooldown => MathHelper.RandomFloat(cooldownMin, cooldownMax);
            public float CooldownMin => cooldownMin;
            public float CooldownMax => cooldownMax;
        }

        [SerializeField] Vocal vocal;
        [SerializeField] AIAmbientVariables ambient;
        [SerializeField] GreetVariables greeting;

        /// <summary>
        /// Draws a new pitch between the vocal minimum and maximum on each read.
        /// </summary>
        public float VocalPitch => MathHelper.RandomFloat(vocal.pitchMin, vocal.pitchMax);
        public float AmbientBarkTime => ambient.AmbientBarkTime;
        public int AmbientBarkCount => ambient.AmbientBarkCount;
        public AIAmbientVariables Ambient => ambient;
        public GreetVariables Greeting => greeting;

    }
}
