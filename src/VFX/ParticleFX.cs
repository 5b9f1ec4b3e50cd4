/*
 * Wraps the ParticleSystems found under this object and forwards the base class controls to each
 * of them. OnInitialize snapshots each system's transform scale and shape position and scale into
 * a ParticleData entry. The modifier methods compute from those snapshots, so repeated scale calls
 * don't compound. Shape-bounds and mesh-shape calls reshape the shape module and have matching
 * reset methods; the mesh-shape pair keeps its own copy of the previous shape in the same entries.
 * All loops run over psData, so systems added after initialization are not affected.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    public class ParticleFX : VFXComponent
    {
        /// <summary>
        /// Per-system snapshot. Because it is a struct, loops that copy an entry into a local can
        /// only change things through its reference members, ps and transform. SetParticleMeshShape
        /// writes the cached fields through psData[i] so that they persist.
        /// </summary>
        public struct ParticleData
        {
            public ParticleSystem       ps;
            public Transform            transform;
            public Vector3              startScale;
            public Vector3              startCenter;
            public Vector3              startShape;

            // Shape caching
            public ParticleSystemShapeType cachedShape;
            public Vector3              cachedShapePosition;
            public Vector3              cachedShapeRotation;
            public Vector3              cachedShapeScale;
        }

        /// <summary>
        /// Passed to Play and Stop so each call also reaches the system's child systems.
        /// </summary>
        [SerializeField] bool includeChildren = true;
        /// <summary>
        /// When false, SetParticleMeshShape does nothing.
        /// </summary>
        [SerializeField] bool allowSetMeshShape = true;

        ParticleData[]      psData;
        /// <summary>
        /// Set once a system is switched to a mesh shape; ResetParticleMeshShape does nothing until
        /// then.
        /// </summary>
        bool                hasSetMeshShape;
        private int         ParticleDataCount { get; set; }

        protected override void OnInitialize()
        {
            // GetComponentsInChildren also returns a ParticleSystem on this object itself, so a
            // root system gets an entry too.
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>();
            ParticleDataCount = systems.Length;
            psData = new ParticleData[ParticleDataCount];

            // Cache system and initial scale size
            if(ParticleDataCount > 0)
            {
                Transform tr;
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    tr = systems[i].transform;
                    // These values are the baselines that SetScaleModifier and ResetShapeBounds
                    // work from.
                    psData[i] = new ParticleData
                    {
                        ps = systems[i],
                        transform = tr,
                        startScale = tr.localScale,
                        startCenter = systems[i].shape.position,
                        startShape = systems[i].shape.scale
                    };
                }
            }
        }

        public override void SetColorModifier(Color color)
        {
            base.SetColorModifier(color);

            // Set color for all particle systems
            if(ParticleDataCount > 0)
            {
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    ParticleSystem.MainModule ma = psData[i].ps.main;
                    // startColor only applies to particles emitted after this call; live particles
                    // keep their colour.
                    ma.startColor = color;
                }
            }
        }

        public override void SetScaleModifier(float value)
        {
            base.SetScaleModifier(value);

            // Set systems scale size
            if(ParticleDataCount > 0)
            {
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    ParticleData particle = psData[i];
                    // Scales from the cached start scale. SetScaleModifier(2) followed by
                    // SetScaleModifier(0.5) leaves a (1,1,1) start at (0.5,0.5,0.5), not back at
                    // (1,1,1).
                    particle.transform.localScale = particle.startScale * value;
                }
            }
        }

        public override void SetShapeBounds(Bounds bounds)
        {
            base.SetShapeBounds(bounds);

            // Set systems shape
            if(ParticleDataCount > 0)
            {
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    ParticleData particle = psData[i];
                    // ShapeModule is a handle onto the live system, so assigning to this local
                    // struct writes straight to the ParticleSystem.
                    ParticleSystem.ShapeModule sm = particle.ps.shape;
                    ParticleSystemShapeType t = sm.shapeType;

                    // Remap scale
                    Vector3 newScale = bounds.size;
                    // A locked axis keeps the shape's current scale. Bounds size (2,2,2) with
                    // lockYScale set and a current y of 0.5 gives (2,0.5,2).
                    if(lockXScale)
                    {
                        newScale.x = sm.scale.x;
                    }

                    if(lockYScale)
                    {
                        newScale.y = sm.scale.y;
                    }

                    if(lockZScale)
                    {
                        newScale.z = sm.scale.z;
                    }

                    switch(t)
                    {
                        case ParticleSystemShapeType.Box:
                        case ParticleSystemShapeType.BoxShell:
                            // The bounds center is a world point, converted into the system
                            // transform's local space so the shape sits on it.
                            sm.position = particle.transform.InverseTransformPoint(bounds.center);
                            sm.scale = newScale;
                            break;

                        // Cones only move to the center and keep their radius and angle. Shape
                        // types other than box, box shell and cone are not touched.
                        case ParticleSystemShapeType.Cone:
                            sm.position = particle.transform.InverseTransformPoint(bounds.center);
                            break;
                    }
                }
            }
        }

        public override void ResetShapeBounds()
        {
            base.ResetShapeBounds();

            // Set back to default size
            if(ParticleDataCount > 0)
            {
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    ParticleData particle = psData[i];
                    ParticleSystem.ShapeModule sm = particle.ps.shape;
                    ParticleSystemShapeType t = sm.shapeType;

                    // Remap scale
                    Vector3 newScale = particle.startShape;
                    // Restores the start shape from OnInitialize, but locked axes still keep their
                    // current value, so a locked axis changed elsewhere is not restored.
                    if(lockXScale)
                    {
                        newScale.x = sm.scale.x;
                    }

                    if(lockYScale)
                    {
                        newScale.y = sm.scale.y;
                    }

                    if(lockZScale)
                    {
                        newScale.z = sm.scale.z;
                    }

                    switch(t)
                    {
                        case ParticleSystemShapeType.Box:
                        case ParticleSystemShapeType.BoxShell:
                            sm.position = particle.startCenter;
                            sm.scale = newScale;
                            break;

                        case ParticleSystemShapeType.Cone:
                            sm.position = particle.startCenter;
                            break;
                    }
                }
            }
        }

        public void SetParticleMeshShape(Renderer renderer)
        {
            if(psData.Length != 0 && allowSetMeshShape)
            {
                ParticleSystem.ShapeModule sm;
                SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
                MeshRenderer meshRenderer = renderer as MeshRenderer;

                for(int i = 0; i < psData.Length; i++)
                {
                    sm = psData[i].ps.shape;
                    // Read before the type is switched so that ResetParticleMeshShape can put it
                    // back.
                    ParticleSystemShapeType originalShape = sm.shapeType;

                    // Try skinned first
                    if(skinnedRenderer)
                    {
                        // A SkinnedMeshRenderer is preferred over a MeshRenderer; a renderer of
                        // any other kind leaves the shape type as it was.
                        sm.skinnedMeshRenderer = skinnedRenderer;
                        sm.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                        hasSetMeshShape = true;
                    }
                    // Try mesh
                    else if(meshRenderer)
                    {
                        sm.meshRenderer = meshRenderer;
                        sm.shapeType = ParticleSystemShapeType.MeshRenderer;
                        hasSetMeshShape = true;
                    }

                    // The old offset, rotation and scale are cached and then set to identity, so
                    // they don't shift or resize the mesh shape.
                    if(hasSetMeshShape)
                    {
                        psData[i].cachedShape = originalShape;
                        psData[i].cachedShapePosition = sm.position;
                        psData[i].cachedShapeRotation = sm.rotation;
                        psData[i].cachedShapeScale = sm.scale;

                        sm.position = Vector3.zero;
                        sm.rotation = Vector3.zero;
                        sm.scale = Vector3.one;
                    }
                }
            }
        }

        public void ResetParticleMeshShape()
        {
            if(psData.Length != 0 && hasSetMeshShape)
            {
                ParticleSystem.ShapeModule sm;

                for(int i = 0; i < psData.Length; i++)
                {
                    sm = psData[i].ps.shape;
                    sm.shapeType = psData[i].cachedShape;
                    sm.position = psData[i].cachedShapePosition;
                    sm.rotation = psData[i].cachedShapeRotation;
                    sm.scale = psData[i].cachedShapeScale;
                }
            }
        }

        /// <summary>
        /// Takes effect the next time a system starts playing, and Unity only prewarms looping
        /// systems.
        /// </summary>
        public void SetPreWarm(bool prewarm)
        {
            // Set systems prewarm data
            if(psData.Length != 0)
            {
                for(int i = 0; i < psData.Length; i++)
                {
                    ParticleSystem.MainModule ma = psData[i].ps.main;
                    ma.prewarm = prewarm;
                }
            }
        }

        // ========================================================================================
        //  EVENTS
        // ========================================================================================
        protected override void OnPlay()
        {
            // Play all systems
            if(ParticleDataCount > 0)
            {
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    ParticleData particle = psData[i];
                    ParticleSystem.MainModule ma = particle.ps.main;
                    // Applies playbackSpeed to the simulation; speedModifier is not applied here,
                    // whereas the base timer uses both.
                    ma.simulationSpeed = playbackSpeed;

                    // Start particles
                    particle.ps.Play(includeChildren);
                }
            }
        }

        // Pause all systems
        protected override void OnPaused()
        {
            if(ParticleDataCount > 0)
            {
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    // Resuming is left to OnResume, which this class does not override, so paused
                    // systems continue only when played again.
                    psData[i].ps.Pause();
                }
            }
        }

        // Stop playing new particles
        protected override void OnStop(VFXComponentStopFlags flags)
        {
            if(ParticleDataCount > 0)
            {
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    // StopAndClear also removes live particles; any other flag lets them finish
                    // their lifetime.
                    psData[i].ps.Stop(includeChildren, GetStopBehaviour(flags));
                }
            }
        }

        // Stop and clear systems
        protected override void OnClear()
        {
            // Removes all live particles at once without touching the play state.
            base.OnClear();

            if(ParticleDataCount > 0)
            {
                for(int i = 0; i < ParticleDataCount; i++)
                {
                    psData[i].ps.Clear();
                }
            }
        }
    }
}
