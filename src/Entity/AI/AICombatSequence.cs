/*
 * Defines a combat sequence asset: an ordered array of combat states plus the preconditions an AI
 * must meet before using it. The checks are separate boolean tests for callers to combine: target
 * type and size, range through the InRange variants or GetRangeSq, group conditions, the global
 * cooldown, and HasConditions. States are then walked with TryGetState and TryGetNextState. Flag
 * masks on the asset decide which checks apply, and zero or negative limits turn several of them
 * off. The cooldown and group searches go through the AIManager reached from GameManager, whose
 * global filter the group check fills and clears on each call.
 */
using Elnevel.AI;
using UnityEngine;
using Elnevel.Entity.Items;
using System;
using System.Collections.Generic;

namespace Elnevel.Entity.AI
{
    // A series of attacks where the attack indexes are incremented from one action to the next.
    [CreateAssetMenu(fileName = "AICombatSequence", menuName = "Entity/AI/Combat/Sequence")]
    public class AICombatSequence : AIActionSequence
    {
        // General
        [Header("General Conditions")]
        [SerializeField, EnumMask] private AICombatConditionFlags conditions = AICombatConditionFlags.LOS;
        /// <summary>
        /// The value All acts as a wildcard in AllowTargetType and AllowTargetSize.
        /// </summary>
        [SerializeField, EnumMask] private AITargetTypes targetTypes = AITargetTypes.All;
        [SerializeField, EnumMask] private AITargetSize targetSizes = AITargetSize.All;
        [SerializeField] private bool requireLOS = true;
        [SerializeField] private bool ignoreLOSForNonPlayer;
        [SerializeField] private bool ignoreRangeMinOutOfReach;
        [SerializeField] private float LOSTimeMin;
        [SerializeField] private AICombatCrouchCondition crouchRequirements;

        [Header("Range Conditions")]
        [SerializeField] private float playerRangeMod = 1.0f;
        [SerializeField] private float rangeMin = 5f;
        [SerializeField] private float rangeMax = 10f;
        [SerializeField] private float heightMax = 10f;
        /// <summary>
        /// A value of zero or below removes the upper limit in IsInTimeInterval.
        /// </summary>
        [SerializeField] private float timeMax = -1f;
        /// <summary>
        /// Used by both HasConditions and GetRangeSq; the default of -1 means that any non-negative
        /// out-of-reach time meets it.
        /// </summary>
        [SerializeField] private float outOfReachTimeMin = -1f;

        [Header("Time Conditions")]
        [SerializeField] private float globalCooldown;
        [SerializeField] private float cooldown;
        [SerializeField] private float timeMin;

        [Header("Item Conditions")]
        [SerializeField] private InventoryItemConfig requiredItem;
        [SerializeField] private int requiredItemCount;
        [SerializeField] private bool spendRequiredItem;

        [Header("Group Conditions")]
        [SerializeField] private AIGroupCondition[] groupConditions;

        [Header("Pathing Conditions")]
        [SerializeField] private AIMotionPathableFlags pathableFlags;
        [SerializeField] private bool usePathLength;
        [SerializeField] private float pathLengthMin;
        [SerializeField] private float pathLengthMax;

        [Header("States")]
        [SerializeField] private AICombatState[] states;

        // Getters
        public AICombatCrouchCondition CrouchRequirements => crouchRequirements;
        public AICombatConditionFlags ConditionFlags => conditions;
        public AITargetTypes TargetTypes => targetTypes;
        public bool RequireLOS => requireLOS;
        public bool IgnoreLOSForNonPlayer => ignoreLOSForNonPlayer;
        public float RangeMin => rangeMin;
        /// <summary>
        /// The squared bounds let callers compare squared distances without taking a square root.
        /// </summary>
        public float RangeMinSq => rangeMin * rangeMin;
        public float RangeMax => rangeMax;
        public float RangeMaxSq => rangeMax * rangeMax;
        public float HeightMax => heightMax;
        public AIMotionPathableFlags PathableFlags => pathableFlags;
        public bool UsePathLength => usePathLength;
        public float PathLengthMin => pathLengthMin;
        public float PathLengthMax => pathLengthMax;
        public float OutOfReachTimeMin => outOfReachTimeMin;
        public float PlayerRangeMod => playerRangeMod;
        public float Cooldown => cooldown;
        public float GlobalCooldown => globalCooldown;
        public float TimeMin => timeMin;
        public float TimeMax => timeMax;
        public InventoryItemConfig RequiredItem => requiredItem;
        public int RequiredItemCount => requiredItemCount;
        public bool SpendRequiredItem => spendRequiredItem;

        private AIManager AIManager => GameManager.AIManager;

        public override int GetStateCount()
        {
            return states.Length;
        }

        // Get the next state.
        public override AIActionState GetState(int index)
        {
            // The index is bounds-checked: a negative or past-the-end index returns null instead
            // of throwing.
            if (index >= 0 && index <= states.Length - 1)
            {
                return states[index];
            }
            return null;
        }

        // Get the next state.
        public override bool TryGetState(int index, out AIActionState state)
        {
            if (index >= 0 && index <= states.Length - 1)
            {
                state = states[index];
                return true;
            }
            state = null;
            return false;
        }

        // Get the next valid state.
        public override bool TryGetNextState(AIActionState lastState, out AIActionState nextState, ref int index)
        {
            // The index is advanced before each lookup, so pass -1 to start at state 0, or the
            // last used index to continue. Any state that is the same asset as lastState is
            // skipped. Example with three states and index 0: it tries 1 and then 2; if both equal
            // lastState, the index reaches 3, that lookup fails and the loop ends with false. On
            // success, the index holds the returned state's position.
            while (index < GetStateCount())
            {
                index++;

                if (TryGetState(index, out nextState) && nextState != lastState)
                {
                    return true;
                }
            }
            nextState = null;
            return false;
        }

        // Conditions
        public bool AllowTargetType(AITargetTypes targetTypes)
        {
            // HasFlag needs every bit of the queried type to be set in this mask, unlike
            // AllowTargetSize, which accepts any overlap.
            return this.targetTypes == AITargetTypes.All || this.targetTypes.HasFlag(targetTypes);
        }

        public bool AllowTargetSize(AITargetSize targetSize)
        {
            return targetSizes == AITargetSize.All || (targetSizes & targetSize) != 0;
        }

        public bool IsInTimeInterval(float timeSinceCombatStart)
        {
            // Example with timeMin 2 and timeMax -1: a time of 1.5 fails, while 100 passes because
            // the upper bound is off.
            if (timeSinceCombatStart < timeMin)
            {
                return false;
            }

            if (timeMax > 0f && timeSinceCombatStart > timeMax)
            {
                return false;
            }
            return true;
        }

        public bool HasAnyValidGroupCondition(AIEntity instigator, List<AIEntity> aiList)
        {
            // An empty condition array means no group requirement and returns true; otherwise a
            // single passing condition is enough.
            var length = groupConditions.Length;
            if (length > 0)
            {
                for (var i = 0; i < length; i++)
                {
                    var condition = groupConditions[i];

                    if (HasValidGroupCondition(condition, instigator, aiList))
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        public bool HasValidGroupCondition(AIGroupCondition condition, AIEntity instigator, List<AIEntity> aiList)
        {
            // The filter is a shared object from AIManager. It is filled for this one condition,
            // used once, and cleared so the next user starts fresh. aiList is only a scratch
            // buffer and is emptied before returning, so the caller gets nothing back in it.
            var findFilter = AIManager.GetGlobalFilter();
            findFilter.instigator = instigator;
            findFilter.position = instigator.Position;
            findFilter.sortFlags = condition.FilterFlags;
            findFilter.modeFlags = condition.ModeFlags;
            findFilter.levelMin = condition.DetectLevelMin;
            findFilter.levelMax = condition.DetectLevelMax;
            findFilter.distanceMin = condition.DistanceMin;
            findFilter.distanceMax = condition.DistanceMax;
            findFilter.alertLevelMin = condition.AlertLevelMin;
            findFilter.alertLevelMax = condition.AlertLevelMax;

            var count = AIManager.FindAIGroup(aiList, findFilter);
            findFilter.Clear();
            aiList.Clear();

            // Only the count from FindAIGroup matters, and it must reach GroupCountMin.
            return count >= condition.GroupCountMin;
        }

        public bool AllowGlobalCooldown()
        {
            // A zero or negative globalCooldown turns off both this check and
            // TriggerGlobalCooldown.
            if (globalCooldown <= 0.0f)
            {
                return true;
            }
            // The cooldown is keyed by this asset's hash code, so every caller using the same
            // sequence asset shares one cooldown.
            return !AIManager.IsAttackSequenceOnCooldown(GetHashCode());
        }

        public void TriggerGlobalCooldown()
        {
            if (globalCooldown <= 0.0f)
            {
                return;
            }

            AIManager.StartAttackSequenceCooldown(GetHashCode(), globalCooldown);
        }

        public bool HasConditions(AITargetTypes targetType, float LOSTime, bool canMove, AIMotionPathableFlags pathableFlags, bool isEnraged, float combatTime, float outOfReachTime, AIInventory inventory)
        {
            // With no condition flags set, every check is skipped, including the pathable checks
            // below, which read this asset's pathableFlags field through HasPathableCondition.
            if (conditions != 0)
            {
                if (HasConditionFlag(AICombatConditionFlags.LOS))
                {
                    // LOS fails while the visible time is at or below LOSTimeMin, except for a
                    // non-player target when ignoreLOSForNonPlayer is set. Example: with
                    // LOSTimeMin 0.5 and LOSTime 0.3, the check fails for the player but passes
                    // for a non-player when the ignore flag is on.
                    if (LOSTime <= LOSTimeMin && (targetType == AITargetTypes.Player || !ignoreLOSForNonPlayer))
                    {
                        return false;
                    }
                }

                if (HasConditionFlag(AICombatConditionFlags.CanMove))
                {
                    if (!canMove)
                    {
                        return false;
                    }
                }

                if (HasPathableCondition(AIMotionPathableFlags.Pathable))
                {
                    // Here pathableFlags is the parameter, which hides the field; the field was
                    // already tested one line above.
                    if ((pathableFlags & AIMotionPathableFlags.Pathable) == 0)
                    {
                        return false;
                    }
                }

                if (HasPathableCondition(AIMotionPathableFlags.Unreachable))
                {
                    if ((pathableFlags & AIMotionPathableFlags.Unreachable) == 0)
                    {
                        return false;
                    }

                    // Unreachable needs both the caller's flag and at least outOfReachTimeMin
                    // seconds spent out of reach.
                    if (outOfReachTime < outOfReachTimeMin)
                    {
                        return false;
                    }
                }

                if (HasConditionFlag(AICombatConditionFlags.Enraged))
                {
                    if (!isEnraged)
                    {
                        return false;
                    }
                }

                // The non-short-circuit & on two bools gives the same result as && here.
                if (HasConditionFlag(AICombatConditionFlags.NoEnrage) & isEnraged)
                {
                    return false;
                }

                if (HasConditionFlag(AICombatConditionFlags.CombatTime))
                {
                    if (!IsInTimeInterval(combatTime))
                    {
                        return false;
                    }
                }

                if (HasConditionFlag(AICombatConditionFlags.Item))
                {
                    // Unity's bool conversion treats a missing inventory as false, which skips the
                    // item check and lets it pass. spendRequiredItem is not consulted in this
                    // method.
                    if (inventory)
                    {
                        if (!inventory.TryGetItemType(requiredItem, out var inventoryItem))
                        {
                            return false;
                        }

                        if (inventoryItem.Quantity < requiredItemCount)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private bool HasConditionFlag(AICombatConditionFlags flag)
        {
            return (conditions & flag) != 0;
        }

        public bool InRange(float distance)
        {
            return distance >= rangeMin && distance <= rangeMax;
        }

        public bool InRangeSq(float distanceSq)
        {
            return distanceSq >= RangeMinSq && distanceSq <= RangeMaxSq;
        }

        public bool InRangeSq(float distanceSq, AITargetTypes targetType)
        {
            // The modifier scales the squared bounds, so the distance bounds scale by its square
            // root. For example, rangeMax 10 with playerRangeMod 4 gives 100 × 4 = 400, which is a
            // 20-unit limit.
            var mod = targetType == AITargetTypes.Player ? playerRangeMod : 1f;
            return distanceSq >= RangeMinSq * mod && distanceSq <= RangeMaxSq * mod;
        }

        public bool InRangeSq(float distanceSq, float height)
        {
            return InRangeSq(distanceSq) && height <= heightMax;
        }

        public bool InRangeSq(float distanceSq, float height, AITargetTypes targetType)
        {
            var mod = targetType == AITargetTypes.Player ? playerRangeMod : 1f;
            // Height is compared with heightMax times the modifier directly, not its square root,
            // so with a modifier of 4 a heightMax of 10 allows 40.
            return InRangeSq(distanceSq, targetType) && height <= heightMax * mod;
        }

        public AIDistanceResult GetRangeSq(float distanceSq, float height, AIMotionPathableFlags pathableFlags, float outOfReachTime, AITargetTypes targetType)
        {
            var result = AIDistanceResult.None;

            var unreachable = (pathableFlags & AIMotionPathableFlags.Unreachable) != 0;
            var mod = targetType == AITargetTypes.Player ? playerRangeMod : 1f;

            // The order of the branches matters. When this asset has the Unreachable path
            // condition, an unreachable target that is still under outOfReachTimeMin reports Equal
            // before any distance test runs.
            if (unreachable && HasPathableCondition(AIMotionPathableFlags.Unreachable) && outOfReachTimeMin > outOfReachTime)
            {
                result = AIDistanceResult.Equal;
            }
            else if (distanceSq > RangeMaxSq * mod || height > HeightMax * mod)
            {
                result = AIDistanceResult.Farther;
            }
            else if ((!unreachable || !ignoreRangeMinOutOfReach) && RangeMinSq > 0 && distanceSq < RangeMinSq * mod)
            {
                // Closer is skipped when RangeMinSq is zero, and also for an unreachable target
                // when ignoreRangeMinOutOfReach is set; either case falls through to Equal.
                result = AIDistanceResult.Closer;
            }
            else
            {
                result = AIDistanceResult.Equal;
            }
            return result;
        }

        public bool HasPathableCondition(AIMotionPathableFlags pathableFlags)
        {
            return (this.pathableFlags & pathableFlags) != 0;
        }

        public bool HasPathableFlags(AIMotionPathableFlags pathableFlags, AIMotionPathableFlags comparePathableFlags)
        {
            // Compares the two arguments only; this asset's pathableFlags field is not read.
            return (pathableFlags & comparePathableFlags) != 0;
        }

        public bool HasPathableFlags(AIMotionPathableFlags pathableFlags)
        {
            // When no pathable flags are configured there is no restriction, so any input passes;
            // otherwise any overlap passes.
            if (this.pathableFlags == AIMotionPathableFlags.None)
            {
                return true;
            }
            return (this.pathableFlags & pathableFlags) != 0;
        }
    }
}
