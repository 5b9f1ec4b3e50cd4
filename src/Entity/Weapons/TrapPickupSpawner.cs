/*
 * Extends an item pickup spawner so that, in its post-spawn hook, the trap found on the spawned
 * instance (the instance itself or a child entity) gets its starting armed state, action count and
 * optional instigator. SpawnTrap runs the base Spawn and returns that trap, or null when none is
 * found.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class TrapPickupSpawner : Items.ItemPickupSpawner
	{
		[SerializeField]
		private bool startArmed = default;
		[SerializeField]
		private int startActionCount = default;
		[SerializeField]
		private EntityLink instigatorLink = default;

		protected override void OnPostSpawnInstance(EntityBehaviour instance)
		{
			base.OnPostSpawnInstance(instance);

			if (!TryGetTrapInstance(instance, out TrapEntity trapInstance))
				return;

			trapInstance.SetArmed(startArmed);

			// A startActionCount of zero or below means the trap's maximum rather than a literal
			// count.
			if (startActionCount > 0)
				trapInstance.SetActionCount(startActionCount);
			else
				trapInstance.SetActionCountToMax();

			// The Unity boolean check on instigatorLink skips a missing or destroyed link before
			// HasEntity is read.
			if (instigatorLink && instigatorLink.HasEntity)
				trapInstance.SetInstigator(instigatorLink.EntityBehaviour);
		}

		public TrapEntity SpawnTrap()
		{
			EntityBehaviour instance = Spawn();
			if (TryGetTrapInstance(instance, out TrapEntity trapEntity))
				return trapEntity;

			return null;
		}

		private bool TryGetTrapInstance(EntityBehaviour instance, out TrapEntity trapInstance)
		{
			if (instance)
			{
				// A direct TrapEntity is used first; otherwise the trap is looked up as a child
				// entity of the instance.
				if (instance is TrapEntity)
				{
					trapInstance = instance as TrapEntity;
					return true;
				}
				else
				{
					if (instance.TryGetChildEntity(out trapInstance))
						return true;
				}
			}

			// Reached for a null or destroyed instance or when no child trap exists, so callers
			// get null together with false.
			trapInstance = null;
			return false;
		}
	}
}
