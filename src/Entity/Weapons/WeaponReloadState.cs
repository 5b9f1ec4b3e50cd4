/*
 * Reload state asset that adds feed data to a basic weapon state: rounds inserted per feed,
 * minimum and maximum cycle counts, the cartridge indexes fed, and insert and feed sounds.
 * WeaponReloadSequence reads AmmoFeedCount from its feed state.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "WeaponReloadState", menuName = "Entity/Weapon/States/Reload")]
    public class WeaponReloadState : WeaponState
    {
	    [Header( "Reload" )]
	    [SerializeField]
	    private int ammoFeedCount = 1;

	    [SerializeField]
	    private int ammoCycleMin = 1;
	    [SerializeField]
	    private int ammoCycleMax = 1;
	    [SerializeField]
	    private int[] feedCartridgeIndexes;
	    
	    [SerializeField]
	    private SoundAsset insertSound;
	    [SerializeField]
	    private SoundAsset feedSound;
        
		public int AmmoFeedCount => ammoFeedCount;
		public int AmmoCycleMin => ammoCycleMin;
		public int AmmoCycleMax => ammoCycleMax;
	    public int[] FeedCartridgeIndexes => feedCartridgeIndexes;
	    public SoundAsset InsertSound => insertSound;
	    public SoundAsset FeedSound => feedSound;
    }
    
}
