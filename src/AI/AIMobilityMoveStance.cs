/*
 * Serializable inspector bundle of movement, animation and footstep-audio settings for one named
 * move stance, exposed only through read-only properties. With no edits, a stance navigates Ground
 * only, at speed and acceleration 1, turning at 1000, stopping at distance 1.5 and allowing
 * crouch. Speed modifiers are reached by index through GetSpeedModifier rather than as an array.
 */
namespace Elnevel.AI {

using Elnevel.Entity;
using Elnevel.World;
using System;
using UnityEngine;

[Serializable]
public class AIMobilityMoveStance {

    public string Name => name;

    public float MoveSpeed => moveSpeed;

    public float MoveAcceleration => moveAcceleration;

    public float AngularSpeed => angularSpeed;

    public float StoppingDistance => stoppingDistance;

    public bool AllowCrouch => allowCrouch;

    public float AnimationBlend => animationBlend;

    public float AnimationSpeed => animationSpeed;

    public float GripMotionBlend => gripMotionBlend;

    public float GripMotionAlertModifier => gripMotionAlertModifier;

    public float StepCycleAudioVolume => stepCycleAudioVolume;

    public float StepCycleAudioRange => stepCycleAudioRange;

    /// <summary>
    /// Reads modifiers.Length directly, so this count and GetSpeedModifier need the modifiers array
    /// to be non-null.
    /// </summary>
    public int ModifierCount => modifiers.Length;

    public AINavigationTypes NavigationFlags => navigationFlags;

    /// <summary>
    /// Out-of-range indices, including negative ones, give null instead of throwing; with 2
    /// modifiers, index 2 returns null.
    /// </summary>
    public EntityMotionModifier GetSpeedModifier(int index) => (index >= 0 && index < ModifierCount) ? modifiers[index] : null;

    /* member variable */

    [SerializeField] private string name = "New Move Stance";

    /// <summary>
    /// Flags value, so several navigation types can be combined; the default is Ground alone.
    /// </summary>
    [SerializeField, EnumMask] private AINavigationTypes navigationFlags = AINavigationTypes.Ground;
    [SerializeField] private float moveSpeed = 1;
    [SerializeField] private float moveAcceleration = 1;
    [SerializeField] private float angularSpeed = 1000;
    [SerializeField] private float stoppingDistance = 1.5f;
    [SerializeField] private bool allowCrouch = true;

    [Header("Modifiers")]
    [SerializeField] private EntityMotionModifier[] modifiers;
    [SerializeField] private float gripMotionBlend = 0;
    [SerializeField] private float gripMotionAlertModifier = 0;

    [Header("FX")]
    [SerializeField] private float animationBlend = 1;
    [SerializeField] private float animationSpeed = 1;
    [SerializeField] private SurfaceContactFXTable contactTable;
    [SerializeField] private float stepCycleAudioVolume = 1;
    [SerializeField] private float stepCycleAudioRange = 1;

}

}
