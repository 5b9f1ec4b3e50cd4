/*
 * Fires a set of EntitySpawn components together, either on Start or on demand, and forwards
 * DisableSpawn to the same set. The set is built once, lazily, on the first Spawn or DisableSpawn
 * call. It is the serialized spawners array when that has entries, and otherwise every EntitySpawn
 * found by GetComponentsInChildren.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Entity
{
    public class EntitySpawnGroup : MonoBehaviour
    {
        /// <summary>
        /// Set once the spawner list is built; later changes to spawners or to the children are not
        /// picked up.
        /// </summary>
        private bool HasInitialized { get; set; }
        
        [SerializeField]
        private bool spawnOnStart;
        [SerializeField]
        private EntitySpawn[] spawners;
        
        [Header("Events"), SerializeField]
        private UnityEvent OnSpawnComplete;

        private List<EntitySpawn> spawnerList;
        
        private void Start()
        {
            if (spawnOnStart)
            {
                Spawn();
            }
        }

        private void Initialize()
        {
            spawnerList = new List<EntitySpawn>();
            int length = spawners.Length;
            if (length > 0)
            {
                //use manual spawn list
                for (int i = 0; i < length; i++)
                {
                    spawnerList.Add(spawners[i]);
                }
            }
            else
            {
                //use child components
                EntitySpawn[] childSpawns = GetComponentsInChildren<EntitySpawn>();
                // GetComponentsInChildren also searches this GameObject itself and, by default,
                // skips inactive objects.
                if (childSpawns != null)
                {
                    int childLength = childSpawns.Length;
                    if (childLength > 0)
                    {
                        for (int i = 0; i < childLength; i++)
                        {
                            spawnerList.Add(childSpawns[i]);
                        }
                    }
                }
            }

            HasInitialized = true;
        }

        public void Spawn()
        {
            Spawn(gameObject);
        }
        
        /// <summary>
        /// Each spawner is called in list order with the same instigator; OnSpawnComplete fires
        /// afterwards whether or not any spawner created anything.
        /// </summary>
        public void Spawn(GameObject instigator)
        {
            if (!HasInitialized)
            {
                Initialize();
            }
            
            int length = spawnerList.Count;
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    spawnerList[i].Spawn(instigator);
                }
            }

            OnSpawnComplete?.Invoke();
        }

        public void DisableSpawn()
        {
            if (!HasInitialized)
            {
                Initialize();
            }

            int length = spawnerList.Count;
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    spawnerList[i].DisableSpawn();
                }
            }
        }
    }
}
