/*
 * A value bag of damage, armor, defense and critical amounts tagged with an arithmetic operation.
 * The float constructor fills all nine amounts with one value under Multiply. The parameterless
 * form leaves every amount at 0.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public struct EntityDefenseModifier
    {

        public MathArithmeticOperation operation;

        // Damage
        public float damageAmount;
        public float armorDamage;

        // Armor
        public float armorPenetration;

        // Defense
        public float poiseDamage;
        public float guardDamage;
        public float sanityDamage;

        // Critical
        public float criticalAmount;
        public float headshotAmount;
        public float backstabAmount;

        /// <summary>
        /// All amounts set to 1.0 under Multiply. These values are only reachable inside the
        /// struct.
        /// </summary>
        private static readonly EntityDefenseModifier defaultValues = new EntityDefenseModifier
        {
            operation = MathArithmeticOperation.Multiply,

            damageAmount = 1.0f,
            armorDamage = 1.0f,
            armorPenetration = 1.0f,

            poiseDamage = 1.0f,
            guardDamage = 1.0f,
            sanityDamage = 1.0f,

            criticalAmount = 1.0f,
            headshotAmount = 1.0f,
            backstabAmount = 1.0f,
        };

        /// <summary>
        /// One value for every field. For example, 0.5 sets damage, armor, poise, guard, sanity and
        /// all critical amounts to 0.5.
        /// </summary>
        public EntityDefenseModifier(float value)
        {
            this.operation = MathArithmeticOperation.Multiply;

            this.damageAmount = value;
            this.armorDamage = value;
            this.armorPenetration = value;

            this.poiseDamage = value;
            this.guardDamage = value;
            this.sanityDamage = value;

            this.criticalAmount = value;
            this.headshotAmount = value;
            this.backstabAmount = value;
        }

    }
}
