/*
 * Represents an inventory item lying in the world, which players can take into their inventory,
 * carry physically, place, quick-use or strip of its loaded ammo through input events bound in
 * Start. Until an InventoryItem is linked, quantity, loaded ammo, loaded type and key id live on
 * the pickup; once linked, the getters and most setters forward to the item. Picking up runs
 * through TryGetOrCreateItemLink, the player inventory's TryAddItem and vendor payment, then
 * either finishes at once or flies the pickup toward the camera with a TransformAnimation whose
 * completion calls CompletePickup. CompletePickup parents the pickup under its item, hides it and
 * deactivates it. Saving records quantities, bone attachment to another entity and attached VFX,
 * and loading rebuilds the item link and the bone parenting from that record.
 */
using FullSerializer;
using Elnevel;
using Elnevel.AI;
using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Players;
using Elnevel.Entity.Weapons;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.VFX;
using Elnevel.World;
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Events;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Registers itself as a save component during OnInitialize and as an input target during
    /// Start, so both must run before saving or interaction work.
    /// </summary>
    public class ItemPickup : EntityBehaviour, ISaveComponent
    {
        /// <summary>
        /// Shared by every pickup and returned from GetEntityTypeId.
        /// </summary>
        private static PropertyName entityTypeId = "entity_pickup";

        private static bool allowPickupAnim = false;
        private static bool allowPickupFlash = false;
        /// <summary>
        /// Multiplied with startScale and config.pickupTargetScale to give the animation's end
        /// scale; a start scale of (1,1,1) with a config scale of 0.8 ends at 0.4 on each axis.
        /// </summary>
        private static float pickupTargetScale = 0.5f;

        /// <summary>
        /// Geometry tested by the linecast from the pickup to its camera target point; a hit moves
        /// the animation target to a fixed point below the camera.
        /// </summary>
        private static LayerMask blockLayer = LayerHelper.CreateMask(LayerTypes.World, LayerTypes.Platform);
        /// <summary>
        /// Search options used when trade items are taken out of the player's inventory as payment
        /// for a vendor purchase.
        /// </summary>
        private static InventoryFilterParams tradeSearchParams = new InventoryFilterParams { itemFlags = InventoryItemPropertyFlags.Variants, gridOption = InventoryGridSearchOptions.First };

        /// <summary>
        /// Reported through SaveVersion and written with every StateData record.
        /// </summary>
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Serialized hook bundle. OnStartPickup, OnStartPlacing and OnPickupLoadedType have all
        /// listeners removed right after they fire, so each registration fires once; OnPickup and
        /// OnPlace get no initializer here and are only ever invoked with a null check.
        /// </summary>
        [Serializable]
        public class Events
        {
            public UnityEvent<ItemPickup, GameObject> OnStartPickup = new UnityEvent<ItemPickup, GameObject>();
            public UnityEvent<ItemPickup, GameObject> OnStartPlacing = new UnityEvent<ItemPickup, GameObject>();
            public UnityEvent<ItemPickup, GameObject> OnPickupLoadedType = new UnityEvent<ItemPickup, GameObject>();
            public UnityEvent<GameObject> OnPickup;
            public UnityEvent<GameObject> OnPlace;
            /// <summary>
            /// When false, Start skips CreateInputEvents and the pickup gets no interact, fire or
            /// reload bindings.
            /// </summary>
            public bool createInputEvent = true;
        }
        /// <summary>
        /// Invoked by ApplyConvertFromItem with the linked item, after its loaded type and count
        /// have been copied back onto the pickup.
        /// </summary>
        public Action<InventoryItem> OnConvertFromItem;
        /// <summary>
        /// Invoked by ConvertToItem and by CompletePickup when a complete transfer hides the
        /// pickup.
        /// </summary>
        public Action<InventoryItem> OnConvertToItem;

        /// <summary>
        /// These forward to the serialized events object, so that object has to exist before any
        /// listener is added.
        /// </summary>
        public UnityEvent<ItemPickup, GameObject> OnStartPickup { get { return events.OnStartPickup; } }
        public UnityEvent<ItemPickup, GameObject> OnStartPlacing { get { return events.OnStartPlacing; } }
        public UnityEvent<ItemPickup, GameObject> OnPickupLoadedType { get { return events.OnPickupLoadedType; } }

        [Header("Pickup")]
        [UnityEngine.SerializeField]
        private ItemLootTable lootTable;
        [SerializeField]
        private int startQuantity = 1;
        [SerializeField]
        private bool infiniteQuantity = false;
        [SerializeField]
        private int loadedAmmo = 0;
        [SerializeField]
        private InventoryItemConfig loadedType;
        /// <summary>
        /// Key id used while unlinked; with a link SetKeyId writes only to the item, and SaveData
        /// stores the item's key instead.
        /// </summary>
        [SerializeField]
        private string keyId;
        /// <summary>
        /// Only written by LoadData and stored by SaveData when an item is linked.
        /// </summary>
        [SerializeField]
        private string examineId;
        /// <summary>
        /// Played when the pickup is converted from an item or starts being carried.
        /// </summary>
        [SerializeField]
        private SoundSource loopSource;
        /// <summary>
        /// Cleared every time RemoveAttachments runs.
        /// </summary>
        [SerializeField]
        private ObjectRecycle recycle;
        [SerializeField]
        private Events events;

        /// <summary>
        /// Set by quantity changes and by LoadData so ShouldSave keeps reporting true for a pickup
        /// that has left its authored state.
        /// </summary>
        private bool hasChanged;
        /// <summary>
        /// True once a complete pickup has hidden this object under its item; Pickup ignores a
        /// stored pickup whose item is owned by the same instigator.
        /// </summary>
        private bool isStored;
        /// <summary>
        /// True while the pickup is parented to a bone of another entity's skeleton, as described
        /// by attachLink.
        /// </summary>
        private bool isAttached;

        /// <summary>
        /// True while the pickup animation runs; it blocks every input handler and Pickup, and
        /// forces a zero update interval and no sleeping.
        /// </summary>
        private bool inAnimation;
        /// <summary>
        /// Makes primary fire pick up directly instead of starting placement; CompletePickup resets
        /// it, so it lasts for one pickup.
        /// </summary>
        private bool instantPickupDragMode;
        /// <summary>
        /// Set when the inventory reports a duplicate item that equipment wants equipped;
        /// CompletePickup then selects the linked item drawn.
        /// </summary>
        private bool shouldEquip;
        /// <summary>
        /// Set only by CreateInputEvents for carry-capable physics; it lets a pickup refused by a
        /// full inventory fall back to being carried.
        /// </summary>
        private bool hasPhysics;
        /// <summary>
        /// Guards the loot table so it is rolled at most once, including across save and load.
        /// </summary>
        private bool hasRolled;
        /// <summary>
        /// When true, a refused inventory pickup does not fall back to carrying.
        /// </summary>
        private bool blockCarryOnPickup;

        /// <summary>
        /// Cooldown in seconds; while positive, Pickup, PickupLoadedType and QuickUse refuse.
        /// OnUpdate counts it down and ShouldSleep keeps the entity awake until it runs out.
        /// </summary>
        private float delayTimer;
        private float pickupTimer;
        private float scaleModifier = 1;

        private VFXSystem attachFX;

        /// <summary>
        /// Inventory item this pickup stands for; once set, Quantity, LoadedCount and LoadedType
        /// read from it rather than from the serialized fields.
        /// </summary>
        private InventoryItem itemLink;
        /// <summary>
        /// Shop display selling this pickup; it is notified and cleared on purchase.
        /// </summary>
        private ShopItemDisplay vendor;

        private Vector3 startPosition;
        private Vector3 startScale;
        private Vector3 pickupPoint;
        private Quaternion pickupRotationStart;
        /// <summary>
        /// Built fresh for each animated pickup and stepped in OnUpdate while inAnimation is true.
        /// </summary>
        private TransformAnimation pickupAnimation;

        /// <summary>
        /// Result of the last TryAddItem; CompletePickup reads it later because an animated pickup
        /// finishes frames after the transfer.
        /// </summary>
        private ItemTransferResult transferResult;

        /// <summary>
        /// Instigator of the last transfer; CompletePickup uses it because the animation completion
        /// callback takes no arguments.
        /// </summary>
        private GameObject lastInstigator;

        private Transform targetTr;

        /// <summary>
        /// Created in OnInitialize; holds the owner entity, bone name and bone-space position and
        /// rotation used by saving and TransferAttachment.
        /// </summary>
        private EntityBoneAttachLink attachLink;
        public int StartQuantity { get { return startQuantity; } }
        public bool IsStored { get { return isStored; } set { isStored = value; } }
        /// <summary>
        /// False when the pickup has no PickupConfig.
        /// </summary>
        public bool IsCarryOnlyPickup { get { return config && config.IsCarryOnly; } }
        public bool IsBeingPickedUp { get { return inAnimation; } }
        /// <summary>
        /// True when the one-shot drag flag is set or the config's placement settings ask for
        /// instant pickup.
        /// </summary>
        public bool PickupOnDragMode { get { return instantPickupDragMode || config.Placement.instantPickup; } }
        public bool NextPickupDragModeInstant { get { return instantPickupDragMode; } set { instantPickupDragMode = value; } }
        public bool HasVendor { get; private set; }
        public bool BlockCarryOnPickup { get { return blockCarryOnPickup; } set { blockCarryOnPickup = value; } }
        /// <summary>
        /// The setter wakes the entity so OnUpdate runs and counts the timer down.
        /// </summary>
        public float DelayTimer { get { return delayTimer; } set { delayTimer = value; Wake(); } }

        public string KeyID { get { return keyId; } }

        /// <summary>
        /// An unlinked pickup authored with startQuantity 3 reports 3; after an item is linked it
        /// reports that item's quantity instead.
        /// </summary>
        public int Quantity
        {
            get
            {
                if (!itemLink)
                    return startQuantity;

                return itemLink.Quantity;
            }
        }

        public int LoadedCount
        {
            get
            {
                if (!itemLink)
                    return loadedAmmo;

                return itemLink.LoadedQuantity;
            }
        }

        public InventoryItemConfig LoadedType
        {
            get
            {
                if (!itemLink)
                    return loadedType;

                return itemLink.LoadedItemType;
            }
        }

        public InventoryItem ItemLink { get { return itemLink; } }

        public InventoryItemConfig ItemType { get { return config.ItemType; } }
        public PickupConfig Config { get { return config; } }

        public VFXSystem AttachFX { get { return attachFX; } }

        /// <summary>
        /// Null whenever the base config is not a PickupConfig.
        /// </summary>
        private PickupConfig config { get { return base.config as PickupConfig; } }

        private ShopManager ShopManager { get { return GameManager.WorldManager.ShopManager; } }
        /// <summary>
        /// Set by Start or SetLoadedType, so Start does not overwrite a model ammo visual that was
        /// already applied.
        /// </summary>
        private bool HasSetItemValues { get; set; }

        #region ISaveComponent
        /// <summary>
        /// A pickup still in its authored state, never changed, rolled, sold, stored, attached or
        /// linked, is left out of the save.
        /// </summary>
        public bool ShouldSave
        {
            get
            {
                if (hasChanged || hasRolled || HasVendor)
                    return true;

                return isStored || isAttached || itemLink;
            }
        }

        public SaveVersion SaveVersion { get { return saveVersion; } }

        public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.Transform; } }

        private const string loadID = "pickup";
        public string LoadID { get { return loadID; } }

        /// <summary>
        /// Starts from the pickup's own fields and then overwrites them with the linked item's
        /// values, so a linked pickup saves the item's live quantity, key and ammo.
        /// </summary>
        public object SaveData()
        {
            StateData data = new StateData
            {
                quantity = startQuantity,
                loadedQuantity = loadedAmmo,
                stored = isStored,
                attached = isAttached,
                rolledLoot = hasRolled,
                drag = instantPickupDragMode,
                keyId = keyId,
                loadedType = string.Empty,
                vendor = HasVendor
            };

            if (itemLink)
            {
                data.item = true;
                data.quantity = itemLink.Quantity;
                data.examineId = examineId;
                data.keyId = itemLink.KeyID;
                data.loadedQuantity = itemLink.LoadedQuantity;

                // The loaded type is stored as its entity id, or an empty string when there is
                // none; LoadData resolves it back through EntityManager.
                if (itemLink.LoadedItemType)
                {
                    data.loadedType = itemLink.LoadedItemType.EntityId;
                }
                data.actionCount = itemLink.ActionCount;
            }

            // Attachment is only kept when the owner has a save id to find it again; otherwise
            // attached is cleared so loading does not try to reattach.
            if (isAttached)
            {
                if (attachLink.owner && SaveLoadManager.TryGetGameObjectSaveId(attachLink.owner.gameObject, out SaveObjectId saveId))
                {
                    data.attachData = new EntityBoneAttachData(saveId, attachLink.boneId, attachLink.position, attachLink.rotation);
                }
                else
                {
                    data.attached = false;
                }
            }

            // The attached effect is stored by its local transform relative to the pickup.
            if (attachFX)
            {
                data.attachFX = true;
                data.attachFXData = new SaveFieldTransform(attachFX.Transform.localPosition, attachFX.Transform.localRotation, attachFX.Transform.localScale);
            }

            return data;
        }

        /// <summary>
        /// Restores the flat fields first, then rebuilds the item link, then reattaches to a bone,
        /// then recreates the attached effect.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;

            isStored = data.stored;
            isAttached = data.attached;
            instantPickupDragMode = data.drag;
            keyId = data.keyId;
            examineId = data.examineId;
            hasRolled = data.rolledLoot;
            startQuantity = data.quantity;
            loadedAmmo = data.loadedQuantity;
            HasVendor = data.vendor;
            // Marks the pickup as changed so a loaded pickup keeps being saved.
            hasChanged = true;

            // The item link is rebuilt only for a pickup that was not stored, had an item when
            // saved and held some quantity or loaded ammo; an item with zero of both is not
            // recreated.
            if (!isStored && data.item)
            {
                if (data.quantity > 0 || data.loadedQuantity > 0)
                {
                    if (itemLink == null)
                    {
                        // Creates the item entity at the pickup's pose as a child of this
                        // transform and takes its InventoryItem component as the link.
                        if (config && config.ItemType.CreateEntity<EntityBehaviour>(transform.position, transform.rotation, transform).TryGetComponent(out InventoryItem item))
                        {
                            itemLink = item;
                        }
                    }

                    if (itemLink)
                    {
                        itemLink.SetPickupLink(this);
                        itemLink.SetQuantity(data.quantity);
                        itemLink.SetKeyId(data.keyId);

                        // The loaded type is set before the loaded count, so SetLoadedCount sees a
                        // loaded type and updates the model's chamber state.
                        if (data.loadedType != string.Empty && EntityManager.TryFindEntityType(data.loadedType, out InventoryItemConfig loadedItemType))
                        {
                            itemLink.SetLoadedType(loadedItemType);
                            SetLoadedType(loadedItemType);
                        }
                        itemLink.SetLoadedQuantity(data.loadedQuantity);
                        itemLink.SetActionCount(data.actionCount);

                        SetLoadedCount(data.loadedQuantity);
                    }
                }
            }

            // Looks up the saved owner by its save id, finds the bone by name on its skeletal
            // model, parents to it and rebuilds the world pose from the saved bone-space offsets.
            if (isAttached)
            {
                EntityBoneAttachData attachData = (EntityBoneAttachData)data.attachData;
                if (SaveLoadManager.TryFindGameObject(attachData.targetId, out GameObject targetGo))
                {
                    if (targetGo.TryFindEntity(out EntityBehaviour owner) && owner.Model && (owner.Model as EntitySkeletalModel).TryGetBone(attachData.boneId, out Transform bone))
                    {
                        attachLink.owner = owner;
                        attachLink.boneId = attachData.boneId;
                        attachLink.position = attachData.position;
                        // Rotation is saved as Euler angles and converted back here.
                        attachLink.rotation = Quaternion.Euler(attachData.rotation);

                        tr.SetParent(bone, true);
                        tr.position = bone.TransformPoint(attachLink.position);
                        tr.rotation = bone.rotation * attachLink.rotation;

                        // Interpolation is turned off and the rigidbody made kinematic and
                        // non-collidable, so physics does not pull against the bone parenting.
                        if (physicsBehaviour)
                        {
                            physicsBehaviour.SetInterpolation(RigidbodyInterpolation.None);
                            physicsBehaviour.SetCollidable(false);
                            physicsBehaviour.SetKinematic(true);
                        }
                    }
                }
            }

            // The effect is recreated from the config's prefab at the saved local position and
            // rotation; the saved scale is not applied.
            if (data.attachFX && config.AttachFX)
            {
                CreateAttachFX(config.AttachFX, data.attachFXData.position, Quaternion.Euler(data.attachFXData.rotation));
            }
        }
        #endregion

        #region inventoryItem

        /// <summary>
        /// Copies the linked item's loaded type and count onto this pickup and its model, then
        /// points the AI reaction target and scent source at the instigator.
        /// </summary>
        public void ApplyConvertFromItem(GameObject instigator)
        {
            if (itemLink)
            {
                if (itemLink.LoadedItemType)
                {
                    SetLoadedType(itemLink.LoadedItemType);
                }

                SetLoadedCount(itemLink.LoadedQuantity);
                OnConvertFromItem?.Invoke(itemLink);
            }

            // The target turns reactive only when it accepts the instigator, but its failed
            // investigators are cleared either way.
            if (instigator && TryGetComponent(out AIReactionTarget aiTarget))
            {
                if (aiTarget.TrySetInstigator(instigator))
                {
                    aiTarget.SetReactive(true);
                }
                aiTarget.ClearedFailedInvestigators();
            }

            // Scent is delayed whenever the component exists; the instigator is only set when one
            // was given.
            if (TryGetComponent(out AIScentSource aiScent))
            {
                aiScent.DelayScent();

                if (instigator)
                {
                    aiScent.SetInstigator(instigator);
                }
            }
        }

        public void OnConvertFromItemComplete(GameObject instigator)
        {
            if (loopSource)
            {
                loopSource.Play();
            }
        }

        public void OnCarry(GameObject instigator)
        {
            if (loopSource)
            {
                loopSource.Play();
            }
        }
        #endregion

        /// <summary>
        /// With carry-capable physics, an interact release within 0 to 0.3 seconds counts as a tap
        /// and a hold of 0.3 seconds carries; otherwise interact is a plain press. Quick use is
        /// bound only if allowed when Start runs, and its handler checks again.
        /// </summary>
        private void CreateInputEvents()
        {
            if (AllowsQuickUse())
            {
                AddInputEvent(InputActions.AlternateFire, InputActivateTypes.Press, OnInputAlternateFirePress);
            }

            if (physicsBehaviour && physicsBehaviour.CanCarry)
            {
                AddInputEvent(InputActions.Interact, InputActivateTypes.Release, 0f, 0.3f, OnInputInteractPress);
                AddInputEvent(InputActions.Interact, InputActivateTypes.Hold, 0.3f, OnInputInteractHold);
                hasPhysics = true;
            }
            else
            {
                AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
            }

            AddInputEvent(InputActions.ReloadWeapon, InputActivateTypes.Press, OnInputReloadPress);
            AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryFirePress);
        }

        /// <summary>
        /// Taking the item into the inventory comes first; only when that is refused do players
        /// carry a carry-capable pickup that is not for sale.
        /// </summary>
        private void OnInputInteractPress(GameObject instigator)
        {
            if (inAnimation || (physicsBehaviour && physicsBehaviour.IsCarried))
                return;

            if (AllowInventoryPickup(instigator))
            {
                Pickup(instigator);
                return;
            }

            if(!HasVendor && physicsBehaviour && physicsBehaviour.CanCarry && instigator.TryFindEntity(out PlayerEntity player))
            {
                RemoveAttachments();
                physicsBehaviour.Carry(instigator);
            }
        }

        /// <summary>
        /// Holding carries for any instigator, but attachments are only removed first for player
        /// instigators.
        /// </summary>
        private void OnInputInteractHold(GameObject instigator)
        {
            if (inAnimation || HasVendor)
                return;

            if (physicsBehaviour && physicsBehaviour.CanCarry)
            {
                if (instigator.TryFindEntity(out PlayerEntity player))
                {
                    RemoveAttachments();
                }
                physicsBehaviour.Carry(instigator);
            }
        }

        /// <summary>
        /// Only players whose control enables primary-fire interaction get here. Drag mode or a
        /// vendor item picks up directly; otherwise placement starts, and pickups the inventory
        /// refuses are carried instead.
        /// </summary>
        private void OnInputPrimaryFirePress(GameObject instigator)
        {
            if (inAnimation || (physicsBehaviour && physicsBehaviour.IsCarried))
                return;

            if (instigator.TryFindPlayer(out PlayerEntity player))
            {
                if (!player.Control.PrimaryFireInteraction)
                    return;

                if (AllowInventoryPickup(instigator))
                {
                    if (PickupOnDragMode || HasVendor)
                    {
                        Pickup(instigator);
                    }
                    else if (!HasVendor)
                    {
                        StartPlacing(instigator);
                    }
                }
                else if (!HasVendor && physicsBehaviour && physicsBehaviour.CanCarry)
                {
                    RemoveAttachments();
                    physicsBehaviour.Carry(instigator);
                }
            }
        }

        private void OnInputAlternateFirePress(GameObject instigator)
        {
            if (!AllowsQuickUse())
                return;

            QuickUse(instigator);
        }

        /// <summary>
        /// Reload extracts the loaded ammo into the player's inventory through PickupLoadedType.
        /// </summary>
        private void OnInputReloadPress(GameObject instigator)
        {
            if (inAnimation || (physicsBehaviour && physicsBehaviour.IsCarried) || HasVendor)
                return;

            PickupLoadedType(instigator);
        }

        /// <summary>
        /// Removes this object from the save system before it is destroyed.
        /// </summary>
        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        /// <summary>
        /// Detaches from owners and bones before the base kill logic runs.
        /// </summary>
        public override void OnKilled()
        {
            RemoveAttachments();
            base.OnKilled();
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        /// <summary>
        /// Requires no vendor, an item type flagged for quick use, and the Use bit in its action
        /// flags.
        /// </summary>
        public bool AllowsQuickUse()
        {
            return !HasVendor && config && config.ItemType && config.ItemType.AllowQuickUse && (config.ItemType.Actions & ItemActionFlags.Use) == ItemActionFlags.Use;
        }

        /// <summary>
        /// startScale is captured here so the pickup animation and CompletePickup can restore the
        /// original scale; attachLink must exist before SaveData, LoadData or SetAttachment write
        /// into it.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            startScale = Transform.localScale;
            attachLink = new EntityBoneAttachLink();

            SaveLoadManager.AddSaveComponent(this, this);

            GameManager.RenderManager.TryAddSourceProjectorShadow(transform, out _);
        }

        /// <summary>
        /// A zero interval during the animation makes it advance on every update.
        /// </summary>
        public override float GetUpdateIntervalTime()
        {
            if (inAnimation)
                return 0f;

            return base.GetUpdateIntervalTime();
        }

        #region monobehaviour
        /// <summary>
        /// Applies the serialized loaded type and ammo to the weapon model once, unless
        /// SetLoadedType already did; loadedAmmo 0 gives an Empty chamber and any positive count
        /// gives Loaded.
        /// </summary>
        private void Start()
        {
            if (!HasSetItemValues)
            {
                if (loadedType && config.ItemType && config.ItemType.Weapon && config.ItemType.Weapon.TryGetAmmoType(loadedType, out WeaponAmmoTypeConfig ammoType))
                {
                    WeaponChamberStates state = loadedAmmo > 0 ? WeaponChamberStates.Loaded : WeaponChamberStates.Empty;
                    if (base.model && base.model is ItemModel itemModel)
                    {
                        itemModel.SetLoadedType(ammoType);
                        itemModel.SetLoadedState(state);
                    }
                }

                HasSetItemValues = true;
            }

            if (events.createInputEvent)
            {
                CreateInputEvents();
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if(delayTimer > 0f)
            {
                delayTimer -= deltaTime;
            }

            if (inAnimation)
            {
                pickupAnimation.Update(deltaTime);
            }
        }

        /// <summary>
        /// The entity may sleep only when no cooldown or animation needs further updates.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (delayTimer > 0f)
                return false;

            if (inAnimation)
                return false;

            return true;
        }
        #endregion

        #region API
        /// <summary>
        /// Marks the pickup changed so the new values are saved.
        /// </summary>
        public void SetStartQuantity(int quantity, int loadedQuantity)
        {
            startQuantity = quantity;
            loadedAmmo = loadedQuantity;
            hasChanged = true;
        }

        /// <summary>
        /// Writes the authored values only; the linked item and the model are left as they are.
        /// </summary>
        public void SetStartQuantity(int quantity, InventoryItemConfig loadedType, int loadedQuantity)
        {
            startQuantity = quantity;
            this.loadedType = loadedType;
            loadedAmmo = loadedQuantity;
        }

        /// <summary>
        /// With a link only the item's quantity changes; otherwise the authored quantity is
        /// replaced and the pickup marked changed.
        /// </summary>
        public void SetQuantity(int quantity)
        {
            if (itemLink)
            {
                itemLink.SetQuantity(quantity);
            }
            else
            {
                startQuantity = quantity;
                hasChanged = true;
            }
        }

        public bool TryGetItemLink(out InventoryItem item)
        {
            if (itemLink)
            {
                item = itemLink;
                return true;
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Creates and links an item from the pickup's values when none exists, setting the link in
        /// both directions; it fails only with no link and no item type.
        /// </summary>
        public bool TryGetOrCreateItemLink(out InventoryItem item)
        {
            if (itemLink)
            {
                item = itemLink;
                return true;
            }
            else if (config.ItemType)
            {
                item = CreateItemVariant();
                SetItemLink(item);
                item.SetPickupLink(this);
                return true;
            }

            item = null;
            return false;
        }

        public void SetItemLink(InventoryItem item)
        {
            itemLink = item;
        }

        public void ClearItemLink()
        {
            itemLink = null;
        }

        /// <summary>
        /// Returns an existing link unchanged. The new item is created as a child of this
        /// transform, and the loot table is rolled before quantities are read, so rolls of 4 and 2
        /// give the item quantity 4 with 2 loaded.
        /// </summary>
        public InventoryItem CreateItemVariant(Vector3 position, Quaternion rotation)
        {
            if (itemLink)
            {
                return itemLink;
            }

            if (config.ItemType == null)
                return null;

            InventoryItem item = config.ItemType.CreateEntity<InventoryItem>(position, rotation, Transform);
            if (lootTable && !hasRolled)
            {
                RollLootTable();
            }

            int quantity = startQuantity;
            int loadedQuantity = loadedAmmo;

            if (loadedType)
            {
                item.SetLoadedType(loadedType);
            }
            item.SetQuantity(quantity, loadedQuantity);
            item.SetInfiniteQuantity(infiniteQuantity);
            item.SetKeyId(keyId);

            return item;
        }

        private void RollLootTable()
        {
            if (lootTable)
            {
                startQuantity = lootTable.RollQuantity();
                loadedAmmo = lootTable.RollLoadedQuantity();
                hasRolled = true;
            }
        }

        /// <summary>
        /// Caches the transform on first use so the pickup's current pose can be passed on.
        /// </summary>
        private InventoryItem CreateItemVariant()
        {
            if (!tr)
            {
                tr = transform;
            }
            return CreateItemVariant(tr.position, tr.rotation);
        }

        /// <summary>
        /// The item is unparented from the pickup, where it was created as a child, before the
        /// pickup's GameObject is deactivated; otherwise deactivating the pickup would deactivate
        /// the item with it.
        /// </summary>
        public InventoryItem ConvertToItem()
        {
            if (itemLink == null)
            {
                itemLink = CreateItemVariant();
            }

            itemLink.SetModelParent(itemLink.Transform);
            itemLink.Transform.SetParent(null);

            ShowModel(false);

            gameObject.SetActive(false);
            OnConvertToItem?.Invoke(itemLink);
            return itemLink;
        }

        /// <summary>
        /// Toggles both rendering and the model's lights.
        /// </summary>
        public void ShowModel(bool show)
        {
            if (base.model)
            {
                base.model.SetRendered(show);
                base.model.SetLightState(show, true);
            }
        }

        /// <summary>
        /// Mirrors the type onto the linked item, and onto the model's ammo visual when the item's
        /// weapon accepts it; it also marks item values as set so Start will not overwrite them.
        /// </summary>
        public void SetLoadedType(InventoryItemConfig loadedType)
        {
            this.loadedType = loadedType;
            if (itemLink)
            {
                itemLink.SetLoadedType(loadedType);
            }

            if (config.ItemType && config.ItemType.Weapon && config.ItemType.Weapon.TryGetAmmoType(loadedType, out WeaponAmmoTypeConfig ammoType) && base.model)
            {
                if (base.model is ItemModel itemModel)
                {
                    itemModel.SetLoadedType(ammoType);
                }
            }
            HasSetItemValues = true;
        }

        /// <summary>
        /// The chamber visual changes only when a loaded type is known; a count of 0 shows Empty
        /// and any positive count shows Loaded.
        /// </summary>
        public void SetLoadedCount(int loadedCount)
        {
            loadedAmmo = loadedCount;
            if (itemLink)
            {
                itemLink.SetLoadedQuantity(loadedCount);
            }

            if (loadedType)
            {
                WeaponChamberStates state = loadedCount > 0 ? WeaponChamberStates.Loaded : WeaponChamberStates.Empty;
                if (base.model)
                {
                    if (base.model is ItemModel itemModel)
                    {
                        itemModel.SetLoadedState(state);
                    }
                }
            }
        }

        public void SetKeyId(string keyId)
        {
            if (itemLink)
            {
                itemLink.SetKeyId(keyId);
            }
            else
            {
                this.keyId = keyId;
            }
        }

        /// <summary>
        /// Only skeletal owner models are supported; the extra offset is added to the attach
        /// parameters, physics Set tracking is ignored, and bone name and offsets are recorded for
        /// saving.
        /// </summary>
        public void SetAttachment(EntityBehaviour owner, EntityBoneAttachParams attachment, Vector3 positionOffset)
        {
            if (owner.Model)
            {
                if (owner.Model is EntitySkeletalModel skeletalModel)
                {
                    attachment.PositionOffset += positionOffset;
                    skeletalModel.AttachToBone(tr, attachment);

                    if (TryGetComponent(out PhysicsListener physicsListener))
                    {
                        physicsListener.AddIgnoreFlags(PhysicsTrackFlags.Set, true);
                    }

                    attachLink.owner = owner;
                    attachLink.boneId = attachment.TargetBone.name;
                    attachLink.position = attachment.PositionOffset;
                    attachLink.rotation = attachment.RotationOffset;
                    isAttached = true;
                }
            }
        }

        /// <summary>
        /// Reattaches to a new owner's bone with the same stored bone name and offsets; does
        /// nothing unless already attached.
        /// </summary>
        public void TransferAttachment(EntityBehaviour owner)
        {
            if (isAttached && owner.Model)
            {
                if (owner.Model is EntitySkeletalModel skeletalModel)
                {
                    skeletalModel.AttachToBone(tr, attachLink.boneId, true, attachLink.position, attachLink.rotation, true);
                    attachLink.owner = owner;
                    isAttached = true;
                }
            }
        }

        /// <summary>
        /// Unparents and hands the body back to physics: awake, dynamic, collidable and with
        /// gravity, and Set tracking is restored.
        /// </summary>
        public void ClearAttachment()
        {
            transform.SetParent(null);

            attachLink.owner = null;

            if (physicsBehaviour)
            {
                physicsBehaviour.SetAwake(true);
                physicsBehaviour.SetKinematic(false);
                physicsBehaviour.SetCollidable(true);
                physicsBehaviour.SetGravity(true);
            }

            if (TryGetComponent(out PhysicsListener physicsListener))
            {
                physicsListener.RemoveIgnoreFlags(PhysicsTrackFlags.Set);
            }

            isAttached = false;
        }

        /// <summary>
        /// Returns true whenever isAttached is set, passing on whatever owner attachLink holds.
        /// </summary>
        public bool TryGetAttachmentOwner(out EntityBehaviour owner)
        {
            if (isAttached)
            {
                owner = attachLink.owner;
                return true;
            }

            owner = null;
            return false;
        }

        public void SetAttachFX(VFXSystem fxSystem)
        {
            attachFX = fxSystem;
        }

        /// <summary>
        /// The given local offset and rotation are turned into a world pose in the pickup's space,
        /// and the effect is spawned as a child so it follows the pickup.
        /// </summary>
        public VFXSystem CreateAttachFX(VFXSystem fxSystem, Vector3 attachPosition, Quaternion attachRotation)
        {
            Vector3 position = tr.TransformPoint(attachPosition);
            Quaternion rotation = tr.rotation * attachRotation;
            VFXSystem fxHandle = GameObjectGenerator.Create(fxSystem, position, rotation, tr);
            fxHandle.Play();
            attachFX = fxHandle;
            return fxHandle;
        }

        /// <summary>
        /// A non-null vendor puts the pickup up for sale, which changes pickup, carry and reload
        /// behaviour.
        /// </summary>
        public void SetVendor(ShopItemDisplay vendor)
        {
            this.vendor = vendor;
            HasVendor = vendor != null;
        }

        /// <summary>
        /// The item value comes from startQuantity and the ammo value from LoadedCount; with buy
        /// values of 10 for the item and 2 for the ammo, a total of 12 is charged per trade item
        /// type.
        /// </summary>
        public int GetBuyValue()
        {
            int value = (config && config.ItemType) ? config.ItemType.GetBuyValue(startQuantity) : 0;
            if (loadedType)
            {
                value += loadedType.GetBuyValue(LoadedCount);
            }
            return value;
        }

        /// <summary>
        /// Unlike GetBuyValue, the item part uses the live Quantity, so a linked item's current
        /// count is valued.
        /// </summary>
        public int GetSellValue()
        {
            int value = (config && config.ItemType) ? config.ItemType.GetSellValue(Quantity) : 0;
            if (loadedType)
            {
                value += loadedType.GetSellValue(LoadedCount);
            }
            return value;
        }

        /// <summary>
        /// Refuses carry-only pickups and pickups without an item type. For a vendor item taken by
        /// a player, each trade item type must be held in at least the full buy value, so a value
        /// of 30 needs 30 of every listed type; any shortfall plays the failure cue.
        /// </summary>
        public bool AllowInventoryPickup(GameObject instigator)
        {
            if (IsCarryOnlyPickup)
                return false;

            InventoryItemConfig c = config.ItemType;

            if (c)
            {
                if (HasVendor && ShopManager && instigator.TryFindEntity(out PlayerEntity player))
                {
                    int tradeCount = c.TradeValueCount;

                    if (tradeCount > 0)
                    {
                        int buyValue = GetBuyValue();
                        for (int i = 0; i < tradeCount; i++)
                        {
                            ItemTypeValue trade = c.TradeValue[i];
                            if (!player.Inventory.HasItemQuantity(trade.itemType, buyValue, true))
                            {
                                ShopManager.PlayMerchantCue(MerchantSoundCues.BuyFailure);
                                return false;
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        public void Pickup(GameObject instigator)
        {
            Pickup(instigator, false);
        }

        /// <summary>
        /// Returns None when refused or when the instigator is not a player; the item link may
        /// still have been created by then.
        /// </summary>
        public ItemTransferResult Pickup(GameObject instigator, bool instant)
        {
            ItemTransferResult result = ItemTransferResult.None;

            // Refused during the animation or cooldown, or when the pickup is already stored in
            // the instigator's own item.
            if (inAnimation || delayTimer > 0f || (isStored && itemLink && itemLink.Owner == instigator))
            {
                return result;
            }

            // A pickup without a PickupConfig is just deactivated.
            if (config == null)
            {
                gameObject.SetActive(false);
                return result;
            }

            if (config.ItemType == null)
                return result;

            // TryGetOrCreateItemLink writes straight into the itemLink field.
            if (!TryGetOrCreateItemLink(out itemLink))
            {
                return result;
            }

            if (instigator && instigator.TryFindPlayer(out PlayerEntity player))
            {
                EntityBehaviour lastOwner = itemLink.Owner;
                PlayerInventory inventory = player.Equipment.Inventory;

                InventoryOperationFlags flags = InventoryOperationFlags.Combine;
                bool hasVendorPickup = false;
                // Items always try to combine with existing stacks; they are also equipped and
                // selected when the luggage is closed or the item cannot be stored.
                if (!player.Equipment.IsLuggageOpen || !itemLink.CanBeStored)
                {
                    flags |= InventoryOperationFlags.Equip;
                    flags |= InventoryOperationFlags.Select;
                }

                result = inventory.TryAddItem(itemLink, flags, out InventoryItem dupItem);
                transferResult = result;
                lastInstigator = instigator;

                // Any amount taken detaches the pickup, puts out fire and settles a vendor
                // purchase.
                if (result != ItemTransferResult.None)
                {
                    RemoveAttachments();

                    if (TryGetComponent(out EntityFlammable flammable) && flammable.IsBurning)
                    {
                        flammable.Douse();
                    }

                    if (HasVendor)
                    {
                        if (config.ItemType && config.ItemType.TradeValueCount > 0)
                        {
                            // Removes the buy value from every trade item type, matching what
                            // AllowInventoryPickup checked.
                            foreach (ItemTypeValue trade in config.ItemType.TradeValue)
                            {
                                int buyValue = GetBuyValue();
                                inventory.RemoveItemQuantity(trade.ItemType, buyValue, tradeSearchParams);
                            }

                            if (ShopManager)
                            {
                                ShopManager.PlayMerchantCue(MerchantSoundCues.BuySuccess);
                            }
                        }

                        // The vendor is told about the sale and then dropped, so the pickup acts
                        // as an ordinary one from here on.
                        vendor.OnStockPurchase(this, instigator);
                        vendor = null;

                        HasVendor = false;
                        hasVendorPickup = true;
                    }

                    if (dupItem && player.Equipment.ShouldEquip(dupItem))
                    {
                        shouldEquip = true;
                    }
                }

                switch (result)
                {
                    case ItemTransferResult.None: // inventory full or weapon type not in inventory
                        if (player.Equipment.HasLuggageCase)
                        {
                            player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
                            inventory.LogInventoryFullAction(5.5f);
                        }
                        else if (hasPhysics && !HasVendor && !blockCarryOnPickup)
                        {
                            RemoveAttachments();
                            player.Interact.SetCarry(physicsBehaviour);
                        }
                        else
                        {
                            player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
                        }
                        break;
                    case ItemTransferResult.Partial: // item partially taken, keep it in the world
                        // A vendor item bought only in part is put back into the world through the
                        // player's inventory and given gravity again; CompletePickup then leaves
                        // it visible because the result was not Complete.
                        if (hasVendorPickup)
                        {
                            player.Inventory.DropPickup(this);
                            if(TryGetComponent(out PhysicsBehaviour phys))
                            {
                                phys.SetKinematic(false);
                                phys.SetGravity(true);
                            }
                        }
                        CompletePickup();
                        break;
                    case ItemTransferResult.Complete: // item completely taken, hide world instance
                        // Listeners fire once and are then removed.
                        events.OnStartPickup?.Invoke(this, instigator);
                        events.OnStartPickup.RemoveAllListeners();

                        if (IsInstantPickup(player) || instant)
                        {
                            CompletePickup();
                        }
                        else
                        {
                            // The body is made kinematic and non-collidable so physics does not
                            // disturb the flight toward the camera.
                            if (physicsBehaviour)
                            {
                                physicsBehaviour.SetKinematic(true);
                                physicsBehaviour.SetCollidable(false);
                            }

                            PlayerInteractConfig.PickupSettings pickupSettings = player.Interact.Config.pickups;
                            Vector3 pos = Transform.position;
                            // pickupOffset is in camera space; if world or platform geometry lies
                            // between the pickup and that point, the target becomes half a unit
                            // below the camera instead.
                            Vector3 targetPos = pickupSettings.pickupOffset;
                            Vector3 pickupPos = player.mainCameraTr.TransformPoint(targetPos);

                            if (UnityEngine.Physics.Linecast(pos, pickupPos, blockLayer))
                            {
                                targetPos = new Vector3(0f, -0.5f, 0f);
                            }

                            // Flies toward the camera-relative target, keeps its rotation, shrinks
                            // to the target scale and calls CompletePickup when done.
                            pickupAnimation = new TransformAnimation(Transform)
                            {
                                startPosition = Transform.position,
                                startRotation = Transform.rotation,
                                targetPosition = targetPos,
                                positionTargetTransform = player.mainCameraTr,
                                targetRotation = Transform.rotation,
                                startLocalScale = startScale,
                                targetLocalScale = startScale * pickupTargetScale * config.pickupTargetScale,

                                speed = pickupSettings.pickupSpeed,
                                speedCurve = pickupSettings.speedCurve,
                                OnComplete = CompletePickup
                            };
                            pickupAnimation.Play();

                            inAnimation = true;

                            // Tracked in the player's list until CompletePickup removes it.
                            player.Inventory.PickupList.Add(this);

                            // Wakes the entity so OnUpdate steps the animation.
                            Wake();
                        }
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Moves a pickup's loaded ammo into the player's inventory as a separate pickup of the
        /// ammo type, then starts a half-second cooldown.
        /// </summary>
        public void PickupLoadedType(GameObject instigator)
        {
            if (inAnimation || delayTimer > 0f || HasVendor)
                return;

            if (IsCarryOnlyPickup)
                return;

            if (instigator.TryFindPlayer(out PlayerEntity player))
            {
                // Rolling first makes LoadedCount report rolled ammo for an unlinked pickup.
                if (itemLink == null && lootTable && !hasRolled)
                {
                    RollLootTable();
                }

                InventoryItemConfig loadTypeConfig = LoadedType;
                int loadedCount = LoadedCount;

                // With no ammo only the config's empty sound plays, if it has one.
                if (loadedCount <= 0)
                {
                    if (config.EmptySound)
                    {
                        player.Sounds.PlaySound(config.EmptySound);
                    }
                    return;
                }

                // The ammo type must have a variant for this count and that variant must have a
                // pickup; otherwise the player gives a thinking cue.
                if (loadTypeConfig.TryGetVariant(loadedCount, out InventoryItemConfig itemConfig) && itemConfig.Pickup)
                {
                    // The inventory must be able to stack the count onto existing ammo or fit a
                    // new item of that type.
                    if (player.Inventory.CanStackItemType(loadTypeConfig, loadedCount) || player.Inventory.CanFitItemType(loadTypeConfig))
                    {
                        // A temporary pickup of the ammo variant is spawned here with the loaded
                        // count and picked up normally; if any was taken, the whole count is
                        // subtracted, so 6 loaded becomes 0 and the chamber shows Empty.
                        ItemPickup itemPickup = itemConfig.CreatePickup(tr.position, tr.rotation, null);
                        if (itemPickup)
                        {
                            itemPickup.SetQuantity(loadedCount);
                            if (itemPickup.Pickup(instigator, false) != ItemTransferResult.None)
                            {
                                if (TryGetOrCreateItemLink(out InventoryItem linkedItem))
                                {
                                    itemLink.ModifyLoadedQuantity(-loadedCount);
                                    SetLoadedCount(itemLink.LoadedQuantity);
                                }
                                else
                                {
                                    // Clamped at zero in case the count taken exceeds what is
                                    // stored.
                                    loadedAmmo -= loadedCount;
                                    if (loadedAmmo < 0)
                                        loadedAmmo = 0;

                                    SetLoadedCount(loadedAmmo);
                                }
                            }
                            else
                            {
                                // A temporary pickup the inventory refused is destroyed so it does
                                // not stay in the world.
                                Destroy(itemPickup.gameObject);
                            }
                        }

                        events.OnPickupLoadedType?.Invoke(this, instigator);
                        events.OnPickupLoadedType?.RemoveAllListeners();
                    }
                    else
                    {
                        player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
                    }
                }
                else
                {
                    player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
                }
            }

            // The cooldown is set after every attempt that gets past the guards, successful or
            // not.
            delayTimer = 0.5f;
            Wake();
        }

        /// <summary>
        /// Uses the item straight from the world and hides the pickup afterwards.
        /// </summary>
        public void QuickUse(GameObject instigator)
        {
            if (inAnimation || delayTimer > 0f || HasVendor)
                return;

            if (instigator && instigator.TryFindPlayer(out PlayerEntity player) && TryGetOrCreateItemLink(out InventoryItem linkItem))
            {
                EntityBehaviour owner = linkItem.Owner;

                // An item owned by an AI that is targeting this instigator cannot be quick-used.
                if (owner && owner != player)
                {
                    if (owner is AIEntity ai && ai.HasComponent(AIComponentFlags.Targeting) && ai.Targeting.GetTarget() == instigator)
                    {
                        return;
                    }
                }

                // A bone attacher on the pickup itself or on its parent is detached before use.
                if (TryGetComponent(out EntityBoneAttacher attacher) || (transform.parent != null && transform.parent.TryGetComponent(out attacher)))
                {
                    attacher.Detach();
                }

                // An item held by another entity is taken out of that entity's inventory and
                // detached first.
                if (owner && owner != player)
                {
                    if (owner.TryGetComponent(out EntityInventory ownerInventory))
                    {
                        ownerInventory.RemoveItem(linkItem);
                        isStored = false;
                        ClearAttachment();
                    }
                }

                player.Inventory.UseItem(linkItem);
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Puts out fire, then hands the pickup to the player's placing mode only while the luggage
        /// is open, showing the model first.
        /// </summary>
        public void StartPlacing(GameObject instigator)
        {
            if (TryGetComponent(out EntityFlammable flammable) && flammable.IsBurning)
            {
                flammable.Douse();
            }

            if (instigator.TryFindPlayer(out PlayerEntity player))
            {
                if (player.Equipment.IsLuggageOpen)
                {
                    if (base.model)
                    {
                        base.model.SetRendered(true);
                    }

                    player.Interact.StartPlacing(this, true);

                    events.OnStartPlacing?.Invoke(this, instigator);
                    events.OnStartPlacing.RemoveAllListeners();
                }
            }
        }

        /// <summary>
        /// Instant when the player has pickup animations off, the config has none, or the luggage
        /// is open.
        /// </summary>
        private bool IsInstantPickup(PlayerEntity player)
        {
            if (!player.Interact.PickupAnimations || !config.pickupAnimation)
            {
                return true;
            }

            if (player.Equipment.IsLuggageOpen)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs directly or as the animation's completion callback. On a complete transfer it
        /// parents the pickup under its item, resets its local pose, hides and deactivates it and
        /// clears its Active save flag; in every case OnPickup fires and the one-shot flags are
        /// reset.
        /// </summary>
        private void CompletePickup()
        {
            if (lastInstigator && lastInstigator.TryGetComponent(out PlayerEntity player))
            {
                player.Sounds.PlaySound(config.PickupSound);

                if (shouldEquip)
                {
                    player.Equipment.TrySelectItem(itemLink, WeaponDrawStates.Drawn, false);
                }

                if (transferResult == ItemTransferResult.Complete)
                {
                    // Reparents only when the item still points back at this pickup; the local
                    // reset below runs in either case.
                    if (itemLink.PickupLink == this)
                        Transform.SetParent(itemLink.Transform);

                    Transform.localPosition = Vector3.zero;
                    Transform.localRotation = Quaternion.identity;
                    Transform.localScale = startScale;

                    ShowModel(false);

                    if (physicsBehaviour)
                    {
                        physicsBehaviour.ClearWaterPhysics();
                    }

                    isStored = true;

                    gameObject.SetActive(false);
                    SaveLoadManager.RemoveSaveObjectFlags(gameObject, SaveObjectFlags.Active);

                    player.Inventory.PickupList.Remove(this);

                    OnConvertToItem?.Invoke(itemLink);
                }
            }

            events.OnPickup?.Invoke(lastInstigator);

            inAnimation = false;
            instantPickupDragMode = false;
        }

        /// <summary>
        /// Detaches the pickup from its parent, physics attachment, bone attacher and owning
        /// inventory before it is moved or taken.
        /// </summary>
        public void RemoveAttachments()
        {
            // The owner is the linked item's owner, replaced by the attachment owner when
            // bone-attached.
            EntityBehaviour owner = itemLink ? itemLink.Owner : null;

            if (isAttached)
            {
                owner = attachLink.owner;
            }

            if (recycle)
            {
                recycle.Clear();
            }

            // The parent is captured before unparenting so a bone attacher on the old parent can
            // still be found and detached below.
            Transform parentTr = tr.parent;
            if(tr.parent != null)
            {
                tr.SetParent(null);
            }

            if (physicsBehaviour)
            {
                if(physicsBehaviour.ParentConstraint)
                {
                    physicsBehaviour.ParentConstraint.enabled = false;
                }

                if (physicsBehaviour.IsAttached)
                {
                    physicsBehaviour.ClearAttached();
                }
            }

            if (TryGetComponent(out EntityBoneAttacher attacher) || (parentTr != null && parentTr.TryGetComponent(out attacher)))
            {
                attacher.Detach();
            }

            // The item is removed from any owner's inventory except the game's player, which
            // clears storage and attachment.
            if (owner && owner != GameManager.Player && owner.TryGetComponent(out EntityInventory ownerInventory))
            {
                ownerInventory.RemoveItem(itemLink);
                isStored = false;
                ClearAttachment();
            }

            Wake();
        }
        #endregion

        /// <summary>
        /// Save record built by SaveData and read by LoadData; attachData holds an
        /// EntityBoneAttachData when the pickup was attached to a saved owner.
        /// </summary>
        private struct StateData
        {
            public bool stored;
            public bool attached;
            public bool item;
            public bool drag;
            public bool rolledLoot;
            public bool vendor;
            public int quantity;
            public int loadedQuantity;
            public int actionCount;
            public string loadedType;
            public int[] chamberStates;
            public string keyId;
            public string examineId;
            public object attachData;

            public bool attachFX;
            public SaveFieldTransform attachFXData;
        }
    }
}
