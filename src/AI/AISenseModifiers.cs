/*
 * Stores values that adjust an AI's senses: sight cone angles and ranges, acuity, memory,
 * lighting, motion, exposure and sound. A set is built from a single number, from explicit sight
 * values, or from an AISenseModifierConfig, and the * operator stacks a config onto an existing
 * set. Clear sets every float to 1 and soundType to 0, so the floats start out as neutral factors
 * for later multiplication.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
    public struct AISenseModifiers
    {
        public bool constrainY;
        public AISightConeTypes coneTypes;
        public float angleXZ;
        public float angleY;
        public float rangeXZ;
        public float rangeY;
        public float acuity;
        public float memory;
        public float lighting;
        public float motion;
        public float exposure;
        public int soundType;
        public float soundRange;

        /// <summary>
        /// Puts value into every float field and rounds it to the nearest integer for soundType, so
        /// new AISenseModifiers(1f) gives all floats 1 and soundType 1. coneTypes starts with no
        /// flags.
        /// </summary>
        public AISenseModifiers(float value)
        {
            this.constrainY = false;
            this.coneTypes = 0;
            this.angleXZ = value;
            this.angleY = value;
            this.rangeXZ = value;
            this.rangeY = value;
            this.acuity = value;
            this.memory = value;
            this.lighting = value;
            this.motion = value;
            this.exposure = value;
            this.soundType = Mathf.RoundToInt(value);
            this.soundRange = value;
        }

        /// <summary>
        /// Sets only the sight and memory values. lighting, motion, exposure and soundRange default
        /// to 1, and soundType and coneTypes default to 0.
        /// </summary>
        public AISenseModifiers(bool constrainY, float angleXZ, float angleY, float rangeXZ, float rangeY, float acquity, float memory)
        {
            this.constrainY = constrainY;
            this.angleXZ = angleXZ;
            this.angleY = angleY;
            this.rangeXZ = rangeXZ;
            this.rangeY = rangeY;
            this.acuity = acquity;
            this.memory = memory;
            this.coneTypes = 0;
            this.lighting = 1.0f;
            this.motion = 1.0f;
            this.exposure = 1.0f;
            this.soundType = 0;
            this.soundRange = 1.0f;
        }

        public AISenseModifiers(AISenseModifierConfig config)
        {
            this.constrainY = config.ConstrainY;
            this.coneTypes = config.ConeTypes;
            this.angleXZ = config.AngleXZ;
            this.angleY = config.AngleY;
            this.rangeXZ = config.RangeXZ;
            this.rangeY = config.RangeY;
            this.acuity = config.Acuity;
            this.memory = config.Memory;
            this.lighting = config.Lighting;
            this.motion = config.Motion;
            this.exposure = config.Exposure;
            this.soundType = config.SoundType;
            this.soundRange = config.SoundRange;
        }

        /// <summary>
        /// Combines the two field by field. The config replaces constrainY, coneTypes keeps only
        /// the flags set in both, soundType is summed and every other float is multiplied; for
        /// example, rangeXZ 10 times a config RangeXZ of 0.5 gives 5. The struct argument is a
        /// copy, so the caller sees the change only through the returned value.
        /// </summary>
        public static AISenseModifiers operator *(AISenseModifiers modifier, AISenseModifierConfig config)
        {
            modifier.constrainY = config.ConstrainY;
            modifier.coneTypes &= config.ConeTypes;
            modifier.angleXZ *= config.AngleXZ;
            modifier.angleY *= config.AngleY;
            modifier.rangeXZ *= config.RangeXZ;
            modifier.rangeY *= config.RangeY;
            modifier.acuity *= config.Acuity;
            modifier.memory *= config.Memory;
            modifier.lighting *= config.Lighting;
            modifier.motion *= config.Motion;
            modifier.exposure *= config.Exposure;
            modifier.soundType += config.SoundType;
            modifier.soundRange *= config.SoundRange;
            return modifier;
        }

        /// <summary>
        /// Lists only the six sight and memory values.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Angle XZ: '{0}', Angle Y: '{1}', Range XZ: '{2}', Range Y: '{3}', Acquity: '{4}', Memory: '{5}'.", angleXZ, angleY, rangeXZ, rangeY, acuity, memory);
        }

        public void Clear()
        {
            constrainY = false;
            coneTypes = 0;
            angleXZ = 1.0f;
            angleY = 1.0f;
            rangeXZ = 1.0f;
            rangeY = 1.0f;
            acuity = 1.0f;
            memory = 1.0f;
            lighting = 1.0f;
            motion = 1.0f;
            exposure = 1.0f;
            soundType = 0;
            soundRange = 1.0f;
        }
    }
}
