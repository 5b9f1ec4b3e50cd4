/*
 * Defines two serializable value types used by the AI code. AISoundInfo pairs a sound asset with
 * the channel it plays on. AIFaceGoal holds a facing type, a speed modifier and a target point.
 * AIFaceGoal defines its own equality, which checks the target only when the facing type uses it,
 * and a Clear that resets the goal to its default state.
 */
using System;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
    public struct AISoundInfo
    {
        public SoundAsset asset;
        public AISoundChannels channel;

        /// <summary>
        /// Sounds given no explicit channel play on SFX.
        /// </summary>
        public AISoundInfo(SoundAsset asset)
        {
            this.asset = asset;
            this.channel = AISoundChannels.SFX;
        }

        public AISoundInfo(SoundAsset asset, AISoundChannels channel)
        {
            this.asset = asset;
            this.channel = channel;
        }
    }

    [Serializable]
    public struct AIFaceGoal
    {
        public AIFaceType faceType;
        public float faceSpeedMod;
        public Vector3 target;

        /// <summary>
        /// The speed modifier defaults to 1 and the target to the origin.
        /// </summary>
        public AIFaceGoal(AIFaceType faceType)
        {
            this.faceType = faceType;
            this.faceSpeedMod = 1.0f;
            target = Vector3.zero;
        }

        public AIFaceGoal(AIFaceType faceType, Vector3 target)
        {
            this.faceType = faceType;
            this.faceSpeedMod = 1.0f;
            this.target = target;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public bool Equals(AIFaceGoal g)
        {
            if (GetType() != g.GetType()) return false;
            return this == g;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Goals match when their face types agree and their speed modifiers differ by no more than
        /// Mathf.Epsilon. The target is compared only when the type is not MoveDirection, so two
        /// MoveDirection goals with targets (1,0,0) and (5,0,0) are equal.
        /// </summary>
        public static bool operator ==(AIFaceGoal lg, AIFaceGoal rg)
        {
            if (lg.faceType != rg.faceType) return false;
            if (Mathf.Abs(lg.faceSpeedMod - rg.faceSpeedMod) > Mathf.Epsilon) return false;
            if (lg.faceType != AIFaceType.MoveDirection && lg.target != rg.target) return false;
            return true;
        }

        public static bool operator !=(AIFaceGoal lg, AIFaceGoal rg)
        {
            return !(lg == rg);
        }

        public override string ToString()
        {
            return $"Face type: {faceType.ToString()}, Face speed mod: {faceSpeedMod.ToString()}, Target: {target.ToString()}";
        }

        /// <summary>
        /// After this call the goal is equal, under ==, to new
        /// AIFaceGoal(AIFaceType.MoveDirection).
        /// </summary>
        public void Clear()
        {
            faceType = AIFaceType.MoveDirection;
            faceSpeedMod = 1.0f;
            target.x = 0.0f;
            target.y = 0.0f;
            target.z = 0.0f;
        }
    }

}
