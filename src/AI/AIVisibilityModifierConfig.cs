/*
 * Asset holding three visibility multipliers, for light, motion and exposure, each defaulting to
 * 1.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIVisibilityModifiers", menuName = "Entity/AI/Sense/Visibility Modifiers")]
    public class AIVisibilityModifierConfig : ScriptableObject
    {
        [SerializeField] float light = 1.0f;
        [SerializeField] float motion = 1.0f;
        [SerializeField] float exposure = 1.0f;

        public float LightModifier => light;
        public float MotionModifier => motion;
        public float ExposureModifier => exposure;
    }
}
