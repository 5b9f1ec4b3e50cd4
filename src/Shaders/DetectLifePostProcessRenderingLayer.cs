/*
 * Renders a set of particle system renderers into an offscreen mask texture through a command
 * buffer attached to this object's camera before image effects, and binds that texture to an image
 * effect material as _ParticleTex. The owning manager adds and removes renderers, either appending
 * draws at once or deferring them until it calls BuildCommandBuffer. SetLayerActive attaches or
 * detaches the buffer. LateUpdate recreates the texture whenever screen size or anti-aliasing
 * changes, which also rebuilds the buffer so it targets the new texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elnevel.Shaders
{
    public class DetectLifePostProcessRenderingLayer : MonoBehaviour
    {
        [Header("Mask Generation")]
        private List<ParticleSystemRenderer> psRenderers;
        private HashSet<ParticleSystemRenderer> psRenderersSet;

        [SerializeField] private Material imageEffectMaterial;

        private DetectLifePostProcessManager owner;
        private CommandBuffer commandBuffer;
        private RenderTexture particleTexture;
        private Camera cam;

        private bool HasInitialized {get; set; }
        /// <summary>
        /// Tracks whether the buffer is attached to the camera, so it is never added twice or
        /// removed when absent.
        /// </summary>
        private bool hasAddedBuffer;

        // Property IDs
        private const string particleTexPropId = "_ParticleTex";

        void Awake()
        {
            TryInitialize();
        }

        /// <summary>
        /// Runs once; BuildCommandBuffer also calls it because a layer found while inactive can be
        /// used before its Awake.
        /// </summary>
        void TryInitialize()
        {
            if (HasInitialized)
                return;

            cam = GetComponent<Camera>();
            if (psRenderers == null)
            {
                psRenderers = new List<ParticleSystemRenderer>();
                psRenderersSet = new HashSet<ParticleSystemRenderer>();
            }

            HasInitialized = true;
        }

        public void SetLayerOwner(DetectLifePostProcessManager manager)
        {
            owner = manager;
        }

        bool ShouldCreateRenderTextures()
        {
            // QualitySettings.antiAliasing is 0 when off, while a render texture needs at least 1
            // sample, so 0 compares as 1 and 4 as 4.
            return particleTexture == null ||
                particleTexture.width != Screen.width || particleTexture.height != Screen.height || particleTexture.antiAliasing != (Mathf.Max(1, QualitySettings.antiAliasing));
        }

        bool TryCreateRenderTextures()
        {
            if (!ShouldCreateRenderTextures())
            {
                return false;
            }
            // The old texture is released before the new one is made, so GPU memory is not held by
            // both.
            DestroyRenderTexture(particleTexture);

            particleTexture = new RenderTexture(Screen.width, Screen.height, 0)
            {
                name = "Detect Life Particles: Texture",
                antiAliasing = Mathf.Max(1, QualitySettings.antiAliasing)
            };
            particleTexture.Create();


            // The material samples the mask as _ParticleTex and is rebound to the new texture; the
            // buffer is rebuilt next because its recorded render target still points at the old
            // one.
            if (imageEffectMaterial)
            {
                imageEffectMaterial.SetTexture(particleTexPropId, particleTexture);
            }

            // Rebuild command buffer

            BuildCommandBuffer();

            return true;
        }

        void DestroyRenderTexture(RenderTexture rt)
        {
            if (rt != null)
            {
                // Release frees the GPU memory; Destroy then removes the texture object itself.
                rt.Release();
            }
            Destroy(rt);
        }

        void CreateCommandBuffer()
        {
            // On a first call this creates the texture, whose rebuild re-enters this method, finds
            // the texture current, creates the buffer and records it; back here the buffer already
            // exists and is kept.
            TryCreateRenderTextures();

            if (commandBuffer == null)
            {
                commandBuffer = new CommandBuffer();
                commandBuffer.name = "Detect Life Particle Rendering";
            }
        }

        /// <summary>
        /// Must be called to update the commandbuffer to take into account new particle systems.
        /// O(N), so be careful
        /// </summary>
        public void BuildCommandBuffer()
        {
            TryInitialize();

            if (commandBuffer == null)
            {
                CreateCommandBuffer();
            }

            // Clears and re-records everything, so the cost grows with the number of renderers.
            commandBuffer.Clear();

            commandBuffer.SetRenderTarget(particleTexture);
            // Clears depth and color to black, so pixels without particles read as zero in the
            // mask.
            commandBuffer.ClearRenderTarget(true, true, Color.black);

            for (int i = 0; i < psRenderers.Count; i++)
            {
                // Each renderer is drawn with its own material; a trail material, if present, is
                // drawn as submesh 1.
                commandBuffer.DrawRenderer(psRenderers[i], psRenderers[i].material);

                if (psRenderers[i].trailMaterial != null)
                {
                    commandBuffer.DrawRenderer(psRenderers[i], psRenderers[i].trailMaterial, 1);
                }
            }
        }

        void ToggleCommandBuffer(bool active)
        {
            if (commandBuffer == null)
            {
                CreateCommandBuffer();
            }

            if (active)
            {
                if (!hasAddedBuffer)
                {
                    // BeforeImageEffects fills the mask before this camera's OnRenderImage effects
                    // run, so they read the current frame's particles.
                    cam.AddCommandBuffer(CameraEvent.BeforeImageEffects, commandBuffer);
                    hasAddedBuffer = true;
                }
            }
            else
            {
                if (hasAddedBuffer)
                {
                    cam.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, commandBuffer);
                    hasAddedBuffer = false;
                }
            }
        }

        /// <summary>
        /// Appends draws without clearing, which keeps adding cheap; recorded commands cannot be
        /// taken out one by one, so RemoveRenderer rebuilds the whole buffer instead.
        /// </summary>
        void AddToCommandBuffer(ParticleSystemRenderer psRenderer)
        {
            if (commandBuffer == null)
            {
                CreateCommandBuffer();
                BuildCommandBuffer();
            }

            commandBuffer.DrawRenderer(psRenderer, psRenderer.material);
            if (psRenderer.trailMaterial != null)
            {
                commandBuffer.DrawRenderer(psRenderer, psRenderer.trailMaterial, 1);
            }
        }


        public void AddRenderer(ParticleSystemRenderer renderer, bool updateCommandBuffer)
        {
            // This renderer does not exist in our current system
            if (!psRenderersSet.Contains(renderer))
            {
                psRenderers.Add(renderer);
                psRenderersSet.Add(renderer);

                // When false, the renderer is only listed and is drawn after the next
                // BuildCommandBuffer.
                if (updateCommandBuffer)
                {
                    AddToCommandBuffer(renderer);
                }
            }
        }

        public void RemoveRenderer(ParticleSystemRenderer renderer, bool updateCommandBuffer)
        {
            if (psRenderersSet.Contains(renderer))
            {
                psRenderers.Remove(renderer);
                psRenderersSet.Remove(renderer);

                if (updateCommandBuffer)
                {
                    BuildCommandBuffer();
                }
            }
        }

        public void SetLayerActive(bool active)
        {
            // Disabling the component also stops LateUpdate, so the texture is not resized while
            // the layer is off.
            enabled = active;

            if (active)
            {
                ToggleCommandBuffer(active);
            }
            else
            {
                ToggleCommandBuffer(active);
            }
        }

        /// <summary>
        /// Checks each frame so a window resize or anti-aliasing change recreates the texture and
        /// rebuilds the buffer.
        /// </summary>
        void LateUpdate()
        {
            // Update render texture size
            TryCreateRenderTextures();
        }

        void OnDestroy()
        {
            if (owner)
            {
                owner.RemoveLayer(this);
            }

            if (commandBuffer != null)
            {
                // Detached from the camera before release so the camera does not keep running a
                // released buffer.
                if (hasAddedBuffer)
                {
                    cam.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, commandBuffer);
                }
                commandBuffer.Release();
                commandBuffer = null;
            }

            DestroyRenderTexture(particleTexture);
        }
    }
}
