/*
 * Routes animation playback for AI entities to blend layers that are chosen by layer flags or by a
 * layer id, and keeps those layers matched to a grip id. When the library is applied, a layer is
 * created only for layer data that carries the current grip id. Changing the grip id later swaps
 * the data in layers that already exist and never adds new layers. PlayAnimation resolves a clip,
 * then a layer, and hands both to the layer; if either lookup fails, the call does nothing.
 */
using Elnevel.AI;
using Elnevel.Entity.AI;
using System;
using UnityEngine;
using UnityEngine.Animations;

namespace Elnevel.Animation
{
    [Serializable]
    public class AIAnimationPlayableGraph : AnimationPlayableGraph
    {
        /// <summary>
        /// Current grip id. Zero acts as a wildcard in HasValidGripId. It is also the id
        /// ApplyAnimationLibrary filters layer data by, so it must be set before the library is
        /// applied for grip-specific layers to be built.
        /// </summary>
        private int gripId;
        protected AnimationMixerPlayable MotionMixer { get; }

        /// <summary>
        /// The 'as' cast yields null when the assigned library is not an AIAnimationLibrary.
        /// </summary>
        private AIAnimationLibrary AIAnimLibrary => animLibrary as AIAnimationLibrary;

        public AIAnimationPlayableGraph(GameObject owner, Animator animator) : base(owner, animator)
        {

        }

        protected override void ApplyAnimationLibrary()
        {
            if (HasAnimLibrary)
            {
                // Library data is registered before the layer scan so that TryGetLayerDataByIndex
                // can see it.
                animLibrary.RegisterData();
                for (int i = 0, count = animLibrary.LayerCount; i < count; i++)
                {
                    // Layers whose LayerId already exists are skipped, so when two entries share a
                    // LayerId, the first one that matches the grip wins.
                    if(animLibrary.TryGetLayerDataByIndex(i, out AnimationBlendLayerData data) && data.HasPropertyId(gripId) && !HasLayer(data.LayerId))
                    {
                        CreateLayer(data);
                    }
                }
            }
        }

        public bool TryGetLayer(AIAnimationLayerFlags layerFlags, out AnimationBlendLayer layer)
        {
            // The flags-only overload always asks for the Override variant.
            return TryGetLayer(layerFlags, AnimationBlendLayerMode.Override, out layer);
        }

        public bool TryGetLayer(AIAnimationLayerFlags layerFlags, AnimationBlendLayerMode blendMode, out AnimationBlendLayer layer)
        {
            // Each flag maps to its override or additive layer id. LipSync has one id whatever the
            // blend mode. None, and any value outside the listed cases (for example two flags
            // combined), falls back to the Action layer.
            PropertyName propertyId = layerFlags switch
            {
                AIAnimationLayerFlags.None => AIAnimationIDs.Layer_Action,
                AIAnimationLayerFlags.Action => (blendMode == AnimationBlendLayerMode.Override) ? AIAnimationIDs.Layer_Action : AIAnimationIDs.Layer_Action_Additive,
                AIAnimationLayerFlags.Motion => (blendMode == AnimationBlendLayerMode.Override) ? AIAnimationIDs.Layer_Motion : AIAnimationIDs.Layer_Motion_Additive,
                AIAnimationLayerFlags.Grip => (blendMode == AnimationBlendLayerMode.Override) ? AIAnimationIDs.Layer_Grip : AIAnimationIDs.Layer_Grip_Additive,
                AIAnimationLayerFlags.Upperbody => (blendMode == AnimationBlendLayerMode.Override) ? AIAnimationIDs.Layer_Upperbody : AIAnimationIDs.Layer_Upperbody_Additive,
                AIAnimationLayerFlags.Head => (blendMode == AnimationBlendLayerMode.Override) ? AIAnimationIDs.Layer_Head : AIAnimationIDs.Layer_Head_Additive,
                AIAnimationLayerFlags.LipSync => AIAnimationIDs.Layer_Lipsync,
                _ => AIAnimationIDs.Layer_Action,
            };
            return TryGetLayer(propertyId, out layer);
        }

        public bool HasValidGripId(int gripId)
        {
            // A zero on either side matches anything. For example, stored 3 with query 0 gives
            // true, 3 with 3 gives true, and 3 with 5 gives false.
            return this.gripId == 0 || gripId == 0 || (this.gripId == gripId);
        }

        public int GetGripId()
        {
            return gripId;
        }

        public void SetGripId(int gripId)
        {
            // Setting the same id again returns early, so the layers are not walked.
            if (this.gripId == gripId)
                return;
            this.gripId = gripId;
            // Only layers that already exist are updated. A layer with no data for the new grip
            // keeps its previous data.
            for(int i = 0; i < LayerCount; i++)
            {
                if(TryGetLayerByIndex(i, out AnimationBlendLayer layer) && 
                    animLibrary.TryGetLayerData(layer.LayerId, gripId, out AnimationBlendLayerData layerData))
                {
                    layer.SetLayerData(layerData);
                }
            }
        }

        public override void PlayAnimation(AnimationPlayParameters animParams, Action OnComplete)
        {
            // If no clip resolves, nothing plays and OnComplete is not invoked by this method.
            if (TryGetAnimationClip(animParams, out AnimationClip clip))
            {
                PlayAnimation(clip, animParams, OnComplete);
            }
        }

        public override void PlayAnimation(AnimationClip clip, AnimationPlayParameters animParams, Action OnComplete)
        {
            // A missing layer also ends the call without invoking OnComplete.
            if (TryGetLayer(animParams, out AnimationBlendLayer layer))
            {
                layer.PlayClip(clip, animParams, OnComplete);
            }
        }

        protected override bool TryGetLayer(AnimationPlayParameters animParams, out AnimationBlendLayer layer)
        {
            PropertyName value = animParams.layerId;
            AIAnimationLayerFlags layerFlags = (AIAnimationLayerFlags)animParams.layerIdFlags;
            // Layer flags take precedence over layerId. A non-zero layerId is used only when no
            // flags are set, and with neither set the lookup fails with a null layer.
            if (layerFlags != 0)
                return TryGetLayer(layerFlags, animParams.layerBlendMode, out layer);
            if (value != 0)
                return TryGetLayer(value, out layer);
            layer = null;
            return false;
        }
    }
}
