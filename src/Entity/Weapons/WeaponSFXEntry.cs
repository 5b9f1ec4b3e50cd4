/*
 * Serializable pairing of a sound asset with the channel index it plays on.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [System.Serializable]
    public class WeaponSFXEntry
    {
        public SoundAsset sound;
        public int soundChannel;
    }
    
}
