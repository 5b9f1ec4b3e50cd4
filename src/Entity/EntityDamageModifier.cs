/*
 * Defines one serializable damage modifier: an arithmetic operation plus seven float channels,
 * combined through MathHelper.ApplyFloatOperation. A channel can be read or written singly by an
 * integer field index, or all channels can be updated at once from a scalar or from another
 * modifier. CompareTo orders modifiers by their operation alone. Because this is a struct, the
 * mutating methods change only the copy they are called on, so a modifier read out of a list or
 * array must be written back for a change to stick.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public struct EntityDamageModifier : IComparable<EntityDamageModifier>
    {
        /// <summary>
        /// Read only by GetModifierValue(int, float); every Apply and ApplyModifierValue overload
        /// takes its operation from a parameter or from the other modifier instead.
        /// </summary>
        public MathArithmeticOperation operation;

        /// <summary>
        /// The seven channels map to field indexes 0 to 6 in declaration order, amount through
        /// lifestealMultiplier, as used by both index switches below and by
        /// EntityDamageModifierGroup.
        /// </summary>
        public float amount;
        public float armorDamage;
        public float armorPenetration;
        public float poiseDamage;
        public float guardDamage;
        public float sanityDamage;
        public float lifestealMultiplier;

        // Constructor

        public EntityDamageModifier(float value)
        {
            // Sets every channel to the same value with Multiply; EntityDamageModifierGroup builds
            // its one-off modifiers from new EntityDamageModifier(1f).
            operation = MathArithmeticOperation.Multiply;

            amount = value;
            armorDamage = value;
            armorPenetration = value;
            poiseDamage = value;
            guardDamage = value;
            sanityDamage = value;
            lifestealMultiplier = value;
        }

        // Methods

        public int CompareTo(EntityDamageModifier modifier)
        {
            int orderA = MathHelper.ToOperationOrderValue(operation);
            int orderB = MathHelper.ToOperationOrderValue(modifier.operation);

            // Only the operation's order value is compared, so two modifiers with the same
            // operation compare equal whatever their channel values.
            if (orderA > orderB)
                return 1;
            
            if (orderA < orderB)
                return -1;

            return 0;
        }

        public float GetModifierValue(int fieldIndex)
        {
            float value;

            switch (fieldIndex)
            {
                case 0:
                    value = amount;
                    break;

                case 1:
                    value = armorDamage;
                    break;

                case 2:
                    value = armorPenetration;
                    break;

                case 3:
                    value = poiseDamage;
                    break;

                case 4:
                    value = guardDamage;
                    break;

                case 5:
                    value = sanityDamage;
                    break;

                case 6:
                    value = lifestealMultiplier;
                    break;

                // Indexes outside 0 to 6 read amount, whereas ApplyModifierValue(int, float)
                // ignores them and writes nothing.
                default:
                    value = amount;
                    break;
            }

            return value;
        }

        public float GetModifierValue(int fieldIndex, float value)
        {
            // Passes this modifier's channel as the first operand and the incoming value as the
            // second, under this modifier's own operation; EntityDamageModifierGroup chains these
            // calls to fold a value through its list.
            return MathHelper.ApplyFloatOperation(GetModifierValue(fieldIndex), value, operation);
        }

        public void ApplyModifierValue(int fieldIndex, MathArithmeticOperation operation, float value)
		{
            // The operation parameter shadows the field, so this.operation is neither read nor
            // changed; the channel is combined with value and stored back through the index
            // switch.
            ApplyModifierValue(fieldIndex, MathHelper.ApplyFloatOperation(GetModifierValue(fieldIndex), value, operation));
        }

        public void ApplyModifierValue(int fieldIndex, float value)
        {
            switch (fieldIndex)
            {
                case 0:
                    amount = value;
                    break;

                case 1:
                    armorDamage = value;
                    break;

                case 2:
                    armorPenetration = value;
                    break;

                case 3:
                    poiseDamage = value;
                    break;

                case 4:
                    guardDamage = value;
                    break;

                case 5:
                    sanityDamage = value;
                    break;

                case 6:
                    lifestealMultiplier = value;
                    break;
            }
        }

        public void Apply(MathArithmeticOperation operation, float value)
        {
            // The same scalar and operation go to all seven channels, each channel being the first
            // operand.
            amount = MathHelper.ApplyFloatOperation(amount, value, operation);
            armorDamage = MathHelper.ApplyFloatOperation(armorDamage, value, operation);
            armorPenetration = MathHelper.ApplyFloatOperation(armorPenetration, value, operation);
            poiseDamage = MathHelper.ApplyFloatOperation(poiseDamage, value, operation);
            guardDamage = MathHelper.ApplyFloatOperation(guardDamage, value, operation);
            sanityDamage = MathHelper.ApplyFloatOperation(sanityDamage, value, operation);
            lifestealMultiplier = MathHelper.ApplyFloatOperation(lifestealMultiplier, value, operation);
        }

        public void Apply(EntityDamageModifier modifier)
        {
            // Uses the other modifier's operation, not this one's, and pairs channel with channel.
            Apply(modifier.operation, modifier);
        }

        public void Apply(MathArithmeticOperation operation, EntityDamageModifier modifier)
        {
            amount = MathHelper.ApplyFloatOperation(amount, modifier.amount, operation);
            armorDamage = MathHelper.ApplyFloatOperation(armorDamage, modifier.armorDamage, operation);
            armorPenetration = MathHelper.ApplyFloatOperation(armorPenetration, modifier.armorPenetration, operation);
            poiseDamage = MathHelper.ApplyFloatOperation(poiseDamage, modifier.poiseDamage, operation);
            guardDamage = MathHelper.ApplyFloatOperation(guardDamage, modifier.guardDamage, operation);
            sanityDamage = MathHelper.ApplyFloatOperation(sanityDamage, modifier.sanityDamage, operation);
            lifestealMultiplier = MathHelper.ApplyFloatOperation(lifestealMultiplier, modifier.lifestealMultiplier, operation);
        }

        public override string ToString()
        {
            // Only the operation and amount are printed; the other six channels are left out.
            return $"Operation: {operation}, Amount: {amount}.";
        }

        private static readonly EntityDamageModifier defaultValues = new EntityDamageModifier()
        {
            operation = MathArithmeticOperation.Multiply,

            amount = 1f,
            armorDamage = 1f,
            armorPenetration = 1f,
            poiseDamage = 1f,
            guardDamage = 1f,
            sanityDamage = 1f,
            lifestealMultiplier = 1f,
        };
    }
}
