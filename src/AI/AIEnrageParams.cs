/*
 * Inspector-set enrage configuration: the enabled and ActivateOnIgnite switches, the health
 * condition, speed and damage modifiers, and transition settings, all read-only from code.
 */
using Elnevel.Sound;
using System;
using UnityEngine;


namespace Elnevel.AI
{
    [Serializable]
    public class AIEnrageParams
    {
        [SerializeField] 
        private bool enabled;

        [SerializeField]
        private bool activateOnIgnite;

        [Header("Conditions")]
        [SerializeField, Range(0.0f, 1.0f)]
        private float healthThreshold = 0.35f;

        [SerializeField, Tooltip("-1 means it should not consider enrage ReactTargets")]
        private int enrageReactTargetCount = -1;

        [Header("Action")]
        [SerializeField]
        private int moveSpeedTypeModifier;

        [SerializeField]
        private float damageOutputModifier = 1.0f;

        [Header("Transition")]
        [SerializeField]
        private bool playAnimation;

        [SerializeField] 
        private float transitionTime;

        [SerializeField, Tooltip("Should the enrage targets play their OnTriggerEnrageReact Events")]
        private bool playOnTriggerEnrageReact;

        [SerializeField] 
        private SoundAsset soundAsset;

        public bool Enabled => enabled;
        public bool ActivateOnIgnite => activateOnIgnite;
        public bool PlayAnimation => playAnimation;
        public int MoveSpeedTypeModifier => moveSpeedTypeModifier;
        public float DamageOutputModifier => damageOutputModifier;
        public float TransitionTime => transitionTime;
        public SoundAsset SoundAsset => soundAsset;
        public int EnrageReactTargetCount => enrageReactTargetCount;
        public bool PlayOnTriggerEnrageReact => playOnTriggerEnrageReact;

        /// <summary>
        /// Inclusive test against the threshold: with the default 0.35, a value of 0.35 qualifies
        /// and 0.36 does not, so the input should be on the same 0 to 1 scale.
        /// </summary>
        public bool WithinHealthThreshold(float healthPercentage)
        {
            return healthPercentage <= healthThreshold;
        }
    }
}
