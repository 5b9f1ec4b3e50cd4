/*
 * Tracks sellable item pickups resting in a trigger volume, totals their sell value into a
 * currency stacker, and animates a printed receipt that lists them. Trigger callbacks gather
 * candidates into a pending list. Update moves the ones that have settled into the counted set and
 * drops counted ones that start moving or get handled. Every change restarts a debounce timer, and
 * the stacker display and change snapshot refresh only after the set stays unchanged for
 * updateDelay seconds. Collecting the stacker destroys every counted pickup and empties the
 * receipt.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Languages;
using Elnevel.Sound;
using Elnevel.UI;

namespace Elnevel.World
{
    public class MerchantShopScale : MonoBehaviour
    {
        /// <summary>
        /// Used only to play the merchant's failure cue when something unsellable enters the
        /// trigger; it may be left unassigned.
        /// </summary>
        [SerializeField] private ShopManager shopManager = null;
        /// <summary>
        /// Holds the running value. Its OnCollected event is subscribed in Awake, and its
        /// CanBeCollected flag drives the receipt collider every frame.
        /// </summary>
        [SerializeField] private CurrencyStacker stacker = null;

        [SerializeField] private Transform receiptOrigin = null;
        [SerializeField] private Transform receipt = null;
        [SerializeField] private BoxCollider receiptCollider = null;
        [SerializeField] private RenderTexture receiptRT = null;
        [SerializeField] private ShopReceiptUI shopReceiptUI = null;
        [SerializeField] private AnimationCurve receiptAnimCurve = null;
        /// <summary>
        /// Length of one retract or expand leg; the curve is sampled at animationTimer divided by
        /// this, clamped to 0..1.
        /// </summary>
        [SerializeField] private float receiptAnimationTime = 0.0f;

        [SerializeField] private SoundSource receiptSoundSource = null;

        [Tooltip("Time (in seconds) that the scale must be inactive before updating the receipt or number cards.")]
        [SerializeField] private float updateDelay = 1.0f;

        /// <summary>
        /// Pickups currently counted toward the value; membership changes only through
        /// TryAddItemPickup, TryRemoveItemPickup and OnCollected.
        /// </summary>
        private readonly List<ItemPickup> pickups = new();
        /// <summary>
        /// Snapshot of the counted set, with the quantities and loaded counts below, taken when the
        /// debounce last completed; PickupsChangedSinceUpdate compares against it.
        /// </summary>
        private readonly List<ItemPickup> lastUpdatePickups = new();
        private readonly Dictionary<ItemPickup, int> lastUpdatePickupQuantities = new();
        private readonly Dictionary<ItemPickup, int> lastUpdatePickupLoadedCount = new();
        /// <summary>
        /// Sellable pickups seen resting in the trigger. They stay here after being counted and
        /// leave only on trigger exit, on the start of pickup or placing, or on collection.
        /// </summary>
        private readonly List<ItemPickup> pendingPickups = new();

        public UnityEvent<ItemPickup> ItemAdded;
        public UnityEvent<ItemPickup> ItemRemoved;
        public UnityEvent<int> ValueChanged;

        /// <summary>
        /// Endpoints of the receipt lerp; the end is recomputed every frame while expanding so it
        /// follows the receipt's current length.
        /// </summary>
        private Vector3 animationLerpStart = default;
        private Vector3 animationLerpEnd = default;
        private AnimationState animationState = AnimationState.Idle;
        private float animationTimer = 0.0f;

        /// <summary>
        /// Restarted by every membership change and new pending entry; needsUpdate decides whether
        /// the debounce runs at all.
        /// </summary>
        private float updateTimer = 0.0f;
        private bool needsUpdate = false;

        private enum AnimationState
        {
            Idle,
            Retracting,
            Expanding
        }

        /// <summary>
        /// Moves the receipt from its current position back to receiptOrigin, and a repeat call
        /// during retraction does not restart the leg. When the leg ends, Update either expands the
        /// receipt with fresh contents or goes idle.
        /// </summary>
        public void StartRetractingReceipt()
        {
            if (animationState == AnimationState.Retracting)
            {
                return;
            }
            animationTimer = 0.0f;
            animationState = AnimationState.Retracting;
            animationLerpStart = receipt.position;
            animationLerpEnd = receiptOrigin.position;
        }

        /// <summary>
        /// Rebuilds the receipt from the counted pickups, with one line per item config that merges
        /// each pickup's own type and any loaded type. Lines are sorted by line value, largest
        /// first: SellValue 10 with 2 units (20) comes before SellValue 15 with 1 unit (15). The
        /// total goes to the UI and to ValueChanged, and the sound plays only for a positive total.
        /// </summary>
        public void UpdateReceipt()
        {
            if (!shopReceiptUI)
            {
                return;
            }

            LanguageManager l = GameManager.LanguageManager;
            Dictionary<InventoryItemConfig, int> itemQuantities = new();
            List<InventoryItemConfig> uniqueItems = new();

            foreach (ItemPickup p in pickups)
            {
                InventoryItemConfig itemConfig = p.Config.ItemType;
                // A quantity of 0 or less counts as one unit, matching GetPickupValue.
                int quantity = Mathf.Max(p.Quantity, 1);

                if (itemQuantities.TryGetValue(itemConfig, out int existingQuantity))
                {
                    itemQuantities[itemConfig] += quantity;
                }
                else
                {
                    itemQuantities[itemConfig] = quantity;
                    uniqueItems.Add(itemConfig);
                }

                // Unlike GetPickupValue, loaded items are listed here even when their SellValue is
                // 0.
                if (p.LoadedCount > 0 && p.LoadedType != null)
                {
                    if (itemQuantities.TryGetValue(p.LoadedType, out int existingLoadedQuantity))
                    {
                        itemQuantities[p.LoadedType] += p.LoadedCount;
                    }
                    else
                    {
                        itemQuantities[p.LoadedType] = p.LoadedCount;
                        uniqueItems.Add(p.LoadedType);
                    }
                }
            }

            uniqueItems.Sort((InventoryItemConfig a, InventoryItemConfig b) =>
            {
                int valueA = a.SellValue * itemQuantities[a];
                int valueB = b.SellValue * itemQuantities[b];
                return valueB.CompareTo(valueA);
            });

            shopReceiptUI.Clear();
            int totalValue = 0;
            foreach (InventoryItemConfig item in uniqueItems)
            {
                string title = string.Empty;

                if (!itemQuantities.TryGetValue(item, out int itemQuantity))
                {
                    itemQuantity = 1;
                }

                // Without a localized title the listing is added with an empty title. A quantity
                // suffix such as "Title <b>x3</b>" is added only for more than one unit.
                if (l.TryGetLocalizedContent(LanguageDataTypes.Items, LanguageElementTypes.Title,
                    item.GetLocalizationId().ToUpper(), out string localizedTitle))
                {
                    if (itemQuantity > 1)
                    {
                        title = $"{localizedTitle} <b>x{itemQuantity}</b>";
                    }
                    else
                    {
                        title = localizedTitle;
                    }
                }

                int listingValue = item.SellValue * itemQuantities[item];

                shopReceiptUI.AddListing(title, listingValue.ToString());

                totalValue += listingValue;
            }

            shopReceiptUI.SetTotalValue(totalValue);
            shopReceiptUI.UpdateCanvas();
            ValueChanged?.Invoke(totalValue);

            if (totalValue > 0 && receiptSoundSource)
            {
                receiptSoundSource.Play();
            }
        }

        /// <summary>
        /// Adds a pickup once, quietly updates the stacker value, and subscribes to the pickup's
        /// pickup, placing and load events so it is dropped as soon as it is handled. needsUpdate
        /// comes from the snapshot comparison, so restoring exactly the last snapshot triggers no
        /// refresh.
        /// </summary>
        private bool TryAddItemPickup(ItemPickup pickup)
        {
            if (!pickup || pickups.Contains(pickup))
            {
                return false;
            }

            pickups.Add(pickup);
            UpdateStacker(false);

            pickup.OnStartPickup.AddListener(OnItemPickedUp);
            pickup.OnStartPlacing.AddListener(OnItemPickedUp);
            pickup.OnPickupLoadedType.AddListener(OnItemPickedUpLoadedType);

            updateTimer = 0.0f;
            needsUpdate = PickupsChangedSinceUpdate();

            ItemAdded?.Invoke(pickup);
            return true;
        }

        /// <summary>
        /// Mirror of TryAddItemPickup: returns false for a pickup that isn't counted, otherwise
        /// recomputes needsUpdate, quietly updates the stacker, unsubscribes and raises
        /// ItemRemoved.
        /// </summary>
        private bool TryRemoveItemPickup(ItemPickup pickup)
        {
            if (!pickups.Remove(pickup))
            {
                return false;
            }

            updateTimer = 0.0f;
            needsUpdate = PickupsChangedSinceUpdate();

            UpdateStacker(false);

            pickup.OnStartPickup.RemoveListener(OnItemPickedUp);
            pickup.OnStartPlacing.RemoveListener(OnItemPickedUp);
            pickup.OnPickupLoadedType.RemoveListener(OnItemPickedUpLoadedType);

            ItemRemoved?.Invoke(pickup);
            return true;
        }

        /// <summary>
        /// With updateDisplay false, the stacker only learns the new total; the debounced call in
        /// Update passes true. SetValue is skipped when the visual and actual values both already
        /// equal the total.
        /// </summary>
        private void UpdateStacker(bool updateDisplay)
        {
            int totalPickupValue = GetTotalPickupsValue();
            if (totalPickupValue != stacker.VisualValue || totalPickupValue != stacker.ActualValue)
            {
                stacker.SetValue(totalPickupValue, updateDisplay);
            }
        }

        /// <summary>
        /// Entry only gives feedback. Unsellable items play the merchant's failure cue, while
        /// sellable ones are counted later through OnTriggerStay and Update.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (other.attachedRigidbody == null || !other.attachedRigidbody.TryGetComponent(out ItemPickup pickup)
                || !IsPickupSellable(pickup))
            {
                if (shopManager != null)
                {
                    shopManager.PlayMerchantCue(MerchantSoundCues.SellFailure);
                }
                return;
            }
        }

        /// <summary>
        /// Queues a sellable pickup only once it is valid, meaning at rest and not held; restarting
        /// the timer delays the refresh while items keep settling.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (other.attachedRigidbody == null || !other.attachedRigidbody.TryGetComponent(out ItemPickup pickup)
                || !IsPickupSellable(pickup) || !IsPickupValid(pickup))
            {
                return;
            }

            if (!pendingPickups.Contains(pickup))
            {
                pendingPickups.Add(pickup);
                updateTimer = 0.0f;
            }
        }

        /// <summary>
        /// Removes the pickup from both lists; the timer resets even when the pickup was not
        /// counted.
        /// </summary>
        private void OnTriggerExit(Collider other)
        {
            if (other.attachedRigidbody == null || !other.attachedRigidbody.TryGetComponent(out ItemPickup pickup)
                || !IsPickupSellable(pickup))
            {
                return;
            }

            pendingPickups.Remove(pickup);
            TryRemoveItemPickup(pickup);
            updateTimer = 0f;
        }

        /// <summary>
        /// A pickup with no config or item type, or whose total with loaded contents is 0, cannot
        /// be sold.
        /// </summary>
        private bool IsPickupSellable(ItemPickup pickup)
        {
            if (pickup.Config == null || pickup.Config.ItemType == null)
            {
                return false;
            }

            return GetPickupValue(pickup) > 0;
        }

        private int GetTotalPickupsValue()
        {
            int totalValue = 0;
            foreach (var pickup in pickups)
            {
                totalValue += GetPickupValue(pickup);
            }
            return totalValue;
        }

        /// <summary>
        /// Example: item SellValue 5 with Quantity 3, plus 2 loaded items of SellValue 4, gives 15
        /// + 8 = 23. Loaded contents count only when their count and value are positive and their
        /// type is set.
        /// </summary>
        private int GetPickupValue(ItemPickup pickup)
        {
            if (!pickup || pickup.Config == null || pickup.Config.ItemType == null)
            {
                return 0;
            }

            int quantity = Mathf.Max(pickup.Quantity, 1);
            int value = pickup.Config.ItemType.SellValue * quantity;

            if (pickup.LoadedCount > 0 && pickup.LoadedType != null && pickup.LoadedType.SellValue > 0)
            {
                value += pickup.LoadedCount * pickup.LoadedType.SellValue;
            }

            return value;
        }

        /// <summary>
        /// A pickup is valid only when it is settled and free. It must not be picked up or stored,
        /// not be in the player's inventory or being placed from it, not be carried or placing, and
        /// any rigidbody must be asleep. A rolling item therefore stays pending until it comes to
        /// rest.
        /// </summary>
        private bool IsPickupValid(ItemPickup pickup)
        {
            if (!pickup || pickup.IsBeingPickedUp || pickup.IsStored)
            {
                return false;
            }

            if (pickup.TryGetItemLink(out InventoryItem inventoryItemLink))
            {
                PlayerInventory inventory = GameManager.Player.Inventory;

                if (inventory.Items.HasItem(inventoryItemLink))
                {
                    return false;
                }

                InventoryController controller = inventory.Controller;
                
                if (controller.IsPlacing && controller.SelectedItem == inventoryItemLink)
                {
                    return false;
                }
            }

            PhysicsBehaviour physicsBehaviour = pickup.PhysicsBehaviour;

            if (physicsBehaviour.IsCarried || physicsBehaviour.IsPlacing)
            {
                return false;
            }

            if (physicsBehaviour.Rigidbody && !physicsBehaviour.Rigidbody.IsSleeping())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Order each frame: count settled pending pickups, drop counted ones that became invalid,
        /// run the debounce, then advance the receipt animation. The loops run backward because
        /// TryRemoveItemPickup shrinks pickups during the loop.
        /// </summary>
        private void Update()
        {
            for (int i = pendingPickups.Count - 1; i >= 0; i--)
            {
                ItemPickup pickup = pendingPickups[i];
                PhysicsBehaviour physics = pickup.PhysicsBehaviour;

                if (IsPickupValid(pickup) && !pickups.Contains(pickup))
                {
                    TryAddItemPickup(pickup);
                }
            }

            for (int i = pickups.Count - 1; i >= 0; i--)
            {
                var pickup = pickups[i];
                // Pickups without a physics behaviour or rigidbody are never removed by this
                // check.
                if (pickup.PhysicsBehaviour && pickup.PhysicsBehaviour.Rigidbody && !IsPickupValid(pickup))
                {
                    TryRemoveItemPickup(pickup);
                }
            }

            // After updateDelay seconds with no change, the stacker display is refreshed and the
            // counted set is snapshotted with its quantities and loaded counts.
            if (needsUpdate)
            {
                updateTimer += Time.deltaTime;
                if (updateTimer >= updateDelay)
                {
                    updateTimer = 0f;
                    needsUpdate = false;

                    lastUpdatePickups.Clear();
                    lastUpdatePickups.AddRange(pickups);
                    UpdateStacker(true);

                    lastUpdatePickupQuantities.Clear();
                    lastUpdatePickupLoadedCount.Clear();

                    foreach (ItemPickup pickup in pickups)
                    {
                        lastUpdatePickupQuantities[pickup] = pickup.Quantity;
                        lastUpdatePickupLoadedCount[pickup] = pickup.LoadedCount;
                    }
                }
            }

            if (animationState == AnimationState.Idle)
            {
                return;
            }

            animationTimer += Time.deltaTime;
            float t = receiptAnimCurve.Evaluate(Mathf.Clamp01(animationTimer / receiptAnimationTime));
            receipt.position = Vector3.Lerp(animationLerpStart, animationLerpEnd, t);

            // The expand target is the origin moved down along its up axis by the printed fraction
            // of the render texture, times the receipt's height. Example: localScale.y 0.5 with a
            // length of half the texture height gives 0.25 units. A zero value keeps the target at
            // the origin.
            if (animationState == AnimationState.Expanding)
            {
                if (stacker.ActualValue == 0)
                {
                    animationLerpEnd = receiptOrigin.position;
                }
                else
                {
                    animationLerpEnd = receiptOrigin.position
                    - receiptOrigin.up * (receipt.localScale.y * (shopReceiptUI.GetReceiptLength() / receiptRT.height));
                }
            }

            if (animationTimer >= receiptAnimationTime)
            {
                animationTimer = 0.0f;
                switch (animationState)
                {
                    // After a retract, the receipt is refilled and expanded only if the stacker
                    // shows a value; otherwise it stays retracted and idle.
                    case AnimationState.Retracting:
                        if (stacker.VisualValue > 0)
                        {
                            animationState = AnimationState.Expanding;
                            animationLerpStart = receipt.position;

                            UpdateReceipt();
                        }
                        else
                        {
                            animationState = AnimationState.Idle;
                        }
                        break;
                    case AnimationState.Expanding:
                        animationState = AnimationState.Idle;
                        break;
                }
            }
        }

        private void LateUpdate()
        {
            receiptCollider.enabled = stacker.CanBeCollected;
        }

        /// <summary>
        /// True when the counted set differs from the snapshot in size, membership, quantity or
        /// loaded count. Lifting an item off and setting it back before the delay ends yields
        /// false, and the pending refresh is dropped.
        /// </summary>
        private bool PickupsChangedSinceUpdate()
        {
            if (pickups.Count != lastUpdatePickups.Count)
            {
                return true;
            }

            foreach (var pickup in pickups)
            {
                if (!lastUpdatePickupQuantities.TryGetValue(pickup, out int quantity) || quantity != pickup.Quantity)
                {
                    return true;
                }

                if (!lastUpdatePickupLoadedCount.TryGetValue(pickup, out int loadedCount) || loadedCount != pickup.LoadedCount)
                {
                    return true;
                }

                if (!lastUpdatePickups.Contains(pickup))
                {
                    return true;
                }
            }

            return false;
        }

        private void Awake()
        {
            stacker.OnCollected.AddListener(OnCollected);
        }

        /// <summary>
        /// Destroys every counted pickup's object, clears the set, stops the animation, rebuilds
        /// the now empty receipt (total 0) and snaps it back to its local origin.
        /// </summary>
        private void OnCollected()
        {
            foreach (var pickup in pickups)
            {
                if (pickup)
                {
                    Destroy(pickup.gameObject);
                    pendingPickups.Remove(pickup);
                }
            }

            pickups.Clear();

            animationState = AnimationState.Idle;
            animationTimer = 0f;

            UpdateReceipt();
            receipt.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Runs when a counted pickup starts being picked up or placed. It is also removed from
        /// pending, so it isn't counted again until it rests in the trigger again.
        /// </summary>
        private void OnItemPickedUp(ItemPickup pickup, GameObject instigator)
        {
            TryRemoveItemPickup(pickup);
            pendingPickups.Remove(pickup);
        }

        /// <summary>
        /// The pickup stays pending, so Update adds it back once it is valid, and that picks up its
        /// new loaded contents.
        /// </summary>
        private void OnItemPickedUpLoadedType(ItemPickup pickup, GameObject instigator)
        {
            TryRemoveItemPickup(pickup);
        }
    }
}
