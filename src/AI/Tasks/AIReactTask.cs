/*
 * Runs a reaction as a chain of timed states through a two-step tree. ShouldReact checks the
 * cancel conditions, and ShouldWait counts down the state timer and moves to the next state.
 * TrySetReaction starts a reaction at state 0 unless the running one is the same or compares
 * higher. SetState stops the entity and applies effects, sense modifiers, detection operations and
 * per-cycle animations and sounds. A reaction ends either by completing, which may chain an exit
 * reaction and add a cooldown, or by cancellation from alert, combat, fire, flinch or damage
 * flags. Both paths undo the added effect and sense modifier.
 */
using UnityEngine;

using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Effects;
using Elnevel.Animation;
using Elnevel.Sound;
using Elnevel.AI.Tasks;

namespace Elnevel.AI.Tasks
{
	/// <summary>
	/// Play a reaction animation and react
	/// </summary>
	public class AIReactTask : AITask
	{
		/// <summary>
		/// Recorded when a reaction starts; on cancel or completion, the idle ambient cue is
		/// replayed if this was set.
		/// </summary>
		private bool hadAmbientSound;
		/// <summary>
		/// Counts down either the current state's duration or the enter delay of a pending next
		/// state.
		/// </summary>
		private float actionTimer;
		private float durationTime;
		private int stateIndex;
		private int nextStateIndex;
		/// <summary>
		/// Number of repeats of the current looping state. It is reset when the state changes, and
		/// a value of zero gates the one-time setup in SetState.
		/// </summary>
		private int cycleCount;

		private GameObject target;
		private GameObject instigator;

		private AIMoveGoal moveGoal;

		private AIReaction reaction;
		private AIReactionState currentState;
		private AIReactionState nextState;
		private AIDetectOperation detectOperation;

		private EntityEffectInstance effectInstance;

		/// <summary>
		/// The one sense modifier this task currently has added, so it can be removed later.
		/// </summary>
		private AISenseModifierConfig reactionCurrentSenseModifier;

		public AIReactTask( AIReactConfig config, AIEntity ai ) : base(config, ai)
		{
			moveGoal		= new AIMoveGoal(ai.Position);

			// Reused for every detection operation that ApplyTargetProperty sends.
			detectOperation	= new AIDetectOperation(null);
		}

		public bool InAction { get; private set; }
		public AIReaction Reaction { get { return reaction; } }
		private bool InState { get; set; }
		private bool HasNextState { get; set; }
		private AIReactConfig config { get { return GetConfiguration<AIReactConfig>(); } }

		/// <summary>
		/// Only the reaction id, state index, timer and ambient flag are kept; everything else is
		/// rebuilt from the reaction on load.
		/// </summary>
		private struct StateData
		{
			public bool		ambient;
			public string	reactionId;
			public float	actionTimer;
			public int		stateIndex;
		}

		public override bool ShouldSave	{ get { return InAction; } }

		public override object SaveData()
		{
			var data = new StateData
			{
				ambient		= hadAmbientSound,
				reactionId	= string.Empty,
				actionTimer	= this.actionTimer,
				stateIndex	= this.stateIndex,
			};
			// A pending next state is saved as the current index, so loading enters it directly.
			if( HasNextState ) data.stateIndex = nextStateIndex;
			if( reaction != null ) data.reactionId = reaction.ReactId;

			return data;
		}

		public override void LoadData(object dataIn)
		{
			var data = (StateData)dataIn;

			// An empty id means no reaction was running when saved, so nothing is restored.
			if( data.reactionId == string.Empty )
				return;

			if( !owner.Think.TryGetReaction(data.reactionId, out var reaction) )
				return;

			this.reaction = reaction;

			if( reaction.StartFromFirstStateWhenLoading )
				stateIndex = 0;
			else
				stateIndex = data.stateIndex;

			if( reaction.TryGetState(stateIndex, out var state) )
			{
				SetState(stateIndex, state);
			}

			hadAmbientSound = data.ambient;
			// Restored after SetState, so the saved timer replaces the duration SetState just set.
			actionTimer		= data.actionTimer;
			InAction		= true;
		}

		public override ITaskTreeNode BuildTree()
		{
			var builder = new TaskTreeBuilder();

			return
			builder
				.Sequence("React")
					.Condition("InAction",	(t) =>	ShouldReact())
					.Condition("Wait",		(t) =>	ShouldWait())
				.End()
			.Build();
		}

		/// <summary>
		/// Only changes the stored move goal; it reaches Mobility the next time SetState sends that
		/// goal.
		/// </summary>
		public void SetFaceTarget(Vector3 target)
		{
			moveGoal.face.faceType	= AIFaceType.SetDirection;
			moveGoal.face.target	= (target - owner.transform.position).normalized;
		}

		public bool ShouldReact()
		{
			if( InAction && TryCancelReaction(GetCancelFlags()) )
				CancelReaction(true);

			return InAction;
		}

		private bool ShouldWait()
		{
			if( InAction )
			{
				// Example: a 2 s state followed by a state with a 0.5 s enter time. After 2 s,
				// SetNextState arms a 0.5 s timer, and SetState runs 0.5 s later. ShouldWait
				// returns false on each transition tick.
				actionTimer -= deltaTime;

				if( actionTimer > 0f )
					return true;

				if( HasNextState )
				{
					SetState(nextStateIndex, nextState);
				}
				else
				{
					// The out argument writes the nextState field directly.
					if( TryGetNextState(stateIndex, out var nextIndex, out nextState) )
						SetNextState(nextIndex, nextState);
					else
						TryComplete();
				}
			}

			return false;
		}

		public int ComparePriority(AIReaction reaction)
		{
			return this.reaction.ComparePriority(reaction);
		}

		public bool TrySetReaction(AIReaction reaction)
		{
			if( InAction )
			{
				// The same reaction requested again while running is refused.
				if( this.reaction == reaction || ComparePriority(reaction) > 0 )
					return false;
			}

			// A running reaction that meets the cancel conditions is cancelled here and the new
			// one is refused. With nothing running, TryCancelReaction returns false, so the new
			// reaction proceeds even under cancel conditions.
			if( TryCancelReaction(GetCancelFlags()) )
			{
				if( InAction ) InAction = false;

				return false;
			}

			this.reaction = reaction;
			stateIndex = 0;
			actionTimer = 0f;
			cycleCount = 0;

			if( owner.HasComponent(AIComponentFlags.Sound) )
				hadAmbientSound = owner.Sounds.IsChannelPlaying(EntitySoundChannels.Ambient);

			if( owner.HasModel )
				owner.Model.StopAnimation(AnimationNodeTypes.Queue, true);

			if( reaction.TryGetState(stateIndex, out var state) )
			{
				SetState(stateIndex, state);
			}

			InAction = true;
			return true;
		}

		private bool TryGetNextState(int index, out int nextIndex, out AIReactionState nextState)
		{
			// OneShot moves to the next index. Loop stays on the same index and counts a cycle
			// while the stim-tag requirements hold, and advances once they fail. Any other
			// playback repeats the index without counting. When no state exists at the resulting
			// index, the current state is cleared.
			if( InState )
			{
				switch( currentState.Playback )
				{
					case AIReactionPlaybackFlags.OneShot:	index++; break;

					case AIReactionPlaybackFlags.Loop:
						if( HasStateRequirements(currentState) ) cycleCount++;
						else index++;
						break;
				}

				if( reaction.TryGetState(index, out var state) )
				{
					nextIndex	= index;
					nextState	= state;
					return true;
				}
			}

			nextIndex	= index;
			nextState	= null;
			currentState = null;
			InState = false;
			return false;
		}

		private bool HasStateRequirements(AIReactionState state)
		{
			// A state with no requirements, or an owner with no stim receiver, counts as
			// satisfied.
			if( state.StimTagRequirementCount > 0 )
			{
				if( owner.TryGetComponent<EntityStimReceiver>(EntityComponentFlags.StimReceiver, out var receiver) )
				{
					if( !receiver.HasAnyStimTags(state.StimTagRequirement) )
						return false;
				}
			}

			return true;
		}

		private void SetNextState(int index, AIReactionState state)
		{
			var enterTime = state.EnterTime;

			// A positive enter time delays the state through the pending-state fields instead of
			// entering it now.
			if( enterTime > 0f )
			{
				nextState	= state;
				nextStateIndex	= index;
				actionTimer	= enterTime;
				HasNextState	= true;
			}
			else
			{
				SetState(index, state);
			}
		}

		private void SetState(int index, AIReactionState state)
		{
			// Re-entering the same state, as a loop does, keeps the count, so the one-time setup
			// below is skipped on repeats.
			if( currentState != state ) cycleCount = 0;

			currentState = state;
			stateIndex = index;
			InState = true;
			HasNextState = false;

			if( owner.HasComponent(AIComponentFlags.Combat) && owner.Combat.InAction )
				owner.Combat.Interrupt();

			durationTime	= GetStateDuration(state);
			actionTimer		= durationTime;

			if( cycleCount <= 0 )
			{
				if( owner.HasComponent(AIComponentFlags.Mobility) )
				{
					moveGoal.target					= owner.Position;
					moveGoal.speed					= AIMoveSpeedType.Stopped;
					owner.Mobility.SetMoveGoal(moveGoal);
				}

				if( state.ApplyEffect && owner.HasComponent(AIComponentFlags.Status) )
					effectInstance = owner.Effects.AddEffect(state.ApplyEffect, instigator);

				if( owner.HasComponent(AIComponentFlags.Sense) )
				{
					if( state.SenseModifier )
					{
						// Only one modifier is tracked, so a later state's modifier replaces the
						// previous one, which is removed from Sense first.
						if( reactionCurrentSenseModifier )
							owner.Sense.RemoveSenseModifier(reactionCurrentSenseModifier);
						reactionCurrentSenseModifier = state.SenseModifier;
						owner.Sense.AddSenseModifier(reactionCurrentSenseModifier);
					}
					else
					{
						if( reactionCurrentSenseModifier )
						{
							owner.Sense.RemoveSenseModifier(reactionCurrentSenseModifier);
							reactionCurrentSenseModifier = null;
						}
					}
				}

				var targetCount = state.TargetPropertyCount;
				if( targetCount > 0 )
					for( int i = 0; i < targetCount; i++ )
						ApplyTargetProperty(state.GetTargetProperty(i));
			}

			var propertyCount = state.CyclePropertyCount;
			if( propertyCount > 0 )
			{
				for( int i = 0; i < propertyCount; i++ )
				{
					var cycle = state.GetCycleProperty(i);

					// Plays every cycle when PlayEachCycle is set, otherwise only inside the
					// inclusive count range. Example: min 0 and max 2 play on the first three
					// entries.
					if( cycle.PlayEachCycle ||
						( cycleCount >= cycle.CycleCountMin && cycleCount <= cycle.CycleCountMax )
						)
						PlayCycleProperty(cycle);
				}
			}
		}

		private void PlayCycleProperty(AIReactionState.CycleProperty property)
		{
			if( owner.HasModel )
				owner.Model.PlayAnimationProperty(property.AnimationProperties);

			if( owner.HasComponent(AIComponentFlags.Sound) )
				owner.Sounds.PlayChannelActions(property.SoundChannelActions, actionTimer, target);
		}

		private void ApplyTargetProperty(AIReactionState.TargetProperty property)
		{
			if( owner.TryGetTarget(property.TargetFlag,
				property.DetectionSortFlags,
				property.ContactTimeMax,
				out var target)
				)
			{
				if( owner.HasComponent(AIComponentFlags.Sense) )
				{
					detectOperation.target = target;
					detectOperation.SetParameters(property.DetectionOperation);
					owner.Sense.ApplyDetectionOperation(detectOperation);
				}
			}
		}

		public void ResumeState()
		{
			// Plays the resume animation only when the reaction names one.
			if( reaction.ResumeAnimParams.AnimationId != string.Empty )
			{
				if( owner.Model )
					owner.Model.PlayAnimation(reaction.ResumeAnimParams);
			}
		}

		/// <summary>
		/// A found animation clip's length overrides the authored duration, and the combat modifier
		/// applies while a target is held. Example: a 1.5 s clip with a modifier of 0.5 gives 0.75
		/// s.
		/// </summary>
		private float GetStateDuration(AIReactionState state)
		{
			var duration = state.Duration;
			var mod = 1f;

			if( state.AnimationClipId != string.Empty && owner.HasModel &&
				owner.Model.TryGetAnimationClip(state.AnimationClipId, out var clip) )
			{
				duration = clip.length;
			}

			if( owner.HasComponent(AIComponentFlags.Targeting) && owner.Targeting.HasTarget )
				mod *= state.CombatDurationMod;

			return duration * mod;
		}

		public void SetTarget(GameObject target)
		{
			this.target = target;
		}

		public bool ShouldCancel()
		{
			return InAction && ShouldCancel(reaction);
		}

		/// <summary>
		/// With no active cancel flags, this always returns false. Otherwise the reaction's own
		/// flags are checked first, then its cancel properties.
		/// </summary>
		public bool ShouldCancel(AIReaction reaction)
		{
			var cancelFlags = GetCancelFlags();
			if( cancelFlags != AIReactionCancelFlags.None )
			{
				if( reaction.HasCancelFlags(cancelFlags) )
					return true;

				if( TryGetCancelProperty(cancelFlags, out var cancelProperty) )
					return true;
			}

			return false;
		}

		private AIReactionCancelFlags GetCancelFlags()
		{
			var flags = AIReactionCancelFlags.None;

			if( owner.HasComponent(AIComponentFlags.Sense) && owner.Sense.AlertLevel > AIAlertLevel.None )
				flags |= AIReactionCancelFlags.Alert;

			if( owner.HasComponent(AIComponentFlags.Targeting) && owner.Targeting.HasTarget )
				flags |= AIReactionCancelFlags.Combat;

			if( owner.HasComponent(AIComponentFlags.Flammable) && owner.Flammable.IsBurning )
				flags |= AIReactionCancelFlags.Fire;

			return flags;
		}

		private bool TryGetCancelProperty(AIReactionCancelFlags cancelFlags,
			out AIReactionCancelProperty property)
		{
			// Returns the first cancel property, in order, that matches any of the flags.
			var cancelCount = reaction.CancelPropertyCount;
			if( cancelCount > 0 )
			{
				for( int i = 0; i < cancelCount; i++ )
				{
					property = reaction.GetCancelProperty(i);
					if( property.HasCancelFlags(cancelFlags) )
						return true;
				}
			}

			property = null;
			return false;
		}

		public bool TryCancelReaction(AIReactionCancelFlags cancelFlags)
		{
			if( InAction && cancelFlags != AIReactionCancelFlags.None )
			{
				// Reaction-level flags cancel with a plain animation stop. A matching cancel
				// property instead plays its own animation and sound and may add a cooldown.
				if( reaction.HasCancelFlags(cancelFlags) )
				{
					CancelReaction(true);
					return true;
				}

				if( TryGetCancelProperty(cancelFlags, out var cancelProperty) )
				{
					CancelReaction(cancelProperty);
					return true;
				}
			}

			return false;
		}

		private void CancelReaction(AIReactionCancelProperty property)
		{
			if( InAction )
			{
				CancelReactionEffects();
				CancelReactionAnimation(property);
				if( owner.HasComponent(AIComponentFlags.Sound) )
					owner.Sounds.PlayChannelActions(property.SoundChannelActions, 0f, instigator);

				if( property.Cooldown > 0f )
					owner.Think.AddReactionCooldown(reaction, property.Cooldown);

				InAction = false;
			}
		}

		public void CancelReaction(bool stopAnimation)
		{
			if( InAction )
			{
				CancelReactionEffects();
				CancelReactionAnimation(stopAnimation);
				InAction = false;
			}
		}

		private void CancelReactionEffects()
		{
			if( effectInstance && owner.HasComponent(AIComponentFlags.Status) )
				owner.Effects.RemoveInstance(effectInstance);

			if( owner.HasComponent(AIComponentFlags.Sense) && reactionCurrentSenseModifier )
			{
				owner.Sense.RemoveSenseModifier(reactionCurrentSenseModifier);
				reactionCurrentSenseModifier = null;
			}

			if( reaction.ApplySearchCooldown && owner.Think.TryGetSearchTask(out var searchTask) )
				searchTask.ApplySearchCancelCooldown();

			if( hadAmbientSound && owner.HasComponent(AIComponentFlags.Sound) )
			{
				owner.Sounds.PlaySoundCue(AISoundCues.Ambient_Idle, EntitySoundChannels.Ambient);
				hadAmbientSound = false;
			}
		}

		private void CancelReactionAnimation(bool stopAnimation)
		{
			if( owner.HasModel && stopAnimation )
				owner.Model.StopAnimation(AnimationNodeTypes.Queue, false);
		}

		private void CancelReactionAnimation(AIReactionCancelProperty property)
		{
			if( owner.HasModel )
			{
				owner.Model.PlayAnimation(property.AnimationParameters);
				if( property.StopAnimation )
					owner.Model.StopAnimation(AnimationNodeTypes.Queue, false);
			}
		}

		/// <summary>
		/// Adds the end cooldown and undoes the effects. If a valid exit reaction is neither
		/// cancelled nor on cooldown, it is played and this returns false without calling Complete
		/// or resetting the index; otherwise the task resets and completes.
		/// </summary>
		private bool TryComplete()
		{
			if( reaction.Cooldown > 0f && reaction.ApplyCooldownOnEndOfReaction && owner.HasComponent(AIComponentFlags.Think) )
				owner.Think.AddReactionCooldown(reaction, reaction.Cooldown);

			CancelReactionEffects();
			InAction = false;

			if( reaction.ExitReactId != string.Empty && owner.Think.TryGetReaction(reaction.ExitReactId, out var exitReaction) )
			{
				if( !ShouldCancel(exitReaction) && !owner.Think.IsReactionOnCooldown(exitReaction) )
				{
					owner.Think.PlayReaction(exitReaction);
					return false;
				}
			}

			stateIndex = 0;
			actionTimer = 0f;
			Complete();

			return true;
		}

		/// <summary>
		/// Flinching and damage each cancel only through their own flag on the reaction or one of
		/// its cancel properties.
		/// </summary>
		public override void OnFlinch(DamageEventInfo damageEvent)
		{
			TryCancelReaction(AIReactionCancelFlags.Flinch);
		}

		public override void OnTakeDamage(DamageEventInfo damageEvent)
		{
			TryCancelReaction(AIReactionCancelFlags.Damage);
		}
	}
}
