/*
 * Describes one step of an AI action as a data asset. It holds timing values (delay, duration,
 * exit time, speed, frame count and frame time), animation play settings, motion, sense modifiers,
 * effects and sound, and all of these are read through getters by whatever runs the state. Two
 * bitmask fields decide which conditions the state uses and which interrupt sources can cut it
 * short, and the two helper methods at the end test them.
 */
using System;
using Elnevel.AI;
using Elnevel.Animation;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.AI
{
    // General actions that AI states can perform.
    [CreateAssetMenu(fileName = "AIActionState", menuName = "Entity/AI/Actions/State")]
    public class AIActionState : ScriptableObject
    {
        /// <summary>
        /// EnumMask draws a multi-select flag field; by default only the Duration condition is set,
        /// and only Control can interrupt.
        /// </summary>
        [SerializeField, EnumMask] private AIActionConditionFlags conditions = AIActionConditionFlags.Duration;
        [SerializeField, EnumMask] private AIInterruptFlags interruptible = AIInterruptFlags.Control;

        [SerializeField] private float delay;
        [SerializeField] private float duration;
        [SerializeField] private float exitTime;
        [SerializeField] private float speed = 1.0f;
        [SerializeField] private bool difficultyAffectSpeed = true;
        [SerializeField] private int frameCount = 1;
        [SerializeField] private float frameTime;
        [SerializeField] private float rangeMin;

        [Header("Animation")]
        [SerializeField] private bool addAnimationDuration = true;
        [SerializeField] private AIAnimationPlayProperty[] animationProperties = Array.Empty<AIAnimationPlayProperty>();

        [Header("Mobility")]
        [SerializeField] private AIActionMotionProperty motion;

        [Header("Sense")]
        [SerializeField] private AISenseModifierConfig senseModifier;

        [Header("FX")]
        [SerializeField] private EntityModelFX[] fx;
        [SerializeField] private SoundAsset soundAsset;
        [SerializeField] private EntitySoundChannelKey soundChannel = new EntitySoundChannelKey(EntitySoundChannels.SFX, 0);

        public float Delay => delay;
        public float Duration => duration;
        public float ExitTime => exitTime;
        public float Speed => speed;
        public int FrameCount => frameCount;
        public float FrameTime => frameTime;
        public bool AllowMotion => motion.Enabled;
        public bool DifficultyAffectSpeed => difficultyAffectSpeed;
        public float RangeMin => rangeMin;
        public bool AddAnimationDuration => addAnimationDuration;
        public AIAnimationPlayProperty[] AnimationProperties => animationProperties;
        public AIActionMotionProperty Motion => motion;
        public AISenseModifierConfig SenseModifier => senseModifier;
        public EntityModelFX[] FX => fx;
        public SoundAsset SoundAsset => soundAsset;
        public EntitySoundChannelKey SoundChannel => soundChannel;
        public AIActionConditionFlags Conditions => conditions;
        public AIInterruptFlags Interruptible => interruptible;

        public bool ShouldInterrupt(AIInterruptFlags interruptFlags)
        {
            // Returns true when any bit of the argument overlaps the interruptible mask, not only
            // when all of them match. For example, a state set to Control, queried with Control
            // plus another flag, gives true. A query of zero always gives false.
            return (interruptible & interruptFlags) != 0;
        }

        public bool HasCondition(AIActionConditionFlags conditionFlags)
        {
            // Uses the same any-overlap test as ShouldInterrupt, so a combined query passes if the
            // state has at least one of the flags.
            return (conditions & conditionFlags) != 0;
        }
    }
}
