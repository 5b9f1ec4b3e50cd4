/*
 * Tracks the effects active on one entity, applies them to its health, mobility, AI senses, stims
 * and sound, and saves and restores them. AddEffect ticks an instant effect once, with no
 * instance. Any other effect must pass CanApplyEffect, and then CreateInstance builds an
 * EntityEffectInstance GameObject under a lazily built container child and records it in
 * activeEffects and effectHash. Tick applies the target property and every stat modifier, and adds
 * component modifiers and stim tags only on the first tick. RemoveEffect, RemoveInstance and
 * ResetEffect undo that work, and ClearInstances only forgets the instances.
 */
using System.Collections.Generic;
using UnityEngine;

using Elnevel.AI;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.UI;

namespace Elnevel.Entity.Effects
{
	public class EntityStatus : EntityComponent, ISaveComponent
	{
		/// <summary>
		/// One saved effect. effectId is the instance GameObject's name, which CreateInstance sets
		/// to the effect asset's name, and LoadData looks it up again through
		/// EntityManager.TryGetEffect.
		/// </summary>
		public struct EffectData
		{
			public string effectId;
			public object effectData;
		}

		/// <summary>
		/// The boxed object that SaveData returns and LoadData unboxes, so LoadData throws if it is
		/// handed any other type.
		/// </summary>
		protected struct StateData
		{
			public EffectData[] effectData;
		}

		private static PropertyName componentId = (PropertyName)"component_status";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		/// <summary>
		/// Each start effect is added in Start with this GameObject as both source and instigator.
		/// </summary>
		[SerializeField] private EntityEffect[] startEffects;

		// Runtime
		public bool IsPlayerEntity { get; private set; } = false;
		/// <summary>
		/// False until the first CreateInstance runs InitializeCache, and activeEffects and
		/// effectHash stay null until then. This is why HasEffect, ShouldSave, RemoveEffect,
		/// RemoveInstance and ClearInstances check it.
		/// </summary>
		private bool HasCachedEffects { get; set; } = false;
		private List<EntityEffectInstance> activeEffects;
		/// <summary>
		/// Holds effect assets, not instances, so two instances of one effect share a single entry,
		/// and removing either instance drops that entry.
		/// </summary>
		private HashSet<EntityEffect> effectHash;

		private EntityHealth entityHealth;
		private EntityMobility entityMobility;

		private Transform containerTr;

		// SaveLoadable
		private const string loadId = "status";
		public string LoadID => loadId;
		/// <summary>
		/// SaveData reads activeEffects with no check of its own, so this is true only once the
		/// cache exists and holds at least one instance.
		/// </summary>
		public bool ShouldSave => HasCachedEffects && activeEffects.Count > 0;
		public SaveVersion SaveVersion => saveVersion;
		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
		
		/// <summary>
		/// Stores each active instance's name with the result of its own SaveData, in activeEffects
		/// order.
		/// </summary>
		public virtual object SaveData()
		{
			StateData data = new StateData();
			int count = activeEffects.Count;
			data.effectData = new EffectData[count];
			for (int i = 0; i < count; i++)
			{
				EntityEffectInstance instance = activeEffects[i];
				EffectData effectData = data.effectData[i];
				
				object saveData = instance.SaveData();
				effectData.effectId = instance.name;
				effectData.effectData = saveData;
				data.effectData[i] = effectData;
			}
			return data;
		}
		
		/// <summary>
		/// Recreates each saved effect through CreateInstance and skips CanApplyEffect, so
		/// exclusivity and immunity are not checked again. Ids that EntityManager does not know are
		/// skipped without notice.
		/// </summary>
		public virtual void LoadData(object dataIn)
		{
			StateData data = (StateData)dataIn;

			int count = data.effectData.Length;
			EffectData effectData;
			EntityEffectInstance instance;
			for (int i = 0; i < count; i++)
			{
				effectData = data.effectData[i];
				if (GameManager.EntityManager.TryGetEffect(effectData.effectId, out EntityEffect effect))
				{
					instance = CreateInstance(effect, base.gameObject, base.gameObject);
					instance.LoadData(effectData.effectData);
					
					// An effect without ticks was already ticked once by Setup. A ticking effect
					// past its first tick gets back only the first-tick work (component modifiers
					// and stim tags), which no save holds; its tick damage and stat changes are
					// not applied again.
					if (effect.TickCount > 0 && instance.HasTicked)
					{
						ApplyFirstTick(effect, instance, instance.Source, instance.Instigator);
					}
				}
			}
		}
		
		/// <summary>
		/// Empties the tracking collections on death through ClearInstances, which does not reset
		/// stats or remove stim tags.
		/// </summary>
		private void OnEntityKilled(DamageEventInfo damageEvent)
		{
			ClearInstances();
		}

		/// <summary>
		/// Unhooks the death handler and unregisters from saving, and both steps run only when an
		/// entity behaviour exists.
		/// </summary>
		protected override void OnPreDestroy()
		{
			if (HasEntityBehaviour)
			{
				if (entityBehaviour.Health)
				{
					entityBehaviour.Health.OnKilled -= OnEntityKilled;
				}
				
				SaveLoadManager.RemoveSaveObject(base.gameObject);
			}
		}
		public override PropertyName GetComponentId() { return componentId; }

		protected override void OnEntityInitialize()
		{
			// Health and mobility come from the entity behaviour when one exists and from this
			// GameObject when not. Either may be null, and the stat switches then skip the stats
			// that need it.
			entityHealth = entityBehaviour ? entityBehaviour.GetComponent<EntityHealth>() : GetComponent<EntityHealth>();
			entityMobility = entityBehaviour ? entityBehaviour.GetComponent<EntityMobility>() : GetComponent<EntityMobility>();
			// The as-cast gives null for a non-player behaviour, and Unity's implicit bool
			// conversion turns that into false.
			IsPlayerEntity = entityBehaviour as PlayerEntity;

			if (entityHealth)
			{
				entityHealth.OnKilled += OnEntityKilled;
			}
			
			if (HasEntityBehaviour)
			{
				SaveLoadManager.AddSaveComponent(entityBehaviour, this);
			}
		}

		/// <summary>
		/// Every instance GameObject is parented to this container, which is created at the
		/// entity's position and rotation as its child, so the instances follow the entity.
		/// </summary>
		private void InitializeCache()
		{
			activeEffects = new List<EntityEffectInstance>();
			effectHash = new HashSet<EntityEffect>();

			Transform tr = GetComponent<Transform>();
			GameObject containerGo = new GameObject("EffectsContainer");
			containerTr = containerGo.GetComponent<Transform>();
			containerTr.SetPositionAndRotation(tr.position, tr.rotation);
			containerTr.SetParent(tr);
			HasCachedEffects = true;
		}

		private void Start()
		{
			int count = startEffects.Length;
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					AddEffect(startEffects[i], base.gameObject);
				}
			}
		}

		/// <summary>
		/// True only when the effect has at least one modifier and every modifier is resisted.
		/// Because a single non-damage modifier returns false, an effect holding fire damage and a
		/// Mobility change still applies to a fire-immune entity.
		/// </summary>
		public bool IsImmune(EntityEffect effect)
		{
			if (effect.Modifiers.Length == 0)
			{
				return false;
			}
			
			EntityStatModifier[] modifiers = effect.Modifiers;
			foreach (EntityStatModifier modifier in modifiers)
			{
				if (!IsImmune(modifier))
				{
					return false;
				}
			}
			return true;
		}

		private bool IsImmune(EntityStatModifier modifier)
		{
			EntityStats stat = modifier.Stat;
			EntityStatModifyType modifierType = modifier.ModifyType;
			
			DamageConfig damageConfig = modifier.DamageConfig;

			// Only a Damage modifier with a DamageConfig can be resisted, and only when the health
			// component is immune to that config's damage type.
			if (damageConfig && stat == EntityStats.Damage && entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityLife) && entityLife.IsImmune(damageConfig.DamageTypeConfig))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// An exclusive effect is refused while any instance of it is tracked, and a non-exclusive
		/// one may stack.
		/// </summary>
		public bool CanApplyEffect(EntityEffect effect)
		{
			if (effect.Exclusive && HasEffect(effect))
			{
				// Conflicting exclusive effect.
				return false;
			}
			
			if (IsImmune(effect))
			{
				// Fully resists all modifiers in effect.
				return false;
			}

			return true;
		}
		
		public bool HasEffect(EntityEffect effect)
		{
			return HasCachedEffects && effectHash.Contains(effect);
		}

		public EntityEffectInstance AddEffect(EntityEffect effect, GameObject instigator)
		{
			return AddEffect(effect, base.gameObject, instigator);
		}

		/// <summary>
		/// For a player, the flash and shake play before the apply check, so they run even when the
		/// effect is rejected. An instant effect bypasses CanApplyEffect, ticks once with tickCount
		/// 0 so the first-tick work runs, and returns null. Any other effect returns the new
		/// instance, or null when it is refused.
		/// </summary>
		public EntityEffectInstance AddEffect(EntityEffect effect, GameObject source, GameObject instigator)
		{
			if (IsPlayerEntity)
			{
				if (effect.ScreenFlash && GameManager.UIManager.InGameHUD.TryGetFlashController(effect.ScreenFlash.FlashChannelIndex, out FlashController flashController))
				{
					flashController.FlashColors(effect.ScreenFlash);
				}

				if (effect.ScreenShake)
				{
					if (entityBehaviour is PlayerEntity playerEntity)
					{
						playerEntity.Camera.ShakeScreen(effect.ScreenShake);
					}
				}
			}
			
			if (effect.IsInstant)
			{
				// Tick once.
				Tick(effect, null, 0, source, instigator);
			}
			else
			{
				if (CanApplyEffect(effect))
				{
					return CreateInstance(effect, source, instigator);
				}
			}
			return null;
		}

		private EntityEffectInstance CreateInstance(EntityEffect effect, GameObject source, GameObject instigator)
		{
			if (!HasCachedEffects)
			{
				InitializeCache();
			}
			
			// The GameObject's name is the id that SaveData stores.
			GameObject instanceObject = new GameObject(effect.name);
			EntityEffectInstance instance = instanceObject.AddComponent<EntityEffectInstance>();
			
			instance.transform.SetPositionAndRotation(containerTr.position, containerTr.rotation);
			instance.transform.SetParent(containerTr);
			
			// Setup runs before the instance is registered, so during Setup HasEffect reflects
			// only instances that existed before.
			instance.Setup(this, entityBehaviour, effect, source, instigator);
			
			activeEffects.Add(instance);
			effectHash.Add(effect);
			
			return instance;
		}

		/// <summary>
		/// Always returns Running. When RollChance fails nothing is applied, and on a call with
		/// tickCount 0 that includes the first-tick component modifiers and stim tags.
		/// </summary>
		public EntityResult Tick(EntityEffect effect, EntityEffectInstance instance, int tickCount, GameObject source, GameObject instigator)
		{
			EntityResult result = EntityResult.Running;
			
			if (effect.RollChance())
			{
				ApplyProperty(effect.TickTargetProperty, source, instigator);

				EntityStatModifier[] modifiers = effect.Modifiers;
				foreach (EntityStatModifier modifier in modifiers)
				{
					ApplyStatModify(modifier, instigator);
				}

				// Add and remove states once on first tick.
				if (tickCount <= 0)
				{
					ApplyFirstTick(effect, instance, source, instigator);
				}
			}
			return result;
		}

		/// <summary>
		/// Stim tags are owned by the instance's GameObject when there is one, and by the
		/// instigator for instant effects. The removal paths look them up by the instance's
		/// GameObject.
		/// </summary>
		private void ApplyFirstTick(EntityEffect effect, EntityEffectInstance instance, GameObject source, GameObject instigator)
		{
			if (effect.ComponentModifierCount > 0)
			{
				entityBehaviour.ApplyComponentModifiers(effect.ComponentModifiers, source, instigator);
			}

			if (effect.StimTagCount > 0 && entityBehaviour.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver))
			{
				stimReceiver.AddStimTags(effect.StimTags, instance ? instance.gameObject : instigator);
			}
		}

		/// <summary>
		/// Applies damage first, then each stim action, then a sound asset, or a sound cue when
		/// there is no asset. It returns whether the entity is dead after the damage, which Tick
		/// ignores.
		/// </summary>
		protected virtual bool ApplyProperty(EntityEffectTargetProperty property, GameObject source, GameObject instigator)
		{
			bool killed = false;
			if (property.DamageConfig && entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityLife))
			{
				entityLife.TakeDamage(property.DamageConfig, instigator);
				killed = entityLife.IsDead;
			}

			int actionCount = property.StimActionCount;
			if (actionCount > 0 && entityBehaviour.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver))
			{
				for (int i = 0; i < actionCount; i++)
				{
					stimReceiver.TryReact(property.StimActions[i], source, instigator);
				}
			}

			if (entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound es))
			{
				if (property.SoundAsset)
				{
					es.PlaySound(property.SoundAsset, property.SoundChannel, instigator);
				}
				else if (property.SoundCue.HasCueId)
				{
					es.PlaySoundCue(property.SoundCue, property.SoundChannel, instigator);
				}
			}

			return killed;
		}

		/// <summary>
		/// If ValueMin and ValueMax are 0.5 and 0.8, the value is a random float in that range.
		/// LifeAmount truncates the value to an int, so 7.9 becomes 7. Damage ignores the value and
		/// uses the DamageConfig, and Mobility passes the value straight to SetMobilityModifier.
		/// Sense only adds block flags, on AI entities, for the Add type, and any other stat does
		/// nothing.
		/// </summary>
		private void ApplyStatModify(EntityStatModifier modifier, GameObject instigator)
		{
			EntityStats stat = modifier.Stat;
			EntityStatModifyType modifierType = modifier.ModifyType;

			float value = modifier.ValueMin;
			
			if (modifier.ValueMax != modifier.ValueMin)
			{
				value = Random.Range(modifier.ValueMin, modifier.ValueMax);
			}

			switch (stat)
			{
				default:
					return;
				case EntityStats.LifeAmount:
					if(entityHealth)
					{
						entityHealth.Apply(modifierType, (int)value, instigator);
					}
					break;
				case EntityStats.Damage:
					if (entityHealth)
					{
						entityHealth.TakeDamage(modifier.DamageConfig, instigator);
					}
					break;
				case EntityStats.Mobility:
					if (entityMobility)
					{
						entityMobility.SetMobilityModifier(value);
					}
					break;
				case EntityStats.Sense:
					if (modifier.SensoryBlockFlags != AISensoryTypeFlags.None && entityBehaviour.EntityType == EntityTypes.AI)
					{
						if (entityBehaviour is AIEntity aiEntity && aiEntity.HasComponent(AIComponentFlags.Sense) && modifierType == EntityStatModifyType.Add)
						{
							aiEntity.Sense.AddSensoryBlockFlags(modifier.SensoryBlockFlags);
						}
					}
					break;
			}
		}

		/// <summary>
		/// Walks backwards because RemoveInstance shrinks activeEffects during the loop, and every
		/// instance of the effect is removed.
		/// </summary>
		public void RemoveEffect(EntityEffect effect)
		{
			if (HasInitialized && HasCachedEffects)
			{
				for (int i = activeEffects.Count - 1; i >= 0; i--)
				{
					EntityEffectInstance instance = activeEffects[i];
					if (instance.Effect == effect)
					{
						// Stat modifications are reset within RemoveInstance if the effect receives ResetOnRemoval.

						if (effect.ComponentModifierCount > 0)
						{
							entityBehaviour.ApplyComponentModifiers(effect.ComponentModifiers, base.gameObject, instance.Instigator, true);
						}

						if (effect.StimTagCount > 0 && entityBehaviour.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver))
						{
							// Remove requested stims.
							stimReceiver.RemoveStimTags(effect.StimTags, instance.gameObject);
						}
						
						RemoveInstance(instance);
					}
				}
			}
		}

		/// <summary>
		/// With a null instance only the stats are reset. With an instance, the component modifiers
		/// are also reverted and the instance's stim tags removed.
		/// </summary>
		public void ResetEffect(EntityEffect effect, EntityEffectInstance instance)
		{
			EntityStatModifier[] modifiers = effect.Modifiers;
			foreach (EntityStatModifier modifier in modifiers)
			{
				ResetStatModify(modifier);
			}
			
			if (instance)
			{
				if (effect.ComponentModifierCount > 0)
				{
					entityBehaviour.ApplyComponentModifiers(effect.ComponentModifiers, base.gameObject, instance.Instigator, true);
				}

				if (effect.StimTagCount > 0 && entityBehaviour.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver))
				{
					// Remove requested stims.
					stimReceiver.RemoveStimTags(effect.StimTags, instance.gameObject);
				}
			}
		}
		
		/// <summary>
		/// Only mobility and sense are undone. Mobility goes back to 1 whatever value was applied,
		/// and sense drops the flags, whatever the modify type, and recomputes alertness. Life and
		/// damage changes stay.
		/// </summary>
		private void ResetStatModify(EntityStatModifier modifier)
		{
			EntityStats stat = modifier.Stat;
			EntityStatModifyType modifierType = modifier.ModifyType;
			float value = modifier.ValueMin;

			switch (stat)
			{
				case EntityStats.Mobility:
					if (entityMobility)
					{
						entityMobility.SetMobilityModifier(1f);
					}
					break;
				case EntityStats.Sense:
					if (modifier.SensoryBlockFlags != AISensoryTypeFlags.None && entityBehaviour.EntityType == EntityTypes.AI)
					{
						if (entityBehaviour is AIEntity aiEntity && aiEntity.HasComponent(AIComponentFlags.Sense))
						{
							aiEntity.Sense.RemoveSensoryBlockFlags(modifier.SensoryBlockFlags);
							aiEntity.Sense.UpdateAlertness();
						}
					}
					break;
			}
		}

		/// <summary>
		/// Removes the effect's hash entry even when another instance of the same effect is still
		/// active, so HasEffect then reports false.
		/// </summary>
		public void RemoveInstance(EntityEffectInstance instance)
		{
			if (!HasCachedEffects)
			{
				return;
			}

			if (instance.Effect.ResetOnRemoval)
			{
				ResetEffect(instance.Effect, instance);
			}
			
			activeEffects.Remove(instance);
			effectHash.Remove(instance.Effect);
			
			instance.Return();
		}

		/// <summary>
		/// Empties both collections without resetting any instance, reverting its component
		/// modifiers, removing its stim tags or calling Return on it.
		/// </summary>
		public void ClearInstances()
		{
			if (HasCachedEffects && activeEffects.Count > 0)
			{
				EntityEffectInstance instance;
				for (int i = activeEffects.Count - 1; i >= 0; i--)
				{
					instance = activeEffects[i];
					
					activeEffects.Remove(instance);
				}
				
				effectHash.Clear();
			}
		}
	}
}
