/*
 * Runs an AI entity's attack sequences, together with its enrage and morale reactions. A range
 * query fills sequenceList from the config through a ref argument, so one must run before any
 * StartAttack overload that picks a random sequence. SetSequence then begins the chosen sequence,
 * and UpdateSequence moves it state by state on the frame loop the sequence selects, until no next
 * state remains or an interrupt, cancel or end clears it. SetState applies each state's checks,
 * movement, animation, sound, sense modifier and weapon use. Damage drives enrage and morale
 * through the health component's OnTakeDamage event, and the enrage flag is saved and loaded
 * through ISaveComponent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

using Elnevel.Animation;
using Elnevel.Players;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.AI.Weapons;
using Elnevel.AI.Tasks;

namespace Elnevel.AI
{
	/// <summary>
	/// Runs combat sequences, enrage and morale for an AI entity.
	/// </summary>
	public class AICombat : EntityCombat, ISaveComponent
    {
		#region Public Events

		/// <summary>
		/// Called when attack has finished completely without interruption. Called after attack end.
		/// </summary>
		public UnityEvent OnCompleteAttack;

		#endregion

		#region Constants

		const int stateCount = 4;

		/// <summary>
		/// Delay in seconds passed to AddToSoundQueue for the taunt and plead voice cues.
		/// </summary>
		const float tauntCueDelay = 0.5f;
		/// <summary>
		/// Three-second lockout. It is written to cooldownTimer when a state fails a line-of-sight,
		/// target or weapon check, and it is reused as the kill-taunt lockout.
		/// </summary>
		const float LOSCancelCooldown = 3f;
		const float allyContactMaxTime = 60f;

		#endregion

		#region Editorial Settings

		/// <summary>
		/// Supplies enrage, morale, sequences, ranges, the attack interval and the fallback
		/// stopping distance. Start reads config.RootBone, so this must be assigned.
		/// </summary>
		[SerializeField]
		AICombatConfig config;

		[SerializeField]
		bool debugMode = false;

		#endregion

        #region Members

		/// <summary>
		/// True from SetSequence until the sequence ends or is interrupted or cancelled. All three
		/// frame loops advance the sequence only while it is set.
		/// </summary>
		bool inAction;
		/// <summary>
		/// Set when enrage qualifies while the entity is not in control. OnUpdate applies the
		/// enrage once control returns.
		/// </summary>
		bool waitForEnrage;
		bool isEnraged;
		bool wasInterrupted;
		bool wasSuccessful;

		/// <summary>
		/// While isLooping is set, EndSequence restarts the same sequence instead of finishing it.
		/// isLoopingEntry is true for the first pass only and is passed to SetAnimationCombatLoop.
		/// </summary>
		bool isLooping, isLoopingEntry;
		/// <summary>
		/// Set when a state's sound stopped the ambient channel, so that EndSequence or
		/// CancelAttack start that channel again.
		/// </summary>
		bool hasPausedAmbient;

		/// <summary>
		/// Global attack cooldown read by OnCooldown. SetState sets it to LOSCancelCooldown when a
		/// state's checks fail.
		/// </summary>
		float cooldownTimer;
		/// <summary>
		/// While this is positive, most StartAttack overloads refuse to start.
		/// </summary>
		float delayTimer;
		float enrageTimer;
		float killTauntTimer;
		float attackIntervalTimer;
		float attackRangeMin;
		float attackRangeMax;
		float attackHeightMax;
		float attackTimer;
		/// <summary>
		/// Total length of the current state: Delay + Duration + ExitTime, plus clip lengths when
		/// the state adds animation duration.
		/// </summary>
		float stateTime;
		/// <summary>
		/// Time elapsed in the current state, scaled by sequence, state and difficulty speed. It is
		/// not raw seconds.
		/// </summary>
		float stateTimer;
		float moraleRating;
		float tauntCueCooldown;

		int attackIndex;
		/// <summary>
		/// A value of -1 means no state has begun yet. The next UpdateSequence then selects the
		/// first state without checking end conditions.
		/// </summary>
		int stateIndex;
		public float delayTimeMin = 1f;
		public float delayTimeMax = 1.5f;
		int stateFrameCount;

		AICombatSelectorParams selectorParams;
		/// <summary>
		/// Reused for every state sound cue and cleared before each use.
		/// </summary>
		SoundParams soundParams;

		/// <summary>
		/// Cached from moraleRating through the morale config. It stays Normal when no morale
		/// config exists.
		/// </summary>
		AIMoraleLevel moraleLevel;

		/// <summary>
		/// One shared instance, overwritten and sent to mobility for every move goal this component
		/// issues.
		/// </summary>
		AIMoveGoal moveGoal;

		AICombatState currentState;
		AICombatSequence currentSequence;

		AIAttackResult attackResult;

		AIPathInfo movePath;

		AttackHitInfo hitInfo;
		/// <summary>
		/// Shared description of the current target. It is passed to weapons, IK, sound cues and
		/// movement, and ClearTarget resets it.
		/// </summary>
		TargetInfo targetInfo;

		AIWeapon currentWeapon;

		Vector3 attackOrigin;
		Vector3 aimPoint;
		Vector3 targetPoint;

		/// <summary>
		/// Frame loop chosen by the current sequence. CancelAttack resets it to Update.
		/// </summary>
		UpdateFrameTypes updateType = UpdateFrameTypes.Update;

		GameObject targetObj;

		EntityBehaviour targetEntity;
		EntityModel targetModel;

		/// <summary>
		/// Filled only by SetAimTarget. When present, target tracking follows its TargetPoint
		/// instead of the target's transform.
		/// </summary>
		AimTarget aimTarget;

		/// <summary>
		/// Output buffer that the range queries fill by ref. The random-pick StartAttack overloads
		/// read it, so they use whatever the last query left.
		/// </summary>
		List<AICombatSequence> sequenceList;
		List<AIEntity> aiList;

		/// <summary>
		/// Per-sequence cooldown timers keyed by SequenceId. Timers are added when a sequence ends
		/// or is interrupted, ticked in OnUpdate and passed to every range query.
		/// </summary>
		TimerGroupHandler cooldownHandler;

		/// <summary>
		/// The sense modifier a state has applied. It is removed on end, interrupt or cancel, or
		/// when a later state replaces it.
		/// </summary>
		AISenseModifierConfig senseModifier;

		/// <summary>
		/// Root bone from the config, or this object's transform. It is the origin for attack range
		/// measurements and is assigned in Start.
		/// </summary>
		Transform originTr;

		AIEntity self;
		PlayerEntity player;

		#endregion

		#region Properties

		public Vector3 TargetPoint
		{
			get { return targetPoint; }
		}

		public bool HasTarget
		{
			get { return targetObj != null; }
		}

		public GameObject Target
		{
			get { return targetObj; }
		}

		public bool InAction
		{
			get { return inAction; }
		}

		public bool OnCooldown
		{
			get { return cooldownTimer > 0; }
		}

		public bool IsEnraged
		{
			// Also counts an enrage that is still waiting for the entity to regain control.
			get { return isEnraged || waitForEnrage; }
		}

		public bool InEnrageTransition
		{
			get	{ return enrageTimer > 0; }
		}

		public bool WaitingForAttackInterval
		{
			get { return attackIntervalTimer > 0f; }
		}

		public float MoraleRating
		{
			get { return moraleRating; }
		}

		public float DelayTime
		{
			get { return delayTimer; }
			set
			{
				// When a positive delay is set on a disabled component, the component is
				// re-enabled so the delay can count down. A zero or negative value leaves it
				// disabled.
				delayTimer = value;
				if (!enabled)
				{
					enabled = delayTimer > 0f;
				}
			}
		}

		public float RangeMin
		{
			get { return attackRangeMin; }
		}

		public float RangeMax
		{
			get { return attackRangeMax; }
		}

		public float HeightMax
		{
			get { return attackHeightMax; }
		}

		public float TurnSpeedMod
		{
			// Defaults to 1 when no state is running.
			get	{ return currentState ? currentState.TurnSpeedMod : 1f; }
		}

		public AIMoraleLevel MoraleLevel
		{
			get { return moraleLevel; }
		}

		public AIWeapon CurrentWeapon
		{
			get { return currentWeapon; }
		}

		public Vector3 AttackOrigin
		{
			// Reads originTr, which Start assigns, so this property is only usable after Start.
			get { return originTr.position; }
		}

		private DifficultyPreset DifficultyPreset
		{
			// Looked up from the game manager on every access.
			get { return GameManager.DifficultySettings.GetDifficultyPreset(); }
		}

		#endregion

		#region ISaveComponent Implementation

		/// -------------------- ISaveComponent ---------------------------

		const string loadId = "combat";

		static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		struct StateData
		{
			public bool enraged;
		}

		public string LoadID
		{
			get { return loadId; }
		}

		public bool ShouldSave
		{
			// Only enraged or pending-enrage entities are written. The only value stored is the
			// enrage flag.
			get
			{
				if (isEnraged || waitForEnrage)
				{
					return true;
				}
				return false;
			}
		}

		public SaveVersion SaveVersion
		{
			get { return saveVersion; }
		}

		public SaveComponentFlags SaveFlags
		{
			get { return SaveComponentFlags.None; }
		}

		public object SaveData()
		{
			// A pending enrage is saved as enraged.
			StateData data = new StateData()
			{
				enraged = isEnraged || waitForEnrage
			};
			return data;
		}

		public void LoadData(object dataIn)
		{
			// Expects the boxed StateData that SaveData produced. Only isEnraged is restored and
			// pushed to the model's enraged animation; waitForEnrage is left unchanged.
			StateData data = (StateData)dataIn;

			isEnraged = data.enraged;
			if (self.HasModel)
			{
				self.Model.SetAnimationEnraged(isEnraged, true);
			}
		}
		#endregion

		#region EntityBehaviour Overridden Methods

		/// <summary>
		/// Creates the collections and timer handler before Start or any range query can run.
		/// selectorParams shares the same cooldownHandler and aiList instances.
		/// </summary>
		protected override void OnEntityInitialize()
		{
			base.OnEntityInitialize();

			self = entityBehaviour as AIEntity;

			player = GameManager.Player;

			targetInfo = new TargetInfo();

			moveGoal = new AIMoveGoal();

			sequenceList = new List<AICombatSequence>();
			aiList = new List<AIEntity>();
			cooldownHandler = new TimerGroupHandler();

			selectorParams = new AICombatSelectorParams(self, cooldownHandler, aiList);

			// Registers for saving. OnPreDestroy removes the object again.
			SaveLoadManager.AddSaveComponent(self, this);
		}

		private void Start()
        {
			// Falls back to this transform when there is no model or the root bone is missing.
			if (!self.Model || !self.Model.TryGetBone(config.RootBone, out originTr))
			{
				originTr = transform;
			}

			// Damage is subscribed to only when enrage or morale is configured and a health
			// component exists. OnPreDestroy unsubscribes under the same health check.
			if (config.Enrage.Enabled || config.Morale)
			{
				if (self.HasComponent(AIComponentFlags.Health))
				{
					self.Health.OnTakeDamage += OnTakeDamage;
				}
			}
			
			if (config.Morale)
			{
				// Morale starts at the configured base amount.
				moraleRating = config.Morale.BaseAmount;
				moraleLevel = GetMoraleLevel(moraleRating);
			}
		}

		protected override void OnUpdate(float deltaTime)
		{
			// Each timer counts down only while positive and can end slightly negative. For
			// example, 0.05 left with a 0.1 frame gives -0.05, which every check treats as
			// expired.
			if (cooldownTimer > 0)
			{
				cooldownTimer -= deltaTime;
			}

			if (delayTimer > 0)
			{
				delayTimer -= deltaTime;
			}

			if (attackIntervalTimer > 0f)
			{
				attackIntervalTimer -= deltaTime;
			}

			if (killTauntTimer > 0f)
			{
				killTauntTimer -= deltaTime;
			}

			// Applies a deferred enrage as soon as the entity is back in control.
			if (waitForEnrage && self.InControl)
			{
				Enrage(null);
				waitForEnrage = false;
			}

			if (enrageTimer > 0)
			{
				enrageTimer -= deltaTime;
			}

			// Only Update-type sequences advance here. LateUpdate and FixedUpdate sequences are
			// advanced in those callbacks.
			if (InAction && updateType == UpdateFrameTypes.Update)
			{
				UpdateSequence(deltaTime);
			}

			if (cooldownHandler.TimerCount > 0)
			{
				cooldownHandler.Update(deltaTime);
			}
		}

		/// <summary>
		/// A dummy sleeps even mid-action. Otherwise the component stays awake while a sequence
		/// runs, any timer is live, an enrage is pending or a sequence cooldown remains.
		/// </summary>
		protected override bool ShouldSleep()
		{
			if (self.IsDummy) { return true; }
			if (InAction) { return false; }
			if (cooldownTimer > 0f) { return false; }
			if (delayTimer > 0f) { return false; }
			if (attackIntervalTimer > 0f) { return false; }
			if (killTauntTimer > 0f) { return false; }
			if (enrageTimer > 0f) { return false; }
			if (waitForEnrage) { return false; }
			if (cooldownHandler.TimerCount > 0) { return false; }
			return true;
		}

		/// <summary>
		/// Skipped while paused. It advances only sequences flagged LateUpdate, using the game
		/// manager's delta time.
		/// </summary>
		private void LateUpdate()
		{
			if (!InAction || GameManager.IsPaused)
			{
				return;
			}

			switch (updateType)
			{
				case UpdateFrameTypes.LateUpdate:
					UpdateSequence(GameManager.DeltaTime);
					break;
			}
		}

		/// <summary>
		/// Advances only FixedUpdate sequences, using the fixed time step.
		/// </summary>
		private void FixedUpdate()
		{
			if (!InAction || GameManager.IsPaused)
			{
				return;
			}

			switch (updateType)
			{
				case UpdateFrameTypes.FixedUpdate:
					UpdateSequence(Time.fixedDeltaTime);
					break;
			}
		}

		#endregion

		#region Enrage

		public bool ShouldEnrage()
		{
			return config.ShouldEnrage(self);
		}

		public bool HasEnrageTargets()
		{
			// True when enrage is enabled and the react target count is zero or more.
			return config.Enrage.Enabled && config.Enrage.EnrageReactTargetCount >= 0;
		}

		/// <summary>
		/// During the enrage transition the current state is returned unchanged. Otherwise the
		/// config decides: enrage now, defer until in control, or calm down if enraged but no
		/// longer qualifying. A deferred enrage returns false.
		/// </summary>
		public bool TryEnrage(DamageEventInfo damageEvent)
		{
			if (enrageTimer > 0f)
			{
				return isEnraged;
			}
			if (config.ShouldEnrage(self))
			{
				if (!isEnraged)
				{
					if (self.InControl)
					{
						Enrage(damageEvent);
					}
					else
					{
						waitForEnrage = true;
					}
				}
			}
			else if (isEnraged)
			{
				isEnraged = false;
				if (self.Model)
				{
					self.Model.SetAnimationEnraged(false, false);
				}
			}
			return isEnraged;
		}

		public void Enrage(DamageEventInfo damageEvent)
		{
			// This local shadows the target field, so the current attack target is untouched.
			// Priority is the targeting component's target, then the damage instigator, then this
			// object, so the facing and react calls always get an object.
			GameObject targetObj = null;
			if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget)
			{
				targetObj = self.Targeting.GetTarget();
			}
			else if (damageEvent != null && damageEvent.instigator)
			{
				targetObj = damageEvent.instigator;
			}
			else
			{
				targetObj = gameObject;
			}

			// While this timer runs, TryEnrage ignores new calls.
			enrageTimer = config.Enrage.TransitionTime;
			if (InAction)
			{
				// Ends any running sequence with animation cancel and interrupt events.
				Interrupt(true);
			}

			if (self.HasComponent(AIComponentFlags.Think))
			{
				AISearchTask searchTask;
				if (self.Think.TryGetSearchTask(out searchTask))
				{
					if (searchTask.IsSearching)
					{
						searchTask.CancelSearch();
					}
				}
			}

			if (self.HasComponent(AIComponentFlags.Mobility))
			{
				// Stops in place and faces the chosen target for the enrage.
				Vector3 facePoint = targetObj.transform.position;
				moveGoal.target = self.Position;
				moveGoal.speed = AIMoveSpeedType.Stopped;
				moveGoal.face.faceType = AIFaceType.SetPosition;
				moveGoal.face.target = facePoint;
				self.Mobility.SetMoveGoal(moveGoal);
			}

			AIReactionTarget[] enrageReactTargets;
			// Calls each react target's enrage event with the chosen target.
			if (config.Enrage.PlayOnTriggerEnrageReact && self.HasComponent(AIComponentFlags.Sense) && self.Sense.TryGetEnrageReactTargets(out enrageReactTargets))
			{
				for (int i = 0; i < enrageReactTargets.Length; i++)
				{
					enrageReactTargets[i].OnTriggerEnrageReact.Invoke(targetObj);
				}
			}

			if (self.HasModel)
			{
				if (config.Enrage.PlayAnimation)
				{
					AnimationPlayParameters animParams = self.Model.GetAnimationParams();
					animParams.animationId = AIAnimationIDs.Enrage_Enter;
					animParams.layerIdFlags = 1;
					animParams.orderFlags = AnimationOrderFlags.Interrupt;
					animParams.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
					self.Model.PlayAnimation(animParams);
					animParams.Clear();

					self.Model.SetAnimationEnraged(true, true);
				}
				else
				{
					// Without the enter animation, the model is switched to enraged directly with
					// a weight of 1.
					self.Model.SetAnimationEnraged(true, 1f);
				}
			}

			if (config.Enrage.SoundAsset)
			{
				self.Sounds.PlaySound(config.Enrage.SoundAsset, EntitySoundChannels.Vocal, targetObj);
			}

			waitForEnrage = false;
			isEnraged = true;

			// Wakes the component so the transition timer counts down.
			Wake();
		}

		#endregion

		#region Global Modifiers

		/// <summary>
		/// Applies the difficulty preset only to states that opt in. For example, a preset value of
		/// 1.25 makes the state run 1.25 times faster.
		/// </summary>
		float GetAttackSpeedModifier(AIActionState state)
		{
			float speedMod = 1f;
			if (state.DifficultyAffectSpeed)
			{
				speedMod *= DifficultyPreset.AIAttackSpeedMod;
			}
			return speedMod;
		}

		/// <summary>
		/// Returns the enrage move-type offset while enraged, and 0 otherwise.
		/// </summary>
		public int GetMoveTypeModifier()
		{
			if (isEnraged)
			{
				return config.Enrage.MoveSpeedTypeModifier;
			}
			return 0;
		}

		/// <summary>
		/// Multiplier for outgoing damage. For example, an enrage modifier of 1.5 gives 1.5 while
		/// enraged and 1 otherwise.
		/// </summary>
		public float GetDamageOutputModifier()
		{
			float result = 1f;
			if (isEnraged)
			{
				result *= config.Enrage.DamageOutputModifier;
			}
			return result;
		}

		#endregion

		#region Morale

		public void ModifyMoraleAmount(AIMoraleFlags flag)
		{
			if (config.Morale)
			{
				// Each flag maps to a configured amount, and a zero amount changes nothing.
				float value = config.Morale.GetModifier(flag);
				if (value != 0f)
				{
					ModifyMoraleAmount(value);
				}
			}
		}

		public void ModifyMoraleAmount(float amount)
		{
			// The rating is kept within 0..1. For example, 0.9 + 0.3 gives 1.0, and 0.1 - 0.25
			// gives 0. The level is recomputed after each change.
			moraleRating = Mathf.Clamp01(moraleRating + amount);
			moraleLevel = GetMoraleLevel(moraleRating);
		}

		AIMoraleLevel GetMoraleLevel(float rating)
		{
			if (config.Morale)
			{
				return config.Morale.GetMoraleLevel(rating);
			}
			return AIMoraleLevel.Normal;
		}

		/// <summary>
		/// Rolls the taunt chance for the current morale level. It then requires hostility, no
		/// active think reaction and line of sight before queuing the taunt cue.
		/// </summary>
		public void TauntDamage(EntityBehaviour target)
		{
			if (config.Morale == null)
			{
				return;
			}

			if (MathHelper.RandomChance(config.Morale.GetTauntChance(moraleLevel)))
			{
				if (self.HasComponent(AIComponentFlags.Targeting))
				{
					if (!self.Targeting.IsHostileTowards(target.gameObject))
					{
						return;
					}
				}

				if (self.HasComponent(AIComponentFlags.Think))
				{
					if (self.Think.InReaction)
					{
						return;
					}
				}

				var detectInfo = default(AIDetectInfo);
				if (self.HasComponent(AIComponentFlags.Sense) && self.Sense.TryGetDetection(target.gameObject, out detectInfo))
				{
					if (detectInfo.LOS)
					{
						self.Sounds.AddToSoundQueue(AISoundCues.Vocal_Combat_TauntTarget, EntitySoundChannels.Vocal, tauntCueDelay, target.gameObject);
					}
				}
			}
		}

		/// <summary>
		/// Does no morale roll. It is rate-limited by killTauntTimer and needs hostility, line of
		/// sight and a kill cue.
		/// </summary>
		public void TauntKill(EntityBehaviour target)
		{
			if (killTauntTimer > 0)
			{
				return;
			}

			if (self.HasComponent(AIComponentFlags.Targeting))
			{
				if (!self.Targeting.IsHostileTowards(target.gameObject))
				{
					return;
				}
			}

			var detectInfo = default(AIDetectInfo);
			if (self.HasComponent(AIComponentFlags.Sense) && self.Sense.TryGetDetection(target.gameObject, out detectInfo))
			{
				if (detectInfo.LOS)
				{
					EntitySoundCue soundCue = self.Sounds.GetKillCue(target);
					if (soundCue.HasCueId)
					{
						// Clears queued cues so the kill cue plays at once.
						self.Sounds.ClearSoundQueue();
						self.Sounds.PlaySoundCue(soundCue, EntitySoundChannels.Vocal);
						// Blocks further kill taunts for three seconds.
						killTauntTimer = LOSCancelCooldown;
						Wake();
					}
				}
			}
		}

		/// <summary>
		/// Same checks as TauntDamage, but rolls the plead chance and queues the plead cue.
		/// </summary>
		public void ReactReceiveDamage(EntityBehaviour target)
		{
			if (config.Morale == null)
			{
				return;
			}

			if (tauntCueCooldown > 0f)
			{
				return;
			}

			if (MathHelper.RandomChance(config.Morale.GetPleadChance(moraleLevel)))
			{
				if (self.HasComponent(AIComponentFlags.Targeting))
				{
					if (!self.Targeting.IsHostileTowards(target.gameObject))
					{
						return;
					}
				}

				if (self.HasComponent(AIComponentFlags.Think))
				{
					if (self.Think.InReaction)
					{
						return;
					}
				}

				var detectInfo = default(AIDetectInfo);
				if (self.HasComponent(AIComponentFlags.Sense) && self.Sense.TryGetDetection(target.gameObject, out detectInfo))
				{
					if (detectInfo.LOS)
					{
						self.Sounds.AddToSoundQueue(AISoundCues.Vocal_Combat_PleadTarget, EntitySoundChannels.Vocal, tauntCueDelay, target.gameObject);
					}
				}
			}
		}

		#endregion

		#region Interruptions and Modifiers

		/// <summary>
		/// Affects the next SetSequence and EndSequence. The entry flag is raised so the first pass
		/// counts as the loop entry.
		/// </summary>
		public void SetLooping(bool looping)
		{
			isLooping = looping;
			isLoopingEntry = true;
		}

		public bool CanInterrupt(AIInterruptFlags interruptFlags)
		{
			// An idle AI is always interruptible. Mid-action, the current state's Interruptible
			// mask must hold every requested flag: for example, a mask of LOS|Target accepts LOS
			// and rejects any flag outside that mask. Between states, with no current state, the
			// answer is false.
			if (inAction)
			{
				if (currentState)
				{
					if (currentState.Interruptible == 0)
					{
						return false;
					}

					if (currentState.Interruptible.HasFlag(interruptFlags))
					{
						return true;
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Checks if AI has valid conditions to attack
		/// </summary>
		/// <param name="conditions"></param>
		/// <returns></returns>
		public bool HasValidConditions(AICombatConditionFlags conditions)
		{
			return false;
		}

		public void Interrupt()
		{
			// Same as Interrupt(true): plays interrupt events and cancels the action animation.
			Interrupt(true);
		}

		public void Interrupt(AIInterruptFlags interruptFlags)
		{
			// Passes cancelAnimation false, so neither animation cancel nor interrupt events
			// happen through this overload.
			Interrupt(interruptFlags, false, false);
		}

		public void Interrupt(bool cancelAnimation)
		{
			if (currentSequence)
			{
				InterruptSequence(currentSequence, true, cancelAnimation, false);
			}
		}

		public void Interrupt(bool cancelAnimation, bool instant)
		{
			if (currentSequence)
			{
				InterruptSequence(currentSequence, true, cancelAnimation, instant);
			}
		}

		public void Interrupt(AIInterruptFlags interruptFlags, bool cancelAnimation, bool instant)
		{
			if (currentSequence)
			{
				// Interrupt events play only when the flags include LOS or Target and the
				// animation is also being cancelled.
				InterruptSequence(currentSequence, (interruptFlags & (AIInterruptFlags.LOS | AIInterruptFlags.Target)) != 0 && cancelAnimation, cancelAnimation, instant);
			}
		}

		#endregion

		#region Sequence

		void SetSequence(AICombatSequence sequence)
		{
			// Resets progress to -1 and plays no state here. The next UpdateSequence selects the
			// first state.
			currentSequence = sequence;
			currentState = null;

			updateType = sequence.UpdateType;

			stateTimer = 0;
			stateIndex = -1;
			inAction = true;
			attackResult = AIAttackResult.None;

			if (self.HasModel)
			{
				self.Model.SetIKAimAutoUpdate(false);
				self.Model.ClearIK();
				self.Model.UnflagStopAnimation();
				self.Model.SetAnimationSearch(false);
				// Receives the loop flags set by the caller before this call. AlwaysAnimate keeps
				// the animator running while offscreen, so attack timing continues.
				self.Model.SetAnimationCombatLoop(isLooping, isLoopingEntry);
				self.Model.SetOffscreenAnimation(true);
				self.Model.SetAnimationCullMode(AnimatorCullingMode.AlwaysAnimate);
			}

			if (sequence.GlobalCooldown > 0.0f)
			{
				// The global cooldown triggers when the sequence starts, not when it ends.
				sequence.TriggerGlobalCooldown();
			}

			if (sequence.RequiredItem && sequence.SpendRequiredItem && self.Inventory)
			{
				// The required item is spent at the start of the sequence, so an interrupted
				// sequence still consumes it. A looping sequence spends it again on each restart,
				// since EndSequence calls back into here.
				self.Inventory.RemoveItemQuantity(sequence.RequiredItem, sequence.RequiredItemCount, InventoryFilterParams.Default);
			}

			// Wakes the component so the frame loops advance the sequence.
			Wake();
		}

		void UpdateSequence(float deltaTime)
		{
			if (currentSequence)
			{
				// A sequence with no states returns here without advancing or ending.
				if (currentSequence.GetStateCount() <= 0)
				{
					return;
				}

				if (stateIndex != -1)
				{
					// For example, sequence speed 1.2, state speed 1.0 and difficulty 1.25 give
					// 1.5, so a 0.02 s frame adds 0.03 to stateTimer.
					float attackSpeedMod = currentSequence.Speed * currentState.Speed * GetAttackSpeedModifier(currentState);
					stateTimer += deltaTime * attackSpeedMod;
					// Progress through the state, with stateTime floored at 0.1 to keep the
					// division finite. For example, a stateTimer of 0.5 and a stateTime of 2 give
					// 0.25, which drives the motion speed curve.
					float percentage = stateTimer / Mathf.Max(stateTime, 0.1f);

					// During the state's delay there is no tracking, no movement update and no
					// end-condition check, so a state cannot end inside its delay.
					if (stateTimer < currentState.Delay)
					{
						return;
					}

					// Refreshes targetPoint from the aim target, or else from the target's
					// transform.
					if (currentState.ContinuallyTrackTarget)
					{
						if (targetInfo.aimTarget != null)
						{
							targetPoint = aimTarget.TargetPoint;
						}
						else
						{
							if (targetInfo.target != null)
							{
								targetPoint = targetInfo.target.transform.position;
							}
						}
					}

					if (currentState.MoveTracking > 0f || currentState.AimTracking > 0f)
					{
						TrackAimTarget(currentState, deltaTime);
					}

					UpdateMoveGoal(currentState, percentage, 0f);
				}

				// The first pass always selects a state. Later passes advance only when an end
				// condition is met. The loop runs at most once: it either breaks or sets a state.
				if (stateIndex == -1 || HasMetStateConditions(currentState))
				{
					bool newState = false;
					AIActionState nextState;
					while (!newState)
					{
						// TryGetNextState advances stateIndex by ref.
						if (!currentSequence.TryGetNextState(currentState, out nextState, ref stateIndex))
						{
							break;
						}
						else
						{
							// SetState may itself interrupt and clear the sequence when its checks
							// fail. newState is still set, so the sequence is not ended a second
							// time.
							SetState(nextState as AICombatState);
							newState = true;
						}
					}

					// No more valid states to process. End sequence.
					if (!newState)
					{
						// The completion event fires even when a looping sequence restarts inside
						// EndSequence, so it fires on every loop pass.
						EndSequence(currentSequence);
						OnCompleteAttack?.Invoke();
					}
				}
			}
		}

		void InterruptSequence(AIActionSequence sequence, bool playInterruptEvents, bool cancelAnimation, bool instant)
		{
			// The weapon is stopped while currentState still identifies it. It must happen before
			// the fields are cleared below.
			if (self.HasComponent(AIComponentFlags.Equipment))
			{
				if (currentState)
				{
					if (self.Equipment.TryGetWeapon(currentState.WeaponIndex, out AIWeapon weapon))
					{
						weapon.Interrupt();
					}
				}
			}

			// PlayInterruptEvents reads currentState, so it must run before currentState is
			// nulled.
			if (playInterruptEvents)
			{
				PlayInterruptEvents();
			}

			if (self.Model)
			{
				self.Model.SetIKAimAutoUpdate(true);
				self.Model.ClearIK();

				if (cancelAnimation)
				{
					// Stops the action layer's queued animations, immediately when instant is set.
					self.Model.StopAnimationLayer(AIAnimationLayerFlags.Action, AnimationNodeTypes.Queue, instant);
				}

				self.Model.SetAnimationAttackSpeed(1f);
				self.Model.SetAnimationAttackState(0);
				self.Model.SetAnimationCombatLoop(false, false);
				self.Model.ResetAnimationCullMode();
				self.Model.ResetOffscreenAnimation();

				// Sequence-level interrupt events play through the model's animation event
				// listener when one exists.
				if (sequence.InterruptEventCount > 0)
				{
					if (self.Model.AnimEventListener)
					{
						self.Model.AnimEventListener.PlayAssetEvent(sequence.InterruptEvents);
					}
				}
			}

			if (self.HasComponent(AIComponentFlags.Sense))
			{
				if (senseModifier)
				{
					self.Sense.RemoveSenseModifier(senseModifier);
				}
			}

			// Interrupted sequences also start their per-sequence cooldown.
			AICombatSequence aiSequence = sequence as AICombatSequence;
			if (aiSequence.Cooldown > 0)
			{
				cooldownHandler.AddTimer(sequence.SequenceId, aiSequence.Cooldown);
			}

			currentSequence = null;
			currentState = null;

			stateTimer = 0;
			stateIndex = -1;

			inAction = false;

			// Clearing the loop flag keeps an interrupted loop from restarting.
			isLooping = false;
		}

		/// <summary>
		/// Ends the current sequence normally, without stopping its animation.
		/// </summary>
		public void EndSequence()
		{
			if (currentSequence)
			{
				EndSequence(currentSequence);
			}
		}

		void EndSequence(AIActionSequence sequence)
		{
			EndSequence(sequence, false);
		}

		void EndSequence(AIActionSequence sequence, bool stopAnimation)
		{
			// A looping sequence restarts instead of ending, and the entry flag is cleared after
			// the first pass. For example, StartAttack with looping true calls
			// SetAnimationCombatLoop(true, true), and each restart calls it with (true, false).
			if (isLooping)
			{
				if (isLoopingEntry)
				{
					isLoopingEntry = false;
				}
				SetSequence(currentSequence);
				return;
			}

			if (currentState && self.Equipment.TryGetWeapon(currentState.WeaponIndex, out AIWeapon weapon))
			{
				weapon.Interrupt();
			}

			if (self.HasModel)
			{
				self.Model.SetIKAimAutoUpdate(true);
				self.Model.ClearIK();
				if (stopAnimation)
				{
					self.Model.StopAnimation();
				}
				self.Model.SetAnimationAttackSpeed(1f);
				self.Model.SetAnimationAttackState(0);
				self.Model.SetAnimationCombatLoop(false, false);
				self.Model.ResetAnimationCullMode();
				self.Model.ResetOffscreenAnimation();
			}

			if (self.HasComponent(AIComponentFlags.Sense))
			{
				if (senseModifier)
				{
					self.Sense.RemoveSenseModifier(senseModifier);
				}
			}

			if (hasPausedAmbient)
			{
				if (self.HasComponent(AIComponentFlags.Sound))
				{
					// Starts the ambient channel again if a state stopped it.
					if (self.Sounds.TryGetChannelSource(EntitySoundChannels.Ambient, out var source))
					{
						source.Play();
					}
				}
				hasPausedAmbient = false;
			}

			AICombatSequence aiSequence = sequence as AICombatSequence;
			// The cooldown is keyed by SequenceId, and the range queries receive it through
			// cooldownHandler.
			if (aiSequence.Cooldown > 0)
			{
				cooldownHandler.AddTimer(sequence.SequenceId, aiSequence.Cooldown);
			}

			stateTimer = 0;
			stateIndex = -1;

			currentSequence = null;
			currentState = null;

			inAction = false;
		}

		#endregion

		#region State

		/// <summary>
		/// Lets outside code jump to a state, but only while a sequence is active. The parameter
		/// shadows the field, and the field stays unchanged.
		/// </summary>
		public void SetState(int stateIndex)
		{
			if (inAction && currentSequence)
			{
				if (currentSequence.TryGetState(stateIndex, out AIActionState state))
				{
					SetState(state as AICombatState);
				}
			}
		}

		void SetState(AICombatState state)
		{
			currentState = state;
			stateTimer = 0f;
			float stateTimeDuration = state.Duration;
			// For example, Delay 0.2 + Duration 0.5 + ExitTime 0.3 gives a stateTime of 1.0.
			stateTime = state.Delay + stateTimeDuration + state.ExitTime;

			// Same speed product that UpdateSequence uses. It is applied to every animation this
			// state plays.
			float attackSpeedMod = currentSequence.Speed * state.Speed * GetAttackSpeedModifier(state);

			bool useWeapon = false;
			AIWeapon weapon = null;
			var weaponPropertyCount = state.WeaponPropertyCount;

			// The aim target is refreshed for each state from that state's config.
			SetAimTarget(state.AimTarget);

			// Entry checks run only for interruptible states. The checks, in order, are target
			// line of sight or a lost target, then weapon line of sight, then each weapon
			// property.
			if (state.Interruptible != 0)
			{
				bool interrupt = false;

				// Casts from the state's pivot bone to the target position, or fails when the
				// targeting component has lost its target.
				if (
					(state.ShouldInterrupt(AIInterruptFlags.LOS) && !CanLOS(state.PivotBone, targetInfo.GetPosition(), state.BlockLayer)) ||
					(state.ShouldInterrupt(AIInterruptFlags.Target) && self.HasComponent(AIComponentFlags.Targeting) && !self.Targeting.HasTarget)
				)
				{
					cooldownTimer = LOSCancelCooldown;
					interrupt = true;
				}

				if (!interrupt && state.UseWeapon && self.HasComponent(AIComponentFlags.Equipment))
				{
					useWeapon = self.Equipment.TryGetWeapon(state.WeaponIndex, out weapon);
					if (useWeapon && !CanLOS(state.WeaponLOS, weapon))
					{
						cooldownTimer = LOSCancelCooldown;
						interrupt = true;
					}
				}

				if (!interrupt && weaponPropertyCount > 0)
				{
					for (int i = 0; i < weaponPropertyCount; i++)
					{
						if (!CanPlayWeaponProperty(state.GetWeaponProperty(i)))
						{
							interrupt = true;
							break;
						}
					}
				}

				if (interrupt)
				{
					// Reads the field stateIndex. At index 0 the sequence is interrupted without
					// animation cancel or interrupt events; at later states both happen. The
					// return skips all state setup.
					Interrupt(stateIndex > 0);
					return;
				}
			}

			if (state.AllowMotion)
			{
				// Passing the state's delay makes UpdateMoveGoal stop the entity and clear its
				// path until the delay has passed.
				UpdateMoveGoal(state, 0f, state.Delay);
			}

			if (self.HasComponent(AIComponentFlags.Sense))
			{
				// A state's modifier replaces the previous one. A state without a modifier removes
				// the previous one.
				if (state.SenseModifier)
				{
					if (senseModifier)
					{
						self.Sense.RemoveSenseModifier(senseModifier);
					}
					senseModifier = state.SenseModifier;
					self.Sense.AddSenseModifier(senseModifier);
				}
				else if (senseModifier)
				{
					self.Sense.RemoveSenseModifier(senseModifier);
				}
			}

			if (self.HasModel)
			{
				var animParams = self.Model.GetAnimationParams();
				var gripLayerId = self.Model.GetGripLayerId();

				AIAnimationPlayProperty animProperty;
				int length = state.AnimationProperties.Length;
				// Plays only properties valid for the model's grip layer that resolve to a clip.
				for (int i = 0; i < length; i++)
				{
					animProperty = state.AnimationProperties[i];
					if (animProperty.HasValidPropertyId(gripLayerId))
					{
						int animHash = animProperty.GetAnimationHash();
						if (self.Model.TryGetAnimationClip(animHash, out var clip))
						{
							animParams.SetParameters(animProperty);
							animParams.speed = attackSpeedMod;

							if (state.AddAnimationDuration)
							{
								// The first clip and every non-queued clip extend the state. For
								// example, a stateTime of 1.0 with a first clip of 0.8 becomes
								// 1.8, and a queued second clip of 0.6 leaves it at 1.8.
								if (i == 0 || animParams.orderFlags != AnimationOrderFlags.Queue)
								{
									float extraDuration = clip.length;
									stateTime += extraDuration;
									stateTimeDuration += extraDuration;
								}
							}

							self.Model.PlayAnimation(clip, animParams);
							animParams.Clear();
						}
					}
				}

				self.Model.PlayFXArray(state.FX, self.gameObject);
			}

			if (state.SoundAsset && self.HasComponent(AIComponentFlags.Sound))
			{
				// The ambient channel is stopped while the state sound plays and flagged so that
				// EndSequence or CancelAttack start it again.
				if (self.Sounds.IsChannelPlaying(EntitySoundChannels.Ambient))
				{
					self.Sounds.StopChannel(EntitySoundChannels.Ambient);
					hasPausedAmbient = true;
				}
				self.Sounds.PlaySound(state.SoundAsset, state.SoundChannel);
			}

			if (state.SoundCue.HasCueId)
			{
				soundParams.Clear();
				// The state's sound cue is played with the current target as instigator.
				soundParams.instigator = targetInfo.target;
				self.Sounds.PlaySoundCue(state.SoundCue, soundParams);
			}

			if (state.PlayGruntCue)
			{
				self.Sounds.PlayGruntCue(state.GruntType);
			}

			if (state.AimIK.Enabled)
			{
				self.Model.SetIKTarget(state.AimIK, targetInfo);
			}

			// Perform each weapon property, or use weapon
			if (weaponPropertyCount > 0)
			{
				for (int i = 0; i < weaponPropertyCount; i++)
				{
					PlayWeaponProperty(state.GetWeaponProperty(i), targetInfo, state.Speed, stateTimeDuration);
				}
			}
			else if (useWeapon)
			{
				weapon.SetTarget(targetInfo);
				weapon.SetAttackSpeedModifier(state.Speed);
				// A new attack is chosen only when the weapon is not already attacking. Otherwise
				// the weapon is told to go to its next state, if the state asks for that.
				if (weapon.Action != WeaponActions.Attack) // Don't get a new attack if we're in an attack already
				{
					bool foundAttack = false;
					int specificAttackIndex = state.AttackIndex;

					WeaponAttack attack;
					if (state.AttackIndexMin != state.AttackIndexMax)
					{
						// Searches upward from AttackIndex, not AttackIndexMin, up to
						// AttackIndexMax. For example, with AttackIndex 1 and max 3, where attack
						// 1 is missing and attack 2 exists, attack 2 starts. When Min equals Max,
						// only AttackIndex is tried.
						while (specificAttackIndex <= state.AttackIndexMax && !foundAttack)
						{
							if (weapon.TryGetAttack(specificAttackIndex, out attack))
							{
								foundAttack = true;
							}
							else
							{
								specificAttackIndex++;
							}
						}
					}
					else
					{
						if (weapon.TryGetAttack(specificAttackIndex, out attack))
						{
							foundAttack = true;
						}
					}

					if (foundAttack)
					{
						weapon.StartAttack(specificAttackIndex, state.SequenceIndex);
					}
				}
				else if (state.GoToNextState)
				{
					weapon.GoToNextState = true;
				}
			}
		}

		bool CanPlayWeaponProperty(AICombatStateWeaponProperty property)
		{
			// The weapon is found by type first, then by index. With no weapon found, or no
			// line-of-sight condition, the property passes.
			if (self.Equipment.TryGetWeapon(property.WeaponType, out WeaponEntity weapon) || self.Equipment.TryGetWeapon(property.WeaponIndex, out weapon))
			{
				if (property.LineOfSightCondition.enabled)
				{
					if (!CanLOS(property.LineOfSightCondition, weapon))
					{
						cooldownTimer = LOSCancelCooldown;
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A weapon that is already attacking either switches to a different AttackId, progresses
		/// its sequence or jumps to a state. An idle weapon starts either the given AttackId or a
		/// valid index in the min..max range.
		/// </summary>
		public void PlayWeaponProperty(AICombatStateWeaponProperty property, TargetInfo targetInfo, float attackSpeedModifier, float stateDuration)
		{
			if (self.Equipment.TryGetWeapon(property.WeaponType, property.WeaponIndex, out WeaponEntity weapon) || self.Equipment.TryGetWeapon(property.WeaponIndex, out weapon))
			{
				weapon.SetTarget(targetInfo);
				weapon.SetAttackSpeedModifier(attackSpeedModifier);
				if (property.ApplyDuration)
				{
					weapon.SetNextStateTime(stateDuration);
				}

				if (weapon.Action == WeaponActions.Attack)
				{
					if (property.AttackId != 0 && !weapon.IsCurrentAttack(property.AttackId) && weapon.TryGetAttack(property.AttackId, out WeaponAttack newAttack))
					{
						weapon.Interrupt();
						weapon.StartAttack(newAttack, property.SequenceIndex, property.StateIndex);
					}
					else if (property.ProgressSequence)
					{
						weapon.ProgressSequence();
					}
					else if (property.StateIndex != -1)
					{
						weapon.SetState(property.StateIndex);
					}
				}
				else
				{
					if (property.AttackId != 0)
					{
						if (weapon.TryGetAttack(property.AttackId, out WeaponAttack attack))
						{
							weapon.StartAttack(attack, property.SequenceIndex, property.StateIndex);
						}
					}
					else
					{
						int attackIndex;
						if (weapon.TryGetValidAttackIndex(property.AttackIndexMin, property.AttackIndexMax, out attackIndex))
						{
							// Negative sequence and state indices are raised to 0. For example, -1
							// becomes 0.
							int specificSequenceIndex = Mathf.Max(property.SequenceIndex, 0);
							int specificStateIndex = Mathf.Max(property.StateIndex, 0);
							weapon.StartAttack(attackIndex, specificSequenceIndex, specificStateIndex);
						}
					}
				}
			}
		}

		#endregion

		// Returns true if any of the state's end conditions is met.
		bool HasMetStateConditions(AIActionState state)
		{
			// Any single met condition ends the state. A state with neither flag never ends
			// through this check. Duration compares the scaled stateTimer with stateTime.
			if (state.HasCondition(AIActionConditionFlags.Duration))
			{
				if (stateTimer >= stateTime)
				{
					return true;
				}
			}

			if (state.HasCondition(AIActionConditionFlags.Range))
			{
				Vector3 targetPoint = targetInfo.GetPosition();
				// Horizontal distance only. For example, with RangeMin 2, a target 1.5 m away ends
				// the state.
				if (MathHelper.DistanceXZ(self.Position, targetPoint) <= state.RangeMin)
				{
					return true;
				}
			}

			return false;
		}

		#region Movement

		public bool InAttackRangeMax(float distance, float height)
		{
			return config.InRangeMax(distance, height);
		}

		/// <summary>
		/// These overloads default the origin to originTr, the target type to All and, where not
		/// given, requireLOS to true.
		/// </summary>
		public bool InAttackRange(Vector3 targetPoint, AITargetSize targetSize)
		{
			return InAttackRange(originTr.position, targetPoint, targetSize);
		}

		public bool InAttackRange(Vector3 targetPoint, bool requireLOS, AITargetSize targetSize)
		{
			return InAttackRange(originTr.position, targetPoint, targetSize, AITargetTypes.All, requireLOS);
		}

		public bool InAttackRange(Vector3 goalPoint, Vector3 targetPoint, AITargetSize targetSize)
		{
			return InAttackRange(goalPoint, targetPoint, targetSize, AITargetTypes.All, true);
		}

		public bool InAttackRange(Vector3 targetPoint, AITargetSize targetSize, AITargetTypes targetType, bool requireLOS)
		{
			return InAttackRange(originTr.position, targetPoint, targetSize, targetType, requireLOS);
		}

		public bool InAttackRange(Vector3 goalPoint, Vector3 targetPoint, AITargetSize targetSize, AITargetTypes targetType, bool requireLOS)
		{
			// Only casts a sightline when it is required; otherwise line of sight is assumed.
			bool hasLOS = requireLOS ? self.Sense.CastSightline(targetPoint, false) : true;

			Vector3 xzPosition = targetPoint;
			xzPosition.y = 0f;
			Vector3 xzGoal = goalPoint;
			xzGoal.y = 0f;
			// Measured as squared horizontal distance plus absolute height difference. For
			// example, a goal at (0,0,0) and a target at (3,2,4) give a squared distance of 25 (5
			// m) and a height difference of 2.
			float sqrDistance = Vector3.SqrMagnitude(xzPosition - xzGoal);
			float heightDistance = Mathf.Abs(targetPoint.y - goalPoint.y);

			float totalTargetTime = self.HasComponent(AIComponentFlags.Targeting) ? self.Targeting.TargetTotalTime : 0f;

			bool crouched = self.HasComponent(AIComponentFlags.Mobility) && self.Mobility.IsCrouched;
			if (requireLOS)
			{
				// The matching sequences are written into sequenceList for the random-pick
				// StartAttack overloads.
				return config.TryGetSequencesInRange(self, sqrDistance, heightDistance, hasLOS, targetSize, targetType, crouched, cooldownHandler, aiList,
					totalTargetTime, self.Position, ref sequenceList);
			}
			else
			{
				return config.TryGetSequencesInRange(self, sqrDistance, heightDistance, targetSize, targetType, crouched, cooldownHandler, aiList,
					totalTargetTime, self.Position, ref sequenceList);
			}
		}

		public bool InAttackRange(AimTarget aimTarget)
		{
			// Always casts a sightline, and uses the aim target's own size.
			bool hasLOS = self.Sense.CastSightline(aimTarget, false);

			Vector3 position = originTr.position;

			Vector3 xzPosition = aimTarget.TargetPoint;
			xzPosition.y = 0f;
			Vector3 xzGoal = position;
			xzGoal.y = 0f;
			float sqrDistance = Vector3.SqrMagnitude(xzPosition - xzGoal);
			float heightDistance = Mathf.Abs(aimTarget.TargetPoint.y - position.y);

			bool crouched = self.HasComponent(AIComponentFlags.Mobility) && self.Mobility.IsCrouched;

			float totalTargetTime = self.HasComponent(AIComponentFlags.Targeting) ? self.Targeting.TargetTotalTime : 0f;

			if (config.TryGetSequencesInRange(self, sqrDistance, heightDistance, hasLOS, aimTarget.TargetSize, AITargetTypes.All, crouched, cooldownHandler, aiList,
				totalTargetTime, self.Position, ref sequenceList))
			{
				return true;
			}

			return false;
		}

		public float GetAttackRangeMax(Vector3 goalPoint, Vector3 targetPoint, AITargetSize targetSize, AITargetTypes targetType, bool requireLOS)
		{
			if (requireLOS)
			{
				self.Sense.CastSightline(aimTarget, false);
			}

			Vector3 xzPosition = targetPoint;
			xzPosition.y = 0f;
			Vector3 xzGoal = goalPoint;
			xzGoal.y = 0f;
			float sqrDistance = Vector3.SqrMagnitude(xzPosition - xzGoal);
			float heightDistance = Mathf.Abs(targetPoint.y - goalPoint.y);

			bool crouched = self.HasComponent(AIComponentFlags.Mobility) && self.Mobility.IsCrouched;

			float totalTargetTime = self.HasComponent(AIComponentFlags.Targeting) ? self.Targeting.TargetTotalTime : 0f;

			// Returns the config's maximum sequence range for these distances and does not fill
			// sequenceList.
			return config.GetSequenceMaxRange(self, sqrDistance, heightDistance, targetSize, targetType, crouched, cooldownHandler, aiList,
				totalTargetTime, self.Position);
		}

		public AIDistanceResult GetAttackRange(Vector3 targetPoint, AITargetTypes targetType, bool hasLOS, AIMotionPathableFlags pathableFlags, float outOfReachTime)
		{
			Vector3 position = originTr.position;

			Vector3 xzPosition = targetPoint;
			xzPosition.y = 0f;
			Vector3 xzGoal = position;
			xzGoal.y = 0f;
			float sqrDistance = Vector3.SqrMagnitude(xzPosition - xzGoal);
			float heightDistance = Mathf.Abs(targetPoint.y - position.y);

			bool crouched = self.HasComponent(AIComponentFlags.Mobility) && self.Mobility.IsCrouched;

			// Does not use target size, target time or sequenceList. It returns the config's range
			// result only.
			return config.GetSequenceRange(sqrDistance, heightDistance, targetType, hasLOS, crouched, pathableFlags, outOfReachTime);
		}

		public AIDistanceResult GetAttacksInRange(GameObject target, Vector3 targetPoint, AITargetSize targetSize, AITargetTypes targetType, float LOSTime, bool canMove, AIMotionPathableFlags pathableFlags, float outOfReachTime)
		{
			// Line of sight needs both a positive LOSTime and a clear sightline. For example, a
			// LOSTime of 1.2 with a blocked cast is passed on as 0.
			bool hasLOS = LOSTime > 0f;

			Vector3 position = originTr.position;

			Vector3 xzPosition = targetPoint;
			xzPosition.y = 0f;
			Vector3 xzGoal = position;
			xzGoal.y = 0f;
			float sqrDistance = Vector3.SqrMagnitude(xzPosition - xzGoal);
			float heightDistance = Mathf.Abs(targetPoint.y - position.y);

			float totalTargetTime = self.HasComponent(AIComponentFlags.Targeting) ? self.Targeting.TargetTotalTime : 0f;

			bool crouched = self.HasComponent(AIComponentFlags.Mobility) && self.Mobility.IsCrouched;

			if (target)
			{
				hasLOS &= self.Sense.CastSightline(targetPoint, target, false);
			}
			else
			{
				hasLOS &= self.Sense.CastSightline(targetPoint, false);
			}

			if (!hasLOS)
			{
				LOSTime = 0f;
			}

			// Also passes the enrage flag, and fills sequenceList.
			return config.GetSequencesInRange(self, sqrDistance, heightDistance, targetSize, targetType, 
				LOSTime, canMove, pathableFlags, outOfReachTime, isEnraged, totalTargetTime, crouched, cooldownHandler, aiList, totalTargetTime,
				self.Position, ref sequenceList);
		}

		void UpdateMoveGoal(AICombatState state, float percentage, float delay)
		{
			Vector3 point = targetInfo.GetPosition();
			float distance = MathHelper.DistanceXZ(self.Position, point);

			// The state's own stopping distance applies only to states that allow motion. Other
			// states use the config's.
			float stoppingDistance = state.AllowMotion ? state.Motion.StoppingDistance : config.StoppingDistance;
			bool isStopping = distance < stoppingDistance;

			float speedModifier = state.Motion.GetMoveSpeedModifier(percentage);
			float turnSpeedModifier = state.Motion.GetTurnSpeedModifier(stateTimer);

			Vector3 faceDir = point;
			// A path is built only when the entity is outside the stopping distance and past the
			// delay. When the path is complete, the face point becomes its end point.
			if (!isStopping && delay <= 0f)
			{
				if (self.Mobility.TryCreatePath(point, out movePath))
				{
					point = movePath.EndPoint;
					moveGoal.path = movePath;
					if (movePath.IsComplete)
					{
						faceDir = point;
					}
				}
				else
				{
					moveGoal.path.Clear();
				}
			}

			moveGoal.target = point;
			if (state.AllowMotion && delay <= 0f)
			{
				// The entity moves only when it is outside the stopping distance and the speed
				// curve is positive.
				moveGoal.speed = (!isStopping && speedModifier > 0f) ? state.Motion.MoveSpeedType : AIMoveSpeedType.Stopped;
				moveGoal.speedMod = speedModifier;
				moveGoal.accelerationMod = 1f;
				moveGoal.face.faceType = state.Motion.FaceType;
				moveGoal.face.target = faceDir;
				moveGoal.face.faceSpeedMod = turnSpeedModifier;
			}
			else
			{
				moveGoal.speed = AIMoveSpeedType.Stopped;
				moveGoal.speedMod = 1f;
				moveGoal.accelerationMod = 1f;
				// A stopped entity keeps facing the combat target when the state tracks aim.
				moveGoal.face.faceType = state.AimTracking > 0f ? AIFaceType.CombatTarget : AIFaceType.SetPosition;
				moveGoal.face.target = faceDir;
				moveGoal.face.faceSpeedMod = 1f;
			}

			// Clear move path
			if (isStopping || delay > 0f)
			{
				moveGoal.path.Clear();
			}

			self.Mobility.StoppingDistance = stoppingDistance;
			self.Mobility.SetMoveGoal(moveGoal, isStopping, true);
		}

		#endregion

		#region Aiming

		void SetAimTarget(AimTargetConfig aimTargetConfig)
		{
			// Only object targets get an aim target: the configured one when available, otherwise
			// index 0. Point targets keep it null.
			targetInfo.targetPosition = targetPoint;
			if (targetObj)
			{
				targetInfo.target = targetObj;
				targetInfo.aimTarget = null;
				if (targetModel)
				{
					if ((aimTargetConfig && targetModel.TryGetAimTarget(aimTargetConfig, out aimTarget)) || targetModel.TryGetAimTarget(0, out aimTarget))
					{
						targetInfo.aimTarget = aimTarget;
					}
				}
			}
		}

		void TrackAimTarget(AICombatState state, float deltaTime)
		{
			var targetPoint = targetInfo.GetPosition();

			if (targetObj)
			{
				// Get new target position
				if (aimTarget)
				{
					// The target point is refreshed each frame from the aim target or the target's
					// transform. Without an object target, the stored point is used.
					targetPoint = aimTarget.TargetPoint;
				}
				else
				{
					targetPoint = targetObj.transform.position;
				}

				// Calculate new target offset
				if (state.AimLeadAmount != Vector3.zero)
				{
					if (targetEntity != null)
					{
						if (targetEntity.TryGetComponent(out EntityMobility targetMobility))
						{
							var normalizedVelocity = targetMobility.GetMotionVelocity().normalized;
							// The lead amount is scaled per axis by the direction of the target's
							// motion; speed is ignored. For example, a lead of (0.5,0,0.5) and a
							// velocity of (4,0,3), normalised to (0.8,0,0.6), give an offset of
							// (0.4,0,0.3). A still target gives zero.
							var offset = new Vector3(
								state.AimLeadAmount.x * normalizedVelocity.x, 
								state.AimLeadAmount.y * normalizedVelocity.y, 
								state.AimLeadAmount.z * normalizedVelocity.z
							);
							targetInfo.targetOffset = offset;
						}
					}
				}
			}
			else
			{
				targetPoint = this.targetPoint;
			}

			targetInfo.targetPosition = targetPoint;
			if (state.AimIK.Enabled)
			{
				// IK is updated only when its conditions allow it.
				if (HasAimIKConditions(state.AimIK))
				{
					self.Model.UpdateIKTarget(state.AimIK, targetInfo);
					self.Model.UpdateIK(state.AimIK.BoneTarget, deltaTime);
				}
			}
		}

		#endregion

		#region Check Conditions

		bool HasAimIKConditions(AimIKParams aimIK)
		{
			// The only condition checked is NoUserCrouch, which blocks IK while crouched.
			if (aimIK.ConditionFlags != 0)
			{
				if (aimIK.HasConditionFlags(AimIKConditionFlags.NoUserCrouch))
				{
					if (self.HasComponent(AIComponentFlags.Mobility))
					{
						if (self.Mobility.IsCrouched)
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Check line of sight between the bones of the owner or the weapon
		/// </summary>
		/// <param name="LOS"></param>
		/// <param name="weapon"></param>
		/// <returns></returns>
		bool CanLOS(EntityBoneLOSParams LOS, WeaponEntity weapon)
		{
			// A disabled check passes. Missing bones fall back to the entity transform, and
			// identical start and end bones skip the cast.
			if (LOS.enabled)
			{
				Transform startBone;
				if (LOS.startTarget.useOwnerModel)
				{
					if (!self.Model.TryGetBone(LOS.startTarget.bone, out startBone))
					{
						startBone = self.Transform;
					}
				}
				else
				{
					if (!weapon.Model.TryGetBone(LOS.startTarget.bone, out startBone))
					{
						startBone = self.Transform;
					}
				}

				Transform endBone;
				if (LOS.endTarget.useOwnerModel)
				{
					if (!self.Model.TryGetBone(LOS.endTarget.bone, out endBone))
					{
						endBone = self.Transform;
					}
				}
				else
				{
					if (!weapon.Model.TryGetBone(LOS.endTarget.bone, out endBone))
					{
						endBone = self.Transform;
					}
				}

				if (startBone != endBone)
				{
					// Any physics hit on the block layers counts as blocked.
					if (UnityEngine.Physics.Linecast(startBone.position, endBone.position, LOS.blockLayer))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Check line of sight from a bone of the owner to a target position
		/// </summary>
		/// <param name="boneConfig"></param>
		/// <param name="targetPosition"></param>
		/// <param name="blockLayer"></param>
		/// <returns></returns>
		public bool CanLOS(EntityBoneConfig boneConfig, Vector3 targetPosition, LayerMask blockLayer)
		{
			// A null bone config or an empty layer mask passes. A missing model or bone also
			// passes.
			if (boneConfig == null || blockLayer == 0)
			{
				return true;
			}

			if (self.Model && self.Model.TryGetBone(boneConfig, out Transform bone))
			{
				if (UnityEngine.Physics.Linecast(bone.position, targetPosition, blockLayer))
				{
					return false;
				}
			}
			return true;
		}

		#endregion

		#region Start Attack

		public bool StartAttack(GameObject target)
		{
			return StartAttack(target, false);
		}

		/// <summary>
		/// Returns false only when the entity is not in control or a delay is active. It returns
		/// true even when sequenceList is empty and no sequence starts. The attack interval is set
		/// in both cases.
		/// </summary>
		public bool StartAttack(GameObject target, bool looping)
		{
			if (!self.InControl || delayTimer > 0f)
			{
				return false;
			}

			attackIntervalTimer = config.IntervalTime;
			SetTarget(target);
			if (config.SequenceCount > 0)
			{
				if (sequenceList.Count > 0)
				{
					int randomSequenceIndex = MathHelper.RandomInt(0, sequenceList.Count);
					AICombatSequence nextSequence = sequenceList[randomSequenceIndex];
					if (nextSequence)
					{
						isLooping = looping;
						isLoopingEntry = true;
						SetSequence(nextSequence);
					}
				}
			}
			return true;
		}

		public void StartAttack(Vector3 targetPoint)
		{
			StartAttack(targetPoint, false);
		}

		public void StartAttack(Vector3 targetPoint, bool looping)
		{
			if (!self.InControl || delayTimer > 0f)
			{
				return;
			}

			attackIntervalTimer = config.IntervalTime;
			SetTarget(targetPoint);
			if (config.SequenceCount > 0)
			{
				if (sequenceList.Count > 0)
				{
					int randomSequenceIndex = MathHelper.RandomInt(0, sequenceList.Count - 1);
					AICombatSequence nextSequence = sequenceList[randomSequenceIndex];
					if (nextSequence)
					{
						isLooping = looping;
						isLoopingEntry = true;
						SetSequence(nextSequence);
					}
				}
			}
		}

		public void StartAttack(GameObject target, Vector3 targetPosition)
		{
			if (!self.InControl || delayTimer > 0f)
			{
				return;
			}

			SetTarget(target, targetPosition);
			if (config.SequenceCount > 0)
			{
				if (sequenceList.Count > 0)
				{
					int randomSequenceIndex = MathHelper.RandomInt(0, sequenceList.Count - 1);
					AICombatSequence nextSequence = sequenceList[randomSequenceIndex];
					if (nextSequence)
					{
						SetSequence(nextSequence);
					}
				}
			}
		}

		/// <summary>
		/// Unlike the other overloads, this one skips the InControl and delay checks and does not
		/// set the attack interval.
		/// </summary>
		public void StartAttack(GameObject target, AimTargetConfig aimTarget)
		{
			SetTarget(target, aimTarget);
			SetAimTarget(aimTarget);
			if (config.SequenceCount > 0)
			{
				if (sequenceList.Count > 0)
				{
					int randomSequenceIndex = MathHelper.RandomInt(0, sequenceList.Count - 1);
					AICombatSequence nextSequence = sequenceList[randomSequenceIndex];
					if (nextSequence)
					{
						SetSequence(nextSequence);
					}
				}
			}
		}

		/// <summary>
		/// The given sequence is used directly, without reading sequenceList. The attack interval
		/// is not set.
		/// </summary>
		public void StartAttack(GameObject target, AICombatSequence sequence)
		{
			if (!self.InControl || delayTimer > 0f)
			{
				return;
			}

			SetTarget(target);
			if (sequence)
			{
				SetSequence(sequence);
			}
		}

		public void StartAttack(GameObject target, Vector3 targetPosition, AICombatSequence sequence)
		{
			if (!self.InControl || delayTimer > 0f)
			{
				return;
			}

			SetTarget(target, targetPosition);
			if (sequence)
			{
				SetSequence(sequence);
			}
		}

		public void StartAttack(GameObject target, Vector3 targetPosition, AICombatSequence sequence, bool looping)
		{
			if (!self.InControl || delayTimer > 0f)
			{
				return;
			}

			SetTarget(target, targetPosition);
			// Loop flags are set before SetSequence, which passes them to the model.
			isLooping = looping;
			isLoopingEntry = true;
			if (sequence)
			{
				SetSequence(sequence);
			}
		}

		/// <summary>
		/// Starts a weapon attack directly, without a combat sequence.
		/// </summary>
		public void StartWeaponSequence(int weaponIndex, int attackIndex, int sequenceIndex)
		{
			if (self.Equipment.TryGetWeapon(weaponIndex, out AIWeapon weapon))
			{
				weapon.StartAttack(attackIndex, sequenceIndex);
			}
		}

		#endregion

		#region Target

		public void SetTarget(Vector3 point)
		{
			// The target is cleared first, so stale entity, model and aim target references never
			// carry over.
			ClearTarget();
			targetPoint = point;
			targetInfo.target = null;
			targetInfo.targetPosition = point;
			targetInfo.aimTarget = null;
			targetObj = null;
		}

		public void SetTarget(GameObject target)
		{
			ClearTarget();
			targetPoint = target.transform.position;
			targetInfo.target = target;
			targetInfo.targetPosition = targetPoint;
			targetObj = target;
			// The target's entity and model are cached for later aim-target lookups. targetModel
			// stays null when the entity has no model.
			if (target.TryFindEntity(out targetEntity))
			{
				if (targetEntity.Model)
				{
					targetModel = targetEntity.Model;
				}
			}
		}

		public void SetTarget(GameObject target, Vector3 targetPosition)
		{
			ClearTarget();
			targetPoint = targetPosition;
			targetObj = target;
			targetInfo.target = target;
			targetInfo.targetPosition = targetPosition;

			if (target.TryFindEntity(out targetEntity))
			{
				if (targetEntity.Model)
				{
					targetModel = targetEntity.Model;
				}
			}
		}

		public void SetTarget(GameObject target, AimTargetConfig aimTargetType)
		{
			ClearTarget();
			targetObj = target;
			targetInfo.target = target;
			if (target.TryFindEntity(out targetEntity))
			{
				if (targetEntity.Model)
				{
					// The aim target goes straight into targetInfo. The aimTarget field stays
					// null.
					if (targetEntity.Model.TryGetAimTarget(aimTargetType, out var aimTarget))
					{
						targetInfo.aimTarget = aimTarget;
					}
				}
			}
		}

		public void ClearTarget()
		{
			targetInfo.Clear();
			targetPoint = Vector3.zero;
			targetObj = null;
			targetEntity = null;
			targetModel = null;
			aimTarget = null;
		}

		#endregion

		public void CancelAttack()
		{
			if (inAction)
			{
				if (self.Model)
				{
					// The animation is left running while the entity flinches, so the flinch keeps
					// playing.
					if (!self.Health.IsFlinching)
					{
						self.Model.CancelAnimation();
					}
					self.Model.ClearIK();
					self.Model.SetAnimationCombatLoop(false, false);
					self.Model.ResetGripBlendPosition();
					self.Model.ResetOffscreenAnimation();
					self.Model.ResetAnimationCullMode();
				}

				if (hasPausedAmbient)
				{
					if (self.HasComponent(AIComponentFlags.Sound))
					{
						self.Sounds.PlayChannel(EntitySoundChannels.Ambient);
					}
					hasPausedAmbient = false;
				}

				if (self.HasComponent(AIComponentFlags.Sense))
				{
					if (senseModifier)
					{
						self.Sense.RemoveSenseModifier(senseModifier);
					}
				}

				// Resets progress and flags only. No sequence cooldown is added, and no weapon
				// interrupt or interrupt events happen.
				stateTimer = 0;
				stateIndex = -1;
				attackIndex = 0;
				updateType = UpdateFrameTypes.Update;
				inAction = false;
				isLooping = false;
				wasInterrupted = false;
			}
		}

		/// <summary>
		/// Lets the next attack start without waiting for the interval.
		/// </summary>
		public void ResetAttackInterval()
		{
			attackIntervalTimer = 0f;
		}

		#region Events

		/// <summary>
		/// Gets and plays current InterruptEvents array if not null.
		/// </summary>
		public void PlayInterruptEvents()
		{
			if (currentState && currentState.InterruptEvents.Length > 0)
			{
				for (int i = 0; i < currentState.InterruptEvents.Length; i++)
				{
					PlayInterruptEvent(currentState.InterruptEvents[i]);
				}
			}
		}

		/// <summary>
		/// Spawns the event's projectile at the attachment bone's offset, falling back to the model
		/// transform, with the global spawn flag raised only around creation. The projectile is
		/// owned by this entity, marked thrown, and armed with the cook time when the event asks
		/// for it.
		/// </summary>
		void PlayInterruptEvent(AICombatStateInterruptEvent interruptEvent)
		{
			if (interruptEvent.Projectile)
			{
				EntityBoneAttachParams attachParams = interruptEvent.Attachment;
				EntitySkeletalModel model = self.Model;
				if (!model.TryGetBone(interruptEvent.Attachment.TargetBone, out Transform bone))
				{
					bone = model.Transform;
				}

				Vector3 spawnPoint = bone.TransformPoint(attachParams.PositionOffset);
				Quaternion spawnRotation = bone.rotation * attachParams.RotationOffset;
				SaveLoadManager.SetGlobalSpawnFlag(true);
				ProjectileEntity projectileEntity = interruptEvent.Projectile.CreateEntity<ProjectileEntity>(spawnPoint, spawnRotation, true);
				SaveLoadManager.SetGlobalSpawnFlag(false);
				projectileEntity.SetOwnerEntity(self);
				projectileEntity.SetThrown(true);
				if (interruptEvent.ApplyCookTime)
				{
					projectileEntity.ArmTrigger(interruptEvent.CookTime);
				}
				projectileEntity.PlayFX();
			}
		}

		#endregion

		#region Components

		public bool TryGetSequence(string sequenceId, out AICombatSequence sequence)
		{
			return config.TryGetSequence(sequenceId, out sequence);
		}

		#endregion

		#region Events

		void OnTakeDamage(DamageEventInfo damageEvent)
		{
			// Dead or already enraged entities ignore damage here. Enrage is tried first, and an
			// immediate enrage skips morale. A deferred enrage returns false, so morale still
			// applies: for example, a receive-damage modifier of -0.1 lowers the rating from 0.5
			// to 0.4.
			if (self.HasComponent(AIComponentFlags.Health))
			{
				if (self.Health.IsAlive)
				{
					if (!isEnraged)
					{
						// Handle enrage first
						if (TryEnrage(damageEvent))
						{
							return;
						}

						// Handle morale second
						if (config.Morale)
						{
							ModifyMoraleAmount(AIMoraleFlags.RecieveDamage);

							GameObject instigator = damageEvent.instigator;
							// A plead reaction is tried only when the instigator resolves to an
							// entity.
							if (instigator && instigator.TryFindEntity(out EntityBehaviour entity))
							{
								ReactReceiveDamage(entity);
							}
						}
					}
				}
			}
		}

		#endregion

		protected override void OnPreDestroy()
		{
			// Mirrors the subscription made in Start and removes the object from saving.
			if (self.HasComponent(AIComponentFlags.Health))
			{
				self.Health.OnTakeDamage -= OnTakeDamage;
			}

			SaveLoadManager.RemoveSaveObject(gameObject);
		}
	}
}
