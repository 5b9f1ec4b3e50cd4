/*
 * Health component asset that answers damage-time queries by searching its configured lists.
 * Condition entries are matched by health percentage, and flinch strength and flinch entries by
 * critical flags, cooldowns, crouch state and percentage. It also provides the difficulty
 * modifier, a damage-state mesh chosen from remaining life, and the corpse entry for a damage
 * event. Conditions, modifiers and corpses are scanned in array order with the first match
 * winning, while flinch entries and damage states are scanned for a best match.
 * GetDamageStateIndex yields the index that GetDamageState expects, and the legacy flinch
 * thresholds and corpse table are read only by GetFlinchStrengthFlags and TryGetCorpseType.
 */
using Elnevel.AI;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Sound;
using Elnevel.Logic;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.World;
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Health", menuName = "Entity/Components/Health")]
    public class EntityHealthConfig : EntityComponentConfig
    {
        /// <summary>
        /// Baseline returned by GetDamageState, with a white tint, no mesh and no sound blocking; a
        /// chosen damage state overwrites parts of it.
        /// </summary>
        static EntityHealthStateInfo defaultState = new EntityHealthStateInfo()
        {
            colorTint = Color.white,
            mesh = null,
            soundBlocking = SoundBlockerFlags.None,
        };

        [SerializeField] bool indestructible;

        [SerializeField] int amountMax = 100;
        [SerializeField] EntityHealthConditionProperty[] conditions;
        /// <summary>
        /// FormerlySerializedAs lets values saved under the name flinchProps load into this array,
        /// and the empty default keeps FlinchTypeCount at 0.
        /// </summary>
        [SerializeField][FormerlySerializedAs("flinchProps")] EntityFlinchProperty[] flinchTypes = Array.Empty<EntityFlinchProperty>();
        [SerializeField] EntityModelFX[] invulnerabilityHitFX = Array.Empty<EntityModelFX>();

        /// <summary>
        /// TryGetModifier searches these in order and the first entry whose levels overlap the
        /// difficulty wins, so narrower entries belong first.
        /// </summary>
        [Header("Modifiers")]
        [SerializeField] DifficultyModifier[] modifiers;

        [Header("Defense")]
        [SerializeField] EntityDefenseConfig defense;

        [SerializeField] LayerMask touchDamageLayer;
        [SerializeField] int touchDamage;

        [Header("Flinch")]
        [SerializeField] EntityPoiseProperty poise;

        [Header("Mind")]
        [SerializeField] EntitySanityProperty sanity;

        [Header("Lifesteal")]
        [SerializeField] LifestealVariables lifesteal;

        [Header("Oxygen")]
        [SerializeField] OxygenVariables oxygen;

        [Header("Damage")]
        [SerializeField] bool canTargetByAI = true;
        /// <summary>
        /// TryGetCorpseProperty checks these in order, and the last entry doubles as the fallback
        /// unless forceNoDefaultCorpse is set.
        /// </summary>
        [SerializeField] EntityCorpseProperty[] corpses = Array.Empty<EntityCorpseProperty>();

        [Header("FX")]
        public bool ignoreDecal;
        public bool ignoreContactFX;
        public bool ignoreContactSound;
        [SerializeField] SurfaceContactFXTable damageFXTable;

        [Header("Splatter")]
        [SerializeField] EntityBloodConfig bloodConfig;
        [SerializeField] bool overrideSurfaceType;
        [SerializeField] SurfaceTypes damageSurfaceType;

        /// <summary>
        /// Damage states take effect only when this switch is on and damageStates is not empty, and
        /// each entry's meshIndex points into meshGroup.
        /// </summary>
        [SerializeField] bool hasDamageStates;
        [SerializeField] MeshGroup meshGroup;
        [SerializeField] StateInfoEntry[] damageStates;

        [SerializeField] bool centerDamageFX;
        [SerializeField] bool damageFXOnDeath;
        [SerializeField] DamageFX damageFX;

        [SerializeField] TransformPivotTypes damageFXPivot;

        public DamageSoundAssetTable damageSFXTable;

        [Header("Death")]
        [SerializeField] bool forceNoDefaultCorpse = false;
        [SerializeField] bool disableCollisionOnDeath;
        [SerializeField] bool allowProjectilePassthroughOnDeath;
        [SerializeField] DamageFX deathFX;
        [SerializeField] TransformPivotTypes deathFXPivot;

        /// <summary>
        /// These thresholds are read only by GetFlinchStrengthFlags.
        /// </summary>
        [Header("Legacy - Flinch")]
        [SerializeField] DamageFlinchThreshold flinchThresholds;

        [Header("Legacy - Death")]
        [SerializeField] Vector3 corpsePositionOffset;
        /// <summary>
        /// Consulted only through TryGetCorpseType, which forwards the damage type to this table.
        /// </summary>
        [SerializeField] EntityCorpseTable corpseTable;
        public EntityCorpse corpse;
        public EntityGibletSet giblets;
        [SerializeField] EntityConfig swapTarget;
        [SerializeField] bool swapTargetInheritsFromParent; 

        public EntityDeathTypes deathType = EntityDeathTypes.Destroy;
        public DamageSoundAssetTable deathSFXTable;

        public bool Indestructible => indestructible;
        /// <summary>
        /// Null-safe count, so an unassigned modifiers array reports 0 instead of throwing.
        /// </summary>
        public int ModifierCount => modifiers != null ? modifiers.Length : 0;
        public int AmountMax => amountMax;
        public bool CanTargetByAI => canTargetByAI;

        public bool ForceNoDefaultCorpse => forceNoDefaultCorpse;
        public bool OverrideSurfaceType => overrideSurfaceType;
        /// <summary>
        /// Needs both the switch and at least one entry, so turning the switch on with an empty
        /// list still reads false.
        /// </summary>
        public bool HasDamageStates => hasDamageStates && damageStates.Length > 0;
        public bool CenterDamageFX => centerDamageFX;
        public bool DamageFXOnDeath => damageFXOnDeath;
        public bool DisableCollisionOnDeath => disableCollisionOnDeath;
        public bool AllowProjectilePassthroughOnDeath => allowProjectilePassthroughOnDeath;
        public bool HasDefenseConfig => defense != null;
        public LayerMask TouchDamageLayer => touchDamageLayer;
        public int TouchDamageAmount => touchDamage;
        public int FlinchTypeCount => flinchTypes.Length;

        public Vector3 CorpsePositionOffset => corpsePositionOffset;
        public SurfaceTypes SurfaceType => damageSurfaceType;
        public EntityDeathTypes DeathType => deathType;
        public EntityPoiseProperty Poise => poise;
        public EntitySanityProperty Sanity => sanity;
        public LifestealVariables Lifesteal => lifesteal;
        public OxygenVariables Oxygen => oxygen;

        public EntityConfig SwapTarget => swapTarget;
        public bool SwapTargetInheritsFromParent => swapTargetInheritsFromParent;

        public MeshGroup MeshGroup => meshGroup;

        public DamageFX DamageFX => damageFX;
        public DamageFX DeathFX => deathFX;
        public TransformPivotTypes DamageFXPivot => damageFXPivot;
        public TransformPivotTypes DeathFXPivot => deathFXPivot;
        public EntityModelFX[] InvulnerabilityHitFX => invulnerabilityHitFX;
        public SurfaceContactFXTable DamageFXTable => damageFXTable;
        public EntityBloodConfig BloodConfig => bloodConfig;

        /// <summary>
        /// Succeeds whenever index is below the number of conditions and returns that entry;
        /// otherwise it yields null and false.
        /// </summary>
        public bool TryGetConditionProperty(int index, out EntityHealthConditionProperty property)
        {
            var hasType = false;

            if (conditions.Length > index)
            {
                property = conditions[index];
                hasType = true;
            }
            else
            {
                property = null;
            }

            return hasType;
        }

        /// <summary>
        /// Returns the first condition in array order whose IsWithinPercentage accepts the value,
        /// so overlapping ranges resolve to the earlier entry. With no conditions or no match it
        /// yields null and false.
        /// </summary>
        public bool TryGetConditionProperty(float percentageOfMaxHealth, out EntityHealthConditionProperty property)
        {
            var count = conditions.Length;
            if (count > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    property = conditions[i];
                    if (property.IsWithinPercentage(percentageOfMaxHealth))
                    {
                        return true;
                    }
                }
            }

            property = null;
            return false;
        }

        /// <summary>
        /// Any critical flag forces High whatever the health value. Otherwise the thresholds are
        /// tried from high to low and the first one reached wins. With the defaults (0, 0.25, 0.5),
        /// 0.6 gives High, 0.3 gives Medium and 0.1 gives Low, and only a value below lowThreshold,
        /// such as a negative one against the default 0, yields None.
        /// </summary>
        public EntityFlinchStrengthFlags GetFlinchStrengthFlags(float percentageOfMaxHealth, DamageCriticalFlags critFlags)
        {
            var strengthFlags = EntityFlinchStrengthFlags.None;

            if (critFlags != DamageCriticalFlags.None)
            {
                strengthFlags = EntityFlinchStrengthFlags.High;
            }
            else if (percentageOfMaxHealth >= flinchThresholds.highThreshold)
            {
                strengthFlags = EntityFlinchStrengthFlags.High;
            }
            else if (percentageOfMaxHealth >= flinchThresholds.mediumThreshold)
            {
                strengthFlags = EntityFlinchStrengthFlags.Medium;
            }
            else if (percentageOfMaxHealth >= flinchThresholds.lowThreshold)
            {
                strengthFlags = EntityFlinchStrengthFlags.Low;
            }

            return strengthFlags;
        }

        /// <summary>
        /// Unchecked index into flinchTypes that must stay in [0, FlinchTypeCount).
        /// </summary>
        public EntityFlinchProperty GetFlinchProperty(int index)
        {
            return flinchTypes[index];
        }

        /// <summary>
        /// Passes checkCrouch as false, so crouch state plays no part in validating flinch entries.
        /// </summary>
        public bool TryGetFlinchProperty(DamageCriticalFlags criticalFlags, TimerGroupHandler cooldownGroup, float percentageOfMaxHealth, out EntityFlinchProperty flinchProperty)
        {
            return TryGetFlinchProperty(criticalFlags, cooldownGroup, percentageOfMaxHealth, false, false, out flinchProperty);
        }

        /// <summary>
        /// Passes checkCrouch as true, so each flinch entry is also validated against isCrouched.
        /// </summary>
        public bool TryGetFlinchProperty(DamageCriticalFlags criticalFlags, TimerGroupHandler cooldownGroup, float percentageOfMaxHealth, bool isCrouched, out EntityFlinchProperty flinchProperty)
        {
            return TryGetFlinchProperty(criticalFlags, cooldownGroup, percentageOfMaxHealth, true, isCrouched, out flinchProperty);
        }

        /// <summary>
        /// Among the entries whose IsValidProperty passes, this picks the one with the highest
        /// LifeThresholdMax. The first valid entry is always taken, and a later one replaces it
        /// when its maximum is equal or larger, so ties go to the later entry. For example, valid
        /// entries with maxima 0.5, 0.8 and 0.8 end on the third. The out value is set from
        /// maxProperty after the loop, so it is null when nothing passes.
        /// </summary>
        bool TryGetFlinchProperty(DamageCriticalFlags criticalFlags, TimerGroupHandler cooldownGroup, float percentageOfMaxHealth, bool checkCrouch, bool isCrouched, out EntityFlinchProperty flinchProperty)
        {
            // An unassigned array is treated like an empty one.
            var count = flinchTypes != null ? flinchTypes.Length : 0;
            if (count > 0)
            {
                var maxThreshold = 1.0f;
                EntityFlinchProperty maxProperty = null;
                EntityFlinchProperty property;

                var hasProperty = false;
                for (int i = 0; i < count; i++)
                {
                    property = flinchTypes[i];

                    if (property.IsValidProperty(criticalFlags, cooldownGroup, percentageOfMaxHealth, checkCrouch, isCrouched))
                    {
                        if (hasProperty == false || property.LifeThresholdMax >= maxThreshold)
                        {
                            flinchProperty = property;
                            maxThreshold = property.LifeThresholdMax;
                            maxProperty = property;
                            hasProperty = true;
                        }
                    }
                }

                flinchProperty = maxProperty;
                return hasProperty;
            }

            flinchProperty = null;
            return false;
        }

        /// <summary>
        /// Returns the first modifier whose levels mask shares any bit with difficulty. If none
        /// match, the output is EntityHealthModifier.Default and the result is false, so the output
        /// is usable either way.
        /// </summary>
        public bool TryGetModifier(DifficultyFlags difficulty, out EntityHealthModifier modifier)
        {
            if (modifiers.Length > 0)
            {
                for (int i = 0; i < modifiers.Length; i++)
                {
                    if ((modifiers[i].levels & difficulty) != 0)
                    {
                        modifier = modifiers[i].modifier;
                        return true;
                    }
                }
            }

            modifier = EntityHealthModifier.Default;
            return false;
        }

        /// <summary>
        /// The out value is null exactly when the method returns false.
        /// </summary>
        public bool TryGetDamageFXTable(out SurfaceContactFXTable fxTable)
        {
            // Not using null-coalescing here, because we want to do a null-check.
            if (damageFXTable != null)
            {
                fxTable = damageFXTable;
                return true;
            }

            fxTable = null;
            return false;
        }

        /// <summary>
        /// The parameter shadows the field, which is why the stored config is reached through
        /// this.defense.
        /// </summary>
        public bool TryGetDefenseConfig(out EntityDefenseConfig defense)
        {
            // Not using null-coalescing here, because we want to do a null-check.
            if (this.defense != null)
            {
                defense = this.defense;
                return true;
            }

            defense = null;
            return false;
        }

        /// <summary>
        /// Starts from defaultState. When damage states exist, soundBlocking and occlude always
        /// come from the chosen entry, while mesh and convexCollider change only if meshGroup
        /// resolves the entry's meshIndex. stateIndex must be a valid index whenever damageStates
        /// is non-empty, so a -1 from GetDamageStateIndex has to be handled before calling.
        /// </summary>
        public EntityHealthStateInfo GetDamageState(int stateIndex)
        {
            var stateInfo = defaultState;

            if (damageStates.Length > 0)
            {
                if (meshGroup.TryGetMesh(damageStates[stateIndex].meshIndex, out var mesh))
                {
                    stateInfo.mesh = mesh;
                    stateInfo.convexCollider = damageStates[stateIndex].colliderConvex;
                }

                stateInfo.soundBlocking = damageStates[stateIndex].soundBlocking;
                stateInfo.occlude = damageStates[stateIndex].occlude;
            }

            return stateInfo;
        }

        /// <summary>
        /// Picks the entry with the smallest threshold that is still at or above lifePercentage,
        /// with ties going to the later entry. With thresholds 1.0, 0.5 and 0.25 and a life of 0.4,
        /// entry 0 is taken first, entry 1 replaces it at 0.5, and 0.25 is below 0.4, so the result
        /// is 1. Returns -1 when there is no mesh group, no entries, or a life above every
        /// threshold.
        /// </summary>
        public int GetDamageStateIndex(float lifePercentage)
        {
            var foundState = -1;

            if (meshGroup != null && damageStates.Length > 0)
            {
                // Starting at 1.0 means no threshold above 1.0 can ever be chosen.
                var threshold = 1.0f;
                for (int i = 0; i < damageStates.Length; i++)
                {
                    if (lifePercentage <= damageStates[i].threshold && damageStates[i].threshold <= threshold)
                    {
                        threshold = damageStates[i].threshold;
                        foundState = i;
                    }
                }
            }

            return foundState;
        }

        /// <summary>
        /// Walks corpses in order and, for each entry, combines whether it matches the damage type
        /// and whether it matches the condition flags, using its ConditionOperator through
        /// LogicMath.GetResult. The first entry that passes is returned.
        /// </summary>
        public bool TryGetCorpseProperty(DamageEventInfo damageEvent, out EntityCorpseProperty property)
        {
            var found = false;
            var count = corpses.Length;
            property = null;

            if (count > 0)
            {
                var index = 0;

                var damageType = damageEvent.DamageType;
                var conditions = damageEvent.ConditionFlags;

                while (index < count && found == false)
                {
                    property = corpses[index];

                    var hasDamageType = property.HasDamageType(damageType);
                    var hasCondition = property.HasConditionFlags(conditions);

                    if (LogicMath.GetResult(property.ConditionOperator, new bool[] { hasDamageType, hasCondition }))
                    {
                        found = true;
                    }

                    // index still advances after a match, but the loop condition stops before
                    // property is reassigned, so property keeps the matched entry.
                    index++;
                }

                // There must ALWAYS be at least one valid corpse
                if (found == false && forceNoDefaultCorpse == false)
                {
                    // The fallback is the last entry, so the list should end with a
                    // general-purpose corpse. When forceNoDefaultCorpse blocks the fallback, the
                    // method returns false while property still holds the last entry examined, so
                    // only the return value is meaningful.
                    property = corpses[count - 1];
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Legacy path that yields null and false when no corpseTable is assigned.
        /// </summary>
        public bool TryGetCorpseType(DamageTypeFlags damageType, out EntityCorpseConfig corpseConfig)
        {
            if (corpseTable != null)
            {
                return corpseTable.TryGetCorpseType(damageType, out corpseConfig);
            }

            corpseConfig = null;
            return false;
        }

        [Serializable]
        public class DifficultyModifier
        {
            /// <summary>
            /// EnumMask lets one modifier cover several difficulty levels at once.
            /// </summary>
            [EnumMask] public DifficultyFlags levels;
            public EntityHealthModifier modifier;
        }

        [Serializable]
        public class DamageFlinchThreshold
        {
            /// <summary>
            /// Fractions in [0, 1] compared with &gt;= in GetFlinchStrengthFlags; lowThreshold
            /// defaults to 0, so any non-negative value reaches at least Low.
            /// </summary>
            [Range(0, 1)] public float lowThreshold;
            [Range(0, 1)] public float mediumThreshold = 0.25f;
            [Range(0, 1)] public float highThreshold = 0.50f;
        }

        [Serializable]
        public class StateInfoEntry
        {
            public int meshIndex;
            public bool colliderConvex;
            [EnumMask] public SoundBlockerFlags soundBlocking;
            public bool occlude;

            /// <summary>
            /// Compared against life percentage in GetDamageStateIndex; the default of 1.0 lets an
            /// entry match at any life up to full.
            /// </summary>
            [Range(0.0f, 1.0f)] public float threshold = 1.0f;
            public Color colorTint = Color.white;
        }

        [Serializable]
        public class LifestealVariables
        {
            [SerializeField] bool enabled;

            [SerializeField] EntityEffect lifestealEffect;

            public bool Enabled => enabled;
            public EntityEffect LifestealEffect => lifestealEffect;
        }

        [Serializable]
        public class OxygenVariables
        {
            /// <summary>
            /// Oxygen settings are only stored here and exposed through read-only getters, with no
            /// validation between the values.
            /// </summary>
            [SerializeField] bool oxygenEnabled;
            [SerializeField] int oxygenAmountMax = 100;
            [SerializeField] float oxygenDecayTickDuration = 3.0f;
            [SerializeField] int oxygenDecayTickAmount = 3;

            [Header("FX")]
            [SerializeField] float oxygenRestoreSoundThreshold = 0.7f;
            [SerializeField] DamageConfig oxygenDepletionTickDamage;
            [SerializeField] EntitySoundCueParams oxygenRestoreSound;
            [SerializeField] EntityModelFX[] oxygenDecayFX = Array.Empty<EntityModelFX>();

            public bool OxygenEnabled => oxygenEnabled;
            public int OxygenAmountMax => oxygenAmountMax;
            public float OxygenDecayTickDuration => oxygenDecayTickDuration;
            public int OxygenDecayTickAmount => oxygenDecayTickAmount;
            public float OxygenRestoreSoundThreshold => oxygenRestoreSoundThreshold;

            public DamageConfig OxygenDepletionTickDamage => oxygenDepletionTickDamage;
            public EntitySoundCueParams OxygenRestoreSound => oxygenRestoreSound;
            public EntityModelFX[] OxygenDecayFX => oxygenDecayFX;
        }
    }
}
