/*
 * Accepts items of one configured inventory type and keeps a fractional item count that is checked
 * against a required threshold and a maximum, and that count drives the shown entity, electrical
 * source, gauge and interaction events. Items arrive in three ways: a carried or placed pickup
 * touching the model, an Interact or PrimaryFire press that drops a matching inventory item and
 * animates it in, or a press without animation that moves counts straight out of the player's
 * inventory. Animated inserts use one cached TransformAnimationSequence. Its segment callbacks
 * either call OnPickupReachTarget at the end, or split the work into OnPickupTransfer and a later
 * OnPickupRelease. OnUpdate advances the sequence and ShouldSleep keeps the entity awake while it
 * runs. The fields targetPickup and instigator carry state from the insert to those callbacks.
 * Saving stores the count and, during an animation, the pickup's identity and quantities so
 * LoadData can finish the insert.
 */
using Elnevel.Animation;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Unity's SelectionBase attribute makes a scene-view click on a child object select this
    /// receptacle's object instead.
    /// </summary>
    [SelectionBase]
    public class ItemReceptacle : EntityBehaviour, ISaveComponent
    {
        [Header("Receptacle")]
        [SerializeField] private InventoryItemConfig itemType;
        /// <summary>
        /// Destination of the generated default animation segment; OnInitialize falls back to this
        /// object's own transform when it is left empty.
        /// </summary>
        [SerializeField] private Transform targetTransform;
        /// <summary>
        /// Start applies this count when no load has set state first, and ShouldSave compares the
        /// live count against it.
        /// </summary>
        [SerializeField] private int startItemCount;
        /// <summary>
        /// When zero or less, the pickup callbacks report success without moving any units.
        /// GetInventoryFilter also uses this value as the requested quantity or loaded count.
        /// </summary>
        [SerializeField] private int itemCost = 1;
        /// <summary>
        /// A float threshold for HasItemCount, and -1 disables it. When partial use is not allowed,
        /// OnInitialize also derives maxItemCount from this value.
        /// </summary>
        [SerializeField] private float requiredItemCount = 1f;
        /// <summary>
        /// A value of -1 means no cap: each transfer moves exactly one unit and HasMaxItemCount is
        /// never true.
        /// </summary>
        [SerializeField] private int maxItemCount = 1;
        /// <summary>
        /// When false, OnInitialize overwrites maxItemCount with the truncated requirement, so
        /// required 3 with max 5 becomes max 3, and the receptacle fills exactly to its
        /// requirement.
        /// </summary>
        [SerializeField] private bool allowUseWhenPartiallyFilled;
        /// <summary>
        /// Units are taken from the item's LoadedQuantity instead of its Quantity, and
        /// touch-delivered pickups with a loaded count of zero are turned away.
        /// </summary>
        [SerializeField] private bool useLoadedCount;
        /// <summary>
        /// Rejects pickups and inventory items whose loaded count is not zero, on both the touch
        /// path and the press path.
        /// </summary>
        [SerializeField] private bool requireEmptyLoadedCount;
        [SerializeField] private PlaceHighlight highlightObject;
        [SerializeField] private SoundSource soundSource;
        /// <summary>
        /// When set, an inserted pickup is never returned or destroyed. It and its item are
        /// deactivated and a new entity of this config is spawned in the same pose.
        /// </summary>
        [SerializeField] private PickupConfig replacementPickup;

        [Header("Dependents")]
        [SerializeField] private EntityBehaviour showEntity;
        [SerializeField] private ElectricalSource electricalSource;
        [SerializeField] private TransformRotate receptacleGauge;
        [SerializeField] private TransformAnimationBuilder animationBuilder;
        [SerializeField] private InteractionEvent OnSuccess;
        [SerializeField] private InteractionEvent OnFail;
        [SerializeField] private InteractionEvent OnPartialSuccess;

        [Header("Pickup")]
        [SerializeField] private bool pickupAfterUse = true;

        [Header("Animation")]
        [SerializeField] private bool playAnimation = true;
        /// <summary>
        /// Indices below zero, past the end, or equal to the last index all resolve to the final
        /// segment in CacheAnimation, and so does any index when there is only one segment.
        /// </summary>
        [SerializeField, Tooltip("At what animation index should the Receptacle transfer its contents, defaults to the last one (-1)")] private int transferAnimationIndex = -1;
        /// <summary>
        /// Touch selects the animated path for pickups that touch the model, and Interact selects
        /// it for the two button presses. Either flag counts only while playAnimation is true.
        /// </summary>
        [SerializeField, EnumMask] private AnimationFlags animationFlags = AnimationFlags.Touch;
        [SerializeField] private float animationSpeed = 2f;
        /// <summary>
        /// Only used by the default segment that TryInsertPickup generates when the builder has no
        /// segments.
        /// </summary>
        [SerializeField] private Vector3 animationTargetScale = Vector3.one;

        [Header("Events")]
        [SerializeField] private bool createInputEvents = true;

        [Header("Load Events")]
        [SerializeField] private UnityEngine.Events.UnityEvent OnLoadSuccess;
        [SerializeField] private UnityEngine.Events.UnityEvent OnLoadPartialSuccess;

        /// <summary>
        /// This is the id returned by GetEntityTypeId and is shared by every receptacle instance.
        /// </summary>
        private static PropertyName entityTypeId = "entity_receptacle";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// A float, so RemoveItemQuantity can leave fractions. SetItemCount clamps it at zero,
        /// while the insert paths add to it directly.
        /// </summary>
        private float itemCount;
        /// <summary>
        /// The last object that delivered items. It is passed to every event, saved by id, and
        /// reused by SetItemCount when it fires OnSuccess.
        /// </summary>
        private GameObject instigator;
        /// <summary>
        /// Set before an insert and read by the segment callbacks. OnPickupTransfer leaves it set
        /// so that OnPickupRelease can still reach the same pickup.
        /// </summary>
        private ItemPickup targetPickup;
        /// <summary>
        /// Created lazily on the first animated insert and then retargeted to each new pickup
        /// instead of being rebuilt.
        /// </summary>
        private TransformAnimationSequence animationSequence;

        /// <summary>
        /// Checking HasCachedAnimation first keeps this false, and avoids touching the sequence,
        /// before the first animated insert.
        /// </summary>
        public bool InAnimation => HasCachedAnimation && animationSequence.IsRunning;
        /// <summary>
        /// Example: with a requirement of 3, a count of 2.5 gives false and a count of 3 gives
        /// true. A requirement of -1 always gives false.
        /// </summary>
        public bool HasItemCount => requiredItemCount != -1f && itemCount >= requiredItemCount;
        public bool HasMaxItemCount => maxItemCount != -1 && itemCount >= maxItemCount;
        /// <summary>
        /// Float division because itemCount is a float: a count of 2 with a maximum of 4 gives 0.5.
        /// </summary>
        public float ReceptacleFillPercentage => itemCount / maxItemCount;
        public float ItemCount => itemCount;
        public int MaximumItemCount => maxItemCount;

        private bool HasCachedAnimation { get; set; }
        /// <summary>
        /// Set by SetItemCount and LoadData. When a load has already restored state before Start
        /// runs, Start skips applying startItemCount.
        /// </summary>
        private bool HasSetup { get; set; }
        /// <summary>
        /// The "as" cast yields null when the base config is a different type. It is only read for
        /// TransferSound.
        /// </summary>
        private ItemReceptacleConfig config => base.config as ItemReceptacleConfig;

        /// <summary>
        /// The pickup fields are only filled by SaveData while an animation is running, and
        /// otherwise keep their default values.
        /// </summary>
        public struct StateData
        {
            public float itemCount;
            public int pickupQuantity;
            public int pickupLoadedQuantity;

            public SaveObjectId pickupId;
            public SaveObjectId instigatorId;
        }

        /// <summary>
        /// Bit values, so Interact and Touch can both be set through the EnumMask inspector field.
        /// </summary>
        public enum AnimationFlags
        {
            None = 0,
            Interact = 1 << 0,
            Touch = 1 << 1
        }

        private const string loadID = "receptacle";
        public string LoadID => loadID;
        /// <summary>
        /// Example: with a start count of 0, a count of 0 and no running animation, nothing is
        /// written, and Start later reapplies the start count.
        /// </summary>
        public bool ShouldSave => itemCount != startItemCount || (HasCachedAnimation && animationSequence.IsRunning);
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        /// <summary>
        /// Always stores the count and the instigator when it has an id. During an animation it
        /// also stores the in-flight pickup so LoadData can complete the insert without replaying
        /// it.
        /// </summary>
        public object SaveData()
        {
            StateData state = new StateData()
            {
                itemCount = itemCount
            };

            if (HasCachedAnimation && animationSequence.IsRunning)
            {
                // When the transfer is tied to the final segment, no count has moved yet, so the
                // pickup's quantities are stored with its id. LoadData then writes them back and
                // finishes the transfer. When an earlier segment does the transfer, the id and the
                // pickup's remaining quantities are kept.
                if (transferAnimationIndex == -1 || transferAnimationIndex >= animationSequence.SegmentCount - 1)
                {
                    // The comparison goes through Unity's implicit bool conversion, so a destroyed
                    // pickup is treated the same as no pickup.
                    if (targetPickup != false)
                    {
                        if (SaveLoadManager.TryGetGameObjectSaveId(targetPickup.gameObject, out SaveObjectId pickupId))
                        {
                            state.pickupId = pickupId;
                        }

                        if (targetPickup.TryGetOrCreateItemLink(out InventoryItem item))
                        {
                            state.pickupQuantity = item.Quantity;
                            state.pickupLoadedQuantity = item.LoadedQuantity;
                        }
                    }
                }
                else
                {
                    if (targetPickup != false && SaveLoadManager.TryGetGameObjectSaveId(targetPickup.gameObject, out SaveObjectId pickupId))
                    {
                        state.pickupId = pickupId;
                    }

                    if (targetPickup != false && targetPickup.TryGetOrCreateItemLink(out InventoryItem item))
                    {
                        state.pickupQuantity = item.Quantity;
                        state.pickupLoadedQuantity = item.LoadedQuantity;
                    }
                }
            }

            // The instigator is stored whenever it still exists and the save manager knows it,
            // even when no animation is running.
            if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out SaveObjectId instigatorId))
            {
                state.instigatorId = instigatorId;
            }

            return state;
        }

        /// <summary>
        /// Restores the instigator first, because the insert completion below and the events pass
        /// it on. A resolved pickup means an insert was in flight; otherwise only the count is
        /// restored.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;

            if (SaveLoadManager.TryFindGameObject(data.instigatorId, out GameObject instigatorObject))
            {
                instigator = instigatorObject;
            }

            if (SaveLoadManager.TryFindGameObject(data.pickupId, out GameObject pickupObject) && pickupObject.TryGetComponent(out ItemPickup pickup))
            {
                targetPickup = pickup;
                // The saved quantities are written back before OnPickupReachTarget runs, so the
                // units it moves come from the restored state.
                if (pickup.TryGetOrCreateItemLink(out InventoryItem item))
                {
                    item.SetQuantity(data.pickupQuantity);
                    item.SetLoadedQuantity(data.pickupLoadedQuantity);
                }

                // Assigned directly instead of through SetItemCount, so the reach-target step adds
                // the pickup's units on top of the saved count. HasSetup stops Start from
                // resetting it.
                itemCount = data.itemCount;
                HasSetup = true;
                OnPickupReachTarget(instigator);
            }
            else
            {
                // With instant set to true, the gauge snaps to its value instead of animating
                // after a load.
                SetItemCount(data.itemCount, true);
            }

            // Both events fire when the requirement is met. OnLoadPartialSuccess fires alone for
            // any count above zero that is still below the requirement.
            if (HasItemCount)
            {
                OnLoadSuccess.Invoke();
                OnLoadPartialSuccess.Invoke();
            }
            else
            {
                if (itemCount > 0f)
                {
                    OnLoadPartialSuccess.Invoke();
                }
            }
        }

        /// <summary>
        /// Handler for the model's OnTryGameObjectTouch. It returns true only when an animated
        /// insert has started, and false for rejections and for immediate inserts.
        /// </summary>
        private bool TryGameObjectTouch(GameObject gameObject)
        {
            // A full receptacle, or one that is still animating an earlier pickup, ignores
            // anything that touches it.
            if (HasMaxItemCount || InAnimation)
            {
                return false;
            }

            if (gameObject.TryFindEntity(out ItemPickup pickup) && pickup.ItemType == itemType)
            {
                // A pickup without PhysicsBehaviour skips the carried check, and the instigator
                // from the previous insert stays in place.
                if (pickup.TryGetComponent(out PhysicsBehaviour pickupPhysics))
                {
                    // Only pickups that are being carried or placed are accepted, while a loose
                    // pickup resting against the model is rejected.
                    if (pickupPhysics.IsCarried || pickupPhysics.IsPlacing)
                    {
                        if (pickupPhysics.IsCarried)
                        {
                            instigator = pickupPhysics.Carrier;
                        }
                        else
                        {
                            instigator = pickupPhysics.Instigator;
                        }

                        if (instigator.TryFindPlayer(out PlayerEntity player))
                        {
                            bool pickupHasLoadedCount = pickup.LoadedCount != 0;
                            // Example: with useLoadedCount set, a pickup whose LoadedCount is 0 is
                            // refused. With requireEmptyLoadedCount set, a LoadedCount of 2 is
                            // refused. Either way the player plays the think cue.
                            if ((useLoadedCount && !pickupHasLoadedCount) || (requireEmptyLoadedCount && pickupHasLoadedCount))
                            {
                                player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
                                return false;
                            }

                            // The player releases the pickup first, so the receptacle's animation
                            // or callbacks take over its transform.
                            if (pickupPhysics.IsCarried)
                            {
                                player.Interact.ClearCarry();
                            }
                            else
                            {
                                player.Interact.CancelPlacement();
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                targetPickup = pickup;

                // With the Touch flag the pickup animates in and the method returns true. Without
                // it the insert completes right away and the method falls through to false.
                if (ShouldPlayAnimation(AnimationFlags.Touch))
                {
                    return TryInsertPickup(pickup, instigator);
                }
                else
                {
                    OnPickupReachTarget(instigator);
                }
            }

            return false;
        }

        /// <summary>
        /// Start callback of an earlier transfer segment. It moves units and fires the count events
        /// but leaves the pickup where it is for OnPickupRelease to dispose of or return.
        /// </summary>
        private void OnPickupTransfer(GameObject instigator)
        {
            bool success = false;

            if (targetPickup)
            {
                if (itemCost > 0)
                {
                    if (targetPickup.TryGetOrCreateItemLink(out InventoryItem item))
                    {
                        int itemQuantity = useLoadedCount ? item.LoadedQuantity : item.Quantity;
                        // Example: max 4, count 1 and quantity 5 give min(3, 5) = 3. With max -1
                        // exactly one unit moves no matter the quantity.
                        int deltaItems = 1;
                        if (maxItemCount != -1)
                        {
                            // The cast truncates the remaining room: a maximum of 4 with a count
                            // of 1.5 gives 2.
                            deltaItems = Mathf.Min((int)(maxItemCount - itemCount), itemQuantity);
                        }

                        if (deltaItems > 0)
                        {
                            if (useLoadedCount)
                            {
                                item.ModifyLoadedQuantity(-deltaItems);
                            }
                            else
                            {
                                item.ModifyQuantity(-deltaItems);
                            }

                            itemCount += deltaItems;
                        }

                        if (HasMaxItemCount)
                        {
                            success = true;
                        }
                        else
                        {
                            if (HasItemCount)
                            {
                                success = true;
                            }

                            OnPartialSuccess?.Invoke(instigator);

                            if (receptacleGauge)
                            {
                                receptacleGauge.SetRotatePercentage(ReceptacleFillPercentage, null, false, false);
                            }
                        }
                    }
                }
                else
                {
                    // With an itemCost of zero or less, a pickup counts as success without its
                    // quantities or the count changing.
                    success = true;
                }
            }

            if (success)
            {
                if (electricalSource)
                {
                    electricalSource.UpdateFuelState(true);
                }

                if (receptacleGauge)
                {
                    receptacleGauge.SetRotatePercentage(ReceptacleFillPercentage, null, false, false);
                }

                OnPartialSuccess?.Invoke(instigator);
                OnSuccess?.Invoke(instigator);
            }
            else
            {
                OnFail?.Invoke(instigator);
            }
        }

        /// <summary>
        /// Completion callback of the final segment when the transfer happened earlier. It changes
        /// no count and only disposes of, replaces or returns the pickup, then shows the entity and
        /// plays the sound on success.
        /// </summary>
        private void OnPickupRelease(GameObject instigator)
        {
            bool success = false;
            bool isPhysicsActive = false;
            if (targetPickup)
            {
                if (itemCost > 0)
                {
                    if (targetPickup.TryGetOrCreateItemLink(out InventoryItem item))
                    {
                        int itemQuantity = useLoadedCount ? item.LoadedQuantity : item.Quantity;
                        if (targetPickup.Model && showEntity && showEntity.Model)
                        {
                            targetPickup.Model.TransferLightData(showEntity.Model);
                        }

                        // The pickup link is cleared before deactivation. The global spawn flag is
                        // raised only around the CreateEntity call and lowered straight after.
                        if (replacementPickup)
                        {
                            Vector3 position = targetPickup.transform.position;
                            Quaternion rotation = targetPickup.transform.rotation;

                            item.ClearPickupLink();
                            targetPickup.gameObject.SetActive(false);
                            item.gameObject.SetActive(false);

                            SaveLoadManager.SetGlobalSpawnFlag(true);
                            replacementPickup.CreateEntity<ItemPickup>(position, rotation);
                            SaveLoadManager.SetGlobalSpawnFlag(false);
                        }
                        else
                        {
                            // The pickup and its item are destroyed only when counting Quantity
                            // and nothing is left. In loaded-count mode the pickup survives an
                            // empty loaded count.
                            if (!useLoadedCount && item.Quantity <= 0)
                            {
                                item.ClearPickupLink();
                                Destroy(item.gameObject);
                                Destroy(targetPickup.gameObject);
                            }
                            else
                            {
                                // A pickup that has units left goes back to the instigator when
                                // pickupAfterUse allows it. DelayTimer is zeroed so the pickup can
                                // be collected at once; otherwise it drops back into the world
                                // under physics.
                                if (instigator)
                                {
                                    if (targetPickup.Model && targetPickup.Model.Interaction)
                                    {
                                        targetPickup.Model.Interaction.SetSelectable(true);
                                    }

                                    if (pickupAfterUse && targetPickup.AllowInventoryPickup(instigator))
                                    {
                                        targetPickup.DelayTimer = 0f;
                                        targetPickup.Pickup(instigator.gameObject);
                                    }
                                    else
                                    {
                                        isPhysicsActive = true;
                                    }
                                }
                            }
                        }

                        // Below the maximum, the receptacle becomes selectable again so another
                        // item can be inserted.
                        if (HasMaxItemCount)
                        {
                            success = true;
                        }
                        else
                        {
                            if (HasItemCount)
                            {
                                success = true;
                            }

                            if (base.model && base.model.Interaction)
                            {
                                base.model.Interaction.SetSelectable(true);
                            }
                        }
                    }
                }
                else
                {
                    success = true;
                    isPhysicsActive = true;
                }
            }

            if (success)
            {
                if (showEntity)
                {
                    showEntity.gameObject.SetActive(true);
                }

                if (soundSource && config.TransferSound)
                {
                    soundSource.Play(config.TransferSound, instigator);
                }
            }
            else
            {
                OnFail?.Invoke(instigator);
            }

            // Undoes what TryInsertPickup switched off, but only for a pickup that stays in the
            // world and is not collected.
            if (isPhysicsActive && targetPickup != null && targetPickup.TryGetComponent(out PhysicsBehaviour physics))
            {
                physics.SetCollidable(true);
                physics.SetKinematic(false);
                physics.SetGravity(true);
            }

            // Clear pickup cache
            targetPickup = null;
        }

        /// <summary>
        /// Single-step completion that moves units, updates dependents and disposes of or returns
        /// the pickup together. It is reached from the final segment, from non-animated touch and
        /// insert paths, and from LoadData.
        /// </summary>
        private void OnPickupReachTarget(GameObject instigator)
        {
            bool success = false;
            bool isPhysicsActive = false;
            if (targetPickup)
            {
                if (itemCost > 0)
                {
                    if (targetPickup.TryGetOrCreateItemLink(out InventoryItem item))
                    {
                        int itemQuantity = useLoadedCount ? item.LoadedQuantity : item.Quantity;
                        int deltaItems = 1;
                        if (maxItemCount != -1)
                        {
                            deltaItems = Mathf.Min((int)(maxItemCount - itemCount), itemQuantity);
                        }

                        if (deltaItems > 0)
                        {
                            if (useLoadedCount)
                            {
                                item.ModifyLoadedQuantity(-deltaItems);
                            }
                            else
                            {
                                item.ModifyQuantity(-deltaItems);
                            }

                            itemCount += deltaItems;

                            // Light data is passed to the shown entity only when units actually
                            // moved.
                            if (targetPickup.Model && showEntity && showEntity.Model)
                            {
                                targetPickup.Model.TransferLightData(showEntity.Model);
                            }
                        }

                        if (replacementPickup)
                        {
                            Vector3 position = targetPickup.transform.position;
                            Quaternion rotation = targetPickup.transform.rotation;

                            item.ClearPickupLink();
                            targetPickup.gameObject.SetActive(false);
                            item.gameObject.SetActive(false);

                            SaveLoadManager.SetGlobalSpawnFlag(true);
                            replacementPickup.CreateEntity<ItemPickup>(position, rotation);
                            SaveLoadManager.SetGlobalSpawnFlag(false);
                        }
                        else
                        {
                            if (!useLoadedCount && item.Quantity <= 0)
                            {
                                item.ClearPickupLink();
                                Destroy(item.gameObject);
                                Destroy(targetPickup.gameObject);
                            }
                            else
                            {
                                if (instigator)
                                {
                                    if (targetPickup.Model && targetPickup.Model.Interaction)
                                    {
                                        targetPickup.Model.Interaction.SetSelectable(true);
                                    }

                                    if (pickupAfterUse && targetPickup.AllowInventoryPickup(instigator))
                                    {
                                        targetPickup.DelayTimer = 0f;
                                        targetPickup.Pickup(instigator.gameObject);
                                    }
                                    else
                                    {
                                        isPhysicsActive = true;
                                    }
                                }
                            }
                        }

                        if (HasMaxItemCount)
                        {
                            success = true;
                        }
                        else
                        {
                            if (HasItemCount)
                            {
                                success = true;
                            }

                            if (base.model && base.model.Interaction)
                            {
                                base.model.Interaction.SetSelectable(true);
                            }

                            OnPartialSuccess?.Invoke(instigator);

                            if (receptacleGauge)
                            {
                                receptacleGauge.SetRotatePercentage(ReceptacleFillPercentage, null, false, false);
                            }
                        }
                    }
                }
                else
                {
                    success = true;
                    isPhysicsActive = true;
                }
            }

            // Success fires OnPartialSuccess before OnSuccess, turns on the shown entity and
            // refreshes fuel and the gauge with the new count.
            if (success)
            {
                if (showEntity)
                {
                    showEntity.gameObject.SetActive(true);
                }

                if (electricalSource)
                {
                    electricalSource.UpdateFuelState(true);
                }

                if (receptacleGauge)
                {
                    receptacleGauge.SetRotatePercentage(ReceptacleFillPercentage, null, false, false);
                }

                OnPartialSuccess?.Invoke(instigator);
                OnSuccess?.Invoke(instigator);

                if (soundSource && config.TransferSound)
                {
                    soundSource.Play(config.TransferSound, instigator);
                }
            }
            else
            {
                OnFail?.Invoke(instigator);
            }

            if (isPhysicsActive && targetPickup != null && targetPickup.TryGetComponent(out PhysicsBehaviour physics))
            {
                physics.SetCollidable(true);
                physics.SetKinematic(false);
                physics.SetGravity(true);
            }

            // Clear pickup cache
            targetPickup = null;
        }

        /// <summary>
        /// Both actions are bound to handlers with the same behaviour, so either button inserts
        /// items.
        /// </summary>
        private void CreateInputEvents()
        {
            AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
            AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryFirePress);
        }

        /// <summary>
        /// The highlight appears only while the receptacle is not full, not animating, and the
        /// player's hands are empty. Its valid state shows whether the inventory passes
        /// GetInventoryFilter.
        /// </summary>
        public override void OnInputSelect(GameObject instigator)
        {
            base.OnInputSelect(instigator);
            if (!HasMaxItemCount && highlightObject)
            {
                if (!InAnimation && instigator.TryFindPlayer(out PlayerEntity player) && !player.Interact.IsCarrying)
                {
                    highlightObject.Show();
                    if (player.Inventory.HasItemQuantity(itemType, GetInventoryFilter()))
                    {
                        highlightObject.SetValidState(true);
                    }
                    else
                    {
                        highlightObject.SetValidState(false);
                    }
                }
                else
                {
                    highlightObject.Hide();
                }
            }
        }

        public override void OnInputDeselect(GameObject instigator)
        {
            base.OnInputDeselect(instigator);

            // A full receptacle has already hidden its highlight in SetItemCount or
            // TransferItemCount, so it is left alone here.
            if (!HasMaxItemCount && highlightObject)
            {
                highlightObject.Hide();
            }
        }

        private void OnInputInteractPress(GameObject instigator)
        {
            if (HasMaxItemCount || InAnimation)
            {
                return;
            }

            // With the Interact flag an item is dropped and animated in. Without it counts move
            // straight from the inventory and no pickup appears.
            if (ShouldPlayAnimation(AnimationFlags.Interact))
            {
                TryFindAndInsertItemPickup(instigator);
            }
            else
            {
                TransferItemCount(instigator);
            }
        }

        private void OnInputPrimaryFirePress(GameObject instigator)
        {
            if (HasMaxItemCount || InAnimation)
            {
                return;
            }

            if (ShouldPlayAnimation(AnimationFlags.Interact))
            {
                TryFindAndInsertItemPickup(instigator);
            }
            else
            {
                TransferItemCount(instigator);
            }
        }

        /// <summary>
        /// Unsubscribes the touch handler added in OnInitialize and removes this object from the
        /// save manager.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.OnTryGameObjectTouch -= TryGameObjectTouch;
            }
            
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        /// <summary>
        /// Runs the setup that Start and the touch handler depend on: the default target, the touch
        /// subscription and the maximum override.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            if (targetTransform == null)
            {
                targetTransform = transform;
            }

            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.OnTryGameObjectTouch += TryGameObjectTouch;
            }

            if (!allowUseWhenPartiallyFilled)
            {
                // Example: a requirement of 2 makes the maximum 2, so the first fill that meets
                // the requirement also fills the receptacle.
                maxItemCount = (int)requiredItemCount;
            }
        }

        /// <summary>
        /// Applies the start count unless a load already set state, and registers itself as a save
        /// component only after that.
        /// </summary>
        private void Start()
        {
            if (!HasSetup)
            {
                if (highlightObject)
                {
                    highlightObject.Hide();
                }

                SetItemCount(startItemCount, true);
            }

            if (createInputEvents)
            {
                CreateInputEvents();
            }

            SaveLoadManager.AddSaveComponent(this, this);
        }

        /// <summary>
        /// The sequence does not run itself. It advances only while this update runs, which
        /// ShouldSleep keeps going during an animation.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (InAnimation)
            {
                animationSequence.Update(deltaTime);
            }
        }

        protected override bool ShouldSleep()
        {
            if (InAnimation)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the sequence from the builder, or as a single segment, and wires the callbacks
        /// once. TryInsertPickup then reuses it for every pickup.
        /// </summary>
        private void CacheAnimation()
        {
            if (animationBuilder.SegmentCount > 0)
            {
                animationSequence = new TransformAnimationSequence(targetTransform, animationBuilder);
            }
            else
            {
                animationSequence = new TransformAnimationSequence(targetTransform, 1);
            }

            // Example with 3 segments: an index of 1 calls OnPickupTransfer at the start of
            // segment 1 and OnPickupRelease at the end of segment 2. An index of -1, 2 or 5 calls
            // OnPickupReachTarget at the end of segment 2.
            if (transferAnimationIndex <= -1 || transferAnimationIndex >= animationSequence.SegmentCount || animationSequence.SegmentCount <= 1 || transferAnimationIndex == animationSequence.SegmentCount - 1)
            {
                int finalAnimationIndex = animationSequence.SegmentCount - 1;
                TransformAnimationSequence.AnimationSegment segment = animationSequence.GetSegment(finalAnimationIndex);
                segment.OnCompleteDynamic = OnPickupReachTarget;
                animationSequence.SetSegment(finalAnimationIndex, segment);
            }
            else
            {
                int finalAnimationIndex = animationSequence.SegmentCount - 1;
                TransformAnimationSequence.AnimationSegment transferSegment = animationSequence.GetSegment(transferAnimationIndex);
                TransformAnimationSequence.AnimationSegment finalSegment = animationSequence.GetSegment(finalAnimationIndex);

                transferSegment.OnStartDynamic = OnPickupTransfer;  
                finalSegment.OnCompleteDynamic = OnPickupRelease;

                animationSequence.SetSegment(transferAnimationIndex, transferSegment); 
                animationSequence.SetSegment(finalAnimationIndex, finalSegment);
            }

            HasCachedAnimation = true;
        }

        /// <summary>
        /// Sets the count directly, clamping negatives to zero, and refreshes every dependent. It
        /// fires OnSuccess whenever the result meets the requirement, even when the count did not
        /// rise.
        /// </summary>
        public void SetItemCount(float count, bool instant)
        {
            itemCount = count;
            if (itemCount < 0f)
            {
                itemCount = 0f;
            }

            if (HasItemCount)
            {
                OnSuccess?.Invoke(instigator);
                if (HasMaxItemCount && highlightObject)
                {
                    highlightObject.Hide();
                }
            }

            if (electricalSource)
            {
                electricalSource.UpdateFuelState(true);
            }

            if (receptacleGauge)
            {
                // Instant snaps the gauge, for startup and loading. Otherwise the gauge animates,
                // for the removal and preset methods.
                if (instant)
                {
                    receptacleGauge.ForceSetRotatePercentage(ReceptacleFillPercentage);
                }
                else
                {
                    receptacleGauge.SetRotatePercentage(ReceptacleFillPercentage, null, true, false);
                }
            }

            if (showEntity)
            {
                showEntity.gameObject.SetActive(HasItemCount);
            }

            if (base.model && base.model.Interaction)
            {
                // The receptacle stays selectable exactly while it is below its maximum, and an
                // uncapped receptacle stays selectable.
                base.model.Interaction.SetSelectable(!HasMaxItemCount);
            }

            HasSetup = true;
        }

        /// <summary>
        /// Example: a count of 2 minus 5 gives -3, which SetItemCount clamps to 0.
        /// </summary>
        public void RemoveItemCount(int count)
        {
            SetItemCount(itemCount - count, false);
        }

        public void RemoveItemQuantity(float quantity)
        {
            SetItemCount(itemCount - quantity, false);
        }

        /// <summary>
        /// Does nothing when the requirement is disabled with -1.
        /// </summary>
        public void SetToRequiredItemCount()
        {
            if (requiredItemCount == -1)
            {
                return;
            }

            SetItemCount(requiredItemCount, false);
        }

        public void SetToMaxiumItemCount()
        {
            if (maxItemCount == -1)
            {
                return;
            }

            SetItemCount(maxItemCount, false);
        }

        /// <summary>
        /// Takes one matching item out of the player's inventory as a world pickup and animates it
        /// in. The room check only decides whether anything is dropped, and the units are moved
        /// later by the segment callbacks.
        /// </summary>
        private bool TryFindAndInsertItemPickup(GameObject instigator)
        {
            int itemQuantity;
            int deltaItems;
            bool success = false;
            if (instigator.TryFindPlayer(out PlayerEntity player) && player.Inventory.TryFindItem(itemType, GetInventoryFilter(), out InventoryItem item))
            {
                itemQuantity = useLoadedCount ? item.LoadedQuantity : item.Quantity;
                if (requireEmptyLoadedCount && item.LoadedQuantity != 0)
                {
                    success = false;
                }
                else
                {
                    if (maxItemCount != -1)
                    {
                        deltaItems = Mathf.Min((int)(maxItemCount - itemCount), itemQuantity);
                    }
                    else
                    {
                        deltaItems = 1;
                    }

                    // When there is no room, for example a count equal to the maximum or an empty
                    // quantity, nothing is dropped and the think cue plays.
                    if (deltaItems > 0)
                    {
                        ItemPickup pickup = player.Inventory.DropItem(item);
                        success = TryInsertPickup(pickup, instigator);
                    }
                }
            }

            if (!success && player != null)
            {
                player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
            }

            return success;
        }

        /// <summary>
        /// Stores the pickup and instigator for the callbacks, and freezes the pickup by removing
        /// collision and gravity and making it kinematic and unselectable. It then animates or
        /// completes at once, and always returns true.
        /// </summary>
        private bool TryInsertPickup(ItemPickup pickup, GameObject instigator)
        {
            targetPickup = pickup;
            this.instigator = instigator;

            if (pickup.TryGetComponent(out PhysicsBehaviour physics))
            {
                physics.SetCollidable(false);
                physics.SetGravity(false);
                physics.SetKinematic(true);
            }

            if (pickup.Model && pickup.Model.Interaction)
            {
                pickup.Model.Interaction.SetSelectable(false);
            }

            if (playAnimation)
            {
                if (!HasCachedAnimation)
                {
                    CacheAnimation();
                }

                // The cached sequence is pointed at this pickup's transform, because it is shared
                // across inserts.
                animationSequence.SetTransform(pickup.Transform);
                animationSequence.SetInstigator(instigator);

                // The generated segment moves from the pickup's current pose to the target
                // transform, with a zero offset and no rotation, and scales it to
                // animationTargetScale. The curve holds a constant value of 1.
                if (animationBuilder.SegmentCount <= 0)
                {
                    TransformAnimationSequence.AnimationSegment segment = animationSequence.GetSegment(0);
                    segment.propertyFlags = TransformPropertyFlags.All;
                    segment.speed = animationSpeed;
                    segment.speedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
                    segment.startPosition = pickup.Position;
                    segment.targetPositionTransform = targetTransform;
                    segment.targetPosition = Vector3.zero;
                    segment.startRotation = pickup.Rotation;
                    segment.targetRotationTransform = targetTransform;
                    segment.targetRotation = Quaternion.Euler(Vector3.zero);
                    segment.startScale = pickup.Transform.localScale;
                    segment.targetScale = animationTargetScale;
                    animationSequence.SetSegment(0, segment);
                }

                animationSequence.Play();
                // Wakes the entity so OnUpdate drives the sequence.
                Wake();
            }
            else
            {
                OnPickupReachTarget(instigator);
            }

            if (highlightObject)
            {
                highlightObject.Hide();
            }

            // The receptacle refuses selection until a completion callback makes it selectable
            // again below the maximum.
            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.SetSelectable(false);
            }

            return true;
        }

        /// <summary>
        /// Moves units straight from the inventory without any pickup or animation. Returns true
        /// when the receptacle is already full or the requirement is met afterwards.
        /// </summary>
        public bool TransferItemCount(GameObject instigator)
        {
            if (HasMaxItemCount)
            {
                return true;
            }

            bool success = false;
            this.instigator = instigator;
            if (instigator.TryFindPlayer(out PlayerEntity player))
            {
                int itemQuantity;
                int deltaItems;
                InventoryItem item;
                // Kept so partial progress can be told apart from no progress when the requirement
                // is still unmet.
                float previousItemCount = itemCount;
                // When maxItemCount is -1, the loop moves one unit and then stops.
                // The deltaItems check below stops the loop when an item has no count left to
                // give.
                while ((maxItemCount == -1 || itemCount < maxItemCount) && player.Inventory.TryFindItem(itemType, out item))
                {
                    itemQuantity = useLoadedCount ? item.LoadedQuantity : item.Quantity;
                    if (maxItemCount != -1)
                    {
                        deltaItems = Mathf.Min((int)(maxItemCount - itemCount), itemQuantity);
                    }
                    else
                    {
                        deltaItems = 1;
                    }

                    if (deltaItems <= 0)
                    {
                        break;
                    }
                    
                    if (useLoadedCount)
                    {
                        item.ModifyLoadedQuantity(-deltaItems);
                    }
                    else
                    {
                        item.ModifyQuantity(-deltaItems);
                    }

                    itemCount += deltaItems;
                    // Quantity is checked even in loaded-count mode, so an item whose loaded count
                    // ran out stays in the inventory.
                    if (item.Quantity <= 0)
                    {
                        player.Inventory.DestroyItem(item);
                    }

                    if (maxItemCount == -1)
                    {
                        break;
                    }
                }

                if (HasItemCount)
                {
                    OnSuccess?.Invoke(instigator);
                    OnPartialSuccess?.Invoke(instigator);

                    if (receptacleGauge)
                    {
                        receptacleGauge.SetRotatePercentage(ReceptacleFillPercentage, null, false, false);
                    }

                    if (electricalSource)
                    {
                        electricalSource.UpdateFuelState(true);
                    }

                    if (showEntity)
                    {
                        showEntity.gameObject.SetActive(true);
                    }

                    // Once full, the highlight hides and the receptacle stops being selectable.
                    if (HasMaxItemCount)
                    {
                        if (highlightObject)
                        {
                            highlightObject.Hide();
                        }

                        if (base.model && base.model.Interaction)
                        {
                            base.model.Interaction.SetSelectable(false);
                        }
                    }

                    if (soundSource && config.TransferSound)
                    {
                        soundSource.Play(config.TransferSound, instigator);
                    }

                    success = true;
                }
                else
                {
                    // Partial progress still refreshes the gauge and fires OnPartialSuccess before
                    // the failure event and the think cue.
                    if (itemCount > previousItemCount)
                    {
                        OnPartialSuccess?.Invoke(instigator);

                        if (receptacleGauge)
                        {
                            receptacleGauge.SetRotatePercentage(ReceptacleFillPercentage, null, false, false);
                        }
                    }

                    OnFail?.Invoke(instigator);
                    player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
                }
            }

            return success;
        }

        /// <summary>
        /// Example: with animationFlags set to Touch, a request for Interact gives false and the
        /// press path moves counts directly.
        /// </summary>
        private bool ShouldPlayAnimation(AnimationFlags flags)
        {
            return playAnimation && (animationFlags & flags) != 0;
        }

        /// <summary>
        /// The filter is shared by the highlight check and the item search. Quantity is always
        /// flagged. In loaded-count mode the quantity becomes 1 and the loaded count takes
        /// itemCost; otherwise the quantity takes itemCost.
        /// </summary>
        private InventoryFilterParams GetInventoryFilter()
        {
            InventoryFilterParams filterParams = InventoryFilterParams.Default;
            int cost = itemCost;
            filterParams.AddItemFlags(InventoryItemPropertyFlags.Quantity);
            if (useLoadedCount)
            {
                filterParams.AddItemFlags(InventoryItemPropertyFlags.LoadedCount);
                filterParams.quantity = 1;
                filterParams.loadedCount = cost;
            }
            else
            {
                filterParams.quantity = cost;
            }

            return filterParams;
        }
    }
}
