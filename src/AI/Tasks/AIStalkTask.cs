/*
 * Moves an AI toward the last seen position of a detected player while it has no combat target.
 * The task tree checks ShouldStalk as a gate, then runs UpdateStalk on each tick. The first
 * UpdateStalk only initializes: it cancels any search, sets the alert animation layers and marks
 * the AI as stalking. Later ticks re-plan movement through TryUpdateGoal. One moveGoal object is
 * reused across ticks and handed to Mobility. outOfReachTimer counts time spent without a usable
 * path, and after five seconds the detection is cleared and the stalk is cancelled.
 */
using Elnevel.Entity;
using UnityEngine;
using static Elnevel.Entity.AI.AIComponentFlags;
using static GameObjectExtensions;

namespace Elnevel.AI.Tasks {
	public class AIStalkTask : AITask {
		/// <summary>
		/// Limit in seconds for outOfReachTimer, which adds Time.deltaTime on each tick that lacks
		/// a usable path.
		/// </summary>
		private const float outOfReachTime = 5f;
		private float outOfReachTimer;
		private bool isStalking;
		private Vector3 goalPos;
		/// <summary>
		/// Reused on every tick, so any field a branch doesn't set keeps its value from an earlier
		/// tick when passed to SetMoveGoal.
		/// </summary>
		private AIMoveGoal moveGoal;
		private AIPathInfo movePath;
		private GameObject target;

		public AIStalkTask(AITaskConfig config, AIEntity ai) : base(config, ai) {
			moveGoal = new AIMoveGoal(ai.Position);
			movePath = new AIPathInfo();
		}

		public bool IsStalking => isStalking;
		private AIStalkConfig config => GetConfiguration<AIStalkConfig>();

		public override ITaskTreeNode BuildTree() {
			TaskTreeBuilder builder = new TaskTreeBuilder();
			return builder.Sequence("StalkTree")
				.Condition("ShouldStalk", t => ShouldStalk())
				.Do("Update", t => UpdateStalk())
				.End()
				.Build();
		}

		public override void Reset() {
			base.Reset();
			moveGoal.path.Clear();
			// With isStalking false, the next ShouldStalk searches for a target again and the next
			// UpdateStalk re-runs InitializeStalk.
			isStalking = false;
			outOfReachTimer = 0;
		}

		/// <summary>
		/// Restores the default animation layers, then resets the task state, and reports Success
		/// either way.
		/// </summary>
		public TaskTreeStatus CancelStalk() {
			if (owner.HasModel) {
				owner.Model.ResetMotionLayerPosition();
				owner.Model.ResetGripLayerPosition();
			}

			Reset();
			return TaskTreeStatus.Success;
		}

		/// <summary>
		/// A looser check than TryFindStalkTarget: it only needs the most detected enemy above None
		/// and doesn't require a player or line of sight. Components the owner lacks are skipped,
		/// not treated as failure.
		/// </summary>
		public bool CanStalk() {
			if (owner.HasComponent(Targeting) && owner.Targeting.HasTarget)
				return false;

			if (owner.HasComponent(Mobility))
				if (owner.Mobility.IsOnNavMeshLink || owner.Mobility.InMoveAction)
					return false;

			if (owner.HasComponent(Sense)) {
				AIDetectInfo detection = owner.Sense.GetMostDetected(AIDetectSortFlags.Enemy, 10);
				if (detection == null || detection.level <= AIDetectLevel.None)
					return false;
			}

			return true;
		}

		private bool ShouldStalk() {
			// Once stalking, this keeps returning true until exit, and returns false on the
			// frame the stalk is exited.
			if (isStalking && target) {
				if (ShouldExitStalk()) {
					isStalking = false;
					target = null;
					return false;
				}

				return true;
			}

			// Writes straight into the target field, which becomes null when no target qualifies.
			return TryFindStalkTarget(out target);
		}

		private bool TryFindStalkTarget(out GameObject target) {
			if (owner.HasComponent(Sense)) {
				AIDetectInfo detection = owner.Sense.GetMostDetected(AIDetectSortFlags.Enemy, 10);
				if (detection != null && detection.target.IsPlayer() && HasMinimumDetectLevel(detection)) {
					target = detection.target;
					return true;
				}
			}

			target = null;
			return false;
		}

		private bool ShouldExitStalk() {
			if (owner.HasComponent(Targeting) && owner.Targeting.HasTarget)
				return true;
			return false;
		}

		/// <summary>
		/// Requires line of sight and no combat sensed or attack taken, and then a sight level
		/// above None.
		/// </summary>
		private bool HasMinimumDetectLevel(AIDetectInfo detection) {
			if (!detection.LOS)
				return false;

			if (owner.Sense.HasSensedCombat || owner.Sense.WasAttacked)
				return false;

			return detection.sightLevel > AIDetectLevel.None;
		}

		private TaskTreeStatus InitializeStalk() {
			if (owner.Think.IsSearching && owner.Think.TryGetSearchTask(out AISearchTask searchTask)) {
				searchTask.CancelSearch();
			}

			if (owner.HasAIModel) {
				owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
				owner.Model.SetGripLayerPosition(AIAnimationIDs.Grip_Alert);
			}

			isStalking = true;
			return TaskTreeStatus.Success;
		}

		private TaskTreeStatus UpdateStalk() {
			// The first tick after a start or reset only initializes, and movement planning begins
			// on the next tick.
			if (!isStalking) {
				InitializeStalk();
				return TaskTreeStatus.Success;
			}

			AIDetectInfo lastDetection = owner.Sense.GetMostDetected(AIDetectSortFlags.Enemy, 10);
			if (lastDetection != null) {
				TryUpdateGoal(lastDetection);
			}
			else {
				// Losing the detection clears isStalking, so the next ShouldStalk looks for a
				// target again and replaces the stored one.
				isStalking = false;
			}

			return TaskTreeStatus.Success;
		}

		private void TryUpdateGoal(AIDetectInfo detection) {
			bool isMobile = owner.Mobility.CanMove;
			bool hasObstacle = owner.Mobility.HasObstacle;
			bool hasLOS = detection.LOS;
			Vector3 hasLOSPos = detection.lastPosition;
			float moveStop = owner.Mobility.StoppingDistance;
			float moveStopSq = owner.Mobility.StoppingDistanceSq;

			if (owner.Mobility.IsOnNavMeshLink || owner.Mobility.InMoveAction)
				return;
			
			// Turret mode holds position and resets the timer, so the stalk never times out here.
			if (owner.Think.TurretMode) {
				moveGoal.target = owner.Position;
				moveGoal.speed = AIMoveSpeedType.Stopped;					
				moveGoal.face.faceType = hasLOS ? AIFaceType.CombatTarget : AIFaceType.SetPosition;
				moveGoal.face.faceSpeedMod = 1;
				outOfReachTimer = 0;

				owner.Mobility.SetMoveGoal(moveGoal);
				return;
			}

			// Snaps the last seen position to the ground, then to the nearest pathable point,
			// before pathing.
			goalPos = hasLOSPos;
			goalPos = owner.Mobility.FindGroundPoint(goalPos);
			goalPos = owner.Mobility.FindClosestPathablePoint(goalPos);
			bool hasValidMovePath = owner.Mobility.TryCreatePath(goalPos, out movePath);
			float speedMod = 1;
			float accelMod = 1;
			float faceSpeedMod = 1;
			// Both distances are 0 when the path is invalid. For example, a stopping distance of 2
			// gives moveStopSq 4, and a path end 1.5 from the owner gives 2.25.
			float pathEndSqDist = movePath.IsValid ? (movePath.EndPoint - hasLOSPos).sqrMagnitude : 0;
			float actorPathEndSqDist = movePath.IsValid ? (movePath.EndPoint - owner.Position).sqrMagnitude : 0;

			// Accepts a complete path. It also accepts a partial path whose end is beyond stopping
			// range of the player's position but within stopping range of the owner, meaning the
			// AI can't get closer.
			if (hasValidMovePath && (movePath.IsComplete || movePath.IsPartial && pathEndSqDist > moveStopSq && actorPathEndSqDist <= moveStopSq)) {
				if (actorPathEndSqDist < moveStopSq) { // We've made it to closest point on path
					if (detection.processLevel == AIDetectLevel.Moderate) {
						// A Moderate process level ends the stalk at the path end; other levels hold
						// position without clearing stalk state.
						CancelStalk();
					}
					else {
						moveGoal.speed = AIMoveSpeedType.Stopped;
						moveGoal.path.Clear();
					}
				}
				else {
					moveGoal.target = goalPos;
					moveGoal.speed = GetMoveSpeedType();
					moveGoal.speedMod = speedMod;
					moveGoal.accelerationMod = accelMod;
					moveGoal.face.faceType = AIFaceType.MoveDirection;
					moveGoal.face.faceSpeedMod = faceSpeedMod;
					moveGoal.path = movePath;
				}

				// A usable path resets the give-up timer.
				outOfReachTimer = 0;
				owner.Mobility.SetMoveGoal(moveGoal);
				return;
			}
			else if ((goalPos - owner.Position).sqrMagnitude < moveStopSq) { // We've made it to the player's last position
				moveGoal.speed = AIMoveSpeedType.Stopped;
				moveGoal.path.Clear();

				if (hasLOS) {
					moveGoal.face.faceType = AIFaceType.CombatTarget;
				}
				else {
					moveGoal.face.faceType = AIFaceType.SetPosition;
					moveGoal.face.target = detection.lastPosition;
				}
			}
			else {
				moveGoal.target = goalPos;
				moveGoal.speed = GetMoveSpeedType();
				moveGoal.speedMod = speedMod;
				moveGoal.accelerationMod = accelMod;
				moveGoal.face.faceType = AIFaceType.MoveDirection;
				moveGoal.face.faceSpeedMod = faceSpeedMod;
				moveGoal.path = movePath;
			}

			// Only the two branches without a usable path reach this point, so the timer keeps
			// growing even while the AI stands at the goal.
			outOfReachTimer += Time.deltaTime;
			if (outOfReachTimer >= outOfReachTime) {
				owner.Sense.ClearDetection(detection.target);
				owner.Sense.UpdateAlertness();
				CancelStalk();
			}

			// Runs even after CancelStalk, which has already cleared the path.
			owner.Mobility.SetMoveGoal(moveGoal);
		}

		private AIMoveSpeedType GetMoveSpeedType() {
			// Adds the combat modifier to the configured speed through enum arithmetic and clamps
			// the result from below at Stopped.
			AIMoveSpeedType moveType = config.GoalSpeedType;
			if (owner.HasComponent(Combat)) {
				moveType += owner.Combat.GetMoveTypeModifier();
				if (moveType < AIMoveSpeedType.Stopped)
					moveType = AIMoveSpeedType.Stopped;
			}
			return moveType;
		}
	}
}
