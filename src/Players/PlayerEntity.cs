/*
 * Player-specific actor entity that exposes the player's sibling components and camera transforms.
 * It registers itself with the player manager on initialization, and removes itself and its save
 * data before destruction. CacheComponents fills the component properties and hands ownership of
 * the model and camera controller to this entity before the base caching runs. When an attack
 * succeeds, an open luggage case is closed and a horizontal knockback is pushed to mobility.
 */
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Saving;
using UnityEngine.Assertions;

namespace Elnevel.Players
{
	[SelectionBase]
	public class PlayerEntity : ActorEntity
	{
		public bool invisible = default;
		public bool noTarget = default;
		public bool noHUD = default;

		public PlayerMobility movement = default;
		[SerializeField] PlayerCameraController cameraController = default;

		private static PropertyName entityTypeId = "entity_player";

		// Properties:
		public Vector3 position
		{
			get { return Transform.position; }
			set { Transform.position = value; }
		}
		public Quaternion rotation
		{
			get { return Transform.rotation; }
			set { Transform.rotation = value; }
		}
		public bool Invisible
		{
			get { return invisible; }
			set { invisible = value; }
		}
		public Vector3 TargetPoint => base.model.GetAimPoint();
		/// <summary>
		/// Camera here resolves to this class's Camera property, so the main camera is read from
		/// the PlayerCameraController's cameras, not from UnityEngine.Camera.
		/// </summary>
		public Camera mainCamera => Camera.cameras.mainCamera;

		public Transform mainCameraTr { get; private set; }
		public Transform viewmodelCameraTr { get; private set; }
		public new Collider collider { get; private set; }
		public PlayerCameraController Camera => cameraController;
		public PlayerControlState Control { get; private set; }
		public PlayerInteract Interact { get; private set; }
		/// <summary>
		/// The getter casts the base equipment field, so it returns null if that field holds
		/// equipment that is not a PlayerEquipment.
		/// </summary>
		public PlayerEquipment Equipment { get => equipment as PlayerEquipment; private set => equipment = value; }
		public PlayerModel Model => base.model as PlayerModel;
		public PlayerMobility Mobility => movement;
		public PlayerHealth Health => health as PlayerHealth;
		public PlayerInventory Inventory => Equipment.Inventory;
		public PlayerSounds Sounds { get; private set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			GameManager.PlayerManager.AddPlayer(this);
		}

		public override bool OnAttacked(AttackHitInfo hit)
		{
			// Only a hit that the base class reports as successful closes the inventory and knocks
			// the player back. The result is passed through unchanged.
			bool attackSuccess = base.OnAttacked(hit);
			if (attackSuccess)
			{
				if (Equipment.LuggageCase.IsOpen)
					Equipment.CloseInventory();
				// Without a mobility component, the hit still counts but no push is applied.
				if (mobility)
				{
					Vector3 va = new Vector3(1f, 0f, 1f);
					// With va = (1, 0, 1) the vertical component is removed, so e.g. direction
					// (0, 1, 0) gives (0, 0, 0).
					Vector3 v = Vector3.Scale(hit.direction, va);
					// Example: direction (1, 0, 0) with strength 3 gives a force of (30, 0, 0).
					mobility.AddKnockbackForce(v * hit.force.strength * 10f);
				}
			}

			return attackSuccess;
		}

		protected override void OnPreDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
			GameManager.PlayerManager.RemovePlayer(this);
		}

		public override PropertyName GetEntityTypeId()
		{
			return entityTypeId;
		}

		protected override void CacheComponents()
		{
			Control = GetComponent<PlayerControlState>();
			Interact = GetComponent<PlayerInteract>();
			Equipment = GetComponent<PlayerEquipment>();
			// Both camera transforms come through the camera controller's cameras, so
			// cameraController must be assigned before this runs.
			mainCameraTr = Camera.cameras.mainCamera.GetComponent<Transform>();
			viewmodelCameraTr = Camera.cameras.viewmodelCamera.GetComponent<Transform>();
			collider = GetComponent<Collider>();
			Sounds = GetComponent<PlayerSounds>();
			// Owners are set only for the references that are present, so a missing model or
			// controller is skipped rather than dereferenced.
			if (base.model)
				base.model.SetOwner(this);
			if (cameraController)
				cameraController.SetOwner(this);

			base.CacheComponents();
		}
	}
}
