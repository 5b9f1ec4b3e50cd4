/*
 * Runs an AI entity's decision making. It builds a task decider from its config when the entity
 * initializes, ticks it each update once a random start delay has run out, and forwards alert,
 * move goal, target, damage and flinch notifications to it. It also holds the optional reaction
 * table and per-reaction cooldown timers, which decide whether a reaction may start. Health events
 * are subscribed in OnEntityInitialize and removed in OnPreDestroy. The component registers with
 * the save system to persist its turret flag, task state and cooldowns; LoadData and AssignTask
 * call TryInitialize before they touch the task tree.
 */
using Elnevel.Saving;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.AI
{
	public class AIThink : Entity.EntityComponent, ISaveComponent
	{
		/// <summary>
		/// Supplies the task tree setup and the reactions; OnEntityInitialize reads it without a
		/// null check.
		/// </summary>
		[SerializeField]
		private AIThinkConfig config = null;
		[SerializeField]
		private bool ambusher = false;
		/// <summary>
		/// Serialized default for turret mode; ShouldSave compares the runtime flag with it.
		/// </summary>
		[SerializeField]
		private bool turret = false;
		[SerializeField]
		private bool debugMode = false;

		[Header("Tasks")]
		[SerializeField]
		private Tasks.AITask[] startTasks = null;

		private bool inTurretMode = false;
		private bool canSearch = false;

		/// <summary>
		/// Seconds left before the task tree begins updating; Start seeds it with a random value
		/// from 0 to 1, so the first tree update is spread across entities.
		/// </summary>
		private float delayTimer = 0f;

		private float deltaTime = 0f;

		// Core tasks
		private Tasks.AIMoveTask leashTask = null;
		private Tasks.AISearchTask searchTask = null;
		private Tasks.AIChaseTask combatTask = null;

		private Tasks.AITask currentTask = null;
		private Queue<Tasks.AITask> taskQueue = null;

		// Current task decider.
		private Tasks.AITaskDecider taskTree = null;

		private Dictionary<PropertyName, AIReaction> reactionDict = null;

		/// <summary>
		/// Pairs a reaction with a cooldown duration, taken either from the reaction's own Cooldown
		/// or from an explicit time.
		/// </summary>
		private class AIReactionCooldown
		{
			public AIReaction reaction;
			public float cooldownTime;

			public AIReactionCooldown(AIReaction reaction)
			{
				this.reaction = reaction;
				this.cooldownTime = reaction.Cooldown;
			}

			public AIReactionCooldown(AIReaction reaction, float cooldownTime)
			{
				this.reaction = reaction;
				this.cooldownTime = cooldownTime;
			}
		}

		// Tasks on cooldown
		private TimerGroupHandler reactionCooldowns = null;

		private Entity.AIEntity self = null;

		public bool IsAmbusher => ambusher;

		public bool TurretMode => inTurretMode;

		public bool IsSearching => taskTree.IsSearching;

		public bool InSearchState => taskTree.IsSearching;

		public bool CanStalk => taskTree.CanStalk;

		public bool IsStalking => taskTree.IsStalking;

		public bool IsLured => taskTree.IsLured;

		public bool HasSentryTarget => taskTree.HasSentryTarget;

		public bool IsWarning => taskTree.IsWarning;

		public bool IsSentryScanning => taskTree.IsSentryScanning;

		public bool IsASentry => taskTree.IsASentry;

		public bool HasSentryDetected => taskTree.HasSentryDetected;

		public bool InReaction => taskTree.InReaction;

		public bool IsReturningToLeash => taskTree.IsReturningToLeash;

		public int TaskCount => taskTree.TaskCount;

		public float DelayTime
		{
			get => delayTimer;
			set => delayTimer = value;
		}

		public bool DebugMode => debugMode;

		public Tasks.AITaskDecider TaskTree => taskTree;

		private bool HasReactions { get; set; }

		private static PropertyName componentId = "component_ai_think";

		private const string loadId = "think";

		public string LoadID => loadId;

		public bool ShouldSave
		{
			// Saves only an active entity that differs from its defaults: turret mode changed from
			// the serialized value, task state the decider reports as savable, or reaction timers
			// still running. An active entity with matching turret flags, no savable tasks and no
			// timers is skipped.
			get => self.IsActive && (inTurretMode != turret || taskTree.ShouldSave || (HasReactions && reactionCooldowns.TimerCount > 0));
		}

		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		public SaveVersion SaveVersion => saveVersion;

		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		/// <summary>
		/// SaveData boxes this as object, and LoadData unboxes it with a direct cast, so data of
		/// any other type throws InvalidCastException.
		/// </summary>
		private struct StateData
		{
			public bool turretMode;
			public object tasks;
			public object reactionCooldowns;
		}

		public object SaveData()
		{
			StateData stateData = new StateData
			{
				turretMode = inTurretMode,
				tasks = taskTree.SaveData()
			};

			if (HasReactions)
			{
				stateData.reactionCooldowns = reactionCooldowns.SaveData();
			}

			return stateData;
		}

		public void LoadData(object dataIn)
		{
			TryInitialize();

			StateData stateData = (StateData)dataIn;

			SetTurretMode(stateData.turretMode);

			taskTree.LoadData(stateData.tasks);

			// The field is null when the entity had no reactions at save time; in that case the
			// timers keep their current state.
			if(HasReactions && stateData.reactionCooldowns != null)
			{
				reactionCooldowns.LoadData(stateData.reactionCooldowns);
			}
		}

		public void OnAlertLevel(AIAlertLevel alertLevel)
		{
			taskTree.OnAlertLevel(alertLevel);
		}

		public void OnChangeMoveGoal(AIMoveGoal moveGoal)
		{
			taskTree.OnChangeMoveGoal(moveGoal);
		}

		public void OnChangeTarget(GameObject target)
		{
			taskTree.OnChangeTarget(target);
		}

		public void OnTakeDamage(DamageEventInfo damageEvent)
		{
			taskTree.OnTakeDamage(damageEvent);

			// After damage, a pending door action is dropped if no path to the target can be built
			// or if the new path no longer passes through that door.
			if (self.HasComponent(Entity.AI.AIComponentFlags.Targeting) && self.Targeting.HasTarget && self.HasComponent(Entity.AI.AIComponentFlags.Interact))
			{
				Tasks.AIDoorTask doorTask = self.Interact.GetDoorTask();
				if (doorTask.HasDoorAction())
				{
					if (!self.Mobility.TryCreatePath(self.Targeting.GetTargetPosition(), out AIPathInfo pathInfo) || !doorTask.IsDoorOnPath(doorTask.TargetDoor, pathInfo.points))
					{
						self.Interact.ClearDoorTask();
					}
				}
			}
		}

		public void OnFlinch(DamageEventInfo damageEvent)
		{
			taskTree.OnFlinch(damageEvent);
		}

		protected override void OnPreDestroy()
		{
			if (entityBehaviour.HasComponent(Entity.EntityComponentFlags.Health))
			{
				entityBehaviour.Health.OnFlinch -= OnFlinch;
				entityBehaviour.Health.OnTakeDamage -= OnTakeDamage;
			}

			SaveLoadManager.RemoveSaveObject(gameObject);
		}

		protected override void OnEntityInitialize()
		{
			self = entityBehaviour as Entity.AIEntity;

			// The task tree is built before the health events are hooked, so the handlers that
			// forward to it never run against a null tree.
			taskTree = new Tasks.AITaskDecider();
			taskTree.Initialize(self, config.TaskTreeSetup);

			HasReactions = config.ReactionCount > 0;
			if (HasReactions)
			{
				reactionDict = new Dictionary<PropertyName, AIReaction>();
				reactionCooldowns = new TimerGroupHandler();

				if (config.Reactions.Length > 0)
				{
					foreach (AIReaction reaction in config.Reactions)
					{
						AddReaction(reaction);
					}
				}
			}

			if (entityBehaviour.HasComponent(Entity.EntityComponentFlags.Health))
			{
				entityBehaviour.Health.OnFlinch += OnFlinch;
				entityBehaviour.Health.OnTakeDamage += OnTakeDamage;
			}

			// Registration comes after taskTree exists, because ShouldSave and SaveData read from
			// it.
			SaveLoadManager.AddSaveComponent(self, this);
		}

		public override PropertyName GetComponentId() => componentId;

		private void Start()
		{
			delayTimer = MathHelper.RandomFloat(0f, 1f);
		}

		protected override void OnUpdate(float deltaTime)
		{
			// Cooldowns tick even for inactive, dummy or uncontrolled entities; only the task tree
			// is paused for those.
			if (HasReactions && reactionCooldowns.TimerCount > 0)
			{
				// Update reaction cooldowns.
				reactionCooldowns.Update(deltaTime);
			}

			if (!self.IsActive || self.IsDummy || !self.InControl)
			{
				return;
			}

			// The frame in which the delay crosses zero still skips the tree. For example, 0.3
			// left with a deltaTime of 0.5 leaves -0.2, and the tree first updates on the next
			// frame.
			if (delayTimer > 0f)
			{
				delayTimer -= deltaTime;
			}
			else
			{
				taskTree.Update(deltaTime);
			}
		}

		protected override bool ShouldSleep()
		{
			if (self.IsDummy)
				return true;

			return false;
		}

		/// <summary>
		/// Adds delay inside the task tree; this is separate from the delayTimer that DelayTime
		/// exposes.
		/// </summary>
		public void AddDelayTime(float time)
		{
			taskTree.AddDelayTime(time);
		}

		public void SetTurretMode(bool turretMode)
		{
			inTurretMode = turretMode;
		}

		public bool TryGetChaseTask(out Tasks.AIChaseTask task)
		{
			return taskTree.TryGetChaseTask(out task);
		}

		public bool TryGetConverseTask(out Tasks.AIConverseTask task)
		{
			return taskTree.TryGetConverseTask(out task);
		}

		public bool TryGetLureTask(out Tasks.AILureTask task)
		{
			return taskTree.TryGetLureTask(out task);
		}

		public bool TryGetSearchTask(out Tasks.AISearchTask task)
		{
			return taskTree.TryGetSearchTask(out task);
		}

		public bool TryGetStalkTask(out Tasks.AIStalkTask task)
		{
			return taskTree.TryGetStalkTask(out task);
		}

		public bool TryGetSleepTask(out Tasks.AISleepTask task)
		{
			return taskTree.TryGetSleepTask(out task);
		}

		public bool TryGetFleeTask(out Tasks.AIFleeTask task)
		{
			return taskTree.TryGetFleeTask(out task);
		}

		public bool TryGetSentryTask(out Tasks.AISentryTask task)
		{
			return taskTree.TryGetSentryTask(out task);
		}

		public void AssignTask(Tasks.AITask task)
		{
			TryInitialize();

			taskTree.AssignTask(task);
		}

		/// <summary>
		/// Rejects a reaction when the running react task already plays it or when ComparePriority
		/// returns a positive value, then rejects it if it is on cooldown. With no reactions
		/// configured, the result is false.
		/// </summary>
		public bool CanPlayReaction(AIReaction reaction)
		{
			if (HasReactions)
			{
				// In reaction already.
				if (InReaction && TryGetReactTask(out Tasks.AIReactTask reactTask))
				{
					if (reaction == reactTask.Reaction)
						return false;

					if (reactTask.ComparePriority(reaction) > 0)
						return false;
				}

				// Cooldown check
				if (IsReactionOnCooldown(reaction))
					return false;

				return true;
			}

			return false;
		}

		public void AddReaction(AIReaction reaction)
		{
			// Dictionary.Add throws ArgumentException on a duplicate ReactId, so each configured
			// reaction needs a unique id.
			reactionDict.Add(reaction.ReactId, reaction);
		}

		public bool TryGetReaction(PropertyName reactId, out AIReaction reaction)
		{
			if (!HasReactions)
			{
				reaction = null;
				return false;
			}

			return reactionDict.TryGetValue(reactId, out reaction);
		}

		public bool TryGetReactTask(out Tasks.AIReactTask reactTask)
		{
			if (taskTree != null)
			{
				return taskTree.TryGetReactTask(out reactTask);
			}

			reactTask = null;
			return false;
		}

		/// <summary>
		/// Unlike CanPlayReaction, this checks only the cooldown before handing the reaction to the
		/// task tree.
		/// </summary>
		public void PlayReaction(AIReaction reaction)
		{
			if (!HasReactions)
				return;

			if (IsReactionOnCooldown(reaction))
				return;

			taskTree.TrySetReaction(reaction);
		}

		public float GetReactionCooldownTime(AIReaction reaction)
		{
			if (!HasReactions)
				return 0f;

			// Returns 0 when no timer is running; otherwise it returns whatever the timer group
			// reports for this ReactId.
			if (reactionCooldowns.TimerCount > 0)
			{
				return reactionCooldowns.GetTimer(reaction.ReactId);
			}

			return 0f;
		}

		public void AddReactionCooldown(AIReaction reaction, float time)
		{
			// Requires HasReactions, because reactionCooldowns is created only in that case.
			reactionCooldowns.AddTimer(reaction.ReactId, time);
		}

		public bool IsReactionOnCooldown(AIReaction reaction)
		{
			if (!HasReactions)
				return false;

			// The TimerCount test short-circuits, so the per-id lookup is skipped when no timer is
			// running.
			return (reactionCooldowns.TimerCount > 0 && reactionCooldowns.HasTime(reaction.ReactId));
		}
	}
}
