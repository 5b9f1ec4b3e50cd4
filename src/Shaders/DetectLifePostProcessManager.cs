/*
 * Drives a detect-life screen effect: desaturate layers dim the camera image while rendering
 * layers draw nearby particle FX into mask textures. OnSetup must run first; it collects the
 * layers and FX in the scene and registers itself as the layers' owner. EnableDetectLife and
 * DisableDetectLife set the active config and start an intensity transition that Update advances
 * each frame and CompleteTransition ends. While active, Update decides per FX whether it emits by
 * distance and flag, collects the resulting changes to the mask layers, and rebuilds their command
 * buffers at most once per frame.
 */
using Elnevel.Entity;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Shaders
{
    public class DetectLifePostProcessManager : MonoBehaviour
    {
        [SerializeField] private EntityDetectLifeConfig defaultConfig;

        private List<DetectLifePostProcessRenderingLayer> fxRenderingLayers;
        private List<DetectLifePostProcessDesaturateLayer> fxDesaturateLayers;
        /// <summary>
        /// fxInstances is iterated each frame; fxInstancesSet mirrors it for constant-time
        /// duplicate checks, and the two are changed together.
        /// </summary>
        private List<DetectLifeFX> fxInstances;
        private HashSet<DetectLifeFX> fxInstancesSet;
        /// <summary>
        /// FX whose renderer is currently listed in the rendering layers; Update compares against
        /// it so an FX is added or removed only when its emission state changes.
        /// </summary>
        private HashSet<DetectLifeFX> fxAddedToBuffers;

        public bool IsActive => isActive;
        private bool isActive;

        // Transition
        private bool inTransition;
        /// <summary>
        /// Update lerps currentDetectLifeIntensity from start to target over transitionDuration,
        /// timed by transitionTimer.
        /// </summary>
        private float startDetectLifeIntensity;
        private float currentDetectLifeIntensity;
        private float targetDetectLifeIntensity;
        private float transitionTimer;
        private float transitionDuration;

        private Transform effectOrigin;
        /// <summary>
        /// Squared radius, so Update compares squared distances without a square root per FX.
        /// </summary>
        private float radiusSq;
        private EntityDetectLifeConfig activeConfig;


        /*** UNITY METHODS ***/

        public void OnSetup()
        {
            // Layers and FX are gathered before DisableDetectLife, which goes through fxInstances
            // and the layers.
            FindLayers();
            FindFX();
            // isActive starts false, so on a first setup this returns at once; on a later setup
            // while active it switches the effect off with no fade.
            DisableDetectLife();
        }

        void Update()
        {
            // Intensity Transition
            if (inTransition && transitionTimer < transitionDuration)
            {
                transitionTimer += Time.deltaTime;
                // Mathf.Lerp clamps t to 0..1; e.g. start 0, target 0.8 and duration 0.5 s give
                // 0.4 at 0.25 s.
                currentDetectLifeIntensity = Mathf.Lerp(startDetectLifeIntensity, targetDetectLifeIntensity, transitionTimer / transitionDuration);
                SetDetectLifeIntensity(currentDetectLifeIntensity);

                if (transitionTimer > transitionDuration)
                {
                    // Snaps to the exact end value, or to 0 with the layers turned off when the
                    // effect has been disabled.
                    CompleteTransition();
                }
            }

            if (isActive)
            {
                bool layerBuffersChanged = false;
                for (int i = 0; i < fxInstances.Count; i++)
                {
                    DetectLifeFX fx = fxInstances[i];

                    if (fx != null)
                    {
                        // The multiplier scales the squared radius: EffectRadius 10 stores 100,
                        // and multiplier 2 lets an FX emit up to a distance of about 14.1; the FX
                        // flag must also share a bit with the config's flags.
                        bool shouldEmit = Vector3.SqrMagnitude(fx.Position - effectOrigin.position) < radiusSq * fx.RadiusMultiplier && ((fx.DetectLifeFlag & activeConfig.DetectLifeFlags) != 0);
                        // The bookkeeping below follows the resulting IsEmitting, not shouldEmit
                        // itself.
                        fx.SetEmitting(shouldEmit, false);

                        if (fx.IsEmitting)
                        {
                            if (!fxAddedToBuffers.Contains(fx))
                            {
                                // false defers the rebuild so all changes this frame are rebuilt
                                // together below.
                                AddToLayers(fx, false);
                                layerBuffersChanged = true;
                            }
                        }
                        else if (fxAddedToBuffers.Contains(fx))
                        {
                            RemoveFromLayers(fx, false);
                            layerBuffersChanged = true;
                        }
                    }
                }

                if (layerBuffersChanged)
                {
                    // One full rebuild per frame and only when an FX changed, since each rebuild
                    // passes over every listed renderer.
                    UpdateLayerCommandBuffers();
                }
            }
        } 


        /*** FX MANAGEMENT ***/

        void FindLayers()
        {
            // The true argument also finds layers on inactive objects, whose Awake may not have
            // run yet.
            fxRenderingLayers = new List<DetectLifePostProcessRenderingLayer>(FindObjectsOfType<DetectLifePostProcessRenderingLayer>(true));
            for (int i = 0; i < fxRenderingLayers.Count; i++)
            {
                // The owner lets each layer call RemoveLayer on this manager when it is destroyed.
                fxRenderingLayers[i].SetLayerOwner(this);
            }

            fxDesaturateLayers = new List<DetectLifePostProcessDesaturateLayer>(FindObjectsOfType<DetectLifePostProcessDesaturateLayer>(true));
            for (int i = 0; i < fxDesaturateLayers.Count; i++)
            {
                fxDesaturateLayers[i].SetLayerOwner(this);
            }
        }

        void FindFX()
        {
            fxInstancesSet = new HashSet<DetectLifeFX>();
            fxAddedToBuffers = new HashSet<DetectLifeFX>();

            // This overload finds only active FX, unlike the searches in FindLayers.
            DetectLifeFX[] foundInstances = FindObjectsOfType<DetectLifeFX>();
            if (foundInstances != null)
            {
                fxInstances = new List<DetectLifeFX>(foundInstances);
            }
            else
            {
                fxInstances = new List<DetectLifeFX>();
            }

            // Initialize
            for (int i = 0; i < fxInstances.Count; i++)
            {
                fxInstancesSet.Add(fxInstances[i]);
                fxInstances[i].Initialize();
            }
        }

        public void AddDetectLifeFX(DetectLifeFX fx)
        {
            // Duplicates are ignored; a new FX joins the mask layers on the first Update in which
            // it emits.
            if (!fxInstancesSet.Contains(fx))
            {
                fxInstancesSet.Add(fx);
                fxInstances.Add(fx);
            }
        }

        /// <summary>
        /// An FX removed here that is still in fxAddedToBuffers is also taken out of the mask
        /// layers.
        /// </summary>
        public void RemoveDetectLifeFX(DetectLifeFX fx)
        {
            if (fxInstancesSet.Contains(fx))
            {
                if (fxAddedToBuffers.Contains(fx))
                    RemoveFromLayers(fx, true);
                fxInstancesSet.Remove(fx);
                fxInstances.Remove(fx);
            }
        }

        void AddToLayers(DetectLifeFX fx, bool updateCommandBuffer)
        {
            if (fxRenderingLayers != null)
            {
                for (int i = 0; i < fxRenderingLayers.Count; i++)
                {
                    // The FX's particle renderer is what each rendering layer draws into its mask
                    // texture.
                    fxRenderingLayers[i].AddRenderer(fx.PsRenderer, updateCommandBuffer);
                }
            }

            // Recorded even when there are no rendering layers, so Update does not retry the add
            // every frame.
            fxAddedToBuffers.Add(fx);
        }

        void RemoveFromLayers(DetectLifeFX fx, bool updateCommandBuffer)
        {
            if (fxRenderingLayers != null)
            {
                for (int i = 0; i < fxRenderingLayers.Count; i++)
                {
                    fxRenderingLayers[i].RemoveRenderer(fx.PsRenderer, updateCommandBuffer);
                }
            }

            fxAddedToBuffers.Remove(fx);
        }

        void UpdateLayerCommandBuffers()
        {
            if (fxRenderingLayers != null)
            {
                for (int i = 0; i < fxRenderingLayers.Count; i++)
                {
                    fxRenderingLayers[i].BuildCommandBuffer();
                }
            }
        }

        public void RemoveLayer(DetectLifePostProcessRenderingLayer layer)
        {
            // Called from the layer's OnDestroy so later loops skip the destroyed layer.
            if (fxRenderingLayers.Contains(layer))
            {
                fxRenderingLayers.Remove(layer);
            }
        }

        public void RemoveLayer(DetectLifePostProcessDesaturateLayer layer)
        {
            if (fxDesaturateLayers.Contains(layer))
            {
                fxDesaturateLayers.Remove(layer);
            }
        }


        /*** ACTIVATE EFFECT ***/

        public void EnableDetectLife(Transform origin)
        {
            // Without a default config the call does nothing.
            if (defaultConfig)
            {
                EnableDetectLife(origin, defaultConfig);
            }
        }

        public void EnableDetectLife(Transform origin, EntityDetectLifeConfig config)
        {
            // Re-enabling with the same config leaves the running transition alone; a different
            // config restarts it from the current intensity.
            if (isActive &&  activeConfig == config)
            {
                return;
            }

            // activeConfig is set before SetLayersActive, which reads its Tint for the desaturate
            // layers.
            activeConfig = config;
            SetLayersActive(true);

            effectOrigin = origin;
            radiusSq = Mathf.Pow(config.EffectRadius, 2);
            isActive = true;

            // Transition from anywhere to full/target value

            transitionTimer = 0;
            transitionDuration = config.EntryTransitionTime;
            targetDetectLifeIntensity = config.Desaturation;

            // A zero or negative entry time skips the transition and applies Desaturation at once.
            if (transitionDuration > 0)
            {
                // Starting from the current value lets an interrupted transition, such as a
                // half-done fade-out, continue without a jump.
                startDetectLifeIntensity = currentDetectLifeIntensity;
                targetDetectLifeIntensity = config.Desaturation;

                inTransition = true;                
            }
            else
            {
                CompleteTransition();
            }
        }

        /*** DEACTIVATE EFFECT ***/

        public void DisableDetectLife()
        {
            DisableDetectLife(0);
        }


        public void DisableDetectLife(float transitionDuration)
        {
            if (!isActive)
                return;

            for (int i = 0; i < fxInstances.Count; i++)
            {
                // The second argument is true only when there is no fade-out time.
                fxInstances[i].SetEmitting(false, (transitionDuration <= 0));
            }

            // Cleared before the transition so Update stops choosing emitters and
            // CompleteTransition takes its switch-off branch.
            isActive = false;

            // Intensity Transition
            this.transitionDuration = transitionDuration;

            transitionTimer = 0;
            if (transitionDuration > 0)
            {
                startDetectLifeIntensity = currentDetectLifeIntensity;
                targetDetectLifeIntensity = 0;

                inTransition = true;
            }
            else
            {
                CompleteTransition();
            }
        }

        void CompleteTransition()
        {
            // When active, intensity snaps to the target; when inactive, it is zeroed, pushed to
            // the layers, and then the layers are turned off.
            inTransition = false;

            if (isActive)
                currentDetectLifeIntensity = targetDetectLifeIntensity;
            else
            {
                currentDetectLifeIntensity = 0;
                targetDetectLifeIntensity = 0;
                // Pushed before the layers are disabled so the desaturate material is left at 0.
                SetDetectLifeIntensity(currentDetectLifeIntensity);

                SetLayersActive(false);
            }

            SetDetectLifeIntensity(currentDetectLifeIntensity);
        }

        void SetLayersActive(bool active)
        {
            for (int i = 0; i < fxRenderingLayers.Count; i++)
            {
                fxRenderingLayers[i].SetLayerActive(active);
            }

            for (int i = 0; i < fxDesaturateLayers.Count; i++)
            {
                fxDesaturateLayers[i].SetLayerActive(active);

                // Tint is applied only when the layers are turned on; turning them off leaves the
                // material color as it was.
                if (active)
                {
                    fxDesaturateLayers[i].SetLayerColor(activeConfig.Tint);
                }
            }
        }

        void SetDetectLifeIntensity(float intensity)
        {
            for (int i = 0; i < fxDesaturateLayers.Count; i++)
            {
                // Every desaturate layer receives the same intensity.
                fxDesaturateLayers[i].SetLayerIntensity(intensity);
            }
        }
    }
}
