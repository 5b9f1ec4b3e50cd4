/*
 * Passes play and stop on to the required `ParticleSystem` on the same object. Stopping includes
 * child systems and uses the stop behaviour derived from the flags.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    [RequireComponent(typeof(ParticleSystem))]
    public class ParticleAnimator : VFXComponent
    {
        private ParticleSystem particleSystem;

        protected override void OnInitialize()
        {
            particleSystem = GetComponent<ParticleSystem>();
        }

        protected override void OnPlay()
        {
            particleSystem.Play();
        }

        protected override void OnStop(VFXComponentStopFlags flags)
        {
            particleSystem.Stop(true, GetStopBehaviour(flags));
        }
    }
}
