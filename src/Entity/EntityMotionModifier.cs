/*
 * Motion tuning types. EntityMotionModifier is an inspector-set rule with conditions (physics bone
 * and track flags, motion flags, crouch, wading) and factors for speed, acceleration, jump height
 * and air control. EntityMotionModifierData folds several modifiers into one set of values through
 * a MathHelper compare and arithmetic operation per field. EntityMotionSoundModifier combines
 * sound modifiers by multiplying volume and range and adding the type. Both structs reset to
 * neutral values: 1 for the factors and 0 for the type.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class EntityMotionModifier
    {
        [SerializeField] private string modifierId;
        [Header("Conditions")]
        [SerializeField] private EntityBoneConfig physicsBone;
        [SerializeField, EnumMask] private PhysicsTrackFlags physicsTrackFlags;
        [SerializeField, EnumMask] private EntityMotionFlags motionFlags;
        [SerializeField] private bool isCrouched;
        [SerializeField] private bool wadingInWater;

        [Header("Modifiers")]
        [SerializeField] private float speed = 1f;
        [SerializeField] private float acceleration = 1f;
        [SerializeField] private float jumpHeight = 1f;
        [SerializeField] private Vector2 airControl = new Vector2(1f, 1f);
        
        public bool IsCrouched => isCrouched;
        public bool IsWadingInWater => wadingInWater;
        public float SpeedModifier => speed;
        public float AccelerationModifier => acceleration;
        public float JumpHeightModifier => jumpHeight;
        public string ModifierId => modifierId;
        public Vector2 AirControlModifier => airControl;
        public EntityMotionFlags MotionFlags => motionFlags;
        
        public EntityBoneConfig PhysicsBone => physicsBone;
        public PhysicsTrackFlags PhysicsTrackFlags => physicsTrackFlags;
        
        /// <summary>
        /// True when a flag set on this modifier is also true in the given state. A modifier with
        /// neither flag set never matches here. Bone, track and motion flags are not checked by
        /// this method.
        /// </summary>
        public bool HasMetCondition(bool isCrouched, bool wadingInWater)
        {
            if (this.isCrouched && isCrouched == true) return true;
            if (this.wadingInWater && wadingInWater == true) return true;
            return false;
        }
    }
    
    public struct EntityMotionModifierData
    {
        public float speed;
        public float acceleration;
        public float jumpHeight;
        public Vector2 airControl;

        /// <summary>
        /// Fills every field with one value, so new EntityMotionModifierData(1f) equals the Reset
        /// state.
        /// </summary>
        public EntityMotionModifierData(float value)
        {
            speed = value;
            acceleration = value;
            jumpHeight = value;
            airControl = new Vector2(value, value);
        }

        /// <summary>
        /// Passes GreaterThan with Equal to the shared per-field operation. ApplyModifierMax
        /// differs only in using LesserThan.
        /// </summary>
        public void ApplyModifierMin(EntityMotionModifier modifier)
        {
            ApplyModifierOperation(modifier, MathCompareOperation.GreaterThan, MathArithmeticOperation.Equal);
        }
        
        public void ApplyModifierMax(EntityMotionModifier modifier)
        {
            ApplyModifierOperation(modifier, MathCompareOperation.LesserThan, MathArithmeticOperation.Equal);
        }

        /// <summary>
        /// Runs the same compare and arithmetic on all five values, with air control's x and y
        /// handled separately.
        /// </summary>
        private void ApplyModifierOperation(EntityMotionModifier modifier, MathCompareOperation compare, MathArithmeticOperation arithmetic)
        {
            speed = MathHelper.TryApplyFloatOperation(speed, modifier.SpeedModifier, compare, arithmetic);
            acceleration = MathHelper.TryApplyFloatOperation(acceleration, modifier.AccelerationModifier, compare, arithmetic);
            jumpHeight = MathHelper.TryApplyFloatOperation(jumpHeight, modifier.JumpHeightModifier, compare, arithmetic);
            airControl.x = MathHelper.TryApplyFloatOperation(airControl.x, modifier.AirControlModifier.x, compare, arithmetic);
            airControl.y = MathHelper.TryApplyFloatOperation(airControl.y, modifier.AirControlModifier.y, compare, arithmetic);
        }

        public void Reset()
        {
            speed = 1f;
            acceleration = 1f;
            jumpHeight = 1f;
            airControl = new Vector2(1f, 1f);
        }
    }
    
    [Serializable]
    public struct EntityMotionSoundModifier
    {
        /// <summary>
        /// Combined by multiplying in Apply, so 1 is neutral.
        /// </summary>
        [SerializeField] private float soundVolume;
        [SerializeField] private float soundRange;
        /// <summary>
        /// Combined by adding in Apply, so 0 is neutral.
        /// </summary>
        [SerializeField] private int soundType;
        
        /// <summary>
        /// Volume and range share one starting value, and the type gets its own.
        /// </summary>
        public EntityMotionSoundModifier(float value, int typeMod)
        {
            soundVolume = value;
            soundRange = value;
            soundType = typeMod;
        }
        
        public float SoundVolume { get => soundVolume; set => soundVolume = value; }
        public float SoundRange { get => soundRange; set => soundRange = value; }
        public int SoundType { get => soundType; set => soundType = value; }

        /// <summary>
        /// Factors multiply and the type adds. For example, volume 0.5 applied with 0.5 gives 0.25,
        /// and type 1 applied with type 2 gives 3. Applying a Reset value (1, 1, 0) changes
        /// nothing.
        /// </summary>
        public void Apply(EntityMotionSoundModifier modifier)
        {
            soundVolume = soundVolume * modifier.SoundVolume;
            soundRange = soundRange * modifier.SoundRange;
            soundType = soundType + modifier.SoundType;
        }

        /// <summary>
        /// Reset gives the identity value for Apply.
        /// </summary>
        public void Reset()
        {
            soundVolume = 1f;
            soundRange = 1f;
            soundType = 0;
        }
    }
}
