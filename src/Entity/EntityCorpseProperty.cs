/*
 * Holds one serialized corpse rule: which damage types and condition flags it answers to, and what
 * it yields, namely a corpse config, giblet set, swap target, model effect and spawn offset. Data
 * is read through getters, and the two Has methods act as filters; each passes at once when its
 * filter is empty or switched off, so a rule with nothing set passes both checks.
 */
using System;
using UnityEngine;
using Elnevel.Logic;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityCorpseProperty
    {
        [SerializeField]
        private string propertyId;

        [SerializeField]
        private DamageTypeConfig[] damageTypes = Array.Empty<DamageTypeConfig>();

        [SerializeField]
        private bool requireConditions;

        [SerializeField]
        private LogicBooleanOperation conditionOperator;

        [SerializeField][EnumMask]
        private DamageConditionFlags conditionFlags;

        [SerializeField]
        private EntityCorpseConfig corpseType;

        [SerializeField]
        private EntityGibletSet gibletSet;

        [SerializeField]
        private bool checkGibletObstruction;

        [SerializeField]
        private EntityConfig swapTarget;

        [SerializeField]
        private EntityModelFX modelFX;

        [SerializeField]
        private Vector3 spawnPositionOffset;

        // Properties
        public string PropertyId => propertyId;

        public EntityCorpseConfig CorpseType => corpseType;

        public EntityGibletSet GibletSet => gibletSet;

        public EntityConfig SwapTarget => swapTarget;

        public EntityModelFX ModelFX => modelFX;

        public LogicBooleanOperation ConditionOperator => conditionOperator;

        public Vector3 SpawnPositionOffset => spawnPositionOffset;

        public bool RequireConditions => requireConditions;

        public bool CheckGibletObstruction => checkGibletObstruction;

        // Publc Methods
        public bool HasDamageType(DamageTypeConfig damageType)
        {
            // An empty list, which is what the field initializer gives, means no type restriction,
            // so any damage type, including null, passes without calling DamageHelper.
            if (damageTypes.Length == 0)
                return true;

            return DamageHelper.Contains(damageTypes, damageType);
        }

        public bool HasConditionFlags(DamageConditionFlags flags)
        {
            if (!requireConditions)
                return true;

            // Passes when at least one bit is shared, not all: stored A|B tested with B gives B,
            // nonzero, so true; incoming flags of zero always fail once conditions are required.
            return ((conditionFlags & flags) != 0);
        }
    }
}
