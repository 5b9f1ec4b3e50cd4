/*
 * Serializable damage settings made of a roll range, a type and several multipliers.
 * CalculateAmount rolls a hit amount either with optional critical and player scaling, or by
 * entity type. Each multiplier step rounds to an int before the next one is applied.
 */
using System;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel
{
    [Serializable]
    public class DamageParams
    {
        public int amountMin;
        public int amountMax;
        public DamageTypeFlags damageType;
        public float poiseDamage;
        public float strength;
        public float critical;
        public float aiDamageMod;
        public float playerDamageMod;
        public bool forceFlinch;
        public bool playSound;

        /// <summary>
        /// Defaults to a kinetic roll between 7 and 10 with every multiplier at 1. poiseDamage and
        /// both bools keep their zero or false defaults.
        /// </summary>
        public DamageParams()
        {
            amountMin = 7;
            amountMax = 10;
            damageType = DamageTypeFlags.Kinetic;
            strength = 1f;
            critical = 1f;
            aiDamageMod = 1f;
            playerDamageMod = 1f;
        }

        public DamageParams(int amountMin, int amountMax, DamageTypeFlags damageType)
        {
            this.amountMin = amountMin;
            this.amountMax = amountMax;
            this.damageType = damageType;
            strength = 1f;
            critical = 1f;
            aiDamageMod = 1f;
            playerDamageMod = 1f;
        }

        public DamageParams(int amountMin, int amountMax, DamageTypeFlags damageType, float critical)
        {
            this.amountMin = amountMin;
            this.amountMax = amountMax;
            this.damageType = damageType;
            this.critical = critical;
            strength = 1f;
            aiDamageMod = 1f;
            playerDamageMod = 1f;
        }

        public int CalculateAmount()
        {
            return CalculateAmount(false);
        }

        public int CalculateAmount(bool isPlayer)
        {
            return CalculateAmount(isPlayer, false);
        }

        /// <summary>
        /// Critical scaling is applied and rounded before player scaling. Example: roll 9, critical
        /// 1.5 gives 13.5, which rounds to even 14; playerDamageMod 1.2 then gives 16.8, returning
        /// 17.
        /// </summary>
        public int CalculateAmount(bool isPlayer, bool isCritical)
        {
            int result = MathHelper.RandomInt(amountMin, amountMax);
            result = isCritical ? Mathf.RoundToInt(result * critical) : result;
            result = isPlayer ? Mathf.RoundToInt(result * playerDamageMod) : result;
            return result;
        }

        /// <summary>
        /// Applies only the entity-type multiplier and never critical. Types other than AI and
        /// Player use 1, so their roll passes through unchanged.
        /// </summary>
        public int CalculateAmount(EntityTypes entityType)
        {
            int amount = MathHelper.RandomInt(amountMin, amountMax);
            float mod = entityType switch
            {
                EntityTypes.AI => aiDamageMod,
                EntityTypes.Player => playerDamageMod,
                _ => 1f
            };
            amount = Mathf.RoundToInt(amount * mod);
            return amount;
        }
    }
}
