/*
 * Spawns a physics object through the required `PhysicsSpawner` each time the effect plays; the
 * spawner is fetched at initialization.
 */
using Elnevel.World;
using UnityEngine;

namespace Elnevel.VFX
{
    [RequireComponent(typeof(PhysicsSpawner))]
    public class EjectCartridge : VFXComponent
    {
        private PhysicsSpawner physSpawner;

        protected override void OnInitialize()
        {
            physSpawner = GetComponent<PhysicsSpawner>();
        }

        protected override void OnPlay()
        {
            physSpawner.Spawn();
        }
    }
}
