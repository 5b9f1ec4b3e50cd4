/*
 * Collects damage modifiers in a list in the order they are added, and evaluates a channel by
 * folding a value through every stored modifier in that order. Besides copying stored modifiers,
 * it can build one-off modifiers whose channels start at 1 and combine the given value with 1
 * under a chosen operation, either for one channel or for all. A flag set records which operations
 * have been added so HasOperation needs no scan; every add path updates list and flags together,
 * and Clear and SetModifiers reset both.
 */
using System;
using System.Collections.Generic;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityDamageModifierGroup
    {
        /// <summary>
        /// Union of MathHelper.ToOperationFlag for each stored modifier's operation; it only grows
        /// until Clear or SetModifiers resets it.
        /// </summary>
        private MathArithmeticOperationFlags operationFlags;

        /// <summary>
        /// Holds struct copies, so GetModifier returns a copy and changing that copy leaves the
        /// stored entry as it was.
        /// </summary>
        private List<EntityDamageModifier> modifierList;

        // Constructors
        public EntityDamageModifierGroup()
        {
            modifierList = new List<EntityDamageModifier>();
        }

        // Properties
        public int ModifierCount => modifierList.Count;

        // Methods

        public void SetModifiers(EntityDamageModifierGroup group)
        {
            // operationFlags is rebuilt here along with the list, so HasOperation reports only the
            // copied operations.
            operationFlags = MathArithmeticOperationFlags.None;
            // Because clearing happens before group.ModifierCount is read, passing this same group
            // leaves it empty.
            modifierList.Clear();

            int count = group.ModifierCount;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var modifier = group.GetModifier(i);
                    Apply(modifier);
                }
            }
        }

        public bool HasOperation(MathArithmeticOperation operation)
        {
            // Converts the single operation to its flag and tests it against the accumulated set.
            var operationFlag = MathHelper.ToOperationFlag(operation);
            return HasOperationFlag(operationFlag);
        }

        public bool HasOperationFlag(MathArithmeticOperationFlags flag)
        {
            return (operationFlags & flag) != 0;
        }

        public EntityDamageModifier GetModifier(int index)
        {
            return modifierList[index];
        }

        public float GetAmountModifier()
        {
            return GetModifierValue(0);
        }

        public float GetAmountModifier(float value)
        {
            return GetModifierValue(value, 0);
        }

        public float GetArmorDamageModifier()
        {
            return GetModifierValue(1);
        }

        public float GetArmorDamageModifier(float value)
        {
            return GetModifierValue(value, 1);
        }

        public float GetArmorPenetrationModifier()
        {
            return GetModifierValue(2);
        }

        public float GetArmorPenetrationModifier(float value)
        {
            return GetModifierValue(value, 2);
        }

        public float GetPoiseDamageModifier()
        {
            return GetModifierValue(3);
        }

        public float GetPoiseDamageModifier(float value)
        {
            return GetModifierValue(value, 3);
        }

        public float GetGuardDamageModifier()
        {
            return GetModifierValue(4);
        }

        public float GetGuardDamageModifier(float value)
        {
            return GetModifierValue(value, 4);
        }

        public float GetSanityDamageModifier()
        {
            return GetModifierValue(5);
        }

        public float GetSanityDamageModifier(float value)
        {
            return GetModifierValue(value, 5);
        }

        public float GetLifestealMultiplier(float value)
        {
            return GetModifierValue(value, 6);
        }

        private float GetModifierValue(int fieldIndex)
        {
            // Starting from 1f, the channel's chain of operations yields the group's net factor;
            // an empty group returns 1f.
            return GetModifierValue(1f, fieldIndex);
        }

        /// <summary>
        /// Folds value through the list in order: with two entries the result is op2(field2,
        /// op1(field1, value)), each step done by EntityDamageModifier.GetModifierValue with that
        /// entry's channel as first operand. An empty list returns value unchanged.
        /// </summary>
        private float GetModifierValue(float value, int fieldIndex)
        {
            int count = ModifierCount;

            for (int i = 0; i < count; i++)
            {
                value = GetModifier(i).GetModifierValue(fieldIndex, value);
            }
            return value;
        }

        public void ApplyAmountModifier(EntityDamageModifierGroup modifierGroup)
        {
            ApplyModifierValue(modifierGroup, 0);
        }

        public void ApplyAmountModifier(MathArithmeticOperation operation, float value)
        {
            ApplyModifierValue(0, operation, value);
        }

        public void ApplyArmorDamageModifier(EntityDamageModifierGroup modifierGroup)
        {
            ApplyModifierValue(modifierGroup, 1);
        }

        public void ApplyArmorDamageModifier(MathArithmeticOperation operation, float value)
        {
            ApplyModifierValue(1, operation, value);
        }

        public void ApplyArmorPenetrationModifier(EntityDamageModifierGroup modifierGroup)
        {
            ApplyModifierValue(modifierGroup, 2);
        }

        public void ApplyArmorPenetrationModifier(MathArithmeticOperation operation, float value)
        {
            ApplyModifierValue(2, operation, value);
        }

        public void ApplyPoiseDamageModifier(EntityDamageModifierGroup modifierGroup)
        {
            ApplyModifierValue(modifierGroup, 3);
        }

        public void ApplyPoiseDamageModifier(MathArithmeticOperation operation, float value)
        {
            ApplyModifierValue(3, operation, value);
        }

        public void ApplyGuardDamageModifier(EntityDamageModifierGroup modifierGroup)
        {
            ApplyModifierValue(modifierGroup, 4);
        }

        public void ApplyGuardDamageModifier(MathArithmeticOperation operation, float value)
        {
            ApplyModifierValue(4, operation, value);
        }

        public void ApplySanityDamageModifier(EntityDamageModifierGroup modifierGroup)
        {
            ApplyModifierValue(modifierGroup, 5);
        }

        public void ApplySanityDamageModifier(MathArithmeticOperation operation, float value)
        {
            ApplyModifierValue(5, operation, value);
        }

        public void ApplyLifestealMultiplier(EntityDamageModifierGroup modifierGroup)
        {
            ApplyModifierValue(modifierGroup, 6);
        }

        public void ApplyLifestealMultiplier(MathArithmeticOperation operation, float value)
        {
            ApplyModifierValue(6, operation, value);
        }

        private void ApplyModifierValue(EntityDamageModifierGroup modifierGroup, int fieldIndex)
        {
            // Flattens the other group's chain for this channel, starting at 1f, into one number,
            // which is stored here as a single new Multiply modifier rather than copying that
            // group's entries.
            float value = modifierGroup.GetModifierValue(fieldIndex);

            ApplyModifierValue(fieldIndex, MathArithmeticOperation.Multiply, value);
        }

        private void ApplyModifierValue(int fieldIndex, MathArithmeticOperation operation, float value)
        {
            // The new modifier has every channel at 1 and the given operation; only the chosen
            // channel is then set to 1 combined with value, so the other six channels stay at 1.
            var modifier = new EntityDamageModifier(1f);
            modifier.operation = operation;
            modifier.ApplyModifierValue(fieldIndex, operation, value);

            modifierList.Add(modifier);
            operationFlags |= MathHelper.ToOperationFlag(modifier.operation);
        }

        public void Apply(EntityDamageModifierProperty property)
        {
            int count = property.ModifierCount;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    Apply(property.GetModifier(i));
                }
            }
        }

        public void Apply(MathArithmeticOperation operation, float value)
        {
            // Here all seven channels become 1 combined with value under the operation, unlike the
            // per-channel path above that changes one channel.
            var modifier = new EntityDamageModifier(1f);
            modifier.operation = operation;
            modifier.Apply(operation, value);

            modifierList.Add(modifier);
            operationFlags |= MathHelper.ToOperationFlag(modifier.operation);
        }

        public void Apply(EntityDamageModifier modifier)
        {
            // Every add path ends here or repeats these two lines, keeping the list and
            // operationFlags in step.
            modifierList.Add(modifier);
            operationFlags |= MathHelper.ToOperationFlag(modifier.operation);
        }

        public void Apply(EntityDamageModifier[] modifierGroup)
        {
            // A null array throws at Length; an empty one adds nothing.
            int count = modifierGroup.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    Apply(modifierGroup[i]);
                }
            }
        }

        public void Apply(EntityDamageModifierGroup modifierGroup)
        {
            // The count is read once, so applying a group to itself appends one copy of each
            // original entry and stops.
            int count = modifierGroup.ModifierCount;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    Apply(modifierGroup.GetModifier(i));
                }
            }
        }

        private void SortModifiers()
        {
            modifierList.Sort();
        }

        public void Clear()
        {
            // Resetting the flags with the list means HasOperation reports nothing until new
            // modifiers are added.
            operationFlags = MathArithmeticOperationFlags.None;
            modifierList.Clear();
        }
    }
}
