/*
 * Serializable settings used when a reaction is cancelled. Each entry holds the cancel flags it
 * matches, a cooldown, whether to stop animation, and the animations and sound channel actions to
 * play instead.
 */
namespace Elnevel.AI {

using Elnevel.Animation;
using Elnevel.Entity.Sound;
using System;
using UnityEngine;

[Serializable]
public class AIReactionCancelProperty {

    public AIReactionCancelFlags CancelFlags => cancelFlags;
    public float Cooldown => cooldown;
    public AIAnimationPlayProperty[] AnimationProperties => animationProperties;
    public AnimatorPlayParameters[] AnimationParameters => animationParams;
    public bool StopAnimation => stopAnimation;
    public EntitySoundChannelAction[] SoundChannelActions => soundChannelActions;

    /// <summary>
    /// True when any requested flag is set, not all: asking about two flags matches if either one
    /// is present.
    /// </summary>
    public bool HasCancelFlags(AIReactionCancelFlags flags) => (cancelFlags & flags) != 0;

    [SerializeField, EnumMask] private AIReactionCancelFlags cancelFlags;
    [SerializeField] private float cooldown;
    [SerializeField] private bool stopAnimation;

    /// <summary>
    /// Starts as an empty array so it can be iterated without a null check; the other two arrays
    /// get no initializer.
    /// </summary>
    [SerializeField] private AIAnimationPlayProperty[] animationProperties = Array.Empty<AIAnimationPlayProperty>();
    [SerializeField] private AnimatorPlayParameters[] animationParams;
    [SerializeField] private EntitySoundChannelAction[] soundChannelActions;

}

}
