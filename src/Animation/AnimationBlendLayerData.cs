/*
 * Holds the runtime settings of one blend layer: its name and ids, blend mode, weight, blend
 * speed, an optional avatar mask, and two collections. One is a clip lookup table filled by
 * AddClips, the other a list of node data filled by AddNodeData. Both stay null until their first
 * add, and the HasClipData and HasNodeData flags guard every read, so callers get false, null,
 * zero or default instead of a null reference. Weight, blend speed and mask can change after
 * construction; name, ids and mode are fixed by the constructor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Assertions;

namespace Elnevel.Animation
{
    public class AnimationBlendLayerData
    {
        private readonly string layerName;
        private readonly PropertyName layerId;
        private readonly PropertyName layerPropertyId;
        private readonly PropertyName syncLayerId;
        
        private readonly int inputIndex;
        private readonly int sourceOutputIndex;
        
        private readonly AnimationBlendLayerMode blendMode;

        private float blendSpeed;
        private float weight;
        
        private AvatarMask layerMask;

        private AnimationClipLookupTable clipLookupTable;

        private List<AnimationNodeData> nodeDataList;

        /// <summary>
        /// Becomes true when AddClips first creates the lookup table; TryGetClip reads the table
        /// only while it is set.
        /// </summary>
        private bool HasClipData { get; set; }
        /// <summary>
        /// Becomes true when AddNodeData first creates the list; NodeDataCount and GetNodeData read
        /// the list only while it is set.
        /// </summary>
        private bool HasNodeData { get; set; } = false;

        public AnimationBlendLayerData(
            string layerName,
            PropertyName layerId,
            PropertyName layerPropertyId,
            PropertyName syncLayerId,
            float weight,
            AnimationBlendLayerMode blendMode,
            float blendSpeed)
        {
            this.layerName = layerName;
            this.layerId = layerId;
            this.layerPropertyId = layerPropertyId;
            this.syncLayerId = syncLayerId;
            this.weight = weight;
            this.blendMode = blendMode;
            this.blendSpeed = blendSpeed;
        }
        
        public string LayerName => layerName;
        public PropertyName LayerId => layerId;
        public PropertyName LayerPropertyId => layerPropertyId;
        public PropertyName SyncLayerId => syncLayerId;
        public AvatarMask LayerMask => layerMask;
        public AnimationClipLookupTable ClipLookupTable => clipLookupTable;
        public int InputIndex => inputIndex;
        public int SourceOutputIndex => sourceOutputIndex;
        public AnimationBlendLayerMode BlendMode => blendMode;
        public float BlendSpeed => blendSpeed;
        public float Weight => weight;
        /// <summary>
        /// Reads 0 before the first AddNodeData, because the list does not exist until then.
        /// </summary>
        public int NodeDataCount => HasNodeData ? nodeDataList.Count : 0;

        /// <summary>
        /// Checks if the layer data contains a property ID. Property ID is 'Default' if it's not set, in this case it
        /// is viable for every property ID.
        /// </summary>
        public bool HasPropertyId(PropertyName propertyId)
        {
            if (layerPropertyId == AnimationIDs.Default)
            {
                return true;
            }
            
            return layerPropertyId == propertyId;
        }

        public void SetLayerMask(AvatarMask layerMask)
        {
            this.layerMask = layerMask;
        }

        public void SetLayerWeight(float weight)
        {
            this.weight = weight;
        }

        public void SetBlendSpeed(float blendSpeed)
        {
            this.blendSpeed = blendSpeed;
        }

        /// <summary>
        /// An empty array returns early, so a layer given no clips never creates a table. A null
        /// array throws, since its Length is read first. Entries go to the table in array order,
        /// and how a repeated animation id is handled is up to AnimationClipLookupTable.AddClip.
        /// </summary>
        public void AddClips(AnimationClipEntry[] clips)
        {
            int clipCount = clips.Length;

            if (clipCount <= 0)
            {
                return;
            }
            
            if (HasClipData == false)
            {
                clipLookupTable = new AnimationClipLookupTable();
                HasClipData = true;
            }

            for (int i = 0; i < clipCount; i++)
            {
                clipLookupTable.AddClip(clips[i]);
            }
        }

        /// <summary>
        /// Before any clip has been added this returns false with a null clip; after that the
        /// result is whatever the lookup table reports.
        /// </summary>
        public bool TryGetClip(int animationId, out AnimationClip clip)
        {
            if (HasClipData)
            {
                return clipLookupTable.TryGetClip(animationId, out clip);
            }
            
            clip = null;

            return false;
        }

        public void AddNodeData(AnimationNodeData nodeData)
        {
            if (HasNodeData == false)
            {
                nodeDataList = new List<AnimationNodeData>();
                HasNodeData = true;
            }
            
            nodeDataList.Add(nodeData);
        }

        /// <summary>
        /// Returns default(AnimationNodeData) when nothing has been added. Once the list exists the
        /// index is not checked here, so an index outside 0..NodeDataCount-1 makes the List throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public AnimationNodeData GetNodeData(int index)
        {
            if (HasNodeData)
            {
                return nodeDataList[index];
            }

            return default;
        }
    }
}
