/*
 * ScriptableObject that turns its serialized layers, override clip tables and clips into lookup
 * structures at runtime. RegisterData builds the base clip table, the override tables and the
 * per-layer blend data once. The TryGet methods then answer from those caches and return false
 * while a cache has not been created. OnValidate discards the caches, so inspector edits are
 * rebuilt on the next RegisterData call. Each cache has its own boolean flag that guards against
 * reading a null collection, so each flag must be set and cleared together with its collection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
    //
    // Main Animation Library and asset container
    //
    [CreateAssetMenu(fileName = "AnimationLibrary", menuName = "Animation/Animation Library")]
    public class AnimationLibrary : ScriptableObject
    {
        // Private Member Variables -------------

        [Header("Layers")]
        [SerializeField]
        private AnimationBlendLayerEntry[] layers = Array.Empty<AnimationBlendLayerEntry>();

        /// <summary>
        /// Each entry becomes one AnimationClipLookupTable, keyed by its table id as a
        /// PropertyName.
        /// </summary>
        [Header("Clips")]
        [SerializeField]
        private AnimationClipLookupTableEntry[] clipOverrideTables = Array.Empty<AnimationClipLookupTableEntry>();

        /// <summary>
        /// Base clips, looked up by hashed animation id through TryGetClip.
        /// </summary>
        [SerializeField]
        private AnimationClipEntry[] clips = Array.Empty<AnimationClipEntry>();

        // Private Member Variables -------------

        private AnimationClipLookupTable clipLookupTable;
        /// <summary>
        /// Layer data in registration order, used for lookup by index.
        /// </summary>
        private List<AnimationBlendLayerData> layerDataList;
        private Dictionary<PropertyName, AnimationClipLookupTable> overrideClipTableDict;
        /// <summary>
        /// The same layer data keyed by layer id and property id; a repeated pair keeps only the
        /// later entry here, while layerDataList keeps both.
        /// </summary>
        private Dictionary<(PropertyName layerId, PropertyName layerPropertyId), AnimationBlendLayerData> layerDataDict;

        // Public Properties -----------

        public int LayerCount
        {
            get
            {
                if (!HasLayerData)
                    return 0;

                return layerDataList.Count;
            }
        }

        // Private Properties -----------

        private bool HasRegisteredData { get; set; }
        /// <summary>
        /// Reset by ClearClips so that RegisterClips runs again on the next registration.
        /// </summary>
        private bool HasRegisteredClips { get; set; }
        private bool HasCreatedClipCache { get; set; }
        private bool HasCreatedOverrideClipCache { get; set; }
        private bool HasLayerData { get; set; }

        // ----------

        private void OnValidate()
        {
            // These calls also reset HasRegisteredClips and HasLayerData, so the next RegisterData
            // rebuilds both.
            ClearClips();
            ClearOverrideClipTables();
            ClearLayerData();
            HasRegisteredData = false;
        }

        // Animation Data Registration

        public void RegisterData()
        {
            // Repeat calls return early until OnValidate resets the flag.
            if (HasRegisteredData)
                return;

            if (!HasRegisteredClips)
                RegisterClips();

            // Layer data added through AddLayerData before this call already sets HasLayerData,
            // and then the serialized layers are skipped.
            if (!HasLayerData)
                RegisterLayerData();

            HasRegisteredData = true;
        }

        /// <summary>
        /// Override tables and base clips go to separate caches; calling this again adds to the
        /// existing ones, and entries with equal ids overwrite earlier ones.
        /// </summary>
        protected virtual void RegisterClips()
        {
            AddOverrideClipTables();
            AddClips(clips);

            HasRegisteredClips = true;
        }

        // Clip Tables

        private void AddOverrideClipTables()
        {
            int count = clipOverrideTables.Length;
            for (int i = 0; i < count; i++)
            {
                AddOverrideClipTable(clipOverrideTables[i]);
            }
        }

        private void AddOverrideClipTable(AnimationClipLookupTableEntry entry)
        {
            // Created lazily, so with no override tables TryGetOverrideClipTable returns false
            // without reading a null dictionary.
            if (!HasCreatedOverrideClipCache)
            {
                overrideClipTableDict = new Dictionary<PropertyName, AnimationClipLookupTable>();
                HasCreatedOverrideClipCache = true;
            }

            // Converts the string to a PropertyName; two entries with the same table id leave only
            // the later table.
            PropertyName id = entry.TableId;
            AnimationClipLookupTable table = new AnimationClipLookupTable(entry.Clips);
            overrideClipTableDict[id] = table;
        }

        public bool TryGetOverrideClipTable(PropertyName tableId, out AnimationClipLookupTable clipTable)
        {
            if (HasCreatedOverrideClipCache)
            {
                return overrideClipTableDict.TryGetValue(tableId, out clipTable);
            }

            clipTable = null;
            return false;
        }

        private void ClearOverrideClipTables()
        {
            overrideClipTableDict = null;
            HasCreatedOverrideClipCache = false;
        }

        // Clips
        
        public void AddClips(AnimationClipEntry[] entries)
        {
            int count = entries.Length;
            for (int i = 0; i < count; i++)
            {
                AddClip(entries[i]);
            }
        }

        public void AddClip(AnimationClipEntry entry)
        {
            AddClip(entry.AnimationId, entry.AnimationClip);
        }

        public void AddClip(string animationId, AnimationClip clip)
        {
            // Entries with an empty id or a null clip are skipped, so the base table never stores
            // null clips.
            if (string.IsNullOrEmpty(animationId) || clip == null)
                return;

            if (!HasCreatedClipCache)
            {
                clipLookupTable = new AnimationClipLookupTable();
                HasCreatedClipCache = true;
            }

            clipLookupTable.AddClip(animationId, clip);
        }

        public bool TryGetClip(string animationId, out AnimationClip clip)
        {
            if (HasCreatedClipCache)
            {
                return clipLookupTable.TryGetClip(animationId, out clip);
            }

            clip = null;
            return false;
        }

        public bool TryGetClip(int animationId, out AnimationClip clip)
        {
            if (HasCreatedClipCache)
            {
                return clipLookupTable.TryGetClip(animationId, out clip);
            }

            clip = null;
            return false;
        }

        /// <summary>
        /// Returns 0 when no clip is found for the id, including before any clip has been added.
        /// </summary>
        public float GetClipDuration(int animationId)
        {
            if (TryGetClip(animationId, out AnimationClip clip))
            {
                return clip.length;
            }

            return 0;
        }

        /// <summary>
        /// Resetting HasRegisteredClips only lets RegisterClips run again once HasRegisteredData is
        /// also false.
        /// </summary>
        public void ClearClips()
        {
            clipLookupTable = null;
            HasCreatedClipCache = false;
            HasRegisteredClips = false;
        }

        // Clip Layer

        protected void RegisterLayerData()
        {
            // Each layer entry can add several layer data objects, one per layer property.
            int count = layers.Length;
            for (int i = 0; i < count; i++)
            {
                CreateLayerData(layers[i]);
            }
        }

        private void CreateLayerData(AnimationBlendLayerEntry entry)
        {
            string layerIdStr = entry.LayerId;
            // The same id is kept as a string for the data object and as a PropertyName for keyed
            // lookup.
            PropertyName layerId = new PropertyName(entry.LayerId);
            AvatarMask avatarMask = entry.LayerMask;
            float weight = entry.Weight;
            PropertyName syncLayerId = new PropertyName(entry.SyncLayerId);
            AnimationBlendLayerMode blendMode = entry.BlendMode;
            float blendSpeed = entry.BlendSpeed;

            int propertyCount = entry.LayerPropertyCount;
            AnimationNodeData nodeData = new();
            // Numbers the nodes of one property from 0 and becomes nodeData.inputIndex; it is
            // reset for each property.
            int idIndex = 0;
            for (int p = 0; p < propertyCount; p++)
            {
                AnimationBlendLayerProperty property = entry.GetLayerProperty(p);
                // A property with no id is registered under AnimationIDs.Default, the key that
                // TryGetLayerData(layerId) looks up.
                PropertyName layerPropertyId = string.IsNullOrEmpty(property.PropertyId) ? AnimationIDs.Default : new PropertyName(property.PropertyId);
                // Every property of a layer shares the layer's mask, weight, sync layer, blend
                // mode and blend speed; only the property id, clips and nodes differ.
                AnimationBlendLayerData data = new AnimationBlendLayerData(layerIdStr, layerId, layerPropertyId, syncLayerId, weight, blendMode, blendSpeed);
                data.SetLayerMask(avatarMask);
                data.AddClips(property.Clips);

                int nodeCount = property.NodeCount;
                for (int n = 0; n < nodeCount; n++)
                {
                    AnimationNodeProperty node = property.GetNodeProperty(n);
                    nodeData.inputIndex = idIndex;
                    nodeData.sourceOutputIndex = 0;
                    nodeData.nodeId = new PropertyName(node.NodeId);
                    nodeData.nodeType = node.NodeType;
                    nodeData.position = node.Position;
                    nodeData.weight = node.Weight;
                    nodeData.weightFlags = node.WeightFlags;

                    // Only the two blend tree node types build a graph from their settings; other
                    // types carry only position, weight and weight flags.
                    switch (nodeData.nodeType)
                    {
                        case AnimationNodeTypes.BlendTree1D: nodeData.blend1DGraph = new AnimationBlendTree1DGraph(node.BlendTree1D);
                            break;
                        case AnimationNodeTypes.BlendTree2D: nodeData.blend2DGraph = new AnimationBlendTree2DGraph(node.BlendTree2D);
                            break;
                    }

                    data.AddNodeData(nodeData);
                    idIndex++;
                }

                AddLayerData(data);
                idIndex = 0;
            }
        }

        protected void AddLayerData(AnimationBlendLayerData layerData)
        {
            if (!HasLayerData)
            {
                layerDataList = new List<AnimationBlendLayerData>();
                layerDataDict = new Dictionary<(PropertyName layerId, PropertyName layerPropertyId), AnimationBlendLayerData>();
                HasLayerData = true;
            }

            PropertyName layerId = layerData.LayerId;
            PropertyName layerPropertyId = layerData.LayerPropertyId;

            layerDataList.Add(layerData);
            // Indexer assignment, so a repeated (layerId, layerPropertyId) pair replaces the
            // earlier dictionary entry without throwing.
            layerDataDict[(layerId, layerPropertyId)] = layerData;

        }

        public bool TryGetLayerDataByIndex(int index, out AnimationBlendLayerData layerData)
        {
            if (HasLayerData)
            {
                // index must be below LayerCount; otherwise the List indexer throws
                // ArgumentOutOfRangeException instead of this returning false.
                layerData = layerDataList[index];
                return true;
            }

            layerData = null;
            return false;
        }

        public bool TryGetLayerData(PropertyName layerId, out AnimationBlendLayerData layerData)
        {
            if (HasLayerData)
            {
                // Looks up the layer's default property entry, which is the one registered for a
                // property with an empty id.
                return layerDataDict.TryGetValue((layerId, AnimationIDs.Default), out layerData);
            }

            layerData = null;
            return false;
        }

        public bool TryGetLayerData(PropertyName layerId, PropertyName layerPropertyId, out AnimationBlendLayerData layerData)
        {
            if (HasLayerData)
            {
                return layerDataDict.TryGetValue((layerId, layerPropertyId), out layerData);
            }

            layerData = null;
            return false;
        }

        public void ClearLayerData()
        {
            layerDataDict = null;
            layerDataList = null;
            HasLayerData = false;
        }
    }
}
