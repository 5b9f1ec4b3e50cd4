/*
 * Base for entities with optional mobility, combat, equipment, inventory and beast-form
 * components. GetComponentFlags extends the base flags: each component found on the GameObject is
 * stored in its protected field, which subclasses such as AIEntity read through their own typed
 * properties, and is registered under its flag.
 */
namespace Elnevel.Entity {
    using Elnevel.Saving;
    using UnityEngine;

    public class ActorEntity : EntityBehaviour {
        protected EntityMobility mobility;
        protected EntityCombat combat;
        protected EntityEquipment equipment;
        protected EntityInventory inventory;
        protected EntityBeastForm beastForm;

        public EntityMobility Mobility { get { return mobility; } private set { mobility = value; } }
        public EntityEquipment Equipment { get { return equipment; } private set { equipment = value; } }
        public EntityInventory Inventory { get { return inventory; } private set { inventory = value; } }
        public EntityBeastForm BeastForm { get { return beastForm; } private set { beastForm = value; } }

        /// <summary>
        /// Replaces the componentFlags field with the base result before adding to it; an absent
        /// component leaves its field null and its flag unset.
        /// </summary>
        protected override EntityComponentFlags GetComponentFlags() {
            componentFlags = base.GetComponentFlags();
            
            if (TryGetComponent(out mobility)) {
                RegisterComponentFlag(mobility, EntityComponentFlags.Mobility);
            }

            if (TryGetComponent(out combat)) {
                RegisterComponentFlag(combat, EntityComponentFlags.Combat);
            }

            if (TryGetComponent(out equipment)) {
                RegisterComponentFlag(equipment, EntityComponentFlags.Equipment);
            }

            if (TryGetComponent(out inventory)) {
                RegisterComponentFlag(inventory, EntityComponentFlags.Inventory);
            }

            if (TryGetComponent(out beastForm)) {
                RegisterComponentFlag(beastForm, EntityComponentFlags.BeastForm);
            }

            return componentFlags;
        }
    }
}
