/*
 * Collects an AI's sensing settings as a ScriptableObject asset: alert and proficiency modifier
 * sets, cooldowns and reaction timing, sight cones, hearing and smell ranges, touch, surprise and
 * betrayal checks. Most methods forward to the referenced sub-configs, converting enum levels to
 * integer indices along the way. FindSightCone does the real work: it turns the target direction
 * into horizontal and vertical angles and tests them, along with distance and height, against each
 * sight cone scaled by multiplied proficiency, alert and per-AI modifiers. The cone count is
 * cached on first use and refreshed in OnValidate whenever a cone set is assigned.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISense", menuName = "Entity/AI/Sense/Sense")]
    public class AISenseConfig : ScriptableObject
    {
        /// <summary>
        /// Indexed by the integer value of AIAlertLevel in ApplyAlertModifiers.
        /// </summary>
        [SerializeField] private AISenseModifierSetConfig alertModifiers;
        [SerializeField] private AlertCooldowns alertCooldowns;
        [SerializeField] private ReactionTimes reactionDelay;
        [SerializeField] private AIBetrayalSenseConfig betrayalSenseConfig;
        /// <summary>
        /// Starts as an empty array rather than null, so SenseModifierCount is 0 on a fresh asset.
        /// </summary>
        [SerializeField] private AISenseModifierConfig[] senseModifiers = System.Array.Empty<AISenseModifierConfig>();
        
        [Header("Sight")]
        [SerializeField] private bool darkVision;
        [SerializeField] private LayerMask sightBlockLayer = LayerHelper.World;
        [SerializeField] private EntityBoneConfig sightOriginBone;
        [SerializeField] private AimTargetConfig sightTarget;
        [SerializeField] private AISenseModifierSetConfig sightProficiency;
        [SerializeField] private AISightConfig sightReader;
        [SerializeField] private AISightConeSet sightCones;

        [Header("Hearing")]
        [SerializeField] private AISenseModifierSetConfig hearingProficiency;
        [SerializeField] private AIHearingConfig hearingRange;
        
        [Header("Smell")]
        [SerializeField] private AISenseModifierSetConfig smellProficiency;
        [SerializeField] private AISmellConfig smellRange;
        
        [Header("Touch")]
        [SerializeField] private bool canSenseTouch = true;

        [SerializeField] private AIDetectLevel sleepHearLevel = AIDetectLevel.Moderate;

        [Header("Surprise")]
        [SerializeField] private SurpriseReaction surpriseReaction;

        private static bool initializedCones;
        private static float maxConeDistance;

        /// <summary>
        /// Cached length of sightCones.cones, valid once hasInitialized is true; both are
        /// per-instance.
        /// </summary>
        private bool hasInitialized;
        private int coneCount;

        public bool CanBeSurprised => surpriseReaction.allowed;
        public bool CanSenseTouch => canSenseTouch;
        
        public int SenseModifierCount => senseModifiers.Length;
        
        public EntityBoneConfig SightOriginBone => sightOriginBone;
        public AimTargetConfig SightTarget => sightTarget;
        public AISightConfig SightReader => sightReader;
        
        /// <summary>
        /// Fills coneCount on first read, so the first caller gets the real cone count rather than
        /// the field's default.
        /// </summary>
        public int SightConeCount
        {
            get
            {
                if (!hasInitialized)
                {
                    Initialize();
                }

                return coneCount;
            }
        }

        /// <summary>
        /// Gives false when no smell config is assigned instead of reading through a null
        /// reference.
        /// </summary>
        public bool CanSmellInCombat => smellRange != null && smellRange.CanSmellInCombat;
        public LayerMask SightBlockLayer => sightBlockLayer;
        public AIDetectLevel SleepHearLevel => sleepHearLevel;
        
        /// <summary>
        /// Requires sightCones to be assigned, since its cones array is read directly.
        /// </summary>
        private void Initialize()
        {
            coneCount = sightCones.cones.Length;
            hasInitialized = true;
        }

        public AISenseModifierConfig GetSenseModifier(int index)
        {
            return senseModifiers[index];
        }

        /// <summary>
        /// Picks the proficiency set for the sense and applies the level's integer value as its
        /// index; a sense type with no set returns the input modifier unchanged.
        /// </summary>
        public AISenseModifiers GetProficiencyModifier(AISensoryTypes senseType, AISenseProficiency level, AISenseModifiers modifier)
        {
            int levelIndex = (int) level;
            return senseType switch
            {
                AISensoryTypes.Sight => sightProficiency.ApplySenseModifiers(levelIndex, modifier),
                AISensoryTypes.Sound => hearingProficiency.ApplySenseModifiers(levelIndex, modifier),
                AISensoryTypes.Smell => smellProficiency.ApplySenseModifiers(levelIndex, modifier),
                _ => modifier
            };
        }

        public AISenseModifiers ApplySightProficiency(AISenseProficiency sightLevel, AISenseModifiers modifiers)
        {
            return sightProficiency.ApplySenseModifiers((int) sightLevel, modifiers);
        }

        public AISenseModifiers ApplyHearingProficiency(AISenseProficiency hearLevel, AISenseModifiers modifiers)
        {
            return hearingProficiency.ApplySenseModifiers((int) hearLevel, modifiers);
        }

        public AISenseModifiers ApplySmellProficiency(AISenseProficiency smellLevel, AISenseModifiers modifiers)
        {
            return smellProficiency.ApplySenseModifiers((int) smellLevel, modifiers);
        }

        /// <summary>
        /// Uses the alert level's integer value as the index into the alert set.
        /// </summary>
        public AISenseModifiers ApplyAlertModifiers(AIAlertLevel alertLevel, AISenseModifiers modifiers)
        {
            return alertModifiers.ApplySenseModifiers((int) alertLevel, modifiers);
        }
        
        /// <summary>
        /// Returns the cooldown named for the step down from the given level, e.g. level 2 gives
        /// moderateToLow, 15 seconds by default; level 0 and anything outside 1 to 3 give 0.
        /// </summary>
        public float GetAlertCooldown(int level)
        {
            return level switch
            {
                0 => 0.0f,
                1 => alertCooldowns.lowToZero,
                2 => alertCooldowns.moderateToLow,
                3 => alertCooldowns.highToModerate,
                _ => 0.0f,
            };
        }
        
        /// <summary>
        /// Builds a fresh AIReactionDelay from the serialized reaction timings on each call.
        /// </summary>
        public AIReactionDelay GetReactionDelay()
        {
            return new AIReactionDelay
            {
                delayTime = reactionDelay.delayTime,
                moderateCooldown = reactionDelay.moderateCooldown,
                highCooldown = reactionDelay.highCooldown,
                ignoreRange = reactionDelay.ignoreRange
            };
        }

        /// <summary>
        /// Finds the first sight cone allowed at the current alert level that contains the target.
        /// Returns true with that cone, or false with the first cone.
        /// </summary>
        public bool FindSightCone(ref AIDetectParams detectParams, 
            AIAlertLevel alertLevel, ref Vector3 originUp, ref Vector3 originForward, 
            Vector3 viewPosition, Vector3 viewForward, Vector3 viewRight,
            AISenseModifiers proficiencyModifier, AISenseModifiers alertModifier, 
            int senseModifierCount, List<AISenseModifierConfig> senseModifiers, bool debug, 
            out AISightConeConfig sightCone)
        {
            if (!hasInitialized)
            {
                Initialize();
            }

            // Any sense modifier with ConstrainY changes how the reference forward is built below.
            bool isConsideringY = ShouldConstrainYAngle(senseModifierCount, senseModifiers);
            // Unit vector from the eye to the target; the angle tests use only its direction, and
            // distance comes from detectParams instead.
            Vector3 dirDot = (detectParams.targetPosition - viewPosition).normalized;
            
            // A flat normal agnostic of direction
            Vector3 dirFlat = dirDot;
            dirFlat.y = 0.0f;
            dirFlat.Normalize();
            
            // Removes the sideways component so the vector lies in the plane perpendicular to
            // viewRight; its angle to viewForward about viewRight then measures only elevation.
            Vector3 dirFacing = Vector3.ProjectOnPlane(dirDot, viewRight);
            dirFacing.Normalize();

            // With ConstrainY, forward becomes the origin's forward plus the horizontal part of
            // the view forward, which after normalizing points between the two; otherwise the view
            // forward is flattened onto the plane perpendicular to originUp.
            if (isConsideringY)
            {
                viewForward = originForward + new Vector3(viewForward.x, 0.0f, viewForward.z);
            }
            else
            {
                viewForward = Vector3.ProjectOnPlane(viewForward, originUp);
            }
            viewForward.Normalize();
            
            // Identify level.
            AIAlertLevel alertLevelMax = AIAlertLevel.None;
            // Angles are doubled so they compare against full cone widths: a target 40 degrees off
            // the forward gives 80, which passes a cone with angleXZ 90 at a modifier of 1.
            float xzDeg = Vector3.Angle(viewForward, dirFlat) * 2.0f;
            // Signed, so a cone can have different limits on either side of forward; doubled for
            // the same reason as xzDeg, to match angleYMin and angleYMax.
            float yDeg = Vector3.SignedAngle(dirFacing, viewForward, viewRight) * 2.0f;
            float targetDistanceSq = detectParams.distanceSq;
            float heightDistance = Mathf.Abs(detectParams.height);
            
            // Search cones.
            if (SightConeCount > 0)
            {
                // Cones are tried in array order, and the first that passes every test is
                // returned; cones needing a higher alert level than the current one are skipped.
                for (int i = 0; i < SightConeCount; i++)
                {
                    sightCone = sightCones.cones[i];
                    alertLevelMax = sightCone.alertLevel;
                    if (alertLevel >= alertLevelMax)
                    {
                        // Begin with proficiency modifier on base angle and range.
                        float coneAngleXZMod = proficiencyModifier.angleXZ;
                        float coneAngleYMod = proficiencyModifier.angleY;
                        float coneRangeXZMod = proficiencyModifier.rangeXZ;
                        float coneRangeYMod = proficiencyModifier.rangeY;
                    
                        // Apply alert modifier when cone flags include alert.
                        if ((alertModifier.coneTypes & sightCone.coneType) != 0)
                        {
                            coneAngleXZMod *= alertModifier.angleXZ;
                            coneAngleYMod *= alertModifier.angleY;
                            coneRangeXZMod *= alertModifier.rangeXZ;
                            coneRangeYMod *= alertModifier.rangeY;
                        }
                        
                        // Extend cone range and angle if there are sense modifiers bound to the AI and matching alert levels.
                        if (senseModifierCount > 0)
                        {
                            for (int j = 0; j < senseModifierCount; j++)
                            {
                                AISenseModifierConfig mod = senseModifiers[j];
                                // A sense modifier applies when its cone types overlap this cone
                                // and the current alert lies within its inclusive min to max
                                // range; several can apply and they multiply, e.g. range factors
                                // 1.5 and 0.8 give 1.2.
                                if ((mod.ConeTypes & sightCone.coneType) != 0 && alertLevel >= mod.ConeAlertLevelMin && alertLevel <= mod.ConeAlertLevelMax)
                                {
                                    coneAngleXZMod *= mod.AngleXZ;
                                    coneAngleYMod *= mod.AngleY;
                                    coneRangeXZMod *= mod.RangeXZ;
                                    coneRangeYMod *= mod.RangeY;
                                }
                            }
                        }

                        // Compared squared so no square root is needed: a cone rangeXZ of 10 at
                        // modifier 1.5 allows a distanceSq up to 225.
                        float maxRangeXZ = sightCone.rangeXZ * coneRangeXZMod;
                        if (targetDistanceSq > maxRangeXZ * maxRangeXZ)
                        {
                            continue;
                        }

                        float maxRangeY = sightCone.rangeY * coneRangeYMod;
                        // Height is compared as an absolute value, so targets above and below
                        // share one vertical range.
                        if (heightDistance > maxRangeY)
                        {
                            continue;
                        }
                        
                        if (xzDeg > sightCone.angleXZ * coneAngleXZMod)
                        {
                            continue;
                        }

                        // Both bounds scale by the same modifier, so a negative lower bound
                        // reaches further down as the upper bound reaches further up.
                        float yDegMin = sightCone.angleYMin * coneAngleYMod;
                        float yDegMax = sightCone.angleYMax * coneAngleYMod;
                        if (yDeg < yDegMin || yDeg > yDegMax)
                        {
                            continue;
                        }

                        return true;
                    }
                }
            }
            
            // Fall back to the first cone.
            sightCone = sightCones.cones[0];
            return false;
        }

        /// <summary>
        /// Reads only the first senseModifierCount entries of the list, using the count the caller
        /// supplies.
        /// </summary>
        private bool ShouldConstrainYAngle(int senseModifierCount, List<AISenseModifierConfig> senseModifiers)
        {
            if (senseModifierCount > 0)
            {
                for (int i = 0; i < senseModifierCount; i++)
                {
                    if (senseModifiers[i].ConstrainY)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Forwards to the sight reader, which turns a visibility value into a detection level.
        /// </summary>
        public AIDetectLevel GetSightLevel(float visibility)
        {
            return sightReader.GetSightLevel(visibility);
        }
        
        /// <summary>
        /// Casts the index to AISoundType and defers to the enum overload.
        /// </summary>
        public bool CanHearType(int soundTypeIndex)
        {
            return CanHearType((AISoundType) soundTypeIndex);
        }

        public bool CanHearType(AISoundType soundType)
        {
            return hearingRange.IsWithinTypeLimit(soundType);
        }

        /// <summary>
        /// Forwards all inputs unchanged to the hearing config, which does the level calculation.
        /// </summary>
        public int CalculateSoundLevel(int soundLevelMin, int soundLevelMax, float distance, float height, Vector2 rangeMod)
        {
            return hearingRange.CalculateSoundLevel(soundLevelMin, soundLevelMax, distance, height, rangeMod);
        }

        public float GetHearingRange(int soundTypeIndex)
        {
            return hearingRange.GetHearingRange((AISoundType) soundTypeIndex);
        }
        
        public float GetHearingRange(AISoundType soundType)
        {
            return hearingRange.GetHearingRange(soundType);
        }

        /// <summary>
        /// Forwards to the smell config; assumes smellRange is assigned.
        /// </summary>
        public float GetSmellRange(AIDetectLevel smellLevel, bool isSleeping)
        {
            return smellRange.GetSmellRange(smellLevel, isSleeping);
        }
        
        /// <summary>
        /// Retrieve the duration in which an newly-aware AI should 'pause' suddenly in reaction to the detection.
        /// </summary>
        /// <param name="level">Their new detection level of the player or stimulus.</param>
        /// <returns>The number of seconds that they should pause upon being made aware of a stimulus.</returns>
        public float GetSurpriseTime(AIDetectLevel level)
        {
            // Checked from the highest level down; with defaults, a High detection pauses 0.65
            // seconds, shorter than the 1.5 seconds for Moderate, and lower levels do not pause.
            if (level >= AIDetectLevel.High)
            {
                return surpriseReaction.alertThreeTime;
            }

            if (level >= AIDetectLevel.Moderate)
            {
                return surpriseReaction.alertTwoTime;
            }

            return 0.0f;
        }
        
        [System.Serializable]
        public class AlertCooldowns
        {
            public float lowToZero = 7.5f;
            public float moderateToLow = 15.0f;
            public float highToModerate = 30.0f;
        }
        
        [System.Serializable]
        public class ReactionTimes
        {
            public float delayTime = 2.25f;
            public float moderateCooldown = 30.0f;
            public float highCooldown = 60.0f;
            public float ignoreRange = 9.0f;
        }
        
        [System.Serializable]
        public class SurpriseReaction
        {
            public bool allowed = true;
            public float alertTwoTime = 1.5f;
            public float alertThreeTime = 0.65f;
        }

        /// <summary>
        /// The UnityEngine.Object truth test makes this false when no betrayal config is assigned,
        /// before anything is forwarded.
        /// </summary>
        public bool IsTerritoryBetrayal(AIDetectSenseFlags flags, AIDetectLevel level, AIDetectLevel sightLevel)
        {
            return betrayalSenseConfig && betrayalSenseConfig.IsTerritoryBetrayal(flags, level, sightLevel);
        }

        /// <summary>
        /// Refreshes the cached cone count after inspector edits, and is skipped while no cone set
        /// is assigned.
        /// </summary>
        private void OnValidate()
        {
            // Automatically update for niceties during design-time
            if (sightCones != null)
            {
                Initialize();
            }
        }
    }
}
