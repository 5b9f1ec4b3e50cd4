/*
 * MonoBehaviour that receives Unity animation events for an entity and turns EntityAnimEventAsset
 * data into effects. An event is first filtered by clip weight. Its instigator is resolved, and
 * then the model, equipment and sound handlers run in that order, each overridable by subclasses.
 * The owner comes from the serialized field, cached into HasEntity in Awake, or later through
 * SetOwner. Enabling and disabling the component plays and stops the model's animation graph.
 */
using UnityEngine;

using Elnevel.Animation;
using Elnevel.AI;
using Elnevel.Entity.Sound;

namespace Elnevel.Entity
{
	//
	// EntityAnimEventListener
	// -------------------- 
	//
	public class EntityAnimEventListener : MonoBehaviour
	{
		[SerializeField] protected EntityBehaviour entityBehaviour;

		public bool HasEntity { get; private set; }

		// MonoBehaviour

		private void OnEnable()
		{
			// Awake runs before the first OnEnable on an active object, so a serialized owner is
			// seen here. An owner given later through SetOwner only starts the graph on the next
			// enable.
			if (HasEntity && entityBehaviour.HasModel)
			{
				if (entityBehaviour.Model is EntityAnimatedModel animatedModel && animatedModel.TryGetAnimationGraph(out AnimationPlayableGraph playableGraph))
				{
					playableGraph.Play();
				}
			}
		}

		private void OnDisable()
		{
			if (HasEntity && entityBehaviour.HasModel)
			{
				if (entityBehaviour.Model is EntityAnimatedModel animatedModel && animatedModel.TryGetAnimationGraph(out AnimationPlayableGraph playableGraph))
				{
					playableGraph.Stop();
				}
			}
		}

		private void Awake() => HasEntity = entityBehaviour != null;

		// Setup
		
		public void SetOwner(EntityBehaviour entityBehaviour)
		{
			this.entityBehaviour = entityBehaviour;
			HasEntity = entityBehaviour != null;
		}

		// AnimationEvents call

		public void PlayAssetEvent(AnimationEvent animationEvent)
		{
			// Unity's object bool check skips events after the owner has been destroyed.
			if (entityBehaviour)
			{
				if (animationEvent.objectReferenceParameter is EntityAnimEventAsset eventAsset)
				{
					// Weight is the blend weight of the clip that fired the event. It lets faint
					// blended clips stay silent.
					float weight = animationEvent.animatorClipInfo.weight;
					if (weight < eventAsset.AnimationWeightMin || weight > eventAsset.AnimationWeightMax)
					{
						return;
					}

					PlayAssetEvent(eventAsset);
				}
			}
		}

		public void PlayAssetEvent(EntityAnimEventAsset[] eventAssets)
		{
			// A null array throws on Length. An empty array does nothing.
			int length = eventAssets.Length;
			if (length > 0)
			{
				for (int i = 0; i < length; i++)
				{
					PlayAssetEvent(eventAssets[i]);
				}
			}
		}

		public void PlayAssetEvent(EntityAnimEventAsset eventAsset)
		{
			// The bool result is ignored, because on failure the out value already falls back to
			// the listener's GameObject.
			TryGetInstigator(eventAsset, out var instigator);
			PlayModelEvent(eventAsset, instigator);
			PlayEquipmentEvent(eventAsset, instigator);
			PlaySoundEvent(eventAsset, instigator);
		}

		// Events handling
		
		protected virtual void PlayModelEvent(EntityAnimEventAsset eventAsset, GameObject instigator)
		{
			if (entityBehaviour.HasModel)
			{
				entityBehaviour.Model.PlayFXArray(eventAsset.Model.ModelFX, instigator);
				// Hitbox params are assigned on every event, even when the asset's array is empty.
				entityBehaviour.Model.SetHitboxParams(eventAsset.Model.HitboxParams);
			}
		}

		protected virtual void PlayEquipmentEvent(EntityAnimEventAsset eventAsset, GameObject instigator)
		{
		}

		protected virtual void PlaySoundEvent(EntityAnimEventAsset eventAsset, GameObject instigator)
		{
			if (entityBehaviour.TryGetComponent<EntitySound>(EntityComponentFlags.Sound, out var entitySound))
			{
				var soundParams = eventAsset.Sound.SoundCue;

				// The busy check runs before both playback paths, so one busy channel suppresses
				// both the asset and the cue.
				if (!eventAsset.Sound.AllowChannelInterrupt)
				{
					if (entitySound.IsChannelPlaying(soundParams.SoundChannel, soundParams.SoundChannelIndex))
					{
						return;
					}
				}

				if (eventAsset.Sound.SoundAsset)
				{
					entitySound.PlaySound(eventAsset.Sound.SoundAsset, soundParams.SoundChannel, soundParams.SoundChannelIndex, instigator);
				}

				// A single event can play both a SoundAsset and a cue id.
				if (soundParams.HasCueId)
				{
					entitySound.PlaySoundCue(soundParams, instigator);
				}
			}
		}

		protected virtual bool TryGetInstigator(EntityAnimEventAsset eventAsset, out GameObject instigator)
		{
			var type = eventAsset.InstigatorType;
			switch (type)
			{
				case EntityAnimEventInstigatorFlags.Self:
				{
					instigator = entityBehaviour.gameObject;
					return true;
				}
				case EntityAnimEventInstigatorFlags.DamageInstigator:
				{
					// A Health component that has recorded at least one damage event is required.
					// Otherwise the switch breaks out to the fallback.
					if (HasEntity && entityBehaviour.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var health) && health.LastDamageEvent != null)
					{
						instigator = health.LastDamageEvent.instigator;
						return true;
					}
					break;
				}
			}

			// The fallback is the listener's GameObject, which can be a different object from the
			// entity's.
			instigator = gameObject;
			return false;
		}
	}
}
