/*
 * Wraps a Unity Animator and an optional AnimationPlayableGraph for an entity model, and sends
 * play, stop and parameter calls to whichever of the two is present. OnInitialize finds the
 * Animator and records its controller's parameter name hashes in a static table shared by all
 * instances. Hash-based parameter calls check that table, keyed by the controller captured before
 * any override, and skip unknown ids. The graph is built lazily through
 * TryGetOrCreateAnimationGraph, and most graph calls do nothing until it exists. OnUpdate advances
 * blend timers and, in Half or Quarter mode, steps the disabled Animator by hand, while
 * ShouldSleep keeps the model awake only while either has work.
 */
using Elnevel.Animation;
using System;
using System.Collections.Generic;
using UnityEngine;
using static UnityEngine.Animator;
using static UnityEngine.EventSystems.EventTrigger;

namespace Elnevel.Entity
{
    public class EntityAnimatedModel : EntityModel
    {
        /// <summary>
        /// Control animation update here instead of the Animator, since we do not normally
        /// want an active Animator, as it adds overhead to the behavior.
        /// </summary>
        private AnimatorUpdateEfficiency animatorEfficiency = AnimatorUpdateEfficiency.Always;

        /// <summary>
        /// If left unassigned in the inspector, OnInitialize fills this from rendererGroup when
        /// that group can supply one.
        /// </summary>
        [SerializeField]
        protected SkinnedMeshRenderer skinnedMeshRenderer;

        /// <summary>
        /// If this is unassigned, OnInitialize uses the Animator on the same GameObject, and
        /// HasAnimator records whether either source gave one.
        /// </summary>
        [SerializeField]
        protected Animator animator;

        /// <summary>
        /// Default cross-fade time in seconds, used by AddBlendTimer without a time and by a
        /// non-instant StopAnimation(nodeTypes, instant).
        /// </summary>
        protected const float blendTransitionTime = 0.1f;

        /// <summary>
        /// Reused for every entry in PlayAnimationProperty and returned by GetAnimationParams,
        /// which clears it first by default.
        /// </summary>
        protected AnimationPlayParameters animationPlayableParams;

        /// <summary>
        /// Parameter name hashes per controller, shared by every instance and filled once per
        /// controller in OnInitialize; HasCachedParameter reads it through baseRuntimeController.
        /// </summary>
        private static readonly Dictionary<RuntimeAnimatorController, HashSet<int>> cachedAnimatorHashes = new Dictionary<RuntimeAnimatorController, HashSet<int>>();
        /// <summary>
        /// Marks controllers whose hashes are already stored, so a second model using the same
        /// controller skips the parameter scan.
        /// </summary>
        private static readonly Dictionary<RuntimeAnimatorController, bool> cachedRuntimeAnimators = new Dictionary<RuntimeAnimatorController, bool>();

        private float animatorTimer;
        /// <summary>
        /// Time of the last manual Animator step in Half or Quarter mode, on the
        /// GameManager.CurrentTime clock; reset whenever one of those modes is chosen.
        /// </summary>
        private float lastAnimatorUpdateTime;

        /// <summary>
        /// Per-instance ids registered through AddAnimatorProperty, kept apart from the static
        /// controller cache; in this class it gates only the blend timer methods.
        /// </summary>
        private HashSet<int> animatorProperties;

        /// <summary>
        /// Timers with a transition in progress; UpdateBlendTimers drops finished ones, and
        /// ShouldSleep stays false while any remain.
        /// </summary>
        private List<AnimatorBlendTimer> activeBlendTimers;
        /// <summary>
        /// Every registered timer by parameter id, at most one per id; allocated lazily together
        /// with activeBlendTimers.
        /// </summary>
        private Dictionary<int, AnimatorBlendTimer> blendTimers;

        /// <summary>
        /// Controller captured at initialization or just before the first override, and the key for
        /// parameter lookups, so those lookups keep working after the Animator's controller is
        /// swapped.
        /// </summary>
        private RuntimeAnimatorController baseRuntimeController;
        private AnimatorOverrideController animatorOverride;

        protected AnimationPlayableGraph animationGraph;

        /// <summary>
        /// Hash of the Stop trigger, used by StopAnimation, CancelAnimation and UnflagStopAnimation
        /// only when the controller has that parameter.
        /// </summary>
        private static int stopAnimId = StringToHash("Stop");

        public Animator Animator => animator;
        public AnimatorOverrideController AnimatorOverride => animatorOverride;
        public SkinnedMeshRenderer SkinnedMeshRenderer => skinnedMeshRenderer;

        protected bool HasAnimator { get; private set; }
        protected bool HasAnimationGraph { get; set; }
        public bool HasAnimatorOverride { get; private set; } 

        private bool HasAnimationClipInfo { get; set; }
        /// <summary>
        /// Set by the first AddAnimatorProperty call; animatorProperties stays null until then.
        /// </summary>
        private bool HasAnimationProperties { get; set; }
        /// <summary>
        /// Set by TryCacheBlendTimers; activeBlendTimers and blendTimers are null until it is true.
        /// </summary>
        private bool HasBlendTimers { get; set; }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // An Animator assigned in the inspector takes precedence; otherwise the one on this
            // GameObject, if any, is used.
            if(animator == null)
            {
                animator = GetComponent<Animator>();
            }

            if(animator)
            {
                HasAnimator = true;

                if (animator.runtimeAnimatorController)
                {
                    RuntimeAnimatorController runtimeController = animator.runtimeAnimatorController;

                    // Only the first model per controller reads the parameters by index; later
                    // models with the same controller reuse the stored set.
                    if (!cachedRuntimeAnimators.ContainsKey(runtimeController))
                    {
                        cachedRuntimeAnimators[runtimeController] = true;

                        HashSet<int> animatorHashes = cachedAnimatorHashes[runtimeController] = new HashSet<int>();
                        int count = animator.parameterCount;

                        for (int i = 0; i < count; ++i)
                        {
                            animatorHashes.Add(animator.GetParameter(i).nameHash);
                        }
                    }

                    // Until SetAnimatorOverride runs, this is the key HasCachedParameter uses; a
                    // model whose Animator had no controller here answers false to every parameter
                    // check.
                    baseRuntimeController = animator.runtimeAnimatorController;
                }
            }

            // Only fills a renderer left unassigned; it can stay null when rendererGroup has none.
            if(skinnedMeshRenderer == null && rendererGroup)
            {
                rendererGroup.TryGetSkinnedMeshRenderer(out skinnedMeshRenderer);
            }
        }

        /// <summary>
        /// Only Half and Quarter need per-update work. Always leaves the Animator enabled to run
        /// itself, and None stops it.
        /// </summary>
        protected virtual bool ShouldUpdateAnimator()
        {
            return animatorEfficiency != AnimatorUpdateEfficiency.None && animatorEfficiency != AnimatorUpdateEfficiency.Always;
        }

        protected override void OnUpdate(float deltaTime)
        {
            // Blend timers advance on every update, whatever the efficiency mode.
            UpdateBlendTimers(deltaTime);

            // Only Half and Quarter disable the Animator, so only they are stepped here; a
            // subclass may keep ShouldUpdateAnimator true for an Animator that runs itself.
            if (animatorEfficiency == AnimatorUpdateEfficiency.Half || animatorEfficiency == AnimatorUpdateEfficiency.Quarter)
            {
                // Elapsed time comes from the game clock rather than summed deltaTime. For
                // example, in Quarter mode with the last step at 10.0 and the clock at 14.2,
                // elapsed is 4.2, which meets the 4.0 delay, so the Animator advances 4.2 seconds
                // in one call and the mark moves to 14.2.
                float elapsed = GameManager.CurrentTime - lastAnimatorUpdateTime;

                if (elapsed >= GetAnimatorDelayTime(animatorEfficiency))
                {
                    animator.Update(elapsed);
                    lastAnimatorUpdateTime = GameManager.CurrentTime;
                }
            }
        }

        /// <summary>
        /// The model sleeps only when neither a hand-stepped Animator nor an active blend timer
        /// needs OnUpdate; in Always mode the Animator runs itself, so that mode does not keep the
        /// model awake.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if(ShouldUpdateAnimator())
            {
                return false;
            }

            if (ShouldUpdateBlendTimers())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Succeeds only when a graph exists and is of type T; an existing graph of another type
        /// gives false and default.
        /// </summary>
        public bool TryGetAnimationGraph<T>(out T graph) where T : AnimationPlayableGraph
        {
            if(TryGetAnimationGraph(out AnimationPlayableGraph outGraph) && outGraph is T)
            {
                graph = (T)outGraph;
                return true;
            }

            graph = default(T);
            return false;
        }

        /// <summary>
        /// Never creates a graph; graph may be null when the result is false.
        /// </summary>
        public bool TryGetAnimationGraph(out AnimationPlayableGraph graph)
        {
            graph = animationGraph;
            return HasAnimationGraph;
        }

        /// <summary>
        /// Like the public generic lookup but may create the graph first; a created graph of the
        /// wrong type still stays stored and the call returns false.
        /// </summary>
        private bool TryGetOrCreateAnimationGraph<T>(out T graph) where T : AnimationPlayableGraph
        {
            if (TryGetOrCreateAnimationGraph(out AnimationPlayableGraph outGraph) && outGraph is T)
            {
                graph = (T)outGraph;
                return true;
            }

            graph = default(T);
            return false;
        }

        /// <summary>
        /// Creates the graph only when an Animator exists. The result comes from HasAnimationGraph,
        /// so an override of CreateAnimationGraph must set that flag, or this returns false even
        /// after a graph is built.
        /// </summary>
        public bool TryGetOrCreateAnimationGraph(out AnimationPlayableGraph graph)
        {
            if(HasAnimationGraph)
            {
                graph = animationGraph;
            }
            else if(HasAnimator)
            {
                graph = CreateAnimationGraph();
            }
            else
            {
                graph = null;
                return false;
            }

            return HasAnimationGraph;
        }

        /// <summary>
        /// With an Animator, each call builds a new graph and replaces the stored one; without an
        /// Animator it returns whatever is already stored.
        /// </summary>
        protected virtual AnimationPlayableGraph CreateAnimationGraph()
        {
            if(HasAnimator)
            {
                animationGraph = new AnimationPlayableGraph(oi.gameObject, animator);
                HasAnimationGraph = true;
            }

            return animationGraph;
        }

        /// <summary>
        /// Check if the animationId exists as a parameter on the Animator.
        /// </summary>
        /// <param name="animationId"></param>
        /// <returns></returns>
        protected bool HasAnimatorProperty(int animationId)
        {
            // False until AddAnimatorProperty has registered at least one id, because the set does
            // not exist before that.
            return HasAnimationProperties && animatorProperties.Contains(animationId);
        }

        /// <summary>
        /// Add an animator parameter to check if it exists (GetParameters() allocates GC memory).
        /// </summary>
        /// <param name="animationId"></param>
        protected void AddAnimatorProperty(int animationId)
        {
            // The set is created on first use, so models that never register ids allocate nothing;
            // a duplicate id is simply ignored.
            if (!HasAnimationProperties)
            {
                animatorProperties = new HashSet<int>();
                HasAnimationProperties = true;
            }

            animatorProperties.Add(animationId);
        }

        /// <summary>
        /// Tells the model to use an Animator override controller from now on.
        /// </summary>
        /// <param name="animatorOverride"></param>
        public void SetAnimatorOverride(AnimatorOverrideController animatorOverride)
        {
            if(HasAnimator)
            {
                // Assigning the current controller again does nothing and leaves the base and
                // override state unchanged.
                if (animator.runtimeAnimatorController == animatorOverride)
                {
                    return;
                }

                // The controller active just before the first swap becomes the base. If an override
                // was already set, the base is kept, so the parameter cache stays keyed by it.
                if (!HasAnimatorOverride)
                {
                    baseRuntimeController = animator.runtimeAnimatorController;
                }

                this.animatorOverride = animatorOverride;
                animator.runtimeAnimatorController = animatorOverride;
                // Passing null clears the flag and leaves the Animator with no controller, so the
                // next call captures the then-current controller as the new base.
                HasAnimatorOverride = animatorOverride != null;
            }   
        }

        public void SetAnimatorKeepStateOnDisable(bool value)
        {
            if(HasAnimator)
            {
                animator.keepAnimatorStateOnDisable = value;
            }
        }

        public void SetAnimatorEfficiency(AnimatorUpdateEfficiency efficiency)
        {
            // The mode is stored first, so OnUpdate and ShouldUpdateAnimator see it from the next
            // update onward.
            animatorEfficiency = efficiency;

            if(animatorEfficiency != AnimatorUpdateEfficiency.None)
            {
                switch(animatorEfficiency)
                {
                    case AnimatorUpdateEfficiency.Always:
                        // Unity updates the enabled Animator itself each frame.
                        animator.enabled = true;
                        Wake();
                        break;
                    case AnimatorUpdateEfficiency.Half:
                    case AnimatorUpdateEfficiency.Quarter:
                        // Restarting the mark makes the first manual step wait a full delay
                        // instead of catching up on time since an older step.
                        lastAnimatorUpdateTime = GameManager.CurrentTime;
                        // Disabled so Unity stops updating it; OnUpdate then advances it with
                        // animator.Update.
                        animator.enabled = false;
                        break;
                }
            }
            else
            {
                animator.enabled = false;
            }
        }

        /// <summary>
        /// Minimum elapsed time between manual steps: 4.0 for Quarter, and 1.0 for Half and any
        /// other mode.
        /// </summary>
        private float GetAnimatorDelayTime(AnimatorUpdateEfficiency efficiency)
        {
            switch(efficiency)
            {
                case AnimatorUpdateEfficiency.Half:
                    return 1.0f;
                case AnimatorUpdateEfficiency.Quarter:
                    return 4.0f;
                default:
                    return 1.0f;
            }
        }

        /// <summary>
        /// Returns the current animation playtime length for the given animation.
        /// </summary>
        /// <param name="animationId"></param>
        /// <returns></returns>
        public float GetAnimationClipDuration(int animationId)
        {
            // Returns 0 when no graph exists or the graph has no clip for the id; no graph is
            // created here.
            if(TryGetAnimationGraph(out var animationGraph))
            {
                if(animationGraph.TryGetAnimationClip(animationId, out AnimationClip clip))
                {
                    return clip.length;
                }
            }
            
            return 0.0f;
        }

        /// <summary>
        /// Retrieve the current clip info of the main animator.
        /// </summary>
        /// <param name="clips"></param>
        public void GetCurrentAnimatorClipInfo(List<AnimatorClipInfo> clips)
        {
            if(animator)
            {
                // Reads layer 0 only; the list is left untouched when there is no Animator.
                animator.GetCurrentAnimatorClipInfo(0, clips);
            }
        }

        /// <summary>
        /// Retrieve the next clip info of the main animator.
        /// </summary>
        /// <param name="clips"></param>
        public void GetNextAnimatorClipInfo(List<AnimatorClipInfo> clips)
        {
            if (animator)
            {
                // Same layer and missing-Animator rule as the current clip query.
                animator.GetNextAnimatorClipInfo(0, clips);
            }
        }

        /// <summary>
        /// Retrieve the animation clip
        /// </summary>
        /// <param name="animationId"></param>
        /// <param name="clip"></param>
        /// <returns></returns>
        public virtual bool TryGetAnimationClip(int animationId, out AnimationClip clip)
        {
            // Needs a graph that already exists; this method never creates one.
            if(HasAnimationGraph)
            {
                return animationGraph.TryGetAnimationClip(animationId, out clip);
            }

            clip = null;
            return false;
        }

        private bool TryCacheBlendTimers()
        {
            // Allocates both collections together on first use and then reports true, so callers
            // cannot get false from this method.
            if (!HasBlendTimers)
            {
                activeBlendTimers = new List<AnimatorBlendTimer>();
                blendTimers = new Dictionary<int, AnimatorBlendTimer>();
                HasBlendTimers = true;
            }

            return HasBlendTimers;
        }

        protected void UpdateBlendTimers(float deltaTime)
        {
            if(HasBlendTimers)
            {
                if(activeBlendTimers.Count > 0)
                {
                    // Walks backward so removing an entry does not shift the indexes still to be
                    // visited.
                    for (int i = activeBlendTimers.Count - 1; i >= 0; --i)
                    {
                        if (activeBlendTimers[i].InTransition)
                        {
                            activeBlendTimers[i].Update(deltaTime);
                        }
                        else
                        {
                            // A timer that finishes during its own Update stays listed until the
                            // next pass removes it, so ShouldSleep keeps the model awake for one
                            // extra update.
                            activeBlendTimers.Remove(activeBlendTimers[i]);
                        }
                    }
                }
            }
        }

        protected bool ShouldUpdateBlendTimers()
        {
            return HasBlendTimers && activeBlendTimers.Count > 0;
        }

        /// <summary>
        /// Add a animator blend timer with default transition time. The name must be a parameter on the Animator.
        /// Cache blend timers during initialization to avoid GC cost.
        /// </summary>
        /// <param name="animationId"></param>
        public void AddBlendTimer(int animationId)
        {
            // Uses the 0.1 second default transition.
            AddBlendTimer(animationId, blendTransitionTime);
        }

        /// <summary>
        /// Add a animator blend timer with given transition time. The name must be a parameter on the Animator.
        /// Cache blend timers during initialization to avoid GC cost.
        /// </summary>
        /// <param name="animationId"></param>
        /// <param name="transitionTime"></param>
        public void AddBlendTimer(int animationId, float transitionTime)
        {
            // Does nothing unless the id was registered with AddAnimatorProperty; the
            // controller-wide parameter cache is not checked here.
            if(HasAnimatorProperty(animationId))
            {
                if(TryCacheBlendTimers())
                {
                    // The first timer for an id stays; a later call with a different
                    // transitionTime does not replace it.
                    if(!blendTimers.ContainsKey(animationId))
                    {
                        AnimatorBlendTimer blendTimer = new AnimatorBlendTimer(animator, animationId, transitionTime);
                        blendTimers.Add(animationId, blendTimer);
                    }
                }
            }
        }

        public void StartBlendTimer(int animationId, float targetValue)
        {
            // Initializes first, so this works on a model that has not yet initialized.
            TryInitialize();

            if(HasBlendTimers)
            {
                if(HasAnimatorProperty(animationId))
                {
                    if(blendTimers.TryGetValue(animationId, out AnimatorBlendTimer timer))
                    {
                        // Restarting a running timer retargets it without listing it twice.
                        if(!activeBlendTimers.Contains(timer))
                        {
                            activeBlendTimers.Add(timer);
                        }

                        timer.StartTransition(targetValue);
                        // Waking makes OnUpdate run so the timer advances even if the model was
                        // asleep.
                        Wake();
                    }
                }
            }
        }

        public void SetBlendTimerValue(int animationId, float targetValue)
        {
            TryInitialize();

            if(HasBlendTimers)
            {
                if(HasAnimatorProperty(animationId))
                {
                    if(blendTimers.TryGetValue(animationId, out AnimatorBlendTimer timer))
                    {
                        // The timer is neither added to the active list nor woken here.
                        timer.SetValue(targetValue);
                    }
                }
            }
        }

        public void SetBlendTimerDuration(int animationId, float time)
        {
            TryInitialize();

            if(HasBlendTimers)
            {
                if(HasAnimatorProperty(animationId))
                {
                    if(blendTimers.TryGetValue(animationId, out AnimatorBlendTimer timer))
                    {
                        // Writes the timer's time field directly; the timer is not started or
                        // woken.
                        timer.time = time;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the member animation parameters stored for future calls.
        /// </summary>
        /// <returns></returns>
        public AnimationPlayParameters GetAnimationParams()
        {
            return GetAnimationParams(true);
        }

        /// <summary>
        /// Retrieves the member animation parameters stored for future calls.
        /// </summary>
        /// <param name="clearData"></param>
        /// <returns></returns>
        public AnimationPlayParameters GetAnimationParams(bool clearData)
        {
            // With the default true, values left from an earlier use are cleared before the caller
            // fills them.
            if(clearData)
            {
                animationPlayableParams.Clear();
            }

            return animationPlayableParams;
        }

        public bool HasAnimation(int animationId)
        {
            // Requires an existing graph; the clip that is found is discarded.
            return HasAnimationGraph && animationGraph.TryGetAnimationClip(animationId, out var clip);
        }

        public void PlayAnimation(string animName)
        {
            // With a graph, the name goes to the graph. Otherwise it is set by name as an Animator
            // trigger, without the parameter-cache check that the hash overloads apply.
            if(HasAnimationGraph)
            {
                animationGraph.PlayAnimation(animName);
            }
            else if(animator)
            {
                animator.SetTrigger(animName);
            }
        }

        /// <summary>
        /// This overload and the ones taking play parameters do nothing until a graph exists, and
        /// have no Animator fallback.
        /// </summary>
        public void PlayAnimation(string animationId, AnimationWrapFlags wrapMode)
        {
            if(HasAnimationGraph)
            {
                animationGraph.PlayAnimation(animationId, wrapMode);
            }
        }

        public void PlayAnimation(string animationId, AnimationWrapFlags wrapMode, AnimationBlendFlags blendFlags)
        {
            if (HasAnimationGraph)
            {
                animationGraph.PlayAnimation(animationId, wrapMode, blendFlags);
            }
        }

        public void PlayAnimation(AnimationPlayParameters animParams)
        {
            if (HasAnimationGraph)
            {
                animationGraph.PlayAnimation(animParams);
            }
        }

        public void PlayAnimation(AnimationPlayParameters animParams, Action OnComplete)
        {
            if (HasAnimationGraph)
            {
                animationGraph.PlayAnimation(animParams, OnComplete);
            }
        }

        public void PlayAnimation(AnimationPlayParameters[] animParams)
        {
            if(HasAnimationGraph)
            {
                // Entries are sent to the same graph one after another in array order.
                int count = animParams.Length;

                for(int i = 0; i < count; ++i)
                {
                    animationGraph.PlayAnimation(animParams[i]);
                }
            }
        }

        public void PlayAnimation(AnimationClip clip, AnimationPlayParameters animParams)
        {
            // Passes no completion callback.
            PlayAnimation(clip, animParams, null);
        }

        public void PlayAnimation(AnimationClip clip, AnimationPlayParameters animParams, Action OnComplete)
        {
            if (TryGetAnimationGraph(out var animationGraph))
            {
                animationGraph.PlayAnimation(clip, animParams, OnComplete);
            }
        }

        /// <summary>
        /// Uses a speed multiplier of 1 and no callback.
        /// </summary>
        public void PlayAnimationProperty(AnimationPlayProperty[] properties)
        {
            PlayAnimationProperty(properties, 1.0f, null);
        }

        public void PlayAnimationProperty(AnimationPlayProperty[] properties, float speedMultiplier)
        {
            PlayAnimationProperty(properties, speedMultiplier, null);
        }

        public void PlayAnimationProperty(AnimationPlayProperty[] properties, Action OnComplete)
        {
            PlayAnimationProperty(properties, 1.0f, OnComplete);
        }

        public void PlayAnimationProperty(AnimationPlayProperty[] properties, float speedMultiplier, Action OnComplete)
        { 
            // Without a graph nothing plays, and animationPlayableParams keeps its earlier values.
            if(!HasAnimationGraph)
            {
                return;
            }

            int count = properties.Length;

            for (int i = 0; i < count; ++i)
            {
                AnimationPlayProperty property = properties[i];

                // Every entry reuses the same parameter member, so each property overwrites the
                // values the previous one set.
                animationPlayableParams.SetParameters(property);
                // Speed is scaled after the property's values are applied; for example, if they
                // leave speed at 1.5, a multiplier of 2 plays at 3.0.
                animationPlayableParams.speed *= speedMultiplier;

                // Animation entries receive OnComplete, Layer entries go to PlayLayerAction
                // without it, and any other mode is skipped.
                switch(property.ActionType)
                {
                    case AnimationPlayPropertyMode.Animation:
                        animationGraph.PlayAnimation(animationPlayableParams, OnComplete);
                        break;
                    case AnimationPlayPropertyMode.Layer:
                        animationGraph.PlayLayerAction(animationPlayableParams);
                        break;
                }
            }
        }

        public void PlayAnimation(AnimatorPlayParameters[] animParams)
        {
            // A null or empty array does nothing.
            int count = animParams != null ? animParams.Length : 0;
            
            if(count > 0)
            {
                for (int i = 0; i < count; ++i)
                {
                    PlayAnimation(animParams[i]);
                }
            }
        }

        public void PlayAnimation(AnimatorPlayParameters animParams)
        {
            // Every type, Play included, goes through the parameter-name cache, so an unknown hash
            // is skipped instead of reaching the Animator.
            if (!HasCachedParameter(animParams.AnimationId))
            {
                return;
            }

            switch (animParams.AnimationVarType)
            {
                case AnimatorParameterType.Bool:
                    animator.SetBool(animParams.AnimationId, animParams.BoolValue);
                    break;
                case AnimatorParameterType.Float:
                    animator.SetFloat(animParams.AnimationId, animParams.FloatValue);
                    break;
                case AnimatorParameterType.Int:
                    animator.SetInteger(animParams.AnimationId, animParams.IntValue);
                    break;
                case AnimatorParameterType.Trigger:
                    animator.SetTrigger(animParams.AnimationId);
                    break;
                case AnimatorParameterType.Play:
                    // Play uses the id as a state hash on the given layer, so it runs only when
                    // that hash also matches a cached parameter name.
                    animator.Play(animParams.AnimationId, animParams.AnimationLayer);
                    break;
            }
        }

        /// <summary>
        /// Treats the id as a trigger; unknown ids are ignored.
        /// </summary>
        public void PlayAnimation(int animId)
        {
            if (HasCachedParameter(animId))
            {
                animator.SetTrigger(animId);
            }
        }

        public void PlayAnimationFixedTime(int animId)
        {
            // PlayInFixedTime takes the id as a state hash, but the guard is the parameter cache,
            // so the same hash must also name a parameter.
            if (HasCachedParameter(animId))
            {
                animator.PlayInFixedTime(animId);
            }
        }

        /// <summary>
        /// Unknown parameters read as 0, and the float getter behaves the same way.
        /// </summary>
        public int GetAnimationInt(int animHash)
        {
            if (HasCachedParameter(animHash))
            {
                return animator.GetInteger(animHash);
            }

            return 0;
        }

        public float GetAnimationFloat(int animHash)
        {
            if (HasCachedParameter(animHash))
            {
                return animator.GetFloat(animHash);
            }

            return 0.0f;
        }

        public void SetAnimationBool(int animHash, bool value)
        {
            if (HasCachedParameter(animHash))
            {
                animator.SetBool(animHash, value);
            }
        }

        public void SetAnimationInt(int animHash, int value)
        {
            if (HasCachedParameter(animHash))
            {
                animator.SetInteger(animHash, value);
            }
        }

        public void SetAnimationFloat(int animHash, float value)
        {
            if (HasCachedParameter(animHash))
            {
                animator.SetFloat(animHash, value);
            }
        }

        public void InterruptAnimation()
        {
            if(HasAnimationGraph)
            {
                animationGraph.InterruptLayerAction();
            }
        }

        public void InterruptAnimation(AnimationNodeTypes nodeType)
        {
            if(HasAnimationGraph)
            {
                animationGraph.InterruptLayerAction(nodeType);
            }
        }

        public void StopAnimation()
        {
            // The Stop trigger and the graph stop are independent; either, both or neither may
            // apply.
            if (HasCachedParameter(stopAnimId))
            {               
                animator.SetTrigger(stopAnimId);
            }

            if(HasAnimationGraph)
            {
                animationGraph.Stop();
            }
        }

        public void StopAnimation(AnimationNodeTypes nodeTypes, bool instant)
        {
            if(TryGetAnimationGraph(out var animationGraph))
            {
                // An instant stop fades over 0 seconds; otherwise the 0.1 second default is used.
                animationGraph.StopLayerAction(nodeTypes, instant ? 0f : blendTransitionTime);
            }
        }

        public void StopAnimation(int animHash)
        {
            if (HasCachedParameter(animHash))
            {
                // Clears a pending trigger so it does not fire on the next Animator update.
                animator.ResetTrigger(animHash);
            }
        }

        public void StopAnimation(string animName)
        {
            // The name is hashed only for the cache check; the reset itself is done by name.
            if (HasCachedParameter(animName))
            {
                animator.ResetTrigger(animName);
            }
        }

        /// <summary>
        /// Undoes a Stop trigger set by StopAnimation that has not yet been consumed; it is
        /// virtual, so subclasses can add to it.
        /// </summary>
        public virtual void CancelAnimation()
        {
            if (HasCachedParameter(stopAnimId))
            {
                animator.ResetTrigger(stopAnimId);
            }
        }

        /// <summary>
        /// Same effect as the base CancelAnimation, but not overridable.
        /// </summary>
        public void UnflagStopAnimation()
        {
            if (HasCachedParameter(stopAnimId))
            {
                animator.ResetTrigger(stopAnimId);
            }
        }

        private bool HasCachedParameter(string animName)
        {
            int hash = StringToHash(animName);

            return HasCachedParameter(hash);
        }

        private bool HasCachedParameter(int animHash)
        {
            // With no Animator or no base controller, every parameter check fails, so every call
            // guarded by it does nothing.
            if (!animator || !baseRuntimeController)
            {
                return false;
            }

            // The lookup uses the base controller, not the Animator's current one, so an override
            // is checked against the base's parameters; a base never scanned in OnInitialize has
            // no entry and gives false.
            if (cachedAnimatorHashes.TryGetValue(baseRuntimeController, out HashSet<int> hashes))
            {
                return hashes.Contains(animHash);
            }

            return false;
        }

        /// <summary>
        /// Adds a clip ID to the animation graph, so that it will accept runtime clip overrides.
        /// </summary>
        /// <param name="animationId"></param>
        public void AddOverrideAnimationId(PropertyName animationId)
        {
            // Needs an existing graph; otherwise the id is dropped without notice.
            if (TryGetAnimationGraph(out var animGraph))
            {
                animGraph.AddOverrideClipTableId(animationId);
            }
        }

        /// <summary>
        /// Removes a clip ID to the animation graph, so that it will no longer accept runtime clip overrides.
        /// </summary>
        /// <param name="animationId"></param>
        public void RemoveOverrideAnimationId(PropertyName animationId)
        {
            if(TryGetAnimationGraph(out var animGraph))
            {
                animGraph.RemoveOverrideClipTableId(animationId);
            }
        }

        protected override void OnPreDestroy()
        {
            base.OnPreDestroy();
            
            // Runs only when a graph was created for this model.
            if(HasAnimationGraph)
            {
                animationGraph.Destroy();
            }
        }
    }
}
