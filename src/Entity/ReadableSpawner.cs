/*
 * Spawns an entity and, when the instance is a ReadableEntity, gives it the configured content id
 * and journal setting, which also marks that id as custom for saving.
 */
using UnityEngine;

namespace Elnevel.Entity
{
	public class ReadableSpawner : EntitySpawn
	{
		[SerializeField]
		private bool storeInJournal = true;

		[SerializeField]
		private string contentId;

		protected override void OnPostSpawnInstance(EntityBehaviour instance)
		{
			if (instance is ReadableEntity readable)
			{
				readable.SetContentId(contentId);
				readable.SetStoreInJournal(storeInJournal);
			}
		}
	}
}
