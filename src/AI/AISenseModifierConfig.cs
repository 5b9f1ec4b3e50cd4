/*
 * Asset holding one set of sense modifiers. ApplySenseModifier folds it into an existing
 * AISenseModifiers value and returns the result. Cone types are OR-ed in, constrainY is
 * overwritten and the sound type is added. Every other factor multiplies, so the defaults of 1
 * leave a value unchanged. GetSenseModifier instead builds a new value from this config alone.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISenseModifier", menuName = "AI/Sense/Sense Modifier")]
    public class AISenseModifierConfig : ScriptableObject
    {
        [SerializeField][EnumMask]
        AISensoryTypeFlags sensoryBlockFlags;
        [SerializeField]
        private bool constrainY;
        [SerializeField][EnumMask]
        AISightConeTypes coneTypes;
        [SerializeField]
        AIAlertLevel coneAlertLevelMin;
        [SerializeField]
        AIAlertLevel coneAlertLevelMax = AIAlertLevel.High;
        [SerializeField]
        float angleXZ = 1.0f;
        [SerializeField]
        float angleY = 1.0f;
        [SerializeField]
        float rangeXZ = 1.0f;
        [SerializeField]
        float rangeY = 1.0f;
        [SerializeField]
        float acuity = 1.0f;
        [SerializeField]
        float memory = 1.0f;
        [Header("Visibility")]
        [SerializeField]
        float lighting = 1.0f;
        [SerializeField]
        float exposure = 1.0f;
        [SerializeField]
        float motion = 1.0f;
        [SerializeField]
        float soundRange = 1.0f;
        /// <summary>
        /// soundType is added rather than multiplied in ApplySenseModifier, so its neutral value is
        /// 0.
        /// </summary>
        [Header("Sound")]
        [SerializeField]
        int soundType;

        public AISensoryTypeFlags SensoryBlockFlags => sensoryBlockFlags;
        public bool ConstrainY => constrainY;
        public AISightConeTypes ConeTypes => coneTypes;
        public AIAlertLevel ConeAlertLevelMin => coneAlertLevelMin;
        public AIAlertLevel ConeAlertLevelMax => coneAlertLevelMax;
        public float AngleXZ => angleXZ;
        public float AngleY => angleY;
        public float RangeXZ => rangeXZ;
        public float RangeY => rangeY;
        public float Acuity => acuity;
        public float Memory => memory;
        public float Lighting => lighting;
        public float Motion => motion;
        public float Exposure => exposure;
        public int SoundType => soundType;
        public float SoundRange => soundRange;

        public AISenseModifiers ApplySenseModifier(AISenseModifiers modifiers)
        {
            modifiers.coneTypes |= coneTypes;
            // constrainY replaces the incoming value, so the last modifier applied decides it.
            modifiers.constrainY = constrainY;
            // Multipliers stack; for example, two modifiers with rangeXZ 0.5 turn a base of 1 into
            // 0.25.
            modifiers.angleXZ *= angleXZ;
            modifiers.angleY *= angleY;
            modifiers.rangeXZ *= rangeXZ;
            modifiers.rangeY *= rangeY;
            modifiers.acuity *= acuity;
            modifiers.memory *= memory;
            modifiers.lighting *= lighting;
            modifiers.exposure *= exposure;
            modifiers.motion *= motion;
            modifiers.soundType += soundType;
            modifiers.soundRange *= soundRange;

            return modifiers;
        }

        public AISenseModifiers GetSenseModifier()
        {
            // Builds the value through the AISenseModifiers constructor, passing this config.
            return new AISenseModifiers(this);
        }

        public override string ToString()
        {
            // Lists only the angle, range, acuity and memory factors.
            return string.Format("Angle XZ: '{0}', Angle Y: '{1}', Range XZ: '{2}', Range Y: '{3}', Acquity: '{4}', Memory: '{5}'.", angleXZ, angleY, rangeXZ, rangeY, acuity, memory);
        }
    }
}
