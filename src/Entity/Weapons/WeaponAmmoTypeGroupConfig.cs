/*
 * Groups the ammo types one weapon accepts and answers lookups by inventory item, by item config
 * or by position. Array order matters: an ammo type's index is its position, and both
 * GetAmmoTypeIndex and the index-based TryGetAmmoType rely on it.
 */
using Elnevel.Entity.Items;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "AmmoTypeGroup", menuName = "Entity/Weapon/Ammo Type Group")]
    public class WeaponAmmoTypeGroupConfig : ScriptableObject
    {
	    [SerializeField]
	    private WeaponAmmoTypeConfig[] ammoTypes;
        
	    public int Count => ammoTypes.Length;

	    public bool HasAmmoType( InventoryItem item )
	    {
		    return HasAmmoType( item.ItemType );
	    }

	    /// <summary>
	    /// Returns true on the first entry whose item config IsTypeOrVariant of the given config.
	    /// An empty group returns false.
	    /// </summary>
	    public bool HasAmmoType( InventoryItemConfig itemType )
	    {
		    if( Count > 0 )
		    {
			    for( int i = 0; i < Count; i++ )
			    {
				    if( ammoTypes[i].ItemType.IsTypeOrVariant( itemType ) )
				    {
					    return true;
				    }
			    }
		    }
		    return false;
	    }

	    public bool TryGetAmmoType( int ammoTypeIndex, out WeaponAmmoTypeConfig ammoType )
	    {
		    if( Count > 0 && ammoTypeIndex >= 0 && ammoTypeIndex < Count )
		    {
			    ammoType = ammoTypes[ammoTypeIndex];
			    return true;
		    }
		    ammoType = null;
		    return false;
	    }

		/// <summary>
		/// Skips entries with no item config. It then matches on the same config or on one
		/// IsVariant accepts, and returns the first match in array order.
		/// </summary>
		public bool TryGetAmmoType( InventoryItemConfig itemType, out WeaponAmmoTypeConfig ammoType )
	    {
		    if( Count > 0 )
		    {
			    for( int i = 0; i <  Count; i++ )
			    {
				    if( ammoTypes[i].ItemType )
				    {
					    if( ammoTypes[i].ItemType == itemType || ammoTypes[i].ItemType.IsVariant( itemType ) )
					    {
						    ammoType = ammoTypes[i];
						    return true;
					    }
				    }
			    }
		    }
		    ammoType = null;
		    return false;
	    }

	    public int GetAmmoTypeIndex( WeaponAmmoTypeConfig ammoType )
	    {
		    if( Count > 0 )
		    {
			    for( int i = 0; i < Count; i++ )
			    {
				    if( ammoTypes[i] == ammoType )
				    {
					    return i;
				    }
			    }
		    }
		    // An ammo type that is not found returns 0, the same index as the first entry.
		    return 0;
	    }
    }
}
