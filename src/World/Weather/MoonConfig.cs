/*
 * An asset holding the colours that MoonRenderer applies to the moon's layers: surface, inner
 * glow, outer glow and clouds. Each layer has a base colour and an emission colour, and one more
 * colour is set for the light source. The values can only be read through read-only properties.
 */
using UnityEngine;

namespace Elnevel.World.Weather
{
    [CreateAssetMenu(fileName = "Moon", menuName = "Weather/Sky/Moon Config")]
    public class MoonConfig : ScriptableObject
    {
        [SerializeField]
        private Color surfaceColor = Color.white;
        /// <summary>
        /// ColorUsage(true, true) shows the alpha channel and an HDR picker, so emission
        /// intensities can go above 1.
        /// </summary>
        [SerializeField]
        [ColorUsage(true, true)]
        private Color surfaceEmissionColor = Color.black;
        [SerializeField]
        private Color innerGlowColor = Color.white;
        [SerializeField]
        [ColorUsage(true, true)]
        private Color innerGlowEmissionColor = Color.white;
        [SerializeField]
        private Color outerGlowColor = Color.white;
        [SerializeField]
        [ColorUsage(true, true)]
        private Color outerGlowEmissionColor = Color.white;
        [SerializeField]
        private Color cloudColor = Color.white;
        [SerializeField]
        [ColorUsage(true, true)]
        private Color cloudEmissionColor = Color.white;
        /// <summary>
        /// This is the only colour without an emission partner; it goes to the light source, not to
        /// a renderer.
        /// </summary>
        [SerializeField]
        private Color lightSourceColor = Color.white;

        public Color SurfaceColor { get { return surfaceColor; } }
        public Color SurfaceEmissionColor { get { return surfaceEmissionColor; } }
        public Color InnerGlowColor { get { return innerGlowColor; } }
        public Color InnerGlowEmissionColor { get { return innerGlowEmissionColor; } }
        public Color OuterGlowColor { get { return outerGlowColor; } }
        public Color OuterGlowEmissionColor { get { return outerGlowEmissionColor; } }
        public Color CloudColor { get { return cloudColor; } }
        public Color CloudEmissionColor { get { return cloudEmissionColor; } }
        public Color LightSourceColor { get { return lightSourceColor; } }
    }
}
