/*
 * Drives a mirror's shader glow and reflection blend, runs an optional timed sequence of steps,
 * and switches a travel transition on or off. Each frame, Update first applies the initial travel
 * state once. TryUpdateSequence may then start the sequence when the player is close with a clear
 * line of sight, and it advances a step once that step's Duration has passed. Afterwards glow and
 * blend move toward their targets and are written to the material. Travel opens only when
 * allowMirrorTravel is set, a transition controller exists, no sequence is running and every
 * transition condition passes. The save data keeps the played and running flags and the step
 * index, and loading restarts the saved step.
 */
using System;
using Elnevel.AI;
using Elnevel.Animation;
using Elnevel.Logic;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World.Lighting;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Rendering
{
    /// <summary>
    /// An execution order of 1000 makes this Update run after scripts with a lower order value in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class CountessMirror : Mirror, ISaveComponent
    {
        //serialize params
        //====================================================================//
        [Header("Countess Mirror")]
        [SerializeField] private SoundSource soundSource;
        [SerializeField] private SoundSource loopSource;
        /// <summary>
        /// Used only for step animations; when null, steps play no animation and startedAnimation
        /// stays false.
        /// </summary>
        [SerializeField] private AIModel model;
        /// <summary>
        /// When set and the mirror is visible, this head IK aims toward the mirror camera's
        /// position plus ikTargetOffset.
        /// </summary>
        [SerializeField] private AimIK characterHeadIK;
        [SerializeField] private Vector3 ikTargetOffset;
        /// <summary>
        /// Degrees per second that the smoothed head look rotation may turn.
        /// </summary>
        [SerializeField] private float ikLookRotationSpeed = 180f;
        
        /// <summary>
        /// Reflection blend applied in Awake and applied again at the start of every StartSequence.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float startBlend;

        [Range(0f, 1f)]
        [SerializeField] private float startGlow;
        
        [Header("Travel")]
        [SerializeField] private bool allowMirrorTravel;
        /// <summary>
        /// When false, StartSequence and the end of a sequence leave travel alone; SetAllowTravel
        /// still calls UpdateTravel.
        /// </summary>
        [Tooltip("Determines whether the script should automatically update the mirror's 'travelable' state. Disable if this should be manually controlled via logic relays.")]
        [SerializeField] private bool autoUpdateTravelState = true;
        /// <summary>
        /// Every condition must return true for travel; an empty array adds no extra gate.
        /// </summary>
        [SerializeField] private LogicCondition[] transitionConditions;
        /// <summary>
        /// Activated exactly when travel is allowed; without it, AllowTravel always returns false.
        /// </summary>
        [SerializeField] private GameObject transitionController;
        [SerializeField] private VFXSystem travelFX;
        [SerializeField] private LightSource travelLight;
        
        [Header("Sequencing (Optional)")]
        [SerializeField] private bool useBuiltInSequencing;
        [SerializeField] private SequenceStep[] sequenceSteps;
        /// <summary>
        /// A null condition counts as satisfied for the proximity trigger.
        /// </summary>
        [SerializeField] private LogicCondition activationCondition;
        /// <summary>
        /// Any hit on these layers, with triggers ignored, along the line from mirror to player
        /// blocks the automatic start.
        /// </summary>
        [SerializeField] private LayerMask activationBlockerMask;
        /// <summary>
        /// Compared with the straight-line world distance between the player and MirrorTransform.
        /// </summary>
        [SerializeField] private float activationDistance;

        //static
        private static readonly int shaderGlowStrengthID = Shader.PropertyToID("_MirrorGlowStrength");
        private static readonly int shaderReflectionBlendID = Shader.PropertyToID("_MirrorReflectBlend");

        //saving
        private const string loadID = "countess_mirror";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        private struct StateData
        {
            public bool played;
            public bool running;
            public int seqIndex;
            public float seqTime;
        }
        public string LoadID => loadID;
        public bool ShouldSave => true;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
        public SaveVersion SaveVersion => saveVersion;
        
        //state
        private float currentGlow, desiredGlow, glowChangeSpeed = 2f;
        private float currentBlend, desiredBlend, blendChangeSpeed = 2f;
        private bool sequenceActive;
        private bool hasPlayedSequence;
        private int currentSequenceIndex;
        private float sequenceTimer;
        /// <summary>
        /// Set true by any step with PlayAnimation and a model, even if no clip was found.
        /// </summary>
        private bool startedAnimation;
        private Quaternion currentIkLookRotation;
        
        /// <summary>
        /// The struct is boxed into an object; LoadData unboxes it with a cast.
        /// </summary>
        public object SaveData()
        {
            var data = new StateData
            {
                played = hasPlayedSequence,
                running = sequenceActive,
                seqIndex = currentSequenceIndex,
            };
            return data;
        }
        
        public void LoadData(object dataIn)
        {
            // The unboxing cast throws if dataIn is not a StateData.
            var data = (StateData)dataIn;

            hasPlayedSequence = data.played;
            sequenceActive = data.running;

            // The saved index is restored only when a sequence was both played and still running;
            // otherwise the current index is kept.
            if (hasPlayedSequence && sequenceActive)
            {
                // The saved index is the step that was running; the per-step timer restarts at
                // zero for that step.
                currentSequenceIndex = data.seqIndex;

                sequenceTimer = 0f;
                // This applies the step's fades, sound and animations again and fires its OnEnter.
                TryProcessCurrentSequenceStep();
            }

            // Travel is recomputed instantly, so the FX, light and controller match the loaded
            // state without fading.
            UpdateTravel(true);
        }
        
        public SequenceStep[] SequenceSteps => sequenceSteps;
        
        /// <summary>
        /// False until the first Update, which applies the serialized travel setting once.
        /// </summary>
        private bool HasInitializedTravel { get; set; }

        public void DisableTransitionController()
        {
            if (transitionController)
            {
                transitionController.SetActive(false);
            }
        }
        
        private bool AllowTravel()
        {
            if (!transitionController)
            {
                return false;
            }

            // While a sequence runs, travel is closed; the end of the sequence reopens it through
            // UpdateTravel(false) if autoUpdateTravelState is set.
            if (sequenceActive)
            {
                return false;
            }

            int count = transitionConditions.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (!transitionConditions[i].GetResult()) { return false; }
                }
            }

            return true;
        }
        
        /// <summary>
        /// Stores the flag. While a sequence is active the change is only stored, and it takes
        /// effect when the sequence ends or travel is next updated.
        /// </summary>
        public void SetAllowTravel(bool allowMirrorTravel)
        {
            this.allowMirrorTravel = allowMirrorTravel;
            if (sequenceActive)
            {
                //update after sequence completes
                return;
            }
            UpdateTravel(true);
        }

        /// <summary>
        /// With instant true, the glow snaps to 1 and turning off stops the loop sound at once and
        /// clears the FX particles. With instant false, the glow fades in over 1 s. Turning travel
        /// off never lowers the glow.
        /// </summary>
        private void UpdateTravel(bool instant)
        {
            bool travel = allowMirrorTravel && AllowTravel();
            
            if (travel)
            {
                if (loopSource)
                {
                    loopSource.Play();
                }

                if (travelFX)
                {
                    travelFX.Play();
                }
                
                if (instant)
                {
                    SetGlowTo(1f);
                }
                else
                {
                    // Duration 1 gives a speed of 1 per second, so a glow at 0 reaches 1 after one
                    // second.
                    FadeGlowTo(1f, 1f);
                }
                
                if (travelLight)
                {
                    travelLight.SetLit(true);
                }
            }
            else
            {
                if (loopSource)
                {
                    loopSource.Stop(instant);
                }

                if (travelFX)
                {
                    travelFX.Stop();
                    if (instant)
                    {
                        travelFX.Clear();
                    }
                }

                if (travelLight)
                {
                    travelLight.SetLit(false);
                }
            }
            
            if (transitionController)
            {
                transitionController.SetActive(travel);
            }
        }
        
        /// <summary>
        /// Restarts from step 0 even if already played. With no steps it does nothing and
        /// hasPlayedSequence is left unchanged.
        /// </summary>
        [ContextMenu("Start Sequence")]
        public void StartSequence()
        {
            if (sequenceSteps.Length == 0)
            {
                return;
            }

            // Only currentBlend snaps to startBlend; desiredBlend is set next by the first step's
            // FadeBlendTo.
            currentBlend = startBlend;
            // Marking the sequence as played stops the proximity trigger in TryUpdateSequence from
            // restarting it every frame.
            hasPlayedSequence = true;
            sequenceActive = true;
            currentSequenceIndex = 0; //start at beginning
            sequenceTimer = 0f;
            TryProcessCurrentSequenceStep();

            if (autoUpdateTravelState)
            {
                // sequenceActive is now true, so AllowTravel fails and this closes travel
                // instantly.
                UpdateTravel(true);
            }
        }

        /// <summary>
        /// Only clears the played flag. A running sequence keeps going, and with built-in
        /// sequencing the proximity trigger can start it again.
        /// </summary>
        public void ResetSequence()
        {
            hasPlayedSequence = false;
        }
        
        public void PlaySound(SoundAsset soundAsset)
        {
            soundSource.Play(soundAsset);
        }
        
        /// <summary>
        /// A duration at or below float.Epsilon, including zero or negative, snaps the value.
        /// Otherwise the speed is 1/duration per second: with duration 4, going from 0.2 to 0.6
        /// moves at 0.25/s and arrives after 1.6 s.
        /// </summary>
        public void FadeBlendTo(float blend, float duration)
        {
            blend = Mathf.Clamp01(blend);
            if (duration <= float.Epsilon)
            {
                SetBlendTo(blend);
                return;
            }
            
            desiredBlend = blend;
            blendChangeSpeed = 1f / duration;
        }

        /// <summary>
        /// Setting both current and desired keeps Update from moving the value afterwards.
        /// </summary>
        public void SetBlendTo(float blend)
        {
            blend = Mathf.Clamp01(blend);
            currentBlend = blend;
            desiredBlend = blend;
        }
        
        public void FadeGlowTo(float glow, float duration)
        {
            glow = Mathf.Clamp01(glow);
            if (duration <= float.Epsilon)
            {
                SetGlowTo(glow);
                return;
            }
            
            desiredGlow = glow;
            glowChangeSpeed = 1f / duration;
        }

        public void SetGlowTo(float glow)
        {
            glow = Mathf.Clamp01(glow);
            currentGlow = glow;
            desiredGlow = glow;
        }

        //getting setup
        protected override void Awake()
        {
            base.Awake();
            
            //apply defaults
            currentBlend = startBlend;
            desiredBlend = startBlend;
            currentGlow = startGlow;
            desiredGlow = startGlow;
            
            //grab sound source
            if (soundSource == null)
            {
                soundSource = GetComponentInChildren<SoundSource>();
            }
            
            //set mirror effects in material
            MirrorMaterial.SetFloat(shaderGlowStrengthID, 0f);
            MirrorMaterial.SetFloat(shaderReflectionBlendID, 0f);
            
            //add as save object
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        private void Update()
        {
            if (!HasInitializedTravel)
            {
                //setup travel collider
                SetAllowTravel(allowMirrorTravel);
                HasInitializedTravel = true;
            }

            // The mirror camera may render only while the blend is above epsilon. This uses the
            // blend value from before this frame's step.
            AllowCameraToRender = currentBlend > float.Epsilon;

            // The sequence runs before the fades, so a step started this frame moves the values in
            // this same frame.
            TryUpdateSequence();

            if (!Mathf.Approximately(currentGlow, desiredGlow))
            {
                // The step per frame is deltaTime times the speed: at 60 fps and speed 2 that is
                // about 0.033.
                currentGlow = Mathf.MoveTowards(currentGlow, desiredGlow, Time.deltaTime * glowChangeSpeed);
            }

            if (!Mathf.Approximately(currentBlend, desiredBlend))
            {
                currentBlend = Mathf.MoveTowards(currentBlend, desiredBlend, Time.deltaTime * blendChangeSpeed);
            }
            
            MirrorMaterial.SetFloat(shaderGlowStrengthID, currentGlow);
            MirrorMaterial.SetFloat(shaderReflectionBlendID, currentBlend);
            if (characterHeadIK != null && IsVisible())
            {
                // Direction from the IK head to the mirror camera's position shifted by
                // ikTargetOffset.
                Vector3 direction = MirrorCamera.transform.position + ikTargetOffset - characterHeadIK.transform.position;
                direction.Normalize();
                Quaternion lookRotation = Quaternion.LookRotation(direction, Vector3.up);
                // Turns by at most ikLookRotationSpeed times deltaTime: 180 at 60 fps is 3 degrees
                // per frame.
                currentIkLookRotation = Quaternion.RotateTowards(currentIkLookRotation, lookRotation, ikLookRotationSpeed * Time.deltaTime);
                // The aim target lies one unit ahead of the head along the smoothed rotation.
                characterHeadIK.SetAimTarget(characterHeadIK.transform.position + currentIkLookRotation * Vector3.forward);
            }
        }

        /// <summary>
        /// An index out of range does nothing. This is how the call made after the last step
        /// finishes stays harmless.
        /// </summary>
        private void TryProcessCurrentSequenceStep()
        {
            if (currentSequenceIndex < 0 || currentSequenceIndex >= sequenceSteps.Length)
            {
                return;
            }
            
            var step = sequenceSteps[currentSequenceIndex];
            // Fade speeds come from the step Duration, so a full 0 to 1 change finishes as the
            // step ends and smaller changes finish sooner.
            FadeBlendTo(step.DesiredEndBlend, step.Duration);
            FadeGlowTo(step.DesiredEndGlow, step.Duration);
            if (step.SoundAsset != null)
            {
                PlaySound(step.SoundAsset);
            }

            startedAnimation = false;
            
            if (model != null && step.PlayAnimation)
            {
                int count = step.animationProperties.Length;
                if (count > 0)
                {
                    //do this so we don't need to instantiate a new copy of params for each anim
                    AnimationPlayParameters param = model.GetAnimationParams();
                    
                    for (int i = 0; i < count; i++)
                    {
                        var p = step.animationProperties[i];
                        int hash = p.GetAnimationHash();
                        // Properties whose hash resolves to no clip are skipped.
                        if (!model.TryGetAnimationClip(hash, out AnimationClip clip))
                        {
                            continue;
                        }
                        param.SetParameters(p);
                        model.PlayAnimation(clip, param);
                        param.Clear();
                    }
                }
                startedAnimation = true;
            }
            
            // OnEnter fires after the fades, sound and animations have been started.
            step.OnEnter?.Invoke(gameObject);
        }

        /// <summary>
        /// Steps advance only here, so with useBuiltInSequencing off a started sequence stays on
        /// its current step.
        /// </summary>
        private void TryUpdateSequence()
        {
            //check sequence
            if (useBuiltInSequencing && sequenceSteps.Length > 0 && currentSequenceIndex >= 0)
            {
                if (!hasPlayedSequence)
                {
                    //try to trigger
                    if (activationCondition == null || activationCondition.GetResult())
                    {
                        PlayerEntity player = GameManager.Player;
                        if (player != null)
                        {
                            Vector3 deltaPos = player.transform.position - MirrorTransform.position;
                            float distance = deltaPos.magnitude;
                            if (distance <= activationDistance)
                            {
                                // The ray runs from the mirror toward the player for exactly the
                                // player distance, so only blockers between them count.
                                if (!UnityEngine.Physics.Raycast(MirrorTransform.position, deltaPos / distance, distance, activationBlockerMask, QueryTriggerInteraction.Ignore))
                                {
                                    StartSequence();
                                }
                            }
                        }
                    }
                }

                if (sequenceActive)
                {
                    // The timer counts seconds within the current step, and at most one step
                    // advances per frame.
                    sequenceTimer += Time.deltaTime;
                    var step = sequenceSteps[currentSequenceIndex];
                    // A step with a Duration of zero ends on the first Update after it starts.
                    if (sequenceTimer >= step.Duration)
                    {
                        // OnExit is invoked before the index moves, so it belongs to the step that
                        // is finishing.
                        step.OnExit?.Invoke(gameObject);
                        
                        //sequence finished, advance
                        currentSequenceIndex++;
                        sequenceTimer = 0f;
                        TryProcessCurrentSequenceStep();
                    }

                    if (currentSequenceIndex >= sequenceSteps.Length)
                    {
                        //sequence completed
                        sequenceActive = false;
                    
                        if (autoUpdateTravelState)
                        {
                            // Non-instant, so the loop sound stops without the instant flag and
                            // the travel glow fades in.
                            UpdateTravel(false);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Serialized data for one sequence step. Duration is in seconds and also sets the fade
        /// speeds.
        /// </summary>
        [Serializable]
        public class SequenceStep
        {
            public string Name;
            public float Duration;
            [Range(0f, 1f)] public float DesiredEndBlend;
            [Range(0f, 1f)] public float DesiredEndGlow;
            public SoundAsset SoundAsset;
            public bool PlayAnimation;
            public AIAnimationPlayProperty[] animationProperties;
            public UnityEvent<GameObject> OnEnter;
            public UnityEvent<GameObject> OnExit;
        }
    }
}
