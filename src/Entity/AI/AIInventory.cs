/*
 * Extends the entity inventory with numbered slots whose items show up as pickups attached to
 * bones of the owning AI entity. Start fills slots from inspector entries unless a saved state is
 * loading, and AddItemSlots does the same for a caller's array. Each entry either spawns a pickup
 * from a slot config or loadout entry, or attaches a pickup already in the scene. slotList and
 * slotDict are created together on first need and track those pickups, while RemoveItem, detaching
 * and quantity removal keep them in step with the items. SaveData records items and slot pickups
 * by save id, and LoadData clears, then rebuilds them and relinks the pickups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity.Items;
using Elnevel.Saving;
using Elnevel.AI;

namespace Elnevel.Entity.AI
{
    public class AIInventory : EntityInventory
    {
        /// <summary>
        /// One inspector slot. The fill methods test slotConfig first, and only when it holds an
        /// item, then pickup, then entry.item, so the first usable option wins. attachment serves
        /// options 2 and 3, while option 1 uses the config's own attachment.
        /// </summary>
        [Serializable]
        public class SlotEntry
        {
            [Header("Option 1")]
            public AISlotConfig slotConfig;

            [Header("Option 2")]
            public ItemLoadoutEntry entry;

            [Header("Option 3")]
            public ItemPickup pickup;

            [Header("Option 2 & 3")]
            public EntityBoneAttachParams attachment;
        }

        /// <summary>
        /// Inspector entries. Each array index becomes the slot index handed to SetItemSlot or
        /// AttachPickup.
        /// </summary>
        [SerializeField] private SlotEntry[] slots;

        /// <summary>
        /// Set once Start has processed the inspector slots, even when there are none. It keeps
        /// ShouldSave true and is written to the save state as spawned.
        /// </summary>
        private bool spawnedItems;

        /// <summary>
        /// Slot pickups in the order they were attached. The release loops walk it from the end
        /// because RemoveItem removes entries from it during the loop.
        /// </summary>
        private List<ItemPickup> slotList;
        /// <summary>
        /// Maps slot index to pickup. RemoveItem sets an entry to null and keeps the key, so its
        /// key count can exceed slotList.Count.
        /// </summary>
        private Dictionary<int, ItemPickup> slotDict;

        /// <summary>
        /// Null when oe is not an AIEntity.
        /// </summary>
        private AIEntity owner
        {
            get { return oe as AIEntity; }
        }

        /// <summary>
        /// Reports 0 before the collections exist, so SaveData can size its array without a null
        /// check.
        /// </summary>
        public int SlotCount
        {
            get 
            {
                if (!HasCreatedSlots) return 0;
                return slotList.Count;
            }
        }

        /// <summary>
        /// Guards every use of slotList and slotDict, which stay null until CreateSlots runs.
        /// </summary>
        private bool HasCreatedSlots
        {
            get;
            set;
        }

        public override bool ShouldSave
        {
            get
            {
                return base.ShouldSave || SlotCount > 0 || spawnedItems;
            }
        }

        /// <summary>
        /// Both arrays are sized before the HasInitialized check, so an uninitialized inventory
        /// saves arrays of the right length holding default entries.
        /// </summary>
        public override object SaveData()
        {
            StateData state = new()
            {
                spawned = spawnedItems,
                items = new ItemStateData[ItemCount],
                slots = new SlotStateData[SlotCount]
            };

            if (HasInitialized)
            {
                if (ItemCount > 0)
                {
                    // Entries follow ItemList enumeration order, and LoadData re-adds items in
                    // that same order.
                    int index = 0;
                    foreach (var item in items.ItemList)
                    {
                        state.items[index] = new ItemStateData()
                        {
                            entityId = item.EntityId,
                            quantity = item.Quantity,
                            loaded = item.LoadedQuantity,
                            keyId = item.KeyID,
                            slotted = item.InSlot,
                            slotIndex = item.SlotIndex
                        };
                        // A slotted item stores its pickup's save id so LoadData can relink the
                        // same pickup. With no link, or a pickup that has no save id, pickupId
                        // stays at its default.
                        if (item.InSlot)
                        {
                            ItemPickup link = item.PickupLink;
                            if (link && SaveLoadManager.TryGetGameObjectSaveId(link.gameObject, out SaveObjectId pickupId))
                            {
                                state.items[index].pickupId = pickupId;
                            }
                        }
                        index++;
                    }
                }

                if (SlotCount > 0)
                {
                    // slotIndex records the pickup's position in slotList, not its key in
                    // slotDict.
                    int index = 0;
                    foreach (var pickup in slotList)
                    {
                        state.slots[index] = new SlotStateData()
                        {
                            slotIndex = index
                        };
                        if (SaveLoadManager.TryGetGameObjectSaveId(pickup.gameObject, out SaveObjectId pickupId))
                        {
                            state.slots[index].pickupId = pickupId;
                        }
                        index++;
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Clear runs first, so loading replaces the current contents. Unboxing throws if dataIn is
        /// not a StateData.
        /// </summary>
        public override void LoadData(object dataIn)
        {
            Clear();

            StateData state = (StateData)dataIn;
            if (state.items != null)
            {
                int itemCount = state.items.Length;
                if (itemCount > 0)
                {
                    // Initialization, the item container and the slot collections are only set up
                    // when there is something to load. The container must exist before the
                    // parenting at the end of the loop.
                    if (!HasInitialized) TryInitialize();
                    TryCreateContainer();
                    TryCreateSlots();
                    for (int i = 0; i < itemCount; i++)
                    {
                        var data = state.items[i];
                        // An entry whose type id is not found is skipped without a message.
                        if (EntityManager.TryFindEntityType(data.entityId, out EntityConfig type))
                        {
                            InventoryItem itemInstance = type.CreateEntity<InventoryItem>();
                            if (itemInstance)
                            {
                                itemInstance.SetOwner(owner);
                                itemInstance.SetQuantity(data.quantity, data.loaded);
                                itemInstance.SetKeyId(data.keyId);
                                itemInstance.SetSlotted(data.slotted);
                                // A slotted item is relinked to the existing pickup found by save
                                // id rather than spawning a new one. Collision is switched off,
                                // and the hitbox too when the config asks for it, matching a
                                // pickup attached by SetItemSlot.
                                if (data.slotted)
                                {
                                    itemInstance.SlotIndex = data.slotIndex;
                                    if (SaveLoadManager.TryFindGameObject(data.pickupId, out GameObject pickupObject))
                                    {
                                        if (pickupObject.TryGetComponent<ItemPickup>(out var pickup))
                                        {
                                            pickup.SetItemLink(itemInstance);
                                            itemInstance.SetPickupLink(pickup);
                                            if (pickup.PhysicsBehaviour)
                                            {
                                                pickup.PhysicsBehaviour.SetCollidable(false);
                                            }
                                            if (pickup.Config.DisableHitboxInAIInventory)
                                            {
                                                pickup.Model.SetHitboxActive(false);
                                            }
                                            slotList.Add(pickup);
                                            slotDict[data.slotIndex] = pickup;
                                        }
                                    }
                                }
                                // Parents the item under the container before AddItem registers
                                // it.
                                itemInstance.Transform.SetParent(itemContainer);
                                AddItem(itemInstance);
                            }
                        }
                    }
                }
            }
            // Second pass for pickups listed as slots, including those without an item. The
            // dictionary entry is overwritten, and Contains stops a pickup already added by the
            // item pass from entering slotList twice.
            if (state.slots != null)
            {
                int slotCount = state.slots.Length;
                if (slotCount > 0)
                {
                    if (!HasInitialized) TryInitialize();
                    TryCreateSlots();
                    for (int i = 0; i < slotCount; i++)
                    {
                        var data = state.slots[i];
                        if (SaveLoadManager.TryFindGameObject(data.pickupId, out var pickupObject))
                        {
                            if (pickupObject.TryGetComponent<ItemPickup>(out var pickup))
                            {
                                slotDict[data.slotIndex] = pickup;
                                if (!slotList.Contains(pickup)) slotList.Add(pickup);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the owner's game object off the save list before the inventory is destroyed.
        /// </summary>
        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(owner.gameObject);
        }

        /// <summary>
        /// The base initialization runs first, then the owner is set and this inventory is
        /// registered as a save component on that owner.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            base.OnEntityInitialize();

            SetOwner(entityBehaviour);
            SaveLoadManager.AddSaveComponent(owner, this);
        }

        /// <summary>
        /// Replaces both collections outright, so it is only reached through TryCreateSlots and
        /// never discards existing slots.
        /// </summary>
        private void CreateSlots()
        {
            slotList = new List<ItemPickup>();
            slotDict = new Dictionary<int, ItemPickup>();
            HasCreatedSlots = true;
        }

        private void TryCreateSlots()
        {
            if (!HasCreatedSlots) CreateSlots();
        }

        /// <summary>
        /// When a saved state is loading, LoadData restores the contents instead, and slots are
        /// left unspawned here.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            if (!GameManager.StartBehaviour.IsLoadingState)
            {
                TryCreateSlots();

                int slotCount = slots.Length;
                if (slotCount > 0)
                {
                    for (int i = 0; i < slotCount; i++)
                    {
                        var slot = slots[i].entry;
                        var config = slots[i].slotConfig;                        
                        // A config without an item falls through to the pickup and entry options.
                        if (config && config.entry.item != null)
                        {
                            var itemInstance1 = AddItemType(config.entry.item, config.entry.quantity, config.entry.loadedAmmo, config.entry.keyId);
                            SetItemSlot(i, itemInstance1, config.attachment, config.entry.attachFX);
                        }
                        else if (slots[i].pickup)
                        {
                            AttachPickup(i, slots[i].pickup, slots[i].attachment);
                        }
                        else if (slot.item)
                        {
                            // A slot with no item is skipped here, unlike AddItemSlots, which logs a
                            // warning instead.
                            var itemInstance2 = AddItemType(slot.item, slot.quantity, slot.loadedAmmo, slot.keyId);
                            SetItemSlot(i, itemInstance2, slots[i].attachment, slot.attachFX);
                        }
                    }
                }

                spawnedItems = true;
            }
        }

        /// <summary>
        /// Same priority as Start, but for a caller's array and with a warning for empty entries.
        /// Indices restart at 0 from the array, so calling it after Start overwrites slotDict keys
        /// 0 and up while slotList keeps growing. The collections are created even for an empty
        /// array.
        /// </summary>
        public void AddItemSlots(SlotEntry[] slots)
        {
            TryCreateSlots();

            int slotCount = slots.Length;
            if (slotCount > 0)
            {
                if (!HasInitialized) TryInitialize();

                for (int i = 0; i < slotCount; i++)
                {
                    var slotData = slots[i];
                    var slot = slotData.entry;
                    var pickup = slotData.pickup;
                    var config = slotData.slotConfig;
                    if (config && config.entry.item != null)
                    {
                        var itemInstance1 = AddItemType(config.entry.item, config.entry.quantity, config.entry.loadedAmmo, config.entry.keyId);
                        SetItemSlot(i, itemInstance1, config.attachment, config.entry.attachFX);
                    }
                    else if (pickup)
                    {
                        AttachPickup(i, pickup, slotData.attachment);
                    }
                    else if (slot.item)
                    {
                        var itemInstance2 = AddItemType(slot.item, slot.quantity, slot.loadedAmmo, slot.keyId);
                        SetItemSlot(i, itemInstance2, slotData.attachment, slot.attachFX);
                    }
                    else
                    {
                        Debug.LogWarning($"Missing pickup spawner entry for {name}.", owner.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the bone is missing; the item added by the caller then stays in the
        /// inventory unslotted.
        /// </summary>
        public void SetItemSlot(int slotIndex, InventoryItem item, EntityBoneAttachParams attachment, EntityModelFX attachFX)
        {
            if (owner.Model.TryGetBone(attachment.TargetBone, out Transform attachBone))
            {
                if (!HasInitialized) TryInitialize();
                TryCreateSlots();

                PickupConfig itemConfig = item.ItemType.Pickup;

                // SlotOffset is in the bone's local space. For example, an offset of (0, 0.1, 0)
                // places the pickup 0.1 units along the bone's own up axis.
                Vector3 pos = attachBone.TransformPoint(itemConfig.SlotOffset);
                Quaternion rot = attachBone.rotation;
                string pickupName = itemConfig.name;
                // The global spawn flag is raised only for the duration of the CreateEntity call.
                SaveLoadManager.SetGlobalSpawnFlag(true);
                var pickup = itemConfig.CreateEntity<ItemPickup>(pickupName, pos, rot, attachBone);
                SaveLoadManager.SetGlobalSpawnFlag(false);

                // Stored, kinematic, non-colliding and gravity-free, the pickup rides the bone
                // instead of being simulated.
                pickup.IsStored = true;
                pickup.SetItemLink(item);
                pickup.SetKeyId(item.KeyID);
                pickup.SetAttachment(owner, attachment, itemConfig.SlotOffset);
                // Multiplies the prefab's existing scale; for example, 2 with a SlotScale of 0.5
                // gives 1.
                pickup.Transform.localScale *= itemConfig.SlotScale;
                if (itemConfig.DisableHitboxInAIInventory) pickup.Model.SetHitboxActive(false);

                if (pickup.PhysicsBehaviour)
                {
                    pickup.PhysicsBehaviour.SetInterpolation(RigidbodyInterpolation.None);
                    pickup.PhysicsBehaviour.SetKinematic(true);
                    pickup.PhysicsBehaviour.SetCollidable(false);
                    pickup.PhysicsBehaviour.SetGravity(false);
                }

                if (attachFX.FXSystem)
                {
                    pickup.CreateAttachFX(attachFX.FXSystem, attachFX.Attachment.PositionOffset, attachFX.Attachment.RotationOffset);
                }

                // Item and pickup are linked both ways, so RemoveItem and RemoveItemQuantity can
                // reach one from the other.
                item.SetPickupLink(pickup);
                item.SetSlotted(true);
                item.SlotIndex = slotIndex;

                slotList.Add(pickup);
                slotDict[slotIndex] = pickup;
                SaveLoadManager.SetSaveObjectSpawnFlag(pickup.gameObject, pickup.EntityId);
            }
        }

        /// <summary>
        /// Attaches a pickup already in the scene at the bone origin with zero offset. Unlike
        /// SetItemSlot it applies no scaling and no FX. Nothing happens when the bone is missing.
        /// </summary>
        public void AttachPickup(int slotIndex, ItemPickup pickup, EntityBoneAttachParams attachment)
        {
            if (owner.Model.TryGetBone(attachment.TargetBone, out Transform attachBone))
            {
                if (!HasInitialized) TryInitialize();
                TryCreateSlots();
                Vector3 pos = attachBone.TransformPoint(Vector3.zero);
                Quaternion rot = attachBone.rotation;

                pickup.Transform.SetPositionAndRotation(pos, rot);
                pickup.SetAttachment(owner, attachment, Vector3.zero);
                pickup.IsStored = true;
                if (pickup.Config.DisableHitboxInAIInventory) pickup.Model.SetHitboxActive(false);
                if (pickup.PhysicsBehaviour)
                {
                    pickup.PhysicsBehaviour.SetInterpolation(RigidbodyInterpolation.None);
                    pickup.PhysicsBehaviour.SetKinematic(true);
                    pickup.PhysicsBehaviour.SetCollidable(false);
                    pickup.PhysicsBehaviour.SetGravity(false);
                }

                // The linked item is marked slotted so RemoveItem will later drop this pickup from
                // the slot collections.
                if (pickup.TryGetOrCreateItemLink(out var itemInstance))
                {
                    itemInstance.SetPickupLink(pickup);
                    itemInstance.SetSlotted(true);
                    itemInstance.SlotIndex = slotIndex;
                }

                slotList.Add(pickup);
                slotDict[slotIndex] = pickup;
            }
        }

        /// <summary>
        /// Hands slot pickups to another entity, with a corpse also receiving each assignment.
        /// RemoveItem shrinks slotList during the loop, which is why it runs backwards. Pickups
        /// without an item link stay in the list.
        /// </summary>
        public void AttachItemSlots(EntityBehaviour target)
        {
            TryCreateSlots();
            if (HasInitialized && slotList.Count > 0)
            {
                for (int i = slotList.Count - 1; i >= 0; i--)
                {
                    var pickup = slotList[i];
                    pickup.TransferAttachment(target);
                    pickup.IsStored = false;
                    if (pickup.TryGetItemLink(out var itemLink))
                    {
                        RemoveItem(itemLink);
                    }

                    if (target is AICorpse corpse)
                    {
                        corpse.AssignAttachment(pickup);
                    }
                }
            }
        }

        /// <summary>
        /// Frees slot pickups from the entity and restores their interpolation and hitbox.
        /// RemoveItem drops each linked pickup from slotList, so the loop runs backwards.
        /// </summary>
        public void DetachItemSlots()
        {
            if (HasInitialized && HasCreatedSlots && slotList.Count > 0)
            {
                for (int i = slotList.Count - 1; i >= 0; i--)
                {
                    var pickup = slotList[i];
                    pickup.ClearAttachment();
                    pickup.IsStored = false;
                    if (pickup.PhysicsBehaviour)
                    {
                        pickup.PhysicsBehaviour.ResetInterpolation();
                    }
                    if (pickup.ItemLink)
                    {
                        RemoveItem(pickup.ItemLink);
                    }
                    if (pickup.Config.DisableHitboxInAIInventory) pickup.Model.SetHitboxActive(true);
                }
            }
        }

        /// <summary>
        /// Only deactivates the pickup objects; they stay in slotList and their items stay in the
        /// inventory.
        /// </summary>
        public void DisableItemSlots()
        {
            if (HasInitialized && HasCreatedSlots && slotList.Count > 0)
            {
                for (int i = slotList.Count - 1; i >= 0; i--)
                {
                    var pickup = slotList[i];                    
                    pickup.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The base removal runs first. If the item was slotted, its pickup leaves slotList, its
        /// dictionary key is set to null rather than removed, and the item is reset to unslotted
        /// with SlotIndex 0.
        /// </summary>
        public override void RemoveItem(InventoryItem item)
        {
            base.RemoveItem(item);
            if (HasInitialized && HasCreatedSlots && item.InSlot)
            {
                if (item.PickupLink)
                {
                    slotList.Remove(item.PickupLink);
                    slotDict[item.SlotIndex] = null;
                }
                item.SetSlotted(false);
                item.SlotIndex = 0;
            }
        }

        /// <summary>
        /// Slotted pickups are taken from first, newest slot first, and only the first matching
        /// pickup is touched; the base inventory covers any shortfall, or all of it when none match.
        /// </summary>
        public override ItemTransferResult RemoveItemQuantity(InventoryItemConfig itemType, int value, InventoryFilterParams filter)
        {
            if (HasInitialized && HasCreatedSlots && slotList.Count > 0)
            {
                for (int i = slotList.Count - 1; i >= 0; i--)
                {
                    var pickup = slotList[i];                    
                    // Matches by item type only; filter is applied only in the base calls.
                    if (pickup.ItemType == itemType)
                    {
                        // Clamped at zero; asking for more than the pickup holds empties it
                        // and draws the rest from the inventory, e.g. 3 held and 5 asked leaves
                        // 0 and takes 2 elsewhere.
                        int remaining = value - pickup.Quantity;
                        int newValue = Mathf.Max(pickup.Quantity - value, 0);
                        pickup.SetQuantity(newValue);
                        // An emptied pickup is released as in DetachItemSlots, and then
                        // deactivated. RemoveItem also removes it from slotList.
                        if (newValue == 0)
                        {
                            pickup.ClearAttachment();
                            pickup.IsStored = false;
                            if (pickup.PhysicsBehaviour)
                            {
                                pickup.PhysicsBehaviour.ResetInterpolation();
                            }
                            if (pickup.ItemLink)
                            {
                                RemoveItem(pickup.ItemLink);
                            }
                            pickup.gameObject.SetActive(false);
                        }
                        // Any amount the pickup could not cover is taken from the rest of the inventory.
                        if (remaining > 0) return base.RemoveItemQuantity(itemType, remaining, filter);
                        // Reached when this one pickup covered the whole amount.
                        return ItemTransferResult.Complete;
                    }                    
                }
            }
            return base.RemoveItemQuantity(itemType, value, filter);
        }

        /// <summary>
        /// Saved layout. items and slots may be null or empty, and LoadData skips either case.
        /// </summary>
        private struct StateData
        {
            public bool spawned;
            public ItemStateData[] items;
            public SlotStateData[] slots;
        }

        /// <summary>
        /// pickupId is only set for slotted items whose pickup has a save id.
        /// </summary>
        private struct ItemStateData
        {
            public string entityId;
            public int quantity;
            public int loaded;
            public string keyId;
            public bool slotted;
            public int slotIndex;
            public SaveObjectId pickupId;
        }

        /// <summary>
        /// slotIndex holds the pickup's position in slotList at save time, and LoadData uses it as
        /// the slotDict key.
        /// </summary>
        public struct SlotStateData
        {
            public int slotIndex;
            public SaveObjectId pickupId;
        }
    }
}
