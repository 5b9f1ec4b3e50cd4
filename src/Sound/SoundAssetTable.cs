/*
 * Asset holding SoundAssets that callers address by index.
 */
using UnityEngine;

namespace Elnevel.Sound
{
    [CreateAssetMenu(fileName = "SoundAssetTable", menuName = "Sounds/Sound Asset Table", order = 1)]
    public class SoundAssetTable : ScriptableObject
    {
        [SerializeField]
        private SoundAsset[] assets;


        /// <summary>
        /// Returns false both for an index outside the array and for an empty slot, so true always
        /// means a non-null asset.
        /// </summary>
        public bool TryGetAsset(int index, out SoundAsset asset)
        {
            if (assets.Length > 0 && index >= 0 && index < assets.Length)
            {
                asset = assets[index];
                return asset != null;
            }

            asset = null;
            return false;
        }
    }
}
