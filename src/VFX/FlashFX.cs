/*
 * Plays a timed light flash. OnPlay lights a LightSource, or a plain Light if none is set, and
 * starts optional particles. OnUpdate then waits out flashDelay and drives brightness along
 * flashBrightnessCurve until flashTimer runs out, and then switches the light off. OnPlay,
 * OnUpdate and OnStop all prefer the LightSource when both are assigned. The flash lasts the base
 * duration divided by flashSpeed, and this class tracks it with its own timers rather than
 * activeTimer.
 */
using Elnevel.World.Lighting;
using UnityEngine;

namespace Elnevel.VFX
{
    public class FlashFX : VFXComponent
    {
        [SerializeField] Light                  light;
        [SerializeField] LightSource            lightSource;
        [SerializeField] ParticleSystem         flashParticle;

        [SerializeField] float                  flashRange = 10;
        [SerializeField] float                  flashSpeed = 1.0f;
        [SerializeField] float                  flashDelay;
        [SerializeField] AnimationCurve         flashBrightnessCurve = AnimationCurve.Linear(0, 1, 1, 0);

        float                                   delayTimer;
        float                                   flashTimer;

        protected override void OnInitialize()
        {
            // Cache light
            if(!light)
            {
                light = GetComponent<Light>();
            }

            // Hide immediately
            if(lightSource)
            {
                // Both lights are hidden at start, not just the preferred one.
                lightSource.SetLitInstant(false);
            }

            if(light)
            {
                light.enabled = false;
            }
        }

        /// <summary>
        /// Does not call the base update, so activeTimer stays put and play ends only here or
        /// through Stop. A frame that drops flashTimer to zero or below still sets brightness, and
        /// the next frame takes the shutdown branch.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if(isPlaying)
            {
                // Run delay
                if(delayTimer > 0)
                {
                    delayTimer -= deltaTime;
                }

                // Run flash once the delay is over
                if(delayTimer <= 0 && flashTimer > 0.0f)
                {
                    // flashTimer drains at flashSpeed per second, so p climbs from 0 toward 1.
                    // With duration 2 and flashSpeed 1, after 0.5 s of flashing flashTimer is 1.5
                    // and p is 0.25.
                    flashTimer -= deltaTime * flashSpeed;

                    // Calculate brightness here
                    float p = (duration - flashTimer) / duration;
                    float b = CalculateLightBrightness(p);

                    // Use light source to set brightness
                    if(lightSource)
                    {
                        lightSource.BrightnessModifier = b;
                    }
                    // Use the regular light instead
                    else if(light)
                    {
                        light.intensity = b;
                    }
                }
                // Flash ended!
                else if(flashTimer <= 0.0f)
                {

                    // Turn off lightsource
                    if(lightSource)
                    {
                        lightSource.SetLitInstant(false);
                    }
                    // OR turn off light
                    else if(light)
                    {
                        light.enabled = false;
                    }

                    isPlaying = false;
                }
            }
        }

        float CalculateLightBrightness(float percentage)
        {
            // Mathf.Lerp clamps its t, so curve values outside 0..1 are held to 0..flashRange. The
            // default linear curve with flashRange 10 gives 10 at p 0 and 5 at p 0.5.
            return Mathf.Lerp(0, flashRange, flashBrightnessCurve.Evaluate(percentage));
        }

        protected override void OnPlay()
        {
            // Setup flash
            delayTimer = flashDelay;
            flashTimer = duration;

            // Light up
            if(lightSource)
            {
                lightSource.SetLitInstant(true);
            }
            else if(light)
            {
                light.enabled = true;
            }

            // Play flash particles
            if(flashParticle)
            {
                flashParticle.Play();
            }

            isPlaying = true;
        }

        protected override void OnStop(VFXComponentStopFlags flags)
        {
            delayTimer = 0;
            flashTimer = 0;

            // Kill light
            if(lightSource)
            {
                // Only an exact StopAndClear value switches the LightSource off instantly; any
                // other flag value goes through SetLit(false).
                if(flags == VFXComponentStopFlags.StopAndClear)
                {
                    lightSource.SetLitInstant(false);
                }
                else
                {
                    lightSource.SetLit(false);
                }
            }
            else if(light)
            {
                light.enabled = false;
            }

            // Stop particle
            if(flashParticle)
            {
                flashParticle.Stop(true, GetStopBehaviour(flags));
            }

            isPlaying = false;
        }
    }
}
