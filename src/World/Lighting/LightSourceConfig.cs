/*
 * Asset describing a light source's douse effect and sound, its on and off sounds, its light
 * colour, and colour settings for emissive, flare and shaft visuals.
 */
using Elnevel.Entity;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.World.Lighting
{
    [CreateAssetMenu(fileName = "Light", menuName = "Rendering/Light/Light")]
    public class LightSourceConfig : EntityConfig
    {
        [HeaderAttribute("Douse")] public VFXSystem douseFX;

        public Vector3 douseOffset;
        public SoundAsset douseSFX;
        [HeaderAttribute("Sound")]
        [SerializeField] private SoundAsset turnOnSound;
        [SerializeField] private SoundAsset turnOffSound;
        
        [SerializeField] private Color lightColor = Color.white;
        
        [HeaderAttribute("FX")]
        public ColorSettings emissiveSettings = new ColorSettings();
        public ColorSettings flareSettings = new ColorSettings();
        public ColorSettings shaftSettings = new ColorSettings();

        public Color LightColor => lightColor;
        /// <summary>
        /// The HDR colour is scaled by brightness across all four channels, so white at brightness
        /// 2 gives (2,2,2,2).
        /// </summary>
        public Color EmissiveColor => (emissiveSettings.color * emissiveSettings.brightness);
        public SoundAsset TurnOnSound => turnOnSound;
        public SoundAsset TurnOffSound => turnOffSound;
        
        [System.Serializable]
        public class ColorSettings
        {
            
            public bool applyColor;
            public bool useLightColor;
            public float brightness = 1;
            /// <summary>
            /// Hides alpha and allows HDR values above 1 in the colour picker.
            /// </summary>
            [ColorUsage(false, true)]
            public Color color = Color.white;
        }
    }
}
