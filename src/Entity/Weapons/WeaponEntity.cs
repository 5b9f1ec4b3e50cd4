/*
 * Drives a held weapon as a timed state machine: an action such as draw, attack, reload or ammo
 * change takes a WeaponSequence from the config, SetSequence starts it, and UpdateSequence steps
 * through its states on scaled timers until EndSequence runs the end callback and any queued
 * action. UpdateSequence runs from OnUpdate, LateUpdate or FixedUpdate, chosen by the sequence's
 * update type. Attack states fill one reused AttackHitInfo and, on each frame tick, fire hitscans,
 * projectiles, spawns, hitboxes and traps, while OnHitTarget applies each hit with guard checks,
 * contact effects and a per-target hit cap. Loaded ammo is a count and a type, mirrored to the
 * model's chambers and to a linked inventory item, or read from the owner's inventory when the
 * weapon is its own ammo. Draw state sets visibility, lights, ambient sound and the crosshair
 * projector, and the save hooks store ammo and draw state for player-owned weapons.
 */
using System;
using System.Collections.Generic;
using FullSerializer;
using Elnevel.AI;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.Utility;
using Elnevel.VFX;
using Elnevel.World;
using Elnevel.World.Rooms;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Elnevel.Entity.Weapons
{
	public class WeaponEntity : EntityBehaviour, ISaveComponent
	{
		private static PropertyName entityTypeId = "entity_weapon";
		private static PropertyName burningPropertyId = "burning";

		[Header("Components")]
		[SerializeField]
		private FireSource fireSource;

		/// <summary>
		/// One-shot callback for the current action. Interrupt invokes it once and then nulls it,
		/// so an action that sets it (Inspect does) only has it run if that action is cut short.
		/// </summary>
		protected Action OnActionInterrupt;

		/// <summary>
		/// Per-sequence callbacks. EndSequence clears both before it invokes the end callback, so a
		/// starter method has to assign OnSequenceEnd for each new sequence it begins.
		/// </summary>
		protected Action<WeaponSequence> OnSequenceStart;
		protected Action<WeaponSequence> OnSequenceEnd;

		/// <summary>
		/// Per-state callbacks, cleared together by ClearState when a sequence ends;
		/// StartAttackSequence points OnStateFrameTick at OnAttackFrame.
		/// </summary>
		protected Action<WeaponState> OnStateStart;
		protected Action<WeaponState> OnStateEnd;
		protected Action<WeaponSequence, WeaponState, int> OnStateFrameTick;

		protected Action OnNextState;

		/// <summary>
		/// Multiplier that GetStateSpeedMod applies to state time only while the current action is
		/// Attack, and which is passed to model FX as their speed.
		/// </summary>
		protected float attackSpeedModifier = 1;
		protected float inputStrength = 1;

		protected const float projectileAngleMax = 90;
		protected const float projectileRangeMax = 250;
		protected const float projectileMuzzleDistRange = 2;

		protected bool isEquipped;

		protected bool isHidden;

		protected bool waitForAnimation;

		/// <summary>
		/// waitForInput holds a finished state in place (see ShouldProgressSequence) until
		/// skipWaitForInput or goToNextState lets it move on; EndSequence and ResetAttack reset
		/// both flags.
		/// </summary>
		protected bool waitForInput;
		protected bool skipWaitForInput;

		protected bool goToNextState;
		protected bool wasInterrupted;
		/// <summary>
		/// Set by ReloadFeed after a cylinder turn and reset at each SetState; while it is set,
		/// GetNextReloadState lets the Feed state continue even when wasInterrupted is true.
		/// </summary>
		protected bool delayInterruption;

		protected bool isValidPlacement;

		protected bool hasCrosshairProjector;
		protected bool allowCrosshair;
		protected bool isCrosshairVisible;

		protected bool inCrouchState;
		protected bool nextDrawIsInspect;
		protected bool nextHolsterIsExit;

		protected bool isInADS;

		protected float cooldownTimer;
		protected float cookTime;

		/// <summary>
		/// stateTime is the length of the current state, stateTimer its scaled elapsed time, and
		/// nextStateTime a one-shot override that the next SetState uses in place of the state's
		/// Duration.
		/// </summary>
		protected float stateTime;
		protected float nextStateTime;

		/// <summary>
		/// chainTimer counts down the window in which a chained attack is allowed; EndAttack starts
		/// it and OnUpdate runs it down.
		/// </summary>
		protected float chainTimer;
		protected float animationTimer;
		protected float frameTimer;
		protected float stateTimer;
		protected float actionTimer;

		/// <summary>
		/// recoilTimer runs down from recoilTime after ApplyRecoil; CalculateSpread uses their
		/// ratio to blend the recoil spread multipliers.
		/// </summary>
		protected float recoilTimer;
		protected float recoilTime;

		protected float currentSplatterStrength;

		protected int actionSubIndex;

		protected int chainIndex;

		protected int frameCount;

		protected int attackIndex;

		protected int stateIndex;

		/// <summary>
		/// loadedAmmoTypeIndex is the position of loadedAmmoType in the config's ammo list; it is
		/// the value that gets saved and the starting point for cycling through ammo types.
		/// </summary>
		protected int loadedAmmoCount;
		protected int loadedAmmoTypeIndex;

		protected int attackHitCount;

		protected TargetInfo targetInfo;

		protected Vector2 recoilRangeMin;
		protected Vector2 recoilRangeMax;

		/// <summary>
		/// Which Unity update callback advances the sequence; SetSequence copies it from the
		/// sequence and ResetAttack puts it back to Update.
		/// </summary>
		protected UpdateFrameTypes updateType = UpdateFrameTypes.Update;

		protected WeaponActions currentAction = WeaponActions.Idle;
		protected WeaponActions nextQueuedAction;

		/// <summary>
		/// drawnState is the current draw state, lastDrawnState the one before the last
		/// SetDrawnState call, and nextDrawnState the state that OnRaiseEnd applies once a Raise
		/// finishes.
		/// </summary>
		protected WeaponDrawStates drawnState = WeaponDrawStates.Holstered;
		protected WeaponDrawStates lastDrawnState;
		protected WeaponDrawStates nextDrawnState;

		protected HandGripFlags gripFlags;

		protected WeaponReloadStates reloadState;

		protected Vector3 lastAttackDirection;

		protected Vector3 placePoint;
		protected Vector3 placeNormal;
		protected Quaternion placeRotation;

		protected RaycastHit raycastHit;
		protected SurfaceContact surfaceContact;

		protected WeaponEjectTargetFlags ejectTarget;

		protected LightProjector crosshairProjector;

		protected WeaponAmmoTypeConfig loadedAmmoType;
		protected WeaponAmmoTypeConfig nextAmmoType;
		protected WeaponAmmoTypeConfig queuedAmmoType;

		protected WeaponAttack currentAttack;

		protected WeaponSequence currentSequence;
		protected WeaponSequence chainSequence;

		protected WeaponAttackSequence attackSequence;

		protected WeaponState currentState;

		protected AttackHitInfo targetEvent;

		private bool HasInitializedAttachments { get; set; }

		protected InventoryItem linkedItem;

		protected EntityBehaviour ownerEntity;
		protected EntityInventory ownerInventory;

		/// <summary>
		/// Hits so far per target GameObject in the current attack; OnHitTarget compares each entry
		/// with hitCountMax, and the dictionary is emptied by ResetAttack or by an attack state
		/// with ClearHitCount.
		/// </summary>
		protected Dictionary<GameObject, int> hitCountDict;

		protected bool InState { get; set; }

		protected List<WeaponAttachment> attachments;
		protected Dictionary<WeaponAttachmentConfig, WeaponAttachment> attachmentDict;

		/// <summary>
		/// One runtime entry per configured attack, sized in OnInitialize; each entry holds that
		/// attack's cooldown timer.
		/// </summary>
		protected WeaponAttackData[] attackData;

		public bool IsEquipped => isEquipped;
		public bool IgnoreEquip => config.IgnoreEquip;
		public bool AllowUnderwater => config.AllowUnderwater;
		public bool RestrictInspect { get; set; }
		public bool RequireBeastform => config.RequireBeastform;
		public bool RedirectToBeastFormWeapon => config.RedirectToBeastFormWeapon;
		public bool IsDrawn => drawnState == WeaponDrawStates.Drawn;
		public bool ShowWhileHolstered => true;
		public bool GoToNextState { get => goToNextState; set => goToNextState = value; }
		public float MoveSpeedModifier => GetMoveSpeedModifier();

		public float AttackSpeedModifier => attackSpeedModifier;

		public bool HasOwner { get; private set; }

		public bool InAction => currentAction != WeaponActions.None && currentAction != WeaponActions.Idle;
		public WeaponActions Action => currentAction;

		public HandGripTypes GripType => config.GripType;

		public HandGripFlags GripFlags => gripFlags;

		public string GripOverrideId => config.GripOverrideId;

		public WeaponDrawStates DrawnState => drawnState;
		public WeaponDrawStates LastDrawnState { get => lastDrawnState;
			set => lastDrawnState = value; }

		public WeaponState CurrentState => currentState;

		/// <summary>
		/// The attachment list and dictionary are only created by the first AddAttachment, so every
		/// reader checks HasInitializedAttachments first.
		/// </summary>
		public int AttachmentCount => HasInitializedAttachments == false ? 0 : attachments.Count;

		/// <summary>
		/// Marks that the End-trigger ammo cost of the current state has already been paid (by
		/// SaveData), so EndState does not charge it a second time.
		/// </summary>
		private bool HasAppliedAmmoEndCost { get; set; }

		public bool HasBloodSplatter => currentSplatterStrength > 0;
		
		private bool HasCreatedTargetAttackEvent { get; set; }

		public int LoadedAmmoCount => loadedAmmoCount;
		
		public int AmmoCapacityMax => GetAmmoCapacityMax();
		public int AmmoTypeCount => config.AmmoTypeCount;
		public WeaponAmmoTypeGroupConfig AmmoTypes => config.AmmoTypes;
		public WeaponAmmoTypeConfig LoadedAmmoType => loadedAmmoType;

		public FireSource FireSource => fireSource;
		public InventoryItem LinkedItem => linkedItem;

		public EntityBehaviour Owner => ownerEntity;
		public WeaponModel Model => model;
		public WeaponConfig Config => config;
		private WeaponConfig config => base.config as WeaponConfig;
		protected WeaponModel model => base.model as WeaponModel;
		
		private DifficultyPreset DifficultyPreset => GameManager.DifficultySettings.GetDifficultyPreset();

		/// <summary>
		/// Only a weapon held by a player is saved; weapons of any other owner return false.
		/// </summary>
		public bool ShouldSave => ownerEntity is PlayerEntity;

		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		private const string loadID = "weapon";

		public string LoadID => loadID;

		public SaveVersion SaveVersion => saveVersion;

		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		/// <summary>
		/// Builds the saved snapshot; ammo is stored as a type index plus a count and draw states
		/// as ints, so LoadData has to map them back through the config.
		/// </summary>
		public object SaveData()
		{
			// if we're saving in the middle of an attack, we need to apply the ammo cost ourselves
			if (currentAction == WeaponActions.Attack && HasAppliedAmmoEndCost == false && InState && currentState.AmmoCostTrigger == WeaponEventTriggerTypes.End)
			{
				// The cost comes from the state at stateIndex in the current sequence, and it is
				// written to the loaded count only (WeaponAmmoUpdateFlags.LoadedAmmo).
				int ammoCost = GetInterruptedAmmoCost();
				PayAmmoCost(ammoCost, WeaponAmmoUpdateFlags.LoadedAmmo);

				// Without this flag EndState would charge the same cost again when the interrupted
				// state later ends.
				HasAppliedAmmoEndCost = true;
			}

			return new WeaponData
			{
				entityID = EntityId,
				loadedAmmoType = loadedAmmoTypeIndex,
				loadedAmmoCount = loadedAmmoCount,
				drawnState = (int)drawnState,
				lastDrawnState = (int)lastDrawnState,
				lit = model && model.LightSource ? model.LightSource.IsLit : false,
			};
		}

		public void LoadData(object dataIn)
		{
			// Reverses SaveData; a saved type index that the config no longer resolves leaves the
			// loaded ammo as it is, while draw state and light are still restored.
			WeaponData data = (WeaponData)dataIn;

			WeaponAmmoTypeConfig ammoType;
			if (config.TryGetAmmoType(data.loadedAmmoType, out ammoType))
			{
				// Model and item updates are held back here, and RefreshLinkedItem then writes
				// type and count to the linked item in one pass.
				SetLoadedAmmoType(data.loadedAmmoType, ammoType, true, false);
				SetLoadedAmmoCount(data.loadedAmmoCount, true, false);

				RefreshLinkedItem();
			}

			lastDrawnState = (WeaponDrawStates)data.lastDrawnState;
			// Applied instantly, so no draw animation plays on load; lastDrawnState is then
			// overwritten by SetDrawnState with the state held before the load.
			SetDrawnState((WeaponDrawStates)data.drawnState, true);

			// Any action that was running when the data was taken does not carry over; the weapon
			// resumes idle.
			currentAction = WeaponActions.Idle;

			if (model) model.SetLightState(data.lit, true);

			if (hasCrosshairProjector)
			{
				// Marking the projector visible first forces the allowance call below to
				// deactivate it, whatever state it was in before.
				isCrosshairVisible = true;

				bool show = drawnState != WeaponDrawStates.Holstered && drawnState != WeaponDrawStates.Lowered;
				SetCrosshairAllowance(show);
			}
		}

		public void OnOwnerTakeDamage(DamageEventInfo damageEvent)
		{
			// Only a running action whose current state lists Damage among its interrupt flags is
			// cut short by the owner taking damage.
			if (InAction && currentState && currentState.Interruptible.HasFlag(WeaponInterruptFlags.Damage)) Interrupt();
		}

		/// <summary>
		/// Runs from EndSequence after the end callback; it goes back to Idle first because
		/// ChangeAmmoType and Reload refuse to start while an action is running, and a queued
		/// action has to be able to start here.
		/// </summary>
		private void OnCompleteAction(WeaponActions action)
		{
			currentAction = WeaponActions.Idle;

			switch (action)
			{
				case WeaponActions.AmmoTypeChange:

					// verify that we put back all the guns we picked up!
					if (ownerInventory && ownerInventory.WaitListCount > 0) ownerInventory.ApplyWaitListActions(InventoryOperationFlags.Equip | InventoryOperationFlags.Force);

					break;
				case WeaponActions.Reload:

					// verify that we put back all the guns we picked up!
					if (ownerInventory && ownerInventory.WaitListCount > 0) ownerInventory.ApplyWaitListActions(InventoryOperationFlags.Add);

					break;
			}

			if (nextQueuedAction != WeaponActions.None)
			{
				// A queued action is applied once and then cleared; one that cannot start at this
				// moment is dropped.
				ApplyAction(nextQueuedAction);

				nextQueuedAction = WeaponActions.None;
			}
		}

		public override PropertyName GetEntityTypeId() => entityTypeId;

		protected override void OnInitialize()
		{
			base.OnInitialize();

			hitCountDict = new Dictionary<GameObject, int>();

			gripFlags = config.GetGripFlags();
			
			// Without a config there are no attacks, so the cooldown loops in OnUpdate and
			// HasCooldownTime do nothing.
			attackData = new WeaponAttackData[config ? config.AttackCount : 0];

			surfaceContact = default;

			if (config)
			{
				// The first configured ammo type becomes the starting loaded type, with neither
				// the model nor a linked item updated yet.
				if (config.AmmoTypeCount > 0 && config.TryGetAmmoType(0, out loadedAmmoType)) SetLoadedAmmoType(0, loadedAmmoType, false, false);

				if (config.CrosshairProjector)
				{
					// The projector is created as a child of the weapon's transform, so it moves
					// with the weapon.
					crosshairProjector = GameObjectGenerator.Create<LightProjector>(config.CrosshairProjector, tr.position, tr.rotation, tr);

					hasCrosshairProjector = true;
					isCrosshairVisible = true;

					// isCrosshairVisible is set to true just above so that this call really
					// deactivates the new projector object.
					ShowCrosshairProjection(false);
				}
			}
		}

		protected override void AddProperties()
		{
			AddProperty(new EntityProperty(burningPropertyId, SetBurningPropertyValue, GetBurningPropertyValue));
		}

		/// <summary>
		/// Per-frame upkeep: chain, recoil and per-attack cooldown timers count down, blood
		/// splatter fades, and the sequence advances when its update type is Update.
		/// </summary>
		protected override void OnUpdate(float deltaTime)
		{
			if (chainTimer > 0) chainTimer -= deltaTime;
			
			if (recoilTimer > 0 && recoilTime > 0) recoilTimer -= deltaTime;

			// Splatter fades linearly: strength 1 with SplatterDecaySpeed 0.5 is at 0.5 after one
			// second; the last step can go a little below zero, after which HasBloodSplatter is
			// false and the decay stops.
			if (config.UseSplatterMap && currentSplatterStrength > 0) SetWeaponBloodSplatter(currentSplatterStrength - config.SplatterDecaySpeed * deltaTime);

			int attackCount = attackData.Length;
			if (attackCount > 0)
			{
				for (int i = 0; i < attackCount; i++)
				{
					if (attackData[i].cooldownTimer > 0) attackData[i].cooldownTimer -= deltaTime;
				}
			}

			if (updateType == UpdateFrameTypes.Update) UpdateSequence(deltaTime);
		}

		/// <summary>
		/// LateUpdate passes the frame delta to the sequence.
		/// </summary>
		private void LateUpdate()
		{
			if (GameManager.IsPaused) return;

			// The LateUpdate and FixedUpdate paths only advance a running action; an idle weapon
			// is never stepped here.
			if (InAction && updateType == UpdateFrameTypes.LateUpdate) UpdateSequence(Time.deltaTime);

			// Each LateUpdate tries to put the weapon to sleep, which ShouldSleep allows only when
			// nothing below is still counting down or running.
			TrySleep();
		}

		private void FixedUpdate()
		{
			if (GameManager.IsPaused) return;

			if (InAction && updateType == UpdateFrameTypes.FixedUpdate) UpdateSequence(Time.fixedDeltaTime);
		}
		
		/// <summary>
		/// The weapon stays awake while a chain window, recoil, any attack cooldown, a running
		/// action or visible blood splatter still needs per-frame updates; SetSequence wakes it
		/// again.
		/// </summary>
		protected override bool ShouldSleep()
		{
			if (chainTimer > 0) return false;
			if (recoilTimer > 0) return false;

			if (HasCooldownTime()) return false;
			if (InAction) return false;
			if (HasBloodSplatter) return false;

			return true;
		}
		
		/// <summary>
		/// True while at least one attack is on cooldown.
		/// </summary>
		private bool HasCooldownTime()
		{
			int attackCount = attackData.Length;
			if (attackCount > 0)
			{
				for (int i = 0; i < attackCount; i++)
				{
					if (attackData[i].cooldownTimer > 0) return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Wires the weapon to its wielder: the inventory is taken from a player's equipment or an
		/// AI's own inventory (any other owner keeps the previous one), and the model and fire
		/// source are told to ignore the owner so the weapon does not hit its own wielder.
		/// </summary>
		public void SetOwner(EntityBehaviour owner)
		{
			ownerEntity = owner;

			if (owner is PlayerEntity playerEntity)
			{
				ownerInventory = playerEntity.Equipment.Inventory;
			}
			
			else if (owner is AIEntity aiEntity)
			{
				ownerInventory = aiEntity.Inventory;
			}

			if (model)
			{
				model.SetInstigator(owner);
				// This expects an owner that has a Model, since its hitboxes are read without a
				// check.
				model.SetHitboxIgnore(owner.Model.Hitboxes);

				if (owner.TryGetComponent(out Collider ownerCollider)) model.SetHitboxIgnore(ownerCollider);
			}

			if (fireSource)
			{
				fireSource.SetIgnoreTarget(owner.gameObject);
				fireSource.SetOwnerEntity(owner);
			}

			HasOwner = owner != null;
		}

		public void SetModel(WeaponModel model)
		{
			base.SetModel(model);

			// A newly assigned model starts with no blood on it.
			SetWeaponBloodSplatter(0);
		}

		public void SetShowFlags(WeaponShowFlags showFlags)
		{
			// None, or having no model, leaves the rendering unchanged.
			if (showFlags == WeaponShowFlags.None || !model) return;

			switch (showFlags)
			{
				case WeaponShowFlags.Show:
					model.SetRendered(true);
					break;
				case WeaponShowFlags.Hide:
					model.SetRendered(false);
					break;
			}
		}

		protected virtual GameObject GetInstigator() => ownerEntity.gameObject;

		public void SetTarget(TargetInfo target)
		{
			targetInfo = target;
		}

		/// <summary>
		/// Adopts the ammo stored on an inventory item; nothing is read unless the weapon uses ammo
		/// types and the item's loaded type maps to one of them.
		/// </summary>
		public void LinkItem(InventoryItem item)
		{
			linkedItem = item;
			
			WeaponAmmoTypeConfig ammoType;
			if (config.AmmoTypeCount > 0 && item.LoadedItemType && config.TryGetAmmoType(item.LoadedItemType, out ammoType))
			{
				// updateItem is false so the item is not written back before its loaded quantity
				// has been read on the next line.
				SetLoadedAmmoType(ammoType, true, false);
				
				// The count is clamped to capacity: an item holding 8 rounds in a 6-round weapon
				// loads 6.
				loadedAmmoCount = Mathf.Clamp(item.LoadedQuantity, 0, config.AmmoCapacityMax);

				if (model)
				{
					// Saved model data (chamber contents and similar) is restored as it is;
					// without it the model starts at cylinder turn 0 with the loaded count, and a
					// fresh snapshot is stored on the item so later refreshes have a base.
					if (item.HasWeaponData) model.ApplyModelData(item.WeaponData);
					else
					{
						model.SetCylinderTurnIndex(0);
						model.SetLoadedAmmo(loadedAmmoCount);
						
						var weaponData = model.CreateModelData();
						item.SetWeaponData(weaponData);
					}
				}
			}
		}

		/// <summary>
		/// Writes the weapon's loaded count, loaded type and a refreshed model snapshot back to the
		/// linked item; it is called after every change to ammo or chambers that should persist on
		/// the item.
		/// </summary>
		public void RefreshLinkedItem()
		{
			if (linkedItem)
			{
				linkedItem.SetLoadedQuantity(loadedAmmoCount);
				linkedItem.SetLoadedType(loadedAmmoType.ItemType);

				if (model)
				{
					WeaponModelData modelData;

					if (linkedItem.HasWeaponData) modelData = linkedItem.WeaponData;
					else modelData = model.CreateModelData();

					modelData = model.RefreshModelData(modelData);

					linkedItem.SetWeaponData(modelData);
				}
			}
		}

		public bool TryGetLinkedItem(out InventoryItem item) 
		{
			bool hasItem = false;

			if (linkedItem)
			{
				item = linkedItem;
				hasItem = true;
			}
			else
			{
				item = null;
			}

			return hasItem;
		}

		public bool TryGetInventoryGridLinkData(out InventoryGridLinkData linkData)
		{
			if (linkedItem)
			{
				linkData = new InventoryGridLinkData(linkedItem);
				return true;
			}

			linkData = default;
			return false;
		}

		/// <summary>
		/// Stores the allowance and, if the projector is visible, hides it.
		/// </summary>
		public void SetCrosshairAllowance(bool allowed)
		{
			allowCrosshair = allowed;

			// re-evaluate our crosshair visibility
			if (isCrosshairVisible) ShowCrosshairProjection(false);
		}

		public void ShowCrosshairProjection(bool show)
		{
			// Only a real change in visibility toggles the projector object; repeated calls with
			// the same value do nothing.
			if (hasCrosshairProjector == false || isCrosshairVisible == show) return;

			crosshairProjector.gameObject.SetActive(show);
			isCrosshairVisible = show;
		}

		protected virtual void SetGripState(HandGripTypes gripType)
		{
			gripFlags = GetGripFlags(gripType);
		}

		/// <summary>
		/// Maps a grip type to the hand flags it uses: Any, Right and every unlisted value give
		/// RightHand, Left gives LeftHand, and Both gives Both.
		/// </summary>
		public HandGripFlags GetGripFlags(HandGripTypes gripType)
		{
			HandGripFlags flags;

			switch (gripType)
			{
				case HandGripTypes.Any:
					flags = HandGripFlags.RightHand;
					break;
				case HandGripTypes.Left:
					flags = HandGripFlags.LeftHand;
					break;
				case HandGripTypes.Right:
					flags = HandGripFlags.RightHand;
					break;
				case HandGripTypes.Both:
					flags = HandGripFlags.Both;
					break;
				default:
					flags = HandGripFlags.RightHand;
					break;
			}

			return flags;
		}

		public void SetGripFlags(HandGripFlags flags) => gripFlags = flags;

		/// <summary>
		/// Compares for equality instead of testing individual bits.
		/// </summary>
		public bool HasGripFlags(HandGripFlags flags) => gripFlags == flags;

		public void ResetGripFlags()
		{
			gripFlags = config.GetGripFlags();
		}

		public virtual void ApplyGripFlags() { }

		/// <summary>
		/// Attack speed only scales state timing during attacks; every other action runs at 1.
		/// </summary>
		private float GetStateSpeedMod()
		{
			float stateSpeedMod;
			if (currentAction == WeaponActions.Attack) stateSpeedMod = GetAttackSpeedModifier();
			else stateSpeedMod = 1;

			return stateSpeedMod;
		}

		public void SetAttackSpeedModifier(float attackSpeedModifier) => this.attackSpeedModifier = attackSpeedModifier;

		/// <summary>
		/// Movement speed factor while drawn: a state with its own speed curve wins, sampled at its
		/// progress (stateTimer 0.2 of stateTime 0.8 samples at 0.25), then the running sequence's
		/// factor, then the weapon's base factor; not drawn gives 1.
		/// </summary>
		private float GetMoveSpeedModifier()
		{
			if (IsDrawn)
			{
				if (InAction && currentSequence)
				{
					if (InState && currentState.SetMoveSpeed && stateTime > 0) return currentState.GetMoveSpeedMod(stateTimer / stateTime);

					return currentSequence.MoveSpeedMod;
				}

				return config.MoveSpeedMod;
			}

			return 1;
		}

		public virtual bool TryGetOwnerForwardTransform(out Transform transform)
		{
			if (ownerEntity)
			{
				transform = ownerEntity.Transform;
				return true;
			}

			transform = null;
			return false;
		}

		/// <summary>
		/// Returns 0 when the owner has no mobility component, which lets the auto-aim angle test
		/// in OnAttackFrame pass.
		/// </summary>
		protected float GetOwnerFaceAngle(Vector3 point)
		{
			float angle = 0;
			if (ownerEntity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility)) angle = mobility.GetFaceAngle(point);

			return angle;
		}

		/// <summary>
		/// Tells whether a change to the given draw state may start: holstering needs an idle
		/// weapon that is not holstered yet, lowering needs the weapon not already lowered or
		/// lowering, and drawing needs it not already drawn.
		/// </summary>
		public bool AllowDrawState(WeaponDrawStates drawState)
		{
			bool allow;

			switch (drawState)
			{
				case WeaponDrawStates.None:
					allow = true;
					break;
				case WeaponDrawStates.Holstered:
					allow = currentAction == WeaponActions.Idle && drawnState != WeaponDrawStates.Holstered;
					break;
				case WeaponDrawStates.Lowered:
					allow = currentAction != WeaponActions.Lower && drawnState != WeaponDrawStates.Lowered;
					break;
				case WeaponDrawStates.Drawn:
					allow = drawnState != WeaponDrawStates.Drawn;
					break;
				default:
					allow = true;
					break;
			}

			return allow;
		}

		public void SetDrawnState(WeaponDrawStates nextDrawnState)
		{
			SetDrawnState(nextDrawnState, false);
		}

		public void SetDrawnState(WeaponDrawStates nextDrawnState, bool instant)
		{
			// The previous state is kept before the new one is taken, because the visibility rule
			// below depends on the transition.
			lastDrawnState = drawnState;
			drawnState = nextDrawnState;

			// Visible when drawn, always-drawn, or on a non-instant drop from Drawn to Lowered, so
			// the lowering animation plays on screen and OnLowered hides the weapon afterwards.
			bool drawn = drawnState == WeaponDrawStates.Drawn || config.AlwaysDrawn || (!instant && lastDrawnState == WeaponDrawStates.Drawn && drawnState == WeaponDrawStates.Lowered);

			if (drawn)
			{
				SetHidden(false);

				if (instant && hasCrosshairProjector) SetCrosshairAllowance(true);

				if (drawnState == WeaponDrawStates.Drawn) OnDrawn();
			}
			else if (config.ShowWhileHolstered == false || (instant && drawnState == WeaponDrawStates.Lowered))
			{
				SetHidden(true);
			}
			
			// The ambient sound channel plays while the weapon is visible as drawn and stops
			// otherwise.
			if (TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound) && sound.TryGetChannelSource(EntitySoundChannels.Ambient, out SoundSource channel))
			{
				if (drawn) channel.Play();
				else channel.Stop();
			}

			if (model)
			{
				model.SetDrawnState(drawn);
				model.SetCrouchState(inCrouchState);

				// For instant changes the light is set at once and the model's animation jumps to
				// its end pose, so nothing is seen to transition.
				if (instant)
				{
					model.SetLightState(drawn, true);
					model.SkipAnimation();
				}
			}

			// The grip is taken again for whatever action is current once the draw state has
			// changed.
			SetGripState(config.GetGripType(currentAction));
		}

		/// <summary>
		/// Maps a request for a draw state to the action that reaches it: instant requests set the
		/// state directly, while animated ones go through Raise, Exit, Holster, Lower, Inspect or
		/// Draw.
		/// </summary>
		public void SetDrawAction(WeaponDrawStates nextDrawnState, bool instant)
		{
			// clamp the drawn state if we want to ignore new ones
			if (config.AlwaysDrawn) nextDrawnState = WeaponDrawStates.Drawn;

			switch (nextDrawnState)
			{
				case WeaponDrawStates.Holstered:

					if (instant)
					{
						// hide, or whatever
						SetDrawnState(WeaponDrawStates.Holstered, instant);
					}
					else if (drawnState == WeaponDrawStates.Lowered)
					{
						// raise until we can holster
						if (config.ShowWhileHolstered) Raise(false);
					}
					else if (CanExit())
					{
						Exit();
					}
					else
					{
						// holster
						Holster();
					}

					break;
				case WeaponDrawStates.Lowered:

					if (instant)
					{
						// lower
						SetDrawnState(WeaponDrawStates.Lowered, instant);
					}
					else
					{
						Lower();
					}

					break;
				case WeaponDrawStates.Drawn:

					if (instant)
					{
						// draw and show
						SetDrawnState(WeaponDrawStates.Drawn, instant);
					}
					else if (CanInspect())
					{
						if (drawnState == WeaponDrawStates.Lowered) Raise(true);
						else Inspect();
					}
					else if (drawnState == WeaponDrawStates.Lowered) Raise(true);
					else Draw();

					break;
			}

			if (instant && model) model.SkipAnimation();
		}

		/// <summary>
		/// Switches every renderer of the model on or off, and clears running model FX when hiding
		/// so no effects stay behind on an invisible weapon.
		/// </summary>
		public virtual void SetHidden(bool hidden)
		{
			isHidden = hidden;

			if (model)
			{
				int renderersActive = hidden ? 0 : 1;
				model.SetRendered(renderersActive);

				if (hidden) model.ClearFX();
			}
		}

		public bool InTargetAction(params WeaponActions[] actions)
		{
			foreach (WeaponActions action in actions)
			{
				if (currentAction == action) return true;
			}

			return false;
		}

		/// <summary>
		/// An action asked for during another action is stored and run by OnCompleteAction when the
		/// current one ends; a later request replaces an earlier one, so only one action is held at
		/// a time.
		/// </summary>
		public void SetQueuedAction(WeaponActions nextAction)
		{
			if (InAction) nextQueuedAction = nextAction;
			else ApplyAction(nextAction);
		}

		public void ClearQueuedActions()
		{
			nextQueuedAction = WeaponActions.None;
		}

		private void ApplyAction(WeaponActions action)
		{
			switch (action)
			{
				case WeaponActions.AmmoTypeChange:
					ChangeAmmoType(queuedAmmoType);
					break;
				case WeaponActions.Reload:
					Reload();
					break;
				case WeaponActions.Jump:
					OnJump();
					break;
			}
		}

		/// <summary>
		/// Any running action inside a state defers to that state's interrupt rules; idle, or a
		/// sequence that has not entered a state yet, can always be interrupted.
		/// </summary>
		public bool CanInterrupt(WeaponInterruptFlags interruptFlags)
		{
			if (currentAction != WeaponActions.None && currentAction != WeaponActions.Idle && currentSequence && InState)
			{
				if (currentState.CanInterrupt(interruptFlags) == false) return false;
			}

			return true;
		}

		/// <summary>
		/// Sequence priority is compared first: a current priority of 2 against a requested 1
		/// returns true, a current 1 against a requested 2 returns false, and equal priorities fall
		/// through to the state's own check using statePriority.
		/// </summary>
		public bool CanInterrupt(WeaponInterruptFlags interruptFlags, int sequencePriority, int statePriority)
		{
			if (currentAction != WeaponActions.None && currentAction != WeaponActions.Idle && currentSequence)
			{
				if (currentSequence.Priority != sequencePriority)
				{
					if (currentSequence.Priority > sequencePriority) return true;
					if (sequencePriority > currentSequence.Priority) return false;
				}

				return InState == false || currentState.CanInterrupt(interruptFlags, statePriority);
			}

			return true;
		}

		public bool TryInterrupt(WeaponInterruptFlags interruptFlags)
		{
			if (CanInterrupt(interruptFlags))
			{
				Interrupt();
				return true;
			}

			return false;
		}

		public bool TryInterrupt(WeaponInterruptFlags interruptFlags, int priority)
		{
			// The priority given is compared with the sequence priority; 0 is passed as the state
			// priority.
			if (CanInterrupt(interruptFlags, priority, 0))
			{
				Interrupt();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Ends the running sequence through EndSequence, so end callbacks and OnCompleteAction
		/// run, then invokes the one-shot interrupt callback, clears any queued action, returns to
		/// Idle and stops the model animation.
		/// </summary>
		public virtual void Interrupt()
		{
			if (currentSequence) EndSequence(currentSequence);

			OnActionInterrupt?.Invoke();
			OnActionInterrupt = null;

			nextQueuedAction = WeaponActions.None;
			currentAction = WeaponActions.Idle;

			if (model) model.StopAnimation();
		}

		public void SetHitboxValue(int hitboxIndex, bool hitboxValue)
		{
			if (model) model.SetHitboxValue(hitboxIndex, hitboxValue);
		}

		public virtual void SetCrouchState(bool crouchState, bool instant)
		{
			inCrouchState = crouchState;

			if (model)
			{
				model.SetCrouchState(crouchState);

				if (instant) model.SkipAnimation();
			}
		}

		protected void SetSequence(WeaponSequence sequence)
		{
			SetSequence(sequence, null);
		}

		/// <summary>
		/// Starts a sequence: state tracking is reset, the weapon is woken, the start callback runs
		/// and the animation, crosshair and grip follow the sequence; when a start state is given
		/// its index is used for the animation and SetState enters it at once, otherwise the first
		/// UpdateSequence picks one.
		/// </summary>
		protected void SetSequence(WeaponSequence sequence, WeaponState state)
		{
			currentSequence = sequence;

			updateType = sequence.UpdateType;

			InState = false;

			stateIndex = 0;
			// A new sequence has paid no End-trigger ammo cost yet.
			HasAppliedAmmoEndCost = false;
			
			Wake();

			if (state)
			{
				stateIndex = sequence.GetStateIndex(state);
			}

			OnSequenceStart?.Invoke(sequence);

			if (sequence.PlayAnimation && HasModel)
			{
				model.SetAnimationSpeedModifier(sequence.SpeedModifier);

				model.PlayAnimation(currentAction, sequence.BlendAnimation, actionSubIndex, sequence.AnimationIndex, stateIndex);
			}

			if (hasCrosshairProjector) SetCrosshairAllowance(sequence.ShowCrosshair);

			// A grip type of 0 keeps the current grip.
			if (sequence.GripType != 0) SetGripState(sequence.GripType);

			if (state) SetState(state);
		}

		/// <summary>
		/// Decides whether the current state is finished: a forced advance always is, a timed-out
		/// state is unless it is set to Wait or still waits for input, and outside any state the
		/// sequence is always ready to pick its first state.
		/// </summary>
		protected bool ShouldProgressSequence(WeaponSequence sequence, WeaponState state)
		{
			if (InState)
			{
				if (goToNextState) return true;

				if (stateTimer >= stateTime)
				{
					if (currentState.CompleteFlags == WeaponStateCompleteFlags.Wait)
						return false;

					if (waitForInput && !skipWaitForInput) return false;

					return true;
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// Advances to the next state at once, ignoring timers; it uses the same end rules as
		/// UpdateSequence, but with no time advance and no frame ticks.
		/// </summary>
		public void ProgressSequence()
		{
			if (!currentSequence) return;

			bool endSequence = false;
			bool foundNextState = false;

			if (InState && currentState.ShouldCompleteSequence())
			{
				endSequence = true;
			}
			else if (currentSequence.TryGetNextState(this, wasInterrupted, InState, currentState, out var nextState, ref stateIndex))
			{
				SetState(nextState);
				foundNextState = true;
			}

			// Ending here also ends the current state when no next state was found, so its
			// End-trigger ammo cost and end callback still run.
			if (endSequence || !foundNextState)
			{
				if (!foundNextState && InState) EndState(currentState);

				EndSequence(currentSequence);
			}
		}

		/// <summary>
		/// Per-tick driver: when the current state is finished it moves to the next state or ends
		/// the sequence, then adds scaled time to the state and emits frame ticks once the state's
		/// delay has passed.
		/// </summary>
		protected void UpdateSequence(float deltaTime)
		{
			if (currentSequence)
			{
				if (ShouldProgressSequence(currentSequence, currentState))
				{
					bool endSequence = false;
					bool foundNextState = false;

					if (currentState && currentState.ShouldCompleteSequence())
					{
						endSequence = true;
					}
					else
					{
						// The loop stops after the first state that is found, so at most one state
						// change happens per tick; goToNextState is used up by that change.
						while (foundNextState == false && currentSequence.TryGetNextState(this, wasInterrupted, InState, currentState, out var nextState, ref stateIndex))
						{
							SetState(nextState);
							foundNextState = true;

							goToNextState = false;
						}
					}

					if (endSequence || !foundNextState)
					{
						if (!foundNextState && currentState) EndState(currentState);

						EndSequence(currentSequence);

						return;
					}
				}

				if (currentState)
				{
					// State time is scaled by the sequence, state and attack speeds: a 0.02 s tick
					// at 1.5 × 1 × 2 adds 0.06.
					stateTimer += deltaTime * currentSequence.SpeedModifier * currentState.SpeedModifier * GetStateSpeedMod();

					// The delay is compared with this scaled time, so faster attacks also shorten
					// the delay.
					if (stateTimer < currentState.Delay) return;

					if (frameCount < currentState.FrameCount)
					{
						// Frame ticks use unscaled time and fire at most once per tick until the
						// state's FrameCount is reached; a FrameTime of 0.1 with 0.25 s ticks
						// leaves 0.15 over after the first tick and adds up from there.
						frameTimer += deltaTime;

						if (frameTimer >= currentState.FrameTime)
						{
							frameTimer -= currentState.FrameTime;

							OnStateFrameTick?.Invoke(currentSequence, currentState, frameCount);

							frameCount++;
						}
					}
				}
			}
		}

		/// <summary>
		/// Closes a sequence: it clears the state, runs the taken end callback and
		/// OnCompleteAction, handles a weapon that is its own ammo, restores grip and crosshair,
		/// and applies the sequence's end draw state.
		/// </summary>
		protected void EndSequence(WeaponSequence sequence)
		{
			ClearState();

			currentSequence = null;

			waitForInput = false;
			skipWaitForInput = false;

			// The end callback is taken and cleared, then run before OnCompleteAction, so a
			// queued action may start a new sequence whose own callbacks are kept.
			WeaponActions endedAction = currentAction;
			Action<WeaponSequence> onSequenceEnd = OnSequenceEnd;
			OnSequenceStart = null;
			OnSequenceEnd = null;

			onSequenceEnd?.Invoke(sequence);
			OnCompleteAction(endedAction);

			if (wasInterrupted == false && config.AmmoIsWeaponQuantity)
			{
				// When the weapon is its own ammo and the owner has none left, a player's
				// selection is cleared and another item of the same type, if the inventory finds
				// one, is equipped, linked and drawn.
				if (GetOwnerAmmoCount() <= 0)
				{
					if (ownerEntity is PlayerEntity playerEntity)
					{
						playerEntity.Equipment.ClearSelectedWeapon();
						
						if (linkedItem && playerEntity.Inventory.TryFindItem(linkedItem.ItemType, out InventoryItem newItem))
						{
							playerEntity.Inventory.TryEquipItem(newItem, false, false);

							LinkItem(newItem);
							
							Draw();
						}
					}
				}
				else if (sequence.RequireRedraw) Draw();
			}

			wasInterrupted = false;

			SetGripState(config.GripType);

			if (hasCrosshairProjector)
			{
				bool show = drawnState == WeaponDrawStates.Drawn;

				SetCrosshairAllowance(show);
				ShowCrosshairProjection(show);
			}
			
			// An end draw state of 0 leaves the draw state unchanged; any other value is applied
			// instantly.
			if (sequence.EndDrawState != 0) SetDrawnState(sequence.EndDrawState, true);
		}

		public void SetStateTime(float time)
		{
			stateTime = time;
		}

		public void SetNextStateTime(float time)
		{
			nextStateTime = time;
		}

		/// <summary>
		/// Has no effect when the index is out of range or names the state that is already current.
		/// </summary>
		public void SetState(int index)
		{
			if (currentSequence && currentSequence.TryGetState(index, out WeaponState state) && state != currentState)
				SetState(state);
		}

		/// <summary>
		/// Enters a state: the previous state is ended first, timing is reset, and an attack
		/// state's hit event is prepared before the model, camera, UI, frame-zero tick, ammo cost,
		/// knockback and chamber or renderer events are applied.
		/// </summary>
		public virtual void SetState(WeaponState state)
		{
			if (InState && currentState) EndState(currentState);

			bool setTargetAttackEvent = false;

			currentState = state;

			frameCount = 0;

			stateTimer = 0;
			// A pending SetNextStateTime wins once: with 0.5 set and a state Duration of 1.2 this
			// state lasts 0.5 and the next one 1.2.
			stateTime = nextStateTime > 0 ? nextStateTime : state.Duration;
			nextStateTime = 0;

			waitForInput = state.WaitForInput;

			InState = true;

			if (state is WeaponAttackState attackState)
			{
				// The shared hit event is cleared and refilled for this state, then handed to the
				// model's hitboxes further down.
				TryGetTargetAttackEvent(true, out targetEvent);

				DamageEventInfo damageEvent = targetEvent.DamageEvent;

				DamageConfig damageConfig = attackState.Damage;
				if (damageConfig)
				{
					damageEvent.ApplyValues(damageConfig);
				}

				PhysicsForceParams force = attackState.Force ? attackState.Force.Create() : new PhysicsForceParams();

				Vector3 origin = tr.position;
				Vector3 direction = tr.forward;

				if (attackState.ClearHitCount) hitCountDict.Clear();

				targetEvent.targetFlags = attackState.TargetFlags;
				targetEvent.hitLayer = attackState.HitLayer;
				targetEvent.hitCountMax = attackState.HitCountMax;
				targetEvent.senseFlags = AISenseHitFlags.Direct;
				targetEvent.source = gameObject;
				targetEvent.instigator = ownerEntity.gameObject;
				targetEvent.hitFlags = attackState.HitFlags;
				targetEvent.origin = origin;
				targetEvent.force = force;
				targetEvent.effect = attackState.Effect;
				targetEvent.contactTable = attackState.ContactTable;
				targetEvent.contactCountMax = attackState.ContactSoundCountMax;
				targetEvent.contactAttachments = attackState.ContactAttachment;

				OnAttackState(attackState);

				setTargetAttackEvent = true;
			}

			if (state.WielderEffect && ownerEntity.TryGetComponent(out EntityStatus ownerStatus)) ownerStatus.AddEffect(state.WielderEffect, ownerEntity.gameObject);

			if (HasModel)
			{
				if (setTargetAttackEvent) model.SetHitboxAttackInfo(targetEvent);

				// Hitboxes are switched off on each state change; attack frames turn them on again
				// through their hitbox events.
				model.DisableHitboxes();

				model.SetAnimationSpeedModifier(currentSequence.SpeedModifier * state.SpeedModifier);

				if (state.PlayAnimation) model.PlayAnimation(currentAction, currentSequence.BlendAnimation, actionSubIndex, currentSequence.AnimationIndex, stateIndex);
				else model.SetStateIndex(stateIndex);

				SetADS(state.IsADSState);

				if (state.SoundAsset && state.PlaySoundOnOwner == false) model.PlaySound(state.SoundSourceIndex, state.SoundAsset, GetInstigator());

				if (state.StopSound) model.StopSound();

				if (state.FX.Length > 0)
				{
					model.PlayFXArray(state.FX, attackSpeedModifier, ownerEntity.gameObject);
				}

				model.PlayLightSourceEvents(state.LightSourceEvents);
			}

			if (state.GripType != 0) SetGripState(state.GripType);

			if (ownerEntity is PlayerEntity playerEntity)
			{
				if (state.FOVKick) playerEntity.Camera.AddFOVKick(state.FOVKick);
				if (state.ViewBuck) playerEntity.Camera.AddViewBuck(state.ViewBuck);
				if (state.CrosshairBloom) GameManager.UIManager.inGameHUD.crosshair.BloomCrosshair(state.CrosshairBloom);
				if (state.ScreenFlash) GameManager.UIManager.flashController.FlashColors(state.ScreenFlash);
				if (state.PlaySoundOnOwner) playerEntity.Sounds.PlaySound(state.SoundAsset);

				// ToggleAimDownSights is passed the inverse of the state's ADS flag, and the
				// weapon passes itself as the second argument.
				if (playerEntity.Equipment) playerEntity.Equipment.ToggleAimDownSights(state.IsADSState == false, this);
			}

			OnStateStart?.Invoke(state);

			delayInterruption = false;

			// A state with no delay and no frame time fires its first attack frame at once,
			// calling OnAttackFrame directly rather than through OnStateFrameTick, so an instant
			// attack lands in the same tick.
			if (state.Delay == 0 && state.FrameTime == 0)
			{
				OnAttackFrame(currentSequence, state, frameCount);
				frameCount++;
			}

			if (state.AmmoCostTrigger == WeaponEventTriggerTypes.Start) PayAmmoCost(state);

			// The knockback pushes the wielder opposite to the last attack direction.
			if (state.Knockback) ApplyKnockback(state.Knockback, -lastAttackDirection);

			if (HasModel)
			{
				// The animation receives the ammo count after any Start-trigger cost above has
				// been paid.
				model.SetAnimationAmmoCount(GetAmmoCount());

				var chamberEvents = state.ChamberEvents;
				if (chamberEvents.Length > 0)
				{
					foreach (var chamberEvent in chamberEvents) SetAmmoInChamber(chamberEvent.chamberIndex, chamberEvent.chamberCount, chamberEvent.targetState);
				}

				if (state.RendererEvents.Length > 0)
				{
					foreach (WeaponState.RendererEvent rendererEvent in state.RendererEvents)
					{
						if (rendererEvent.applyAll) model.SetRendered(rendererEvent.show);
						else model.SetRendered(rendererEvent.subRendererIndex, rendererEvent.show);

						if (rendererEvent.emission)
						{
							if (rendererEvent.applyAll) model.SetEmissionBrightness(rendererEvent.brightness);
							else if (rendererEvent.materialIndex == -1) model.SetEmissionBrightness(rendererEvent.subRendererIndex, rendererEvent.brightness);
							else model.SetEmissionBrightness(rendererEvent.subRendererIndex, rendererEvent.materialIndex, rendererEvent.brightness);
						}
					}
				}
			}
		}

		/// <summary>
		/// Pays an End-trigger cost unless SaveData already paid it, then runs the state end
		/// callback.
		/// </summary>
		private void EndState(WeaponState state)
		{
			if (HasAppliedAmmoEndCost == false) if (state.AmmoCostTrigger == WeaponEventTriggerTypes.End) PayAmmoCost(state);

			OnStateEnd?.Invoke(state);
		}

		/// <summary>
		/// Called only from EndSequence; it also drops the per-state callbacks so the next sequence
		/// starts without them.
		/// </summary>
		private void ClearState()
		{
			currentState = null;

			OnStateStart = null;

			OnStateFrameTick = null;

			OnStateEnd = null;

			stateIndex = 0;

			stateTimer = 0;

			InState = false;
		}

		private void SetBurningPropertyValue(EntityPropertyParams propParams)
		{
			// Any positive int value sets the fire source burning; 0 or less puts it out.
			if (fireSource) fireSource.SetBurning(propParams.intValue > 0);
		}

		private EntityPropertyResult GetBurningPropertyValue()
		{
			var result = EntityPropertyResult.Default;

			if (fireSource) result.intValue = fireSource.IsBurning ? 1 : 0;

			return result;
		}

		public void ClearWeaponBloodSplatter()
		{
			SetWeaponBloodSplatter(0f);
		}
		
		private void SetWeaponBloodSplatter(float value)
		{
			// Capped at MaxSplatterStrength from above only; the model is given the capped value.
			currentSplatterStrength = Mathf.Min(config.MaxSplatterStrength, value);

			if (HasModel) model.SetSplatterStrength(currentSplatterStrength);
		}

		/// <summary>
		/// An attachment fits when the config accepts its type and no attachment of that type is
		/// already on the weapon.
		/// </summary>
		public bool CanAttach(WeaponAttachment attachment) => config.IsValidAttachmentType(attachment.Config) && !HasAttachmentType(attachment.Config);

		public bool HasAttachmentType(WeaponAttachmentConfig attachmentConfig) => HasInitializedAttachments && attachmentDict.ContainsKey(attachmentConfig);

		public bool TryGetAttachmentOfType(WeaponAttachmentConfig attachmentConfig, out WeaponAttachment attachment)
		{
			if (HasInitializedAttachments)
			{
				return attachmentDict.TryGetValue(attachmentConfig, out attachment);
			}

			attachment = null;
			return false;
		}

		/// <summary>
		/// The list and the dictionary are created on first use; the dictionary is keyed by
		/// attachment config, so lookups find one attachment per type.
		/// </summary>
		public void AddAttachment(WeaponAttachment attachment)
		{
			if (!HasInitializedAttachments)
			{
				attachments = new List<WeaponAttachment>();
				attachmentDict = new Dictionary<WeaponAttachmentConfig, WeaponAttachment>();

				HasInitializedAttachments = true;
			}

			attachment.SetWeapon(this);

			attachments.Add(attachment);
			attachmentDict[attachment.Config] = attachment;
		}

		public void RemoveAttachment(WeaponAttachment attachment)
		{
			if (!HasInitializedAttachments) return;

			attachments.Remove(attachment);
			attachmentDict.Remove(attachment.Config);
		}

		public void ClearAttachments()
		{
			if (HasInitializedAttachments && AttachmentCount > 0)
			{
				foreach (WeaponAttachment attachment in attachments)
				{
					attachment.ClearWeapon();
				}

				attachments.Clear();
				attachmentDict.Clear();
			}
		}

		public int GetOwnerAmmoCount() => GetOwnerAmmoCount(loadedAmmoType);
		
		/// <summary>
		/// When the weapon is its own ammo, the supply is the linked item's quantity, or the total
		/// of the weapon's item type in the inventory when no item is linked; otherwise it is the
		/// inventory total of the ammo type's item. With no inventory it is 0.
		/// </summary>
		public virtual int GetOwnerAmmoCount(WeaponAmmoTypeConfig ammoType)
		{
			if (ownerInventory)
			{
				if (config.AmmoIsWeaponQuantity)
				{
					if (linkedItem == false) return ownerInventory.GetItemTypeQuantity(config.ItemType, true);
					return linkedItem.Quantity;
				}

				return ownerInventory.GetItemTypeQuantity(ammoType.ItemType, true);
			}

			return 0;
		}

		public bool IsValidAmmoType(InventoryItem item) => config.IsValidAmmoType(item);
		public bool IsValidAmmoType(InventoryItemConfig itemType) => config.IsValidAmmoType(itemType);

		/// <summary>
		/// The loaded type, when set, is returned whatever index is passed; the index is only used
		/// as a fallback.
		/// </summary>
		public bool TryGetLoadedAmmoType(int index, out WeaponAmmoTypeConfig ammoType)
		{
			if (loadedAmmoType)
			{
				ammoType = loadedAmmoType;
				return true;
			}
			else if (config.TryGetAmmoType(index, out ammoType))
			{
				return true;
			}

			ammoType = null;
			return false;
		}

		public void SetQueuedAmmoType(InventoryItem item)
		{
			if (config.TryGetAmmoType(item, out WeaponAmmoTypeConfig ammoType)) SetQueuedAmmoType(ammoType);
		}

		public void SetQueuedAmmoType(WeaponAmmoTypeConfig ammoType) => queuedAmmoType = ammoType;

		public void ApplyNextAmmoType()
		{
			// Applies the ammo type chosen by ChangeAmmoType, updating model and linked item; it
			// does nothing when none was chosen or it is already loaded.
			if (nextAmmoType && loadedAmmoType != nextAmmoType) SetLoadedAmmoType(nextAmmoType);
		}

		protected virtual void ModifyOwnerAmmoCount(int amount)
		{
			if (ownerInventory)
			{
				// A negative amount takes ammo of the loaded type from the owner's inventory, as
				// ReloadFeed does after feeding.
				ownerInventory.ModifyItemQuantity(loadedAmmoType.ItemType, amount, InventoryFilterParams.Default);
			}
		}

		public bool CanBeEjected(WeaponEjectFlags ejectFlags)
		{
			if (model && model.LoaderCount > 0)
			{
				WeaponLoader loader = model.GetLoader();
				if (loader) return loader.ShouldEjectChambers(ejectFlags);
			}

			return false;
		}

		/// <summary>
		/// Checks whether a cost can be paid: a missing ammo type or a count of 0 or less always
		/// can; a weapon that is its own ammo checks the owner's supply, any other weapon its
		/// loaded count.
		/// </summary>
		public bool CanAfford(InventoryItemConfig ammoType, int ammoCount)
		{
			if (ammoType && ammoCount > 0)
			{
				if (config.AmmoIsWeaponQuantity)
				{

					int ammoCountOwnerin = GetOwnerAmmoCount();
					return ammoCountOwnerin >= ammoCount;
				}

				if (loadedAmmoCount >= ammoCount) return true;

				return false;
			}

			return true;
		}
		
		/// <summary>
		/// For a weapon that is its own ammo, count and capacity (GetAmmoCapacityMax below) both
		/// equal the owner's supply.
		/// </summary>
		public int GetAmmoCount()
		{
			if (config.AmmoIsWeaponQuantity) return GetOwnerAmmoCount();

			return loadedAmmoCount;
		}
		
		public int GetAmmoCapacityMax()
		{
			if (config.AmmoIsWeaponQuantity) return GetOwnerAmmoCount();
			
			return config.AmmoCapacityMax;
		}

		public void SetAmmoCapacityToMax()
		{
			SetLoadedAmmoCount(config.AmmoCapacityMax);
		}
		
		public void ModifyLoadedAmmo(int ammoCount)
		{
			SetLoadedAmmoCount(loadedAmmoCount + ammoCount);
		}

		public void ModifyLoadedAmmo(WeaponAmmoParams ammoParams)
		{
			SetLoadedAmmoCount(loadedAmmoCount - ammoParams.cost);
		}
		
		public void SetLoadedAmmoType(InventoryItemConfig itemType)
		{
			if (config.TryGetAmmoType(itemType, out var ammoType)) SetLoadedAmmoType(ammoType, true, true);
		}
		
		public void SetLoadedAmmoType(InventoryItemConfig itemType, bool updateModel, bool updateItem)
		{
			if (config.TryGetAmmoType(itemType, out var ammoType)) SetLoadedAmmoType(ammoType, updateModel, updateItem);
		}

		public void SetLoadedAmmoType(WeaponAmmoTypeConfig ammoType) => SetLoadedAmmoType(ammoType, true, true);

		public void SetLoadedAmmoType(WeaponAmmoTypeConfig ammoType, bool updateModel, bool updateItem)
		{
			if (config.AmmoTypeCount > 0)
			{
				loadedAmmoType = ammoType;
				loadedAmmoTypeIndex = config.GetAmmoTypeIndex(loadedAmmoType);

				if (updateModel && model)
				{
					model.SetAmmoType(ammoType);
				}

				if (updateItem) RefreshLinkedItem();
			}
		}

		private void SetLoadedAmmoType(int ammoTypeIndex, WeaponAmmoTypeConfig ammoType, bool updateModel, bool updateItem)
		{
			if (config.AmmoTypeCount > 0)
			{
				loadedAmmoTypeIndex = ammoTypeIndex;
				loadedAmmoType = ammoType;

				if (updateModel && model)
				{
					model.SetAmmoType(ammoType);
				}

				if (updateItem) RefreshLinkedItem();
			}
		}

		public void SetLoadedAmmoCount(int ammoCount) => SetLoadedAmmoCount(ammoCount, true, true);

		/// <summary>
		/// Reads the Model and Item bits of the flags; the LoadedAmmo flag alone updates neither.
		/// </summary>
		public void SetLoadedAmmoCount(int ammoCount, WeaponAmmoUpdateFlags ammoUpdateFlags)
		{
			bool updateModel = (ammoUpdateFlags & WeaponAmmoUpdateFlags.Model) == WeaponAmmoUpdateFlags.Model;
			bool updateItem = (ammoUpdateFlags & WeaponAmmoUpdateFlags.Item) == WeaponAmmoUpdateFlags.Item;

			SetLoadedAmmoCount(ammoCount, updateModel, updateItem);
		}

		/// <summary>
		/// A weapon with capacity 0 ignores count changes; otherwise the count is clamped, so with
		/// capacity 6 a value of -1 becomes 0 and 9 becomes 6.
		/// </summary>
		public void SetLoadedAmmoCount(int ammoCount, bool updateModel, bool updateItem)
		{
			if (config.AmmoCapacityMax == 0) return;

			loadedAmmoCount = Mathf.Clamp(ammoCount, 0, config.AmmoCapacityMax);

			if (updateModel && model)
			{
				model.SetLoadedAmmo(loadedAmmoCount);
			}

			if (updateItem) RefreshLinkedItem();
		}

		public bool HasLoadedAmmoType(InventoryItem item)
		{
			return config.TryGetAmmoType(item, out WeaponAmmoTypeConfig ammoType) && loadedAmmoType == ammoType;
		}

		public bool HasLoadedAmmoType(InventoryItemConfig itemType)
		{
			return config.TryGetAmmoType(itemType, out WeaponAmmoTypeConfig ammoType) && loadedAmmoType == ammoType;
		}

		public void LoadNextAvailableAmmoType()
		{
			if (InAction) return;

			if (TryGetNextAvailableAmmoType(loadedAmmoTypeIndex, out var nextAmmoType)) ChangeAmmoType(nextAmmoType);
		}

		/// <summary>
		/// Walks the ammo types in a circle after the current index and stops before coming back to
		/// it: with 3 types and index 1 it checks 2, then 0. The first type the owner holds any of
		/// wins; on failure the loaded type is returned.
		/// </summary>
		private bool TryGetNextAvailableAmmoType(int ammoIndex, out WeaponAmmoTypeConfig ammoType)
		{
			if (config.AmmoTypeCount > 1)
			{
				int nextAmmoIndex = ammoIndex;

				while (GetNextAmmoTypeIndex(nextAmmoIndex) != ammoIndex)
				{
					nextAmmoIndex = GetNextAmmoTypeIndex(nextAmmoIndex);

					if (config.TryGetAmmoType(nextAmmoIndex, out ammoType) && ownerInventory.GetItemTypeQuantity(ammoType.ItemType, true) > 0)
					{
						return true;
					}
				}
			}

			ammoType = loadedAmmoType;
			return false;
		}

		/// <summary>
		/// Moves the loaded rounds into the owner's inventory as one new item (a variant picked by
		/// the count when the type has variants) and empties the weapon.
		/// </summary>
		public bool UnloadAmmo(out InventoryItem ammoTypeItem)
		{
			if (config.AmmoTypeCount > 0 && loadedAmmoType)
			{
				InventoryItemConfig ammoType = loadedAmmoType.ItemType;

				if (ammoType)
				{
					if (ammoType.HasVariants) ammoType.TryGetVariant(loadedAmmoCount, out ammoType);

					ammoTypeItem = ammoType.CreateEntity<InventoryItem>();
					ammoTypeItem.SetQuantity(loadedAmmoCount);

					ownerInventory.TryAddItem(ammoTypeItem, InventoryOperationFlags.Equip);

					SetLoadedAmmoCount(0);

					return true;
				}
			}

			ammoTypeItem = null;
			return false;
		}

		public int GetAmmoInChamber(int chamberIndex)
		{
			if (model && model.LoaderCount > 0)
			{
				WeaponLoader loader = model.GetLoader();

				return loader.GetChamber(chamberIndex).AmmoCount;
			}

			return 0;
		}

		/// <summary>
		/// Marks firing chambers with the target state; a cylinder replaces the given index with
		/// its current turn index, and each chamber found reduces the remaining count by the rounds
		/// it holds, up to what is left.
		/// </summary>
		protected void SetAmmoInChamber(int chamberIndex, int chamberCount, WeaponChamberStates targetState)
		{
			if (model)
			{
				if (model.CylinderCount > 0)
				{
					WeaponCylinder cylinder = model.GetCylinder();

					if (cylinder) chamberIndex = cylinder.TurnIndex;
				}

				if (model.LoaderCount > 0)
				{
					WeaponLoader loader = model.GetLoader();

					int ammoCount = 0;
					WeaponChamber chamber;

					while (chamberCount > 0 && loader.TryGetChamber(chamberIndex, WeaponChamberTypes.Firing, chamberCount, out chamber))
					{
						ammoCount = Mathf.Min(chamber.AmmoCount, chamberCount);
						
						chamber.SetState(targetState);
						
						if (targetState == WeaponChamberStates.Empty) chamber.SetAmmoCount(0);
						
						chamberCount -= ammoCount;
					}
				}

				RefreshLinkedItem();
			}
		}

		private void SetChamberIndex(int chamberIndex)
		{
			if (model && model.CylinderCount > 0)
			{
				WeaponCylinder cylinder = model.GetCylinder();

				if (cylinder) cylinder.SetTurnIndex(chamberIndex);
			}
		}

		protected virtual bool ShouldPayAmmoCost() => true;

		/// <summary>
		/// Falls back to 0 when the sequence has no states.
		/// </summary>
		private int GetInterruptedAmmoCost()
		{
			int ammoCost = 0;

			if (currentSequence && currentSequence.GetStateCount() > 0) ammoCost = currentSequence.GetState(stateIndex).AmmoCost;

			return ammoCost;
		}
		
		private void PayAmmoCost(WeaponState state)
		{
			PayAmmoCost(state.AmmoCost, state.AmmoUpdateFlags);
		}

		/// <summary>
		/// A weapon that is its own ammo pays from the owner's inventory; any other weapon pays
		/// from its loaded count with the given update flags. Costs of 0 or less, or a subclass
		/// refusing through ShouldPayAmmoCost, charge nothing.
		/// </summary>
		private void PayAmmoCost(int ammoCost, WeaponAmmoUpdateFlags ammoUpdateFlags)
		{
			if (ShouldPayAmmoCost() && ammoCost > 0)
			{
				if (config.AmmoIsWeaponQuantity)
				{
					ModifyOwnerAmmoCount(-ammoCost);

					if (GetAmmoCount() <= 0 && config.AmmoIsWeaponQuantity == false)
					{
						wasInterrupted = true;
					}
				}
				else
				{
					SetLoadedAmmoCount(loadedAmmoCount - ammoCost, ammoUpdateFlags);
				}
			}
		}

		/// <summary>
		/// The weapon must have room and the owner must hold at least ammoCount rounds of the
		/// loaded type.
		/// </summary>
		public bool CanFeedAmmo(int ammoCount)
		{
			return loadedAmmoCount < AmmoCapacityMax && GetOwnerAmmoCount() >= ammoCount;
		}

		/// <summary>
		/// Feeding the loaded type also needs room in the weapon; a different type only needs
		/// enough supply, since the rounds already loaded will be swapped out.
		/// </summary>
		public bool CanFeedAmmo(WeaponAmmoTypeConfig ammoType, int ammoCount)
		{
			if (ammoType == loadedAmmoType)
			{
				return loadedAmmoCount < AmmoCapacityMax && GetOwnerAmmoCount() >= ammoCount;
			}
			else if (GetOwnerAmmoCount(ammoType) >= ammoCount)
			{
				return true;
			}

			return false;
		}

		public void AmmoCheckOpen()
		{
			if (currentAction == WeaponActions.AmmoCheckOpen) return;

			WeaponSequence sequence = config.GetSequence(WeaponActions.AmmoCheckOpen);
			if (sequence == null) return;

			currentAction = WeaponActions.AmmoCheckOpen;

			if (model) model.PlayAnimation(currentAction);

			SetSequence(sequence);
		}

		public void AmmoCheckClose()
		{
			if (currentAction == WeaponActions.AmmoCheckClose) return;

			WeaponSequence sequence = config.GetSequence(WeaponActions.AmmoCheckClose);
			if (sequence == null) return;

			currentAction = WeaponActions.AmmoCheckClose;

			if (model) model.PlayAnimation(currentAction);

			SetSequence(sequence);
		}

		/// <summary>
		/// A loaded weapon goes through the ammo change sequence; an empty one just switches type
		/// and starts a reload.
		/// </summary>
		public void ChangeAmmoType(InventoryItem ammoItem)
		{
			if (config.TryGetAmmoType(ammoItem, out WeaponAmmoTypeConfig ammoType) && loadedAmmoType != ammoType)
			{
				if (loadedAmmoCount > 0)
				{
					ChangeAmmoType(ammoType);
				}
				else
				{
					SetLoadedAmmoType(ammoType);
					Reload();
				}
			}
		}

		public void ChangeAmmoType(WeaponAmmoTypeConfig ammoType)
		{
			if (InAction) return;

			if (loadedAmmoCount > 0)
			{
				WeaponSequence sequence = config.GetSequence(WeaponActions.AmmoTypeChange);
				if (sequence == null) return;

				currentAction = WeaponActions.AmmoTypeChange;
				// The new type is only stored here; it is applied later by ApplyNextAmmoType, and
				// until then GetNextReloadState uses it for feed checks.
				nextAmmoType = ammoType;

				if (model) model.PlayAnimation(WeaponActions.AmmoTypeChange);

				SetSequence(sequence);
			}
			else
			{
				SetLoadedAmmoType(ammoType);
				Reload();
			}
		}

		private int GetNextAmmoTypeIndex(int index)
		{
			// Wraps around: with 3 types, index 2 gives 0.
			int nextAmmoIndex = index + 1;
			if (nextAmmoIndex > AmmoTypeCount - 1) nextAmmoIndex = 0;

			return nextAmmoIndex;
		}

		/// <summary>
		/// Takes rounds or casings out of the loader's chambers, starting at the cylinder's turn
		/// index when there is one, at most EjectCountMax and no more than the ejectable chambers
		/// hold; each chamber is then marked Loaded or Empty by what is left in it.
		/// </summary>
		public virtual void EjectAmmo(WeaponEjectConfig ejectType)
		{
			if (model && model.LoaderCount > 0)
			{
				WeaponLoader loader = model.GetLoader();

				int chamberIndex = 0;

				WeaponChamberFlags chamberTypes = ejectType.ChamberTypes;

				WeaponEjectFlags chamberEjectFlags = ejectType.EjectFlags;

				int ejectCountMin = ejectType.EjectCountMin;

				int ejectCount = Mathf.Min(ejectType.EjectCountMax, loader.GetEjectableChamberCount(chamberEjectFlags));
				float ejectForceModifier = 0.0f;

				if (model.CylinderCount > 0)
				{
					WeaponCylinder cylinder = model.GetCylinder();

					chamberIndex = cylinder.TurnIndex;
				}

				while (ejectCount > 0 && loader.TryGetChamber(chamberIndex, chamberTypes, chamberEjectFlags, out WeaponChamber chamber))
				{
					int ammoCount = Mathf.Min(ejectCount, chamber.AmmoCount);

					chamber.ModifyAmmoCount(-ammoCount);

					WeaponChamberStates chamberState = chamber.State;

					chamber.SetState(chamber.AmmoCount > 0 ? WeaponChamberStates.Loaded : WeaponChamberStates.Empty);

					ejectCount -= ammoCount;

					switch (ejectType.TargetType)
					{
						case WeaponEjectTargetFlags.World:
							chamber.EjectCasing(ejectType.CasingLifetime, ejectForceModifier);
							break;

						case WeaponEjectTargetFlags.Inventory:

							// Ejected ammo first stacks onto existing items and the remainder is
							// split into new items of at most StackCountMax (25 with a max of 10
							// becomes 10, 10, 5) that go on the wait list, which OnCompleteAction
							// commits.
							if (ownerInventory && loadedAmmoType.TryGetItemType(chamberState, out InventoryItemConfig ammoType))
							{
								int count = ammoCount;

								if (ammoType.IsStackable)
								{
									ownerInventory.TryStackItemType(ammoType, ammoCount, out count);
								}

								while (count > 0)
								{
									int stackCount = Mathf.Min(count, ammoType.StackCountMax);

									// A StackCountMax of 0 would never reduce the count, so the
									// loop breaks out instead.
									if (stackCount > 0)
									{
										InventoryItem ammoItem = ownerInventory.CreateItem(ammoType);
										ammoItem.SetQuantity(stackCount);

										count -= stackCount;

										ownerInventory.AddWaitListItem(ammoItem);
									}
									else break;
								}
							}

							break;
					}

					// Only chambers that were Loaded before ejection lower the loaded count;
					// ejected casings leave it unchanged.
					if (chamberState == WeaponChamberStates.Loaded) loadedAmmoCount = Mathf.Clamp(loadedAmmoCount - ammoCount, 0, AmmoCapacityMax);
				}

				if (ejectType.FX != null && ejectType.FX.Length > 0) model.PlayFXArray(ejectType.FX, ownerEntity.gameObject);

				if (ejectType.CycleChambers) CycleChambers(ejectType);

				RefreshLinkedItem();
			}
		}

		/// <summary>
		/// Moves rounds from the source chamber to the target chamber while the source holds at
		/// least SourceChamberCount and the target has the required space, moving no more than the
		/// loaded count allows.
		/// </summary>
		public void CycleChambers(WeaponEjectConfig eject)
		{
			if (model && model.LoaderCount > 0)
			{
				WeaponLoader loader = model.GetLoader();
				WeaponChamber chamberSource = loader.GetChamber(eject.SourceChamberIndex);
				WeaponChamber chamberTarget = loader.GetChamber(eject.TargetChamberIndex);

				int moveAmount = Mathf.Min(loadedAmmoCount, eject.SourceChamberCount);

				while (moveAmount > 0 && chamberSource.AmmoCount >= eject.SourceChamberCount && chamberTarget.AmmoSpace >= eject.TargetChamberSpace)
				{
					int moveCount = Mathf.Min(chamberSource.AmmoCount, moveAmount);
					if (moveCount == 0) break;
					
					chamberSource.ModifyAmmoCount(-moveCount);
					chamberTarget.ModifyAmmoCount(moveCount);

					if (chamberSource.AmmoCount <= 0) chamberSource.SetState(WeaponChamberStates.Empty);
					if (chamberTarget.AmmoCount > 0) chamberTarget.SetState(WeaponChamberStates.Loaded);

					moveAmount -= moveCount;
				}
			}
		}

		/// <summary>
		/// Starts the draw sequence; the drawn state is set after SetSequence, and since that call
		/// is not instant the animation still plays.
		/// </summary>
		public void Draw()
		{
			if (isHidden) SetHidden(false);

			WeaponSequence sequence = config.GetSequence(WeaponActions.Draw);
			if (sequence == null) return;

			currentAction = WeaponActions.Draw;

			if (model)
			{
				model.PlayAnimation(currentAction);
				model.SetDrawnState(true);

				model.SetLightState(true, false);
			}

			SetGripState(config.GripType);

			SetSequence(sequence);

			SetDrawnState(WeaponDrawStates.Drawn);
		}

		protected virtual void OnDrawn() { }

		public virtual bool CanInspect()
		{
			return config.GetSequence(WeaponActions.Inspect) && linkedItem && RestrictInspect == false;
		}

		public void Inspect()
		{
			WeaponSequence sequence = config.GetSequence(WeaponActions.Inspect);
			if (sequence == null) return;

			if (isHidden) SetHidden(false);

			currentAction = WeaponActions.Inspect;

			// If the inspection is interrupted, OnInterruptInspect puts the cylinder back to turn
			// 0.
			OnActionInterrupt = OnInterruptInspect;

			SetDrawnState(WeaponDrawStates.Drawn);

			if (model) model.PlayAnimation(currentAction);

			SetSequence(sequence);

			nextDrawIsInspect = false;
		}

		private void OnInterruptInspect()
		{
			if (model && model.CylinderCount > 0) model.GetCylinder().SetTurnIndex(0);
		}

		public void SetNextDrawIsInspect(bool inspect) => nextDrawIsInspect = inspect;

		/// <summary>
		/// Plays the raise sequence, and OnRaiseEnd applies Drawn (drawn true) or Holstered (drawn
		/// false) once it finishes.
		/// </summary>
		public void Raise(bool drawn)
		{
			if (currentAction == WeaponActions.Raise) return;

			WeaponSequence sequence = config.GetSequence(WeaponActions.Raise);
			if (sequence == null) return;

			OnSequenceEnd = OnRaiseEnd;

			if (isHidden) SetHidden(false);

			currentAction = WeaponActions.Raise;

			nextDrawnState = drawn ? WeaponDrawStates.Drawn : WeaponDrawStates.Holstered;

			if (model)
			{
				model.SetDrawnState(nextDrawnState == WeaponDrawStates.Drawn);
				model.PlayAnimation(currentAction);

				model.SetLightState(true, false);
			}

			SetSequence(sequence);
		}

		private void OnRaiseEnd(WeaponSequence sequence)
		{
			SetDrawnState(nextDrawnState);
		}

		/// <summary>
		/// Lowering marks the state as Lowered at once but keeps the weapon visible (see
		/// SetDrawnState); OnLowered hides it when the lower sequence ends.
		/// </summary>
		public void Lower()
		{
			if (currentAction == WeaponActions.Lower || drawnState == WeaponDrawStates.Lowered) return;

			WeaponSequence sequence = config.GetSequence(WeaponActions.Lower);
			if (sequence == null) return;

			currentAction = WeaponActions.Lower;

			if (model)
			{
				model.PlayAnimation(currentAction);
				model.SetLightState(false, false);
			}

			SetDrawnState(WeaponDrawStates.Lowered);

			if (hasCrosshairProjector) SetCrosshairAllowance(false);

			OnSequenceEnd = OnLowered;

			SetSequence(sequence);
		}

		protected void OnLowered(WeaponSequence sequence)
		{
			SetHidden(true);
		}

		/// <summary>
		/// Holstering starts only from idle, and the Holstered state is applied by EndHolster when
		/// the sequence ends.
		/// </summary>
		public void Holster()
		{
			if (currentAction != WeaponActions.Idle || drawnState == WeaponDrawStates.Holstered) return;

			WeaponSequence sequence = config.GetSequence(WeaponActions.Holster);
			if (sequence == null) return;

			currentAction = WeaponActions.Holster;

			if (model)
			{
				model.PlayAnimation(currentAction);
				model.SetLightState(false, false);
			}

			OnSequenceEnd = EndHolster;

			SetSequence(sequence);
		}

		private void EndHolster(WeaponSequence sequence)
		{
			SetDrawnState(WeaponDrawStates.Holstered);
		}

		protected virtual bool CanChainAttacks() => true;

		/// <summary>
		/// An attack index counts as chainable when it matches chainIndex and either the chain
		/// window is still open or the index is 0.
		/// </summary>
		protected bool IsAttackChainable(int index)
		{
			if (chainIndex == index)
			{
				if (chainTimer > 0) return true;
				if (index == 0) return true;
			}

			return false;
		}

		/// <summary>
		/// Out-of-range indexes are never on cooldown.
		/// </summary>
		protected bool IsAttackOnCooldown(int index)
		{
			return index >= 0 &&
				   index < config.AttackCount &&
				   attackData[index].cooldownTimer > 0;
		}

		/// <summary>
		/// The attack is blocked when its owner carries any of the attack's blocker stim tags.
		/// </summary>
		protected bool IsBlockedByStim(WeaponAttack attack)
		{
			int stimTagCount = attack.BlockerStimTagCount;

			if (stimTagCount > 0 && ownerEntity && ownerEntity.TryGetComponent(out EntityStimReceiver ownerStimReceiver))
			{
				for (int i = 0; i < stimTagCount; i++)
				{
					if (ownerStimReceiver.HasStimTag(attack.BlockerStimTags[i])) return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Primary maps to attack 0 and Secondary to attack 1; any other mode gives no attack.
		/// </summary>
		protected WeaponAttack GetAttackMode(WeaponAttackModes mode)
		{
			int index;

			switch (mode)
			{
				case WeaponAttackModes.Primary:
					index = 0;
					break;

				case WeaponAttackModes.Secondary:
					index = 1;
					break;

				default:
					index = -1;
					break;
			}

			if (index != -1 && config.TryGetAttack(index, out var attack)) return attack;
			return null;
		}

		protected bool TryGetAttackMode(WeaponAttackModes mode, out WeaponAttack attack)
		{
			int index;

			switch (mode)
			{
				case WeaponAttackModes.Primary:
					index = 0;
					break;

				case WeaponAttackModes.Secondary:
					index = 1;
					break;

				default:
					index = -1;
					break;
			}

			if (index != -1 && config.TryGetAttack(index, out attack)) return true;

			attack = null;
			return false;
		}

		protected virtual float GetAttackSpeedModifier() => attackSpeedModifier;

		protected virtual float GetAttackDamageModifier(EntityBehaviour target) => 1;

		/// <summary>
		/// Reuses a single AttackHitInfo: the first call creates it, later calls hand back the same
		/// object and clear it when asked. The result is always true.
		/// </summary>
		private bool TryGetTargetAttackEvent(bool clearData, out AttackHitInfo attackEvent)
		{
			if (HasCreatedTargetAttackEvent)
			{
				attackEvent = targetEvent;
				if (clearData) attackEvent.Clear();
			}
			else
			{
				targetEvent = new AttackHitInfo();
				attackEvent = targetEvent;

				HasCreatedTargetAttackEvent = true;
			}

			return HasCreatedTargetAttackEvent;
		}

		public bool TryGetAttack(PropertyName attackId, out WeaponAttack attack) => config.TryGetAttack(attackId, out attack) && AllowAttack(attack);

		public bool TryGetAttack(int attackIndex, out WeaponAttack attack) => config.TryGetAttack(attackIndex, out attack) && AllowAttack(attack);

		public bool IsCurrentAttack(PropertyName attackId)
		{
			return currentAttack && currentAttack.AttackId == attackId;
		}

		private bool AllowAttack(WeaponAttack attack)
		{
			if (attack.ConditionCount > 0)
			{
				foreach (var condition in attack.Conditions)
				{
					if (HasPropertyCondition(condition) == false) return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The upper bound is exclusive here: (0, 2) checks attacks 0 and 1, capped at AttackCount.
		/// The first attack whose conditions pass is returned.
		/// </summary>
		public bool TryGetAttack(int attackIndexMin, int attackIndexMax, out WeaponAttack attack)
		{
			bool foundAttack = false;

			int attackCount = Mathf.Min(attackIndexMax, config.AttackCount);
			if (attackCount > 0)
			{
				for (int i = attackIndexMin; i < attackCount; i++)
				{
					if (TryGetAttack(i, out attack))
					{
						foundAttack = true;

						return foundAttack;
					}
				}
			}

			attack = null;

			return foundAttack;
		}

		public bool TryGetValidAttackIndex(int attackIndexMin, int attackIndexMax, out int attackIndex)
		{
			bool foundAttack = false;

			// The upper bound is inclusive here: (0, 2) checks 0, 1 and 2, still capped at
			// AttackCount.
			int attackCount = Mathf.Min(attackIndexMax + 1, config.AttackCount);
			if (attackCount > 0)
			{
				for (int i = attackIndexMin; i < attackCount; i++)
				{
					if (TryGetAttack(i, out _))
					{
						attackIndex = i;
						foundAttack = true;

						return foundAttack;
					}
				}
			}

			attackIndex = default;

			return foundAttack;
		}

		public bool TryGetAttackStateInfo(WeaponAttackLink link, out WeaponAttackState attackState)
		{
			if (config.TryGetAttack(link.attackIndex, out WeaponAttack attack) &&
			    attack.TryGetSequence(link.sequenceIndex, out WeaponSequence sequence) &&
			    sequence.TryGetState(link.stateIndex, out WeaponState state))
			{
				attackState = state as WeaponAttackState;
				return attackState != null;
			}

			attackState = null;
			return false;
		}

		/// <summary>
		/// Only an attack action that is inside a WeaponAttackState counts.
		/// </summary>
		private bool TryGetAttackState(out WeaponAttackState attackState)
		{
			if (InTargetAction(WeaponActions.Attack) && InState && currentState is WeaponAttackState target)
			{
				attackState = target;
				return true;
			}

			attackState = null;
			return false;
		}

		public void StartAttack(int attackIndex, int sequenceIndex)
		{
			if (config.TryGetAttack(attackIndex, out var attack) && attack.TryGetSequence(sequenceIndex, out var sequence))
			{
				StartAttackSequence(attack, attackIndex, sequence);
			}
		}

		public void StartAttack(int attackIndex, int sequenceIndex, int stateIndex)
		{
			if (config.TryGetAttack(attackIndex, out var attack) &&
			    attack.TryGetSequence(sequenceIndex, out var sequence) &&
			    sequence.TryGetState(stateIndex, out var state))
			{
				StartAttackSequence(attack, attackIndex, sequence, state, 1f, 0);
			}
		}

		public void StartAttack(WeaponAttack attack) => StartAttack(attack, 0, 0);

		public void StartAttack(WeaponAttack attack, int sequenceIndex, int stateIndex)
		{
			int attackIndex = config.GetAttackIndex(attack);
			if (attack.TryGetSequence(sequenceIndex, out var sequence) && sequence.TryGetState(stateIndex, out var state))
			{
				StartAttackSequence(attack, attackIndex, sequence, state, 1f, 0);
			}
		}

		protected void StartAttackSequence(WeaponAttack attack, int attackIndex, WeaponSequence sequence)
		{
			StartAttackSequence(attack, attackIndex, sequence, null, 1, 0);
		}

		/// <summary>
		/// Records which attack is running, routes frame ticks to OnAttackFrame and sequence end to
		/// EndAttack, then starts the sequence, optionally at a given state.
		/// </summary>
		protected void StartAttackSequence(WeaponAttack attack, int attackIndex, WeaponSequence sequence, WeaponState state, float inputStrength, float cookTime)
		{
			attackSequence = sequence as WeaponAttackSequence;

			currentAttack = attack;
			this.attackIndex = attackIndex;
			actionSubIndex = attackIndex;

			currentAction = WeaponActions.Attack;

			this.inputStrength = inputStrength;
			this.cookTime = cookTime;

			OnStateFrameTick = OnAttackFrame;

			OnSequenceEnd = EndAttack;

			if (model) model.SetAttackType(attackIndex);

			SetSequence(sequence, state);
		}

		protected virtual void OnAttackState(WeaponAttackState state) { }

		/// <summary>
		/// Fires one attack frame: it refreshes the shared hit event, works out origin and
		/// direction (from an optional bone), then either auto-hits a nearby target or emits
		/// hitscans, projectiles, spawns, hitbox windows, traps and fire spread, and finally
		/// applies recoil.
		/// </summary>
		protected virtual void OnAttackFrame(WeaponSequence sequence, WeaponState state, int frameCount)
		{
			var attackState = state as WeaponAttackState; 
			if(attackState == null)
				return;

			var damageConfig = attackState.Damage;
			var force = attackState.Force ? attackState.Force.Create() : new PhysicsForceParams();

			TryGetTargetAttackEvent(true, out targetEvent);

			DamageEventInfo damageEvent = targetEvent.DamageEvent;

			if (damageConfig) damageEvent.ApplyValues(damageConfig);

			Vector3 origin = GetBaseAimOrigin();

			Vector3 forward = GetBaseAimDirection();

			Vector3 direction = forward;

			Vector2 spread = attackState.Spread;

			// The target given through SetTarget is the first candidate for auto-aim.
			GameObject bestTarget = targetInfo.target;

			Vector3 bestTargetPosition = targetInfo.GetPosition();

			targetEvent.targetFlags = attackState.TargetFlags;
			targetEvent.hitboxIndex = -1;
			targetEvent.hitLayer = attackState.HitLayer;
			targetEvent.hitCountMax = attackState.HitCountMax;
			targetEvent.senseFlags = AISenseHitFlags.Direct;
			targetEvent.source = gameObject;
			targetEvent.instigator = ownerEntity.gameObject;
			targetEvent.hitFlags = attackState.HitFlags;
			targetEvent.origin = origin;
			targetEvent.force = force;
			targetEvent.effect = attackState.Effect;
			targetEvent.contactTable = attackState.ContactTable;
			targetEvent.contactCountMax = attackState.ContactSoundCountMax;
			targetEvent.contactAttachments = attackState.ContactAttachment;
			targetEvent.guardResult = WeaponGuardResult.None;

			// Calculate origin based on optional bone target
			EntitySkeletalModel modelToUse;
			// With UseOwnerModel the owner's skeletal model supplies the bone; if the owner's
			// model is not skeletal, the weapon's own model is used.
			if (attackState.UseOwnerModel)
			     if (ownerEntity.Model as EntitySkeletalModel is EntitySkeletalModel ownerModel)
			          modelToUse = ownerModel;
			     else
				     modelToUse = model;
			else 
				modelToUse = model;

			if (modelToUse && attackState.Origin.TargetBone && modelToUse.TryGetBone(attackState.Origin.TargetBone, out Transform bone))
			{
				origin = bone.position;
				forward = bone.forward;

				direction = bone.forward;
			}
			else
			{
				// Without a bone the weapon's transform stands in, so the offsets below are
				// applied in weapon space.
				bone = tr;
			}

			// update targetEvent with latest orign, if you changed it
			targetEvent.origin = origin;

			// Auto aim
			float autoHitRange = attackState.AutoHitRange;
			float autoHitAngle = attackState.AutoHitAngle;
			if (autoHitRange > 0)
			{
				// Squared distances are compared so no square root is needed: a range of 3 accepts
				// up to 9.
				float doAutoAim = Vector3.SqrMagnitude(bestTargetPosition - origin);

				// An angle of 360 or more skips the facing check.
				if (doAutoAim <= autoHitRange * autoHitRange && (autoHitAngle >= 360 || GetOwnerFaceAngle(bestTargetPosition) <= autoHitAngle))
				{
					//it's close enough, we can try auto aim, to hit a enemy or have a path clear
					bool foundClosestTarget = false;
					if (bestTarget || TryFindTarget(origin, forward, autoHitRange, attackState.HitLayer, out bestTarget)) foundClosestTarget = true;

					if (foundClosestTarget && bestTarget.TryFindEntity(out EntityBehaviour hitEntity))
					{
						targetEvent.point = bestTargetPosition;
						targetEvent.direction = (bestTargetPosition - origin).normalized;
						targetEvent.normal = -targetEvent.direction;

						if (hitEntity.Model.TryGetHitbox(0, out EntityHitbox hitbox)) surfaceContact.collider = hitbox.Collider;

						surfaceContact.point = targetEvent.point;
						surfaceContact.normal = targetEvent.normal;
						surfaceContact.surfaceType = hitEntity.HasModel ? hitEntity.Model.GetSurfaceType() : model.GetSurfaceType();
						surfaceContact.contactFlags = SurfaceContactFlags.VFX | SurfaceContactFlags.Sound;

						OnHitTarget(bestTarget, surfaceContact, targetEvent);
					}

					// Once the target is within range and angle, the frame ends here: no hitscans,
					// projectiles, hitboxes or recoil are produced, even if no entity was found to
					// hit.
					return;
				}
			}

			direction = forward;
			direction += bone.TransformDirection(attackState.DirectionOffset);
			// Direction is scaled by frameCount, so each frame sweeps further: frame 2 with (0,
			// 0.1, 0) adds 0.2 upward in bone space.
			direction += bone.TransformDirection(attackState.Direction * frameCount);

			targetEvent.forward = forward;
			targetEvent.direction = direction;
			
			if (attackState.Hitscans.Length > 0)
			{
				foreach (var hitscanEvent in attackState.Hitscans) CreateHitscan(hitscanEvent, bone, origin, direction, spread, targetEvent);
			}

			if (attackState.Projectiles.Length > 0)
			{
				foreach (var projectileEvent in attackState.Projectiles) CreateProjectile(projectileEvent, direction, spread, targetInfo, targetEvent);
			}

			if (attackState.Spawns.Length > 0)
			{
				foreach (var spawnEvent in attackState.Spawns) CreateSpawnObject(spawnEvent, targetEvent);
			}

			if (HasModel)
			{
				var hitboxCount = attackState.Hitboxes.Length;
				if (hitboxCount > 0)
				{
					for (int i = 0; i < hitboxCount; i++)
					{
						var hitboxEvent = attackState.Hitboxes[i];

						if (model.TryGetHitbox(hitboxEvent.HitboxIndex, out WeaponHitbox hitbox) && hitbox != null)
						{
							if (hitboxEvent.Disable)
							{
								hitbox.Clear();
							}
							else
							{
								hitbox.SetTargetAttackEvent(targetEvent);

								hitbox.AddDelayTime(hitboxEvent.Delay);

								// A hitbox duration of 0 keeps the hitbox active for the whole
								// state.
								hitbox.AddActiveTime(hitboxEvent.Duration != 0 ? hitboxEvent.Duration : stateTime);
							}
						}
					}
				}
			}

			if (attackState.Traps.Length > 0)
			{
				foreach (var trapEvent in attackState.Traps) CreateTrap(trapEvent, targetEvent);
			}

			if (attackState.Fire.Length > 0)
			{
				foreach (var fireEvent in attackState.Fire)
				{
					if (fireSource) fireSource.SetSpreadable(fireEvent.Spreadable);
				}
			}

			ApplyRecoil(attackState.Recoil);

			lastAttackDirection = direction;
		}

		/// <summary>
		/// Returns the first collider in the raycast results that belongs to an entity other than
		/// the owner.
		/// </summary>
		private bool TryFindTarget(Vector3 originPosition, Vector3 targetDirection, float distance, LayerMask layers, out GameObject target)
		{
			int raycastCount = UnityEngine.Physics.RaycastNonAlloc(originPosition, targetDirection, ReusableArrayHolder.RaycastHits,
				distance, layers);
			if (raycastCount > 0)
			{
				for (int i = 0; i < raycastCount; i++)
				{
					Collider collider = ReusableArrayHolder.RaycastHits[i].collider;

					// exclude the owner from targets
					if (collider.TryFindEntity(out EntityBehaviour hitEntity) && ownerEntity != hitEntity)
					{
						target = collider.gameObject;

						return true;
					}
				}
			}

			target = null;

			return false;
		}

		/// <summary>
		/// Casts RayCount rays (spheres when RayWidth is positive), each with its own spread in
		/// bone space, and sorts each ray's hits by distance.
		/// </summary>
		protected virtual void CreateHitscan(WeaponHitscanEvent hitscanEvent, Transform bone, Vector3 origin, Vector3 direction, Vector2 spread, AttackHitInfo hitInfo)
		{
			EntityBoneAttachParams attachment = hitscanEvent.Attachment;

			Vector3 ownerDirection = direction;

			float rayLength = hitscanEvent.RayDistance;
			float raycastSphereRadius = hitscanEvent.RayWidth;

			LayerMask hitMask = hitscanEvent.RayHitLayers;

			int hitCount = 0;
			RaycastHit[] hits = ReusableArrayHolder.RaycastHits;

			if (hitscanEvent.RayCount > 0)
			{
				bool useSpread;

				for (int i = 0; i < hitscanEvent.RayCount; i++)
				{
					direction = ownerDirection;

					direction += bone.TransformDirection(CalculateSpread(spread));
					direction = direction.normalized;

					if (raycastSphereRadius > 0f) hitCount = UnityEngine.Physics.SphereCastNonAlloc(origin, raycastSphereRadius, direction, hits, rayLength, hitMask, QueryTriggerInteraction.Collide);
					else hitCount = UnityEngine.Physics.RaycastNonAlloc(origin, direction, hits, rayLength, hitMask, QueryTriggerInteraction.Collide);

					if (hitCount > 0)
					{
						useSpread = false;

						int hitIndex = 0;

						Array.Sort(hits, 0, hitCount, RaycastHitDistanceComparer.Default);

						// The loop applies the closest hit that is not an entity, or that belongs
						// to an entity this weapon may hit, and stops there; entities it may not
						// hit, such as the owner, let the ray carry on to the next hit.
						while (useSpread == false && hitIndex < hitCount)
						{
							RaycastHit info = hits[hitIndex];
							Collider hitCollider = info.collider;

							// A hit at distance 0, from a cast that starts inside a collider, is
							// given the ray origin as its point.
							if (info.distance <= 0.0001f) info.point = origin;
							hitInfo.point = info.point;
							hitInfo.normal = info.normal;
							hitInfo.direction = direction;

							useSpread = hitCollider.TryFindEntity(out EntityBehaviour entity) == false || CanHitTarget(entity, hitInfo);

							if (useSpread)
							{
								SurfaceLookup.TryCreateContact(info, SurfaceContactTypes.Weapon, out SurfaceContact surfaceContact);

								OnHitTarget(hitCollider.gameObject, surfaceContact, hitInfo);
							}

							hitIndex++;
						}
					}
					else
					{
						// A miss sets the point to the end of the ray, so the tracer still has an
						// end.
						hitInfo.point = origin + direction * rayLength;
					}

					if (hitscanEvent.Tracer)
					{
						TracerFX t = GameObjectGenerator.Create<TracerFX>(hitscanEvent.Tracer, origin, Quaternion.identity);

						// The tracer is only stretched from the attachment bone to the hit point
						// when that bone exists; otherwise it plays from where it was created.
						if (attachment.TargetBone && model.TryGetBone(attachment.TargetBone, out var attachBone))
						{
							if (attachment.Parented)
							{
								t.SetAttached(attachBone);
							}

							t.SetPoints(attachBone.position, hitInfo.point);
						}

						t.Play();
					}
					
					if (hitscanEvent.DebugMode) Debug.DrawRay(origin, direction * hitscanEvent.RayDistance, Color.red, 1f);
				}
			}
		}

		/// <summary>
		/// Spawns SpawnCount projectiles from a bone pose, optionally aimed at a tracked target led
		/// by its movement, with the projectile type taken from the loaded ammo or from the event.
		/// </summary>
		protected virtual void CreateProjectile(WeaponProjectileEvent projectileEvent, Vector3 direction, Vector2 spread, TargetInfo targetInfo, AttackHitInfo hitInfo)
		{
			EntityBoneAttachParams attachment = projectileEvent.Attachment;

			EntitySkeletalModel modelToUse = projectileEvent.UseOwnerModel ? ownerEntity.Model as EntitySkeletalModel : model;

			if (!modelToUse.TryGetBone(projectileEvent.Attachment.TargetBone, out Transform bone)) bone = modelToUse.Transform;

			Vector3 spawnPosition = bone.TransformPoint(attachment.PositionOffset);
			Quaternion spawnRotation = bone.rotation * attachment.RotationOffset;

			Vector3 targetPosition = targetInfo.GetPosition();
			Vector3 targetDirection = direction;

			hitInfo.origin = spawnPosition;

			if (projectileEvent.TrackTarget)
			{
				if (projectileEvent.TrackLeadAmount != Vector3.zero && targetInfo.target && targetInfo.target.TryFindEntity(out EntityBehaviour entity) && entity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility))
				{
					var targetVel = mobility.GetMotionVelocity().normalized;

					// The lead multiplies the target's normalised velocity per axis: moving along
					// (1, 0, 0) with a lead of (2, 0, 2) aims 2 units ahead on x.
					targetPosition = targetInfo.GetPosition() + new Vector3(targetVel.x * projectileEvent.TrackLeadAmount.x, targetVel.y * projectileEvent.TrackLeadAmount.y, targetVel.z * projectileEvent.TrackLeadAmount.z);
				}

				targetDirection = (targetPosition - spawnPosition).normalized;
			}

			hitInfo.direction = targetDirection;

			ProjectileConfig projectileType;
			if (projectileEvent.UseAmmoType && config.TryGetAmmoType(loadedAmmoTypeIndex, out WeaponAmmoTypeConfig ammoType))
			{
				projectileType = ammoType.ProjectileType;
			}
			else
			{
				projectileType = projectileEvent.Projectile;
			}

			for (int i = 0; i < projectileEvent.SpawnCount; i++)
			{
				Vector3 projectileDirection = targetDirection;

				// Spread is added in world space here, unlike hitscans, which apply it in bone
				// space.
				if (spread != Vector2.zero) projectileDirection += CalculateSpread(spread);

				Vector3 position = spawnPosition;

				Quaternion rotation = Quaternion.LookRotation(projectileDirection);

				// we don't want to save projectiles!
				SaveLoadManager.SetGlobalSpawnFlag(true);

				var projectile = projectileType.CreateEntity<ProjectileEntity>(position, rotation, true);

				SaveLoadManager.SetGlobalSpawnFlag(false);

				projectile.SetOwnerEntity(ownerEntity);
				projectile.SetWeapon(this);
				projectile.SetTarget(targetInfo);

				projectile.SetTargetAttackEvent(hitInfo);

				projectile.SetTargetDirection(projectileDirection);

				projectile.SetThrown(true); // projectiles always count as thrown

				if (projectileEvent.TryParabolicMotion && projectile.TryGetComponent(out PhysicsBehaviour pb))
				{
					Vector3 parabolicMotionTargetPos = targetInfo.GetPosition();

					float planarOffsetX = projectileEvent.ParabolicMotionLandPlanarOffset.x;
					float planarOffsetZ = projectileEvent.ParabolicMotionLandPlanarOffset.y;

					// The landing point is jittered on x and z within the planar offset.
					parabolicMotionTargetPos.x += UnityEngine.Random.Range(-planarOffsetX, planarOffsetX);
					parabolicMotionTargetPos.z += UnityEngine.Random.Range(-planarOffsetZ, planarOffsetZ);

					float flightTime = projectileEvent.ParabolaFlightTime;

					// AI weapons are slower than player to create difficulty
					bool isAi = Owner is AIEntity;
					// A speed mod of 0.5 doubles the flight time, so AI throws are slower.
					if (isAi) flightTime /= DifficultyPreset.AIProjectileSpeedMod;

					// projectiles thrown in rooms can be affected by the speed of time
					if (Owner.TryGetActiveRoom(out Room ownerRoom)) flightTime /= ownerRoom.Config.ProjectileSpeedMultiplier;

					Vector3 parabolicForce = GetParabolicMotionForce(spawnPosition, parabolicMotionTargetPos, flightTime);

					bool isObstructed = UnityEngine.Physics.Raycast(spawnPosition, parabolicForce, projectileEvent.AimBlockCheckDistance, projectileEvent.AimBlockLayers);
					if (isObstructed) 
					{
						// fallback to regular projectile behaviour in case there is an obstruction
						parabolicForce = Vector3.Normalize(parabolicMotionTargetPos - spawnPosition) * projectileEvent.SpawnForce;
						pb.AddForce(parabolicForce, ForceMode.Impulse);
					}
					else
					{
						// The velocity is multiplied by mass because it is applied as an impulse
						// (mass times velocity); the obstructed fallback above applies SpawnForce
						// without that scaling.
						pb.AddForce(parabolicForce * pb.Mass, ForceMode.Impulse);
					}
				}

				if (projectileEvent.ApplyCookTime) projectile.ArmTrigger(projectileEvent.CookTime);

				projectile.AddTorque(projectileEvent.SpawnTorque, ForceMode.Impulse);

				projectile.PlayFX();
			}
		}

		/// <summary>
		/// Required for parabolic behaviour. Gives the force that will move the projectile from the origin to the target position, by the end of the flight time
		/// </summary>
		private Vector3 GetParabolicMotionForce(Vector3 origin, Vector3 targetPosition, float duration)
		{
			// Velocity that lands on the target after duration seconds under gravity: a 10-unit
			// horizontal gap with no height change over 1 second gives Vx 10 and Vy 0.5 × 9.81 =
			// 4.905.
			Vector3 displacement = targetPosition - origin;

			float gravityForce = Mathf.Abs(UnityEngine.Physics.gravity.y);

			Vector3 horizontalDisplacement = new Vector3(displacement.x, 0f, displacement.z);

			float Vx = horizontalDisplacement.magnitude / duration;
			float Vy = (displacement.y + 0.5f * gravityForce * Mathf.Pow(duration, 2)) / duration;

			return horizontalDisplacement.normalized * Vx + Vector3.up * Vy;
		}

		protected virtual void CreateSpawnObject(WeaponSpawnEvent spawnEvent, AttackHitInfo hitInfo)
		{
			if (spawnEvent.SpawnEntity == null) return; // nothing to do!

			Vector3 position = tr.position;

			Vector3 forward = tr.forward;

			// Position comes from the owner's bone when the owner has a skeletal model with that
			// bone, otherwise from the weapon; the offset is then added in world space.
			if (ownerEntity.HasModel && ownerEntity.Model as EntitySkeletalModel is EntitySkeletalModel owner && owner.TryGetBone(spawnEvent.Attachment.TargetBone, out var ownerBone))
			{
				position = ownerBone.position;
			}
			else
			{
				position = tr.position;
			}

			position += spawnEvent.Attachment.PositionOffset;

			// we don't want to save spawned entities!
			SaveLoadManager.SetGlobalSpawnFlag(true);
			var spawnedEntity = spawnEvent.SpawnEntity.CreateEntity(position, Quaternion.identity);
			SaveLoadManager.SetGlobalSpawnFlag(false);

			if (spawnedEntity)
			{
				if (spawnEvent.HasTransformScaler && spawnedEntity.TryGetComponent(out TransformScaler scaler)) scaler.Play(true);

				if (spawnedEntity.TryGetComponent(out AreaEffectEmitter emitter)) emitter.SetOwner(ownerEntity.gameObject);

				// Spawn logic only starts for AI owners, and, when the event asks for it, only
				// while the AI has a combat target.
				if (spawnEvent.TriggerSpawnLogic && ownerEntity is AIEntity aiEntity)
				{
					bool shouldTriggerLogic = true;
					if (spawnEvent.RequireCombatTargetToTriggerSpawnLogic && !aiEntity.Targeting.HasTarget) shouldTriggerLogic = false;

					if (shouldTriggerLogic && spawnedEntity.TryGetComponent(out WeaponSpawnLogic entityToActivate)) entityToActivate.Play();
				}
			}

			if (spawnEvent.VFX) GameObjectGenerator.Create<VFXSystem>(spawnEvent.VFX, position, Quaternion.identity, null, true).Play();
		}

		/// <summary>
		/// Places a trap at the stored place point, or in front of the owner's bone while keeping
		/// it out of walls, spawns it directly or inside a pickup, copies the linked item's action
		/// count, and throws it when it was not placed.
		/// </summary>
		protected void CreateTrap(WeaponTrapEvent trapEvent, AttackHitInfo hitInfo)
		{
			Vector3 trapPosition, localPoint;
			Quaternion trapRotation;
			Vector3 trapDirection;

			bool applyForce = true;

			// position, forward
			trapPosition = tr.position;
			trapRotation = tr.rotation;
			trapDirection = tr.forward;

			if (trapEvent.UsePlacePoint)
			{
				trapPosition = placePoint;
				trapRotation = placeRotation;

				applyForce = false;
			}
			else
			{
				// Calculate origin based on optional bone target
				if ((ownerEntity.Model as EntitySkeletalModel).TryGetBone(trapEvent.Attachment.TargetBone, out Transform bone))
				{
					trapPosition = bone.position;

					// The offset is applied as a direction from the bone, which gives the intended
					// placement spot.
					localPoint = trapPosition + bone.TransformDirection(trapEvent.Attachment.PositionOffset);

					trapRotation = bone.rotation * trapEvent.Attachment.RotationOffset;
				}
				else
				{
					trapPosition = tr.position;

					localPoint = trapPosition + tr.TransformDirection(trapEvent.Attachment.PositionOffset);

					trapRotation = tr.rotation;
				}

				Vector3 placeDirection = (localPoint - trapPosition).normalized;
				float placeRadius = trapEvent.PlaceRadius;
				LayerMask placeBlockMask = trapEvent.PlaceBlockLayer;

				// check if there's a wall
				if (UnityEngine.Physics.Linecast(trapPosition, localPoint, out RaycastHit placeLineHit, placeBlockMask) || 
				    UnityEngine.Physics.SphereCast(trapPosition, placeRadius, placeDirection, out placeLineHit, Vector3.Distance(trapPosition, localPoint), placeBlockMask))
				{
					// A wall hit pulls the trap back from the hit point by the place radius: a hit
					// 1.5 units away with radius 0.3 leaves the trap 1.2 units out.
					trapPosition = placeLineHit.point + -placeDirection * trapEvent.PlaceRadius;
				}
				else trapPosition = localPoint;
			}

			// we don't want to save traps created from other entities!
			SaveLoadManager.SetGlobalSpawnFlag(true);

			TrapConfig trapType = trapEvent.Trap;

			bool valid = false;

			int actionCount = trapType.ActionCountMax;
			TrapEntity trapEntity = null;

			// The linked item's action count, at least 1, replaces the trap type's maximum.
			if (TryGetLinkedItem(out InventoryItem linkedItem)) actionCount = Mathf.Max(linkedItem.ActionCount, 1);

			if (trapType.Pickup) // calculate action count from pickup
			{
				ItemPickup pickup = trapType.Pickup.CreateEntity<ItemPickup>(trapPosition, trapRotation);

				if (pickup.TryGetChildEntity(out trapEntity))
				{
					if (pickup.TryGetOrCreateItemLink(out InventoryItem newTrapItem)) newTrapItem.SetActionCount(actionCount);

					valid = true;
				}
			}
			else // create the trap entity directly
			{
				trapEntity = trapType.CreateEntity<TrapEntity>(trapPosition, trapRotation);

				valid = true;
			}

			SaveLoadManager.SetGlobalSpawnFlag(false);

			if (valid)
			{
				if (HasModel && trapEntity.HasModel)
				{
					model.TransferLightData(trapEntity.Model);
				}

				if (applyForce && trapEntity.GetRootEntity().TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physicsBehaviour))
				{
					physicsBehaviour.AddForce(trapDirection * trapEvent.SpawnForce, ForceMode.Impulse);
					physicsBehaviour.SetThrown(true); // traps always count as thrown
				}

				trapEntity.SetActionCount(actionCount, false);

				trapEntity.ArmOnGrounded(ownerEntity);

				// After the global spawn flag is cleared, the trap's own object is flagged with
				// its entity id.
				SaveLoadManager.SetSaveObjectSpawnFlag(trapEntity.gameObject, trapEntity.EntityId);
			}
		}
		
		/// <summary>
		/// Checks if an incoming attack is guardable and tries to guard that attack
		/// </summary>
		public WeaponGuardResult TryGuardHit(AttackHitInfo attackEvent, DamageEventInfo damageEvent)
		{
			WeaponGuardResult result = WeaponGuardResult.None;
			if (attackEvent.HasHitFlags(AttackHitFlags.Guardable) == false)
			{
				result = WeaponGuardResult.Fail;
				return result;
			}

			// Guarding only works while the weapon is in an attack state; an attack that is not
			// guardable fails at once. Every guard property is tried, the returned result is the
			// last one's, and each success or partial triggers OnGuardHit.
			if (TryGetAttackState(out WeaponAttackState state))
			{
				int guardPropertyCount = state.GuardCount;
				if (guardPropertyCount > 0)
				{
					for (int i = 0; i < guardPropertyCount; i++)
					{
						WeaponGuardProperty guardProperty = state.GetGuardProperty(i);

						result = guardProperty.TryGuardHit(this, attackEvent, damageEvent);
						if (result == WeaponGuardResult.Success || result == WeaponGuardResult.Partial)
						{
							OnGuardHit(attackEvent, guardProperty);
						}
					}
				}
			}

			return result;
		}

		private void OnGuardHit(AttackHitInfo attackEvent, WeaponGuardProperty property)
		{
			if (property.GuardModelFX.PlaybackOption != 0 && HasModel)
				model.PlayFX(property.GuardModelFX, 1f, attackEvent.instigator);

			if (property.BreakState)
			{
				// stateIndex is set before SetState so the break state's animation and model state
				// index line up with it.
				stateIndex = property.BreakStateIndex;

				SetState(property.BreakState);
			}
		}

		/// <summary>
		/// Entity colliders count as their entity's object, so hitting any part of the owner counts
		/// as self-hit unless the attack allows Self; the attack's hit layers are then checked.
		/// </summary>
		public virtual bool CanHitTarget(GameObject target, AttackHitInfo attackEvent)
		{
			bool allow = true;

			if (target.TryFindEntity(out EntityBehaviour entity)) target = entity.gameObject;

			if (attackEvent.HasTargetFlags(AttackTargetHitFlags.Self) == false && ownerEntity && ownerEntity.gameObject == target)
			{
				allow = false;
				return allow;
			}

			if (attackEvent.AllowHitLayer(target.gameObject) == false)
			{
				allow = false;
				return allow;
			}

			return allow;
		}

		public virtual bool CanHitTarget(EntityBehaviour target, AttackHitInfo attackEvent)
		{
			bool allow = true;

			if (attackEvent.HasTargetFlags(AttackTargetHitFlags.Self) == false && ownerEntity == target)
			{
				allow = false;
				return allow;
			}

			if (attackEvent.AllowHitLayer(target.gameObject) == false)
			{
				allow = false;
				return allow;
			}

			return allow;
		}

		/// <summary>
		/// Applies a hit on an object: it resolves hitbox and entity, enforces the per-target hit
		/// cap, fills the target's damage event, runs wielder guarding and OnAttacked, adds blood
		/// splatter and plays contact effects. It returns the event it was given, not the target's
		/// copy.
		/// </summary>
		public AttackHitInfo OnHitTarget(GameObject hitObject, SurfaceContact surfaceContact, AttackHitInfo attackEvent)
		{
			GameObject eventSource = attackEvent.source;
			GameObject targetHitObject = hitObject;

			EntityBehaviour hitEntity = null;

			bool hasCollider = surfaceContact.collider != null;

			int hitboxIndex = attackEvent.hitboxIndex;

			bool hitApply = false;

			// 3D hitbox
			if (hitObject.TryGetComponent(out EntityHitbox hitbox) && hitbox.Owner)
			{
				// A hitbox hit counts against its owning entity, so several hitboxes of one entity
				// share one hit count.
				hitEntity = hitbox.Owner;
				targetHitObject = hitEntity.gameObject;
				hitboxIndex = hitbox.HitboxIndex;

				if (!hitbox.SurfaceOverride && hitEntity.HasModel)
				{
					surfaceContact.surfaceType = hitEntity.Model.GetSurfaceType();
				}
			}

			if (hitCountDict.TryGetValue(targetHitObject, out int count))
			{
				// With hitCountMax 1, a second hit on the same target in this attack returns at
				// once, with no damage or effects.
				if (count >= attackEvent.hitCountMax)
				{
					return attackEvent;
				}
			}
			else
			{
				count = 0;
			}

			bool hitObjectisEntity = hitEntity || targetHitObject.TryFindEntity(out hitEntity);

			SurfaceContactFlags contactFlags = surfaceContact.contactFlags;

			bool isPlayer = false;
			PlayerEntity playerEntity = null;
			EntityHealth targetHealth = null;

			AttackHitInfo targetHitInfo = attackEvent;
			bool validHit = true;

			hitApply = true;

			if (hitObjectisEntity)
			{

				// An entity with its own attack event gets the values copied into it, so the
				// shared event is left untouched.
				if (hitEntity.TryGetAttackEvent(out targetHitInfo)) targetHitInfo.ApplyValues(attackEvent);

				DamageEventInfo targetDamageEvent = targetHitInfo.DamageEvent;

				bool hasHealth = hitEntity.TryGetComponent(EntityComponentFlags.Health, out targetHealth);

				playerEntity = hitEntity as PlayerEntity;
				if (playerEntity)
				{
					isPlayer = true;
				}
				else if(hitEntity.PhysicsBehaviour && hitEntity.PhysicsBehaviour.IsCarried)
				{
					hitEntity.PhysicsBehaviour.StopCarry();
				}

				if ((hasCollider && surfaceContact.collider.isTrigger) || (hasHealth && targetHealth.IgnoreDecal))
				{
					SurfaceLookup.RemoveContactFlags(ref contactFlags, SurfaceContactFlags.Decal);
				}

				if (hasHealth && targetHealth.OverrideSurfaceType)
				{
					surfaceContact.surfaceType = targetHealth.SurfaceType;
				}

				if (hasHealth)
				{
					if (targetHealth.TryGetDamageFXTable(out SurfaceContactFXTable damageTable))
					{
						targetHitInfo.contactTable = damageTable;
					}
				}

				// When only a hitbox index is known, the hitbox is looked up on the entity's model
				// so its critical flags still apply.
				if (hitboxIndex != -1 && hitbox == null && hitEntity.Model)
				{
					hitEntity.Model.TryGetHitbox(hitboxIndex, out hitbox);
				}

				EntityDamageModifierGroup modifierGroup = targetDamageEvent.ModifierGroup;

				EntityStimTagGroup stimGroup = targetDamageEvent.StimGroup;

				float damageModifier = GetAttackDamageModifier(hitEntity);
				modifierGroup.ApplyAmountModifier(MathArithmeticOperation.Multiply, damageModifier);

				targetDamageEvent.SetConditionFlags(targetHitInfo.hitFlags);

				targetDamageEvent.target = targetHitObject;
				targetDamageEvent.instigator = targetHitInfo.instigator;
				targetDamageEvent.source = targetHitInfo.source;

				targetDamageEvent.origin = targetHitInfo.origin;
				targetDamageEvent.forward = targetHitInfo.forward;
				targetDamageEvent.direction = targetHitInfo.direction;

				targetDamageEvent.point = targetHitInfo.point;
				targetDamageEvent.normal = targetHitInfo.normal;

				targetDamageEvent.force = targetHitInfo.force;

				targetDamageEvent.criticalFlags = hitbox ? hitbox.CriticalFlags : DamageCriticalFlags.None;

				targetDamageEvent.hitboxIndex = hitboxIndex;

				// OPTIONAL stim logic:
				if (eventSource && eventSource.TryFindEntity(out EntityBehaviour weaponEntity) && weaponEntity.TryGetComponent(EntityComponentFlags.StimActor, out EntityStimActor selfStimActor))
				{
					int actionCount = selfStimActor.ActionCount;
					if (actionCount > 0)
					{
						for (int actionIndex = 0; actionIndex < actionCount; actionIndex++)
						{
							if (selfStimActor.GetAction(actionIndex).TagCount > 0)
								stimGroup.AddStimTags(selfStimActor.GetAction(actionIndex).Tags);
						}
					}
				}

				// wield guarding
				if (hitEntity.TryGetComponent(EntityComponentFlags.Equipment, out EntityEquipment entityEquipment))
				{
					WeaponGuardResult guardResult = entityEquipment.TryGuardHit(targetHitInfo, targetDamageEvent);
					// A successful or partial guard makes the hit sound like metal on the surface
					// side and removes the hit sound from the contact flags.
					if (guardResult == WeaponGuardResult.Success || guardResult == WeaponGuardResult.Partial)
					{
						surfaceContact.surfaceType = SurfaceTypes.Metal;
						SurfaceLookup.RemoveContactFlags(ref contactFlags, SurfaceContactFlags.Sound);
					}

					targetHitInfo.guardResult = guardResult;
				}

				targetHitInfo.contactFlags = surfaceContact.contactFlags;

				hitApply = hitEntity.OnAttacked(targetHitInfo);

				if (hasHealth)
				{
					contactFlags = targetHealth.FilterSurfaceContactFlags(contactFlags);

					// A dead target still gets contact effects, but flagged as an invalid hit.
					if (targetHealth.IsDead)
					{
						validHit = false;
					}

					// hit something flesh, apply splatter
					if (surfaceContact.surfaceType == SurfaceTypes.Flesh && config.UseSplatterMap && targetHealth.BloodConfig && model)
					{
						model.SetSplatterColor(targetHealth.BloodConfig.BloodColor);
						SetWeaponBloodSplatter(currentSplatterStrength + config.SplatterStrengthPerHit);
					}
				}
			}

			if (hitApply && hasCollider && targetHitInfo.contactTable)
			{
				bool hasSoundFlag = SurfaceLookup.HasContactFlags(ref contactFlags, SurfaceContactFlags.Sound);

				SoundParams sfxParams = SoundParams.Default;
				sfxParams.instigator = ownerEntity.gameObject;

				Transform contactSoundEmitter = surfaceContact.collider.transform;

				if (hasSoundFlag)
				{
					// The counts are read before they are incremented, so with contactCountMax 2
					// the third hit on a target, or the third hit of the attack overall, plays no
					// sound.
					if (count >= targetHitInfo.contactCountMax || attackHitCount >= targetHitInfo.contactCountMax)
					{
						hasSoundFlag = false;
					}
				}

				surfaceContact.contactFlags = contactFlags;

				if (isPlayer)
				{
					if (hasSoundFlag)
					{
						// Contact sound for a hit on the player is placed at the player's camera.
						surfaceContact.point = playerEntity.Camera.CameraPosition;
						surfaceContact.normal = playerEntity.Camera.CameraForward;

						SurfaceLookup.CreateContactSFX(targetHitInfo.contactTable, surfaceContact, sfxParams, validHit);
					}
				}
				else if (targetHitInfo.contactAttachments.Length > 0)
				{
					// Contact attachments move the effect to bones on the weapon's model, one
					// effect per bone found.
					foreach (EntityBoneAttachParams attachment in targetHitInfo.contactAttachments)
					{
						if (model.TryGetBone(attachment.TargetBone, out Transform attachBone))
						{
							surfaceContact.point = attachBone.position;
							surfaceContact.normal = -attachBone.forward;

							if (SurfaceLookup.HasContactFlags(ref contactFlags, SurfaceContactFlags.VFX))
							{
								SurfaceLookup.CreateContactFX(targetHitInfo.contactTable, surfaceContact, validHit, contactSoundEmitter, hasSoundFlag, sfxParams);
							}
							else if (hasSoundFlag)
							{
								SurfaceLookup.CreateContactSFX(targetHitInfo.contactTable, surfaceContact, sfxParams, validHit);
							}
						}
					}
				}
				else if (SurfaceLookup.HasContactFlags(ref contactFlags, SurfaceContactFlags.VFX))
				{
					SurfaceLookup.CreateContactFX(targetHitInfo.contactTable, surfaceContact, validHit, contactSoundEmitter, hasSoundFlag, sfxParams);
				}
				else if (hasSoundFlag)
				{
					SurfaceLookup.CreateContactSFX(targetHitInfo.contactTable, surfaceContact, sfxParams, validHit);
				}
			}

			count++;

			attackHitCount++;
			hitCountDict[targetHitObject] = count;
			return attackEvent;
		}

		/// <summary>
		/// With an owner transform, the force direction is the owner's forward plus the force
		/// direction turned into owner space, normalised; without one it is the event's forward
		/// plus the force direction, not normalised.
		/// </summary>
		protected Vector3 GetTargetForceDirection(DamageEventInfo damageEvent)
		{
			Vector3 origin = damageEvent.origin;

			Vector3 contact = damageEvent.point;

			Vector3 forward = damageEvent.forward;

			Vector3 direction = damageEvent.force.direction;

			Vector3 finalDirection;

			if (TryGetOwnerForwardTransform(out Transform ownerTransform))
			{
				finalDirection = ownerTransform.forward + ownerTransform.TransformDirection(direction);
				finalDirection = finalDirection.normalized;
			}
			else
			{
				// Add damage event forward to direction
				finalDirection = new Vector3(forward.x + direction.x, forward.y + direction.y, forward.z + direction.z);
			}

			return finalDirection;
		}

		private void ApplyRecoil(WeaponRecoilConfig recoil)
		{
			// Recoil is only started when both ranges are non-zero; each new attack frame with
			// recoil restarts the timer.
			if (recoil.RangeMin != Vector2.zero && recoil.RangeMax != Vector2.zero)
			{
				recoilRangeMin = recoil.RangeMin;
				recoilRangeMax = recoil.RangeMax;
				recoilTime = recoil.Duration;

				recoilTimer = recoilTime;
			}
		}

		private void ApplyKnockback(PhysicsForceConfig forceConfig, Vector3 direction)
		{
			if (forceConfig.Strength > 0 && ownerEntity.TryGetComponent(out EntityMobility mobility))
			{
				Vector3 knockback = direction * forceConfig.Strength;

				mobility.AddKnockbackForce(knockback);
			}
		}

		protected virtual bool TryGetAimPoint(LayerMask hitLayers, out Vector3 aimPoint)
		{
			aimPoint = tr.forward;

			return true;
		}

		protected virtual Vector3 GetBaseAimDirection() => tr.forward;

		protected virtual Vector3 GetBaseAimOrigin() => tr.position;

		protected virtual Transform GetBaseAimTransform() => tr;
		
		protected virtual bool TryGetAimSurface(LayerMask hitLayers, ref SurfaceContact surfaceContact)
		{
			return false;
		}

		/// <summary>
		/// Random spread is ±range/10 per axis, so (2, 1) gives x in [-0.2, 0.2] and y in [-0.1,
		/// 0.1]. During recoil the ranges are first multiplied by a blend that starts at RangeMax
		/// and moves to RangeMin as the timer runs out.
		/// </summary>
		protected Vector3 CalculateSpread(Vector2 range)
		{
			if (recoilTimer > 0)
			{
				float t = recoilTimer / recoilTime;

				Vector2 recoilMod = Vector2.Lerp(recoilRangeMin, recoilRangeMax, t);

				range.x *= recoilMod.x;
				range.y *= recoilMod.y;
			}

			Vector3 direction = Vector3.zero;

			direction.x = MathHelper.RandomFloat(-range.x, range.x) / 10f;
			direction.y = MathHelper.RandomFloat(-range.y, range.y) / 10f;
			direction.z = 0f;

			return direction;
		}

		/// <summary>
		/// Opens the chain window when the sequence allows it, starts this attack's cooldown from
		/// its config, and resets attack state.
		/// </summary>
		protected virtual void EndAttack(WeaponSequence sequence)
		{
			if (attackSequence.Chainable && CanChainAttacks())
			{
				chainSequence = attackSequence.ChainSequence;
				chainTimer = attackSequence.ChainTime;
			}

			attackData[attackIndex].cooldownTimer = currentAttack.Cooldown;
			
			ResetAttack();
		}

		/// <summary>
		/// Returns the weapon to idle attack state: timers, indexes, hit counts, wait flags and the
		/// ammo-cost flag are reset, fire spread is turned off and hitboxes are switched off.
		/// </summary>
		public virtual void ResetAttack()
		{
			updateType = UpdateFrameTypes.Update;

			attackIndex = 0;

			actionTimer = 0;

			stateTimer = 0;
			stateTime = 0;
			nextStateTime = 0;

			stateIndex = 0;

			frameCount = 0;

			attackHitCount = 0;
			hitCountDict.Clear();

			currentAction = WeaponActions.Idle;

			waitForAnimation = false;

			waitForInput = false;
			skipWaitForInput = false;

			wasInterrupted = false;

			InState = false;
			HasAppliedAmmoEndCost = false;

			if (fireSource) fireSource.SetSpreadable(false);

			if (model) model.DisableHitboxes();
		}

		/// <summary>
		/// A full weapon cannot reload; one with chambers left to eject can; otherwise the owner
		/// needs at least the sequence's minimum ammo.
		/// </summary>
		private bool CanReload(WeaponReloadSequence sequence)
		{
			if (AmmoCapacityMax > 0 && loadedAmmoCount >= AmmoCapacityMax) return false;

			if (sequence.GetState(WeaponReloadStates.Eject) is WeaponEjectState ejectState &&
			    CanBeEjected(ejectState.EjectType.EjectFlags)) return true;

			if (GetOwnerAmmoCount() >= sequence.AmmoCountMin) return true;

			return false;
		}

		public void Reload()
		{
			if (InAction) return;

			if (config.GetSequence(WeaponActions.Reload) is WeaponReloadSequence sequence && CanReload(sequence))
			{
				currentAction = WeaponActions.Reload;

				if (HasModel) model.PlayAnimation(WeaponActions.Reload);

				SetSequence(sequence);
			}
		}
		
		/// <summary>
		/// Chooses the next reload step: None ejects or opens when possible, Eject and Open go on
		/// to a cylinder turn or Feed, Feed repeats while ammo can still go in, Turn steps loop
		/// while the cylinder should turn, and the end goes through CloseCycle or Close. Returning
		/// None ends the reload.
		/// </summary>
		public WeaponReloadStates GetNextReloadState(WeaponReloadSequence sequence, WeaponReloadStates state)
		{
			WeaponReloadStates nextState = WeaponReloadStates.None;

			WeaponAmmoTypeConfig ammoType = currentAction == WeaponActions.AmmoTypeChange ? nextAmmoType : loadedAmmoType;
			
			switch (state)
			{
				case WeaponReloadStates.None:
					if (sequence.TryGetState(WeaponReloadStates.Eject, out WeaponEjectState ejectState) && CanBeEjected(ejectState.EjectType.EjectFlags))
					{
						nextState = WeaponReloadStates.Eject;
					}
					else if (CanFeedAmmo(ammoType, sequence.AmmoFeedCount))
					{
						if (sequence.HasState(WeaponReloadStates.Open)) nextState = WeaponReloadStates.Open;
						else nextState = WeaponReloadStates.Feed;
					}
					break;
				case WeaponReloadStates.Eject:
					if (wasInterrupted)
					{
						nextState = WeaponReloadStates.Close;
					}
					else if (CanFeedAmmo(ammoType, sequence.AmmoFeedCount))
					{
						if (ShouldTurnCylinder()) nextState = WeaponReloadStates.TurnStart;
						else nextState = WeaponReloadStates.Feed;
					}
					else
					{
						nextState = WeaponReloadStates.Close;
					}
					break;
				case WeaponReloadStates.Open:
					if (wasInterrupted)
					{
						nextState = WeaponReloadStates.Close;
					}
					else if (ShouldTurnCylinder())
					{
						nextState = WeaponReloadStates.TurnStart;
					}
					else nextState = WeaponReloadStates.Feed;
					break;
				case WeaponReloadStates.Feed:
					// A delayed interruption lets feeding go on for one more round even though
					// wasInterrupted is set.
					if (!wasInterrupted || delayInterruption)
					{
						if (CanFeedAmmo(loadedAmmoType, sequence.AmmoFeedCount))
						{
							if (ShouldTurnCylinder())
							{
								nextState = WeaponReloadStates.TurnStart;
								break;
							}
							nextState = WeaponReloadStates.Feed;
							break;
						}
					}
					// CloseCycle is chosen when the sequence can cycle and the first chamber is
					// empty.
					if (sequence.CanCycle && GetAmmoInChamber(0) <= 0)
					{
						nextState = WeaponReloadStates.CloseCycle;
					}
					else if (sequence.HasState(WeaponReloadStates.Close)) nextState = WeaponReloadStates.Close;
					else nextState = WeaponReloadStates.None;
					break;

				case WeaponReloadStates.TurnStart:
				case WeaponReloadStates.Turn:
					if (CanFeedAmmo(sequence.AmmoFeedCount) && ShouldTurnCylinder())
					{
						nextState = WeaponReloadStates.Turn;
					}
					else nextState = WeaponReloadStates.TurnEnd;
					break;
				case WeaponReloadStates.TurnEnd:
					nextState = WeaponReloadStates.Feed;
					break;
			}

			return nextState;
		}

		public void ReloadInsert(int ammoCount)
		{
			if (model)
			{
				WeaponReloadState reloadState = currentState as WeaponReloadState;
				if (reloadState == null) return;

				if (reloadState.InsertSound) model.PlaySound(reloadState.SoundSourceIndex, reloadState.InsertSound);
			}
		}
		
		/// <summary>
		/// Feeds rounds from the owner into the weapon: the count is limited by the owner's supply
		/// and the free space (feed 3, 4 of 6 loaded, 10 owned: 2 go in), then chambers are filled
		/// starting at the cylinder's turn index.
		/// </summary>
		public void ReloadFeed(int feedCount)
		{
			WeaponReloadState reloadState = currentState as WeaponReloadState;
			if (reloadState == null) return;

			int ammoSpace = AmmoCapacityMax - loadedAmmoCount;
			int ammoCountOwner = GetOwnerAmmoCount();

			feedCount = Mathf.Min(feedCount, ammoCountOwner);
			feedCount = Mathf.Min(feedCount, ammoSpace);

			loadedAmmoCount = Mathf.Clamp(loadedAmmoCount + feedCount, 0, AmmoCapacityMax);

			ModifyOwnerAmmoCount(-feedCount);

			if (model)
			{
				int chamberIndex = 0;
				WeaponCylinder cylinder = null;

				if (model.FeedCartridgeCount > 0)
				{
					foreach (var feedIndex in reloadState.FeedCartridgeIndexes) model.GetFeedCartridge(feedIndex).SetRendered(false);
				}

				if (model.CylinderCount > 0)
				{
					cylinder = model.GetCylinder();
					chamberIndex = cylinder.TurnIndex;
				}

				if (model.LoaderCount > 0)
				{
					WeaponLoader loader = model.GetLoader();

					int insertCount;

					WeaponChamber chamber;

					while (feedCount > 0 && loader.TryGetChamberWithSpace(chamberIndex, 1, true, out chamber))
					{
						insertCount = Mathf.Min(feedCount, chamber.FeedSpace);

						chamber.ModifyAmmoCount(insertCount);
						chamber.SetState(chamber.AmmoCount > 0 ? WeaponChamberStates.Loaded : WeaponChamberStates.Empty);

						feedCount -= insertCount;

						// chambers with a pushing mechanism reset the push after each inserted round
						if (chamber.PushOnInsert) chamber.ResetBulletPush();
					}
				}

				// delay the cylinder when reloading has a chance to be interrupted.
				if (cylinder && !wasInterrupted && CanFeedAmmo(config.AmmoReloadMin))
				{
					// The cylinder turns after each feed while more ammo can still go in, and
					// delayInterruption keeps the Feed step going for one more round.
					cylinder.Turn(1, 1, true);

					delayInterruption = true;
				}

				if (reloadState.FeedSound) model.PlaySound(reloadState.SoundSourceIndex, reloadState.FeedSound);
			}

			RefreshLinkedItem();
		}

		public bool ShouldTurnCylinder() => model && model.ShouldTurnCylinder();

		/// <summary>
		/// Turns the cylinder to the first chamber from its current position that holds a live
		/// round: with 6 chambers and turn index 4 it checks 4, 5, 0, 1, 2, 3 and skips casings.
		/// </summary>
		protected void SetToNextLoadedChamber()
		{
			if (loadedAmmoCount == 0) return;

			if (model.CylinderCount > 0 && model.LoaderCount > 0)
			{
				// find the next firing source
				WeaponCylinder cylinder = model.GetCylinder();
				WeaponLoader loader = model.GetLoader();

				int turnIndex = cylinder.TurnIndex;
				int chamberIndex = turnIndex;

				for (int i = 0; i < model.ChamberCount; i++)
				{
					chamberIndex = (i + turnIndex) % model.ChamberCount;

					WeaponChamber chamber = loader.GetChamber(chamberIndex);
					if (chamber && chamber.AmmoCount > 0 && chamber.State != WeaponChamberStates.Casing)
					{
						cylinder.SetTurnIndex(chamberIndex);

						return;
					}
				}
			}
		}

		/// <summary>
		/// A jump sequence only plays from idle, and OnJumpEnd returns the weapon to idle.
		/// </summary>
		public void OnJump()
		{
			if (currentAction != WeaponActions.Idle) return;

			if (config.HasSequence(WeaponActions.Jump))
			{
				var sequence = config.GetSequence(WeaponActions.Jump);

				OnSequenceEnd = OnJumpEnd;

				currentAction = WeaponActions.Jump;

				if (HasModel) model.PlayAnimation(WeaponActions.Jump);

				SetSequence(sequence);
			}
		}

		private void OnJumpEnd(WeaponSequence sequence)
		{
			currentAction = WeaponActions.Idle;
		}

		/// <summary>
		/// Exit is used in place of holster once SetNextHolsterIsExit(true) has been called; Exit
		/// clears that flag, so it applies only once.
		/// </summary>
		public virtual bool CanExit()
		{
			return config.GetSequence(WeaponActions.Exit) && nextHolsterIsExit;
		}

		public void Exit()
		{
			if (currentAction != WeaponActions.Idle || drawnState == WeaponDrawStates.Holstered) return;

			WeaponSequence sequence = config.GetSequence(WeaponActions.Exit);
			if (sequence == null) return;

			currentAction = WeaponActions.Exit;

			if (model)
			{
				model.PlayAnimation(currentAction);
				model.SetLightState(false, false);
			}

			OnSequenceEnd = EndExit;

			SetSequence(sequence);

			nextHolsterIsExit = false;
		}

		private void EndExit(WeaponSequence sequence)
		{
			SetDrawnState(WeaponDrawStates.Holstered);
		}

		public void SetNextHolsterIsExit(bool exit) => nextHolsterIsExit = exit;

		/// <summary>
		/// Stores the aim-down-sights state and passes it to the model's zoom.
		/// </summary>
		protected void SetADS(bool isToggled)
		{
			isInADS = isToggled;
			model.SetZoomState(isToggled);
		}

		/// <summary>
		/// Saved weapon state; ammo type and both draw states are stored as ints and mapped back by
		/// LoadData.
		/// </summary>
		public struct WeaponData
		{
			public string entityID;
			public int loadedAmmoType;
			public int loadedAmmoCount;
			public int drawnState;
			public int lastDrawnState;
			public bool lit;
		}
	}
}
