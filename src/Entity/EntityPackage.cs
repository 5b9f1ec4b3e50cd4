/*
 * Asset bundling entity configs. RetrieveAssets hands out the asset's own array, not a copy, and
 * returns its length.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "EntityPackage", menuName = "Entity/Data/Package")]
    public class EntityPackage : ScriptableObject
    {
        [SerializeField] private EntityConfig[] assets;
        
        public int RetrieveAssets(out EntityConfig[] assets)
        {
            assets = this.assets;
            return assets.Length;
        }
    }
}
