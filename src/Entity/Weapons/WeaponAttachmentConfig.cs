/*
 * Asset for a weapon attachment entity that adds a hand grip type, read through GripModifier, to
 * the base entity config.
 */
using Elnevel.Entity.Actors;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "WeaponAttachment", menuName = "Entity/Weapon/Attachment")]
    public class WeaponAttachmentConfig : EntityConfig
    {
        [Header( "Attachment" )]
        [SerializeField]
        private HandGripTypes gripModifier;
        
	    public HandGripTypes GripModifier => gripModifier;
        
    }
}
