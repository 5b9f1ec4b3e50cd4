/*
 * Handles damage, reactions and death for AI-controlled entities, on top of the shared
 * EntityHealth rules. OnAttacked is the main entry point. It builds a damage event, runs
 * TakeDamage, and then handles morale, betrayal, friendly-fire vocal cues and damage FX. Flinch
 * sets flinchTimer and remembers any Think reaction it interrupted, and UpdateFlinch resumes that
 * reaction when the timer ends. Sound and cooldown timers count down in OnUpdate, and ShouldSleep
 * keeps the component awake while most of them run. Most methods use self, which is only assigned
 * in OnEntityInitialize, so that call must come first.
 */
using System;
using System.Collections.Generic;
using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.FX;
using Elnevel.Sound;
using Elnevel.Utility;
using Elnevel.VFX;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using PropertyID = UnityEngine.PropertyName;
namespace Elnevel.Entity.AI;

public class AIHealth : EntityHealth
{
	/// <summary>
	/// Snapshot written by SaveData and read back by LoadData. It is boxed as object, and LoadData
	/// casts it back.
	/// </summary>
	private struct AIHealthData
	{
		/// <summary>
		/// True when a flinch had interrupted a Think reaction at save time.
		/// </summary>
		public bool reaction;

		/// <summary>
		/// Life as a fraction of the maximum. SaveData writes 0 for a dead entity, and LoadData
		/// treats 0 or less as dead.
		/// </summary>
		public float percentage;

		public float invincibilityTime;

		public int invincibilityFrames;

		/// <summary>
		/// LoadID of the interrupted react task. It is empty when no reaction was saved.
		/// </summary>
		public string reactId;
	}

	public Elnevel.Utility.DamageCounter damageCounter;

	private const float sneakFOVTime = 0.25f;

	private const float bloodSFXDelay = 0.5f;

	/// <summary>
	/// Seconds that pain cues are blocked after one plays. PlayDamageSound and both Flinch
	/// overloads assign it to painSFXTimer, and OnAttacked queues reaction cues behind the time
	/// left on that timer.
	/// </summary>
	private const float painSFXDelay = 0.3f;

	private const float painFireSFXCooldown = 15f;

	/// <summary>
	/// Minimum gap in seconds between reaction vocal cues played by OnAttacked.
	/// </summary>
	private const float reactSFXCooldown = 5f;

	private const float damageForce = 1f;

	private const float damageForceCoefficient = 0.5f;

	private const float damageForceMax = 25f;

	private const int deathHitFrameMax = 2;

	/// <summary>
	/// At most one betrayal hit is counted per second, whichever ally or player lands it.
	/// </summary>
	private const float betrayalDamageCooldown = 1f;

	/// <summary>
	/// Property ids registered in AddProperties. Setting either one with intValue above 0 triggers
	/// ReactBlind or ReactChoke.
	/// </summary>
	private static PropertyID blindPropertyId = "blind";

	private static PropertyID chokePropertyId = "choke";

	/// <summary>
	/// Ids used to look up the blind and choke reactions in the Think component.
	/// </summary>
	private static PropertyID blindReactPropertyId = "react_blind";

	private static PropertyID chokeReactPropertyId = "react_choke";

	/// <summary>
	/// Exit blend shared by both Flinch overloads on the body and grip layers: 0.15 with a fixed
	/// duration.
	/// </summary>
	private static Elnevel.Animation.AnimationPlayableTransitionParams flinchExitTransition = new Elnevel.Animation.AnimationPlayableTransitionParams(enabled: true, 0.15f, isFixedDuration: true);

	private bool hasDeathStarted;

	private bool isDeathFading;

	/// <summary>
	/// True while a flinch has interrupted a Think reaction that UpdateFlinch should resume. Flinch
	/// or LoadData sets it, and it is cleared when flinchTimer runs out.
	/// </summary>
	private bool inReaction;

	/// <summary>
	/// The sound timers below count down in OnUpdate while above 0. Any positive one keeps
	/// ShouldSleep false while the entity is alive.
	/// </summary>
	private float bloodSFXTimer;

	private float painSFXTimer;

	private float reactSFXTimer;

	private float deathTimer;

	/// <summary>
	/// Counts down in OnUpdate. OnAttacked counts a new betrayal hit only once it reaches 0 or
	/// less.
	/// </summary>
	private float betrayalDamageTimer;

	private int lastDamageAmount;

	private int deathHitFrameCount;

	/// <summary>
	/// React task and reaction captured at flinch time, or restored on load. They are read only
	/// while inReaction is true.
	/// </summary>
	private AIReactTask reactTask;

	private AIReaction reaction;

	/// <summary>
	/// Set in OnEntityInitialize with an as-cast, so it is null if the behaviour is not an
	/// AIEntity.
	/// </summary>
	private AIEntity self;

	public bool IsFlinching => flinchTimer > 0f;

	/// <summary>
	/// Lets other code read, delay or reset the pain-cue cooldown.
	/// </summary>
	public float PainSFXTimer
	{
		get
		{
			return painSFXTimer;
		}
		set
		{
			painSFXTimer = value;
		}
	}

	public AICorpse CorpseType => config.death.corpse;

	/// <summary>
	/// The base config cast to AIHealthConfig. The as-cast yields null when the config is of
	/// another type.
	/// </summary>
	private AIHealthConfig config => base.od as AIHealthConfig;

	/// <summary>
	/// Returns a boxed AIHealthData. A dead entity saves 0 so that LoadData restores it as dead.
	/// </summary>
	public override object SaveData()
	{
		AIHealthData result = new AIHealthData
		{
			reaction = inReaction,
			percentage = (isDead ? 0f : MathHelper.Round(base.LifePercentage, 2)),
			invincibilityTime = invincibilityTimer,
			invincibilityFrames = invincibilityFrames,
			reactId = string.Empty
		};
		// reactTask is set by Flinch or by a load that restores a reaction, so reactId is filled
		// only while a reaction is interrupted.
		if (inReaction)
		{
			result.reactId = reactTask.LoadID;
		}
		return result;
	}

	/// <summary>
	/// Accepts either the base EntityHealth.HealthData, which is converted, or AIHealthData. Any
	/// exception inside the try falls back to startPercentage, and then invincibility and reaction
	/// state are not restored.
	/// </summary>
	public override void LoadData(object dataIn)
	{
		try
		{
			// Checks the base format first, because a direct cast of a boxed HealthData to
			// AIHealthData would throw.
			AIHealthData healthData = ((!(dataIn is EntityHealth.HealthData oldHealthData)) ? ((AIHealthData)dataIn) : ConvertToAIFormat(oldHealthData));
			// Zero or less means dead. The entity is set dead at once, without creating a corpse
			// or playing death events.
			if (healthData.percentage <= 0f)
			{
				SetDead(dead: true, instant: true, createCorpse: false, playEvents: false);
			}
			else
			{
				SetLifePercentageOfMax(healthData.percentage);
				// A reaction is restored only if all four hold: the saved flag is set, a Think
				// component exists, the reaction is found by reactId, and a react task is
				// available. Otherwise inReaction is cleared, so UpdateFlinch will not resume
				// anything.
				if (healthData.reaction && self.HasComponent(AIComponentFlags.Think) && self.Think.TryGetReaction(healthData.reactId, out var savedReaction) && self.Think.TryGetReactTask(out reactTask))
				{
					reaction = savedReaction;
					inReaction = true;
				}
				else
				{
					inReaction = false;
				}
			}
			// Invincibility is restored for dead entities as well as living ones.
			invincibilityTimer = healthData.invincibilityTime;
			invincibilityFrames = healthData.invincibilityFrames;
		}
		catch
		{
			SetLifePercentageOfMax(startPercentage);
		}
		// Runs on every path, including the catch, so the amount counts as set and the properties
		// get registered.
		HasSetAmount = true;
		base.AddProperties();
	}

	/// <summary>
	/// The base format carries no reaction data, so reaction stays false and reactId keeps the
	/// struct default. LoadData then skips restoring a reaction.
	/// </summary>
	private AIHealthData ConvertToAIFormat(EntityHealth.HealthData healthData)
	{
		return new AIHealthData
		{
			percentage = healthData.percentage,
			invincibilityTime = healthData.invincibilityTime,
			invincibilityFrames = healthData.invincibilityFrames
		};
	}

	protected override void OnEntityInitialize()
	{
		base.OnEntityInitialize();
		// Every AI-specific method reads components through self. Methods called before this point
		// would find it null.
		self = entityBehaviour as AIEntity;
	}

	/// <summary>
	/// Registers the blind and choke properties after the base properties.
	/// </summary>
	protected override void AddProperties()
	{
		base.AddProperties();
		AddProperty(new EntityProperty(blindPropertyId, SetBlindPropertyValue, GetBlindPropertyResult));
		AddProperty(new EntityProperty(chokePropertyId, SetChokePropertyValue, GetChokePropertyResult));
	}

	/// <summary>
	/// Counts down every cooldown. The death delay is checked before the life-dependent timers and
	/// returns early once death completes.
	/// </summary>
	protected override void OnUpdate(float deltaTime)
	{
		if (damageSFXTimer > 0f)
		{
			damageSFXTimer -= deltaTime;
		}
		if (bloodSFXTimer > 0f)
		{
			bloodSFXTimer -= deltaTime;
		}
		if (painSFXTimer > 0f)
		{
			painSFXTimer -= deltaTime;
		}
		if (reactSFXTimer > 0f)
		{
			reactSFXTimer -= deltaTime;
		}
		if (betrayalDamageTimer > 0f)
		{
			betrayalDamageTimer -= deltaTime;
		}
		// The death completes on the update that brings the counter to 0. For example, a value of
		// 2 completes on the second update, after which the component is put to sleep.
		if (deathDelayFrames > 0)
		{
			deathDelayFrames--;
			if (deathDelayFrames <= 0)
			{
				OnDeathComplete();
				SetSleeping(true);
				return;
			}
		}
		// Invincibility, flinch and poise advance only while life is above 0.
		if (lifeAmount > 0)
		{
			if (invincibilityTimer > 0f)
			{
				invincibilityTimer -= deltaTime;
			}
			if (invincibilityFrames > 0)
			{
				invincibilityFrames--;
			}
			if (HasFlinchProperty)
			{
				UpdateFlinch(deltaTime);
			}
			if (HasPoiseProperty)
			{
				UpdatePoise(deltaTime);
			}
		}
	}

	/// <summary>
	/// Returns true only when no timer or cooldown that OnUpdate advances is pending. Life-related
	/// timers matter only while alive, and a pending death delay always keeps the component awake.
	/// </summary>
	protected override bool ShouldSleep()
	{
		if (lifeAmount > 0)
		{
			if (invincibilityTimer > 0f || invincibilityFrames > 0)
			{
				return false;
			}
			if (damageSFXTimer > 0f || bloodSFXTimer > 0f || painSFXTimer > 0f || reactSFXTimer > 0f)
			{
				return false;
			}
			if (HasFlinchProperty && (flinchTimer > 0f || flinchGlobalCooldown > 0f || flinchCooldowns.TimerCount > 0))
			{
				return false;
			}
			if (HasPoiseProperty && (poiseImmuneTimer > 0f || poiseTickTimer > 0f))
			{
				return false;
			}
		}
		if (deathDelayFrames > 0)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Only a confirmed backstab counts as critical here. IsBackstab already checks the flag, so
	/// the first test only avoids that call.
	/// </summary>
	public override bool IsCritical(AttackHitInfo hit)
	{
		if (hit.HasHitFlags(AttackHitFlags.Backstab) && IsBackstab(hit))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// A hit counts as a backstab only if it has the Backstab flag and this entity did not see the
	/// instigator. Once combat has been sensed, even Low sight counts as seeing; before that, High
	/// sight is needed. Dummies always take backstabs.
	/// </summary>
	protected override bool IsBackstab(AttackHitInfo hit)
	{
		if (!hit.HasHitFlags(AttackHitFlags.Backstab))
		{
			return false;
		}
		bool result = false;
		GameObject instigator = hit.instigator;
		bool dummyResult = true;
		bool sawInstigator = false;
		if (self.HasComponent(AIComponentFlags.Sense) && self.Sense.TryGetDetection(instigator, out var detection))
		{
			sawInstigator = detection.sightLevel >= (self.Sense.HasSensedCombat ? AIDetectLevel.Low : AIDetectLevel.High);
		}
		if (self.IsDummy)
		{
			result = dummyResult;
		}
		else if (!sawInstigator)
		{
			// When unseen, the hit is a backstab unless the instigator is the current target. With
			// no Targeting component or no target, it is always a backstab.
			result = ((!self.HasComponent(AIComponentFlags.Targeting) || !self.Targeting.HasTarget) ? true : (self.Targeting.GetTarget() != instigator));
		}
		return result;
	}

	/// <summary>
	/// Turns a backstab into a failure when the armor config protects against Backstab. In that
	/// case it may flinch, through the single-argument Flinch, and may spawn fail FX, but it still
	/// returns false.
	/// </summary>
	private bool TryBackstab(GameObject instigator, AttackHitInfo hit)
	{
		bool result = false;
		if (IsBackstab(hit))
		{
			result = true;
			if (config.armor.protection.HasFlag(AttackHitFlags.Backstab))
			{
				if (config.armor.flinchOnFail)
				{
					Flinch(hit.DamageEvent);
				}
				if (config.armor.failFX != null)
				{
					CreateHitFailFX(hit.point, hit.normal, instigator);
				}
				result = false;
			}
		}
		return result;
	}

	/// <summary>
	/// Reads the Headshot bit from the damage event's critical flags. No hit geometry is checked.
	/// </summary>
	protected override bool IsHeadshot(AttackHitInfo hit)
	{
		if ((hit.DamageEvent.criticalFlags & DamageCriticalFlags.Headshot) != 0)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Silent damage counts as silent only while the entity has no target. Once it has a target,
	/// the damage is treated as heard.
	/// </summary>
	public override bool IsSilent(DamageEventInfo damageEvent)
	{
		if (damageEvent.IsSilent)
		{
			if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget)
			{
				return false;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// The defense override is checked before the base defense config. Critical immunity in either
	/// one makes the hit fail.
	/// </summary>
	public override bool ShouldCriticalFail(AttackHitInfo hit, DamageCriticalFlags criticalFlags)
	{
		if (HasDefenseConfigOverride && defenseOverride.HasCriticalImmunity(criticalFlags))
		{
			return true;
		}
		if (HasDefenseConfig && defense.HasCriticalImmunity(criticalFlags))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Breaks poise and plays the defense's own failure FX and SFX. After each one it clears the
	/// matching bit in surfaceContactFlags, so only those bits are affected. Then it briefly stops
	/// rotation and plays an alert vocal.
	/// </summary>
	public override void DoCriticalFail(DamageCriticalFlags criticalFlags, EntityDefenseConfig defense, DamageEventInfo damageEvent)
	{
		BreakPoise(damageEvent, criticalFlags);
		if (defense.FXCriticalFail != null)
		{
			// The effect is offset 0.02 units along the hit normal.
			Vector3 position = damageEvent.point + damageEvent.normal * 0.02f;
			Quaternion rotation = Quaternion.Euler(damageEvent.normal);
			GameObjectGenerator.Create<VFXSystem>(defense.FXCriticalFail, position, rotation).Play(damageEvent.instigator);
			surfaceContactFlags &= ~SurfaceContactFlags.VFX;
		}
		if (defense.SFXCriticalFail != null)
		{
			if (entityBehaviour != null && entityBehaviour.Model != null && entityBehaviour.Model.SoundSource != null)
			{
				entityBehaviour.Model.SoundSource.Play(defense.SFXCriticalFail, damageEvent.instigator);
			}
			surfaceContactFlags &= ~SurfaceContactFlags.Sound;
		}
		if (self.HasComponent(AIComponentFlags.Mobility))
		{
			self.Mobility.StopRotateTime = 0.35f;
		}
		if (self.HasComponent(AIComponentFlags.Sound))
		{
			self.Sounds.PlaySoundCue(AISoundCues.Vocal_AlertThree, EntitySoundChannels.Vocal, damageEvent.instigator);
		}
	}

	/// <summary>
	/// A sleeping entity whose sleep task delays death is woken first and killed once awake,
	/// instead of dying now. Otherwise any running combat action plays its interrupt events, an AI
	/// killer with Combat gets a taunt kill if this entity is vermin, and the base kill runs.
	/// </summary>
	public override void Kill(DamageEventInfo damageEvent)
	{
		if (TryGetCorpseProperty(damageEvent, out var property) && !property.GibletSet && self.AIMode == AIModes.Asleep && self.Think.TaskTree.TryGetSleepTask(out var task) && task.ShouldDelayDeath)
		{
			task.KillAfterWakingUp = true;
			task.WakeUp(doDelay: false);
		}
		else
		{
			if (self.Combat && self.Combat.InAction)
			{
				self.Combat.PlayInterruptEvents();
			}
			GameObject instigator = damageEvent.instigator;
			if (self.Faction && self.Faction.IsVermin && instigator && instigator.TryFindEntity(out var entity) && entity is AIEntity aiEntity && aiEntity.HasComponent(AIComponentFlags.Combat))
			{
				aiEntity.Combat.TauntKill(self);
			}
			base.Kill(damageEvent);
		}
	}

	/// <summary>
	/// Sleeping sentries ignore blinding. Other entities have their combat action cancelled,
	/// non-sentry sleepers are woken, and the blind reaction plays, facing the source unless the
	/// entity is a sentry. Alertness is refreshed afterwards.
	/// </summary>
	public void ReactBlind(GameObject source, GameObject instigator)
	{
		if (self.IsAsleep && self.HasComponent(AIComponentFlags.Think) && self.Think.IsASentry)
		{
			return;
		}
		if (self.HasComponent(AIComponentFlags.Combat) && self.Combat.InAction)
		{
			self.Combat.Interrupt(cancelAnimation: true);
		}
		if (self.HasComponent(AIComponentFlags.Think))
		{
			if (self.Think.TryGetSleepTask(out var task) && !self.Think.IsASentry)
			{
				task.WakeUp(doDelay: false);
			}
			if (self.Think.TryGetReaction(blindReactPropertyId, out var blindReaction) && self.Think.TryGetReactTask(out var blindReactTask))
			{
				if (!self.Think.IsASentry)
				{
					blindReactTask.SetFaceTarget(source.transform.position);
				}
				self.Think.PlayReaction(blindReaction);
				if (self.HasComponent(AIComponentFlags.Sense))
				{
					self.Sense.UpdateAlertness();
				}
			}
		}
	}

	/// <summary>
	/// A sleeping entity only wakes, unless it is a sentry, and returns without reacting. An awake
	/// entity plays the choke reaction if Think allows it, then douses the fire source on each
	/// equipped weapon.
	/// </summary>
	public override void ReactChoke(GameObject instigator)
	{
		if (self.IsAsleep)
		{
			if (!self.HasComponent(AIComponentFlags.Think) || !self.Think.IsASentry)
			{
				self.ApplyMode(AIModes.Awake, instant: false);
			}
			return;
		}
		if (self.HasComponent(AIComponentFlags.Think) && self.Think.TryGetReaction(chokeReactPropertyId, out var chokeReaction) && self.Think.CanPlayReaction(chokeReaction))
		{
			self.Think.PlayReaction(chokeReaction);
		}
		if (self.HasComponent(AIComponentFlags.Equipment))
		{
			int weaponCount = self.Equipment.GetWeaponCount();
			if (weaponCount <= 0)
			{
				return;
			}
			for (int i = 0; i < weaponCount; i++)
			{
				if (self.Equipment.TryGetWeapon(i, out var weapon) && weapon.FireSource)
				{
					weapon.FireSource.Douse(instigator);
				}
			}
		}
	}

	/// <summary>
	/// Spawns the armor's fail FX 0.02 units out along the normal, to be played for the instigator.
	/// </summary>
	private void CreateHitFailFX(Vector3 point, Vector3 normal, GameObject instigator)
	{
		Vector3 position = point + normal * 0.02f;
		Quaternion rotation = Quaternion.Euler(normal);
		GameObjectGenerator.Create<FXSystem>(config.armor.failFX, position, rotation).Play(instigator);
	}

	/// <summary>
	/// Empty override, so this hook produces no reaction when damage is taken.
	/// </summary>
	protected override void OnReactTakeDamage(DamageEventInfo damageEvent)
	{
	}

	/// <summary>
	/// Skipped while the pain cooldown runs or when there is no Sound component. It prefers the cue
	/// of the matching flinch property and falls back to the generic pain cue, then blocks pain
	/// cues for 0.3 seconds.
	/// </summary>
	public override void PlayDamageSound(DamageEventInfo damageEvent)
	{
		if (painSFXTimer > 0f || !self.HasComponent(AIComponentFlags.Sound))
		{
			return;
		}
		AISounds sounds = self.Sounds;
		SoundParams soundParams = SoundParams.Default;
		soundParams.instigator = damageEvent.instigator;
		soundParams.priority = flinchSoundPriority;
		if (TryGetPainCue(damageEvent, out var soundCueParams))
		{
			sounds.PlaySoundCue(soundCueParams, soundParams);
		}
		else
		{
			sounds.PlaySoundCue(AISoundCues.Vocal_Pain, EntitySoundChannels.Vocal, soundParams);
		}
		painSFXTimer = painSFXDelay;
		Wake();
	}

	/// <summary>
	/// Clears the sound queue first, so reaction cues queued earlier do not play after the death
	/// cue.
	/// </summary>
	public override void PlayDeathSound(DamageEventInfo damageEvent)
	{
		if (self.HasComponent(AIComponentFlags.Sound) && TryGetDeathSoundCue(damageEvent.ConditionFlags, out var soundCue))
		{
			self.Sounds.ClearSoundQueue();
			self.Sounds.PlaySoundCue(soundCue, EntitySoundChannels.Vocal, damageEvent.instigator);
		}
	}

	/// <summary>
	/// Percent is damage over maximum life, so 25 damage against 100 maximum gives 0.25. This uses
	/// the TryGetFlinchProperty overload without the crouch flag, and returns true only if the
	/// matched property has a cue id.
	/// </summary>
	private bool TryGetPainCue(DamageEventInfo damageEvent, out Elnevel.Entity.Sound.EntitySoundCueParams soundCueParams)
	{
		_ = AISoundCues.Vocal_Pain;
		float percent = damageEvent.amount * 1f / (LifeAmountMax * 1f);
		DamageCriticalFlags criticalFlags = damageEvent.GetCriticalFlags();
		if (config.TryGetFlinchProperty(criticalFlags, flinchCooldowns, percent, out var flinchProp))
		{
			soundCueParams = flinchProp.SoundCue;
			return flinchProp.SoundCue.HasCueId;
		}
		soundCueParams = default(Elnevel.Entity.Sound.EntitySoundCueParams);
		return false;
	}

	private EntityPropertyResult GetChokePropertyResult()
	{
		return EntityPropertyResult.Default;
	}

	/// <summary>
	/// Only a positive intValue triggers the reaction. Zero or a negative value does nothing.
	/// </summary>
	private void SetChokePropertyValue(EntityPropertyParams propertyParams)
	{
		if (propertyParams.intValue > 0)
		{
			ReactChoke(propertyParams.instigator);
		}
	}

	protected EntityPropertyResult GetBlindPropertyResult()
	{
		return EntityPropertyResult.Default;
	}

	protected void SetBlindPropertyValue(EntityPropertyParams propertyParams)
	{
		if (propertyParams.intValue > 0)
		{
			ReactBlind(propertyParams.source, propertyParams.instigator);
		}
	}

	/// <summary>
	/// True only when a Targeting component exists and has no target. Entities without Targeting
	/// never ignore poise.
	/// </summary>
	protected override bool ShouldIgnorePoise(DamageEventInfo damageEvent)
	{
		bool result = false;
		if (self.HasComponent(AIComponentFlags.Targeting) && !self.Targeting.HasTarget)
		{
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Refuses a flinch while already flinching, while asleep, during a combat action that cannot
	/// be interrupted with Control, or while entering or about to enter enrage.
	/// </summary>
	public override bool AllowFlinch(DamageEventInfo damageEvent)
	{
		if (flinchTimer > 0f)
		{
			return false;
		}
		if (self.IsAsleep)
		{
			return false;
		}
		if (self.HasComponent(AIComponentFlags.Combat))
		{
			if (self.Combat.InAction && !self.Combat.CanInterrupt(AIInterruptFlags.Control))
			{
				return false;
			}
			if (self.Combat.InEnrageTransition || (!self.Combat.IsEnraged && self.Combat.ShouldEnrage()))
			{
				return false;
			}
		}
		if (self.HasComponent(AIComponentFlags.Think))
		{
			_ = self.Think.InReaction;
			return true;
		}
		return true;
	}

	/// <summary>
	/// A Chance of 1 or more always flinches, and 0 or less never does. In between, an entity with
	/// Targeting but no target always flinches. Otherwise it rolls, so a Chance of 0.3 flinches
	/// about 30% of the time.
	/// </summary>
	public override bool ShouldFlinch(EntityFlinchProperty flinchProp, DamageEventInfo damageEvent)
	{
		if (flinchProp.Chance >= 1f)
		{
			return true;
		}
		if (flinchProp.Chance > 0f)
		{
			if (self.HasComponent(AIComponentFlags.Targeting) && !self.Targeting.HasTarget)
			{
				return true;
			}
			return MathHelper.RandomChance(flinchProp.Chance);
		}
		return false;
	}

	/// <summary>
	/// While the flinch runs, only its timer advances. When the timer ends, a captured reaction
	/// resumes unless it is on cooldown, and inReaction is cleared either way. Global and
	/// per-property flinch cooldowns tick only while not flinching.
	/// </summary>
	protected override void UpdateFlinch(float deltaTime)
	{
		if (flinchTimer > 0f)
		{
			flinchTimer -= deltaTime;
			if (flinchTimer <= 0f && inReaction)
			{
				if (self.HasComponent(AIComponentFlags.Think) && !self.Think.IsReactionOnCooldown(reaction))
				{
					reactTask.ResumeState();
				}
				inReaction = false;
			}
		}
		else
		{
			if (flinchGlobalCooldown > 0f)
			{
				flinchGlobalCooldown -= deltaTime;
			}
			if (flinchCooldowns.TimerCount > 0)
			{
				flinchCooldowns.Update(deltaTime);
			}
		}
	}

	/// <summary>
	/// Passes the damage share of maximum life and the crouch state to the config lookup, which
	/// also skips properties whose cooldowns are still running.
	/// </summary>
	public override bool TryGetFlinchProperty(DamageEventInfo damageEvent, out EntityFlinchProperty property)
	{
		damageEvent.GetConditionFlags();
		DamageCriticalFlags criticalFlags = damageEvent.GetCriticalFlags();
		float percent = damageEvent.amount * 1f / (LifeAmountMax * 1f);
		bool isCrouchedOrProning = self.HasComponent(AIComponentFlags.Mobility) && self.Mobility.IsCrouched;
		return config.TryGetFlinchProperty(criticalFlags, flinchCooldowns, percent, isCrouchedOrProning, out property);
	}

	/// <summary>
	/// Applies a flinch property that has already been chosen. This overload also plays the
	/// property's grip animation on layer 4, and it interrupts combat without cancelling the
	/// animation.
	/// </summary>
	public override void Flinch(EntityFlinchProperty property, DamageEventInfo damageEvent)
	{
		float flinchDuration = property.Duration;
		// This overload sets the timer from the base duration first and extends it when clip
		// length is added. Movement, combat and sound use the extended value.
		flinchTimer = flinchDuration;
		poiseTickTimer = config.Poise.RecoveryDelayTime;
		poiseImmuneTimer = config.Poise.BreakCooldown;
		// The global cooldown adds to what remains. For example, 0.5 remaining plus 1.0 gives 1.5.
		if (property.GlobalCooldown > 0f)
		{
			flinchGlobalCooldown += property.GlobalCooldown;
		}
		if (property.Cooldown > 0f)
		{
			flinchCooldowns.AddTimer(property.PropertyId, property.Cooldown);
		}
		// Captures the running Think reaction so that UpdateFlinch can resume it when the flinch
		// ends.
		if (self.HasComponent(AIComponentFlags.Think) && self.Think.InReaction && self.Think.TryGetReactTask(out reactTask))
		{
			inReaction = true;
			reaction = reactTask.Reaction;
		}
		if (self.HasModel)
		{
			int gripLayerId = self.Model.GetGripLayerId();
			Elnevel.Animation.AnimationPlayParameters animationParams = self.Model.GetAnimationParams();
			int animationId = property.GetAnimationId();
			int gripAnimationId = property.GetGripAnimationId();
			if (self.Model.TryGetAnimationClip(animationId, out var clip))
			{
				animationParams.animationId = property.GetAnimationId();
				animationParams.layerIdFlags = 1;
				// The flinch is additive when the grip layer id is 0, and overrides otherwise.
				animationParams.layerBlendMode = ((gripLayerId == 0) ? Elnevel.Animation.AnimationBlendLayerMode.Additive : Elnevel.Animation.AnimationBlendLayerMode.Override);
				animationParams.orderFlags = Elnevel.Animation.AnimationOrderFlags.Interrupt;
				animationParams.blendFlags = Elnevel.Animation.AnimationBlendFlags.BlendIn | Elnevel.Animation.AnimationBlendFlags.BlendOut;
				animationParams.exitTransition = flinchExitTransition;
				// For example, a Duration of 0.4 plus a clip of 0.6 gives 1.0. That value is used
				// for the move stop, the ambient mute and a combat delay of 1.1.
				if (property.AddAnimationClipDuration)
				{
					flinchDuration += clip.length;
					flinchTimer = flinchDuration;
				}
				self.Model.InterruptGripLayerAction();
				self.Model.PlayAnimation(animationParams);
				animationParams.Clear();
			}
			// Grip animation id 0 means no grip animation.
			if (gripAnimationId != 0)
			{
				animationParams.animationId = gripAnimationId;
				animationParams.layerIdFlags = 4;
				animationParams.layerBlendMode = Elnevel.Animation.AnimationBlendLayerMode.Override;
				animationParams.orderFlags = Elnevel.Animation.AnimationOrderFlags.Interrupt;
				animationParams.blendFlags = Elnevel.Animation.AnimationBlendFlags.BlendIn | Elnevel.Animation.AnimationBlendFlags.BlendOut;
				animationParams.exitTransition = flinchExitTransition;
				self.Model.InterruptGripLayerAction();
				self.Model.PlayAnimation(animationParams);
				animationParams.Clear();
			}
			if (property.ModelFX.FXSystem != null)
			{
				self.Model.PlayFX(property.ModelFX, 1f);
			}
		}
		if (self.HasComponent(AIComponentFlags.Mobility))
		{
			self.Mobility.StopMoveTime = flinchDuration;
			if (property.LockFaceDirection)
			{
				self.Mobility.StopRotateTime = flinchDuration;
			}
		}
		if (self.HasComponent(AIComponentFlags.Combat))
		{
			if (self.Combat.InAction)
			{
				self.Combat.Interrupt(AIInterruptFlags.Control, cancelAnimation: false, instant: false);
			}
			// The combat delay lasts 0.1 seconds longer than the flinch.
			self.Combat.DelayTime = flinchDuration + 0.1f;
		}
		// A flinch cue plays when the pain cooldown has expired or the property ignores it. It
		// mutes ambient sounds for the flinch and drops queued cues.
		if (self.HasComponent(AIComponentFlags.Sound) && (painSFXTimer <= 0f || property.IgnoreSoundCueCooldown))
		{
			SoundParams soundParams = SoundParams.Default;
			soundParams.priority = flinchSoundPriority;
			soundParams.instigator = damageEvent.instigator;
			self.Sounds.MuteChannel(EntitySoundChannels.Ambient, flinchDuration);
			self.Sounds.ClearSoundQueue();
			if (property.SoundCue.HasCueId)
			{
				self.Sounds.PlaySoundCue(property.SoundCue, soundParams);
			}
			else
			{
				self.Sounds.PlaySoundCue(AISoundCues.Vocal_Pain, EntitySoundChannels.Vocal, soundParams);
			}
			painSFXTimer = painSFXDelay;
		}
		this.OnFlinch?.Invoke(damageEvent);
		Wake();
	}

	/// <summary>
	/// Picks the flinch property itself and returns with no effect if none matches. It does not
	/// consult AllowFlinch or ShouldFlinch, and it has no grip animation.
	/// </summary>
	public override void Flinch(DamageEventInfo damageEvent)
	{
		damageEvent.GetConditionFlags();
		DamageCriticalFlags criticalFlags = damageEvent.GetCriticalFlags();
		float percent = damageEvent.amount * 1f / (LifeAmountMax * 1f);
		bool isCrouchedOrProning = self.HasComponent(AIComponentFlags.Mobility) && self.Mobility.IsCrouched;
		if (!config.TryGetFlinchProperty(criticalFlags, flinchCooldowns, percent, isCrouchedOrProning, out var flinchProp))
		{
			return;
		}
		if (self.HasComponent(AIComponentFlags.Combat) && self.Combat.InAction)
		{
			// The combat action is interrupted here before anything else, with cancelAnimation
			// set.
			self.Combat.Interrupt(AIInterruptFlags.Control, cancelAnimation: true, instant: false);
		}
		float flinchDuration = flinchProp.Duration;
		poiseTickTimer = config.Poise.RecoveryDelayTime;
		poiseImmuneTimer = config.Poise.BreakCooldown;
		if (flinchProp.GlobalCooldown > 0f)
		{
			flinchGlobalCooldown += flinchProp.GlobalCooldown;
		}
		if (flinchProp.Cooldown > 0f)
		{
			flinchCooldowns.AddTimer(flinchProp.PropertyId, flinchProp.Cooldown);
		}
		if (self.HasComponent(AIComponentFlags.Think) && self.Think.InReaction && self.Think.TryGetReactTask(out reactTask))
		{
			inReaction = true;
			reaction = reactTask.Reaction;
		}
		if (self.HasModel)
		{
			int gripLayerId = self.Model.GetGripLayerId();
			Elnevel.Animation.AnimationPlayParameters animationParams = self.Model.GetAnimationParams();
			int animationId = flinchProp.GetAnimationId();
			if (self.Model.TryGetAnimationClip(animationId, out var clip))
			{
				animationParams.animationId = flinchProp.GetAnimationId();
				animationParams.layerIdFlags = 1;
				animationParams.layerBlendMode = ((gripLayerId == 0) ? Elnevel.Animation.AnimationBlendLayerMode.Additive : Elnevel.Animation.AnimationBlendLayerMode.Override);
				animationParams.orderFlags = Elnevel.Animation.AnimationOrderFlags.Interrupt;
				animationParams.blendFlags = Elnevel.Animation.AnimationBlendFlags.BlendIn | Elnevel.Animation.AnimationBlendFlags.BlendOut;
				animationParams.exitTransition = flinchExitTransition;
				if (flinchProp.AddAnimationClipDuration)
				{
					flinchDuration += clip.length;
				}
				self.Model.InterruptGripLayerAction();
				self.Model.PlayAnimation(animationParams);
				animationParams.Clear();
			}
			if (flinchProp.ModelFX.FXSystem != null)
			{
				self.Model.PlayFX(flinchProp.ModelFX, 1f);
			}
		}
		if (self.HasComponent(AIComponentFlags.Mobility))
		{
			self.Mobility.StopMoveTime = flinchDuration;
			if (flinchProp.LockFaceDirection)
			{
				self.Mobility.StopRotateTime = flinchDuration;
			}
		}
		if (self.HasComponent(AIComponentFlags.Combat))
		{
			self.Combat.DelayTime = flinchDuration + 0.1f;
		}
		if (self.HasComponent(AIComponentFlags.Sound) && (painSFXTimer <= 0f || flinchProp.IgnoreSoundCueCooldown))
		{
			SoundParams soundParams = SoundParams.Default;
			soundParams.priority = flinchSoundPriority;
			soundParams.instigator = damageEvent.instigator;
			self.Sounds.MuteChannel(EntitySoundChannels.Ambient, flinchDuration);
			self.Sounds.ClearSoundQueue();
			if (flinchProp.SoundCue.HasCueId)
			{
				self.Sounds.PlaySoundCue(flinchProp.SoundCue, soundParams);
			}
			else
			{
				self.Sounds.PlaySoundCue(AISoundCues.Vocal_Pain, EntitySoundChannels.Vocal, soundParams);
			}
			painSFXTimer = painSFXDelay;
		}
		// Set last, using the duration after any clip length has been added.
		flinchTimer = flinchDuration;
		this.OnFlinch?.Invoke(damageEvent);
		Wake();
	}

	/// <summary>
	/// After the base creates the corpse, this resets the corpse model's alert state and attaches
	/// or detaches item slots depending on the corpse type. It also spawns equipment attachments
	/// and stops this entity's animation. Unless the death is instant, the death sound plays from
	/// the corpse's vocal source, owned by this entity.
	/// </summary>
	protected override bool TryCreateCorpse(EntityCorpseProperty property, DamageEventInfo damageEvent, bool instant, out EntityBehaviour instance)
	{
		bool result = base.TryCreateCorpse(property, damageEvent, instant, out instance);
		if (result)
		{
			EntityCorpseConfig corpseType = property.CorpseType;
			GameObject instigator = damageEvent.instigator;
			if (instance.HasModel && instance.Model is AIModel aiModel)
			{
				aiModel.SetAlertState(AIAlertLevel.None);
			}
			if (self.HasComponent(AIComponentFlags.Inventory))
			{
				if (corpseType.CanAttachItems)
				{
					self.Inventory.AttachItemSlots(instance);
				}
				else
				{
					self.Inventory.DetachItemSlots();
				}
			}
			if (self.HasComponent(AIComponentFlags.Equipment) && corpseType.CanAttachItems)
			{
				self.Equipment.SpawnAttachments(instance, instigator);
			}
			if (!instant && self.HasComponent(AIComponentFlags.Sound) && instance.TryGetComponent<Elnevel.Entity.Sound.EntitySound>(EntityComponentFlags.Sound, out var entitySound) && TryGetDeathSound(damageEvent.ConditionFlags, out var soundAsset) && entitySound.TryGetChannelSource(EntitySoundChannels.Vocal, out var source))
			{
				source.SetOwner(self.gameObject);
				source.UpdateSoundRoom();
				source.Play(soundAsset, instigator);
			}
			if (self.HasModel)
			{
				self.Model.StopAnimation();
			}
		}
		return result;
	}

	/// <summary>
	/// Spawns the replacement entity at this transform plus the property's offset. The damage
	/// source is set to be ignored and one second of invincibility is added. State, light and
	/// animation data move across, FX play, and the death sound plays from the new entity.
	/// </summary>
	protected override bool TryCreateSwapTarget(EntityCorpseProperty property, DamageEventInfo damageEvent, out EntityBehaviour instance)
	{
		Vector3 position = tr.position;
		Quaternion rotation = tr.rotation;
		EntityConfig swapTarget = property.SwapTarget;
		position += property.SpawnPositionOffset;
		// The global spawn flag is set only around CreateEntity and cleared right after it.
		Elnevel.Saving.SaveLoadManager.SetGlobalSpawnFlag(isActive: true);
		instance = swapTarget.CreateEntity(position, rotation);
		Elnevel.Saving.SaveLoadManager.SetGlobalSpawnFlag(isActive: false);
		bool created = instance != null;
		if (created)
		{
			GameObject instigator = damageEvent.instigator;
			if (instance.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var health))
			{
				if (damageEvent.source)
				{
					health.SetIgnoreDamageSource(damageEvent.source);
				}
				health.AddInvincibilityTime(1f);
			}
			TransferState(instance, instigator);
			if (instance.HasModel)
			{
				entityBehaviour.Model.TransferLightData(instance.Model);
				entityBehaviour.Model.TransferAnimationData(instance.Model);
				if (property.ModelFX != null)
				{
					instance.Model.PlayFX(property.ModelFX, instigator);
				}
				if (damageEvent.ModelFX != null)
				{
					instance.Model.PlayFX(damageEvent.ModelFX, instigator);
				}
			}
			if (self.HasComponent(AIComponentFlags.Sound) && instance.TryGetComponent<Elnevel.Entity.Sound.EntitySound>(EntityComponentFlags.Sound, out var entitySound) && TryGetDeathSound(damageEvent.ConditionFlags, out var soundAsset) && entitySound.TryGetChannelSource(EntitySoundChannels.Vocal, out var source))
			{
				source.SetOwner(self.gameObject);
				source.UpdateSoundRoom();
				source.Play(soundAsset, instigator);
			}
		}
		return created;
	}

	/// <summary>
	/// Cue priority is gib, then gravity, then silent (only with a Targeting component and no
	/// target), then the generic death cue. It returns false when the chosen cue is missing,
	/// leaving the generic cue in the out value.
	/// </summary>
	protected override bool TryGetDeathSoundCue(DamageConditionFlags conditionFlags, out Elnevel.Entity.Sound.EntitySoundCue soundCue)
	{
		soundCue = AISoundCues.Vocal_Death;
		AISounds sounds = self.Sounds;
		bool result = false;
		if (self.HasComponent(AIComponentFlags.Sound))
		{
			if ((conditionFlags & DamageConditionFlags.Gib) != 0 && sounds.HasSoundCue(AISoundCues.Vocal_Death_Gib))
			{
				soundCue = AISoundCues.Vocal_Death_Gib;
				result = true;
			}
			else if ((conditionFlags & DamageConditionFlags.Gravity) != 0 && sounds.HasSoundCue(AISoundCues.Vocal_Death_Gravity))
			{
				soundCue = AISoundCues.Vocal_Death_Gravity;
				result = true;
			}
			else if ((conditionFlags & DamageConditionFlags.Silent) != 0 && self.HasComponent(AIComponentFlags.Targeting) && !self.Targeting.HasTarget && sounds.HasSoundCue(AISoundCues.Vocal_Death_Silent))
			{
				soundCue = AISoundCues.Vocal_Death_Silent;
				result = true;
			}
			else
			{
				if (sounds.HasSoundCue(soundCue))
				{
					result = true;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns false only when no damage landed and the entity is invulnerable. If no damage event
	/// is available, nothing happens and it returns true.
	/// </summary>
	public override bool OnAttacked(AttackHitInfo hit)
	{
		bool result = true;
		GameObject source = hit.source;
		GameObject instigator = hit.instigator;
		Transform transform = source.transform;
		bool isPlayer = false;
		DamageCriticalFlags damageCriticalFlags = GetDamageCriticalFlags(hit);
		DamageCriticalFlags restrictedDamageCriticalFlags = GetRestrictedDamageCriticalFlags(hit);
		UpdateSurfaceContactFlags();
		Vector3 hitDirection = (transform ? transform.forward : (self.Position - source.transform.position));
		hitDirection.Normalize();
		if (TryGetDamageEvent(out var damageEvent))
		{
			damageEvent.ApplyValues(hit.DamageEvent);
			damageEvent.source = source;
			damageEvent.instigator = instigator;
			damageEvent.target = self.gameObject;
			// Critical flags are added before the restricted ones are removed, so a restriction
			// wins over any flag it overlaps.
			damageEvent.ApplyCriticalFlagOperation(damageCriticalFlags, MathEnumOperationFlags.Add);
			damageEvent.ApplyCriticalFlagOperation(restrictedDamageCriticalFlags, MathEnumOperationFlags.Remove);
			damageEvent = TakeDamage(damageEvent);
			if (damageEvent.amount > 0)
			{
				// Morale drops only when the damage comes from the current target.
				if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget && instigator == self.Targeting.GetTarget() && self.HasComponent(AIComponentFlags.Combat))
				{
					self.Combat.ModifyMoraleAmount(AIMoraleFlags.RecieveDamage);
				}
				ActorEntity actorEntity = null;
				bool isBetrayer = false;
				Elnevel.Entity.Sound.EntitySoundCue soundCue = default(Elnevel.Entity.Sound.EntitySoundCue);
				// An allied AI gives a friendly-fire cue that depends on whether it betrayed this
				// entity. A neutral AI is tracked without a cue. An allied or neutral player gives
				// the traitor cue.
				if (instigator.TryGetComponent<AIEntity>(out var aiInstigator) && self.HasComponent(AIComponentFlags.Targeting))
				{
					AIRelationType relationship = self.Targeting.GetRelationship(aiInstigator);
					if (relationship == AIRelationType.Allied)
					{
						actorEntity = aiInstigator;
						if (aiInstigator.Targeting && aiInstigator.Targeting.IsBetrayer(self))
						{
							isBetrayer = true;
							soundCue = AISoundCues.Vocal_Combat_FriendlyFire_Unaccidental;
						}
						else
						{
							soundCue = AISoundCues.Vocal_Combat_FriendlyFire_Accidental;
						}
					}
					else if (relationship == AIRelationType.Neutral)
					{
						actorEntity = aiInstigator;
					}
				}
				else if (instigator.TryGetComponent<Elnevel.Players.PlayerEntity>(out var playerInstigator) && self.HasComponent(AIComponentFlags.Targeting))
				{
					AIRelationType relationship = self.Targeting.GetRelationship(playerInstigator);
					isPlayer = true;
					if (relationship == AIRelationType.Allied || relationship == AIRelationType.Neutral)
					{
						actorEntity = playerInstigator;
						soundCue = AISoundCues.Vocal_React_Player_Traitor;
					}
				}
				if (actorEntity != null)
				{
					if (self.Targeting)
					{
						if (isBetrayer)
						{
							self.Targeting.AddBetrayer(actorEntity, AIBetrayalTypeFlags.Damage);
						}
						else if (betrayalDamageTimer <= 0f)
						{
							// When the hit count crosses into betrayal, the cue changes to start
							// an infight, or to the player traitor cue.
							if (self.Targeting.AddBetrayalHitCount(actorEntity))
							{
								soundCue = (isPlayer ? AISoundCues.Vocal_React_Player_Traitor : AISoundCues.Vocal_Combat_FriendlyFire_StartInfight);
							}
							betrayalDamageTimer = betrayalDamageCooldown;
						}
					}
					// The reaction cue waits in the queue for the rest of the pain cooldown, or
					// plays at once after the queue is cleared. Either way, further reaction cues
					// are blocked for five seconds.
					if (IsAlive && reactSFXTimer <= 0f && self.HasComponent(AIComponentFlags.Sound))
					{
						if (painSFXTimer > 0f)
						{
							self.Sounds.AddToSoundQueue(soundCue, EntitySoundChannels.Vocal, painSFXTimer, instigator);
						}
						else
						{
							self.Sounds.ClearSoundQueue();
							self.Sounds.PlaySoundCue(soundCue, EntitySoundChannels.Vocal, instigator);
						}
						reactSFXTimer = reactSFXCooldown;
					}
				}
				if (config.DamageFX)
				{
					surfaceContactFlags |= SurfaceContactFlags.VFX | SurfaceContactFlags.Sound;
					// The FX centre on the model bounds when configured; otherwise they sit 0.02
					// units off the hit point.
					Vector3 position = ((config.CenterDamageFX && entityBehaviour.Model) ? entityBehaviour.Model.GetBoundsCenter() : (hit.point + hit.normal * 0.02f));
					// The FX face back along the hit direction. A zero direction gives the
					// identity rotation.
					Quaternion rotation = ((hit.direction != Vector3.zero) ? Quaternion.LookRotation(-hit.direction) : Quaternion.identity);
					// Sound is allowed only once the previous damage-sound cooldown has expired.
					CreateDamageFX(config.DamageFX, damageEvent, position, rotation, damageSFXTimer <= 0f);
					damageSFXTimer = damageSFXCooldown;
				}
				this.OnAttack?.Invoke(hit);
			}
			else if (Invulnerable)
			{
				result = false;
				if (instigator && instigator.TryFindPlayer(out _) && reactSFXTimer <= 0f && self.HasComponent(AIComponentFlags.Sound))
				{
					self.Sounds.PlaySoundCue(AISoundCues.Vocal_React_AllyDamage, EntitySoundChannels.Vocal, instigator);
					reactSFXTimer = reactSFXCooldown;
				}
			}
			// Runs whenever a damage event was obtained, even if no damage landed.
			Wake();
		}
		return result;
	}
}
