/*
 * Two rotation senses; Clockwise is the zero default.
 */
namespace Elnevel
{
    public enum RotationDirection
    {
        Clockwise,
        Counterclockwise
    }
}
