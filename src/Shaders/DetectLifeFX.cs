/*
 * Drives a particle effect that marks an entity for a detect-life post-process, registering itself
 * with the manager obtained from GameManager so the manager can read its flag, renderer, position
 * and radius. Initialize runs once, binding to the owning entity's model, health and transform and
 * shaping emission around the model's skinned or mesh renderer. SetEmitting starts or stops the
 * particles and ambient sound, and isEmitting is cleared only in OnParticleSystemStopped. When the
 * owner is killed mid-emission, the object is detached and is disabled and unregistered only once
 * its particles have stopped.
 */
namespace Elnevel.Shaders
{
    using UnityEngine;
    using UnityEngine.Rendering;
    using Elnevel.AI;
    using Elnevel.Extensions;
    using Elnevel.Entity;
    
    public class DetectLifeFX : MonoBehaviour
    {
        [SerializeField, EnumMask]
        private DetectLifeTypeFlag detectLifeFlag;
        [SerializeField] 
        private float radiusMultiplier = 1f;

        [Header("Components")]
        [SerializeField] 
        private EntityModel model;
        [SerializeField] 
        private Sound.SoundSource ambientSoundSource;
        
        private EntityHealth health;
        private EntityBehaviour owner;
        private Transform effectOrigin;
        private DetectLifePostProcessManager detectLifeManager;
        private ParticleSystem ps;
        private ParticleSystemRenderer psRenderer;
        private Color color;

        /// <summary>
        /// Makes Initialize run its body once; SetEmitting ignores every call until this is true.
        /// </summary>
        private bool hasInitialized;
        
        /// <summary>
        /// Set when the owner dies while emitting; it turns later start requests into stops and
        /// makes OnParticleSystemStopped disable the object.
        /// </summary>
        private bool shouldDisable;
        /// <summary>
        /// True from a start in SetEmitting until OnParticleSystemStopped; a stop through
        /// SetEmitting does not clear it by itself.
        /// </summary>
        private bool isEmitting;
        
        public DetectLifeTypeFlag DetectLifeFlag => detectLifeFlag;
        public ParticleSystemRenderer PsRenderer => psRenderer;
        /// <summary>
        /// Follows the owner's transform when the model has an owner, otherwise this object's own
        /// transform.
        /// </summary>
        public Vector3 Position => effectOrigin.position;
        public float RadiusMultiplier => radiusMultiplier;
        public bool IsEmitting => isEmitting;
        
        private void Start()
        {
            Initialize();
            // Registration also happens here because on the first enable OnEnable runs before
            // Start, when detectLifeManager has normally not been fetched yet.
            if (detectLifeManager)
            {
                detectLifeManager.AddDetectLifeFX(this);
            }
        }

        public void Initialize()
        {
            if (!hasInitialized)
            {
                ps = GetComponent<ParticleSystem>();
                psRenderer = GetComponent<ParticleSystemRenderer>();

                detectLifeManager = GameManager.PostProcessManager.DetectLifeManager;

                effectOrigin = transform;

                // Allows this to be seen through the shadow frustum
                if (psRenderer)
                {
                    psRenderer.allowOcclusionWhenDynamic = false;
                }

                if (model)
                {
                    owner = model.Owner;
                    if (owner)
                    {
                        health = owner.Health;
                        
                        if (health)
                        {
                            // Unsubscribed again inside OnKilled, so the handler runs at most once
                            // per subscription.
                            health.OnKilled += OnKilled;
                        }
                        
                        if (owner)
                        {
                            effectOrigin = owner.Transform;
                        }
                    }
                }

                SetParticleRenderer();

                hasInitialized = true;
            }
        }

        public void SetColor(Color psColor)
        {
            if (ps)
            {
                var main = ps.main;
                color = psColor;
                main.startColor = psColor;
            }
        }
        
        public void SetEmitting(bool emit, bool instant)
        {
            // Comparing against the particle system's own state makes repeated calls with the same
            // value do nothing.
            if (hasInitialized && emit != ps.isEmitting)
            {
                // Once shouldDisable is set, a request to emit falls through to the stop branch
                // instead.
                if (emit && !shouldDisable)
                {
                    var main = ps.main;
                    if (instant)
                    {
                        // For a looping system, prewarm starts it as if a full cycle had already
                        // run, so an instant start shows particles at once.
                        main.prewarm = true;
                    }
                    else
                    {
                        main.prewarm = false;
                    }

                    ps.Play();

                    if (ambientSoundSource)
                    {
                        ambientSoundSource.Play();
                    }

                    // Keeps the AI animator updating even when off-screen while the effect plays;
                    // OnParticleSystemStopped restores the default cull mode.
                    SetAnimatorCulling(false);

                    isEmitting = true;
                }
                else
                {
                    // StopEmitting lets live particles finish rather than clearing them.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    if (ambientSoundSource)
                    {
                        ambientSoundSource.Stop(false);
                    }
                }
            }
        }

        private void SetParticleRenderer()
        {
            if (model)
            {
                var shape = ps.shape;

                // AI models emit from their skinned mesh; other models use renderer 0 of their
                // group only when it is a MeshRenderer, otherwise the shape is left as configured.
                if (model is AIModel ai)
                {
                    shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                    shape.skinnedMeshRenderer = ai.SkinnedMeshRenderer;
                }
                else if (model.RendererGroup && model.RendererGroup.TryGetRenderer(0, out Renderer customRenderer))
                {
                    if (customRenderer is MeshRenderer mRend)
                    {
                        shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                        shape.meshRenderer = mRend;
                    }
                }
            }
        }

        private void SetAnimatorCulling(bool cull)
        {
            if (model)
            {
                if (model is AIModel ai)
                {
                    if (cull == false)
                    {
                        ai.SetAnimationCullMode(AnimatorCullingMode.AlwaysAnimate);
                    }
                    else
                    {
                        ai.ResetAnimationCullMode();
                    }
                }
            }
        }

        public void OnKilled(DamageEventInfo damageInfo)
        {
            if (ambientSoundSource)
            {
                ambientSoundSource.Stop(false);
            }

            if (health)
            {
                health.OnKilled -= OnKilled;
            }
            
            // While particles are alive, disabling is deferred to OnParticleSystemStopped;
            // otherwise the object is disabled and unregistered immediately.
            if (IsEmitting)
            {
                shouldDisable = true;
                // Unparenting makes this object independent of the owner's hierarchy while the
                // remaining particles fade.
                gameObject.transform.SetParent(null);
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            else
            {
                // Deactivating also runs OnDisable, which calls RemoveDetectLifeFX as well.
                gameObject.SetActive(false);
                
                if (detectLifeManager)
                {
                    detectLifeManager.RemoveDetectLifeFX(this);
                }
            }
        }
        
        public void OnParticleSystemStopped()
        {
            if (shouldDisable)
            {
                gameObject.SetActive(false);
                
                if (detectLifeManager)
                {
                    detectLifeManager.RemoveDetectLifeFX(this);
                }
            }
            
            SetAnimatorCulling(true);
            isEmitting = false;
        }

        private void OnEnable()
        {
            // After Start has fetched the manager, each re-enable registers the effect again,
            // matching the removal in OnDisable.
            if (detectLifeManager)
            {
                detectLifeManager.AddDetectLifeFX(this);
            }
        }
        
        private void OnDisable()
        {
            if (detectLifeManager)
            {
                detectLifeManager.RemoveDetectLifeFX(this);
            }
        }
        
        private void OnDestroy()
        {
            if (detectLifeManager)
            {
                detectLifeManager.RemoveDetectLifeFX(this);
            }
        }
    }
}
