using UnityEngine;
using Elnevel.Entity.Weapons;

namespace Elnevel.AI.Weapons
{
    [CreateAssetMenu(fileName = "AIWeapon", menuName = "Entity/Weapon/Weapon (AI)")]
    public class AIWeaponConfig : WeaponConfig
    {
        [Header("AI Animations")]
        [SerializeField]
        private bool animEventControlled = false;
        /// <summary>
        /// When false, draw and holster timing runs on animation time rather than on events.
        /// </summary>
        public bool AnimEventControlled => animEventControlled; // Whether the controller is driven by an animation event driver
                                                                // Otherwise, use an animation time driver

        // More specific anim properties
        [SerializeField]
        private AIAnimationPlayProperty[] drawAnimProperties = new AIAnimationPlayProperty[0];
        public AIAnimationPlayProperty[] DrawAnimProperties => drawAnimProperties;

        [SerializeField]
        private AIAnimationPlayProperty[] holsterAnimProperties = new AIAnimationPlayProperty[0];
        public AIAnimationPlayProperty[] HolsterAnimProperties => holsterAnimProperties;
    }
}
