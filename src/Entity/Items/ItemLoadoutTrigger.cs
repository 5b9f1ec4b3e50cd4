/*
 * Play hands a set item loadout to a target entity: a player through its own inventory, another
 * entity through an EntityInventory component if it has one; no target does nothing.
 */
using Elnevel.Players;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    public class ItemLoadoutTrigger : MonoBehaviour
    {
        [SerializeField]
        private EntityBehaviour targetEntity;

        [SerializeField]
        private ItemLoadout loadout;

        public void Play()
        {
            if (targetEntity)
            {
                if (targetEntity is PlayerEntity playerEntity)
                {
                    // The result of TryAddLoadout is ignored in both branches.
                    playerEntity.Inventory.TryAddLoadout(loadout);
                }
                else if (targetEntity.TryGetComponent<EntityInventory>(out var entityInventory))
                {
                    entityInventory.TryAddLoadout(loadout);
                }
            }
        }
    }
}
