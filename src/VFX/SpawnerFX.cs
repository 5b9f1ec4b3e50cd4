/*
 * Spawns the assigned EntitySpawnGroup each time the effect is played, or does nothing if none is
 * assigned; it adds no stop, update or clear behaviour of its own.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.VFX
{
    public class SpawnerFX : VFXComponent
    {
        [SerializeField] EntitySpawnGroup           spawnGroup;

        // ========================================================================================
        //  CONTROLS
        // ========================================================================================
        protected override void OnPlay()
        {
            if(spawnGroup)
            {
                spawnGroup.Spawn();
            }
        }
    }
}
