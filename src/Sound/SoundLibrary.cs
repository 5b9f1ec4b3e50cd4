/*
 * Asset listing SoundAssets, which LoadAssets turns into a lookup by AssetId.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Sound;

namespace Elnevel.Sound
{
    [CreateAssetMenu(fileName = "SoundLibrary", menuName = "Sound/Library")]
    public class SoundLibrary : ScriptableObject
    {
        [SerializeField]
        private SoundAsset[] assets;
        /// <summary>
        /// Builds a new dictionary on each call, skipping null entries and entries with an empty
        /// id; when two assets share an id, the later one in the array overwrites the earlier.
        /// </summary>
        public Dictionary<string, SoundAsset> LoadAssets()
        {
            var assetsDict = new Dictionary<string, SoundAsset>();
            if (assets.Length > 0)
            {
                foreach (var asset in assets)
                {
                    if (asset != null && asset.AssetId != string.Empty)
                    {
                        assetsDict[asset.AssetId] = asset;
                    }
                }
            }
            return assetsDict;
        }
    }
}
