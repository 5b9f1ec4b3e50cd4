/*
 * Two scalar values, one for maximum amount and one for flinch duration. They are exposed through
 * properties, and Default sets both to 1.0.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public struct EntityHealthModifier
    {
        public float amountMaxMod;
        public float flinchDurationMod;

        public EntityHealthModifier(float amountMaxMod, float flinchDurationMod)
        {
            this.amountMaxMod = amountMaxMod;
            this.flinchDurationMod = flinchDurationMod;
        }

        public float AmountMaxModifier
        {
            get { return amountMaxMod; }
        }

        public float FlinchDurationModifier
        {
            get { return flinchDurationMod; }
        }

        private static readonly EntityHealthModifier defaultValues = new EntityHealthModifier(1.0f, 1.0f);

        /// <summary>
        /// Being a struct, each read hands out a copy, so callers cannot change the shared default.
        /// </summary>
        public static EntityHealthModifier Default => defaultValues;
    }
}
