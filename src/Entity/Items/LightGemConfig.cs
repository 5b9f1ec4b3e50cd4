/*
 * Asset that sets how a light gem looks at each brightness: base, emissive and flare colours,
 * light intensity range, flare size, position offsets and transition speed. Brightness runs
 * through a curve and then picks a value between each min and max pair.
 */
using UnityEngine;

namespace Elnevel.Entity.Items
{
    [CreateAssetMenu(fileName = "LightGem", menuName = "Configs/Light Gem", order = 40)]
    public class LightGemConfig : ScriptableObject
    {
        public Color baseColorMin = Color.gray;
        public Color baseColorMax = Color.white;
        public Color emissiveColorMin = Color.black;
        public Color emissiveColorMax = Color.white;
        /// <summary>
        /// The default curve is linear from (0,0) to (1,1), so brightness passes through unchanged.
        /// </summary>
        public AnimationCurve brightnessCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
        [SerializeField] private Vector3 lightPositionOffset;
        public float lightIntensityMin;
        public float lightIntensityMax = 2;
        /// <summary>
        /// Multiplier on the countdown of a brightness change, so at 8 the change takes about one
        /// eighth of a second.
        /// </summary>
        public float transitionSpeed = 8f;

        [Header("Flare")]
        [SerializeField] private Vector3 flarePositionOffset;
        [SerializeField] private AnimationCurve flareCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
        [SerializeField] private float flareScaleSizeMin = 0.2f;
        [SerializeField] private float flareScaleSizeMax = 1f;
        [SerializeField] private Color flareColorMin = Color.black;
        [SerializeField] private Color flareColorMax = Color.white;

        /// <summary>
        /// The offsets are private serialized fields with read-only access, so other code cannot
        /// change them.
        /// </summary>
        public Vector3 LightPositionOffset => lightPositionOffset;
        public Vector3 FlarePositionOffset => flarePositionOffset;

        /// <summary>
        /// The flare curve shapes the lerp. With the linear default, t = 0.5 gives 0.2 + (1 - 0.2)
        /// * 0.5 = 0.6.
        /// </summary>
        public float GetFlareScaleSize(float t)
        {
            return Mathf.Lerp(flareScaleSizeMin, flareScaleSizeMax, flareCurve.Evaluate(t));
        }

        /// <summary>
        /// Uses the same flare curve as the scale, so the flare's size and colour change together.
        /// </summary>
        public Color GetFlareColor(float t)
        {
            return Color.Lerp(flareColorMin, flareColorMax, flareCurve.Evaluate(t));
        }
    }
}
