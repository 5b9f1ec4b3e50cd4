/*
 * Delays and throttles AI reactions to detection. Update counts down three timers. GetDelayLevel
 * uses them to lower a detection level by one step while a delay runs, and to start a new delay
 * plus a cooldown for that level when neither is active. SaveData and LoadData copy the three
 * timers to and from a StateData snapshot so the state can be stored and restored.
 */
namespace Elnevel.AI {

using System;
using UnityEngine;

[Serializable]
public class AIReactionDelay {

    public bool IsDelayed => delayTimer > 0;

    public StateData SaveData() {
        return new StateData {
            delay = delayTimer,
            moderateCooldown = moderateCooldownTimer,
            highCooldown = highCooldownTimer
        };
    }

    /// <summary>
    /// dataIn must be a boxed StateData; any other type makes the cast throw.
    /// </summary>
    public void LoadData(object dataIn) {
        var data = (StateData) dataIn;
        this.delayTimer = data.delay;
        this.moderateCooldownTimer = data.moderateCooldown;
        this.highCooldownTimer = data.highCooldown;
    }

    /// <summary>
    /// A timer stops once it is at or below zero and can end slightly negative; other code only
    /// checks whether it is above zero.
    /// </summary>
    public void Update(float deltaTime) {
        if (delayTimer > 0) {
            delayTimer -= deltaTime;
        }

        if (moderateCooldownTimer > 0) {
            moderateCooldownTimer -= deltaTime;
        }

        if (highCooldownTimer > 0) {
            highCooldownTimer -= deltaTime;
        }
    }

    /// <summary>
    /// Inside ignoreRange the level passes unchanged. Otherwise a running delay lowers it by one, a
    /// level whose cooldown is still running passes unchanged, and any other case starts the delay
    /// and that level's cooldown and lowers it by one. With delayTime 1 and highCooldown 5, a High
    /// hit starts both timers and is lowered; a High 0.5 later is still lowered; one at 2 passes as
    /// High.
    /// </summary>
    public AIDetectLevel GetDelayLevel(AIDetectLevel level, float rangeSq) {
        if (rangeSq < ignoreRange * ignoreRange) {
            return level;
        }

        if (delayTimer > 0) {
            level = (AIDetectLevel)((int) level - 1);
            return level;
        } else if ((level >= AIDetectLevel.High && highCooldownTimer > 0) || (level == AIDetectLevel.Moderate && moderateCooldownTimer > 0)) {
            return level;
        } else {
            delayTimer = delayTime;

            if (level >= AIDetectLevel.High) {
                highCooldownTimer = highCooldown;
            } else {
                moderateCooldownTimer = moderateCooldown;
            }
        }

        level = (AIDetectLevel)((int) level - 1);
        return level;
    }

    /// <summary>
    /// Durations count down by the deltaTime passed to Update. ignoreRange is squared before it is
    /// compared with rangeSq, so it is set as a plain distance.
    /// </summary>
    public float delayTime;
    public float moderateCooldown;
    public float highCooldown;
    public float ignoreRange;

    private float delayTimer;
    private float moderateCooldownTimer;
    private float highCooldownTimer;

    public struct StateData {
        public float delay;
        public float moderateCooldown;
        public float highCooldown;
    }
}

}
