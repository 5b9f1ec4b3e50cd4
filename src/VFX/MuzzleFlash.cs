/*
 * Plays an optional particle flash and enables a light whose range shrinks as a timer runs. When
 * the timer reaches `duration`, the light is turned off and `isPlaying` is cleared. Stopping turns
 * the light off and stops the flash.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    public class MuzzleFlash : VFXComponent
    {
        public ParticleSystem flash;
        public Light light;

        public float lightRange = 10f;
        public float lightSpeed = 1f;

        [SerializeField]
        private float lightIntensity;

        private float lightTimer;

        protected override void OnPlay()
        {
            lightTimer = 0f;
            light.enabled = true;

            if (flash)
            {
                flash.Play();
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            // For example, with `lightSpeed` 2 and a range of 10, after 0.25 seconds the timer is
            // 0.5 and the range is 5. `Lerp` clamps at 1, so the range stays at 0 from then until
            // `duration`.
            lightTimer += deltaTime * lightSpeed;

            if (lightTimer < duration)
            {
                light.range = Mathf.Lerp(lightRange, 0f, lightTimer);
            }
            else
            {
                light.enabled = false;
                isPlaying = false;
            }
        }

        protected override void OnStop(VFXComponentStopFlags flags)
        {
            light.enabled = false;
            // Like OnPlay, this checks flash for null.
            if (flash)
            {
                flash.Stop(true, GetStopBehaviour(flags));
            }
        }
    }
}
