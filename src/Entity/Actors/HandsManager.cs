/*
 * Tracks which hands are holding something in one set of hand flags that every query and change
 * reads or writes. CanGrip and the empty-hand properties only read the flags. AddGrip adds to what
 * is already held, while SetGrip discards it and starts over. AddGrip does not refuse an occupied
 * hand, so callers check CanGrip first.
 */
using UnityEngine;

namespace Elnevel.Entity.Actors
{
    public class HandsManager : MonoBehaviour
    {
        /// <summary>
        /// Bit flags for occupied hands; None means both hands are free.
        /// </summary>
        private HandGripFlags gripFlags;

        public bool BothHandsEmpty => gripFlags == HandGripFlags.None;
        public bool LeftHandEmpty => !gripFlags.HasFlag(HandGripFlags.LeftHand);
        public bool RightHandEmpty => !gripFlags.HasFlag(HandGripFlags.RightHand);

        public bool CanGrip(HandGripTypes gripType)
        {
            // Any is true while at least one hand is free, and Both only when neither hand holds
            // anything; None and unknown values never grip.
            return gripType switch
            {
                HandGripTypes.Any => !gripFlags.HasFlag(HandGripFlags.LeftHand) || !gripFlags.HasFlag(HandGripFlags.RightHand),
                HandGripTypes.Left => !gripFlags.HasFlag(HandGripFlags.LeftHand),
                HandGripTypes.Right => !gripFlags.HasFlag(HandGripFlags.RightHand),
                HandGripTypes.Both => gripFlags == HandGripFlags.None,
                HandGripTypes.None => false,
                _ => false
            };
        }
        public void AddGrip(HandGripTypes gripType)
        {
            switch (gripType)
            {
                case HandGripTypes.Any:
                    {
                        // Any fills the right hand first and falls back to the left; with both
                        // hands full it changes nothing.
                        if (RightHandEmpty)
                        {
                            gripFlags |= HandGripFlags.RightHand;
                            break;
                        }

                        if (LeftHandEmpty)
                            gripFlags |= HandGripFlags.LeftHand;
                    }
                    break;

                case HandGripTypes.Right:
                    gripFlags |= HandGripFlags.RightHand;
                    break;

                case HandGripTypes.Left:
                    gripFlags |= HandGripFlags.LeftHand;
                    break;

                // Both overwrites whatever was held rather than adding to it.
                case HandGripTypes.Both:
                    gripFlags = HandGripFlags.Both;
                    break;
            }
        }
        public void SetGrip(HandGripTypes gripType)
        {
            // Clearing first makes the result depend only on gripType; a value without a case
            // leaves both hands free.
            gripFlags = HandGripFlags.None;

            switch (gripType)
            {
                case HandGripTypes.Any:
                    gripFlags = HandGripFlags.RightHand;
                    break;

                case HandGripTypes.Right:
                    gripFlags = HandGripFlags.RightHand;
                    break;

                case HandGripTypes.Left:
                    gripFlags = HandGripFlags.LeftHand;
                    break;

                case HandGripTypes.None:
                    gripFlags = HandGripFlags.None;
                    break;

                case HandGripTypes.Both:
                    gripFlags = HandGripFlags.Both;
                    break;
            }
        }
    }
}
