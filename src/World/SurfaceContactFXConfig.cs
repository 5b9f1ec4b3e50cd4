/*
 * Asset bundling the visual effect, decal prefab and sound for one kind of surface contact.
 */
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.World
{
    [CreateAssetMenu(fileName = "SurfaceFX", menuName = "Configs/Physics/SurfaceFX", order = 40)]
    public class SurfaceContactFXConfig : ScriptableObject
    {
        public VFXSystem contactFX;        
        public GameObject contactDecal;        
        public SoundAsset contactSound;
    }
}
