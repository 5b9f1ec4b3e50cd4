using System;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Asset describing how a light animates: its mode, timing, and optional flicker and pulse
    /// effects.
    /// </summary>
    [CreateAssetMenu(fileName = "Light Animation", menuName = "Rendering/Light/Light Animation")]
    public class LightAnimationConfig : ScriptableObject
    {
        public LightAnimationModes mode;

        public float activateTime = 0f;
        public float deactivateTime = 0f;
        public float updateTime = 0f;

        [Header("FX")]
        public FlickerSettings flicker;
        public PulseSettings pulse;

        public bool AllowPulse => pulse.enabled;
        public bool PulseRandomizeInitial => pulse.randomizeInitial;
        public float intensityMin = 1.0f;
        public float intensityMax = 1.0f;
        
        /// <summary>
        /// Settings for 'flicker' FX, where an object will rapidly turn on and off as though it were broken.
        /// </summary>
        [Serializable]
        public class FlickerSettings
        {
            public bool enabled;

            public float timeMin = 0.025f;
            public float timeMax = 0.05f;
            public float intensityMin = 0;
            public float intensityMax = 1;
            public SoundAsset flickerSound;
            /// <summary>
            /// Used to choose between the rapid delay range and the long delay range after a
            /// flicker.
            /// </summary>
            public float rapidChance = 0.7f;
            public float delayRapidTimeMin = 0.1f;
            public float delayRapidTimeMax = 0.25f;
            public float delayLongTimeMin = 1.5f;
            public float delayLongTimeMax = 4;
        }

        /// <summary>
        /// Settings for 'pulse' FX, where an object will constantly rise and fall in brightness.
        /// </summary>
        [Serializable]
        public class PulseSettings
        {
            public bool enabled;
            public bool randomizeInitial = true;
            public float cycleSpeed = 1f;
            public float intensityMin = 0.7f;
            public float intensityMax = 1.0f;
            /// <summary>
            /// Default curve is flat at 1, so the pulse does not change brightness until the curve
            /// is edited.
            /// </summary>
            public AnimationCurve pulseCurve = AnimationCurve.Linear(0, 1, 1, 1);
        }
    }
}
