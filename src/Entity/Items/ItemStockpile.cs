/*
 * A world entity that gives players pickups of one inventory item type and keeps its remaining
 * stock and cooldown through the save system. Interact and primary-fire presses, registered in
 * OnInitialize, both lead to RetrieveStock. RetrieveStock checks stock, cooldown and the player's
 * capacity, then CreatePickupInstance spawns a pickup sized by the per-retrieve and stack limits,
 * which is picked up for the player at once. Start sets the starting quantity only if LoadData has
 * not already restored it. While a cooldown runs, the entity stays awake so that OnUpdate can
 * count it down.
 */
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Items
{
	public class ItemStockpile : EntityBehaviour, ISaveComponent
	{
		private struct StateData
		{
			public int quantity;
			public float cooldown;
		}

		[SerializeField] private InventoryItemConfig itemType;
		[SerializeField] private Transform spawnTransform;
		[SerializeField] private bool infiniteQuantity;
		[SerializeField] private int startQuantity = 1;
		/// <summary>
		/// -1 means a full stack (StackCountMax) per retrieval; any other value is capped at
		/// StackCountMax.
		/// </summary>
		[SerializeField] private int quantityPerRetrieve = -1;
		[SerializeField] private float cooldown;
		[SerializeField] private SoundSource soundSource;

		private int quantity; // Current stock amount remaining
		private float cooldownTimer;

		private const string loadID = "stockpile";

		public int Quantity => quantity;
		private bool HasSetup { get; set; }

		private ItemStockpileConfig config => base.config as ItemStockpileConfig;

		/// <summary>
		/// Saves only when finite stock differs from its starting value or a cooldown is still
		/// running, so an untouched or infinite, idle stockpile writes nothing.
		/// </summary>
		public bool ShouldSave => !infiniteQuantity && quantity != startQuantity
			|| cooldownTimer > 0f;

		public SaveVersion SaveVersion => saveVersion;
		public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;
		public string LoadID => loadID;
		
		public object SaveData()
		{
			return new StateData()
			{
				quantity = quantity,
				cooldown = cooldownTimer
			};
		}

		public void LoadData(object dataIn)
		{
			StateData state = (StateData)dataIn;

			quantity = state.quantity;
			cooldownTimer = state.cooldown;

			// If LoadData runs before Start, this flag stops Start from overwriting the restored
			// quantity with startQuantity.
			HasSetup = true;
		}

		void CreateInputEvents()
		{
			AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
			AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryPress);
		}

		void OnInputInteractPress(GameObject instigator)
		{
			RetrieveStock(instigator);
		}

		void OnInputPrimaryPress(GameObject instigator)
		{
			if (instigator.TryFindPlayer(out PlayerEntity player))
			{
				// Primary fire retrieves only when the player's control allows primary-fire
				// interaction; instigators that are not players do nothing.
				if (!player.Control.PrimaryFireInteraction)
					return;

				RetrieveStock(instigator);
			}
		}

		/// <summary>
		/// Pairs with AddSaveComponent in OnInitialize so the save system drops this object before
		/// it is destroyed.
		/// </summary>
		protected override void OnPreDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
		}

		public override PropertyName GetEntityTypeId()
		{
			return entityTypeId;
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Without an assigned spawn point, pickups appear at the stockpile's own position and
			// rotation.
			if (spawnTransform == null)
				spawnTransform = transform;

			CreateInputEvents();

			SaveLoadManager.AddSaveComponent(this, this);
		}

		void Start()
		{
			if (!HasSetup)
			{
				quantity = startQuantity;
				HasSetup = true;
			}
		}

		bool ShouldUpdate()
		{
			return HasInitialized && cooldownTimer > 0f;
		}

		protected override void OnUpdate(float deltaTime)
		{
			if (cooldownTimer > 0f)
				cooldownTimer -= deltaTime;
		}

		/// <summary>
		/// Sleeps once the timer reaches zero or below; Wake in RetrieveStock keeps it updating
		/// while a cooldown is set.
		/// </summary>
		protected override bool ShouldSleep()
		{
			if (cooldownTimer > 0f)
				return false;

			return true;
		}

		public void RetrieveStock(GameObject instigator)
		{
			// Infinite stockpiles skip the stock check, so zero or negative quantity never blocks
			// them.
			if (quantity <= 0 && !infiniteQuantity)
				return;

			if (instigator.TryFindPlayer(out PlayerEntity player))
			{
				bool spawnedItem = false;

				// A retrieval waits until the cooldown timer has finished counting down, and needs
				// a pickup prefab to spawn.
				if (cooldownTimer <= 0f && itemType.Pickup != null && CanRetrieveStock(player))
				{
					ItemPickup instance = CreatePickupInstance();

					// Get the amount that got instantiated
					int retrievedQuantity = instance.Quantity;

					instance.Pickup(instigator);

					spawnedItem = true;

					// Deduct item from storage source
					if (!infiniteQuantity)
					{
						// Deducts the quantity the pickup actually received, which may be less
						// than quantityPerRetrieve after clamping to the remaining stock; the
						// object is deactivated once stock reaches zero.
						quantity -= retrievedQuantity;

						if (quantity <= 0)
						{
							gameObject.SetActive(false);
						}
					}
				}

				if (spawnedItem)
				{
					// Start cooldown if it has any
					if (cooldown > 0f)
					{
						cooldownTimer = cooldown;
						Wake();
					}

					if (config.RetrieveSound && soundSource)
					{
						soundSource.Play(config.RetrieveSound, instigator);
					}
				}
				else
				{
					// Failure cue for a running cooldown, a missing pickup prefab or a refusal
					// from CanRetrieveStock.
					player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think);
				}
			}
		}

		bool CanRetrieveStock(PlayerEntity player)
		{
			// No luggage case means no retrieval, whatever the item type.
			if (!player.Equipment.HasLuggageCase)
				return false;

			// If item can be taken directly
			if (itemType.CanBeStored && player.Inventory.CanFitItemType(itemType))
				return true;

			// If item is an item subtype and the container has an inventory item
			else if (itemType.ContainerItemType)
			{
				// Queries the player's inventory for the container type using the LoadedSpace flag
				// and a loadedSpace of 1; on no match, LogItemRequirementAction is called with the
				// container type and 5.5f.
				InventoryFilterParams filter = InventoryFilterParams.Default;
				filter.AddItemFlags(InventoryItemPropertyFlags.LoadedSpace);
				filter.loadedSpace = 1;

				if (player.Inventory.HasItemQuantity(itemType.ContainerItemType, filter))
					return true;

				player.Inventory.LogItemRequirementAction(itemType.ContainerItemType, 5.5f);
			}

			return false;
		}

		ItemPickup CreatePickupInstance()
		{
			if (itemType.Pickup == null)
				return null;

			// Create instance of item
			Vector3 position = spawnTransform.position;
			Quaternion rotation = spawnTransform.rotation;
			ItemPickup instance = itemType.Pickup.CreateEntity<ItemPickup>(position, rotation, true);
			// With quantityPerRetrieve 10 and StackCountMax 6, retrieveCount is 6; with 4 left in
			// stock, stackQuantity becomes 4.
			int retrieveCount = quantityPerRetrieve == -1 ? itemType.StackCountMax
				: Mathf.Min(quantityPerRetrieve, itemType.StackCountMax);
			// Infinite stock always gives a full stack and ignores quantityPerRetrieve.
			int stackQuantity = infiniteQuantity ? itemType.StackCountMax : Mathf.Min(retrieveCount, quantity);

			instance.SetStartQuantity(stackQuantity, 0);

			return instance;
		}

		private static PropertyName entityTypeId = "entity_stockpile";

		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
	}
}
