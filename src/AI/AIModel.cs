/*
 * Drives an AI character's visual side on top of ActorModel: animator parameters, a playable
 * animation graph with motion, grip and upper-body layers, config-driven animator layer channels,
 * alert-level effects (blend shapes, a sound, the vision cone) and per-purpose sound sources.
 * OnInitialize registers every animator parameter hash, builds the layer channels from the config,
 * registers blend timers and creates and plays the AI graph with the clip library. OnUpdate
 * advances timed layer channels and two 0.1-second blends (grip stance and search) before the base
 * update. ShouldSleep keeps the model awake while any of these run, which is why setters that
 * start them call Wake. Most graph-facing methods resolve a layer through TryGetAnimationGraph and
 * do nothing when no AI graph exists.
 */
using System;
using Elnevel;
using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.FX;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// Self-contained AI model.
    /// </summary>
    public class AIModel : ActorModel
    {
        //=========================//
        // * Serializable Fields * //
        //=========================//
        
        [Header("AI")]
        [SerializeField] private Collider contactTrigger = default;
        /// <summary>
        /// Handed to the animation graph in OnInitialize and read by TryGetAnimationClip; when
        /// unassigned, clip lookups simply fail.
        /// </summary>
        [SerializeField] private AIAnimationLibrary animLibrary;
        /// <summary>
        /// Bound to an owner by both SetOwner overloads; the EntityBehaviour overload only binds it
        /// when it has no entity yet.
        /// </summary>
        [SerializeField] private AIAnimEventListener animListener = default;
        [SerializeField] private PhysicsListener physicsListener = default;
        /// <summary>
        /// Read only by TryGetSoundChannel, which maps each AISoundChannels value to one of its
        /// four slots.
        /// </summary>
        [SerializeField] private AISoundChannelSet channels = default;
        [Header("FX")]
        [SerializeField] private FadeOverTime fadeOverTime = default;
        /// <summary>
        /// Optional; SetAlertState and ApplyVisionConeSettings skip all cone work when unassigned.
        /// </summary>
        [SerializeField] private VisionConeFX visionCone = default;
        /// <summary>
        /// Optional; SetShadowProjector toggles its GameObject only when assigned.
        /// </summary>
        [SerializeField] private Projector shadowProjector;
        
        //=====================//
        // * Static Fields * //
        //=====================//

        public static int ANIM_BLEND_ALERT_ID = Animator.StringToHash("AlertBlend");
        public static int ANIM_BLEND_ENRAGE_ID = Animator.StringToHash("EnrageBlend");
        public static int ANIM_BLEND_CROUCH_ID = Animator.StringToHash("CrouchBlend");
        public static int ANIM_WEAPON_DRAW_ID = Animator.StringToHash("DrawWeapon");
        public static int ANIM_WEAPON_HOLSTER_ID = Animator.StringToHash("HolsterWeapon");
        public static int ANIM_MOVEACTION_ID = Animator.StringToHash("MoveAction");
        public static int ANIM_MOVEACTION_TYPE_ID = Animator.StringToHash("MoveActionType");
        public static int ANIM_MOVEACTION_BLEND_ID = Animator.StringToHash("MoveActionBlend");
        public static int ANIM_MOTION_BLEND_ID = Animator.StringToHash("MotionBlend");
        public static int ANIM_MOTION_STATE_ID = Animator.StringToHash("MotionState");
        public static int ANIM_MOTION_SPEED_ID = Animator.StringToHash("MotionSpeed");
        public static int ANIM_GRIP_BLEND_ID = Animator.StringToHash("GripBlend");
        public static int ANIM_GRIP_STANCE_ID = Animator.StringToHash("GripStance");
        public static int ANIM_STATE_INDEX_ID = Animator.StringToHash("StateIndex");
        public static int ANIM_STATE_SPEAK_ID = Animator.StringToHash("Speak");
        public static int ANIM_STATE_BLIND_ID = Animator.StringToHash("Blind");
        public static int ANIM_STATE_CHOKE_ID = Animator.StringToHash("Choke");

        /// <summary>
        /// Hashes of animator parameter names; GetAnimationID and the SetAnimation* helpers resolve
        /// enum values and calls to these.
        /// </summary>
        private static int idleAnimId = Animator.StringToHash("Idle");
        private static int idleBarkAnimId = Animator.StringToHash("IdleBark");
        private static int attackAnimId = Animator.StringToHash("Attack");
        private static int attackTypeAnimId = Animator.StringToHash("AttackType");
        private static int attackSpeedAnimId = Animator.StringToHash("AttackSpeed");
        private static int attackStateAnimId = Animator.StringToHash("AttackState");
        private static int attackExitAnimId = Animator.StringToHash("AttackExit");
        private static int flinchAnimId = Animator.StringToHash("Flinch");
        private static int flinchSpeedAnimId = Animator.StringToHash("FlinchSpeed");
        private static int searchAnimId = Animator.StringToHash("Search");
        private static int alertAnimId = Animator.StringToHash("Alert");
        private static int scanAnimId = Animator.StringToHash("Scan");
        private static int sweepAnimId = Animator.StringToHash("Sweep");
        private static int sniffAnimId = Animator.StringToHash("Sniff");
        private static int wakeAnimId = Animator.StringToHash("Wake");
        private static int fallAsleepAnimId = Animator.StringToHash("FallAsleep");
        private static int sleepAnimId = Animator.StringToHash("Sleep");
        private static int lureEnterAnimId = Animator.StringToHash("LureEnter");
        private static int lureActAnimId = Animator.StringToHash("LureAct");
        private static int eatAnimId = Animator.StringToHash("Eat");
        private static int coughAnimId = Animator.StringToHash("Cough");
        private static int combatEnterAnimId = Animator.StringToHash("CombatEnter");
        private static int combatLoopAnimId = Animator.StringToHash("CombatLoop");
        private static int combatLoopEntryAnimId = Animator.StringToHash("CombatLoopEntry");
        private static int enrageAnimId = Animator.StringToHash("Enrage");
        private static int enragedAnimId = Animator.StringToHash("Enraged");
        private static int jumpAnimId = Animator.StringToHash("Jump");
        private static int fallAnimId = Animator.StringToHash("Fall");
        private static int takeoffAnimId = Animator.StringToHash("Takeoff");
        private static int landAnimId = Animator.StringToHash("Land");
        private static int speakingAnimId = Animator.StringToHash("Speaking");
        private static int speakAnimId = Animator.StringToHash("Speak");
        private static int fromLoadAnimId = Animator.StringToHash("EntryFromLoad");
        
        //=====================//
        // * Private Fields * //
        //=====================//

        private int backstabAnimId = Animator.StringToHash("Backstab");
        private int headshotAnimId = Animator.StringToHash("Headshot");
        /// <summary>
        /// Written by SetAnimationFlinchState as an int parameter.
        /// </summary>
        private int flinchIndexAnimId = Animator.StringToHash("FlinchIndex");
        
        private const int animBaseLayer = 0;
        private const int animUpperBodyOvrLayer = 1;
        private const int animGripSyncLayer = 2;

        private const string animBaseLayerId = "BaseLayer";
        private const string animUpperBodyId = "Upper Body Override";
        private const string animGripSyncId = "Grip Sync";
        private const string animGripBlendId = "Grip Blend";

        /// <summary>
        /// Triggers cleared by CancelAnimation; only these three are reset.
        /// </summary>
        private int[] AnimationIds = new int[]{searchAnimId, scanAnimId, attackAnimId};
        
        private Bounds originalBounds = default;

        private  bool allowVisionCone = default;

        private float crouchAnimTimer = default;
        private float crouchBlendSource = default;
        private float crouchBlendTarget = default;

        /// <summary>
        /// Search blend state: SetAnimationSearch records the animator's current value and a 0 or 1
        /// target, and OnUpdate moves between them while searchAnimTimer counts down from 0.1.
        /// </summary>
        private float searchAnimTarget = default;
        private float lastSearchAnimValue = default;
        private float searchAnimTimer = default;

        private float gripAnimTimer = default;
        private float gripAnimTarget = default;
        private float lastGripAnimValue = default;

        /// <summary>
        /// Grip stance blend state: Last is the start value, Current the value most recently
        /// blended, Target the requested stance, and Timer counts down from 0.1 while the blend
        /// runs.
        /// </summary>
        private float gripStanceLast = default;
        private float gripStanceCurrent = default;
        private float gripStanceTimer = default;
        private float gripStanceTarget = default;

        private int gripId = default;
        
        /// <summary>
        /// One channel per entry in the config's AnimatorLayerChannels; stays null when the config
        /// has none, and AnimatorLayerChannelCount (then 0) guards every index into it.
        /// </summary>
        private AnimatorLayerChannel[] animatorLayerChannels = default;
        private Color[] visEmitterColors;
        private Color[] visConeColors;
        /// <summary>
        /// Last level whose alert FX was applied; paired with HasSetShowAlertLevel so the very
        /// first SetAlertState call applies FX even for the default level.
        /// </summary>
        private AIAlertLevel showAlertLevel = default;
        private Transform eyesTr;
        /// <summary>
        /// Set only by SetOwner(AIEntity).
        /// </summary>
        private AIEntity self;

        //========================//
        // * Public Properties * //
        //========================//
        
        public bool IsVisible => skinnedMeshRenderer.isVisible;
        public Collider ContactTrigger => contactTrigger;
        public bool AllowVisionCone => allowVisionCone;
        public float AnimatedGripStance => gripStanceCurrent;
        public VisionConeFX VisionCone => visionCone;
        public AIAnimEventListener AnimEventListener => animListener;

        /// <summary>
        /// Null when the base config is not an AIModelConfig, so callers test it before reading
        /// channels or alert FX.
        /// </summary>
        private AIModelConfig Config => config as AIModelConfig;
        /// <summary>
        /// Null when the owner is not an AIEntity; GetVisionConeFlags then skips sleep, blindness
        /// and alert mapping.
        /// </summary>
        private AIEntity AIEntityOwner => oi as AIEntity;
        private bool HasSetShowAlertLevel { get; set; }
        /// <summary>
        /// Count of built layer channels; stays 0 without an animator or config, making the channel
        /// loops and lookups no-ops.
        /// </summary>
        private int AnimatorLayerChannelCount { get; set; } = 0;
        /// <summary>
        /// Null when the graph is a non-AI type; callers here check HasAnimationGraph only before
        /// using it.
        /// </summary>
        private AIAnimationPlayableGraph AIAnimationGraph => animationGraph as AIAnimationPlayableGraph;
        
        //===============================//
        // * Overrided Original Methods *//
        //===============================/
        
        protected override void OnInitialize()
        {
            // Base initialization runs first so animator, config, renderer and sound sources it
            // sets up are available below.
            base.OnInitialize();
            
            // Get animator parameters.
            if (animator)
            {
                // Registering every parameter hash lets HasAnimatorProperty guard later writes, so
                // setting a parameter a given controller lacks is skipped instead of sent to the
                // animator.
                int paramLength = animator.parameterCount;
                for (var i = 0; i < paramLength; i++)
                    AddAnimatorProperty(animator.GetParameter(i).nameHash);

                if (Config)
                {
                    // Each channel wraps one config entry together with this model's animator.
                    var length = Config.AnimatorLayerChannels.Length;
                    if (length > 0)
                    {
                        animatorLayerChannels = new AnimatorLayerChannel[length];
                        for (var i = 0; i < length; i++)
                        {
                            animatorLayerChannels[i] = new AnimatorLayerChannel(Config.AnimatorLayerChannels[i], animator);
                        }
                    }

                    // Assigned even when the config lists no channels, leaving the count at 0.
                    AnimatorLayerChannelCount = length;
                }

                // Controllers without dedicated Backstab or Headshot parameters fall back to
                // Flinch, so PlayAnimation(Backstab) or (Headshot) still produces a reaction.
                if (!HasAnimatorProperty(backstabAnimId)) backstabAnimId = flinchAnimId;
                if (!HasAnimatorProperty(headshotAnimId)) headshotAnimId = flinchAnimId;
            }

            // Add destroyable blend timers.
            AddBlendTimer(ANIM_BLEND_ALERT_ID);
            // Registers base-managed blend timers for alert, enrage and crouch blends, which
            // callers then drive through StartBlendTimer.
            AddBlendTimer(ANIM_BLEND_ENRAGE_ID);
            AddBlendTimer(ANIM_BLEND_CROUCH_ID);

            // Cache bounding box.
            if (skinnedMeshRenderer)
                originalBounds = skinnedMeshRenderer.localBounds;

            // Each sound source gets the shared room listener.
            foreach (var soundSource in soundSources)
            {
                soundSource.SetRoomListener(roomListener);
            }
            
            // Creates the AI graph only when an animator exists; the clip library must be set
            // before Play so the graph starts with its clips available.
            if (TryGetOrCreateAnimationGraph(out var animGraph))
            {
                animGraph.SetAnimationLibrary(animLibrary);
                animGraph.Play();
            }
        }

        /// <summary>
        /// Calls made with a reference typed as AIEntity bind the non-virtual SetOwner(AIEntity)
        /// overload instead of this override; only calls through an EntityBehaviour-typed reference
        /// reach here and base.SetOwner.
        /// </summary>
        public override void SetOwner(EntityBehaviour owner)
        {
            base.SetOwner(owner);
            // Leaves a listener that already has an entity bound to that entity.
            if (animListener && !animListener.HasEntity)
                animListener.SetOwner(owner);
        }

        /// <summary>
        /// True while any channel is in a timed action, which ShouldSleep uses to keep the model
        /// updating until fades complete.
        /// </summary>
        private bool ShouldUpdateAnimatorLayers()
        {
            if (AnimatorLayerChannelCount > 0)
            {
                for (var i = 0; i < AnimatorLayerChannelCount; i++)
                {
                    if (animatorLayerChannels[i].InTimedAction)
                        return true;
                }
            }

            return false;
        }
        
        //========================//
        // * Override Functions *//
        //========================//
        
        protected override void OnUpdate(float deltaTime)
        {
            // While paused, returns before the channel update, the blends and base.OnUpdate, so
            // every timer freezes.
            if (GameManager.IsPaused) return;
            
            // Only channels in a timed action are stepped; channels holding a fixed weight need no
            // update.
            if (AnimatorLayerChannelCount > 0)
            {
                for (var i = 0; i < AnimatorLayerChannelCount; i++)
                {
                    var channel = animatorLayerChannels[i];
                    if (channel.InTimedAction)
                        channel.Update(deltaTime);
                }
            }

            // Blend runs while the timer is positive. Example: last 0, target 2, after 0.05 s the
            // timer is 0.05, alpha (0.1 - 0.05) / 0.1 = 0.5, so the stance is 1; when the timer
            // overshoots below 0, alpha exceeds 1 but Mathf.Lerp clamps it, so the last step lands
            // exactly on 2.
            if (gripStanceTimer > 0f)
            {
                gripStanceTimer = IncrementAnimationBlendTimer(ANIM_GRIP_STANCE_ID, deltaTime, gripStanceTimer, gripStanceLast, gripStanceTarget);
                // Recomputes the cached stance with the same formula because
                // IncrementAnimationBlendTimer only writes the animator and returns the timer;
                // AnimatedGripStance reads this value.
                gripStanceCurrent = Mathf.Lerp(gripStanceLast, gripStanceTarget, (0.1f - gripStanceTimer) / 0.1f);
            }

            // Same 0.1-second blend for the search parameter; the value itself is only stored in
            // the animator.
            if (searchAnimTimer > 0f)
                searchAnimTimer = IncrementAnimationBlendTimer(searchAnimId, deltaTime, searchAnimTimer, lastSearchAnimValue, searchAnimTarget);

            // Base update runs after the blends, so parameters written this frame are already in
            // place.
            base.OnUpdate(deltaTime);
        }

        /// <summary>
        /// Stays awake while the base animator needs updates, any layer channel is in a timed
        /// action or either 0.1-second blend is running; only then is the base decision consulted.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (ShouldUpdateAnimator()) return false;
            if (ShouldUpdateAnimatorLayers()) return false;
            if (gripStanceTimer > 0f || searchAnimTimer > 0f) return false;
            return base.ShouldSleep();
        }

        //=====================//
        // * Private Methods *//
        //=====================//

        #region Animation private functions

        private float IncrementAnimationBlendTimer(int nameId, float deltaTime, float timer, float lastValue, float targetValue)
        {
            // Decrease stance timer.
            timer -= deltaTime;

            // Calculate current alpha.
            float lerp = (0.1f - timer) / 0.1f;

            // Calculate lerp value.
            float value = Mathf.Lerp(lastValue, targetValue, lerp);

            // Decrements the timer, turns the remaining time into an alpha with the same 0.1 used
            // by the callers, and lerps; if the controller lacks the parameter the write is
            // skipped, but the returned timer still runs out so the blend ends and the model can
            // sleep.
            if (HasAnimatorProperty(nameId))
                animator.SetFloat(nameId, value);

            return timer;
        }
        
        #endregion
        
        //====================//
        // * Public Methods *//
        //====================/
        
        #region AI Methods

        public void SetOwner(AIEntity self)
        {
            // Stores the AI owner and always rebinds the listener; unlike the override above it
            // does not call base.SetOwner.
            this.self = self;
            if (animListener)
                animListener.SetOwner(self);
        }

        public void SetRenderedState(bool enabled)
        {
            // Toggles only the skinned mesh renderer; IsVisible reports that renderer's camera
            // visibility.
            skinnedMeshRenderer.enabled = enabled;
        }

        public override Vector3 GetViewDirection()
        {
            // Uses the head bone's forward when the model has one, otherwise the base direction.
            if (TryGetBone(EntityBoneFlags.Head, out Transform target))
            {
                return target.forward;
            }
            
            return base.GetViewDirection();
        }

        public override Vector3 GetViewPosition()
        {
            // Uses the head bone's position when present, otherwise the base position.
            if (TryGetBone(EntityBoneFlags.Head, out Transform target))
            {
                return target.position;
            }
            
            return base.GetViewPosition();
        }

        public void SetAlertState(AIAlertLevel alertLevel)
        {
            // Alert FX run only on the first call or when the level changes; the vision cone below
            // is re-evaluated on every call because it also depends on death, sleep and blindness.
            if (!HasSetShowAlertLevel || showAlertLevel != alertLevel)
            {
                showAlertLevel = alertLevel;
                if (Config && Config.TryGetAlertLevelFX(alertLevel, out AIModelConfig.AlertLevelFX AlertFx))
                {
                    // Blend shapes are applied only when the model has shape keys and the level's
                    // FX lists any, each with its own weight and time.
                    if (shapeKeys.Length > 0 && AlertFx.blendShapes.Length > 0)
                    {
                        for (var i = 0; i < AlertFx.blendShapes.Length; i++)
                        {
                            SetBlendShape(AlertFx.blendShapes[i].index, AlertFx.blendShapes[i].weight, AlertFx.blendShapes[i].time);
                        }
                    }

                    // The level's sound plays on the SFX channel, and only when an asset is set
                    // and the owner has an EntitySound component.
                    if (AlertFx.soundAsset && 
                        oi.TryGetComponent<EntitySound>(EntityComponentFlags.Sound, out EntitySound entitySound))
                    {
                        entitySound.PlaySound(AlertFx.soundAsset, EntitySoundChannels.SFX);
                    }
                }

                // Set even when the config has no FX for this level, so repeated calls with the
                // same level do nothing here.
                HasSetShowAlertLevel = true;
            }
            
            if (visionCone)
            {
                VisionConeFlags coneFlags = GetVisionConeFlags(alertLevel);

                // Pushes a new cone state only when the computed flags differ from the current
                // ones.
                if (coneFlags != visionCone.ConeFlags)
                    visionCone.SetConeState(coneFlags, false);
            }
        }

        /// <summary>
        /// Priority is Dead, then Asleep, then Blind, then the alert mapping. Example: a living,
        /// awake, sighted AI at Moderate gets Alert; a dead owner gets Dead even without an
        /// AIEntity, and a living non-AI owner gets None.
        /// </summary>
        private VisionConeFlags GetVisionConeFlags(AIAlertLevel alertLevel)
        {
            VisionConeFlags result = VisionConeFlags.None;
            bool hasAIEntity = AIEntityOwner != null;

            if (oi.TryGetComponent(EntityComponentFlags.Health,
                out EntityHealth entityHealth) && entityHealth.IsDead)
            {
                result |= VisionConeFlags.Dead;
            }
            else if (hasAIEntity)
            {
                if (AIEntityOwner.IsAsleep)
                {
                    result |= VisionConeFlags.Asleep;    
                    return result;
                }

                // Blind when the AI has a sense component that currently blocks sight.
                if (AIEntityOwner.HasComponent(AIComponentFlags.Sense) &&
                    AIEntityOwner.Sense.HasSensoryBlockFlags(AISensoryTypeFlags.Sight)
                   )
                {
                    result |= VisionConeFlags.Blind;   
                    return result;
                }

                // None and Low both map to Awake, and any unlisted level falls back to Awake.
                var outAlertLevel = alertLevel switch
                {
                    AIAlertLevel.None => VisionConeFlags.Awake,
                    AIAlertLevel.Low => VisionConeFlags.Awake,
                    AIAlertLevel.Moderate => VisionConeFlags.Alert,
                    AIAlertLevel.High => VisionConeFlags.Combat,
                    _ => VisionConeFlags.Awake
                };

                result |= outAlertLevel;
            }

            return result;
        }

        public bool TryGetSoundChannel(AISoundChannels channel, out SoundSource soundSource)
        {
            // Any channel value without its own arm falls back to the sfx slot; the method reports
            // false when the chosen slot is unassigned.
            SoundSource channelType = channel switch
            {
                AISoundChannels.SFX => channels.sfx,
                AISoundChannels.Ambient => channels.ambient,
                AISoundChannels.Motion => channels.motion,
                AISoundChannels.Vocal => channels.vocal,
                _ => channels.sfx
            };

            soundSource = channelType;
            return soundSource != null;
        }
        
        #endregion
        
        #region Framework Methods

        public bool TryGetAnimationGraph(out AIAnimationPlayableGraph graph)
        {
            // Fails when no graph exists or the existing one is not an AI graph.
            if (HasAnimationGraph && animationGraph is AIAnimationPlayableGraph aiAnimGraph)
            {
                graph = aiAnimGraph;
                return true;
            }

            graph = null;
            return false;
        }

        /// <summary>
        /// Reuses an existing graph and creates one only when an animator is available; the result
        /// follows HasAnimationGraph after any creation.
        /// </summary>
        public bool TryGetOrCreateAnimationGraph(out AIAnimationPlayableGraph graph)
        {
            // Create animation graph if there is none.
            if (!HasAnimationGraph)
            {
                if (HasAnimator)
                {
                    graph = CreateAnimationGraph() as AIAnimationPlayableGraph;
                }
                else
                {
                    graph = null;
                    return false;
                }
            }
            else
            {
                graph = animationGraph as AIAnimationPlayableGraph;
            }

            return HasAnimationGraph;
        }

        /// <summary>
        /// Without an animator nothing is created and the current graph field, null on first use,
        /// is returned with HasAnimationGraph unchanged.
        /// </summary>
        protected override AnimationPlayableGraph CreateAnimationGraph()
        {
            if (HasAnimator)
            {
                animationGraph = new AIAnimationPlayableGraph(gameObject, animator);
                HasAnimationGraph = true;
            }

            return animationGraph;
        }

        /// <summary>
        /// Looks clips up by string id in the clip library; false when no library is assigned.
        /// </summary>
        public bool TryGetAnimationClip(string animationId, out AnimationClip clip)
        {
            if (animLibrary)
                return animLibrary.TryGetClip(animationId, out clip);
            
            clip = null;
            return false;
        }

        /// <summary>
        /// Valid indices run from 0 to AnimatorLayerChannelCount - 1; with no channels every lookup
        /// fails.
        /// </summary>
        public bool TryGetAnimatorLayerChannel(int index, out AnimatorLayerChannel channel)
        {
            if (AnimatorLayerChannelCount > index)
            {
                channel = animatorLayerChannels[index];
                return true;
            }

            channel = null;
            return false;
        }

        /// <summary>
        /// Applies the weight at once with no timed action, so no Wake is needed.
        /// </summary>
        public void SetAnimatorLayerChannelWeight(int index, float weight)
        {
            if (TryGetAnimatorLayerChannel(index, out AnimatorLayerChannel channel))
            {
                channel.SetLayerWeight(weight);
            }
        }

        public void SetAnimationLayerWeight(AIAnimationLayerFlags layerFlags, float weight, float duration)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                if (graph.TryGetLayer(layerFlags, out var layer))
                    layer.SetLayerWeight(weight, duration);
            }
        }

        /// <summary>
        /// Starts a timed fade and wakes the model so OnUpdate advances it even if the model was
        /// sleeping.
        /// </summary>
        public void SetAnimatorLayerChannelWeight(int index, float weight, float duration)
        {
            if (TryGetAnimatorLayerChannel(index, out AnimatorLayerChannel channel))
            {
                channel.SetLayerWeight(weight, duration);
                Wake();
            }
        }

        /// <summary>
        /// A positive duration fades the layer and wakes the model; zero or negative sets the
        /// weight at once.
        /// </summary>
        public void PlayAnimatorLayerChannelEvent(AnimatorLayerChannelEvent channelEvent)
        {
            if (TryGetAnimatorLayerChannel(channelEvent.LayerIndex, out AnimatorLayerChannel channel))
            {
                if (channelEvent.Duration > 0f)
                {
                    channel.SetLayerWeight(channelEvent.Weight, channelEvent.Duration);
                    Wake();
                    return;
                }

                channel.SetLayerWeight(channelEvent.Weight);
            }
        }

        public void PlayAnimationProperty(AIAnimationPlayProperty[] animProperties)
        {
            // Plays the properties at their own speed.
            PlayAnimationProperty(animProperties, 1f);
        }
        
        public void PlayAnimationProperty(AIAnimationPlayProperty[] animProperties, float speedModifier)
        {
            // Does nothing without a graph; each property whose grip id the graph does not accept
            // is skipped.
            if (!HasAnimationGraph) return;
            var length = animProperties.Length;
            for (var i = 0; i < length; i++)
            {
                var prop = animProperties[i];
                if (AIAnimationGraph.HasValidGripId(prop.LayerPropertyId))
                {
                    // One shared parameter object is refilled for each property, then its speed is
                    // multiplied by speedModifier, so the modifier applies to whatever speed
                    // SetParameters left.
                    animationPlayableParams.SetParameters(prop);
                    animationPlayableParams.speed *= speedModifier;
                    // Animation mode plays a clip and Layer mode plays a layer action; any other
                    // mode is ignored.
                    switch (prop.ActionType)
                    {
                        case AnimationPlayPropertyMode.Animation:
                            AIAnimationGraph.PlayAnimation(animationPlayableParams);
                            break;
                        case AnimationPlayPropertyMode.Layer:
                            AIAnimationGraph.PlayLayerAction(animationPlayableParams);
                            break;
                        default:
                            break;
                    }
                }
            }   
        }

        public void InterruptAnimationLayer(AIAnimationLayerFlags layerFlags, AnimationNodeTypes nodeTypes)
        {
            // Interrupts the given node types on the layer; nothing happens without a graph or
            // matching layer.
            if (TryGetAnimationGraph(out var graph))
            {
                if (graph.TryGetLayer(layerFlags, out var layer))
                    layer.InterruptNodeAction(nodeTypes);
            }
        }

        public void StopAnimationLayer(AIAnimationLayerFlags layerFlags, AnimationNodeTypes nodeTypes)
        {
            // Default stop uses a zero duration.
            StopAnimationLayer(layerFlags, nodeTypes, 0f);
        }
        
        public void StopAnimationLayer(AIAnimationLayerFlags layerFlags, AnimationNodeTypes nodeTypes, bool instant)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                if (graph.TryGetLayer(layerFlags, out var layer))
                    layer.StopNodeAction(nodeTypes, instant);
            }
        }
        
        public void StopAnimationLayer(AIAnimationLayerFlags layerFlags, AnimationNodeTypes nodeTypes, float duration)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                if (graph.TryGetLayer(layerFlags, out var layer))
                    layer.StopNodeAction(nodeTypes, duration);
            }
        }

        public void StartBlendTimer(AIModel.Animations animation, float targetValue)
        {
            // Resolves the enum through GetAnimationID before handing it to the base timer.
            int id = GetAnimationID(animation);
            base.StartBlendTimer(id, targetValue);
        }

        /// <summary>
        /// Read the current animator float values through the base helpers.
        /// </summary>
        public float GetAnimationMotionBlend() => GetAnimationFloat(ANIM_MOTION_BLEND_ID);
        public float GetAnimationMotionSpeedBlend() => GetAnimationFloat(ANIM_MOTION_SPEED_ID);
        public float GetAnimationGripBlend() => GetAnimationFloat(ANIM_GRIP_BLEND_ID);
        public float GetAnimationGripStance() => GetAnimationFloat(ANIM_GRIP_STANCE_ID);

        public void SetAnimationAlertBlend(float value) => SetAnimationFloat(ANIM_BLEND_ALERT_ID, value);

        /// <summary>
        /// Every motion-layer wrapper below resolves the layer here and does nothing when it is
        /// missing.
        /// </summary>
        public bool TryGetMotionLayer(out AnimationBlendLayer layer)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                return graph.TryGetLayer(AIAnimationIDs.Layer_Motion, out layer);
            }

            layer = null;
            return false;
        }

        /// <summary>
        /// Default is a blended, not instant, move.
        /// </summary>
        public void SetMotionLayerPosition(float value) => SetMotionLayerPosition(value, false);

        public void SetMotionLayerPosition(float value, float speed)
        {
            if (TryGetMotionLayer(out var layer))
                layer.SetLayerPosition(value, speed);
        }

        public void SetMotionLayerPosition(float value, bool instant)
        {
            if (TryGetMotionLayer(out var layer))
                layer.SetLayerPosition(value, instant);
        }

        public void SetMotionLayerPosition(PropertyName nodeId) => SetMotionLayerPosition(nodeId, false);
        public void SetMotionLayerPosition(PropertyName nodeId, float speed)
        {
            if (TryGetMotionLayer(out var layer))
                layer.SetLayerPosition(nodeId, speed);
        }

        public void SetMotionLayerPosition(PropertyName nodeId, bool instant)
        {
            if (TryGetMotionLayer(out var layer))
                layer.SetLayerPosition(nodeId, instant);
        }
        /// <summary>
        /// Reset moves the motion layer back to position 0.
        /// </summary>
        public void ResetMotionLayerPosition() => SetMotionLayerPosition(0f, false);
        public void ResetMotionLayerPosition(float speed) => SetMotionLayerPosition(0f, speed);
        public void ResetMotionLayerPosition(bool instant) => SetMotionLayerPosition(0f, instant);

        public void SetMotionLayerBlendSpeed(float speed)
        {
            if (TryGetMotionLayer(out var layer))
                layer.SetBlendSpeed(speed);
        }

        public void ResetMotionLayerBlendSpeed()
        {
            if (TryGetMotionLayer(out var layer))
                layer.ResetBlendSpeed();
        }

        public void SetMotionBlendPosition(float position) => SetMotionBlendPosition(position, false);
        public void SetMotionBlendPosition(float position, bool instant)
        {
            if (TryGetMotionLayer(out var layer))
                layer.SetNodeBlendPosition(position, instant);
        }

        public void SetMotionBlendSpeed(float speed)
        {
            if (TryGetMotionLayer(out var layer))
                layer.SetNodeSpeedMultiplier(speed);
        }

        /// <summary>
        /// The crouch amount is element 1 of the motion node's blend position.
        /// </summary>
        public void SetMotionCrouchPosition(float position) => SetMotionCrouchPosition(position, false);
        public void SetMotionCrouchPosition(float position, bool instant)
        {
            if (TryGetMotionLayer(out var layer))
                layer.SetNodeBlendPositionElementValue(1, position, instant);
        }

        /// <summary>
        /// Returns 0 when the layer or element is missing; TransferAnimationData treats any value
        /// above 0 as crouched.
        /// </summary>
        public float GetMotionCrouchPosition()
        {
            if (TryGetMotionLayer(out var layer))
            {
                if (layer.TryGetNodeBlendPositionElementValue(1, out var value))
                    return value;
            }

            return 0f;
        }

        /// <summary>
        /// Grip wrappers below resolve this layer and do nothing when it is missing.
        /// </summary>
        public bool TryGetGripLayer(out AnimationBlendLayer layer)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                return graph.TryGetLayer(AIAnimationIDs.Layer_Grip, out layer);
            }

            layer = null;
            return false;
        }

        /// <summary>
        /// False without a graph; otherwise asks the graph whether the id is valid.
        /// </summary>
        public bool HasGripId(int gripId)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                return graph.HasValidGripId(gripId);
            }

            return false;
        }

        /// <summary>
        /// Returns 0 when no graph exists.
        /// </summary>
        public int GetGripLayerId()
        {
            if (TryGetAnimationGraph(out var graph))
            {
                return graph.GetGripId();
            }

            return 0;
        }

        /// <summary>
        /// Hashes the name the same way as animator parameters, caches it, and applies it to the
        /// graph only when one exists.
        /// </summary>
        public void SetGripLayerId(string gripId)
        {
            int id = Animator.StringToHash(gripId);
            this.gripId = id;
            if (HasAnimationGraph)
                AIAnimationGraph.SetGripId(id);
        }

        /// <summary>
        /// Applies the id to the graph only; the cached gripId is left unchanged.
        /// </summary>
        public void SetGripLayerId(int gripId)
        {
            if (HasAnimationGraph)
                AIAnimationGraph.SetGripId(gripId);
        }

        public void SetGripLayerWeight(float weight) => SetGripLayerWeight(weight, false);
        /// <summary>
        /// Non-instant changes fade over 0.1 seconds, matching the other blends here.
        /// </summary>
        public void SetGripLayerWeight(float weight, bool instant)
        {
            if (TryGetGripLayer(out var layer))
                layer.SetLayerWeight(weight, instant ? 0f : 0.1f);
        }
        public void SetGripLayerPosition(PropertyName animationId) => SetGripLayerPosition(animationId, false);

        public void SetGripLayerPosition(PropertyName animationId, bool instant)
        {
            if (TryGetGripLayer(out var layer))
                layer.SetLayerPosition(animationId, instant);
        }
        
        public void SetGripLayerPosition(float position) => SetGripLayerPosition(position, false);
        
        public void SetGripLayerPosition(float position, bool instant)
        {
            if (TryGetGripLayer(out var layer))
                layer.SetLayerPosition(position, instant);
        }

        /// <summary>
        /// Reset returns the grip layer to position 0.
        /// </summary>
        public void ResetGripLayerPosition() => SetGripLayerPosition(0f, false);
        public void ResetGripLayerPosition(bool instant) => SetGripLayerPosition(0f, instant);

        /// <summary>
        /// Interrupts the grip layer's current node action.
        /// </summary>
        public void InterruptGripLayerAction()
        {
            if (TryGetGripLayer(out var layer))
                layer.InterruptNodeAction();
        }
        
        public void SetGripBlendPosition(PropertyName animationId) => SetGripBlendPosition(animationId, false);
        public void SetGripBlendPosition(PropertyName animationId, bool instant)
        {
            if (TryGetGripLayer(out var layer))
                layer.SetNodeBlendPosition(animationId, instant);
        }
        
        public void SetGripBlendPosition(float position) => SetGripBlendPosition(position, false);
        public void SetGripBlendPosition(float position, float speed)
        {
            if (TryGetGripLayer(out var layer))
                layer.SetNodeBlendPosition(position, speed);
        }
        public void SetGripBlendPosition(float position, bool instant)
        {
            if (TryGetGripLayer(out var layer))
                layer.SetNodeBlendPosition(position, instant);
        }

        /// <summary>
        /// Reset returns the grip node blend to position 0.
        /// </summary>
        public void ResetGripBlendPosition() => SetGripBlendPosition(0f, false);
        public void ResetGripBlendPosition(float speed) => SetGripBlendPosition(0f, speed);
        public void ResetGripBlendPosition(bool instant) => SetGripBlendPosition(0f, instant);

        /// <summary>
        /// Starts a transition on the grip node toward the given animation id.
        /// </summary>
        public void StartGripBlendTransition(PropertyName animationId)
        {
            if (TryGetGripLayer(out var layer))
                layer.StartNodeBlendTransition(animationId);
        }
        public void StartGripBlendTransition(PropertyName animationId, float speed)
        {
            if (TryGetGripLayer(out var layer))
                layer.StartNodeBlendTransition(animationId, speed);
        }
        public void StartGripBlendTransition(float position, float speed)
        {
            if (TryGetGripLayer(out var layer))
                layer.StartNodeBlendTransition(position, speed);
        }
        
        /// <summary>
        /// Upper-body wrappers resolve this layer and do nothing when it is missing.
        /// </summary>
        public bool TryGetUpperbodyLayer(out AnimationBlendLayer layer)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                return graph.TryGetLayer(AIAnimationIDs.Layer_Upperbody, out layer);
            }

            layer = null;
            return false;
        }

        public void SetUpperbodyLayerBlendPosition(float position) => SetUpperbodyLayerBlendPosition(position, false);
        public void SetUpperbodyLayerBlendPosition(float position, bool instant)
        {
            if (TryGetUpperbodyLayer(out var layer))
                layer.SetNodeBlendPosition(position, instant);
        }

        /// <summary>
        /// Writes the stance straight to the animator, with no blending; SetGripStance blends
        /// through OnUpdate instead.
        /// </summary>
        public void SetAnimationGripStance(float value) => SetAnimationFloat(ANIM_GRIP_STANCE_ID, value);

        /// <summary>
        /// Sets the loop flag and the loop-entry flag together.
        /// </summary>
        public void SetAnimationCombatLoop(bool loop, bool entry)
        {
            SetAnimationBool(combatLoopAnimId, loop);
            SetAnimationBool(combatLoopEntryAnimId, entry);
        }

        public void SetAnimationAttackSpeed(float value) => SetAnimationFloat(attackSpeedAnimId, value);

        public void SetAnimationAttackType(int value) => SetAnimationInt(attackTypeAnimId, value);

        public void SetAnimationAttackState(int value) => SetAnimationInt(attackStateAnimId, value);
        
        public void SetAnimationFlinchState(int value) => SetAnimationInt(flinchIndexAnimId, value);
        
        public void SetAnimationFlinchSpeed(float value) => SetAnimationFloat(flinchSpeedAnimId, value);

        /// <summary>
        /// Enables or disables the enraged override clip table and moves the motion layer to the
        /// enrage node or back to position 0 at the given speed; nothing happens without a graph.
        /// </summary>
        public void SetAnimationEnraged(bool value, float speed)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                graph.SetOverrideClipTableId(AIAnimationIDs.EnragedOverrideTableId, value);
                if (value)
                {
                    SetMotionLayerPosition(AIAnimationIDs.Motion_Enrage, speed);
                }
                else
                {
                    ResetMotionLayerPosition(speed);
                }
            }
        }

        /// <summary>
        /// Same as the speed overload, but the move is either instant or blended.
        /// </summary>
        public void SetAnimationEnraged(bool value, bool instant)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                graph.SetOverrideClipTableId(AIAnimationIDs.EnragedOverrideTableId, value);
                if (value)
                {
                    SetMotionLayerPosition(AIAnimationIDs.Motion_Enrage, instant);
                }
                else
                {
                    ResetMotionLayerPosition(instant);
                }
            }
        }

        /// <summary>
        /// Toggles the crouched override clip table and blends the crouch element to 1 or 0;
        /// nothing happens without a graph.
        /// </summary>
        public void SetAnimationCrouched(bool value)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                graph.SetOverrideClipTableId(AIAnimationIDs.CrouchedOverrideTableId, value);
                SetMotionCrouchPosition(value ? 1f : 0f);
            }
        }

        public void SetAnimationSpeakMotion(bool value) => SetAnimationSpeakMotion(value, false);
        /// <summary>
        /// On: weight 1, and any queued upper-body actions are stopped first so speaking replaces
        /// them; off: weight 0. Duration is 0 when instant, else 0.1 s, and the blend tree's x
        /// position is set before the layer weight fades.
        /// </summary>
        public void SetAnimationSpeakMotion(bool value, bool instant)
        {
            if (TryGetAnimationGraph(out var graph))
            {
                if (graph.TryGetLayer(AIAnimationLayerFlags.Upperbody, out var layer))
                {
                    float weight = value ? 1f : 0f;
                    float duration = instant ? 0f : 0.1f;
                    if (value)
                        layer.StopNodeAction(AnimationNodeTypes.Queue, duration);
                    layer.SetNodeBlendPositionX(0, AnimationNodeTypes.BlendTree1D, weight, instant);
                    
                    layer.SetLayerWeight(weight, duration);
                }
            }
        }

        /// <summary>
        /// Enum values with no hash (Converse, Crouch, Custom, BlindStart, BlindEnd) resolve to 0
        /// and are ignored.
        /// </summary>
        public void PlayAnimation(AIModel.Animations animation)
        {
            int id = GetAnimationID(animation);
            if (id != 0)
                base.PlayAnimation(id);
        }

        /// <summary>
        /// Resets only the search, scan and attack triggers, without calling the base
        /// implementation.
        /// </summary>
        public override void CancelAnimation()
        {
            for (int i = 0; i < AnimationIds.Length; i++)
                animator.ResetTrigger(AnimationIds[i]);
        }

        public void StopAnimation(AIModel.Animations animation)
        {
            // Unmapped enum values resolve to 0 and are ignored.
            int id = GetAnimationID(animation);
            if (id != 0)
                base.StopAnimation(id);
        }

        /// <summary>
        /// Backstab and Headshot can resolve to the Flinch hash after OnInitialize; values without
        /// an arm return 0, which callers treat as no animation.
        /// </summary>
        public int GetAnimationID(AIModel.Animations animation)
        {
            return animation switch
            {
                Animations.Wake => wakeAnimId,
                Animations.Idle => idleAnimId,
                Animations.IdleBark => idleBarkAnimId,
                Animations.Flinch => flinchAnimId,
                Animations.Search => searchAnimId,
                Animations.Alert => alertAnimId,
                Animations.Scan => scanAnimId,
                Animations.Sweep => sweepAnimId,
                Animations.Attack => attackAnimId,
                Animations.AttackExit => attackExitAnimId,
                Animations.Sleep => sleepAnimId,
                Animations.FallAsleep => fallAsleepAnimId,
                Animations.Cough => coughAnimId,
                Animations.LureEnter => lureEnterAnimId,
                Animations.LureAct => lureActAnimId,
                Animations.Eat => eatAnimId,
                Animations.CombatEnter => combatEnterAnimId,
                Animations.Enrage => enrageAnimId,
                Animations.Jump => jumpAnimId,
                Animations.Fall => fallAnimId,
                Animations.Takeoff => takeoffAnimId,
                Animations.Land => landAnimId,
                Animations.Choke => ANIM_STATE_CHOKE_ID,
                Animations.BlindLoop => ANIM_STATE_BLIND_ID,
                Animations.Backstab => backstabAnimId,
                Animations.Headshot => headshotAnimId,
                Animations.Speak => speakAnimId,
                Animations.MoveAction => ANIM_MOVEACTION_ID,
                _ => 0
            };
        }

        /// <summary>
        /// Blends from the animator's current value, so a half-finished blend continues smoothly.
        /// Example: at 0.4 with inSearch false, the target becomes 0 and the parameter reaches 0
        /// after 0.1 s; a call matching the current value starts no timer and leaves the model
        /// asleep.
        /// </summary>
        public void SetAnimationSearch(bool inSearch)
        {
            if (HasAnimatorProperty(searchAnimId))
            {
                lastSearchAnimValue = animator.GetFloat(searchAnimId);
                if (inSearch)
                {
                    searchAnimTarget = 1f;
                }
                else
                {
                    searchAnimTarget = 0f;
                }
            
                if (searchAnimTarget != lastSearchAnimValue)
                {
                    searchAnimTimer = 0.1f;
                    Wake();                    
                }
            }
        }

        /// <summary>
        /// Sets the load-entry flag only when the controller has that parameter.
        /// </summary>
        public void SetAnimationLoadMode(bool isLoad)
        {
            if (HasAnimatorProperty(fromLoadAnimId))
                animator.SetBool(fromLoadAnimId, isLoad);
        }

        public void SetGripStance(int gripStance) => SetGripStance(gripStance,  false);

        /// <summary>
        /// Instant writes the stance to the animator and cancels any running blend; otherwise the
        /// blend starts from the current, possibly mid-blend, stance and runs for 0.1 s, with Wake
        /// so OnUpdate advances it.
        /// </summary>
        public void SetGripStance(int gripStance, bool instant)
        {
            if (instant)
            {
                gripStanceCurrent = gripStance * 1f;
                gripStanceTimer = 0f;
                
                SetAnimationGripStance(gripStanceCurrent);
            }
            else
            {
                gripStanceLast = gripStanceCurrent;
                gripStanceTarget = gripStance * 1f;
                gripStanceTimer = 0.1f;
                
                Wake();
            }
        }

        /// <summary>
        /// Copies grip id, grip blend, grip stance, crouch state and blend shapes onto another
        /// AIModel; the grip blend is read from the animator parameter but applied as grip layer
        /// position. Any other model type is ignored.
        /// </summary>
        public override void TransferAnimationData(EntityModel model)
        {
            if (model is AIModel aiModel)
            {
                aiModel.SetGripLayerId(GetGripLayerId());
                aiModel.SetGripLayerPosition(GetAnimationGripBlend());
                aiModel.SetAnimationGripStance(GetAnimationGripStance());
                
                bool isCrouched = GetMotionCrouchPosition() > 0f;
                aiModel.SetAnimationCrouched(isCrouched);

                // Blend shapes are copied only when both models have them, with time 0 so they
                // apply at once.
                if (BlendShapeCount > 0 && aiModel.BlendShapeCount > 0)
                {
                    aiModel.SetBlendShapeData(BlendShapeData, 0f);
                }
            }
        }

        /// <summary>
        /// Fades to the given alpha over the duration, when a fade component is assigned.
        /// </summary>
        public void StartFade(float alpha, float duration)
        {
            if (fadeOverTime)
            {
                fadeOverTime.StartFade(alpha, duration);
            }
        }

        public void ApplyVisionConeSettings()
        {
            if (visionCone)
            {
                // Re-applies the cone's own settings when a cone is assigned.
                visionCone.ApplySettings();
            }
        }

        public void SetShadowProjector(bool value)
        {
            if (shadowProjector)
            {
                shadowProjector.gameObject.SetActive(value);
            }
        }
        
        #endregion
        
        
        //==============//
        // * Classes *//
        //==============/
        
        #region Config Subclasses
        
        [Serializable]
        public class JointSettings
        {
            /// <summary>
            /// Eye transform; the other fields hold head, torso, and arrays for hands and feet.
            /// </summary>
            public Transform eyes = default;
    
            public Transform head = default;
            public Transform torso = default;

            public Transform[] hands = default;
            public Transform[] feet = default;
        }

        [Serializable]
        public class VFXSettings
        {
            /// <summary>
            /// Groups the fade component, vision cones and shadow projector in one serializable
            /// block.
            /// </summary>
            public FadeOverTime fadeOverTime = default;

            public VisionCones visionCones = default;

            public Projector shadowProjector;
        }

        [Serializable]
        public class VisionCones
        {
            /// <summary>
            /// Cone effect these colors belong to, with separate color sets for the emitter and the
            /// cone.
            /// </summary>
            public VisionConeFX cone;

            [Serializable]
            public class AlertColors
            {
                /// <summary>
                /// Defaults: black for no color, white for default, then green, yellow and red for
                /// low, moderate and high alert.
                /// </summary>
                public Color noColor = Color.black;
                public Color defaultColor = Color.white;
                public Color lowAlertColor = Color.green;
                public Color moderateAlertColor = Color.yellow;
                public Color highAlertColor = Color.red;
            }

            public AlertColors emitterColors;
            public AlertColors coneColors;
        }
        
        #endregion
        
        /// <summary>
        /// Unity serializes enum fields as their implicit integer values, so reordering or
        /// inserting members changes which animation stored data refers to; Converse, Crouch,
        /// Custom, BlindStart and BlindEnd map to no hash in GetAnimationID.
        /// </summary>
        public enum Animations
        {
            Wake,
            Idle,
            IdleBark,
            Flinch,
            Search,
            Alert,
            Scan,
            Sweep,
            Sleep,
            FallAsleep,
            Attack,
            AttackExit,
            Converse,
            Cough,
            LureEnter,
            LureAct,
            Eat,
            CombatEnter,
            Enrage,
            Crouch,
            Jump,
            Fall,
            Land,
            Custom,
            Choke,
            BlindStart,
            BlindLoop,
            BlindEnd,
            MoveAction,
            Backstab,
            Headshot,
            Speak,
            Takeoff
        }
    }
}
