/*
 * Asset for what a weapon does to a target it hits: damage, an entity effect and a physics force,
 * plus a surface contact FX table and a cap on contact sounds. Only the FX table and the sound cap
 * have public accessors here.
 */
using Elnevel.Entity.Effects;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "WeaponTarget", menuName = "Entity/Weapon/Effects/Target")]
    public class WeaponTargetConfig : ScriptableObject
    {
	    [SerializeField]
	    private DamageConfig damage;
	    [SerializeField]
	    private EntityEffect effect;
	    [SerializeField]
	    private PhysicsForceConfig physics;
        
	    [Header( "FX" )]
	    [SerializeField]
	    private SurfaceContactFXTable contactTable;
        [SerializeField]
	    private int contactSoundCountMax = 1;
		
	    public int ContactSoundCountMax => contactSoundCountMax;
	    public SurfaceContactFXTable ContactTable => contactTable;
    }
}
