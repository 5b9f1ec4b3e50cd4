/*
 * Config asset for the hand lantern, holding ignite and extinguish sounds, their durations and a
 * brightness curve.
 */
using UnityEngine;
using Elnevel.Sound;

namespace Elnevel.Entity.Items
{
    public class HandLanternConfig : EntityComponentConfig
    {
        [Header("FX")]
        public SoundAsset igniteSound;
        public SoundAsset extinguishSound;
        public float igniteDuration = 1f;
        public float extinguishDuration = 1f;
        /// <summary>
        /// Flat at 1 by default, so every input gives full brightness.
        /// </summary>
        public AnimationCurve brightnessCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);
    }
}
