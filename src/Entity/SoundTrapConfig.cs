/*
 * Asset holding the ordered list of SurfaceContactOverride entries that SoundTrap searches, read
 * through a count and an indexed getter.
 */
using Elnevel.Sound;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "SoundTrap", menuName = "Entity/Sound/Sound Trap", order = 0)]
    public class SoundTrapConfig : EntityConfig
    {
        public int ContactOverrideCount => contactOverrides.Length;

        /// <summary>
        /// The index must be from 0 to ContactOverrideCount minus 1; otherwise array indexing
        /// throws IndexOutOfRangeException.
        /// </summary>
        public SurfaceContactOverride GetProperty(int index) => contactOverrides[index];

        [Header("Sound Trap")]
        [SerializeField]
        private SurfaceContactOverride[] contactOverrides;
    }
}
