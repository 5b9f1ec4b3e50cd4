/*
 * Asset holding text pulse settings: an on/off flag, a cycle speed, and a minimum and a maximum
 * color.
 */
using UnityEngine;

namespace Elnevel.UI
{
    [CreateAssetMenu(fileName = "Text Animation", menuName = "Rendering/UI/Text/Text Animation")]
    public class TextAnimationConfig : ScriptableObject
    {
        [System.Serializable]
        public class PulseSettings {
            public bool enabled;
            public float cycleSpeed = 1f;
            public Color colorMin = Color.black;
            public Color colorMax = Color.white;
        }

        public PulseSettings pulse;
    }
}
