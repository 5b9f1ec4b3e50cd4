/*
 * Drives an AI entity along a waypoint path with a behaviour tree. Patrolling only runs while the
 * entity has no target and no active search. A first goal is taken from the path, then each tick
 * steers the Mobility component toward it. On arrival the next waypoint is looked up, and a
 * positive wait time holds the entity at the reached point while IsWaiting counts down; only then
 * does the stored next goal take over. A path must be given through SetPath before any goal can be
 * found, and SaveData/LoadData persist progress, storing the path by its id.
 */
using System;
using UnityEngine;
using Elnevel.Sound;
using Elnevel.Entity.AI;

namespace Elnevel.AI.Tasks
{
	[Serializable]
	/// <summary>
	/// Patrol along a waypoint path
	/// </summary>
	public class AIPatrolTask : AITask
	{
		/// <summary>
		/// Set by OnAlertLevel and OnChangeTarget. It makes HasGoalSet report no goal, so FindGoal
		/// runs again and tries a checkpoint once before falling back to the first goal.
		/// </summary>
		private bool		wasInterrupted;
		private bool		hasGoal;
		private bool		hasNextGoal;
		/// <summary>
		/// True while the entity has drifted from the wait point during a wait. The wait timer does
		/// not count down while this is set.
		/// </summary>
		private bool		returnToWaitPoint;
		private float		waitTimer;
		private Vector3		positionOffset;

		private AIWaypointPath		path;
		private AIMoveSpeedType		targetSpeed;
		private AIWaypointPathInfo	pathInfo;

		private AIWaypointGoal	currentGoal;
		private AIWaypointGoal	nextGoal;
		/// <summary>
		/// Scratch goal that FindGoal and FindNextGoal clear and hand out as their out value.
		/// </summary>
		private AIWaypointGoal	tempGoal;

		private AIMoveGoal	moveGoal;
		private Vector3		goalPosition;

		public AIPatrolTask(AIPatrolConfig config, Entity.AIEntity ai) : base(config, ai)
		{
			moveGoal	= new AIMoveGoal(ai.Position);
			currentGoal	= new AIWaypointGoal(0);
			nextGoal	= new AIWaypointGoal(0);
			tempGoal	= new AIWaypointGoal(0);
		}

		/// <summary>
		/// Reports false once the task has completed, even if hasGoal is still set.
		/// </summary>
		public bool HasGoal		{ get { return ( !hasCompleted && hasGoal ); } }
		public AIWaypointPath			Path		{ get { return path; } }
		public AIWaypointPathInfo		PathInfo	{ get { return pathInfo; } }
		public AIMoveSpeedType	TargetSpeed			{ get { return targetSpeed; } }

		private AIPatrolConfig config { get { return taskConfig as AIPatrolConfig; } }

		public override ITaskTreeNode BuildTree()
		{
			var builder = new TaskTreeBuilder();

			// ShouldPatrol gates the whole tree, and IsWaiting holds off goal updates during a
			// wait. Otherwise an existing goal is kept or FindGoal supplies one; FindGoal writes
			// straight into the currentGoal field before SetGoal applies it, and UpdateMoveGoal
			// then steers toward that goal.
			return
			builder
				.Sequence("SetGoal")
					.Condition("ShouldPatrol",	(t) =>	ShouldPatrol())
					.Repeater("Wait",			(t) =>	!IsWaiting())
						.Sequence("UpdateGoal")
							.Selector("HasGoal")
								.Condition("HasGoal",	(t) =>	HasGoalSet())
								.Sequence("FindGoal")
									.Condition("FindGoal",	(t) =>	FindGoal(out currentGoal))
									.Do			("SetGoal",	(t) =>	SetGoal(currentGoal, true))
								.End()
							.End()
							.Do("HasReachedGoal",	(t) =>	UpdateMoveGoal())
							.Repeater("Completed",	(t) =>	hasCompleted )
						.End()
				.End()
			.Build();
		}

		private bool ShouldPatrol()
		{
			if( owner.HasComponent(AIComponentFlags.Targeting) && owner.Targeting.HasTarget )
				return false;

			if( owner.HasComponent(AIComponentFlags.Think) &&
				owner.Think.TryGetSearchTask(out var search) && search.IsSearching
				)
				return false;

			return true;
		}

		private bool HasGoalSet()
		{
			// A pending wait counts as having a goal even when interrupted, so an alert during a
			// wait does not start a new goal search until the wait ends.
			if( hasNextGoal && waitTimer > 0f )
				return true;

			if( wasInterrupted )
				return false;

			if( hasGoal )
				return true;

			return false;
		}

		private bool IsWaiting()
		{
			if( hasNextGoal && waitTimer > 0f )
			{
				var dirtyGoal = false;
					
				var forward = owner.Mobility.GetFaceDirAngle(currentGoal.forward);
				// The 0.5 is added to the squared distance. With a stopping distance of 1, the
				// threshold is sqrt(1.5), about 1.22 units.
				if( Vector3.SqrMagnitude(goalPosition-owner.Position) > owner.Mobility.StoppingDistanceSq + 0.5f )
				{
					moveGoal.target			= goalPosition;
					moveGoal.speed				= config.MoveConfig.Speed;
					moveGoal.speedMod			= 1f;
					moveGoal.accelerationMod	= 1f;
					moveGoal.face.faceType		= AIFaceType.MoveDirection;
					moveGoal.path.Clear();

					dirtyGoal			= true;	
					returnToWaitPoint	= true; // Might still need to slow down and stop even if stop distance fail
				}
				else if( returnToWaitPoint )
				{
					moveGoal.target				= goalPosition;
					moveGoal.speed				= AIMoveSpeedType.Stopped;
					moveGoal.face.faceType		= currentGoal.setFacing ? AIFaceType.FaceDirection : AIFaceType.MoveDirection;
					moveGoal.face.target		= currentGoal.forward;
					moveGoal.face.faceSpeedMod	= 1f;
					moveGoal.path.Clear();

					dirtyGoal			= true;
					returnToWaitPoint	= false;
				}

				if( dirtyGoal )
					owner.Mobility.SetMoveGoal(moveGoal);

				if( returnToWaitPoint )
					return true;

				waitTimer -= deltaTime;
				
				if( waitTimer <= 0f && hasNextGoal )
				{
					// When the wait expires, the stored next goal is applied at once; SetGoal can
					// itself start a new wait.
					SetGoal(nextGoal, true);
					hasNextGoal = false;
				}

				return waitTimer > 0f;
			}
			
			return false;
		}

		public void SetPath(AIWaypointPath path, AIWaypointPathParams pathParams,
			AIMoveSpeedType targetSpeed, Vector3 positionOffset)
		{
			this.path = path;

			pathInfo = new AIWaypointPathInfo
			{
				order				= pathParams.order,
				index				= pathParams.index,
				lastIndex			= pathParams.index,
				direction			= pathParams.direction,

				min					= pathParams.min,
				max					= pathParams.max,

				remainingIndexes	= new(),
			};

			// Min is clamped to 0, and a max of -1 means the path end. Example: Length 5, min -2,
			// max -1, index 2 gives remainingIndexes {0,1,3,4}.
			if( path.Length > 0 )
			{
				var min = Mathf.Max(0, pathInfo.min);
				var max = pathInfo.max != -1 ? Mathf.Min(pathInfo.max, path.Length - 1) : path.Length - 1;

				for( int i = min; i < max+1; i++ )
				{
					if( i == pathParams.index )
						continue;

					pathInfo.remainingIndexes.Add(i);
				}
			}

			this.targetSpeed		= targetSpeed;
			this.positionOffset		= positionOffset;
		}

		/// <summary>
		/// Restores a saved path info as is; positionOffset keeps its current value.
		/// </summary>
		public void SetPath(AIWaypointPath path, AIWaypointPathInfo pathInfo, AIMoveSpeedType targetSpeed)
		{
			this.path		= path;
			this.pathInfo	= pathInfo;
			this.targetSpeed	= targetSpeed;
		}

		private bool FindGoal(out AIWaypointGoal goal)
		{
			tempGoal.Clear();
			goal = tempGoal;

			if( path == null )
				return false;

			// The checkpoint is tried once per interruption; the flag is cleared even when no
			// checkpoint is found.
			if( wasInterrupted )
			{
				wasInterrupted = false;
				if( path.TryGetGoal(pathInfo, AIWaypointTypes.Checkpoint, positionOffset, ref goal) )
					return true;
			}

			if( path.TryFindFirstGoal(pathInfo, positionOffset, ref goal) )
				return true;

			return false;
		}

		private bool FindNextGoal(out AIWaypointGoal goal)
		{
			tempGoal.Clear();
			goal = tempGoal;

			if( path == null )
				return false;

			if( path.TryFindNextGoal(pathInfo, AIWaypointTypes.All, positionOffset, ref goal) )
			{
				// Advances the path info only when a next goal is found; lastIndex keeps the index
				// just left.
				pathInfo.lastIndex		= pathInfo.index;
				pathInfo.index			= goal.pointIndex;
				pathInfo.direction		= goal.direction;
				pathInfo.remainingIndexes = goal.remainingIndexes;
				return true;
			}

			return false;
		}

		private TaskTreeStatus SetGoal(AIWaypointGoal goal, bool applyGoal)
		{
			currentGoal		= goal;
			// Overwrites the speed passed to SetPath with the configured speed whenever a goal is
			// set.
			targetSpeed		= config.MoveConfig.Speed;
			hasGoal			= true;

			if( applyGoal )
				return UpdateMoveGoal();

			return TaskTreeStatus.Success;
		}

		private TaskTreeStatus UpdateMoveGoal()
		{
			// While off the pathable area but still on an active agent or a nav mesh link, this
			// reports Running and builds no path.
			if( !owner.Mobility.IsOnPathableArea )
				if( owner.Mobility.IsAgentActive || owner.Mobility.IsOnNavMeshLink )
					return TaskTreeStatus.Running;

			var position = currentGoal.position;
			if( owner.Mobility.TryCreatePath(position, out var path) )
			{
				// Arrival is measured against the reachable end of the built path, not the raw
				// waypoint position.
				goalPosition = path.EndPoint;

				if( Vector3.SqrMagnitude(goalPosition-owner.Position) <= owner.Mobility.StoppingDistanceSq + 0.5f )
				{
					// On arrival, a completed next goal or a failed lookup both end the patrol.
					if( FindNextGoal(out nextGoal) )
					{
						if( nextGoal.completed )
						{
							hasCompleted = true;
						}
						else
						{
							waitTimer = currentGoal.waitTime;

							// A positive wait stops and faces the entity, then hands control to
							// IsWaiting through hasNextGoal. A zero wait makes the next goal
							// current immediately, and it is steered to on the next call.
							if( waitTimer > 0f )
							{
								moveGoal.target				= goalPosition;
								moveGoal.speed				= AIMoveSpeedType.Stopped;
								moveGoal.face.faceType		= currentGoal.setFacing ? AIFaceType.FaceDirection : AIFaceType.MoveDirection;
								moveGoal.face.target		= currentGoal.forward;
								moveGoal.path				= path;

								owner.Mobility.SetMoveGoal(moveGoal);
								if( config.MoveConfig.ApplyLeash ) owner.Mobility.SetLeashGoal(moveGoal);

								hasGoal		= false;
								hasNextGoal	= true;
							}
							else
							{
								currentGoal		= nextGoal;
								targetSpeed		= config.MoveConfig.Speed;
								hasGoal			= true;
							}
						}
					}
					else
					{
						hasCompleted = true;
					}
				}
				else
				{
					moveGoal.target				= goalPosition;
					moveGoal.speed				= targetSpeed;
					moveGoal.speedMod			= 1f;
					moveGoal.accelerationMod	= 1f;
					moveGoal.face.faceType		= AIFaceType.MoveDirection;
					moveGoal.face.faceSpeedMod	= 1f;
					moveGoal.path				= path;

					owner.Mobility.SetMoveGoal(moveGoal);
					if( config.MoveConfig.ApplyLeash ) owner.Mobility.SetLeashGoal(moveGoal);
				}
			}

			// Stops the entity where it stands and raises the completion event.
			if( hasCompleted )
			{
				moveGoal.target				= owner.Position;
				moveGoal.speed				= AIMoveSpeedType.Stopped;
				moveGoal.face.faceType		= AIFaceType.MoveDirection;
				moveGoal.path.Clear();

				owner.Mobility.SetMoveGoal(moveGoal);

				OnCompleteEvent();

				return TaskTreeStatus.Success;
			}

			return TaskTreeStatus.Running;
		}

		/// <summary>
		/// Clears only the goal and completion flags; wait state, interruption and path are left
		/// unchanged.
		/// </summary>
		public override void Reset()
		{
			hasGoal			= false;
			hasCompleted	= false;
		}

		public override void OnAlertLevel(AIAlertLevel alertLevel)
		{
			if( alertLevel != AIAlertLevel.None )
				wasInterrupted = true;
		}

		public override void OnChangeTarget(GameObject target)
		{
			if( target )
				wasInterrupted = true;
		}

		/// <summary>
		/// targetSpeed is stored as an int and cast back on load.
		/// </summary>
		private struct StateData
		{
			public string				pathId;
			public bool					hasGoal;
			public bool					returnWaitPoint;
			public bool					hasNextGoal;
			public int					targetSpeed;
			public float				waitTimer;
			public Vector3				positionOffset;

			public AIWaypointGoal		currentGoal;
			public AIWaypointGoal		nextGoal;
			public AIWaypointPathInfo	pathInfo;
			public Vector3				goalPosition;
		}

		/// <summary>
		/// Reads path.PathID, so this needs a path; ShouldSave only allows saving when one is set.
		/// </summary>
		public override object SaveData()
		{
			return new StateData
			{
				pathId			= path.PathID,
				hasGoal			= hasGoal,
				returnWaitPoint	= returnToWaitPoint,
				hasNextGoal		= hasNextGoal,
				targetSpeed		= (int)targetSpeed,
				waitTimer		= waitTimer,
				positionOffset	= positionOffset,

				currentGoal		= currentGoal,
				nextGoal		= nextGoal,
				pathInfo		= pathInfo,
				goalPosition	= goalPosition,
			};
		}

		public override void LoadData(object dataIn)
		{
			var data = (StateData)dataIn;

			hasGoal				= data.hasGoal;
			returnToWaitPoint	= data.returnWaitPoint;
			hasNextGoal			= data.hasNextGoal;
			targetSpeed			= (AIMoveSpeedType)data.targetSpeed;
			waitTimer			= data.waitTimer;
			positionOffset		= data.positionOffset;
			GameManager.AIManager.TryGetWaypointPath(data.pathId, out path);
			pathInfo			= data.pathInfo;

			currentGoal			= data.currentGoal;
			nextGoal			= data.nextGoal;
			goalPosition		= data.goalPosition;

			// The saved state carries no nav path, so the one from before loading is dropped.
			moveGoal.path.Clear();

			// The goal is re-applied with applyGoal false, so no move goal is sent until
			// UpdateMoveGoal next runs. A restored wait leaves currentGoal equal to the next goal.
			if( hasGoal )
			{
				SetGoal(currentGoal, false);
			}
			else if( hasNextGoal )
			{
				SetGoal(nextGoal, false);
			}
		}

		public override bool ShouldSave	{ get { return path != null && !hasCompleted; } }
	}
}
