/*
 * Drives the colour of an emitter renderer and the tint of a cone renderer from states chosen in a
 * `VisionConeFXConfig`. The state is picked by the current vision-cone setting and the condition
 * flags. `SetConeState` looks up a state and either applies its colours at once or starts a timed
 * blend through `TransitionToState`. `FadeOut` starts a delayed blend toward black and
 * transparent. `OnUpdate` advances those blends and, for states that allow it, pulses brightness
 * along a curve. `ShouldSleep` returns false only while an animation or a blend is active, and the
 * methods that start either one call `Wake`.
 */
using System;
using Elnevel.Rendering;
using Elnevel.Sound;
using NewBlood.Rendering;
using UnityEngine;

namespace Elnevel.FX
{
    public class VisionConeFX : GameLoopComponent
    {
        /// <summary>
        /// Set only in `OnInitialize`, according to which serialized renderers are assigned. Most
        /// setters check these bits before touching a renderer.
        /// </summary>
        [Flags]
        private enum RendererFlags
        {
            None = 0,
            Emitter = 1 << 0,
            Cone = 1 << 1,
        }

        private static readonly int tintColorProp = Shader.PropertyToID("_TintColor");

        [SerializeField]
        private VisionConeFXConfig config;

        [SerializeField]
        private RendererGroup emitterRenderer;

        /// <summary>
        /// -1 is passed on as index 0 in `SetEmitterColor`.
        /// </summary>
        [SerializeField]
        private int emitterRendererIndex = -1;

        [SerializeField]
        private int emitterMaterialIndex;

        [SerializeField]
        private Renderer coneRenderer;

        [SerializeField]
        private SoundSource soundSource;

        /// <summary>
        /// The value `isLit` takes when the running blend finishes. `FadeOut` sets it to false.
        /// </summary>
        private bool targetLit;
        private bool inTransition;
        private bool isAnimating;

        /// <summary>
        /// Written through `ref` by every successful config lookup, with the position of the
        /// matched state. A value set through `SetStateIndex` is replaced by the next successful
        /// lookup.
        /// </summary>
        private int stateIndex;
        private float transitionDelay;
        private float transitionTimer;
        private float transitionTime;
        /// <summary>
        /// Phase of the brightness pulse, wrapped by subtracting 1 once it reaches 1.
        /// </summary>
        private float animationTimer;

        private Color emitterColor;
        private Color emitterColorStart;
        private Color emitterColorTarget;

        private Color coneColor;
        private Color coneColorStart;
        private Color coneColorTarget;

        private VisionConeFXConfig.ConeState coneState;
        private RendererFlags rendererFlags;
        /// <summary>
        /// The last condition flags passed to `SetConeState`. They are reused by `ApplySettings`
        /// and by the lazy lookups in the colour getters.
        /// </summary>
        private VisionConeFlags coneFlags;

        [SerializeField]
        private float fadeDuration = 1f;

        public bool HasEmitterRenderer => (rendererFlags & RendererFlags.Emitter) != 0;
        public bool HasConeRenderer => (rendererFlags & RendererFlags.Cone) != 0;

        public Color EmitterColor => emitterColor;
        public Color ConeColor => coneColor;
        public int StateIndex => stateIndex;
        public VisionConeFlags ConeFlags => coneFlags;

        private bool isLit = true;
        private bool HasConeState { get; set; }

        /// <summary>
        /// The integer setting is cast to the enum here; `TransitionToState` also tests the raw
        /// value for being above 0.
        /// </summary>
        private VisionConeOptions VisionConeOption => (VisionConeOptions)SettingsManager.VisionCones;
        private SettingsManager SettingsManager => GameManager.SettingsManager;

        /// <summary>
        /// Takes the initial colours from the config state that matches the current flags. The
        /// first getter caches the matched state in `coneState`, so the second one reuses it.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (emitterRenderer)
            {
                emitterColorStart = GetEmitterTargetColor();
                emitterColor = emitterColorStart;
                rendererFlags |= RendererFlags.Emitter;
            }

            if (coneRenderer)
            {
                PropertyBlockGroup.GetOrCreate(coneRenderer);
                coneColorStart = GetConeTargetColor();
                coneColor = coneColorStart;
                rendererFlags |= RendererFlags.Cone;
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (HasConeState && coneState.AllowAnimation && isLit)
            {
                // Advances `ConeBrightnessSpeed` cycles per second. The curve is sampled before
                // the wrap, so in one frame it can be read past 1. For example, a timer at 0.9
                // plus 0.6 samples 1.5 and then becomes 0.5.
                animationTimer += deltaTime * coneState.ConeBrightnessSpeed;
                float brightness = coneState.ConeBrightnessCurve.Evaluate(animationTimer);

                if (HasEmitterRenderer)
                {
                    // The emitter is scaled from black to the state colour.
                    emitterColor = Color.Lerp(Color.black, coneState.EmitterColor, brightness);
                    SetEmitterColor(emitterColor);
                }

                if (HasConeRenderer)
                {
                    // Only the cone's alpha is scaled; its RGB stays as last set.
                    float alpha = coneState.ConeColor.a * brightness;
                    coneColor.a = alpha;
                    SetConeColor(coneColor);
                }

                if (animationTimer >= 1f)
                {
                    animationTimer--;
                }
            }

            // The animation and a blend can both run in the same frame. The blend writes after the
            // animation, so the blend's colours win for that frame.
            if (!inTransition)
            {
                return;
            }

            transitionTimer += deltaTime;

            // The delay is counted on the same timer, so `t` is measured from the end of the
            // delay.
            if (transitionDelay > 0f && transitionTimer < transitionDelay)
            {
                return;
            }

            // For example, with a 0.2 delay, a 0.5 duration and the timer at 0.45, t is 0.5.
            // `transitionTime` is set only from values that were checked to be above 0.
            float t = (transitionTimer - transitionDelay) / transitionTime;

            if (t < 1f)
            {
                if (HasEmitterRenderer)
                {
                    emitterColor = Color.Lerp(emitterColorStart, emitterColorTarget, t);
                    SetEmitterColor(emitterColor);
                }

                if (HasConeRenderer)
                {
                    coneColor = Color.Lerp(coneColorStart, coneColorTarget, t);
                    SetConeColor(coneColor);
                }
            }
            else
            {
                // Snaps to the exact targets and commits `isLit`. After a fade-out, this hides the
                // cone.
                inTransition = false;
                SetEmitterColor(emitterColorTarget);
                SetConeColor(coneColorTarget);
                isLit = targetLit;

                if (HasConeRenderer && !isLit)
                {
                    coneRenderer.enabled = false;
                }
            }
        }

        protected override bool ShouldSleep()
        {
            if (HasConeState && coneState.AllowAnimation && isLit)
            {
                return false;
            }
            else if (inTransition)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Initializes first so that the lookups run in `OnInitialize` cannot later replace this
        /// index.
        /// </summary>
        public void SetStateIndex(int index)
        {
            TryInitialize();
            stateIndex = index;
        }

        public void ApplySettings()
        {
            // Re-runs the lookup instantly with the stored flags, so a changed vision-cone setting
            // takes effect at once.
            SetConeState(coneFlags, true);
        }

        /// <summary>
        /// Switches visibility immediately, with no blend. Turning off writes black through
        /// `SetEmitterColor`, which also stores black as `emitterColor`.
        /// </summary>
        public void SetLit(bool lit)
        {
            TryInitialize();

            if (lit)
            {
                if (HasEmitterRenderer)
                {
                    SetEmitterColor(emitterColor);
                }

                if (HasConeRenderer)
                {
                    SetConeRenderer(true);
                }
            }
            else
            {
                if (HasEmitterRenderer)
                {
                    SetEmitterColor(Color.black);
                }


                if (HasConeRenderer)
                {
                    SetConeRenderer(false);
                }
            }

            isLit = lit;
            Wake();
        }

        /// <summary>
        /// If no state matches, only `coneFlags` changes and the previous state stays applied.
        /// `TransitionToState` runs before `HasConeState` is set, so the very first state is always
        /// applied instantly.
        /// </summary>
        public void SetConeState(VisionConeFlags conditionFlags, bool instant)
        {
            TryInitialize();

            if (config.TryGetConeStateInfo(VisionConeOption, conditionFlags, out var stateInfo, ref stateIndex))
            {
                if(stateInfo.AllowAnimation)
                {
                    animationTimer = 0f;
                    Wake();
                }

                TransitionToState(stateInfo, instant);
                this.coneState = stateInfo;
                HasConeState = true;
            }

            coneFlags = conditionFlags;
        }

        /// <summary>
        /// Looks up and caches a state on first use. Returns clear if no state matches.
        /// </summary>
        private Color GetEmitterTargetColor()
        {
            if (!HasConeState)
            {
                if(config.TryGetConeStateInfo(VisionConeOption, coneFlags, out coneState, ref stateIndex))
                {
                    HasConeState = true;
                }
            }

            if(HasConeState)
            {
                return coneState.EmitterColor;
            }

            return Color.clear;
        }

        /// <summary>
        /// Stored only. It becomes visible through `RevertEmitterColor`, and any blend that starts
        /// overwrites it.
        /// </summary>
        public void SetDefaultEmitterColor(Color color)
        {
            emitterColorStart = color;
        }

        public void RevertEmitterColor()
        {
            SetEmitterColor(emitterColorStart);
        }
 
        /// <summary>
        /// Unlike `SetConeColor`, the `emitterColor` field is updated only when an emitter renderer
        /// exists.
        /// </summary>
        public void SetEmitterColor(Color color)
        {
            if (HasEmitterRenderer)
            {
                emitterColor = color;
                emitterRenderer.SetMaterialEmissiveColor(emitterRendererIndex == -1 ? 0 : emitterRendererIndex, emitterMaterialIndex, emitterColor);
            }
        }

        public void SetConeRenderer(bool enabled)
        {
            if (HasConeRenderer)
            {
                coneRenderer.enabled = enabled;
            }
        }

        public void SetDefaultConeColor(Color color)
        {
            coneColorStart = color;
        }

        /// <summary>
        /// Applies the same tint to every material slot of the cone renderer.
        /// </summary>
        public void SetConeColor(Color color)
        {
            coneColor = color;

            if (HasConeRenderer)
            {
                var group = PropertyBlockGroup.GetOrCreate(coneRenderer);
                int count = group.MaterialCount;

                for (int i = 0; i < count; i++)
                {
                    group.SetColor(tintColorProp, i, coneColor);
                }
            }
        }

        private Color GetConeTargetColor()
        {
            if (!HasConeState)
            {
                if (config.TryGetConeStateInfo(VisionConeOption, coneFlags, out coneState, ref stateIndex))
                {
                    HasConeState = true;
                }
            }

            if (HasConeState)
            {
                return coneState.ConeColor;
            }

            return Color.clear;
        }

        /// <summary>
        /// A timed blend starts only when an earlier state exists, the state has a positive
        /// transition time and `instant` is false. It starts from the current colours, so a blend
        /// that is interrupted continues from where it was. `targetLit` keeps the current lit
        /// state.
        /// </summary>
        public void TransitionToState(VisionConeFXConfig.ConeState state, bool instant)
        {
            if (HasConeState && state.TransitionTime > 0f && !instant)
            {
                emitterColorStart = emitterColor;
                coneColorStart = coneColor;

                emitterColorTarget = state.EmitterColor;
                coneColorTarget = state.ConeColor;

                transitionDelay = 0f;
                transitionTime = state.TransitionTime;
                transitionTimer = 0f;
                inTransition = true;
                targetLit = isLit;

                Wake();
            }
            else
            {
                if (HasEmitterRenderer)
                {
                    SetEmitterColor(state.EmitterColor);
                }

                if (HasConeRenderer)
                {
                    SetConeColor(state.ConeColor);
                }

                inTransition = false;
            }

            if (HasConeRenderer)
            {
                // The cone is shown only while lit and while the setting is above 0. This runs as
                // soon as a blend starts, not when it ends.
                if (SettingsManager.VisionCones > 0)
                {
                    coneRenderer.enabled = isLit;
                }
                else
                {
                    coneRenderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the config's fade duration is positive. The cone keeps its RGB and
        /// blends only its alpha to 0. When the setting is Off, the cone is hidden at once instead
        /// of waiting for the blend.
        /// </summary>
        public void FadeOut()
        {
            if (config.FadeDuration > 0f)
            {
                emitterColorStart = emitterColor;
                coneColorStart = coneColor;

                emitterColorTarget = Color.black;
                coneColorTarget = new Color(coneColorStart.r, coneColorStart.g, coneColorStart.b, 0f);

                transitionDelay = config.FadeDelay;
                transitionTime = config.FadeDuration;
                transitionTimer = 0f;
                inTransition = true;
                targetLit = false;

                if(config.TurnOffSound && soundSource)
                {
                    soundSource.Play(config.TurnOffSound);
                }

                if(VisionConeOption == VisionConeOptions.Off && HasConeRenderer)
                {
                    coneRenderer.enabled = false;
                }

                Wake();
            }
        }
    }
}
