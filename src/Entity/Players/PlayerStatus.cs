/*
 * Extends effect application for the player: after the base applies a property, any camera view
 * buck the property carries is added to the player's camera.
 */
using Elnevel.Entity.Effects;
using UnityEngine;

namespace Elnevel.Entity.Players
{
	public class PlayerStatus : EntityStatus
	{
		private Elnevel.Players.PlayerEntity PlayerEntity => entityBehaviour as Elnevel.Players.PlayerEntity;

		protected override bool ApplyProperty(EntityEffectTargetProperty property, GameObject source, GameObject instigator)
		{
			bool result = base.ApplyProperty(property, source, instigator);

			if (property.CameraViewBuck)
			{
				PlayerEntity.Camera.AddViewBuck(property.CameraViewBuck);
			}

			// The base result is returned unchanged, and the view buck is applied even when that
			// result is false.
			return result;
		}
	}
}
