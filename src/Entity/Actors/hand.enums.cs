/*
 * Declares hand-grip bit flags, where Both is 1 | 2 = 3, and a separate counted list of grip
 * types.
 */
namespace Elnevel.Entity.Actors
{
    public enum HandGripFlags
    {
        None = 0,
        LeftHand = 1 << 0,
        RightHand = 1 << 1,
        Both = LeftHand | RightHand
    }

    public enum HandGripTypes
    {
        None = 0,
        Any = 1,
        Right = 2,
        Left = 3,
        Both = 4,
    }
}
