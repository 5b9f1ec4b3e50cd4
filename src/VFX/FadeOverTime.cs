/*
 * Fades the color or alpha of a render group, a material, a projector material or a trail renderer
 * between two colors over a delay and a duration, stepped by OnUpdate. Most entry points first
 * call FindColorProp unless HasColorProp is set. FindColorProp may set up a fade material through
 * SwapMaterial, picks the _Color or _TintColor shader property, and records the start color and
 * the trail's alpha keys. FadeIn, FadeOut and StartFade set the two end colors through
 * SetFadeTarget. Apply writes each color to the render group, else the fade material, else the
 * trail gradient. A finished fade can disable the object or hand it to the recycler, and renting
 * from a pool stops the fade and reverts the color.
 */
using System;
using Elnevel.Rendering;
using NewBlood;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Elnevel.VFX
{
    public class FadeOverTime : GameLoopComponent, IPoolRentHandler
    {
        /// <summary>
        /// When true, FindColorProp runs SwapMaterial once, so fades write to the material
        /// SwapMaterial sets up.
        /// </summary>
        [SerializeField] private bool swapMaterial = true;
        [SerializeField] private RendererGroup renderGroup;
        [SerializeField] private TrailRenderer trailRenderer;
        [SerializeField] private Renderer targetRenderer;
        /// <summary>
        /// Source material that SwapMaterial copies for the render group; SwapMaterial overwrites
        /// it with the projector copy or the trail material when either exists.
        /// </summary>
        [SerializeField] private Material targetMaterial;
        [SerializeField] private Projector projector;
        /// <summary>
        /// Seconds to wait before a fade starts; every FadeIn, FadeOut and StartFade passes it to
        /// SetFadeTarget.
        /// </summary>
        [SerializeField] private float delay;
        /// <summary>
        /// Seconds a fade takes for FadeIn and FadeOut; FadeOut with arguments overwrites both this
        /// and delay.
        /// </summary>
        [SerializeField] private float duration = 1f;
        [SerializeField] private FadeActions startFade;
        [SerializeField] private FadeCompleteActions fadeCompleteAction;
        [SerializeField] private bool setRenderModeToFade;
        /// <summary>
        /// Read only by the Destroy completion action.
        /// </summary>
        [SerializeField] private ObjectRecycle recycler;
        
        private bool isPlaying;
        /// <summary>
        /// delayTimer must reach zero before fadeTimer begins counting down.
        /// </summary>
        private float delayTimer, fadeTimer;
        /// <summary>
        /// Shader property ID, _Color or _TintColor, that Apply writes and GetCurrentColor reads.
        /// </summary>
        private int activeColorProp;
        /// <summary>
        /// startColor is captured once by FindColorProp; lastColor and targetColor are the ends of
        /// the current fade; currentColor is the last interpolated value, exposed through Alpha.
        /// </summary>
        private Color currentColor, startColor, lastColor, targetColor;
        /// <summary>
        /// Working and original copies of the trail's alpha keys; Apply scales the originals into
        /// the working copy each time, so repeated fades never compound.
        /// </summary>
        private GradientAlphaKey[] alphaKeys, startAlphaKeys;
        private Material startMaterial, fadeMaterial;
        private IPool<GameObject> ownerPool;

        private bool HasColorProp { get; set; }
        private bool HasFadeMaterial { get; set; }
        private bool HasChanged { get; set; }
        
        public bool IsPlaying => isPlaying;
        public float Duration => duration;
        public float Alpha => currentColor.a;
        public bool SetRenderModeToFade { set => setRenderModeToFade = value; }

        /// <summary>
        /// Remembers the pool and clears, so a reused object stops any fade and shows its start
        /// color again.
        /// </summary>
        public void OnRent(IPool<GameObject> pool)
        {
            ownerPool = pool;
            Clear();
        }

        private void Start()
        {
            switch (startFade)
            {
                case FadeActions.FadeIn:
                    FadeIn();
                    break;
                case FadeActions.FadeOut:
                    FadeOut();
                    break;
            }
        }

        /// <summary>
        /// Each frame counts the delay down first and returns early; then fadeTimer counts down and
        /// the color is lerped by the elapsed fraction. Example: duration 2 and fadeTimer 0.5 after
        /// this frame give t = (2 - 0.5) / 2 = 0.75.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (IsPlaying)
            {
                if (delayTimer > 0f)
                {
                    delayTimer -= deltaTime;
                    return;
                }

                if (fadeTimer > 0f)
                {
                    fadeTimer -= deltaTime;
                    currentColor = Color.Lerp(lastColor, targetColor, (duration - fadeTimer) / duration);
                }
                else
                {
                    // Once no fade time is left, the exact target is used, so the fade ends on
                    // targetColor.
                    currentColor = targetColor;
                }
            
                Apply(currentColor);
                
                // Runs on any update where fadeTimer has reached zero, including one with no fade
                // time left at all.
                if (fadeTimer <= 0f)
                {
                    switch (fadeCompleteAction)
                    {
                        case FadeCompleteActions.Disable:
                            gameObject.SetActive(false);
                            break;
                        case FadeCompleteActions.Destroy:
                            // With a recycler that is not playing, the object goes back through
                            // Recycle(false); with one that is playing, the game object is
                            // destroyed; with no recycler, nothing happens.
                            if (recycler)
                            {
                                if(!recycler.IsPlaying)
                                    recycler.Recycle(false);
                                else
                                {
                                    Object.Destroy(this.gameObject);
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reports idle whenever no fade is playing; SetFadeTarget calls Wake when it starts one.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (IsPlaying) return false;
            return true;
        }

        /// <summary>
        /// Property IDs are resolved once for the type; GetColor checks _Color before _TintColor.
        /// </summary>
        private static readonly int colorProp = Shader.PropertyToID("_Color");
        private static readonly int tintColorProp = Shader.PropertyToID("_TintColor");
        
        /// <summary>
        /// Picks or builds the material that fades write to, then marks the work as done.
        /// </summary>
        private void SwapMaterial()
        {
            if (!swapMaterial) return;
            // Once a fade material exists, it is just assigned again to the render group and the
            // trail.
            if (fadeMaterial)
            {
                if (renderGroup)
                    renderGroup.SetMaterialInstance(fadeMaterial);
                if(trailRenderer)
                    trailRenderer.material = fadeMaterial;
            }
            else
            {
                // The projector's material is copied, so the fade changes the copy and not the
                // material it had before; this path reads and writes _TintColor.
                if (projector)
                {
                    targetMaterial = new Material(projector.material);
                    projector.material = targetMaterial;
                    activeColorProp = tintColorProp;
                    fadeMaterial = targetMaterial;
                }

                // A trail's material replaces the projector copy as the target when both exist.
                if (trailRenderer)
                {
                    targetMaterial = trailRenderer.material;
                    fadeMaterial = targetMaterial;
                }
                
                // The render group gets a named copy of targetMaterial, which is the serialized
                // one or the one picked above, on its renderers; without a source material it
                // takes renderer 0's material instead.
                if (renderGroup)
                {
                    if (targetMaterial)
                    {
                        fadeMaterial = new Material(targetMaterial);
                        fadeMaterial.name = targetMaterial.name + " (Instance)";
                        if (renderGroup)
                            renderGroup.SetMaterialInstance(fadeMaterial);
                    }
                    else
                    {
                        if (renderGroup.TryGetRenderer(0, out var renderer))
                        {
                            fadeMaterial = renderer.material;
                        }
                    }
                }
            }

            if (this.setRenderModeToFade)
            {
                ShaderUtils.ChangeRenderMode(fadeMaterial, ShaderUtils.BlendMode.Fade);
            }

            // Set even when no material was found, so SwapMaterial is not attempted again.
            HasFadeMaterial = true;
        }

        /// <summary>
        /// Decides where the color lives and what it starts as: the fade material first, then the
        /// render group's material properties, then the trail's material. The color stays black
        /// when none of them has a color property.
        /// </summary>
        private void FindColorProp()
        {
            var color = Color.black;

            if (swapMaterial && !HasFadeMaterial)
            {
                SwapMaterial();
            }

            if (fadeMaterial)
            {
                color = GetColor(fadeMaterial, out activeColorProp);
            }
            else if (renderGroup)
            {
                if (renderGroup.HasMaterialProperty(colorProp))
                {
                    color = renderGroup.GetMaterialColor(colorProp);
                    activeColorProp = colorProp;
                }
                else if (renderGroup.HasMaterialProperty(tintColorProp))
                {
                    color = renderGroup.GetMaterialColor(tintColorProp);
                    activeColorProp = tintColorProp;
                }
            }
            else
            {
                // Defaults to _Color; GetColor replaces the ID when a trail exists.
                activeColorProp = colorProp;

                if (trailRenderer)
                {
                    color = GetColor(trailRenderer.material, out activeColorProp);
                }
            }

            // Two separate arrays are filled from the trail's keys; GradientAlphaKey is a struct,
            // so each assignment copies the key.
            if (trailRenderer)
            {
                var alphaKeys = trailRenderer.colorGradient.alphaKeys;
                var count = alphaKeys.Length;
                this.startAlphaKeys = new GradientAlphaKey[count];
                this.alphaKeys = new GradientAlphaKey[count];
                for (int i = 0; i < count; i++)
                {
                    startAlphaKeys[i] = alphaKeys[i];
                    this.alphaKeys[i] = alphaKeys[i];
                }
            }

            // The start color is whatever was read before any fade. Example: a material alpha of
            // 0.8 makes FadeIn end at 0.8, not 1.
            startColor = color;
            HasColorProp = true;
        }

        /// <summary>
        /// When the material has neither property, this returns black with the _Color ID, so later
        /// writes go to _Color.
        /// </summary>
        private Color GetColor(Material material, out int colorPropId)
        {
            Color color = Color.black;
            if (material.HasProperty(colorProp))
            {
                colorPropId = colorProp;
                color = material.GetColor(colorProp);
            }
            else if (material.HasProperty(tintColorProp))
            {
                colorPropId = tintColorProp;
                color = material.GetColor(tintColorProp);
            }
            else
            {
                colorPropId = colorProp;
            }

            return color;
        }

        /// <summary>
        /// Reads the live color using the same order as Apply: render group, then fade material,
        /// then the trail's material.
        /// </summary>
        private Color GetCurrentColor()
        {
            if (!HasColorProp)
            {
                FindColorProp();
            }

            if (renderGroup)
            {
                return renderGroup.GetMaterialColor(activeColorProp);
            }

            if (fadeMaterial)
            {
                return fadeMaterial.GetColor(activeColorProp);
            }

            if (trailRenderer)
            {
                return trailRenderer.material.GetColor(activeColorProp);
            }

            return Color.black;
        }

        /// <summary>
        /// Fades from the recorded start color to the same RGB at the given alpha, using the
        /// serialized delay; the duration argument applies to this fade only and leaves the field
        /// unchanged.
        /// </summary>
        public void StartFade(float alpha, float duration)
        {
            SetFadeTarget(startColor, new Color(startColor.r, startColor.g, startColor.b, alpha),
                delay, duration);
        }

        /// <summary>
        /// Fades from Color.clear, which is transparent black, up to the recorded start color.
        /// </summary>
        public void FadeIn()
        {
            if (!HasColorProp)
            {
                FindColorProp();
            }

            SetFadeTarget(Color.clear, startColor, delay, duration);
        }

        public void FadeOut()
        {
            if (!HasColorProp)
            {
                FindColorProp();
            }
            
            SetFadeTarget(startColor, Color.clear, delay, duration);

        }

        /// <summary>
        /// Overwrites the serialized delay, duration and render group, so later FadeIn and FadeOut
        /// calls use them too. If the color lookup already ran, the new group is written with the
        /// property ID and start color found before.
        /// </summary>
        public void FadeOut(float delay, float duration, RendererGroup rendererGroup)
        {
            this.delay = delay;
            this.duration = duration;
            this.renderGroup = rendererGroup;
            
            FadeOut();
        }

        /// <summary>
        /// With zero delay and zero duration, the target is applied at once and nothing is started;
        /// otherwise isPlaying and Wake hand the fade to OnUpdate. Negative values count as zero
        /// here.
        /// </summary>
        private void SetFadeTarget(Color lastColor, Color targetColor, float delay, float duration)
        {
            this.lastColor = lastColor;
            this.targetColor = targetColor;
            delayTimer = delay;
            fadeTimer = duration;
            HasChanged = true;

            if (delay > 0f || duration > 0f)
            {
                isPlaying = true;
                Wake();
            }
            else
            {
                Apply(targetColor);
            }
        }

        private void Apply(Color color)
        {
            if (!HasColorProp)
            {
                FindColorProp();
            }

            if (renderGroup)
            {
                renderGroup.SetMaterialColor(activeColorProp, color);
            }
            else if (fadeMaterial)
            {
                fadeMaterial.SetColor(activeColorProp, color);
            }
            else if (trailRenderer)
            {
                // Only the alpha channel reaches a trail: each original key is scaled. Example: a
                // key of 0.8 and color.a 0.5 give 0.4.
                var count = alphaKeys.Length;
                for (int i = 0; i < count; i++)
                {
                    alphaKeys[i].alpha = startAlphaKeys[i].alpha * color.a;
                }

                // The gradient is assigned back through the property so the renderer receives the
                // new keys.
                var gradient = trailRenderer.colorGradient;
                gradient.alphaKeys = alphaKeys;
                trailRenderer.colorGradient = gradient;
            }
        }

        /// <summary>
        /// Applies the start color at once without stopping a running fade; Clear does both.
        /// </summary>
        public void Revert()
        {
            if (!HasColorProp)
            {
                FindColorProp();
            }
            
            Apply(startColor);
        }

        /// <summary>
        /// Only halts the countdown; the color stays where the fade left it.
        /// </summary>
        public void Stop()
        {
            if (IsPlaying)
            {
                isPlaying = false;
            }
        }

        public void Clear()
        {
            Stop();
            Revert();
        }

        public enum FadeActions
        {
            None,
            FadeIn,
            FadeOut
        }

        /// <summary>
        /// None leaves the object as it is when a fade finishes.
        /// </summary>
        public enum FadeCompleteActions
        {
            None,
            Disable,
            Destroy
        }
    }
}
