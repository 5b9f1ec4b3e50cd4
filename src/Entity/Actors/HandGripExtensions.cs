/*
 * Maps a hand-grip choice onto hand flags and answers two questions about those flags: which hands
 * are left free, and whether two grips would use the same hand. ConvertToFlags and
 * GetOppositeFlags are separate switch lookups, and Conflict compares two flag values directly, so
 * callers can chain them, for example converting a grip and then testing it against what is
 * already held.
 */
namespace Elnevel.Entity.Actors
{
    public static class HandGripExtensions
    {
        public static HandGripFlags ConvertToFlags (this HandGripTypes gripType)
        {
            switch (gripType)
            {
                case HandGripTypes.None:
                    return HandGripFlags.None;
                // Any resolves to the right hand alone, not to either hand, so a grip requested as
                // Any conflicts with anything already holding the right hand.
                case HandGripTypes.Any:
                    return HandGripFlags.RightHand;
                case HandGripTypes.Right:
                    return HandGripFlags.RightHand;
                case HandGripTypes.Left:
                    return HandGripFlags.LeftHand;
                case HandGripTypes.Both:
                    return HandGripFlags.Both;
                // Unrecognised grip values fall back to None, which Conflict never reports as
                // clashing.
                default:
                    return HandGripFlags.None;
            }
        }

        public static HandGripFlags GetOppositeFlags (this HandGripFlags sourceFlags)
        {
            switch (sourceFlags)
            {
                case HandGripFlags.None:
                    return HandGripFlags.Both;
                case HandGripFlags.LeftHand:
                    return HandGripFlags.RightHand;
                case HandGripFlags.RightHand:
                    return HandGripFlags.LeftHand;
                case HandGripFlags.Both:
                    return HandGripFlags.None;
                // Any value not named above is handled like None and reports both hands as free.
                default:
                    return HandGripFlags.Both;
            }
        }

        public static bool Conflict (this HandGripFlags sourceFlags, HandGripFlags targetFlags)
        {
            // An empty grip on either side never conflicts, and this check runs before equality,
            // so None against None is false, not true.
            if (sourceFlags == HandGripFlags.None || targetFlags == HandGripFlags.None)
                return false;
            if (sourceFlags == targetFlags)
                return true;
            if (sourceFlags == HandGripFlags.Both && targetFlags != HandGripFlags.None)
                return true;
            if (targetFlags == HandGripFlags.Both && sourceFlags != HandGripFlags.None)
                return true;
            // Among the named values, only LeftHand against RightHand in either order gets here,
            // so one hand each does not conflict.
            return false;
        }
    }
}
