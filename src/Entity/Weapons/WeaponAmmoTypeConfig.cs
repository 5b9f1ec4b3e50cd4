/*
 * Holds the data a weapon needs for one kind of cartridge: the inventory item for a live round and
 * for its spent casing, the projectile it fires, and the material, colours and renderer group used
 * to show it on the model. TryGetItemType maps a chamber state to the item that state would give
 * back.
 */
using Elnevel.Entity.Items;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "AmmoType", menuName = "Entity/Weapon/Ammo Type")]
    public class WeaponAmmoTypeConfig : ScriptableObject
    {
	    [SerializeField]
	    private InventoryItemConfig itemType;
	    [SerializeField]
	    private InventoryItemConfig casingItemType;
	    [SerializeField]
	    private ProjectileConfig projectileType;
        
	    [Header( "FX" )]
	    [SerializeField]
	    private Material modelMaterial;
	    [ColorUsage( true, true )]
	    [SerializeField]
	    private Color modelEmissiveColor;
	    [SerializeField]
	    private Color modelLightColor;
	    [Header( "Mesh" )]
	    [SerializeField]
	    private int rendererGroupIndex;
	    
	    public InventoryItemConfig ItemType => itemType;
	    public InventoryItemConfig CasingItemType => casingItemType;
	    public ProjectileConfig ProjectileType => projectileType;
	    public Material ModelMaterial => modelMaterial;
	    public Color ModelEmissiveColor => modelEmissiveColor;
	    public Color ModelLightColor => modelLightColor;
	    public int RendererGroupIndex => rendererGroupIndex;

	    /// <summary>
	    /// Hidden and Empty give no item, Casing gives the casing item, and Loaded or any other
	    /// value gives the live-round item. The result is also false when the chosen config is
	    /// unassigned, e.g. Casing with no casingItemType set.
	    /// </summary>
	    public bool TryGetItemType( WeaponChamberStates chamberState, out InventoryItemConfig itemType )
	    {
		    itemType = chamberState switch
		    {
			    WeaponChamberStates.Hidden => null,
			    WeaponChamberStates.Empty => null,
			    WeaponChamberStates.Casing => casingItemType,
			    WeaponChamberStates.Loaded => this.itemType,
			    _ => this.itemType
		    };
		    return itemType != null;
	    }
    }
}
