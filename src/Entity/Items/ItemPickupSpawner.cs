/*
 * Sets up item pickups right after the base spawner creates them. When the spawned entity is an
 * ItemPickup, it applies the serialized loaded type, stack and loaded quantities, key id and
 * attached effect. Quantities are written through the pickup's item link when one can be obtained
 * or created, and stored as start values otherwise.
 */
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    public class ItemPickupSpawner : EntitySpawn
    {
        [SerializeField] private int spawnStackQuantity;
        [SerializeField] private InventoryItemConfig spawnLoadedType;
        [SerializeField] private int spawnLoadedQuantity;
        [SerializeField] private string spawnKeyId;
        [SerializeField] private EntityModelFX attachFX;
        /// <summary>
        /// When true, the loaded type and both quantities are left as the spawned pickup already
        /// has them.
        /// </summary>
        [SerializeField] private bool loadedQuantitySkipped;

        public int SpawnStackQuantity
        {
            get => spawnStackQuantity;
            set => spawnStackQuantity = value;
        }

        public int SpawnLoadedQuantity
        {
            get => spawnLoadedQuantity;
            set => spawnLoadedQuantity = value;
        }

        public InventoryItemConfig SpawnLoadedType
        {
            get => spawnLoadedType;
            set => spawnLoadedType = value;
        }

        protected override void OnPostSpawnInstance(EntityBehaviour instance)
        {
            if (instance is ItemPickup itemPickup)
            {
                if (!loadedQuantitySkipped)
                {
                    if (spawnLoadedType)
                    {
                        itemPickup.SetLoadedType(spawnLoadedType);
                    }
                    
                    // A stack quantity of zero or less becomes 1, so 0 or -3 both spawn a stack of
                    // one. The loaded quantity is passed on unchanged.
                    int stackQuantity = spawnStackQuantity > 0 ? spawnStackQuantity : 1;

                    if (itemPickup.TryGetOrCreateItemLink(out _))
                    {
                        itemPickup.SetQuantity(stackQuantity);
                        itemPickup.SetLoadedCount(spawnLoadedQuantity);
                    }
                    else
                    {
                        // Without an item link, both values go in as start quantities instead of
                        // being set directly.
                        itemPickup.SetStartQuantity(stackQuantity, spawnLoadedQuantity);
                    }
                }

                if (!string.IsNullOrEmpty(spawnKeyId))
                {
                    itemPickup.SetKeyId(spawnKeyId);
                }

                // The effect is created only when an effect system is assigned, using the
                // attachment's position and rotation offsets.
                if (attachFX.FXSystem)
                {
                    itemPickup.CreateAttachFX(attachFX.FXSystem, attachFX.Attachment.PositionOffset,
                        attachFX.Attachment.RotationOffset);
                }
            }
        }

        public ItemPickup SpawnPickup()
        {
            // The as-cast yields null when the spawned entity is not an ItemPickup.
            return Spawn() as ItemPickup;
        }

        private VFXSystem CreateAttachFX(ItemPickup pickup, VFXSystem fxSystem, Vector3 attachPosition, Quaternion attachRotation)
        {
            Transform pickupTransform = pickup.Transform;

            // The offset is local to the pickup, so it is turned into a world position. The
            // rotation offset is applied after the pickup's own rotation, and the pickup's
            // transform is passed to Create with them.
            Vector3 position = pickupTransform.TransformPoint(attachPosition);
            Quaternion rotation = pickupTransform.rotation * attachRotation;
            VFXSystem instance = GameObjectGenerator.Create(fxSystem, position, rotation, pickupTransform);
            instance.Play();

            pickup.SetAttachFX(instance);

            return instance;
        }
    }
}
