/*
 * Helpers for four cardinal directions. They test a flag set for one direction, classify a
 * direction as vertical or horizontal, and wrap a direction index around the range 0 to 3.
 * fullCardinalAxis is the combination of all four flags.
 */
using UnityEngine;

namespace Elnevel
{
    public static class DirectionExtensions
    {
        public static CardinalDirectionFlags fullCardinalAxis =
            CardinalDirectionFlags.Up |
            CardinalDirectionFlags.Down |
            CardinalDirectionFlags.Left |
            CardinalDirectionFlags.Right;

        public static bool HasDirection(this CardinalDirectionFlags flags, CardinalDirection direction)
        {
            // Any direction value outside the four named cases returns false rather than throwing.
            return direction switch
            {
                CardinalDirection.Up => flags.HasFlag(CardinalDirectionFlags.Up),
                CardinalDirection.Left => flags.HasFlag(CardinalDirectionFlags.Left),
                CardinalDirection.Down => flags.HasFlag(CardinalDirectionFlags.Down),
                CardinalDirection.Right => flags.HasFlag(CardinalDirectionFlags.Right),
                _ => false
            };
        }

        public static bool IsVerticalAxis(this CardinalDirection direction)
        {
            return direction switch
            {
                CardinalDirection.Up or CardinalDirection.Down => true,
                _ => false,
            };
        }

        public static bool IsHorizontalAxis(this CardinalDirection direction)
        {
            return direction switch
            {
                CardinalDirection.Left or CardinalDirection.Right => true,
                _ => false,
            };
        }

        /// <summary>
        /// Wraps an index into 0..3 for four directions, either way: 0 + (-1) gives 3, and 3 + 2
        /// gives 1.
        /// </summary>
        public static int AddCardinalIndex(this int directionIndex, int add)
        {
            directionIndex += add;
            // C# remainder keeps the sign of the left operand, so 1 + (-6) = -5 gives -5 % 4 = -1,
            // and adding 4 gives 3. An exact multiple such as -4 becomes 0 + 4 = 4, which the next
            // check turns into 0.
            if (directionIndex < 0)
            {
                // if index is negative, wrap it back into the positive range.
                directionIndex = directionIndex % 4 + 4;
            }
            // Example: 3 + 6 = 9, and 9 % 4 = 1.
            if (directionIndex >= 4)
            {
                // if index is too high, reset to 0
                directionIndex %= 4;
            }
            return directionIndex;
        }
    }
}
