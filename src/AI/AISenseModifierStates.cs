/*
 * Holds four sets of sense modifiers, one per level from zero to high. They are built either from
 * one value shared by all four or from four separate values.
 */
using System;

namespace Elnevel.AI
{
    [Serializable]
    public struct AISenseModifierStates
    {
        public AISenseModifiers zero;
        public AISenseModifiers low;
        public AISenseModifiers moderate;
        public AISenseModifiers high;

        public AISenseModifierStates(float value)
        {
            this.zero = new AISenseModifiers(value);
            this.low = new AISenseModifiers(value);
            this.moderate = new AISenseModifiers(value);
            this.high = new AISenseModifiers(value);
        }

        public AISenseModifierStates(float zero, float low, float moderate, float high)
        {
            this.zero = new AISenseModifiers(zero);
            this.low = new AISenseModifiers(low);
            this.moderate = new AISenseModifiers(moderate);
            this.high = new AISenseModifiers(high);
        }

        /// <summary>
        /// Maps 0 to zero, 1 to low, 2 to moderate and 3 to high. Any other level, such as -1 or 4,
        /// falls back to the zero set.
        /// </summary>
        public AISenseModifiers GetMultiplier(int level)
        {
            switch (level)
            {
                case 0: return zero;
                case 1: return low;
                case 2: return moderate;
                case 3: return high;
                default: return zero;
            }
        }
    }
}
