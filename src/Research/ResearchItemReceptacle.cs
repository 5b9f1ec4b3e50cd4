/*
 * Runs a research table slot that takes in an item pickup and holds it, then either consumes it
 * through research or produces a serum syringe from it. Items come in through the model's touch
 * callback, are made kinematic and are animated onto a rest target. The State value then moves
 * from Empty to Idle, and on to Researching, SerumDistilling or SerumReady as StartResearch,
 * Research, StartDistillation and EndDistillation are called. An interact or fire press hands the
 * item back while Idle, or hands over the syringe while SerumReady. OnUpdate drives the
 * animations, the release timeout and the syringe fill, and ShouldSleep keeps the entity awake
 * while any of them is active.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;

namespace Elnevel.Research
{
	[SelectionBase]
	public class ResearchItemReceptacle : EntityBehaviour, ISaveComponent
	{
		/// <summary>
		/// The state is saved as an int, so reordering or renumbering these members would change
		/// how existing saves load.
		/// </summary>
		private enum State
		{
			Empty = 0,
			/// <summary>
			/// An item is resting on the target and can be researched or taken back.
			/// </summary>
			Idle,
			Researching,
			/// <summary>
			/// A syringe has been spawned hidden and its table model is filling. The input press
			/// ignores this state.
			/// </summary>
			SerumDistilling,
			SerumReady
		}
		
		[Header("Receptacle")]
		[SerializeField] private UnityEngine.Transform researchItemEntryTarget = null;
		/// <summary>
		/// Where the item rests and where the entry and disposal sequences are built. It falls back
		/// to this object's transform if it is not assigned.
		/// </summary>
		[SerializeField] private UnityEngine.Transform researchItemRestTarget = null;
		[SerializeField] private UnityEngine.Transform syringeTarget = null;
		/// <summary>
		/// When set, the disposal effect's start and end points are placed from the item's render
		/// bounds each time a disposal starts.
		/// </summary>
		[SerializeField] private bool useDynamicBounds = true;
		[SerializeField] private SoundSource soundSource = null;

		[Header("Entry Animation")]
		[SerializeField] private TransformAnimationBuilder animationBuilder = null;
		
		[Header("Disposal Animation")]
		[SerializeField] private TransformAnimationBuilder itemDisposalAnimationBuilder = null;
		
		[SerializeField] private VFXSystem disposalSystem = null;
		[SerializeField] private UnityEngine.Transform disposalCollisionPlane = null;
		[SerializeField] private UnityEngine.Transform disposalSystemRoot = null;
		[SerializeField] private UnityEngine.Transform disposalSystemStart = null;
		[SerializeField] private UnityEngine.Transform disposalSystemEnd = null;
		
		[Header("Syringe Animation")]
		[SerializeField] private EntityModel tableSyringeModel = null;
		[SerializeField] private Renderer syringeLiquidRenderer = null;
		/// <summary>
		/// The shader fill value used at 0% (x) and at 100% (y). SetSyringeFill maps a 0..1
		/// progress into this range.
		/// </summary>
		[SerializeField] private Vector2 syringeLiquidFillInterval = new Vector2(0.35f, 0.5f);
		
		[Header("Events")]
		[SerializeField] private bool createInputEvents = true;
		
		/// <summary>
		/// Raised once the researched or disposed item has been hidden, from EndItemDispose.
		/// </summary>
		[SerializeField] private UnityEvent OnDispose = null;
		[SerializeField] private UnityEvent OnSyringePickedUp = null;
		
		[SerializeField] private UnityEvent OnResearch = null;
		
		/// <summary>
		/// Pushes the disposal effect ends 0.15 units above the item's top and below its bottom so
		/// that the sweep fully covers it.
		/// </summary>
		private static readonly Vector3 disposalBoundsOffset = new Vector3(0.0f, 0.15f, 0.0f);
		private static int fillAmountPropId = Shader.PropertyToID("_FillAmount");
		
		/// <summary>
		/// The player or object that last placed or carried the item in. It is passed to the
		/// animation sequences and saved with the state.
		/// </summary>
		private GameObject instigator = null;
		
		private ResearchItemReceptacle.State receptacleState;
		private ItemPickup researchPickup = null;
		private ItemPickup syringePickup = null;
		private TransformAnimationSequence animationSequence;
		private TransformAnimationSequence itemDisposalAnimationSequence = null;
		
		private Vector3 researchItemTargetStart;
		private Vector3 researchSkewerTargetStart;
		
		/// <summary>
		/// The item's local scale before the research scale modifier was applied. OnPickupRelease
		/// restores it.
		/// </summary>
		private Vector3 researchPickupScale = Vector3.one;
		private ResearchTable owner = null;
		private ResearchLens researchLens = null;
		private MaterialPropertyBlock syringeLiquidPropBlock = null;
		
		private float syringeFillTimer = 0.0f;
		private float syringeFillDuration = 0.0f;
		private bool isFillingSyringe = false;
		
		private const float releaseTimeout = 2.0f;
		/// <summary>
		/// Counts down from releaseTimeout after an item is handed back. While it is above zero,
		/// IsOccupied stays true, so the item is not pulled straight back in.
		/// </summary>
		private float releaseTimer = 0.0f;

		/// <summary>
		/// Set from outside through SetUsable. When false, IsOccupied is forced true and touches
		/// are refused.
		/// </summary>
		private bool isUsable = true;
		private bool isDisposing = false;
		
		public bool InAnimation => HasCachedAnimation && animationSequence.IsRunning;
		public bool InDisposalAnimation => HasCachedAnimation && itemDisposalAnimationSequence.IsRunning;
		public bool IsIdle => receptacleState == State.Idle;
		public bool IsEmpty => receptacleState == State.Empty;
		/// <summary>
		/// A touch is accepted only when all of these hold: the slot is usable, the state is Empty,
		/// no pickup is held, the release timer has run out and no disposal is in progress.
		/// </summary>
		public bool IsOccupied => !isUsable || (!IsEmpty || researchPickup != null || releaseTimer > 0.0f || isDisposing);
		public bool IsDisposing => isDisposing;

		private bool HasCachedAnimation { get; set; } = false;
		private bool HasSetup { get; set; } = false;
		
		private ResearchManager ResearchManager => GameManager.ResearchManager;
		
		public SoundSource SoundSource => soundSource;
		
		private const string loadID = "researchitemreceptacle";
		public string LoadID => loadID;

		/// <summary>
		/// An empty receptacle is saved only while a disposal is still running, so that the
		/// leftover item can be cleared on load.
		/// </summary>
		public bool ShouldSave => receptacleState != State.Empty || isDisposing;

		public SaveVersion SaveVersion => saveVersion;
		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
		
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		/// <summary>
		/// The save record. Each id keeps its default value when the object is absent or has no
		/// save id, and LoadData then fails to find it and leaves that reference unset.
		/// </summary>
		public struct StateData
		{
			public SaveObjectId researchPickupId;
			public SaveObjectId syringePickupId;
			public SaveObjectId instigatorId;
			public int receptacleState;
			public bool isDisposing;
		}

		#region Save
		
		/// <summary>
		/// Stores the state as an int together with the save ids of the held item, the syringe and
		/// the instigator. Live references are not saved.
		/// </summary>
		public object SaveData()
		{
			StateData stateData = new StateData();
			stateData.receptacleState = (int)receptacleState;
			stateData.isDisposing = isDisposing;

			if (researchPickup != null && SaveLoadManager.TryGetGameObjectSaveId(researchPickup.gameObject, out SaveObjectId researchPickupId))
			{
				stateData.researchPickupId = researchPickupId;
			}
			if (syringePickup != null && SaveLoadManager.TryGetGameObjectSaveId(syringePickup.gameObject, out SaveObjectId syringePickupId))
			{
				stateData.syringePickupId = syringePickupId;
			}
			if (instigator != null && SaveLoadManager.TryGetGameObjectSaveId(instigator, out SaveObjectId instigatorId))
			{
				stateData.instigatorId = instigatorId;
			}
			return stateData;
		}
		
		/// <summary>
		/// Rebuilds the receptacle from a StateData record. States that were mid-transition are
		/// settled rather than resumed. Researching comes back as Idle. SerumDistilling is
		/// completed to SerumReady with a full syringe. A pending disposal finishes at once. Any
		/// state that needs a missing pickup falls back to Empty. The owner is notified last, after
		/// the final state is set.
		/// </summary>
		public void LoadData(object dataIn)
		{
			StateData stateData = (StateData)dataIn;
			receptacleState = (State)stateData.receptacleState;
			isDisposing = stateData.isDisposing;

			if (SaveLoadManager.TryFindGameObject(stateData.instigatorId, out GameObject instigatorGo))
			{
				instigator = instigatorGo;
			}
			if (SaveLoadManager.TryFindGameObject(stateData.researchPickupId, out GameObject researchPickupGo) && researchPickupGo.TryGetComponent(out ItemPickup loadedResearchPickup))
			{
				this.researchPickup = loadedResearchPickup;
			}
			if (SaveLoadManager.TryFindGameObject(stateData.syringePickupId, out GameObject syringePickupGo) && syringePickupGo.TryGetComponent(out ItemPickup loadedSyringePickup))
			{
				this.syringePickup = loadedSyringePickup;
			}

			bool doClearState = false;
			bool isResearching = false;
			bool forceEnableSyringe = false;
			bool postLoadInteractable = false;

			// Empty needs no handling. Its references stay as they were loaded.
			switch (receptacleState)
			{
				case State.Idle:
					postLoadInteractable = true;
					break;
				
				case State.Researching:
					postLoadInteractable = true;
					break;
				
				case State.SerumDistilling:
					// isResearching is used only to route this case through EndItemDispose below,
					// which removes the item that is still in the slot.
					isResearching = true;
					forceEnableSyringe = true;
					
					// Force complete fill
					EndDistillation();
					break;
				
				case State.SerumReady:
					// SerumReady is kept only if the syringe pickup was found; otherwise the slot
					// is cleared further down.
					if (syringePickup == null)
					{
						doClearState = true;
					}
					forceEnableSyringe = true;
					
					if (base.model && base.model.Interaction)
					{
						base.model.Interaction.SetSelectable(true);
					}
					break;
			}
			
			// The restored syringe stays hidden and unselectable. The table model shows it at full
			// fill, as StartDistillation left it.
			if (forceEnableSyringe && syringePickup)
			{
				if (syringePickup.Model)
				{
					if (syringePickup.Model.Interaction)
					{
						syringePickup.Model.Interaction.SetSelectable(false);
					}
					syringePickup.Model.SetRendered(false);
				}
				if (syringePickup.ItemType)
				{
					var fillMat = syringePickup.ItemType.ResearchSyringeLiquidMat;
					if (fillMat)
					{
						SetSyringeFillMat(fillMat);
					}
				}
				if (tableSyringeModel)
				{
					tableSyringeModel.gameObject.SetActive(true);
				}
				
				SetSyringeFill(1.0f);
			}

			if (postLoadInteractable)
			{
				// The item is not animated in again. The research scale modifier is applied
				// directly; for example, a localScale of (2,2,2) with scaleMod (0.5,0.5,0.5) gives
				// (1,1,1). The saved scale is kept for a later release.
				if (researchPickup)
				{
					var modelParams = researchPickup.ItemType.ResearchModelOffsets;
					researchPickupScale = researchPickup.Transform.localScale;
					researchPickup.Transform.localScale = Vector3.Scale(researchPickupScale, modelParams.scaleMod);
					
					if (researchPickup.Model && researchPickup.Model.Interaction)
					{
						researchPickup.Model.Interaction.SetSelectable(false);
					}
					if (researchPickup.Health)
					{
						researchPickup.Health.SetInvulnerable(true);
					}
					if (base.model && base.model.Interaction)
					{
						base.model.Interaction.SetSelectable(true);
					}
					if (researchLens)
					{
						researchLens.SetResearchAvailable(true);
					}

					receptacleState = State.Idle;
				}
				else
				{
					doClearState = true;
				}
			}

			// This runs before the clearing step. EndItemDispose hides the item and always nulls
			// researchPickup and resets isDisposing.
			if (isDisposing || isResearching)
			{
				EndItemDispose(instigator);
			}

			if (doClearState)
			{
				researchPickup = null;
				syringePickup = null;
				receptacleState = State.Empty;
			}

			if (owner)
			{
				owner.OnTableLoad();
			}
		}
		
		#endregion

		#region Research Receptacle Implementation
		
		/// <summary>
		/// Hooks the touch callback and records the base local positions of both targets.
		/// TryInsertPickup sets them to base plus offset, so capturing them once keeps offsets from
		/// adding up across items. The table syringe starts hidden.
		/// </summary>
		protected override void OnInitialize()
		{
			base.OnInitialize();

			if (researchItemRestTarget == null)
				researchItemRestTarget = transform;
			
			if (base.model && base.model.Interaction)
				base.model.Interaction.OnTryGameObjectTouch += TryGameObjectTouch;

			if (researchItemRestTarget)
				researchItemTargetStart = researchItemRestTarget.localPosition;
			
			if (researchItemEntryTarget)
				researchSkewerTargetStart = researchItemEntryTarget.localPosition;
			
			if (tableSyringeModel)
				tableSyringeModel.gameObject.SetActive(false);
			
			syringeLiquidPropBlock = new MaterialPropertyBlock();
		}
		
		private void Start()
		{
			if (createInputEvents)
			{
				CreateInputEvents();
			}

			// Registers with the save system. OnPreDestroy removes it again.
			SaveLoadManager.AddSaveComponent(this, this);
		}
		
		public void SetOwner(ResearchTable owner)
		{
			this.owner = owner;
		}
		
		public void SetUsable(bool usable)
		{
			isUsable = usable;
		}
		
		public void SetResearchLens(ResearchLens lens)
		{
			researchLens = lens;
		}

		/// <summary>
		/// The dissolve plane follows disposalCollisionPlane, which is the transform the disposal
		/// sequence animates, so the item dissolves as the plane sweeps down. The syringe timer
		/// covers both the delay and the fill.
		/// </summary>
		protected override void OnUpdate(float deltaTime)
		{
			if (InAnimation)
			{
				animationSequence.Update(deltaTime);
			}
			
			if (InDisposalAnimation)
			{
				itemDisposalAnimationSequence.Update(deltaTime);
				
				if (researchPickup)
				{
					researchPickup.Model.SetVerticalDissolvePosition(disposalCollisionPlane.position);
				}
			}

			if (releaseTimer > 0.0f)
			{
				releaseTimer -= deltaTime;
			}
			
			if (syringeFillTimer > 0.0f)
			{
				UpdateSyringeFill(deltaTime);
			}
		}

		/// <summary>
		/// Sleeping is allowed only when no animation, research, distillation, release timeout or
		/// fill is in progress. Code that starts any of these calls Wake.
		/// </summary>
		protected override bool ShouldSleep()
		{
			if (InAnimation)
			{
				return false;
			}
			if (InDisposalAnimation)
			{
				return false;
			}
			if (receptacleState == State.Researching)
			{
				return false;
			}
			if (receptacleState == State.SerumDistilling)
			{
				return false;
			}
			if (releaseTimer > 0.0f)
			{
				return false;
			}
			if (syringeFillTimer > 0.0f)
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Builds the entry sequence and the disposal sequence, the latter from its builder or as
		/// one default segment. The last disposal segment is hooked to EndItemDispose, so finishing
		/// the animation completes the disposal. This runs once; after that, only the entry
		/// sequence is rebuilt.
		/// </summary>
		private void CacheAnimation(Vector3 scaleMod)
		{
			CreateEntryAnimation(scaleMod);

			if (itemDisposalAnimationBuilder.SegmentCount > 0)
			{
				itemDisposalAnimationSequence = new TransformAnimationSequence(researchItemRestTarget, itemDisposalAnimationBuilder);
			}
			else
			{
				itemDisposalAnimationSequence = new TransformAnimationSequence(researchItemRestTarget, 1);
			}
			
			int segmentIndex = itemDisposalAnimationSequence.SegmentCount - 1;
			TransformAnimationSequence.AnimationSegment endSegment = itemDisposalAnimationSequence.GetSegment(segmentIndex);
			// Segments are read, changed and written back with SetSegment, so the callback has to
			// be set on the copy and stored again.
			endSegment.OnCompleteDynamic = EndItemDispose;
			itemDisposalAnimationSequence.SetSegment(segmentIndex, endSegment);
			
			HasCachedAnimation = true;
		}

		/// <summary>
		/// Rebuilds the entry sequence when there is no cache yet, or when the new scale modifier
		/// differs from the builder's first segment. For example, an item at scale (2,2,2) with
		/// scaleMod (0.5,0.5,0.5) animates from (2,2,2) to (1,1,1). Without builder segments, a
		/// one-segment sequence is created and TryInsertPickup fills it in. Whenever a sequence is
		/// made, its last segment calls OnPickupReachTarget.
		/// </summary>
		private void CreateEntryAnimation(Vector3 scaleMod)
		{
			bool doUpdateAnimation = false;
			
			if (animationBuilder.SegmentCount > 0)
			{
				// Create a new animation if modifier changes
				var firstSegment = animationBuilder.GetSegment(0);
				if (scaleMod != firstSegment.targetScale || !HasCachedAnimation)
				{
					Vector3 startScale = Vector3.one;
					if (researchPickup)
					{
						startScale = researchPickup.Transform.localScale;
						researchPickupScale = startScale;
					}

					firstSegment.startScale = startScale;
					firstSegment.targetScale = Vector3.Scale(startScale, scaleMod);
					animationSequence = new TransformAnimationSequence(researchItemRestTarget, animationBuilder);
					
					doUpdateAnimation = true;
				}
			}
			else
			{
				animationSequence = new TransformAnimationSequence(researchItemRestTarget, 1);
				doUpdateAnimation = true;
			}

			if (doUpdateAnimation)
			{
				int segmentIndex = animationSequence.SegmentCount - 1;
				TransformAnimationSequence.AnimationSegment endSegment = animationSequence.GetSegment(segmentIndex);
				endSegment.OnCompleteDynamic = OnPickupReachTarget;
				animationSequence.SetSegment(segmentIndex, endSegment);
			}
		}
		
		/// <summary>
		/// Takes ownership of the pickup. Physics is made kinematic without gravity so that only
		/// the animation moves it, damage and selection are disabled, and both targets are placed
		/// using the item's research offsets. The entry animation is then played toward the rest
		/// target. The state stays Empty until OnPickupReachTarget sets Idle. It always returns
		/// true.
		/// </summary>
		private bool TryInsertPickup(ItemPickup pickup, GameObject instigator)
		{
			researchPickup = pickup;
			this.instigator = instigator;

			if (pickup.TryGetComponent(out PhysicsBehaviour physics))
			{
				physics.SetGravity(false);
				physics.SetKinematic(true);
			}
			
			if (pickup.Health)
			{
				pickup.Health.SetInvulnerable(true);
			}
			
			if (pickup.Model && pickup.Model.Interaction)
			{
				pickup.Model.Interaction.SetSelectable(false);
			}
			
			var modelParams = pickup.ItemType.ResearchModelOffsets;
			if (researchItemRestTarget)
			{
				researchItemRestTarget.SetLocalPositionAndRotation(
					researchItemTargetStart + modelParams.positionOffset, Quaternion.Euler(modelParams.rotationOffset));
			}
			
			if (researchItemEntryTarget)
			{
				researchItemEntryTarget.SetLocalPositionAndRotation(
					researchSkewerTargetStart + modelParams.positionOffset, Quaternion.Euler(modelParams.rotationOffset));
			}
			
			var scaleMod = modelParams.scaleMod;
			if (!HasCachedAnimation)
			{
				CacheAnimation(scaleMod);
			}
			else
			{
				CreateEntryAnimation(scaleMod);
			}

			animationSequence.SetTransform(pickup.Transform);
			animationSequence.SetInstigator(instigator);
			// With no authored segments, the single default segment goes linearly from the
			// pickup's current pose to the rest target at zero offset and unit scale.
			if (animationBuilder.SegmentCount <= 0)
			{
				// Setup first segment to start at pickup transform
				var firstSegment = animationSequence.GetSegment(0);
				firstSegment.propertyFlags = TransformPropertyFlags.All;
				firstSegment.speed = 1.0f;
				firstSegment.speedCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);
			
				firstSegment.startPosition = pickup.Position;
				firstSegment.targetPositionTransform = researchItemRestTarget;
				firstSegment.targetPosition = Vector3.zero;
			
				firstSegment.startRotation = pickup.Rotation;
				firstSegment.targetRotationTransform = researchItemRestTarget;
				firstSegment.targetRotation = Quaternion.Euler(Vector3.zero);
			
				firstSegment.startScale = pickup.Transform.localScale;
				firstSegment.targetScale = Vector3.one;
				animationSequence.SetSegment(0, firstSegment);
			}
			
			animationSequence.Play();
			Wake();
			
			// Disable interaction after successfully inserting item
			if (base.model && base.model.Interaction)
			{
				base.model.Interaction.SetSelectable(false);
			}
			
			return true;
		}
		
		/// <summary>
		/// Reports the held item's type whatever the state, including while it is still animating
		/// in.
		/// </summary>
		public bool TryGetResearchableItem(out InventoryItemConfig researchableItem)
		{
			researchableItem = null;
			
			if (researchPickup != null)
			{
				researchableItem = researchPickup.ItemType;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Succeeds only if a held item has a type that the ResearchManager can still research. A
		/// repeat is logged through LogDuplicateResearchAction. On any failure, a player instigator
		/// plays a thinking vocal cue.
		/// </summary>
		public bool CanResearchItem(GameObject instigator)
		{
			if (researchPickup && researchPickup.ItemType)
			{
				if (ResearchManager.CanResearchEntity(researchPickup.ItemType))
				{
					return true;
				}
				else
				{
					ResearchManager.LogDuplicateResearchAction(researchPickup.ItemType, 5.5f);
				}
			}
			if (instigator.TryFindPlayer(out PlayerEntity player))
			{
				player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
			}
			
			return false;
		}
		
		/// <summary>
		/// Used only from Idle. It locks selection and the lens until Research or another state
		/// change follows.
		/// </summary>
		public void StartResearch(GameObject instigator)
		{
			if (receptacleState != State.Idle)
			{
				return;
			}
			
			receptacleState = State.Researching;

			if (base.model && base.model.Interaction)
			{
				base.model.Interaction.SetSelectable(false);
			}
			if (researchLens)
			{
				researchLens.SetResearchAvailable(false);
			}
			if (owner)
			{
				owner.OnTableChanged();
			}
		}
		
		/// <summary>
		/// Discovers the held item's research entry and forwards the progress event to the owner.
		/// It then starts disposing of the item. The state is set to Empty right away, while the
		/// disposal keeps running through isDisposing.
		/// </summary>
		public void Research(GameObject instigator)
		{
			if (owner)
			{
				owner.OnTableChanged();
			}
			if (base.model && base.model.Interaction)
			{
				base.model.Interaction.SetSelectable(false);
			}
			if (researchLens)
			{
				researchLens.SetResearchAvailable(false);
			}
			
			if (researchPickup && ResearchManager.TryDiscoverEntry(researchPickup.ItemType, ResearchLogFlags.All, out ResearchProgressEvent progressEvent))
			{
				if (owner)
				{
					owner.OnProgressEvent(progressEvent);
				}
			}
			
			OnResearch.Invoke();

			StartItemDispose(instigator);
			
			receptacleState = State.Empty;
		}
		
		/// <summary>
		/// Disposal happens once per held item. A second call while one is running, or a call with
		/// no item, does nothing. The disposal sequence moves the collision plane rather than the
		/// item, and it ends in EndItemDispose.
		/// </summary>
		public void StartItemDispose(GameObject instigator)
		{
			if (!isDisposing && researchPickup != null)
			{
				isDisposing = true;

				if (!HasCachedAnimation)
				{
					// A receptacle restored from a save may never have inserted an item, so the
					// sequences are built here using the stored scale.
					CacheAnimation(researchPickupScale);
				}

				itemDisposalAnimationSequence.SetTransform(disposalCollisionPlane);
				itemDisposalAnimationSequence.SetInstigator(instigator);
				itemDisposalAnimationSequence.Play();

				StartDisposalFX();
				Wake();
			}
		}
		
		/// <summary>
		/// Called by the end of the disposal animation, or directly from LoadData. The item and its
		/// linked inventory item are deactivated only when a link is found. Afterwards the held
		/// item reference is always dropped.
		/// </summary>
		public void EndItemDispose(GameObject instigator)
		{
			if (researchPickup && researchPickup.TryGetOrCreateItemLink(out InventoryItem inventoryItem))
			{	
				inventoryItem.ClearPickupLink();
				
				inventoryItem.gameObject.SetActive(false);
				researchPickup.gameObject.SetActive(false);

				OnDispose.Invoke();
				
				StopDisposalFX();
			}

			// During an active Research or distillation, selection stays off until the state
			// reaches Empty or SerumReady.
			if (receptacleState == State.SerumReady || receptacleState == State.Empty)
			{
				if (base.model && base.model.Interaction)
				{
					base.model.Interaction.SetSelectable(true);
				}
			}
			
			researchPickup = null;
			isDisposing = false;
		}
		
		/// <summary>
		/// Moves the effect to its root, turns on vertical dissolve with back faces shown so the
		/// cut item does not look hollow, and starts the effect. With bounds whose y runs from 1.0
		/// to 1.4, the sweep goes from y 1.55 down to 0.85.
		/// </summary>
		private void StartDisposalFX()
		{
			disposalSystem.transform.position = disposalSystemRoot.position;
			researchPickup.Model.SetVerticalDissolve(true);
			researchPickup.Model.SetCullMode(CullMode.Off);

			if (useDynamicBounds)
			{
				var bounds = researchPickup.Model.GetBounds();
				disposalSystemStart.position = bounds.max + disposalBoundsOffset;
				disposalSystemEnd.position = bounds.min - disposalBoundsOffset;
			}
			
			disposalSystem.Play();
		}

		private void StopDisposalFX()
		{
			researchPickup.Model.SetVerticalDissolve(false);
			disposalSystem.Stop();
		}
		
		/// <summary>
		/// Spawns the syringe at syringeTarget with the given stack count. The save spawn flag is
		/// raised around the spawn. The spawned syringe is hidden, non-colliding and unselectable
		/// while the table model plays a fill of fillDuration after fillDelay. The held item is not
		/// touched here.
		/// </summary>
		public void StartDistillation(InventoryItemConfig syringeItem, int stackCount, float fillDuration, float fillDelay)
		{
			receptacleState = State.SerumDistilling;
			
			if (base.model && base.model.Interaction)
			{
				base.model.Interaction.SetSelectable(false);
			}
			if (researchLens)
			{
				researchLens.SetResearchAvailable(false);
			}

			if (syringeItem && syringeItem.Pickup)
			{
				var modelParams = researchPickup.ItemType.ResearchModelOffsets;
				Vector3 position = syringeTarget.position;
				Quaternion rotation = syringeTarget.rotation;

				SaveLoadManager.SetGlobalSpawnFlag(true);
				syringePickup = syringeItem.Pickup.CreateEntity<ItemPickup>(position, rotation);
				SaveLoadManager.SetGlobalSpawnFlag(false);
				syringePickup.SetQuantity(stackCount);

				if (syringePickup.TryGetComponent(out PhysicsBehaviour physics))
				{
					physics.SetCollidable(false);
					physics.SetGravity(false);
					physics.SetKinematic(true);
				}
				if (syringePickup.Model)
				{
					if (syringePickup.Model.Interaction)
					{
						syringePickup.Model.Interaction.SetSelectable(false);
					}
					syringePickup.Model.SetRendered(false);
				}
				if (tableSyringeModel)
				{
					tableSyringeModel.gameObject.SetActive(true);
				}
				
				StartSyringeFill(syringeItem.ResearchSyringeLiquidMat, fillDuration, fillDelay);
			}
		}
		
		/// <summary>
		/// Only changes the state and turns selection back on. It does not set the fill, so the
		/// visual fill keeps following its own timer.
		/// </summary>
		public void EndDistillation()
		{
			receptacleState = State.SerumReady;

			if (base.model && base.model.Interaction)
			{
				base.model.Interaction.SetSelectable(true);
			}
		}

		/// <summary>
		/// The timer first counts down through the delay, then through the fill. With duration 2
		/// and delay 1, the timer starts at 3 and filling begins once it drops below 2. At 1.7 the
		/// fill is 0.3/2 = 0.15, which maps to 0.3725 in the default 0.35..0.5 range. At zero or
		/// below, the fill is set to full and stops.
		/// </summary>
		private void UpdateSyringeFill(float deltaTime)
		{
			syringeFillTimer -= deltaTime;

			if (isFillingSyringe)
			{
				if (syringeFillTimer <= 0.0f)
				{
					SetSyringeFill(1.0f);
					isFillingSyringe = false;
				}
				else
				{
					float timeSinceFillStart = (syringeFillDuration - syringeFillTimer);
					float fillPercentage = timeSinceFillStart / syringeFillDuration;
					SetSyringeFill(fillPercentage);
				}
			}
			else if (syringeFillTimer < syringeFillDuration)
			{
				isFillingSyringe = true;
			}
		}
		
		/// <summary>
		/// With no duration and no delay, the fill is shown full at once and no update is needed.
		/// </summary>
		private void StartSyringeFill(Material fillMaterial, float duration, float delay)
		{
			syringeFillDuration = duration;
			syringeFillTimer = duration + delay;

			SetSyringeFillMat(fillMaterial);
			if (duration <= 0.0f && delay <= 0.0f)
			{
				SetSyringeFill(1.0f);
				return;
			}
			else
			{
				SetSyringeFill(0.0f);
			}
			Wake();
		}
		
		/// <summary>
		/// The renderer gets its own copy of the material, so the source material asset is left
		/// untouched.
		/// </summary>
		private void SetSyringeFillMat(Material fillMaterial)
		{
			if (fillMaterial && syringeLiquidRenderer)
			{
				syringeLiquidRenderer.material = new Material(fillMaterial);
			}
		}
		
		/// <summary>
		/// Mathf.Lerp clamps the progress to 0..1. The value is written through a property block
		/// rather than by changing the material.
		/// </summary>
		private void SetSyringeFill(float fillPercentage)
		{
			if (syringeLiquidRenderer)
			{
				float fillAmount = UnityEngine.Mathf.Lerp(syringeLiquidFillInterval.x, syringeLiquidFillInterval.y, fillPercentage);
				syringeLiquidRenderer.GetPropertyBlock(syringeLiquidPropBlock);
				syringeLiquidPropBlock.SetFloat(fillAmountPropId, fillAmount);
				syringeLiquidRenderer.SetPropertyBlock(syringeLiquidPropBlock);
			}
		}

		/// <summary>
		/// Called by the model's interaction when an object touches it. It always returns false,
		/// whether or not the item was taken. Items with physics are accepted only while carried or
		/// being placed. The carrier or placer becomes the instigator, and its carry or placement
		/// is cancelled so the player stops holding the item. Items without physics keep whatever
		/// instigator was stored before.
		/// </summary>
		private bool TryGameObjectTouch(GameObject gameObject)
		{
			if (IsOccupied) return false;
			
			if (gameObject.TryFindEntity(out ItemPickup itemPickup))
			{
				if (ResearchManager.IsValidResearchItemType(itemPickup.ItemType))
				{
					if (itemPickup.TryGetComponent(out PhysicsBehaviour physics))
					{
						// Carry objects need to be cleared so that their held state is not maintained
						if (physics.IsCarried || physics.IsPlacing)
						{
							if (physics.IsCarried)
							{
								instigator = physics.Carrier;
							}
							else
							{
								instigator = physics.Instigator;
							}

							if (instigator.TryFindPlayer(out PlayerEntity player))
							{
								if (physics.IsCarried)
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
							// Popped by a physics impact without any recent carriers
							return false;
						}
					}

					researchPickup = itemPickup;
					TryInsertPickup(itemPickup, instigator);
				}
			}
			return false;
		}

		/// <summary>
		/// Hands the held item back to the instigator. A complete transfer puts it back into the
		/// player's carry with normal physics, and starts the release timeout. Whether or not the
		/// transfer completed, protections are lifted, the scale is restored if it was modified,
		/// and the slot returns to Empty.
		/// </summary>
		private void OnPickupRelease(GameObject instigator)
		{
			if (researchPickup)
			{
				researchPickup.DelayTimer = 0.0f;

				var success = researchPickup.Pickup(instigator.gameObject, false);
				if (success == ItemTransferResult.Complete)
				{
					// Block research receptacle from re-absorbing the item again
					releaseTimer = releaseTimeout;

					if (researchPickup.TryGetComponent(out PhysicsBehaviour physics))
					{
						if (instigator.TryFindPlayer(out PlayerEntity player))
						{
							player.Interact.SetCarry(physics);
						}
						
						physics.SetCollidable(true);
						physics.SetGravity(true);
						physics.SetKinematic(false);
						
						Wake();
					}
				}
				
				if (researchPickup.Health)
				{
					researchPickup.Health.SetInvulnerable(false);
				}
				if (researchPickup.Model && researchPickup.Model.Interaction)
				{
					researchPickup.Model.SetHighlight(false);
					researchPickup.Model.Interaction.SetSelectable(true);
				}
				
				if (researchLens)
				{
					researchLens.SetResearchAvailable(false);
				}

				if (researchPickup.ItemType.ResearchModelOffsets.scaleMod != Vector3.one)
				{
					researchPickup.Transform.localScale = researchPickupScale;
				}
				
				researchPickup = null;
				receptacleState = State.Empty;
				
				if (owner)
				{
					owner.OnTableChanged();
				}
			}
		}
		
		/// <summary>
		/// The entry animation's end. It makes the slot Idle and selectable only if the item is
		/// still held, since it may have been released or disposed mid-animation.
		/// </summary>
		private void OnPickupReachTarget(GameObject instigator)
		{
			if (researchPickup)
			{
				receptacleState = State.Idle;
				
				if (base.model && base.model.Interaction)
				{
					base.model.Interaction.SetSelectable(true);
				}
				
				if (researchLens)
				{
					researchLens.SetResearchAvailable(true);
				}
				
				if (owner)
				{
					owner.OnTableChanged();
				}
			}
		}
		
		/// <summary>
		/// Hands the syringe to the instigator. Partial transfers count as success too. The real
		/// pickup is shown again and the table model hidden, and the slot returns to Empty whatever
		/// the result.
		/// </summary>
		private void OnSyringeRelease(GameObject instigator)
		{
			if (syringePickup)
			{
				syringePickup.DelayTimer = 0.0f;
				var success = syringePickup.Pickup(instigator.gameObject, false);
				if (success == ItemTransferResult.Complete || success == ItemTransferResult.Partial)
				{
					if (syringePickup.TryGetComponent(out PhysicsBehaviour physics))
					{
						if (instigator.TryFindPlayer(out PlayerEntity player))
						{
							player.Interact.SetCarry(physics);
						}
						
						physics.SetCollidable(true);
						physics.SetGravity(true);
						physics.SetKinematic(false);
						
						Wake();
					}
				}
				
				if (syringePickup.Model)
				{
					if (syringePickup.Model.Interaction)
					{
						syringePickup.Model.Interaction.SetSelectable(true);
					}
					syringePickup.Model.SetRendered(true);
				}
				if (tableSyringeModel)
				{
					tableSyringeModel.gameObject.SetActive(false);
				}
				
				OnSyringePickedUp.Invoke();
				
				syringePickup = null;
				receptacleState = State.Empty;
			}
		}
		
		/// <summary>
		/// Interact and primary fire both route to OnInputPress.
		/// </summary>
		private void CreateInputEvents()
		{
			AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputPress);
			AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPress);
		}
		
		/// <summary>
		/// Highlights what a press would take: the table syringe in SerumReady, or the held item in
		/// Idle.
		/// </summary>
		public override void OnInputSelect(GameObject instigator)
		{
			base.OnInputSelect(instigator);

			if (receptacleState == State.Idle || receptacleState == State.SerumReady)
			{
				if (receptacleState == State.SerumReady)
				{
					if (tableSyringeModel)
					{
						tableSyringeModel.SetHighlight(true);
					}
				}
				else
				{
					if (researchPickup.Model)
					{
						researchPickup.Model.SetHighlight(true);
					}
				}
			}
		}

		public override void OnInputDeselect(GameObject instigator)
		{
			base.OnInputDeselect(instigator);

			if (researchPickup && researchPickup.Model)
			{
				researchPickup.Model.SetHighlight(false);
			}
			if (tableSyringeModel)
			{
				tableSyringeModel.SetHighlight(false);
			}
		}
		
		/// <summary>
		/// Only Idle and SerumReady respond to a press; in every other state it is ignored.
		/// </summary>
		private void OnInputPress(GameObject instigator)
		{
			if (receptacleState == State.Idle)
			{
				OnPickupRelease(instigator);
			}
			else if (receptacleState == State.SerumReady)
			{
				OnSyringeRelease(instigator);
			}
		}
		#endregion

		/// <summary>
		/// Unhooks the touch handler that OnInitialize added and removes this object from the save
		/// system.
		/// </summary>
		protected override void OnPreDestroy()
		{
			if (base.model && base.model.Interaction)
				base.model.Interaction.OnTryGameObjectTouch -= TryGameObjectTouch;

			SaveLoadManager.RemoveSaveObject(gameObject);
		}
	}
}
