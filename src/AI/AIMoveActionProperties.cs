/*
 * Defines two serializable inspector records for AI move actions. AIMoveActionCueProperty decides
 * whether an action may be cued: HasValidCondition checks combat time, squared target distance and
 * line-of-sight and field-of-view detection against its thresholds, and GetCooldownTime rolls a
 * cooldown. It also caches a PropertyName built from its actionId string, and OnValidate drops
 * that cache. AIMoveActionProperty describes the motion itself: delay, duration and exit time,
 * direction and distance, a curve, a blocking layer mask, animations and a sound.
 */
namespace Elnevel.AI {

using Elnevel.Sound;
using System;
using UnityEngine;

[Serializable]
public class AIMoveActionCueProperty {

    public string PropertyId => propertyId;

    /// <summary>
    /// Built lazily: the first read converts actionId to a PropertyName, and later reads reuse that
    /// value until OnValidate resets the flag.
    /// </summary>
    public PropertyName ActionId => TryGetActionId();
    private bool HasCreatedActionId { get; set; }

    /// <summary>
    /// Clearing the flag makes the next ActionId read rebuild the PropertyName from the current
    /// actionId, so an edited id is not shadowed by the old cached one.
    /// </summary>
    public void OnValidate() {
        if (HasCreatedActionId) {
            actionPropertyId = default;
            HasCreatedActionId = false;
        }
    }

    private PropertyName TryGetActionId() {
        if (!HasCreatedActionId) {
            actionPropertyId = new PropertyName(actionId);
            HasCreatedActionId = true;
        }

        return actionPropertyId;
    }

    /// <summary>
    /// targetDistanceSq must already be squared; the limits are squared here, so no square root is
    /// taken. With min 2 and max 10, a distanceSq of 3 fails (under 4), 50 passes and 120 fails
    /// (over 100).
    /// </summary>
    public bool HasValidCondition(float combatTime, float targetDistanceSq, AIDetectInfo targetDetection) {
        // Within combat time?
        if (combatTimeMin > 0 && combatTime < combatTimeMin)
            return false;

        // Target distance
        if (requireTargetDistance) {
            // A min of 0 or less turns the lower bound off.
            if (targetDistanceMin > 0 && targetDistanceSq < targetDistanceMin * targetDistanceMin)
                return false;

            // The max has no such off value: with requireTargetDistance set and targetDistanceMax
            // left at 0, any target at nonzero distance fails.
            if (targetDistanceSq > targetDistanceMax * targetDistanceMax)
                return false;
        }

        // Line of Sight
        if ((senseFlags & AIDetectSenseFlags.LOS) != 0) {
            if (!targetDetection.LOS)
                return false;

            // Besides current sight, the target must have been in line of sight for at least
            // LOSTimeMin; 0 only demands current sight.
            if (LOSTimeMin > 0 && targetDetection.LOSTime < LOSTimeMin)
                return false;
        }

        // Field of View
        if ((senseFlags & AIDetectSenseFlags.FOV) != 0) {
            // Same pattern as the LOS check, using the field-of-view state and FOVTimeMin.
            if (!targetDetection.FOV)
                return false;

            if (FOVTimeMin > 0 && targetDetection.FOVTime < FOVTimeMin)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Draws a new value from cooldownMin to cooldownMax on each call, so repeated calls can return
    /// different cooldowns.
    /// </summary>
    public float GetCooldownTime() => MathHelper.RandomFloat(cooldownMin, cooldownMax);

    [SerializeField] private string propertyId = "Move Action";
    [SerializeField] private string actionId;
    [SerializeField] private float cooldownMin;
    [SerializeField] private float cooldownMax;

    [Header("Conditions")]
    [SerializeField] private int combatTimeMin;
    [SerializeField] private bool requireTargetDistance;
    [SerializeField] private float targetDistanceMin;
    [SerializeField] private float targetDistanceMax;
    [SerializeField, EnumMask] private AIDetectSenseFlags senseFlags;
    [SerializeField] private float LOSTimeMin;
    [SerializeField] private float FOVTimeMin;

    private PropertyName actionPropertyId;
}

[Serializable]
public class AIMoveActionProperty {

    public string ActionId => actionId;
    public float Distance => distance;
    public Vector3 Direction => direction;
    public float Delay => delay;
    public AnimationCurve MotionCurve => motionCurve;
    public float Duration => duration;
    /// <summary>
    /// Whole time the action occupies, e.g. delay 0.2 + duration 1 + exit time 0.3 = 1.5.
    /// </summary>
    public float TotalDuration => delay + Duration + exitTime;
    public float ExitTime => exitTime;
    public float Cooldown => cooldown;
    public bool AddAnimationDuration => addAnimationDuration;
    public AIAnimationPlayProperty[] AnimationProperties => animationProperties;
    public LayerMask BlockLayer => blockLayer;
    public SoundAsset SoundAsset => soundAsset;

    /// <summary>
    /// Needs animationProperties to be non-null; the empty-array initializer covers new instances.
    /// </summary>
    public void OnValidate() {
        for (int i = 0, n = animationProperties.Length; i < n; i++) {
            animationProperties[i].OnValidate();
        }
    }

    public float GetMotionCurveModifier(float time) => motionCurve.Evaluate(time);

    [SerializeField] private string name = "New Move Action";

    [SerializeField] private string actionId;
    [SerializeField] private float delay;
    [SerializeField] private float duration;
    [SerializeField] private Vector3 direction;
    [SerializeField] private float distance;
    [SerializeField] private float exitTime;
    [SerializeField] private float cooldown;
    /// <summary>
    /// A flat curve at 1, so unless edited GetMotionCurveModifier returns 1 for any time.
    /// </summary>
    [SerializeField] private AnimationCurve motionCurve = AnimationCurve.Linear(0, 1, 1, 1);

    [Header("Conditions")]
    [SerializeField] private LayerMask blockLayer;

    [Header("Animation")]
    [SerializeField] private bool addAnimationDuration = true;
    [SerializeField] private AIAnimationPlayProperty[] animationProperties = Array.Empty<AIAnimationPlayProperty>();

    [Header("FX")]
    [SerializeField] private SoundAsset soundAsset;
}


}
