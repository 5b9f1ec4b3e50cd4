using System;
using System.Collections.Generic;
using UnityEngine;
using Elnevel;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Saving;
using Elnevel.Animation;

namespace Elnevel.AI.Tasks
{
	/// <summary>
	/// Behaviour task that draws the creature to the closest valid bait, turns to it, walks up and
	/// feeds. It leaves when the bait becomes invalid or unreachable, and then waits out a
	/// satiation cooldown.
	/// </summary>
	[Serializable]
	public class AILureTask : AITask
	{
		/// <summary>
		/// Save snapshot. Targets are stored as save ids, because object references cannot be
		/// restored directly.
		/// </summary>
		private struct StateData
		{
			public SaveObjectId targetId;
			public SaveObjectId[] targets;
			public bool reacted;
			public bool exiting;
			public float actionTimer;
			public float delayTimer;
			public float exitTimer;
			public int targetCount;
			public AIMoveGoal moveGoal;
			public float cooldownTimer;
			public bool hasAttacked;
		}

		#region Variables
		// Is in the process of reacting to the lure
		[NonSerialized] private bool inAction = false;

		// Is has target for movement
		[NonSerialized] private bool hasTarget = false;

		// Has reacted to the target at least once
		[NonSerialized] private bool hasReactedToTarget = false;

		// Has reached the target
		[NonSerialized] private bool hasReachedTarget = false;

		// Target is out of reach within stopping distance
		[NonSerialized] private bool isOutOfReach = false;

		// Is acting out of reach of the target
		[NonSerialized] private bool inOutOfReachAction = false;

		// Target is entity
		[NonSerialized] private bool isEntity = false;

		// Is exiting from not detecting target
		[NonSerialized] private bool isExiting = false;

		// Target has valid path
		[NonSerialized] private bool foundPath = false;
		
		// Timer to end functionality and return to normal activity
		[NonSerialized] private float exitTimer = 0.0f;

		// Timer to delay before doing anything
		[NonSerialized] private float delayTimer = 0.0f;

		// Timer to delay after reaching target
		[NonSerialized] private float actionTimer = 0.0f;

		// Timer to wait before lure can be reacted again
		[NonSerialized] private float cooldownTimer = 0.0f;

		// Timer for time the target is out of reach
		[NonSerialized] private float outOfReachTimer = 0.0f;

		// Target Position
		[NonSerialized] private Vector3 targetPosition = new Vector3();

		// Target Path
		[NonSerialized] private AIPathInfo targetPath = new AIPathInfo();

		// Direct Path
		[NonSerialized] private AIPathInfo directPath = new AIPathInfo();

		// Lure target
		[NonSerialized] private GameObject target = null;

		// Target lure component
		[NonSerialized] private AIReactionTarget reactTarget = null;

		// Target entity component
		[NonSerialized] private EntityBehaviour targetEntity = null;

		// List of potential targets
		[NonSerialized] private List<GameObject> targets = null;

		// Current move goal
		[SerializeField] private AIMoveGoal moveGoal = new AIMoveGoal();

		// Has attacked once
		private bool hasAttacked = false;
		#endregion
		
		#region Constructor
		public AILureTask(AITaskConfig config, AIEntity ai)
			: base(config, ai)
		{
			moveGoal = new AIMoveGoal(ai.Position);
			targets = new List<GameObject>();
		}
		#endregion

		#region Properties
		public bool HasTarget => hasTarget;
		public GameObject Target => target;
		public bool InAction => inAction;
		
		private AILureConfig config => taskConfig as AILureConfig;

		/// <summary>
		/// Saved only while a target is held or a start delay is pending; an idle task writes
		/// nothing.
		/// </summary>
		public override bool ShouldSave => (hasTarget || delayTimer > 0.0f);
		#endregion

		#region Save / Load
		public override object SaveData()
		{
			StateData state = new StateData();
			state.reacted = hasReactedToTarget;
			state.exiting = isExiting;
			state.actionTimer = actionTimer;
			state.delayTimer = delayTimer;
			state.exitTimer = exitTimer;
			state.moveGoal = moveGoal;
			state.cooldownTimer = cooldownTimer;
			state.hasAttacked = hasAttacked;
			// A target with no save id leaves targetId at its default, so load finds nothing and
			// the creature resumes without a target.
			if (target && SaveLoadManager.TryGetGameObjectSaveId(target, out SaveObjectId id))
			{
				state.targetId = id;
			}
			int count = targets.Count;
			state.targetCount = count;
			state.targets = new SaveObjectId[count];
			for (int i = 0; i < count; i++)
			{
				// Entries without a save id stay default in the array. LoadData then skips them
				// because TryFindGameObject fails.
				if (targets[i] && SaveLoadManager.TryGetGameObjectSaveId(targets[i], out id))
				{
					state.targets[i] = id;
				}
			}
			return state;
		}

		public override void LoadData(object dataIn)
		{
			StateData data = (StateData)dataIn;
			// Cleared before lookup so a failed find leaves no stale reference. hasTarget itself
			// is only set again through SetTarget.
			target = null;
			hasReactedToTarget = data.reacted;
			isExiting = data.exiting;
			actionTimer = data.actionTimer;
			delayTimer = data.delayTimer;
			exitTimer = data.exitTimer;
			moveGoal = data.moveGoal;
			cooldownTimer = data.cooldownTimer;
			hasAttacked = data.hasAttacked;
			targets.Clear();
			// The count is checked together with null because a default StateData has no array.
			if (data.targetCount > 0 && data.targets != null)
			{
				for (int i = 0; i < data.targetCount; i++)
				{
					if (SaveLoadManager.TryFindGameObject(data.targets[i], out GameObject targetObject))
					{
						targets.Add(targetObject);
					}
				}
			}
			if (SaveLoadManager.TryFindGameObject(data.targetId, out GameObject targetGameObject))
			{
				SetTarget(targetGameObject);
				if (owner.HasModel)
				{
					owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert, true);
					owner.Model.SetGripLayerPosition(AIAnimationIDs.Grip_Alert, true);
				}
				owner.Mobility.SetMoveGoal(moveGoal);
				// The creature was mid-feed when saved. Load mode lets the animation resume
				// instead of replaying the enter clip.
				if (this.hasAttacked && owner.HasModel)
				{
					owner.Model.SetAnimationLoadMode(true);
				}
			}
		}
		#endregion

		#region Tree
		/// <summary>
		/// Tree: Perform lure react
		/// </summary>		
		public override ITaskTreeNode BuildTree()
		{
			TaskTreeBuilder builder = new TaskTreeBuilder();
			// The Wait selector branch short-circuits: while any timer is running, HandleLure is
			// not evaluated that tick.
			return builder
				.Sequence("LureTree") // Stop patrolling if following a lure
					.Condition("CanBeLured", (t) => CanBeLured())
					.Selector("LureAction") // Run lure action
						.Condition("Wait", (t) => ShouldWait()) // Wait while in process of lure
						.Sequence("HandleLure") // Look for lure target
							.Condition("ShouldReact", (t) => ShouldReactToTarget()) // Check if not already acting on lure target
							// Has found target
							.Condition("HasTarget", (t) => hasTarget && isExiting == false && delayTimer <= 0.0f)
							// Update target position
							.Do("UpdatePosition", (t) => UpdateTargetPosition())
							// Turn to the target
							.Do("ReactTarget", (t) => ReactToTarget())
							// Move to the target until near enough
							.Selector("ReachTarget")
								.Sequence("ReactTarget") // Already reached target
									.Condition("CanReachTarget", (t) => HasReachedTarget())
									// React to target on reach
									.Do("ReactToTarget", (t) => ActOnTarget())
								.End()
								.Do("MoveToTarget", (t) => MoveToTarget())
							.End()
						.End()
					.End()
				.End()
			.Build();
		}
		#endregion

		#region Core
		// Can't be lured if attacking or searching
		private bool CanBeLured()
		{
			if (owner.HasComponent(AIComponentFlags.Targeting))
			{
				if (owner.Sense.CanSmellDuringCombat == false && owner.Targeting.HasTarget)
				{
					return false;
				}
				// A creature that can smell in combat still ignores bait if it is fighting
				// something other than the player.
				if (owner.Sense.CanSmellDuringCombat && owner.Targeting.HasNonPlayerTarget)
				{
					return false;
				}
			}
			if (owner.HasComponent(AIComponentFlags.Sense) && owner.Sense.HasSensedCombat)
			{
				return false;
			}
			if (owner.Think.IsSearching)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Check whether to react or stop lure
		/// </summary>
		private bool ShouldReactToTarget()
		{
			// While satiated, no new bait is taken. The cooldown is counted down in ShouldWait.
			if (cooldownTimer > 0.0f)
			{
				return false;
			}
			// Target has been determined
			if (hasTarget)
			{
				// Is still valid target
				if (IsTargetValid(target))
				{
					return true;
				}
				// Not currently valid
				// Stop what you are doing
				if (inAction && owner.HasComponent(AIComponentFlags.Combat))
				{
					owner.Combat.SetLooping(false);
					inAction = false;
					delayTimer = config.ExitTime;
					StopEatingAnimation();
				}
				// Stop detecting this target
				ClearTarget(true);
				// Target no longer valid, try to find new one
				if (TryFindTarget(out target))
				{
					UpdateTargetPosition();
					float distance = Vector3.SqrMagnitude(targetPosition - owner.Position);
					// A replacement bait close by skips the turn-and-enter reaction and, if within
					// act range, goes straight to acting. The 1s delay gives time for the
					// transition.
					hasReactedToTarget = distance < config.NewContactDistanceSq;
					hasReachedTarget = distance < config.ActRangeSq;
					delayTimer = 1.0f;
					isExiting = false;
					return true;
				}
				// End lure progress if no new viable target
				if (isExiting == false)
				{
					exitTimer = config.ExitTime;
					isExiting = true;
				}
				return true;
			}
			// Check for new targets
			if (TryFindTarget(out target))
			{
				hasTarget = true;
				hasReactedToTarget = false;
				hasReachedTarget = false;
				isExiting = false; // Cancel out of exit if new target
				// A random 0–1s start delay keeps several creatures from reacting on the same
				// frame.
				delayTimer = MathHelper.RandomFloat(0.0f, 1.0f);
				return true;
			}
			hasTarget = false;
			return false;
		}

		// Get closest target
		private bool TryGetClosestTarget(out GameObject closestTarget)
		{
			closestTarget = null;
			bool found = false;
			if (targets.Count > 0)
			{
				// With several candidates the closest is taken by squared distance. Validity was
				// already checked in RefreshTargets, so only the single-entry case rechecks it.
				if (targets.Count > 1)
				{
					float closestDistance = 0.0f;
					float distance = 0.0f;
					Vector3 origin = owner.Position;
					foreach (var target in targets)
					{
						distance = Vector3.SqrMagnitude(target.transform.position - origin);
						if (found == false || distance < closestDistance)
						{
							closestDistance = distance;
							closestTarget = target;
							found = true;
						}
					}
				}
				else if (IsTargetValid(targets[0]))
				{
					closestTarget = targets[0];
					found = true;
				}
			}
			return found;
		}

		/// <summary>
		/// Refresh potential targets
		/// </summary>
		private int RefreshTargets()
		{
			if (owner.HasComponent(AIComponentFlags.Sense)
				&& owner.Sense.IgnoreLures == false)
			{
				targets.Clear();
				var flags = AIDetectSortFlags.Reactors;
				// -1 appears to pass no range limit. The list is refilled in place, so the target
				// list is rebuilt on every call.
				int count = owner.Sense.GetDetected(flags, -1.0f, ref targets);
				if (count > 0)
				{
					// Iterates backwards so RemoveAt does not skip the next element.
					for (int i = targets.Count - 1; i >= 0; i--)
					{
						if (IsTargetValid(targets[i]) == false
							|| WithinPathLength(targets[i]) == false)
						{
							targets.RemoveAt(i);
						}
					}
					// Count is re-read after filtering, because the value GetDetected returns
					// includes removed entries.
					count = targets.Count;
				}
				return count; 
			}
			return 0;
		}

		// Check if target is within path length
		private bool WithinPathLength(GameObject target)
		{
			Vector3 targetPosition = target.transform.position;
			// Get direct path length
			bool valid = owner.Mobility.TryCreatePath(targetPosition, out directPath);
			float pathLength = config.PathLengthMax;
			float pathLengthSq = config.PathLengthMaxSq;
			float distance;
			Vector3 lineSource;
			// Partial path
			if (valid)
			{
				// Check if path has met target
				if (directPath.IsComplete)
				{
					// A complete path is judged only by its walked length against PathLengthMax;
					// the linecast is not used.
					return directPath.length <= pathLength;
				}
				distance = Vector3.SqrMagnitude(directPath.EndPoint - targetPosition);
				lineSource = directPath.EndPoint;
			}
			// No nav mesh path, use direct distance
			else
			{
				distance = Vector3.SqrMagnitude(owner.Position - targetPosition);
				lineSource = owner.Position;
			}
			// Check if within distance
			if (distance > config.PartialPathRangeSq)
			{
				return UnityEngine.Physics.Linecast(lineSource, targetPosition, (int)config.PartialPathBlockLayer) == false;
			}
			return true;
		}

		// Check if target is valid
		private bool IsTargetValid(GameObject target)
		{
			if (target)
			{
				// Must be active
				if (target.gameObject.activeSelf == false)
				{
					return false;
				}
				// Must not be dead if entity
				if (target.TryGetComponent<EntityHealth>(out var health) && health.IsDead)
				{
					return false;
				}
				// Get lure target component
				if (target.TryGetComponent<AIReactionTarget>(out var reactTarget))
				{
					// Must not be on cooldown
					if (reactTarget.OnCooldown)
					{
						return false;
					}
					// Must not have failed investigation
					if (reactTarget.HasFailedToInvestigate(owner))
					{
						return false;
					}
					// Verify reaction can occur
					if (reactTarget.TryGetReaction(owner, out _, out var reaction))
					{
						// Check whether max actor count is met
						if (reactTarget.HasMaxActorCount(reaction.ActorCountMax) && reactTarget.HasActor(owner) == false)
						{
							return false;
						}
					}
					else
					{
						return false;
					}
				}
				// Valid target
				return true; 
			}
			return false;
		}

		/// <summary>
		/// Try to retrieve closest lure
		/// </summary>
		private bool TryFindTarget(out GameObject target)
		{
			if (RefreshTargets() > 0 && TryGetClosestTarget(out GameObject looValue))
			{
				target = looValue;
				SetTarget(target);
				return true;
			}
			target = null;
			return false;
		}

		/// <summary>
		/// Acquire Target
		/// </summary>
		private void SetTarget(GameObject target)
		{
			this.target = target;
			isEntity = target.TryFindEntity(out targetEntity);
			// reactTarget is not cleared when the new target lacks the component, so the previous
			// one can remain assigned.
			if (target.TryGetComponent<AIReactionTarget>(out var reactTarget))
			{
				this.reactTarget = reactTarget;
			}
			hasTarget = true;
		}

		/// <summary>
		/// Retrieve the target's position
		/// </summary>
		private Vector3 GetTargetPosition()
		{
			Vector3 target;
			if (isEntity)
			{
				if (targetEntity.HasModel)
				{
					// For an entity with a model, the bounds centre is used instead of the pivot,
					// so facing and distance aim at the body.
					target = targetEntity.Model.GetBoundsCenter();
				}
				else
				{
					target = targetEntity.Position;
				}
			}
			else
			{
				target = this.target.transform.position;
			}
			return target;
		}

		/// <summary>
		/// Update target focus position
		/// </summary>
		private TaskTreeStatus UpdateTargetPosition()
		{
			if (hasTarget)
			{
				targetPosition = GetTargetPosition();
				foundPath = owner.Mobility.TryCreatePath(targetPosition, out this.targetPath);
			}
			return TaskTreeStatus.Success;
		}

		/// <summary>
		/// Perform waiting until can act
		/// </summary>
		private bool ShouldWait()
		{
			bool result = false;
			// Exiting takes over the whole tick: nothing else updates until Complete is called
			// when the timer ends.
			if (isExiting)
			{
				exitTimer -= deltaTime;
				if (exitTimer <= 0.0f)
				{
					Complete();
					isExiting = false;
				}
				return true;
			}
			if (cooldownTimer > 0.0f)
			{
				cooldownTimer -= deltaTime;
			}
			if (delayTimer > 0.0f)
			{
				delayTimer -= deltaTime;
				result = true;
			}
			if (hasTarget)
			{
				if (actionTimer > 0.0f)
				{
					actionTimer -= deltaTime;
					result = true;
				}
				// Wait while reacting
				if (result)
				{
					return true;
				}
			}
			// Without a target, only the start delay blocks; actionTimer is not counted down.
			return result; // Don't wait
		}

		/// <summary>
		/// Turn towards target
		/// </summary>		
		private TaskTreeStatus ReactToTarget()
		{
			if (delayTimer > 0.0f)
			{
				return TaskTreeStatus.Success;
			}
			// Does nothing while a feed attack is in progress, so the turn goal does not override
			// it.
			if (inAction
				&& owner.HasComponent(AIComponentFlags.Combat)
				&& owner.Combat.InAction)
			{
				return TaskTreeStatus.Success;
			}
			if (hasReactedToTarget == false)
			{
				// Clear detection of lure
				if (reactTarget && reactTarget.Instigator)
				{
					owner.Sense.ClearDetection(reactTarget.Instigator);
				}
				// Animate enter
				if (owner.HasModel)
				{
					var animParams = owner.Model.GetAnimationParams();
					animParams.animationId = AIAnimationIDs.Lure_Enter;
					animParams.layerIdFlags = (int)AIAnimationLayerFlags.Action;
					animParams.orderFlags = AnimationOrderFlags.Interrupt;
					animParams.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
					owner.Model.PlayAnimation(animParams);
					owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert, 1.0f);
				}
				// Play react sounds
				if (owner.HasComponent(AIComponentFlags.Sound))
				{
					int soundActions = config.SoundChannelActionCount;
					if (soundActions > 0)
					{
						for (int i = 0; i < soundActions; i++)
						{
							owner.Sounds.PlayChannelAction(config.GetSoundChannelAction(i), config.EnterTime, reactTarget ? reactTarget.Instigator : null);
						}
					}
				}
				// Do the turn
				moveGoal.target = targetPosition;
				moveGoal.speed = AIMoveSpeedType.Stopped;
				moveGoal.face.faceType = AIFaceType.MoveDirection;
				moveGoal.face.faceSpeedMod = 1.0f;
				moveGoal.path.Clear();
				// Stopped speed with move-direction facing turns the creature in place toward the
				// target before it walks.
				owner.Mobility.SetMoveGoal(moveGoal);
				// Time before moving
				delayTimer = config.EnterTime;
				// Only do this once
				hasReactedToTarget = true;
			}
			return TaskTreeStatus.Success;
		}

		/// <summary>
		/// Perform target reach check and set rotation to lure
		/// </summary>
		private bool HasReachedTarget()
		{
			if (delayTimer > 0.0f)
			{
				return false;
			}
			// Get distance squared
			float distance = Vector3.SqrMagnitude(targetPosition - owner.Position);
			// Check whether we have reached target
			if (hasReachedTarget == false && distance <= config.ActRangeSq)
			{
				// Wait a bit before reacting
				if ((int)owner.Mobility.MoveSpeed > (int)AIMoveSpeedType.Stopped)
				{
					delayTimer = config.ActionDelayTime;
				}
				// Stop move goal
				moveGoal.target = owner.Position;
				moveGoal.speed = AIMoveSpeedType.Stopped;
				moveGoal.face.faceType = AIFaceType.SetPosition;
				moveGoal.face.target = targetPosition;
				moveGoal.path = targetPath;
				hasReachedTarget = true;
				// Apply goal
				owner.Mobility.SetMoveGoal(moveGoal);
			}
			// Fix instant cancel on a threshold transition bug
			else if (hasReachedTarget && distance >= config.ActRangeSq + 1.0f)
			{
				hasReachedTarget = false;
			}
			return hasReachedTarget;
		}

		/// <summary>
		/// Move towards the target
		/// </summary>
		private TaskTreeStatus MoveToTarget()
		{
			if (delayTimer > 0.0f)
			{
				return TaskTreeStatus.Success;
			}
			bool applyGoal = true;
			// Check whether is current goal
			bool isCurrentGoal = owner.Mobility.IsCurrentGoal(targetPosition);
			// Directly pathfind to position
			bool pathComplete = owner.Mobility.TryCreatePath(targetPosition, out var directPath);
			moveGoal.speed = AIMoveSpeedType.Slow;
			moveGoal.speedMod = 1.0f;
			moveGoal.accelerationMod = 1.0f;
			moveGoal.face.faceType = AIFaceType.MoveDirection;
			moveGoal.face.faceSpeedMod = 1.0f;
			moveGoal.target = targetPosition;
			// Cancel other actions
			if (inAction)
			{
				hasAttacked = false;
				CancelAction();
			}
			// Check path
			if (pathComplete)
			{
				moveGoal.path = directPath;
				// A partial path shorter than StoppingDistance means the bait is close but cut
				// off: the creature is near yet cannot reach it.
				bool pathLengthValid = directPath.length < config.StoppingDistance;
				// If the path doesn't hit the goal and the target is within distance
				if (directPath.IsPartial && pathLengthValid)
				{
					if (isOutOfReach == false)
					{
						// The timer restarts only on entering out-of-reach, not on every tick
						// spent there.
						outOfReachTimer = 0.0f;
					}
					isOutOfReach = true;
				}
				// Has direct path to goal
				else if (directPath.IsComplete)
				{
					isOutOfReach = false;
					// Act out of reach once path is valid again
					if (inOutOfReachAction && owner.Combat.InAction == false)
					{
						inOutOfReachAction = false;
						delayTimer = 1.0f;
						moveGoal.speed = AIMoveSpeedType.Stopped;
						moveGoal.face.faceType = AIFaceType.SetPosition;
						moveGoal.face.target = targetPosition;
					}
				}
			}
			// No valid path
			else
			{
				moveGoal.path.Clear();
				if (isCurrentGoal && owner.Mobility.RemainingPathDistance < config.StoppingDistance)
				{
					if (isOutOfReach == false)
					{
						outOfReachTimer = 0.0f;
					}
					isOutOfReach = true;
				}
			}
			// Perform out of reach action
			if (isOutOfReach)
			{
				// Stop movement
				moveGoal.speed = AIMoveSpeedType.Stopped;
				moveGoal.face.faceType = AIFaceType.SetPosition;
				moveGoal.face.target = targetPosition;
				// Start timer
				outOfReachTimer += deltaTime;
				// Do out of reach animation
				if (config.OutOfReachSequence && inOutOfReachAction == false)
				{
					owner.Combat.StartAttack(target, targetPosition, config.OutOfReachSequence, true);
					if (reactTarget)
					{
						reactTarget.AddActor(owner);
					}
					inOutOfReachAction = true;
				}
				// End out of reach on timer
				if (config.OutOfReachDuration > 0.0f && outOfReachTimer >= config.OutOfReachDuration)
				{
					ClearTarget(true);
				}
				// Outbid for target if there are other targets
				if (inOutOfReachAction && RefreshTargets() > 1)
				{
					owner.Combat.Interrupt();
					inOutOfReachAction = false;
					ClearTarget(true);
					delayTimer = config.ExitTime;
				}
			}
			// Reset out of reach cancel
			else if (inOutOfReachAction)
			{
				owner.Combat.SetLooping(false);
				// The goal is held back for this tick so the looping out-of-reach attack can
				// finish before movement resumes.
				applyGoal = false;
			}
			if (applyGoal)
			{
				owner.Mobility.SetMoveGoal(moveGoal);
			}
			return TaskTreeStatus.Success;
		}

		/// <summary>
		/// Perform target action
		/// </summary>		
		private TaskTreeStatus ActOnTarget()
		{
			if (delayTimer > 0.0f)
			{
				return TaskTreeStatus.Success;
			}
			if (owner.HasComponent(AIComponentFlags.Combat)
				&& inAction == false
				&& owner.Combat.InAction == false)
			{
				// Play enter animation if being acted on for the first time
				if (hasAttacked == false && owner.Model)
				{
					var animParams = owner.Model.GetAnimationParams();
					animParams.animationId = AIAnimationIDs.Eat_Enter;
					animParams.layerIdFlags = (int)AIAnimationLayerFlags.Action;
					animParams.wrapMode = AnimationWrapFlags.Wait;
					animParams.orderFlags = AnimationOrderFlags.Interrupt;
					animParams.blendFlags = AnimationBlendFlags.BlendIn;
					owner.Model.PlayAnimation(animParams);
					animParams.Clear();
				}
				owner.Combat.StartAttack(target, targetPosition, config.ActionSequence, true);
				inAction = true;
				hasAttacked = true;
				if (reactTarget)
				{
					reactTarget.AddActor(owner);
				}
			}
			return TaskTreeStatus.Success;
		}
		
		// Stop playing eat animation
		private void StopEatingAnimation()
		{
			// Animate exit
			if (owner.Model.HasAnimation(AIAnimationIDs.Eat_Exit))
			{
				var animParams = owner.Model.GetAnimationParams();
				animParams.animationId = AIAnimationIDs.Eat_Exit;
				animParams.layerIdFlags = (int)AIAnimationLayerFlags.Action;
				animParams.orderFlags = AnimationOrderFlags.Interrupt;
				animParams.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
				owner.Model.PlayAnimation(animParams);
				animParams.Clear();
			}
			// Stop the animation
			else
			{
				owner.Model.StopAnimation(AnimationNodeTypes.Queue, false);
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Cancels current action
		/// </summary>
		public void CancelAction()
		{
			if (owner.HasComponent(AIComponentFlags.Combat) && inAction)
			{
				owner.Combat.Interrupt();
				StopEatingAnimation();
				inAction = false;
			}
		}

		/// <summary>
		/// End task
		/// </summary>
		public override void Complete()
		{
			isEntity = false;
			if (inAction)
			{
				owner.Combat.Interrupt();
			}
			if (target && reactTarget)
			{
				reactTarget.SetReactive(false);
			}
			if (owner.HasModel)
			{
				owner.Model.ResetMotionLayerPosition();
				owner.Model.ResetGripLayerPosition();
			}
			// The satiation cooldown is set before base.Complete and survives the resets below, so
			// it still applies on the next lure.
			if (hasAttacked && config.CanBeSatiated)
			{
				cooldownTimer = config.SatiationCooldown;
			}
			base.Complete();
			target = null;
			hasTarget = false;
			inAction = false;
			hasReachedTarget = false;
			isOutOfReach = false;
			outOfReachTimer = 0.0f;
			inOutOfReachAction = false;
			hasAttacked = false;
		}
		#endregion

		#region Implement ITask
		/// <summary>
		/// Releases the current bait. failed marks this creature as a failed investigator, so
		/// IsTargetValid rejects that bait afterwards.
		/// </summary>
		public void ClearTarget(bool failed)
		{
			if (hasTarget)
			{
				// Remove investigator
				if (reactTarget)
				{
					reactTarget.RemoveInvestigator(owner);
					// Engage cooldown
					if (reactTarget.HasActor(owner))
					{
						reactTarget.RemoveActor(owner);
						reactTarget.AddCooldown(config.TargetCooldown);
					}
					// Disqualify from lure
					if (failed)
					{
						reactTarget.AddFailedInvestigator(owner);
					}
				}
				// End detection of target
				if (target && owner.HasComponent(AIComponentFlags.Sense))
				{
					owner.Sense.ClearDetection(target);
				}
				// Engage cooldown when lure chaining is not allowed
				if (this.hasAttacked && !config.AllowLureChaining && config.CanBeSatiated)
				{
					cooldownTimer = config.SatiationCooldown;
				}
				hasTarget = false;
				// Dropped from candidates immediately, so the retry in ShouldReactToTarget does
				// not reselect it before the sense list refreshes.
				targets.Remove(target);
				target = null;
				hasReactedToTarget = false;
				hasReachedTarget = false;
				inAction = false;
				isOutOfReach = false;
				outOfReachTimer = 0.0f;
				inOutOfReachAction = false;
				hasAttacked = false;
			}
		}

		/// <summary>
		/// Cancels movement
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			hasTarget = false;
			target = null;
			hasReactedToTarget = false;
			hasReachedTarget = false;
			delayTimer = 0.0f;
			cooldownTimer = 0.0f;
			inAction = false;
			isOutOfReach = false;
			inOutOfReachAction = false;
			outOfReachTimer = 0.0f;
			hasAttacked = false;
			if (owner.Model)
			{
				owner.Model.SetAnimationLoadMode(false);
			}
		}
		#endregion
	}
}
