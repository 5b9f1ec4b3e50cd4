/*
 * Rocks a transform back and forth about a fixed axis with a sine wave and plays a sound at each
 * end of the swing. Phase, speed and direction are picked at random once, at initialize, so each
 * instance keeps its own rhythm. Every frame the rotation is rebuilt from the captured start
 * rotation, and the component never sleeps.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Sways a transform from side to side.
    /// </summary>
    public class TransformSway : GameLoopComponent
    {
        [SerializeField]
        private Vector3 swayAxis = new(0f, 0f, 1f);

        [SerializeField]
        private float swayRange = 1.0f;

        [SerializeField]
        private float swaySpeedMin = 1.0f;

        [SerializeField]
        private float swaySpeedMax = 1.0f;

        [SerializeField]
        private bool randomInvert;

        [SerializeField]
        private Transform target;

        [SerializeField]
        private bool playSoundOnBothSides = true;

        [SerializeField]
        private SoundSource soundSourceStart;

        [SerializeField]
        private SoundSource soundSourceEnd;

        private bool isInverted;
        private int rangeIndex = 1;

        private float speed;
        private float randomOffset;
        private float timer;
        private Quaternion startRotation;

        /// <summary>
        /// Initializes the component.
        /// </summary>
        protected override void OnInitialize()
        {
            // Uses the assigned target when there is one, otherwise this object's own transform.
            // The start rotation is stored so each frame's rotation is set from it and swings do
            // not pile up.
            tr = target ? target : GetComponent<Transform>();
            startRotation = tr.localRotation;

            // A random phase offset between 0 and 1 shifts where on the sine wave this instance
            // starts.
            randomOffset = MathHelper.RandomFloat(0f, 1f);
            isInverted = randomInvert ? MathHelper.RandomChance(0.5f) : false;
            // Speed is drawn once from the min–max range, so equal min and max give a fixed speed.
            speed = MathHelper.RandomFloat(swaySpeedMin, swaySpeedMax);
        }

        /// <summary>
        /// Updates the component.
        /// </summary>
        /// <param name="deltaTime"></param>
        protected override void OnUpdate(float deltaTime)
        {
            // Maps the sine from -1..1 onto 0..1. For example, a sine of 0 gives 0.5, which the
            // lerp below turns into no sway at all.
            timer = 0.5f * (1.0f + Mathf.Sin((Time.time + randomOffset) * speed));

            // With swayRange 10 and timer 0.75, range is 5, so the transform turns 5 degrees along
            // swayAxis, or -5 when inverted.
            float range = Mathf.Lerp(-swayRange, swayRange, timer);
            Vector3 swayEuler = swayAxis * (range * (isInverted ? -1 : 1f));
            Quaternion deltaRotation = startRotation * Quaternion.Euler(swayEuler);

            tr.localRotation = deltaRotation;

            // rangeIndex holds the end expected next: 1 waits for timer at or above 0.95, -1 waits
            // for it at or below 0.05. It flips after each hit, so each end fires once per swing.
            const float threshold = 0.95f;

            // Play sound when reaching the end of the range
            if ((timer >= threshold && rangeIndex == 1) || (timer <= 0.05f && rangeIndex == -1))
            {
                // Because && binds before ||, the start sound plays at the low end, and also at
                // the high end when there is no end source and playSoundOnBothSides is set.
                // Otherwise the high end plays the end sound if one is assigned.
                if (!soundSourceEnd && playSoundOnBothSides || timer <= 0.05f && rangeIndex == -1)
                {
                    if (soundSourceStart)
                    {
                        soundSourceStart.Play();
                    }
                }
                else if (soundSourceEnd && timer >= threshold && rangeIndex == 1)
                {
                    soundSourceEnd.Play();
                }

                rangeIndex = -rangeIndex;
            }
        }

        /// <summary>
        /// Determines if the component should sleep.
        /// </summary>
        /// <returns> True if the component should sleep. False otherwise. </returns>
        protected override bool ShouldSleep()
        {
            // Returns false in every case so the sway keeps running each frame.
            return false;
        }
    }
}
