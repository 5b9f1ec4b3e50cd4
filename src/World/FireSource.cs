/*
 * Runs a burnable fire entity whose health sets whether it burns: health above zero keeps it lit
 * and zero puts it out. Every change, whether from ignite, douse, decay, input, entity properties
 * or loading, goes through SetHealth. SetHealth clamps the value and then calls SetBurning, which
 * switches the damage trigger, effects, looping sound and lights. OnUpdate counts down the decay,
 * reignite and effect-animation timers, and the entity is kept awake while any of them runs.
 * Trigger contacts pass the fire to flammable entities and other fire sources. Only state that
 * differs from the inspector defaults is saved.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Items;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World.Lighting;

namespace Elnevel.World
{
	public class FireSource : EntityBehaviour, ISaveComponent
	{
		/// <summary>
		/// Saved snapshot of runtime state; object references are stored as save ids and looked up
		/// again on load.
		/// </summary>
		private struct StateData
		{
			public bool decaying;
			public bool spreadable;
			public int healthAmount;
			public float reigniteTime;
			public SaveObjectId ignoreId;
			public SaveObjectId instigatorId;
		}

		// Start health of target
		[SerializeField] private int startHealth = 50;

		// Whether this fire can spread at the start
		[SerializeField] private bool startSpreadable = true;
		
		// If set above 0, reignite the fire after this time once doused
		[SerializeField] private float reigniteTime = -1f;

		// Don't take any damage
		[SerializeField] private bool invulnerable = false;
		
		// Start decaying at the start
		[SerializeField] private bool decayOnStart = false;

		// Damage to take when using to douse a burning flame source
		[SerializeField] private DamageConfig douseDamage = null;

		[Header("Components")]
		[SerializeField] private Collider hitbox = null;
		[SerializeField] private DamageTrigger damageTrigger = null;
		[FormerlySerializedAs("fireFX")]
		[SerializeField] private VFXSystem flameFX = null;
		[SerializeField] private VFXSystem emberFX = null;
		[SerializeField] private VFXSystem smokeFX = null;
		[SerializeField] private VFXSystem douseFX = null;
		[SerializeField] private VFXSystem[] fx = null;
		[SerializeField] private LightSource[] lightSources = null;
		[SerializeField] private SoundSource soundSource = null;
		[SerializeField] private SoundSource loopSource = null;

		private bool isSpreadable = true;
		private bool isBurning;
		private bool isDecaying;
		private int healthAmount;
		/// <summary>
		/// Collects frame time between decay ticks; a tick removes config.decayAmount health.
		/// </summary>
		private float decayTimer;
		private float reigniteTimer;

		/// <summary>
		/// animationTimer counts down from animationTime while effect strength moves from
		/// lastAmount to targetAmount, both fxCurve outputs.
		/// </summary>
		private float animationTimer = 0f;
		private float animationTime = 0f;
		private float lastAmount = 1f;
		private float targetAmount = 1f;

		private EntityBehaviour ownerEntity = null;
		private GameObject ignoreTarget = null;
		private GameObject lastInstigator = null;
		
		private const string loadId = "fire";

		private static PropertyName entityTypeId = "entity_fire";
		private static PropertyName burningPropertyId = "burning";
		private static PropertyName dousePropertyId = "douse";
		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
		
		public bool IsBurning => isBurning;
		public bool CanSpread => isSpreadable && config.CanSpread;
		public float SpreadContactTime => config.SpreadContactTime;
		public EntityStimTag[] SpreadableStimTags => config.SpreadStimTags;
		public EntityStimTag[] BlockerStimTags => config.BlockerStimTags;
		public int StartHealth => startHealth;
		public int HealthAmount => healthAmount;
		public GameObject LastInstigator => lastInstigator;
		public EntityBehaviour OwnerEntity => ownerEntity;
		public FlammableTouchFlags TouchFlags => config.TouchFlags;
		/// <summary>
		/// Lerp clamps to 0..1, so with healthMax 100 and health 50 this gives 0.5.
		/// </summary>
		public float HealthPercentage => Mathf.Lerp(0f, 1f, healthAmount * 1f / config.healthMax * 1f);
		private bool HasSetState { get; set; }
		private int LightSourceCount { get; set; }

		/// <summary>
		/// Casts the shared config asset; any member reading config assumes config really is a
		/// FireSourceConfig.
		/// </summary>
		private FireSourceConfig config => base.config as FireSourceConfig;

		#region Save

		public string LoadID => loadId;
		/// <summary>
		/// Saving is skipped when everything still matches the inspector start values, or when the
		/// instigator is this fire itself.
		/// </summary>
		public bool ShouldSave => 
				healthAmount != startHealth || 
				isDecaying != decayOnStart || 
				reigniteTimer > 0f ||
				isSpreadable != startSpreadable ||
				ignoreTarget != null ||
				(lastInstigator != null && lastInstigator != gameObject);

		public SaveVersion SaveVersion => saveVersion;

		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		/// <summary>
		/// Ids stay at their default when the object is missing or has no save id, so loading then
		/// finds nothing to restore.
		/// </summary>
		public object SaveData()
		{
			StateData state = new StateData()
			{
				spreadable = isSpreadable,
				decaying = isDecaying,
				healthAmount = healthAmount,
				reigniteTime = reigniteTimer
			};

			if (ignoreTarget && SaveLoadManager.TryGetGameObjectSaveId(ignoreTarget, out SaveObjectId ignoreId))
			{
				state.ignoreId = ignoreId;
			}
			
			if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out SaveObjectId instigatorId))
			{
				state.instigatorId = instigatorId;
			}

			return state;
		}

		public void LoadData(object dataIn)
		{
			StateData state = (StateData)dataIn;
			
			if (SaveLoadManager.TryFindGameObject(state.instigatorId, out GameObject instigatorObj))
			{
				lastInstigator = instigatorObj;
			}

			if (SaveLoadManager.TryFindGameObject(state.ignoreId, out GameObject ignore))
			{
				SetIgnoreTarget(ignore);
			}

			// HasSetState is set before SetHealth so that SetBurning keeps these loaded flags and
			// does not replace them with inspector values.
			isDecaying = state.decaying;
			isSpreadable = state.spreadable;
			HasSetState = true;
			// forceUpdate applies the saved health even when the fire is invulnerable or cannot
			// die and the value is lower.
			SetHealth(state.healthAmount, true, true, lastInstigator);
			// Restored after SetHealth because SetBurning always resets reigniteTimer to zero.
			reigniteTimer = state.reigniteTime;
			HasSetState = true;
		}
		#endregion

		#region Entity Functions

		/// <summary>
		/// lastInstigator defaults to the fire itself. The light count is cached once for the
		/// per-frame loops, and input events are registered only when the model allows interaction.
		/// </summary>
		protected override void OnInitialize()
		{
			base.OnInitialize();

			lastInstigator = gameObject;
			LightSourceCount = lightSources != null ? lightSources.Length : 0;
			
			if (base.model && base.model.Interaction)
			{
				CreateInputEvents();
			}
			
			SaveLoadManager.AddSaveComponent(this, this);
		}
		
		#endregion

		#region Input

		private void CreateInputEvents()
		{
			AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
			AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryFirePress);
		}

		private void OnInputInteractPress(GameObject instigator)
		{
			ToggleBurning(instigator, true);
		}

		/// <summary>
		/// Primary fire lights or douses the fire only for a player whose luggage is open;
		/// otherwise it is ignored.
		/// </summary>
		public void OnInputPrimaryFirePress(GameObject instigator)
		{
			if (instigator.TryFindPlayer(out PlayerEntity player))
			{
				if (player.Equipment.IsLuggageOpen)
				{
					ToggleBurning(instigator, true);
				}
			}
		}
		#endregion

		#region Collisions

		/// <summary>
		/// Contacts do nothing unless the fire is both burning and able to spread.
		/// </summary>
		private void OnTriggerEnter(Collider other)
		{
			if (!isBurning || !CanSpread) return;

			// Water douses the fire, but the rest of the method still runs for the same contact.
			if (LayerHelper.IsLayer(other.gameObject, LayerTypes.Water) && isBurning)
			{
				Douse();
			}
			
			if (other.TryFindEntity(out EntityBehaviour entity) && CanSpreadTo(entity))
			{
				if (CanIgnite(entity) && entity.TryGetComponent(EntityComponentFlags.Flammable, out EntityFlammable flammable))
				{
					flammable.SetFireSource(this);
				}
				
				if (entity is FireSource flameSource && !flameSource.IsBurning && !ShouldIgnore(gameObject))
				{
					flameSource.Ignite(gameObject);
				}
			}
		}

		/// <summary>
		/// Leaving the trigger clears the fire source on any flammable entity, whether or not this
		/// fire set it.
		/// </summary>
		private void OnTriggerExit(Collider other)
		{
			if (other.TryFindEntity(out EntityBehaviour entity) && entity.TryGetComponent(out EntityFlammable flammable))
			{
				flammable.ClearFireSource();
			}
		}
		#endregion

		#region Destroy

		protected override void OnPreDestroy()
		{
			SaveLoadManager.RemoveSaveObject(gameObject);
		}
		#endregion

		#region Properties

		public override PropertyName GetEntityTypeId()
		{
			return entityTypeId;
		}

		protected override void AddProperties()
		{
			AddProperty(new EntityProperty(burningPropertyId, SetBurningPropertyValue, GetBurningPropertyResult));
			AddProperty(new EntityProperty(dousePropertyId, SetDousePropertyValue, GetBurningPropertyResult));
		}
		#endregion

		#region Update

		/// <summary>
		/// Runs only if neither LoadData nor an earlier SetBurning call has already set the state.
		/// </summary>
		private void Start()
		{
			// If something hasn't set the initial state of this fire source
			// set it to the inspector values
			if (!HasSetState)
			{
				isSpreadable = startSpreadable;
				isDecaying = decayOnStart;
				SetHealth(startHealth, true);
				HasSetState = true;
			}
		}

		/// <summary>
		/// Decay subtracts decayRate rather than resetting to zero, so leftover time carries over.
		/// With rate 1 and 0.4 s frames the timer goes 0.4, 0.8, 1.2; at 1.2 one tick fires and the
		/// timer drops to 0.2. At most one tick happens per frame.
		/// </summary>
		protected override void OnUpdate(float deltaTime)
		{
			if (isBurning && isDecaying)
			{
				decayTimer += deltaTime;

				if (decayTimer >= config.decayRate)
				{
					ModifyHealth(-config.decayAmount);
					decayTimer -= config.decayRate;
				}
			}

			if (reigniteTimer > 0f)
			{
				reigniteTimer -= deltaTime;

				// On expiry the fire relights in the name of whoever last affected it.
				if (reigniteTimer <= 0f)
				{
					Ignite(lastInstigator);
				}
			}

			if (animationTimer > 0f)
			{
				animationTimer -= deltaTime;

				// Progress is 1 minus the remaining fraction. For example, lastAmount 1,
				// targetAmount 0.5 and animationTime 2 with 1 s left gives 0.75.
				float effectValue = Mathf.Lerp(lastAmount, targetAmount, 1f - (animationTimer / animationTime));
				AnimateFX(effectValue);
			}
		}

		/// <summary>
		/// Stays awake while decay, reignite or effect animation still needs OnUpdate.
		/// </summary>
		protected override bool ShouldSleep()
		{
			if (isBurning && isDecaying) return false;
			if (reigniteTimer > 0f) return false;
			if (animationTimer > 0f) return false;
			return true;
		}
		#endregion
		
		#region Ignite

		public void SetOwnerEntity(EntityBehaviour entity)
		{
			ownerEntity = entity;
		}
		
		public void SetInstigator(GameObject instigator)
		{
			lastInstigator = instigator;
		}

		public void SetIgnoreTarget(GameObject target)
		{
			ignoreTarget = target;
		}

		/// <summary>
		/// Always false while no ignore target is set.
		/// </summary>
		public bool ShouldIgnore(GameObject target)
		{
			if (ignoreTarget && ignoreTarget == target) return true;
			return false;
		}

		public bool GetBurning()
		{
			return IsBurning;
		}

		public void SetBurning(bool burning)
		{
			SetBurning(burning, false, gameObject);
		}

		public void ToggleBurning(GameObject instigator)
		{
			if (isBurning)
			{
				Douse(instigator, false);
			}
			else
			{
				Ignite(instigator);
			}
		}

		/// <summary>
		/// allowDouseDamage lets the instigator take douseDamage when this call puts the fire out;
		/// lighting is never affected by it.
		/// </summary>
		public void ToggleBurning(GameObject instigator, bool allowDouseDamage)
		{
			if (isBurning)
			{
				Douse(instigator, allowDouseDamage);
			}
			else
			{
				Ignite(instigator);
			}
		}

		/// <summary>
		/// If lighting is requested while blocked, an unlit fire is left unchanged and a lit one is
		/// put out. instant skips the douse effect and stops the effects without fading.
		/// </summary>
		public void SetBurning(bool burning, bool instant, GameObject instigator)
		{
			// A blocked fire is forced off; a lit one has its effects turned off with it.
			if (burning && !CanIgnite())
			{
				if (!isBurning)
				{
					return;
				}

				burning = false;
			}
			
			isBurning = burning;
			lastInstigator = instigator;

			if (damageTrigger)
			{
				damageTrigger.SetDamageable(burning);
			}

			if (isBurning)
			{
				if (flameFX) flameFX.Play();
				if (emberFX) emberFX.Play();
				if (smokeFX) smokeFX.Play();

				if (loopSource && !loopSource.IsPlaying)
				{
					loopSource.Play(instigator);
				}
			}
			else
			{
				if (flameFX) flameFX.Stop(instant);
				if (emberFX) emberFX.Stop(instant);
				if (smokeFX) smokeFX.Stop(instant);

				// The douse effect plays only when the fire goes out gradually.
				if (!instant && douseFX)
				{
					douseFX.Play(instigator);
				}
				
				if (loopSource)
				{
					loopSource.Stop(instant);
				}
			}

			// Lighting
			if (LightSourceCount > 0)
			{
				for (int i = 0; i < LightSourceCount; i++)
				{
					LightSource lightSource = lightSources[i];
					lightSource.SetInstigator(instigator);
							
					if (isBurning)
					{
						lightSource.AddLightFlags(LightSourceFlags.Burning);
					}
					else
					{
						lightSource.RemoveLightFlags(LightSourceFlags.Burning);
					}

					lightSource.SetLit(isBurning, instigator, instant);
				}
			}

			// Use the inspector values for spreading and decaying if no state has been set yet
			if (!HasSetState)
			{
				isSpreadable = startSpreadable;
				isDecaying = decayOnStart;
			}
			
			// Clears any pending reignite, so a caller that wants one must set reigniteTimer after
			// this call, as Douse does.
			reigniteTimer = 0f;
			HasSetState = true;
			Wake();
		}

		/// <summary>
		/// Blocked when the object is inactive in the hierarchy, or when its own stim receiver
		/// carries any of the configured blocker tags.
		/// </summary>
		private bool CanIgnite()
		{
			if (!gameObject.activeInHierarchy)
			{
				return false;
			}
			
			if (BlockerStimTags.Length > 0 && 
			    this.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver) &&
			    stimReceiver.HasAnyStimTags(BlockerStimTags)
			    )
			{
				return false;
			}

			return true;
		}
		
		private bool CanIgnite(EntityBehaviour target)
		{
			if (target == null) return false;

			if (!CanIgnite())
			{
				return false;
			}
			
			if (ShouldIgnore(target.gameObject))
			{
				return false;
			}

			// Relationship rules apply only when target flags are set and the owner is an AI
			// entity with a targeting component; neutral or unknown relations always allow
			// ignition.
			if (config.TargetFlags != 0 && ownerEntity)
			{
				// Check targeting permissions
				if (OwnerEntity is AIEntity self && self.HasComponent(AIComponentFlags.Targeting))
				{
					AIRelationType relationship = self.GetRelationship(target);

					if ((config.TargetFlags & AttackTargetHitFlags.Self) == 0 && IsSelfIgnite(target))
					{
						return false;
					}

					return relationship switch
					{
						AIRelationType.Enemy => (config.TargetFlags & AttackTargetHitFlags.Enemies) != 0,
						AIRelationType.Allied => (config.TargetFlags & AttackTargetHitFlags.Allies) != 0,
						AIRelationType.Neutral => true,
						_ => true
					};
				}
			}

			return true;
		}

		/// <summary>
		/// Counts the owner itself, or an item pickup attached to the owner, as self.
		/// </summary>
		private bool IsSelfIgnite(EntityBehaviour target)
		{
			if (target == ownerEntity)
			{
				return true;
			}

			if (target is ItemPickup itemPickup)
			{
				if (itemPickup.TryGetAttachmentOwner(out EntityBehaviour attachmentOwner) && attachmentOwner == ownerEntity)
				{
					return true;
				}
			}

			return false;
		}

		public void Ignite()
		{
			if (!lastInstigator)
			{
				lastInstigator = gameObject;
			}
			
			Ignite(lastInstigator);
		}

		public void Ignite(GameObject instigator)
		{
			lastInstigator = instigator;
			
			// A fire that cannot die is forced back to full health. Otherwise it keeps its current
			// health, or goes to full when that health is zero.
			if (!config.CanDie)
			{
				SetHealth(config.healthMax, false, true, instigator);
			}
			else
			{
				SetHealth(healthAmount > 0 ? healthAmount : config.healthMax, false, false, instigator);
			}
			
			// Play the ignite sound
			if (soundSource && config.IgniteSound)
			{
				soundSource.Play(config.IgniteSound);
			}
		}
		#endregion

		#region Health

		public void ModifyHealth(int value)
		{
			SetHealth(healthAmount + value);
		}

		public void SetHealth(int value)
		{
			SetHealth(value, false);
		}

		public void SetMaxHealth()
		{
			SetHealth(config.healthMax, true);
		}

		public void SetHealth(int value, bool instant)
		{
			SetHealth(value, instant, false, lastInstigator);
		}

		/// <summary>
		/// Lowering health is refused for invulnerable or undying fires unless forceUpdate is set;
		/// raising health always goes through. The value is clamped to 0..healthMax.
		/// </summary>
		public void SetHealth(int value, bool instant, bool forceUpdate, GameObject instigator)
		{
			if (value < healthAmount)
			{
				if (invulnerable || !config.CanDie)
				{
					if (!forceUpdate) return;
				}
			}
			
			// Both curve values are read from HealthPercentage, once before and once after the
			// health change, to get the start and end of the effect animation.
			lastAmount = config.fxCurve.Evaluate(HealthPercentage);
			healthAmount = Mathf.Clamp(value, 0, config.healthMax);
			targetAmount = config.fxCurve.Evaluate(HealthPercentage);

			if (healthAmount > 0)
			{
				SetBurning(true, instant, instigator);
				
				if (instant)
				{
					AnimateFX(targetAmount);
				}
				else
				{
					// A non-instant change is animated over one decay interval.
					animationTime = config.decayRate;
					animationTimer = animationTime;
				}
			}
			else
			{
				SetBurning(false, instant, instigator);
			}
		}

		/// <summary>
		/// The same curve value scales light brightness, loop volume and, when the config enables
		/// it, flame size.
		/// </summary>
		private void AnimateFX(float value)
		{
			if (LightSourceCount > 0)
			{
				for (int i = 0; i < LightSourceCount; i++)
				{
					lightSources[i].BrightnessModifier = value;
				}
			}

			if (loopSource)
			{
				loopSource.SetVolumeModifier(value);
			}
			
			if(flameFX && config.scaleFXByHealth)
			{
				flameFX.SetScaleModifier(value);
			}
		}
		#endregion
		
		#region Spreading

		public void Douse()
		{
			Douse(lastInstigator, false);
		}
		
		public void Douse(GameObject instigator)
		{
			Douse(instigator, false);
		}

		/// <summary>
		/// SetHealth with forceUpdate puts out even undying or invulnerable fires, and its
		/// SetBurning call clears the reignite timer before it is set below.
		/// </summary>
		public void Douse(GameObject instigator, bool allowDouseDamage)
		{
			SetHealth(0, false, true, instigator);

			if (allowDouseDamage && douseDamage && instigator.TryFindEntity(out EntityBehaviour entity))
			{
				if (entity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
				{
					health.TakeDamage(douseDamage, gameObject);
				}
			}
			
			if (reigniteTime > 0f)
			{
				reigniteTimer = reigniteTime;
			}
		}

		public void SetSpreadable(bool canSpread)
		{
			isSpreadable = canSpread;
		}

		/// <summary>
		/// Spreading also needs the target's layer to be in config.SpreadLayer.
		/// </summary>
		private bool CanSpreadTo(EntityBehaviour target)
		{
			if (!CanSpread) return false;

			// Check layer
			if (!LayerHelper.Contains(config.SpreadLayer, target.gameObject))
			{
				return false;
			}

			return true;
		}
		#endregion

		#region Decay

		/// <summary>
		/// Waking is only needed when decay would tick; turning decay off lets ShouldSleep decide.
		/// </summary>
		public void SetDecaying(bool decay)
		{
			isDecaying = decay;

			if (isBurning && isDecaying)
			{
				Wake();
			}
		}
		#endregion

		#region Entity Property

		private EntityPropertyResult GetBurningPropertyResult()
		{
			EntityPropertyResult result = EntityPropertyResult.Default;
			result.intValue = IsBurning ? 1 : 0;
			return result;
		}

		private void SetBurningPropertyValue(EntityPropertyParams propertyParams)
		{
			// Any positive value lights the fire at full health; zero or less puts it out, forced
			// even for undying fires.
			SetHealth(propertyParams.intValue > 0 ? config.healthMax : 0, false, true, propertyParams.instigator);
		}

		private void SetDousePropertyValue(EntityPropertyParams propertyParams)
		{
			// Douse only acts on a lit fire with a positive value.
			if (isBurning && propertyParams.intValue > 0)
			{
				Douse(propertyParams.instigator);
			}
		}
		#endregion
	}
}
