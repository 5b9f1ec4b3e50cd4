/*
 * Config asset listing the vision-cone states in order, along with fade timing, alert colours and
 * the sound played on turn-off. `TryGetConeStateInfo` scans the states in array order and returns
 * the first one that accepts the current settings option and shares a bit with the given condition
 * flags. Array order therefore sets priority between overlapping states.
 */
using System;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.FX
{
    [CreateAssetMenu(fileName = "VisionConeFX", menuName = "Configs/FX/Vision Cone FX", order = 40)]
    public class VisionConeFXConfig : ScriptableObject
    {
        /// <summary>
        /// Colours with alpha and HDR enabled in the inspector. Only the monochrome entries are
        /// read by the properties below.
        /// </summary>
        [Serializable]
        public class AlertColors
        {
            [ColorUsage(true, true)]
            public Color monochromeColor;

            [ColorUsage(true, true)]
            public Color idleColor;

            [ColorUsage(true, true)]
            public Color cautionColor;

            [ColorUsage(true, true)]
            public Color combatColor;
        }

        [Serializable]
        public class ConeState
        {
            [SerializeField]
            [EnumMask]
            private VisionConeOptionFlags optionFlags;

            [SerializeField]
            [EnumMask]
            private VisionConeFlags conditionFlags;

            /// <summary>
            /// Defaults to both the emitter and the cone.
            /// </summary>
            [Header("Settings")]
            [SerializeField]
            [EnumMask]
            private VisionConeComponentFlags componentFlags = VisionConeComponentFlags.Emitter | VisionConeComponentFlags.Cone;

            [SerializeField]
            private float transitionTime;

            [SerializeField]
            private bool allowAnimation;

            [SerializeField]
            private float coneBrightnessSpeed = 1f;

            /// <summary>
            /// The default curve is flat at 1, so an animating state stays at full brightness until
            /// the curve is edited.
            /// </summary>
            [SerializeField]
            private AnimationCurve coneBrightnessCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);

            [SerializeField]
            [ColorUsage(true, true)]
            private Color emitterColor;

            [SerializeField]
            [ColorUsage(true, true)]
            private Color coneColor;

            public VisionConeFlags ConditionFlags => conditionFlags;
            public VisionConeComponentFlags ComponentFlags => componentFlags;

            public float TransitionTime => transitionTime;
            public bool AllowAnimation => allowAnimation;

            public Color EmitterColor => emitterColor;
            public Color ConeColor => coneColor;

            public float ConeBrightnessSpeed => coneBrightnessSpeed;
            public AnimationCurve ConeBrightnessCurve => coneBrightnessCurve;

            /// <summary>
            /// A state with no option flags never matches. An option value outside the three named
            /// cases matches any state that has at least one option flag.
            /// </summary>
            public bool HasOptionFlags(VisionConeOptions option)
            {
                if (optionFlags != VisionConeOptionFlags.None)
                {
                    bool match;

                    switch(option)
                    {
                        case VisionConeOptions.Off:
                            match = (optionFlags & VisionConeOptionFlags.Off) != 0;
                            break;
                        case VisionConeOptions.Monochrome:
                            match = (optionFlags & VisionConeOptionFlags.Monochrome) != 0;
                            break;
                        case VisionConeOptions.Color:
                            match = (optionFlags & VisionConeOptionFlags.Color) != 0;
                            break;
                        default:
                            match = true;
                            break;
                    }

                    return match;
                }

                return false;
            }

            /// <summary>
            /// True when any bit overlaps, so a state matching several conditions needs only one of
            /// them. Passing no flags never matches.
            /// </summary>
            public bool HasConditionFlags(VisionConeFlags conditionFlags)
            {
                return (this.conditionFlags & conditionFlags) != 0;
            }
        }

        [SerializeField]
        private float fadeDelay;

        [SerializeField]
        private float fadeDuration = 1f;

        [Header("Color")]

        [SerializeField]
        private AlertColors eyeColors;

        [SerializeField]
        private AlertColors coneColors;

        [Header("States")]

        [SerializeField]
        private ConeState[] states;

        [Header("Sound")]
        [SerializeField]
        private SoundAsset turnOffSound;

        public float FadeDelay => fadeDelay;
        public float FadeDuration => fadeDuration;

        public Color EmitterMonochromeColor => eyeColors.monochromeColor;
        public Color ConeMonochromeColor => coneColors.monochromeColor;

        public SoundAsset TurnOffSound => turnOffSound;

        /// <summary>
        /// On failure, returns null and leaves `stateIndex` unchanged. The index is only written,
        /// never read.
        /// </summary>
        public bool TryGetConeStateInfo(VisionConeOptions option, VisionConeFlags conditionFlags, out ConeState stateInfo, ref int stateIndex)
        {
            int count = states.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (states[i].HasOptionFlags(option) && states[i].HasConditionFlags(conditionFlags))
                    {
                        stateInfo = states[i];
                        stateIndex = i;
                        return true;
                    }
                }
            }

            stateInfo = null;
            return false;
        }
    }
}
