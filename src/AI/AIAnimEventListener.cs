/*
 * Receives animation events from the model's animator and forwards them to the AI entity's
 * components. Combat state changes and sequence ends go to Combat, footstep and footfall contacts
 * go to Mobility, and equipment events go to Equipment. Each handler first checks HasEntity and
 * the matching component flag, so a clip firing on an entity without that component does nothing.
 * Contact events are dropped when the firing clip's blend weight is under animationWeightMin.
 * TryGetInstigator picks the GameObject an event acts on from the event asset's instigator type,
 * and falls back to this listener's own object.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Weapons;
using UnityEngine;

namespace Elnevel.AI
{
	public class AIAnimEventListener : EntityAnimEventListener
	{
		[SerializeField]
		private float animationWeightMin = 0.25f; // Any footstep that has a weight lower than this will not play particles or footstep noises.

		/// <summary>
		/// Resolves to null when entityBehaviour is not an AIEntity.
		/// </summary>
		private AIEntity AIEntity => entityBehaviour as AIEntity;

		// Called from animation events on chins.
		public void SetCombatState(int index)
		{
			// The event's int parameter goes straight to the combat component as a state index.
			if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Combat))
			{
				AIEntity.Combat.SetState(index);
			}
		}

		// Called from an animation clip's final frame.
		public void EndCombatSequence()
		{
			if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Combat))
			{
				AIEntity.Combat.EndSequence();
			}
		}

		/// <summary>
		/// Unlike the bone-specific handlers, this plays the footstep effect without a bone
		/// transform and does not require a model.
		/// </summary>
		public void OnFootstep(AnimationEvent animationEvent)
		{
			if(animationEvent.animatorClipInfo.weight < animationWeightMin)
			{
				return;
			}

			if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Mobility))
			{
				AIEntity.Mobility.PlayContactFX(SurfaceContactTypes.Footstep);
			}
		}

		public void OnFootstepIndex(AnimationEvent animationEvent)
		{
			int index = animationEvent.intParameter;
			// Maps the event's int parameter to a bone: 0 right foot, 1 left foot, 2 right hand, 3
			// left hand; any other value, such as -1 or 7, falls back to Root.
			EntityBoneFlags foot = index switch
			{
				0 => EntityBoneFlags.FootR, // right
				1 => EntityBoneFlags.FootL, // left
				2 => EntityBoneFlags.HandR,
				3 => EntityBoneFlags.HandL,
				_ => EntityBoneFlags.Root
			};

			OnContactEvent(animationEvent, SurfaceContactTypes.Footstep, foot);
		}

		public void OnFootstepLeft(AnimationEvent animationEvent)
		{
			OnContactEvent(animationEvent, SurfaceContactTypes.Footstep, EntityBoneFlags.FootL);
		}

		public void OnFootstepRight(AnimationEvent animationEvent)
		{
			OnContactEvent(animationEvent, SurfaceContactTypes.Footstep, EntityBoneFlags.FootR);
		}

		public void OnFootfall(AnimationEvent animationEvent)
		{
			OnContactEvent(animationEvent, SurfaceContactTypes.Footfall);
		}

		private void OnContactEvent(AnimationEvent animationEvent, SurfaceContactTypes contactType)
		{
			if (animationEvent.animatorClipInfo.weight < animationWeightMin)
			{
				return;
			}

			// The HasModel check is evaluated after the component check, so the effect is skipped
			// on an entity whose model is absent.
			if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Mobility) 
				&& AIEntity.HasModel)
			{
				AIEntity.Mobility.PlayContactFX(contactType);
			}
		}

		private void OnContactEvent(AnimationEvent animationEvent, SurfaceContactTypes contactType, EntityBoneFlags boneFlag)
		{
			if (animationEvent.animatorClipInfo.weight < animationWeightMin)
			{
				return;
			}

			// TryGetBone runs last in the short-circuit chain, so Model is only read once HasModel
			// is true; if the bone is missing, the event is skipped rather than played at another
			// position.
			if (HasEntity && AIEntity.HasComponent(AIComponentFlags.Mobility) 
				&& AIEntity.HasModel && AIEntity.Model.TryGetBone(boneFlag, out Transform boneTransform))
			{
				AIEntity.Mobility.PlayContactFX(contactType, boneTransform);
			}
		}

		protected override void PlayEquipmentEvent(EntityAnimEventAsset eventAsset, GameObject instigator)
		{
			if (HasEntity && AIEntity && AIEntity.HasComponent(AIComponentFlags.Equipment))
			{
				// Every weapon property of the asset is applied in array order with the same
				// instigator; an empty array leaves the equipment untouched.
				WeaponAnimEventProperty[] eventProperties = eventAsset.Equipment.WeaponProperties;
				int length = eventProperties.Length;
				if (length > 0)
				{
					for (int i = 0; i < length; i++)
					{
						AIEntity.Equipment.ApplyWeaponEventProperty(eventProperties[i], instigator);
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when the requested type resolves. Self gives the entity's own object,
		/// MostDetected gives the sense component's top detection using the asset's sort flags and
		/// 60.0, CombatTarget gives the current target, and DamageInstigator gives the source of
		/// the last damage event.
		/// </summary>
		protected override bool TryGetInstigator(EntityAnimEventAsset eventAsset, out GameObject instigator)
		{
			if (HasEntity)
			{
				EntityAnimEventInstigatorFlags instigatorFlags = eventAsset.InstigatorType;
				AIDetectSortFlags detectFlags = eventAsset.InstigatorSortFlags;
				switch (instigatorFlags)
				{
					case EntityAnimEventInstigatorFlags.Self:
						{
							instigator = entityBehaviour.gameObject;
							return true;
						}
					case EntityAnimEventInstigatorFlags.MostDetected:
						{
							if (AIEntity.HasComponent(AIComponentFlags.Sense))
							{
								AIDetectInfo detectInfo = AIEntity.Sense.GetMostDetected(detectFlags, 60.0f);
								if (detectInfo != null)
								{
									instigator = detectInfo.target;
									return true;
								}
							}

							break;
						}
					case EntityAnimEventInstigatorFlags.CombatTarget:
						{
							if (AIEntity.HasComponent(AIComponentFlags.Targeting) && AIEntity.Targeting.HasTarget)
							{
								instigator = AIEntity.Targeting.GetTarget();
								return true;
							}

							break;
						}
					case EntityAnimEventInstigatorFlags.DamageInstigator:
						{
							if (HasEntity && entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth) && entityHealth.LastDamageEvent != null)
							{
								instigator = entityHealth.LastDamageEvent.instigator;
								return true;
							}

							break;
						}
				}

			}

			// Every failed case, and any instigator type not listed in the switch, ends here: the
			// caller still gets a non-null object, this listener's GameObject, together with
			// false.
			instigator = gameObject;
			return false;
		}
	}
}
