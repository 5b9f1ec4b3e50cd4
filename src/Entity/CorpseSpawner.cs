/*
 * Once an instance is spawned, passes this spawner's serialized pose number to it if it is an
 * EntityCorpse; other instance types are left untouched.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class CorpseSpawner : EntitySpawn
    {
        [SerializeField]
        private int corpsePose;

        public int CorpsePose
        {
            get => corpsePose;
            set => corpsePose = value;
        }

        override protected void OnPostSpawnInstance(EntityBehaviour instance)
        {
            if(instance is EntityCorpse corpse)
            {
                corpse.SetCorpsePose(corpsePose);
            }
        }
    }
}
