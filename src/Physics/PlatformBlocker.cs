/*
 * A blocker owned by a moving platform that decides whether the platform's travel in a direction
 * is stopped. It uses direction flags, an optional motion requirement and the angle checks
 * inherited from PhysicsBlocker.
 */
using UnityEngine;

namespace Elnevel.Physics {
    public class PlatformBlocker : PhysicsBlocker {
        [SerializeField, EnumMask] private PlatformDirectionFlags blockFlags = PlatformDirectionFlags.Forward | PlatformDirectionFlags.Backward;
        [SerializeField] private bool requireMotion;
        private World.MovingPlatform owner;
        public PlatformDirectionFlags BlockFlags => blockFlags;
        public World.MovingPlatform Owner => owner;

        public void SetOwner(World.MovingPlatform owner) {
            this.owner = owner;
        }
        public bool HasBlockFlag(PlatformDirectionFlags flags) {
            return (blockFlags & flags) != 0;
        }
        public bool ShouldBlock(int direction, Vector3 motionCenter, Vector3 motionDirection, bool motion) {
            if (!HasBlockerData) {
                return false;
            }
            if (requireMotion && !motion) {
                return false;
            }
            // && binds tighter than ||, so this reads (Forward and direction > 0) or (Backward and
            // direction < 0). Direction 0 never blocks, and one blocker within the angle is
            // enough.
            if (HasBlockFlag(PlatformDirectionFlags.Forward) && direction > 0 || HasBlockFlag(PlatformDirectionFlags.Backward) && direction < 0) {
                foreach (var key in blockerList) {
                    if (WithinBlockAngle(blockerDict[key], motionCenter, motionDirection)) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
