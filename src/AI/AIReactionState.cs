/*
 * Serializable description of one step in an AI reaction sequence. It holds a playback mode and
 * animation clip, a duration with random enter and exit times, stim tag requirements and a sense
 * modifier, target selection rules, per-cycle animation and sound properties, and an effect to
 * apply. The nested CycleProperty and TargetProperty classes hold the per-cycle and per-target
 * data, read by index. ClearPropertyData and OnValidate pass down to every cycle property, which
 * in turn clears its sound channel actions, so stored data is dropped through the whole tree.
 */
namespace Elnevel.AI {

using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Sound;
using System;
using UnityEngine;

[Serializable]
public class AIReactionState {
    public string Name => name;
    public AIReactionPlaybackFlags Playback => playback;
    public float Duration => duration;
    /// <summary>
    /// A new value between enterTimeMin and enterTimeMax is drawn on every read, so reading twice
    /// can give two different times; ExitTime works the same way.
    /// </summary>
    public float EnterTime => MathHelper.RandomFloat(enterTimeMin, enterTimeMax);

    public float ExitTime => MathHelper.RandomFloat(exitTimeMin, exitTimeMax);
    public string AnimationClipId => animationClipId;

    public float CombatDurationMod => combatDurationMod;
    /// <summary>
    /// The count properties read Length directly and need non-null arrays, whereas OnValidate and
    /// ClearPropertyData treat a null cycleProperties as empty.
    /// </summary>
    public int StimTagRequirementCount => stimTagRequirement.Length;
    public EntityStimTag[] StimTagRequirement => stimTagRequirement;
    public int CyclePropertyCount => cycleProperties.Length;
    public EntityEffect ApplyEffect => applyEffect;
    public AISenseModifierConfig SenseModifier => senseModifier;
    public int TargetPropertyCount => targetProperty.Length;

    public void OnValidate() {
        // A null cycleProperties counts as zero, so validation is skipped rather than throwing.
        int length = cycleProperties != null ? cycleProperties.Length : 0;

        if (length > 0) {
            for (int i = 0; i < length; i++) {
                cycleProperties[i].OnValidate();
            }
        }
    }

    /// <summary>
    /// No bounds check here; index must be below TargetPropertyCount, and likewise below
    /// CyclePropertyCount for GetCycleProperty.
    /// </summary>
    public TargetProperty GetTargetProperty(int index) => targetProperty[index];

    public CycleProperty GetCycleProperty(int index) => cycleProperties[index];

    public void ClearPropertyData() {
        int length = cycleProperties != null ? cycleProperties.Length : 0;

        if (length > 0) {
            for (int i = 0; i < length; i++) {
                cycleProperties[i].ClearPropertyData();
            }
        }
    }

    [Serializable]
    public class CycleProperty {
        public bool PlayEachCycle => playEachCycle;
        public int CycleCountMin => cycleCountMin;
        public int CycleCountMax => cycleCountMax;
        public AIAnimationPlayProperty[] AnimationProperties => animationProperties;
        public AnimatorPlayParameters[] AnimationParams => animationParams;

        public EntitySoundChannelAction[] SoundChannelActions => soundChannelActions;

        /// <summary>
        /// Validates each animation property first and then clears sound channel data;
        /// animationProperties must be non-null here.
        /// </summary>
        public void OnValidate() {
            for (int i = 0, n = animationProperties.Length; i < n; i++) {
                animationProperties[i].OnValidate();
            }

            ClearPropertyData();
        }

        public void ClearPropertyData() {
            // A null soundChannelActions counts as zero, so there is nothing to clear.
            int length = soundChannelActions != null ? soundChannelActions.Length : 0;

            if (length > 0) {
                for (int i = 0; i < length; i++) {
                    soundChannelActions[i].ClearPropertyData();
                }
            }
        }

        [SerializeField] private bool playEachCycle;
        [SerializeField] private int cycleCountMin;
        [SerializeField] private int cycleCountMax;

        [Header("Properties")]
        [SerializeField] private AIAnimationPlayProperty[] animationProperties;
        [SerializeField] private AnimatorPlayParameters[] animationParams;
        [SerializeField] private EntitySoundChannelAction[] soundChannelActions;
    }

    [Serializable]
    public class TargetProperty {
        public AITargetInstigatorFlags TargetFlag => targetFlag;

        public AIDetectSortFlags DetectionSortFlags => detectionSortFlags;
        public float ContactTimeMax => contactTimeMax;

        public AIDetectOperationParams DetectionOperation => detectionOperation;
        [SerializeField] private AITargetInstigatorFlags targetFlag;

        [SerializeField] private AIDetectSortFlags detectionSortFlags;
        [SerializeField] private float contactTimeMax;

        [Header("Modifiers")]
        [SerializeField] private AIDetectOperationParams detectionOperation;
    }

    [SerializeField] private string name;
    [SerializeField] private AIReactionPlaybackFlags playback;
    [SerializeField] private string animationClipId;
    [SerializeField] private float enterTimeMin;
    [SerializeField] private float enterTimeMax;
    [SerializeField] private float duration;
    [SerializeField] private float exitTimeMin;
    [SerializeField] private float exitTimeMax;

    [Header("Conditions")]
    [SerializeField] private EntityStimTag[] stimTagRequirement;
    [SerializeField] private AISenseModifierConfig senseModifier;

    [Header("Target")]
    [SerializeField] private TargetProperty[] targetProperty;

    [Header("FX")]
    [SerializeField] private CycleProperty[] cycleProperties;

    [Header("Effect")]
    [SerializeField] private EntityEffect applyEffect;

    [Header("Modifiers")]
    [SerializeField] private float combatDurationMod = 1;
}

}
