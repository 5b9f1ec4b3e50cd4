/*
 * Asset of water tuning values: entry force, buoyancy on/off and its frequency, magnitude and
 * depth, drag, gravity modifier, upright settings, and entry/exit sounds and effect, all held in
 * public fields.
 */
using UnityEngine;
using Elnevel.Sound;
using Elnevel.VFX;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "Water Physics", menuName = "Entity/Components/Water Physics")]
    public class WaterPhysicsConfig : ScriptableObject
    {
        public float waterEntryForce;
        public bool buoyant;
        public SoundAsset enterWaterSound;
        public SoundAsset exitWaterSound;
        public VFXSystem waterEnterFX;
        /// <summary>
        /// Field initializers only set defaults for newly created assets.
        /// </summary>
        public float drag = 15f;
        public float gravityMod = 1f;
        public float buoyancyFrequency = 2f;
        public float buoyancyMagnitude = 8f;
        public float buoyancyDepth = 0.5f;
        public bool stayUpright = true;
        public float uprightSpeed = 0.25f;
    }
}
