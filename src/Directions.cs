/*
 * Cardinal directions run counterclockwise from Up and ordinal ones clockwise from UpperRight;
 * cardinal flags start at 1 << 1.
 */
namespace Elnevel
{
    public enum CardinalDirection
    {
        Up,
        Left,
        Down,
        Right
    }

    public enum CardinalDirectionFlags
    {
        Up          = 1 << 1,
        Left        = 1 << 2,
        Down        = 1 << 3,
        Right       = 1 << 4
    }

    public enum OrdinalDirection
    {
        UpperRight,
        BottomRight,
        BottomLeft,
        UpperLeft
    }
}
