using System;
using UnityEngine;

using Elnevel.Entity;
using Elnevel.Entity.AI;

namespace Elnevel.AI.Tasks
{
	/// <summary>
	/// Behaviour task that walks the creature to a target goal or waypoint, then stops, applies the
	/// requested facing and optionally leashes to that spot.
	/// </summary>
	[Serializable]
	public class AIMoveTask : AITask
	{
		private struct StateData
		{
			public bool hasTargetGoal;
			public bool applyLeash;
			public AIMoveGoal targetGoal;
		}

		#region Variables
		// Apply facing
		[NonSerialized] private bool applyFacing = false;

		// Apply leash
		[NonSerialized] private bool applyLeash = false;

		// Has move to position instruction
		[NonSerialized] private bool hasGoal = false;

		// Has target position instruction
		[NonSerialized] private bool hasTargetGoal = false;

		// Has valid path to goal
		[NonSerialized] private bool hasPath = false;

		// Position offset
		[NonSerialized] private Vector3 positionOffset = new Vector3();

		// Current Request
		[NonSerialized] private AIMoveGoal currentGoal = new AIMoveGoal();

		// Last Target
		[NonSerialized] private AIMoveGoal targetGoal = new AIMoveGoal();

		// Face goal
		[NonSerialized] private AIFaceGoal faceGoal = new AIFaceGoal();
		#endregion

		#region Constructor
		public AIMoveTask(AIMoveConfig config, AIEntity ai)
			: base(config, ai)
		{
			applyLeash = config.ApplyLeash;
		}
		#endregion

		#region Properties
		public bool HasGoal => hasGoal;
		public AIMoveGoal Goal => currentGoal;
		public AIMoveGoal TargetGoal => targetGoal;
		
		private AIMoveConfig config => GetConfiguration<AIMoveConfig>();

		/// <summary>
		/// Only applyLeash and targetGoal are saved. On load the current goal is rebuilt from
		/// targetGoal.
		/// </summary>
		public override bool ShouldSave => hasGoal || hasTargetGoal;
		#endregion

		#region Save / Load
		public override object SaveData()
		{
			StateData data = new StateData();
			data.hasTargetGoal = hasTargetGoal;
			data.applyLeash = applyLeash;
			data.targetGoal = targetGoal;
			return data;
		}

		public override void LoadData(object dataIn)
		{
			StateData data = (StateData)dataIn;
			hasTargetGoal = data.hasTargetGoal;
			targetGoal = data.targetGoal;
			applyLeash = data.applyLeash;
			// Restore goal
			hasGoal = false;
			hasCompleted = false;
		}
		#endregion

		#region Tree
		/// <summary>
		/// Tree: Perform move to position
		/// </summary>		
		public override ITaskTreeNode BuildTree()
		{
			TaskTreeBuilder builder = new TaskTreeBuilder();
			return builder
				.Sequence("MoveToGoal") // Perform goal traversal
					// Check whether should move towards goal
					.Condition("ShouldFocusGoal", (t) => ShouldFocusGoal())
					// Bias movement towards goal until reached
					.Selector("CheckGoal")
						// Apply target goal
						.Condition("HasGoal", (t) => HasGoalSet(targetGoal))
						.Do("ApplyGoal", (t) => ApplyGoal(targetGoal, false))
					.End()
					// Wait for goal to complete
					.Sequence("WaitUntilGoal")
						// Check if reached goal
						.Do("AtGoal", (t) => HasReachedGoal())
						// Stop movement
						.Do("StopAtGoal", (t) => StopAtGoal())
					.End()
				.End() // Move to goal
			.Build();
		}
		#endregion

		#region Core
		private bool ShouldFocusGoal()
		{
			if (hasTargetGoal)
			{
				if (owner.HasComponent(AIComponentFlags.Mobility))
				{
					// Skipped while the creature is off the mesh, blocked or traversing a link, so
					// the goal is not reapplied mid-traversal.
					if (owner.Mobility.IsOnPathableArea == false)
					{
						return false;
					}
					if (owner.Mobility.HasObstacle)
					{
						return false;
					}
					if (owner.Mobility.IsOnNavMeshLink)
					{
						return false;
					}
				}
				if (owner.HasComponent(AIComponentFlags.Combat) && owner.Combat.InAction)
				{
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Check if the goal has been already applied
		/// </summary>		
		private bool HasGoalSet(AIMoveGoal goal)
		{
			if (hasGoal)
			{
				// currentGoal is refreshed from Mobility, so a goal replaced elsewhere reads as
				// not set and is applied again.
				currentGoal = owner.Mobility.MoveGoal;
				return currentGoal.target == goal.target;
			}
			return false;
		}

		/// <summary>
		/// Perform goal completion check
		/// </summary>		
		private TaskTreeStatus HasReachedGoal()
		{
			Vector3 goal = currentGoal.target;
			bool onPathableArea = owner.Mobility.IsOnPathableArea;
			bool isCurrentGoal = owner.Mobility.IsCurrentGoal(goal);
			// Use move component on path to goal
			if (onPathableArea && isCurrentGoal)
			{
				// Check if goal has been reached
				if (owner.Mobility.HasReachedGoal)
				{
					return TaskTreeStatus.Success;
				}
			}
			// Use error check otherwise
			else if (hasGoal)
			{
				// Get distance
				float distance = Vector3.SqrMagnitude(goal - owner.Position);
				float stopDistance = owner.Mobility.StoppingDistanceSq;
				if (hasPath)
				{
					if (currentGoal.path.length <= owner.Mobility.StoppingDistance)
					{
						return TaskTreeStatus.Success;
					}
				}
				else if (distance <= stopDistance)
				{
					return TaskTreeStatus.Success;
				}
			}
			return TaskTreeStatus.Running;
		}

		/// <summary>
		/// Attempt to apply the goal
		/// </summary>		
		private TaskTreeStatus ApplyGoal(AIMoveGoal goal, bool instant)
		{
			// Check distance to goal
			float distanceSq = Vector3.SqrMagnitude(goal.target - owner.Position);
			// The +0.1 margin treats goals just outside the stop radius as already reached, so the
			// creature does not take a tiny step.
			if (goal.speed == AIMoveSpeedType.Stopped || distanceSq < config.StopDistanceSq + 0.1f)
			{
				// Set to stopped and apply movement entity
				goal.speed = AIMoveSpeedType.Stopped;
				faceGoal = goal.face;
			}
			else
			{
				// Set to Movement mode and apply facing
				faceGoal.Clear();
				faceGoal.faceType = AIFaceType.MoveDirection;
				// Unreachable in this branch, because a Stopped speed is already handled above.
				if (goal.speed == AIMoveSpeedType.Stopped)
				{
					goal.speed = AIMoveSpeedType.Normal;
				}
			}
			// Setup Move Goal
			currentGoal.Clear();
			currentGoal.target = goal.target;
			currentGoal.speed = goal.speed;
			currentGoal.face = faceGoal;
			// Check whether a path can be created
			hasPath = owner.Mobility.TryCreatePath(goal.target, out this.currentGoal.path);
			// Set move AI to goal
			owner.Mobility.SetMoveGoal(this.currentGoal, instant);
			hasGoal = true;
			return TaskTreeStatus.Success;
		}

		/// <summary>
		/// Stop at goal
		/// </summary>		
		private TaskTreeStatus StopAtGoal()
		{
			faceGoal.Clear();
			if (config.ApplyFacing || applyFacing)
			{
				faceGoal = targetGoal.face;
			}
			else
			{
				faceGoal.faceType = AIFaceType.MoveDirection;							
			}
			// Stop movement
			currentGoal.Clear();
			currentGoal.target = targetGoal.target;
			currentGoal.face = faceGoal;
			owner.Mobility.SetMoveGoal(currentGoal);
			if (applyLeash)
			{
				owner.Mobility.SetLeashGoal(currentGoal);
			}
			hasGoal = false;
			hasTargetGoal = false;
			// Completion clears both goal flags, so ShouldFocusGoal returns false until a new goal
			// is set.
			hasCompleted = true;
			OnCompleteEvent();
			return TaskTreeStatus.Success;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Set move to goal
		/// </summary>		
		public void SetTargetGoal(AIMoveGoal goal)
		{
			// The start event fires only when going from idle to having a goal; retargeting
			// mid-move does not fire it again.
			if (hasTargetGoal == false)
			{
				OnStartEvent();
			}
			// Reset movement if changing
			this.targetGoal = goal;
			hasGoal = false;
			hasTargetGoal = true;
		}

		/// <summary>
		/// Set waypoint to goal
		/// </summary>		
		public void SetWaypoint(AIWaypoint waypoint, Vector3 positionOffset)
		{
			applyFacing = waypoint.SetFacing;
			currentGoal.Clear();
			currentGoal.target = waypoint.GetPosition(positionOffset);
			currentGoal.speed = config.Speed;
			faceGoal.Clear();
			faceGoal.faceType = AIFaceType.SetDirection;
			faceGoal.target = waypoint.Forward;
			currentGoal.face = faceGoal;
			// currentGoal is passed by value into targetGoal, and hasGoal is set to false, so the
			// tree then applies this waypoint as a fresh goal.
			SetTargetGoal(currentGoal);
		}

		/// <summary>
		/// Set whether to apply leash
		/// </summary>
		public void SetApplyLeash(bool applyLeash)
		{
			this.applyLeash = applyLeash;
		}
		#endregion

		#region Implement ITask
		/// <summary>
		/// Cancels movement
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			hasGoal = false;
			hasTargetGoal = false;
			hasPath = false;
			applyFacing = false;
			applyLeash = false;
			currentGoal.Clear();
			targetGoal.Clear();
			faceGoal.Clear();
		}
		#endregion
	}
}
