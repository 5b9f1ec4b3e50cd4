/*
 * Runs one shop display slot: StockItem spawns an item pickup through the spawner, pins it in
 * place and fills the label, while stocked and sold-out flags and a restock count track the slot's
 * state. Interact presses and select events are forwarded to the pickup, and a purchase reported
 * through OnStockPurchase turns the slot sold out. The state is registered with SaveLoadManager on
 * initialize, and LoadData hands the saved inventory and item ids back to the manager to rebuild
 * the pickup.
 */
using Elnevel.Entity.Items;
using Elnevel.Extensions;
using Elnevel.Input;
using Elnevel.Saving;
using Elnevel.World;
using TMPro;
using UnityEngine;
namespace Elnevel
{
  public class ShopItemDisplay : Entity.EntityBehaviour, ISaveComponent
  {
    private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

    [SerializeField]
    private ItemPickupSpawner spawner;
    [SerializeField]
    private ShopItemLabel itemLabel;
    [SerializeField]
    private bool instantPickup;
    [SerializeField]
    private ShopDisplayType displayType;
    [SerializeField]
    private World.InteractiveBehaviour selectionBox;
    [Header("Text")]
    [SerializeField]
    private UI.TextBehaviour labelTextName;
    [SerializeField]
    private UI.TextBehaviour labelTextValue;
    /// <summary>
    /// Cap on how often the slot can be stocked before ClearStock; zero or below means no cap,
    /// since the guards apply it only when greater than zero. With 2, a third StockItem call is
    /// refused until ClearStock resets the count.
    /// </summary>
    [SerializeField]
    private int stockCountMax = -1;
    public ShopManager manager;
    public int displayIndex;
    public Transform spawnTransform;
    public GameObject cardMesh;
    public TextMeshPro cardTextName;
    public TextMeshPro cardTextPrice;
    public ShopItem shopItem;
    private bool isSoldOut;
    private bool isStocked;
    private int stockCount;
    private ItemPickup pickupInstance;
    private const string loadID = "shop_display";

    public ShopDisplayType DisplayType => displayType;

    public bool IsStocked => isStocked;

    public bool IsSoldOut => isSoldOut;

    /// <summary>
    /// Set on load before manager.LoadDisplay receives this display, and written back out by
    /// SaveData.
    /// </summary>
    public string CurrentInventory { get; set; }

    public string CurrentInventoryItem { get; set; }

    public string LoadID => loadID;

    /// <summary>
    /// Slots that were never stocked or sold out are not written to the save.
    /// </summary>
    public bool ShouldSave => isStocked || isSoldOut;

    public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

    public SaveVersion SaveVersion => saveVersion;

    public object SaveData()
    {
      return new StateData()
      {
        stocked = isStocked,
        soldOut = isSoldOut,
        stockCount = stockCount,
        currentInventory = CurrentInventory,
        currentInventoryItem = CurrentInventoryItem
      };
    }

    /// <summary>
    /// Expects the boxed StateData produced by SaveData; the cast fails on any other type.
    /// </summary>
    public void LoadData(object dataIn)
    {
      StateData stateData = (StateData) dataIn;
      isStocked = stateData.stocked;
      isSoldOut = stateData.soldOut;
      stockCount = stateData.stockCount;
      // With no inventory or item recorded there is nothing to restock from, so the slot is
      // emptied; the same happens when the manager cannot rebuild it. The rebuild clears and
      // restocks the slot, so the saved stock count is put back after it.
      if (isStocked || isSoldOut)
      {
        if (string.IsNullOrEmpty(stateData.currentInventory) && string.IsNullOrEmpty(stateData.currentInventoryItem))
        {
          ClearStock();
        }
        else
        {
          CurrentInventory = stateData.currentInventory;
          CurrentInventoryItem = stateData.currentInventoryItem;
          if (!manager.LoadDisplay(this))
            ClearStock();
          else
            stockCount = stateData.stockCount;
        }
      }
      // A restored sold-out slot shows the sold-out text, and the label is shown or hidden to
      // match the restored flags.
      if (isSoldOut && itemLabel)
        itemLabel.SetSoldOut(true);
      UpdateLabelVisibility();
    }

    protected override void OnInitialize()
    {
      base.OnInitialize();
      SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Object, this);
    }

    private void Start() => CreateInputEvents();

    public void SetManager(ShopManager manager) => this.manager = manager;

    /// <summary>
    /// Looks the id up in the inventory config and stocks with that entry; an occupied slot, a
    /// reached cap, a missing spawner or an unknown id leave the slot untouched.
    /// </summary>
    public void StockItem(string itemId, ShopInventoryConfig inventory)
    {
      if (isStocked || stockCountMax > 0 && stockCount >= stockCountMax || spawner == null || !inventory.TryGetItemEntry(itemId, out ShopItemEntry entry))
        return;
      StockItem(entry);
    }

    public void StockItem(ShopItemEntry entry)
    {
      // Same guards as the id overload, so a stocked slot is never spawned into twice.
      if (isStocked || stockCountMax > 0 && stockCount >= stockCountMax || spawner == null)
        return;
      // A null entry, or one whose item has no pickup, spawns nothing but still refreshes the
      // label.
      if (entry != null && entry.ItemType.Pickup)
      {
        InventoryItemConfig itemType = entry.ItemType;
        spawner.SpawnEntity = itemType.Pickup;
        spawner.SpawnStackQuantity = entry.StackQuantity;
        spawner.SpawnLoadedType = entry.LoadedType;
        spawner.SpawnLoadedQuantity = entry.LoadedQuantity;
        pickupInstance = spawner.SpawnPickup();
        pickupInstance.SetVendor(this);
        // Each offset applies only when non-zero: the position offset is in the spawner's local
        // space and replaces the spawned position, the rotation is added on top, and the scale
        // multiplies per axis, so a zero factor never collapses the pickup.
        if (entry.PositionOffset.sqrMagnitude > 0.0)
          pickupInstance.Transform.position = spawner.Transform.TransformPoint(entry.PositionOffset);
        if (entry.RotationOffset.sqrMagnitude > 0.0)
          pickupInstance.Transform.rotation *= Quaternion.Euler(entry.RotationOffset);
        if (entry.ScaleFactor.sqrMagnitude > 0.0)
          pickupInstance.Transform.localScale = Vector3.Scale(pickupInstance.Transform.localScale, entry.ScaleFactor);
        // Kinematic and without gravity, the pickup stays where it was placed on the display.
        if (pickupInstance.TryGetComponent(out Entity.PhysicsBehaviour pickupPhysics))
        {
          pickupPhysics.SetKinematic(true);
          pickupPhysics.SetGravity(false);
        }
        if (itemLabel)
          itemLabel.SetTextValue(pickupInstance);
        isStocked = true;
        isSoldOut = false;
        // Counts restocks toward stockCountMax; only ClearStock resets it to zero.
        ++stockCount;
      }
      UpdateLabelVisibility();
    }

    public void ClearStock()
    {
      // The pickup is destroyed only while stocked; the count and the sold-out flag are reset in
      // every case.
      if (isStocked)
      {
        if (pickupInstance)
          Object.Destroy(pickupInstance.gameObject);
        isStocked = false;
      }
      stockCount = 0;
      isSoldOut = false;
      UpdateLabelVisibility();
    }

    public void UpdateLabelVisibility()
    {
      if (!itemLabel)
        return;
      bool visible = isStocked | isSoldOut;
      if (itemLabel.gameObject.activeSelf == visible)
        return;
      itemLabel.gameObject.SetActive(visible);
    }

    private void CreateInputEvents()
    {
      AddInputEvent(InputActions.Interact, InputActivateTypes.Press, new UnityEngine.Events.UnityAction<GameObject>(OnInputInteractPress));
    }

    private void OnInputInteractPress(GameObject instigator)
    {
      // Only a stocked slot whose pickup still exists and accepts this instigator hands the item
      // over.
      if (!isStocked || !pickupInstance || !pickupInstance.AllowInventoryPickup(instigator))
        return;
      pickupInstance.Pickup(instigator, instantPickup);
    }

    public override void OnInputSelect(GameObject instigator)
    {
      if (!isStocked || !pickupInstance)
        return;
      pickupInstance.OnInputSelect(instigator);
    }

    public override void OnInputDeselect(GameObject instigator)
    {
      if (!isStocked || !pickupInstance)
        return;
      pickupInstance.OnInputDeselect(instigator);
    }

    /// <summary>
    /// Flags the bought pickup as spawned for the save system, then marks the slot sold out without
    /// destroying that pickup.
    /// </summary>
    public void OnStockPurchase(ItemPickup pickup, GameObject instigator)
    {
      if (pickup)
        SaveLoadManager.AddSaveObjectFlags(pickup.gameObject, SaveObjectFlags.Spawned);
      SetSoldOut(false);
    }

    public void SetSoldOut(bool destroyPickup)
    {
      // Either way the slot drops its pickup reference, so later interact and select events stop
      // reaching it; the stock count is kept.
      if (destroyPickup && pickupInstance)
        Object.Destroy(pickupInstance.gameObject);
      pickupInstance = null;
      isStocked = false;
      isSoldOut = true;
      if (!itemLabel)
        return;
      itemLabel.SetSoldOut(true);
    }

    protected override void OnPreDestroy() => SaveLoadManager.RemoveSaveObject(gameObject);

    [System.Serializable]
    public class ShopItem
    {
      public string displayName;
      public int price;
      public ItemPickup spawnedItem;
      public bool soldOut;
    }

    /// <summary>
    /// Saved shape of the slot: both flags, the restock count, and the inventory and item ids.
    /// </summary>
    [System.Serializable]
    private struct StateData
    {
      public bool stocked;
      public bool soldOut;
      public int stockCount;
      public string currentInventory;
      public string currentInventoryItem;
    }
  }
}
