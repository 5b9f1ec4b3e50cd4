/*
 * Actor model that adds three things to the skeletal model: view queries taken from the transform,
 * animator override lookup, and territory membership. Override lookup goes through
 * ActorModelConfig, and an override that is found is applied with SetAnimatorOverride. Territory
 * state is the reference plus an inTerritory flag. SetTerritory and ClearTerritory keep the two in
 * step and call OnChangeTerritory for subclasses.
 */
using UnityEngine;

using Elnevel.AI;

namespace Elnevel.Entity
{
	//
	// ActorModel
	// -------------------- 
	//
	public class ActorModel : EntitySkeletalModel
	{
		/// <summary>
		/// The `as` cast gives null when the config is a different type, so TryGetAnimatorOverride
		/// tests it before use.
		/// </summary>
		protected ActorModelConfig ActorModelConfig => config as ActorModelConfig;

		private bool inTerritory;
		private AITerritory territory;

		// 
		// Virtuals

		public virtual Vector3 GetViewDirection() => tr.forward;
		public virtual Vector3 GetViewPosition() => tr.position;
		/// <summary>
		/// Result is in degrees from 0 to 180. A direction that matches the view direction gives 0,
		/// and the opposite direction gives 180.
		/// </summary>
		public virtual float GetViewFOVAngle(Vector3 direction) => Vector3.Angle(GetViewDirection(), direction);

		// 
		// Anim Overrides

		public bool TryApplyAnimatorOverride(string propertyId)
		{
			bool success = false;
			if (TryGetAnimatorOverride(propertyId, out var animatorOverride))
			{
				SetAnimatorOverride(animatorOverride);
				success = true;
			}

			return success;
		}

		public bool TryGetAnimatorOverride(string propertyId, out AnimatorOverrideController animatorOverride)
		{
			if (!string.IsNullOrEmpty(propertyId) && ActorModelConfig)
			{
				return ActorModelConfig.TryGetAnimatorOverride(propertyId, out animatorOverride);
			}
			animatorOverride = null;
			return false;
		}

		// 
		// Territory

		public void SetTerritory(AITerritory territory)
		{
			// The hook runs before the field is assigned, so an override still sees the old
			// territory in this.territory and the new one as the argument. Passing null clears
			// membership, the same as ClearTerritory.
			if (this.territory != territory)
			{
				OnChangeTerritory(territory);
			}
			this.territory = territory;
			inTerritory = territory != null;
		}

		public void ClearTerritory()
		{
			territory = null;

			// The hook fires only if the actor was in a territory. The field is already null by
			// then, so an override cannot read the old territory here.
			if (inTerritory)
			{
				OnChangeTerritory(null);
			}
			inTerritory = false;
		}

		public bool InTerritory(AITerritory territory)
		{
			return inTerritory && this.territory == territory;
		}

		public bool InFactionTerritory(AIFaction faction)
		{
			// inTerritory is true only after a non-null territory was set, which guards the
			// dereference.
			return inTerritory && territory.IsOwnedByFaction(faction);
		}
		
		public bool TryGetTerritory(out AITerritory territory)
		{
			if (inTerritory)
			{
				territory = this.territory;
				return true;
			}
			else
			{
				territory = null;
				return false;
			}
		}

		protected virtual void OnChangeTerritory(AITerritory territory)
		{
		}
	}
}
