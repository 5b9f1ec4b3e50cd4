/*
 * Player hitbox that reports touches to AI entities. When it enters a trigger that is on the
 * Hurtbox layer and tagged ContactSenseListener, it finds the AI entity behind the trigger.
 */
using Elnevel.Entity.AI;
using UnityEngine;

namespace Elnevel.Entity.Players
{
	public class PlayerHitbox : EntityHitbox
	{
		public Elnevel.Players.PlayerEntity Player => Owner as Elnevel.Players.PlayerEntity;

		const string senseContactTag = "ContactSenseListener";
		const LayerTypes senseContactLayer = LayerTypes.Hurtbox;

		public void OnTriggerEnter(Collider other)
		{
			// Both the layer and the tag must match before any entity lookup is made.
			if (LayerHelper.IsLayer(other.gameObject, senseContactLayer) && other.CompareTag(senseContactTag))
			{
				if (other.TryFindEntity(out EntityBehaviour entity) && entity is AIEntity aiEntity)
				{
					// The Sense component gets the owner's GameObject, while the alarm listener
					// below gets the owner entity itself.
					if (aiEntity.HasComponent(AIComponentFlags.Sense))
					{
						aiEntity.Sense.OnSenseTouch(Owner.gameObject);
					}

					if (aiEntity.TryGetComponent(out Elnevel.AI.AICritterSenseAlarmListener listener))
					{
						listener.OnSenseContact(Owner);
					}
				}
			}
		}
	}
}
