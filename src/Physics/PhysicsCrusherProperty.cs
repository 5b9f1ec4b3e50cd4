/*
 * Serializable settings for a crushing hazard: its damage trigger, the motion directions that
 * count, and a 0-1 cycle window, with helpers that test the direction flags.
 */
using UnityEngine;

namespace Elnevel.Physics {
    [System.Serializable]
    public class PhysicsCrusherProperty {
        [SerializeField] private World.DamageTrigger damageTrigger;
        [EnumMask] [SerializeField] private PhysicsCrushMotionFlags motionFlags;
        [Range(0f, 1f)] [SerializeField] private float cyclePositionMin;
        [Range(0f, 1f)] [SerializeField] private float cyclePositionMax = 1f;
        public World.DamageTrigger DamageTrigger => damageTrigger;
        public PhysicsCrushMotionFlags MotionFlags => motionFlags;
        public float CyclePositionMin => cyclePositionMin;
        public float CyclePositionMax => cyclePositionMax;

        public bool HasMotionFlag(PhysicsCrushMotionFlags flags) {
            return (motionFlags & flags) != 0;
        }
        /// <summary>
        /// Maps a direction sign to a flag: positive checks Forward and negative checks Backward.
        /// The test is a bitwise overlap, so any shared bit counts.
        /// </summary>
        public bool HasMotionFlag(int direction) {
            var motionFlag = PhysicsCrushMotionFlags.None;
            if (direction > 0) {
                motionFlag = PhysicsCrushMotionFlags.Forward;
            } else if (direction < 0) {
                motionFlag = PhysicsCrushMotionFlags.Backward;
            }
            return HasMotionFlag(motionFlag);
        }
    }
}
