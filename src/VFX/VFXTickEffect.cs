/*
 * Plays one of several sub-effects on a repeating tick while this component is playing, choosing
 * it by the intensity value. OnPlay sets the tick interval between tickTimeMin and tickTimeMax
 * using the intensity as the blend. On each elapsed interval, OnUpdate evaluates tickTimeCurve at
 * the intensity and plays the first FXSubProperty whose threshold range holds the result. Stopping
 * this component stops every listed sub-effect with the same flags.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel.VFX
{
    public class VFXTickEffect : VFXComponent
    {
        [SerializeField] private float tickTimeMin = 1f;
        [SerializeField] private float tickTimeMax = 1f;
        [SerializeField, FormerlySerializedAs("intervalTimeCurve")]
        private AnimationCurve tickTimeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
       
        [SerializeField] private FXSubProperty[] fxProperties;

        /// <summary>
        /// Last intensity modifier; used both as the interval blend and as the input to the curve.
        /// </summary>
        private float tickValue;
        private float tickTimer, tickTime;

        public bool IsPlaying { get => this.isPlaying; private set => isPlaying = value; }
        private int FXPropertyCount { get; set; }
        


        
        protected override void OnInitialize()
        {
            FXPropertyCount = fxProperties.Length;
        }

        /// <summary>
        /// At most one tick fires per update, even when deltaTime spans several intervals.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            tickTimer += deltaTime;

            if (tickTimer >= tickTime)
            {
                var value = tickTimeCurve.Evaluate(tickValue);
                

                if (TryFindFXProperty(value, out var property))
                {
                    PlayProperty(property);
                }
                
                // Subtracting keeps the overshoot. Example: tickTime 1 and tickTimer 1.2 leave 0.2
                // toward the next tick.
                tickTimer -= tickTime;
            }
        }

        protected override bool ShouldSleep()
        {
            if (this.isPlaying) return false;

            return true;
        }

        protected override void OnPlay()
        {
            base.OnPlay();

            tickTimer = 0f;
            // Fixed for this play: tickTimeMin 1, tickTimeMax 2 and intensity 0.5 give 1.5
            // seconds. Later intensity changes affect the curve value but not this interval;
            // Mathf.Lerp clamps the blend to 0..1.
            tickTime = Mathf.Lerp(this.tickTimeMin, this.tickTimeMax, tickValue);
            
            isPlaying = true;
            Wake();
        }

        public override void SetIntensityModifier(float value)
        {
            base.SetIntensityModifier(value);
            tickValue = value;
        }

        protected override void OnStop(VFXComponentStopFlags flags)
        {
            base.OnStop(flags);

            if (FXPropertyCount > 0)
            {
                for (int i = 0; i < FXPropertyCount; i++)
                {
                    var fxComponent = fxProperties[i].FXComponent;
                    if (fxComponent)
                    {
                        fxComponent.Stop(flags);
                    }
                }
            }
        }

        /// <summary>
        /// Array order decides ties: the first entry whose range holds the value wins, and none
        /// matching means no tick effect.
        /// </summary>
        private bool TryFindFXProperty(float value, out FXSubProperty property)
        {
            if (FXPropertyCount > 0)
            {
                for (int i = 0; i < FXPropertyCount; i++)
                {
                    var fxProperty = fxProperties[i];

                    if (fxProperty.ShouldPlay(value))
                    {
                        property = fxProperty;
                        return true;
                    }
                }
            }

            property = null;
            return false;
        }

        private void PlayProperty(FXSubProperty property)
        {
            var fxComponent = property.FXComponent;

            if (fxComponent)
            {
                fxComponent.Play(VFXComponentPlayFlags.None);
            }
            
        }
        [Serializable]
        public class FXSubProperty
        {
            [SerializeField] private VFXComponent fxComponent;
            [SerializeField, Range(0f, 1f)] private float thresholdMin;
            [SerializeField, Range(0f, 1f)] private float thresholdMax = 1f;

            public VFXComponent FXComponent => this.fxComponent;

            public bool ShouldPlay(float value)
            {
                // Both bounds are inclusive, so ranges 0–0.5 and 0.5–1 both match 0.5, and the
                // earlier entry wins.
                return value >= thresholdMin && value <= thresholdMax;
            }
        }
    }
}
