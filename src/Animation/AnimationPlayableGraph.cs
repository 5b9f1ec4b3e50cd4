using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using System;
using System.Collections.Generic;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationPlayableGraph : PlayableBehaviour
    {
        //*--------------------------------------*
        // Variables

        private const AnimationBlendFlags defaultBlendFlags = AnimationBlendFlags.BlendIn | 
                                                                 AnimationBlendFlags.BlendOut;

        protected AnimationPlayParameters animParams;  // Shared data among structures

        // Graph
        protected AnimationLayerMixerPlayable mainMixer;
        protected AnimationClipPlayable oneShotPlayable;
        protected PlayableGraph playableGraph;
        protected PlayableOutput playableOutput;

        // Library
        protected AnimationLibrary animLibrary;

        // Cache
        private Dictionary<int, float> floatParameterDict;
        private Dictionary<PropertyName, AnimationBlendLayer> layerDict;
        private Dictionary<PropertyName, AnimationClipLookupTable> overrideClipTableDict;
        private List<AnimationBlendLayer> layerList;
        private List<AnimationClipLookupTable> overrideClipTableList;

        // Blend Timers
        private AnimationBlendTimer blendInTimer;
        private AnimationBlendTimer blendOutTimer;

        public bool HasAnimLibrary { private set; get; }

        private bool HasLayerData { set; get; }
        protected int LayerCount { set; get; }

        private bool HasOneShotPlayable { set; get; }

        private bool HasCachedOverrideTables { set; get; }
        private bool HasCachedParameters { set; get; }

        /// <summary>
        /// The count of additional clip tables to check first for animations.
        /// </summary>
        private int OverrideClipTableCount
        {
            get { return !HasCachedOverrideTables ? 0 : overrideClipTableList.Count; }
        }

        // Interface
        protected PlayableGraph PlayableGraph { get { return playableGraph; } }
        protected PlayableOutput PlayableOutput { get { return playableOutput; } }
        protected AnimationLayerMixerPlayable MainMixer { get { return mainMixer; } }

        //*--------------------------------------*
        // Methods

        /// <summary>
        /// Creates an AnimationPlayableGraph for a owner with Animator.
        /// </summary>
        public AnimationPlayableGraph(GameObject owner,
                                      Animator animator)
        {
            // Create new graph
            playableGraph = PlayableGraph.Create(owner.name + " AnimationGraph");

            // Create output to handle Animator
            // Note: This should be created before anything else
            playableOutput = AnimationPlayableOutput.Create(playableGraph,
                                                            "AnimatorGraph",
                                                            animator);

            // The initial mixer directly connected to the output
            // Inputs may be connected as either AnimationMixerPlayables or AnimationBlendLayers
            mainMixer = AnimationLayerMixerPlayable.Create(playableGraph);

            // Connect output to mixer playable
            playableOutput.SetSourcePlayable(mainMixer);

            // Set standard update mode
            playableGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            // Create timers
            blendInTimer = new AnimationBlendTimer(0f);
            blendOutTimer = new AnimationBlendTimer(0f);
        }

        //*--------------------------------------*
        // Library

        public void SetAnimationLibrary(AnimationLibrary library)
        {
            animLibrary = library;
            // A null library clears the flag, and every library lookup checks it first, so lookups
            // then fail instead of dereferencing null.
            HasAnimLibrary = library != null;

            ApplyAnimationLibrary();
        }

        protected virtual void ApplyAnimationLibrary()
        {
            if (HasAnimLibrary)
            {
                // RegisterData runs before LayerCount and the layer lookups are read, so those
                // reads see registered data.
                animLibrary.RegisterData();  // Ensures all data's valid
                int libLayerCount = animLibrary.LayerCount;
                // SetInputCount creates that many empty inputs, which CreateLayer fills first
                // before appending new inputs.
                mainMixer.SetInputCount(libLayerCount);

                // Go through each layer data in the animation library
                for (int i = 0; i < libLayerCount; i++)
                {
                    // Layers that already exist are skipped rather than overwritten, so repeated
                    // library assignment does not duplicate mixer inputs.
                    if (animLibrary.TryGetLayerDataByIndex(i, out AnimationBlendLayerData data) && !HasLayer(data.LayerId))
                    {
                        // Only create layers that don't exist yet (clips can exist before)
                        // This allows one to create clips independent of any layer
                        CreateLayer(data);
                    }
                }
            }
        }

        //*--------------------------------------*
        // Node Control

        /// <summary>
        /// Sets the weight by input index. Inputs should be managed through layers.
        /// </summary>
        public void SetInputWeight(int inputIndex, 
                                   float weight)
        {
            mainMixer.SetInputWeight(inputIndex, weight);
        }

        /// <summary>
        /// Sets the weight of a playable by handle.
        /// </summary>
        public void SetPlayableWeight(PlayableHandle handle,
                                      float weight)
        {
            // Set weight for each input holding the playable
            int mixerCount = mainMixer.GetInputCount();
            for (int i = 0; i < mixerCount; i++)
            {
                Playable input = mainMixer.GetInput(i);
                
                // Empty or disconnected inputs are invalid and are skipped rather than compared.
                if (input.IsValid() && input.GetHandle() == handle)
                {
                    mainMixer.SetInputWeight(i, weight);
                }
            }
        }

        //*--------------------------------------*
        // Layers

        public bool HasLayer(PropertyName layerId)
        {
            return HasLayerData && layerDict.ContainsKey(layerId);
        }

        public bool TryGetLayerByIndex(int layerIndex, out AnimationBlendLayer layer)
        {
            // Only the upper bound is checked; a negative index reaches the list and throws.
            if (HasLayerData && layerIndex < LayerCount)
            {
                layer = layerList[layerIndex];
                return true;
            }
            layer = null;
            return false;
        }
        public bool TryGetLayer(PropertyName layerId, out AnimationBlendLayer layer)
        {
            if (HasLayerData)
            {
                return layerDict.TryGetValue(layerId, out layer);
            }
            layer = null;
            return false;
        }
        protected virtual bool TryGetLayer(AnimationPlayParameters animParams, out AnimationBlendLayer layer)
        {
            return TryGetLayer(animParams.layerId, out layer);
        }

        /// <summary>
        /// Creates layers from an animation library.
        /// </summary>
        protected void CreateLayers(AnimationLibrary library)
        {
            int libLayerCount = library.LayerCount;
            mainMixer.SetInputCount(libLayerCount);

            // Go through each layer data in the animation library
            for (int i = 0; i < libLayerCount; i++)
            {
                if (library.TryGetLayerDataByIndex(i, out AnimationBlendLayerData data) && !HasLayer(data.LayerId))
                {
                    CreateLayer(data);
                }
            }
        }

        /// <summary>
        /// Creates a new animation layer if not existing and assigns library layers.
        /// </summary>
        public bool TryCreateLayer(AnimationLibrary animLibrary, PropertyName layerId, out AnimationBlendLayer layer)
        {
            if (animLibrary.TryGetLayerData(layerId, out AnimationBlendLayerData layerData))
            {
                // Prioritize editing existing layers over defining new ones
                if (TryGetLayer(layerId, out layer))
                {
                    layer.SetLayerData(layerData);
                }
                else
                {
                    layer = CreateLayer(layerData);
                }
                return true;
            }
            layer = null;
            return false;
        }

        /// <summary>
        /// Creates new animation layer with the passed data values.
        /// </summary>
        public AnimationBlendLayer CreateLayer(AnimationBlendLayerData layerData)
        {
            // Initialize state defaults for new graphs
            if (!HasLayerData)
            {
                // Layer collections are created lazily together; HasLayerData guards every later
                // access to them.
                layerDict = new Dictionary<PropertyName, AnimationBlendLayer>();
                layerList = new List<AnimationBlendLayer>();
                HasLayerData = true;
            }

            // Create and cache layer into graph
            var newLayerPlayable = ScriptPlayable<AnimationBlendLayer>.Create(playableGraph);
            var newLayerBehaviour = newLayerPlayable.GetBehaviour();

            // Get data from library
            string layerName = layerData.LayerName;
            PropertyName layerId = layerData.LayerId;
            PropertyName layerSyncId = layerData.SyncLayerId;
            float layerWeight = layerData.Weight;

            // Initialize behaviour
            newLayerBehaviour.Initialize(PlayableGraph, newLayerPlayable, layerName, layerId);

            // Set up layer
            newLayerBehaviour.SetLayerData(layerData);
            int inputIndex = GetEmptyInputIndex();
            if (inputIndex >= 0)
                mainMixer.ConnectInput(inputIndex, newLayerPlayable, 0, layerWeight);
            else
                inputIndex = mainMixer.AddInput(newLayerPlayable, 0, layerWeight);

            // The layer takes the first empty mixer input, or is appended when none is empty.
            uint layerInputIndex = (uint)inputIndex;

            // Set up layers for non-override functionality:
            if (layerData.BlendMode == AnimationBlendLayerMode.Additive)
                mainMixer.SetLayerAdditive(layerInputIndex, true);
            if (layerData.LayerMask)
                mainMixer.SetLayerMaskFromAvatarMask(layerInputIndex, layerData.LayerMask);

            // Sync with later on if assigned
            if (TryGetLayer(layerSyncId, out AnimationBlendLayer masterLayer))
            {
                newLayerBehaviour.SyncLayer(masterLayer);
            }

            // Cache layer
            layerDict[layerId] = newLayerBehaviour;
            layerList.Add(newLayerBehaviour);
            // Kept equal to the list size so TryGetLayerByIndex can bounds-check without touching
            // the list.
            LayerCount = layerList.Count;

            return newLayerBehaviour;
        }

        //*--------------------------------------*
        // Layer Control

        /// <summary>
        /// Tells the blend layer to move its weight toward target.
        /// </summary>
        public virtual void PlayLayerAction(AnimationPlayParameters animParams)
        {
            if (TryGetLayer(animParams, out AnimationBlendLayer layer))
            {
                if (animParams.HasActionFlag(AnimationLayerActionFlags.LayerWeight))
                {
                    // Weight uses 1/speed as the duration, e.g. speed 4 gives a 0.25 fade; a speed
                    // of 0 gives an infinite duration.
                    layer.SetLayerWeight(animParams.position.x, 1f / animParams.speed);
                }
                if (animParams.HasActionFlag(AnimationLayerActionFlags.LayerPosition))
                {
                    layer.SetLayerPosition(animParams.position.x, animParams.speed);
                }
                // A nodeId of 0 means no node action; node flags are ignored then.
                if (animParams.nodeId != 0 && layer.TryGetNode(animParams.nodeId, out AnimationPlayableNode node))
                {
                    if (animParams.HasActionFlag(AnimationLayerActionFlags.NodeWeight))
                    {
                        node.SetOutputWeight(animParams.position.x);
                    }
                    if (animParams.HasActionFlag(AnimationLayerActionFlags.NodePosition))
                    {
                        node.SetBlendPosition(animParams.position);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the BlendLayer weight without fade.
        /// </summary>
        public void SetLayerWeight(int layerId, float weight)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                SetLayerWeight(layer, weight);
            }
        }
        public void SetLayerWeight(int layerId, float weight, float duration)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                // A zero or negative duration applies the weight at once through the mixer instead
                // of fading.
                if (duration > 0f)
                {
                    layer.SetLayerWeight(weight, duration);
                }
                else
                {
                    SetLayerWeight(layer, weight);
                }
            }
        }

        /// <summary>
        /// Sets the BlendLayer's blend position accounting for speed.
        /// </summary>
        public void SetLayerPosition(int layerId, float position)
        {
            SetLayerPosition(layerId, position, false);
        }
        public void SetLayerPosition(int layerId, float position, float speed)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.SetLayerPosition(position, speed);
            }
        }
        public void SetLayerPosition(int layerId, float position, bool instant)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.SetLayerPosition(position, instant);
            }
        }

        /// <summary>
        /// Sets the BlendLayer's blend position to the node with an id across ids accounting for speed.
        /// </summary>
        public void SetLayerPosition(int layerId, PropertyName nodeId, float speed)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.SetLayerPosition(nodeId, speed);
            }
        }
        public void SetLayerPosition(int layerId, PropertyName nodeId, bool instant)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.SetLayerPosition(nodeId, instant);
            }
        }

        /// <summary>
        /// Sets the BlendLayer blend speed.
        /// </summary>
        public void SetLayerBlendSpeed(int layerId, float speed)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.SetBlendSpeed(speed);
            }
        }

        /// <summary>
        /// Resets the BlendLayer blend speed to SetLayerPosition.
        /// </summary>
        public void ResetLayerBlendSpeed(int layerId)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.ResetBlendSpeed();
            }
        }

        /// <summary>
        /// Adjust the layer's weight instead of the handle directly
        /// </summary>
        public void SetLayerWeight(AnimationBlendLayer layer, float weight)
        {
            // Weight is set on every main mixer input whose handle matches the layer's playable,
            // so a layer connected more than once gets the same weight on each.
            PlayableHandle handle = layer.PlayableOwner.GetHandle();
            SetPlayableWeight(handle, weight);
        }

        /// <summary>
        /// Tells all blend layers to move towards their current targets.
        /// </summary>
        public void ProgressLayerAction()
        {
            // Without layer data there is nothing to progress, and the list would be null.
            if (HasLayerData)
            {
                int maxLayers = layerList.Count;
                for (int i = 0; i < maxLayers; i++)
                {
                    layerList[i].ProgressNodeAction();
                }
            }
        }

        /// <summary>
        /// Progress only the node type
        /// </summary>
        public void ProgressLayerAction(AnimationNodeTypes nodeType)
        {
            if (HasLayerData)
            {
                int maxLayers = layerList.Count;
                for (int i = 0; i < maxLayers; i++)
                {
                    layerList[i].ProgressNodeAction(nodeType);
                }
            }
        }
        public void ProgressLayerAction(int layerId)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.ProgressNodeAction();
            }
        }
        public void ProgressLayerAction(int layerId, AnimationNodeTypes nodeType)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.ProgressNodeAction(nodeType);
            }
        }

        /// <summary>
        /// Do not progress blending, cancel the node's current blend.
        /// </summary>
        public void InterruptLayerAction()
        {
            // Only main mixer inputs that are blend layers are cast; plain mixers, clips and
            // empty slots are skipped.
            int maxLayers = mainMixer.GetInputCount();
            for (int i = 0; i < maxLayers; i++)
            {
                Playable input = mainMixer.GetInput(i);
                if (input.IsValid() && input.GetPlayableType() == typeof(AnimationBlendLayer))
                    ((ScriptPlayable<AnimationBlendLayer>)input).GetBehaviour().InterruptNodeAction();
            }
        }
        public void InterruptLayerAction(AnimationNodeTypes nodeTypes)
        {
            int maxLayers = mainMixer.GetInputCount();
            for (int i = 0; i < maxLayers; i++)
            {
                Playable input = mainMixer.GetInput(i);
                if (input.IsValid() && input.GetPlayableType() == typeof(AnimationBlendLayer))
                    ((ScriptPlayable<AnimationBlendLayer>)input).GetBehaviour().InterruptNodeAction(nodeTypes);
            }
        }
        public void InterruptLayerAction(int layerId)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.InterruptNodeAction();
            }
        }
        public void InterruptLayerAction(int layerId, AnimationNodeTypes nodeType)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.InterruptNodeAction(nodeType);
            }
        }

        /// <summary>
        /// Stops the node actions of the layers over a duration.
        /// </summary>
        public void StopLayerAction(AnimationNodeTypes nodeTypes, float duration)
        {
            int maxLayers = mainMixer.GetInputCount();
            for (int i = 0; i < maxLayers; i++)
            {
                Playable input = mainMixer.GetInput(i);
                if (input.IsValid() && input.GetPlayableType() == typeof(AnimationBlendLayer))
                    ((ScriptPlayable<AnimationBlendLayer>)input).GetBehaviour().StopNodeAction(nodeTypes, duration);
            }
        }
        public void StopLayerAction(int layerId, AnimationNodeTypes nodeTypes, float duration, Action OnComplete)
        {
            if (TryGetLayer(layerId, out AnimationBlendLayer layer))
            {
                layer.StopNodeAction(nodeTypes, duration, OnComplete);
            }
        }

        //*--------------------------------------*
        // Animation Clip Overriding

        /// <summary>
        /// Adds an override clip table from the library for overriding getting clips from the animation library.
        /// </summary>
        public void AddOverrideClipTableId(PropertyName tableId)
        {
            if (HasAnimLibrary && animLibrary.TryGetOverrideClipTable(tableId, out var clipTable))
            {
                AddOverrideClipTable(tableId, clipTable);
            }
        }
        public void SetOverrideClipTableId(PropertyName tableId, bool value)
        {
            if (value) AddOverrideClipTableId(tableId);
            else RemoveOverrideClipTableId(tableId);
        }

        /// <summary>
        /// Removes an override clip table.
        /// </summary>
        public void RemoveOverrideClipTableId(PropertyName tableId)
        {
            if (HasCachedOverrideTables && overrideClipTableDict.TryGetValue(tableId, out var clipTable))
            {
                overrideClipTableDict.Remove(tableId);
                // List.Remove uses reference equality on the table, so the same table registered
                // under two ids would be removed from the list by whichever id goes first.
                overrideClipTableList.Remove(clipTable);
            }
        }

        /// <summary>
        /// Adds an override clip table for overriding getting clips from the animation library.
        /// </summary>
        private void AddOverrideClipTable(PropertyName tableId, AnimationClipLookupTable clipTable)
        {
            // Both collections are created together on first use, so HasCachedOverrideTables
            // guarantees both are non-null.
            if (!HasCachedOverrideTables)
            {
                overrideClipTableDict = new Dictionary<PropertyName, AnimationClipLookupTable>();
                overrideClipTableList = new List<AnimationClipLookupTable>();
                HasCachedOverrideTables = true;
            }
            // Adding an id that is already present is ignored, keeping the dictionary and list
            // one-to-one and preserving the original lookup order.
            if (!overrideClipTableDict.ContainsKey(tableId))
            {
                overrideClipTableDict[tableId] = clipTable;
                overrideClipTableList.Add(clipTable);
            }
        }

        /// <summary>
        /// Tries to find the animation within the override clip tables.
        /// </summary>
        protected bool TryGetOverrideAnimationClip(int animationId, out AnimationClip clip)
        {
            // OverrideClipTableCount is 0 until the first table is added, so this loop never
            // touches the list before it exists.
            for (int i = 0, count = OverrideClipTableCount; i < count; i++)
            {
                if (overrideClipTableList[i].TryGetClip(animationId, out clip))
                {
                    return true;
                }
            }
            clip = null;
            return false;
        }

        /// <summary>
        /// Clears cached layer clip overrides.
        /// </summary>
        private void ClearOverrideClipTables()
        {
            if (HasCachedOverrideTables)
            {
                overrideClipTableDict.Clear();
                overrideClipTableList.Clear();
            }
        }

        //*--------------------------------------*
        // Mixers

        /// <summary>
        /// Creates a mixer.
        /// </summary>
        public AnimationMixerPlayable CreatePlayableMixer(int inputIndex, int inputCount, float weight)
        {
            // ConnectInput needs the target input to be free; connecting onto an occupied index
            // fails.
            var mixerPlayable = AnimationMixerPlayable.Create(playableGraph, inputCount);
            mainMixer.ConnectInput(inputIndex, mixerPlayable, 0, weight);
            return mixerPlayable;
        }

        /// <summary>
        /// Creates a layer mixer.
        /// </summary>
        public AnimationLayerMixerPlayable CreatePlayableLayerMixer(int inputIndex, int inputCount, float weight)
        {
            var mixerPlayable = AnimationLayerMixerPlayable.Create(playableGraph, inputCount);
            mainMixer.ConnectInput(inputIndex, mixerPlayable, 0, weight);
            return mixerPlayable;
        }

        /// <summary>
        /// Adjusts the weight of an input bound to a playable.
        /// </summary>
        public void SetPlayableInputWeight(int playableIndex, int inputIndex, float weight)
        {
            mainMixer.GetInput(playableIndex).SetInputWeight(inputIndex, weight);
        }

        /// <summary>
        /// Gets playable from main mixer by index.
        /// </summary>
        public Playable GetPlayableInput(int inputIndex)
        {
            return mainMixer.GetInput(inputIndex);
        }

        //*--------------------------------------*
        // Layer Mixer Graphs

        /// <summary>
        /// Connects an input to a layer.
        /// </summary>
        public void ConnectPlayableInput(int inputIndex, Playable playable, int outputIndex)
        {
            mainMixer.ConnectInput(inputIndex, playable, outputIndex);
        }

        /// <summary>
        /// Disconnects an input.
        /// </summary>
        public void DisconnectInput(int inputIndex)
        {
            mainMixer.DisconnectInput(inputIndex);
        }

        //*--------------------------------------*
        // Unique Mixers and Controllers

        /// <summary>
        /// Connects a clip to an input (currently mixers).
        /// </summary>
        protected void ConnectMixerClip(AnimationMixerPlayable mixer,
                                        AnimationClipPlayable clip,
                                        int inputIndex,
                                        int sourceOutputIndex)
        {
            mixer.ConnectInput(inputIndex, clip, sourceOutputIndex);
        }

        /// <summary>
        /// Adds a clip for daisy-chaining.
        /// </summary>
        protected void AddPlayableClip(string id)
        {
            if (TryGetAnimationClip(id, out AnimationClip animClip))
            {
                // The created playable is not connected or stored, so it only exists in the graph
                // until the graph is destroyed.
                AnimationClipPlayable.Create(playableGraph, animClip);
            }
        }

        /// <summary>
        /// Tries to add a clip to the graph with wrap.
        /// </summary>
        public bool TryAddPlayableClip(string id, WrapMode wrapMode, out AnimationClipPlayable playableClip)
        {
            if (TryGetAnimationClip(id, out AnimationClip animClip))
            {
                playableClip = AnimationClipPlayable.Create(playableGraph, animClip);
                // wrapMode is set on the clip asset itself, so it affects every other user of that
                // clip.
                playableClip.GetAnimationClip().wrapMode = wrapMode;
                return true;
            }
            playableClip = default;
            return false;
        }

        /// <summary>
        /// Tries to get the corresponding clip from the library.
        /// </summary>
        public bool TryGetAnimationClip(string animationId, out AnimationClip clip)
        {
            if (HasAnimLibrary)
            {
                return animLibrary.TryGetClip(animationId, out clip);
            }
            clip = null;
            return false;
        }

        /// <summary>
        /// Tries to get an override, or a generic fallback clip from the library directly.
        /// </summary>
        public bool TryGetAnimationClip(int animationId, out AnimationClip clip)
        {
            // Override tables are searched before the library, in the order they were added, so
            // the earliest added table that has the id wins.
            if (TryGetOverrideAnimationClip(animationId, out clip))
            {
                return true;
            }
            if (HasAnimLibrary)
            {
                return animLibrary.TryGetClip(animationId, out clip);
            }
            clip = null;
            return false;
        }

        /// <summary>
        /// Tries to get the override clip table for the appropriate animation.
        /// </summary>
        protected bool TryGetAnimationClip(AnimationPlayParameters animParams, out AnimationClip clip)
        {
            var animationId = animParams.animationId;
            // Library and override lookup first; the result may be replaced below by a layer clip,
            // so clip can change even when hasAnim was already true.
            bool hasAnim = TryGetAnimationClip(animationId, out clip);

            // Layer override clips
            if (TryGetLayer(animParams, out AnimationBlendLayer layer))
            {
                // A layer's own clip is used only when no override table supplies the id; override
                // tables therefore win over layer clips, and layer clips win over the plain
                // library clip found above.
                if (layer.HasLayerClips && !TryGetOverrideAnimationClip(animationId, out var layerClip) && layer.TryGetClip(animationId, out layerClip))
                {
                    clip = layerClip;
                    hasAnim = true;
                }
            }

            return hasAnim;
        }

        //*--------------------------------------*
        // Parameters

        /// <summary>
        /// Sets the animator's float parameter. Used to send data to AnimatorController.
        /// </summary>
        public void SetFloatParameter(string parameterId, float value)
        {
            // Hashing with Animator.StringToHash lets string and int overloads share one cache
            // key.
            var parameterHash = Animator.StringToHash(parameterId);
            SetFloatParameter(parameterHash, value);
        }

        /// <summary>
        /// Sets the animator's float parameter. Used to send data to AnimatorController.
        /// </summary>
        public void SetFloatParameter(int parameterHash, float value)
        {
            // Create cache for typical use cases
            if (!HasCachedParameters)
            {
                floatParameterDict = new Dictionary<int, float>();
                HasCachedParameters = true;
            }

            // Cache value and parameter might be transferred to AnimatorController afterwards
            floatParameterDict[parameterHash] = value;
        }

        /// <summary>
        /// Gets the animator's cached float parameter.
        /// </summary>
        public float GetFloatParameter(int parameterHash)
        {
            if (HasCachedParameters && floatParameterDict.TryGetValue(parameterHash, out float value))
            {
                return value;
            }
            return 0f;
        }

        //*--------------------------------------*
        // One Shot Animations

        /// <summary>
        /// Starts playing the graph.
        /// </summary>
        public void Play()
        {
            playableGraph.Play();
        }

        /// <summary>
        /// Plays a new animation.
        /// </summary>
        public void PlayAnimation(string animationId)
        {
            if (TryGetAnimationClip(animationId, out AnimationClip animClip))
            {
                // animParams is a shared field reused across calls; Clear resets values left by
                // the previous request before new ones are set.
                animParams.Clear();
                PlayAnimation(animClip, animParams);
            }
        }
        public void PlayAnimation(string animationId, AnimationWrapFlags wrapMode)
        {
            if (TryGetAnimationClip(animationId, out AnimationClip animClip))
            {
                animParams.Clear();
                animParams.wrapMode = wrapMode;
                PlayAnimation(animClip, animParams);
            }
        }
        public void PlayAnimation(string animationId, AnimationWrapFlags wrapMode, AnimationBlendFlags blendFlags)
        {
            if (TryGetAnimationClip(animationId, out AnimationClip animClip))
            {
                animParams.Clear();
                animParams.wrapMode = wrapMode;
                animParams.blendFlags = blendFlags;
                PlayAnimation(animClip, animParams);
            }
        }

        /// <summary>
        /// Plays a new animation with params.
        /// </summary>
        public virtual void PlayAnimation(AnimationPlayParameters animParams)
        {
            if (TryGetAnimationClip(animParams, out var clip))
                PlayAnimation(clip, animParams);
        }
        public virtual void PlayAnimation(AnimationPlayParameters animParams, Action OnComplete)
        {
            if (TryGetAnimationClip(animParams, out var clip))
                PlayAnimation(clip, animParams, OnComplete);
        }
        public void PlayAnimation(AnimationClip clip, AnimationPlayParameters animParams)
        {
            PlayAnimation(clip, animParams, null);
        }
        public virtual void PlayAnimation(AnimationClip clip, AnimationPlayParameters animParams, Action OnComplete)
        {
            // HasOneShotPlayable is set once a one-shot has been created; the handle check tells
            // whether that one-shot is still alive.
            if (HasOneShotPlayable && oneShotPlayable.IsValid())
            {
                if (animParams.orderFlags == AnimationOrderFlags.Interrupt)
                {
                    DisconnectOneShot();
                }
                else
                {
                    return;
                }
            }
            // Only reached when no valid one-shot exists or an Interrupt request has just
            // disconnected the old one; any other order flag returns early, so a running one-shot
            // blocks new ones.
            oneShotPlayable = AnimationClipPlayable.Create(playableGraph, clip);
            // The one-shot is wired into the first empty mixer input, or appended, at full weight;
            // the OnComplete callback is accepted but not stored or invoked here.
            int oneShotInputIndex = GetEmptyInputIndex();
            if (oneShotInputIndex >= 0)
                mainMixer.ConnectInput(oneShotInputIndex, oneShotPlayable, 0, 1f);
            else
                mainMixer.AddInput(oneShotPlayable, 0, 1f);
            HasOneShotPlayable = true;
        }

        /// <summary>
        /// Stops the graph.
        /// </summary>
        public void Stop()
        {
            playableGraph.Stop();
        }

        /// <summary>
        /// Interrupts the one shot clip.
        /// </summary>
        public virtual void InterruptOneShot()
        {
            // Stop blends in case the animation built them up
            blendInTimer.Stop();
            blendOutTimer.Stop();

            // Restore mixer influence
            mainMixer.SetInputWeight(0, 1f);

            // Disconnect missing input
            if (oneShotPlayable.IsValid())
            {
                DisconnectOneShot();
            }
        }
        private void DisconnectOneShot()
        {
            // Disconnects whichever mixer input holds the one-shot playable.
            int inputCount = mainMixer.GetInputCount();
            for (int i = 0; i < inputCount; i++)
            {
                Playable input = mainMixer.GetInput(i);
                if (input.IsValid() && input.GetHandle() == oneShotPlayable.GetHandle())
                    mainMixer.DisconnectInput(i);
            }
            // Destroying the playable leaves the oneShotPlayable field holding a handle that
            // IsValid reports as invalid, which is what lets the next PlayAnimation proceed.
            playableGraph.DestroyPlayable(oneShotPlayable);
        }

        /// <summary>
        /// Sets the update mode of the playable graph updating internal time.
        /// The AnimatorController setting will override node playables as it controls the animator playable.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode updateMode)
        {
            playableGraph.SetTimeUpdateMode(updateMode);
        }

        private int GetEmptyInputIndex()
        {
            int inputCount = mainMixer.GetInputCount();
            for (int i = 0; i < inputCount; i++)
            {
                if (!mainMixer.GetInput(i).IsValid())
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Stops blend timers.
        /// </summary>
        public virtual void StopBlendTransitions()
        {
            blendInTimer.Stop();
            blendOutTimer.Stop();
        }

        /// <summary>
        /// Destroys the graph playable (will destroy its children).
        /// </summary>
        public void Destroy()
        {
            // Skipped when the graph is already invalid, so calling Destroy twice does nothing the
            // second time.
            if (playableGraph.IsValid())
                playableGraph.Destroy();
        }

        //*--------------------------------------*
        // Callback

        public virtual void OnCompleteAnimationTask() { }

        //*--------------------------------------*
        // Defaults

        private static AnimationPlayableTransitionParams defaultTransition = new AnimationPlayableTransitionParams(true, 0.1f, false);
    }
}
