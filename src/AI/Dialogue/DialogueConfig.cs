/*
 * Holds one conversation's authored data as an asset: a shared sound asset, timing settings and an
 * ordered array of nodes, each describing a line of dialogue with its speaker, target, animation,
 * lip sync and look behaviour. Callers read nodes either by direct index or by walking a list of
 * node indices that they own. In Linear order the first index in that list is the current node,
 * and TryGetNextNode consumes it so that repeated calls step through the conversation.
 * DialogueNode.Clear resets a node's fields to defaults.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.AI.Dialogue
{
    using Elnevel.Sound;
    
    [CreateAssetMenu(fileName="ConversationConfig", menuName = "AI/Conversation/Config")]
    public class DialogueConfig : ScriptableObject
    {
        [SerializeField] private SoundAsset soundAsset;
        [SerializeField] private bool playClipAsNode;
        [SerializeField] private float clipEndDelay;
        
        [Header("Nodes")]
        [SerializeField] private DialogueNode[] nodes;        //nodes should be in the order that they should be used - in a consecutive dialogue format

        public bool PlayClipAsNode => playClipAsNode;

        /// <summary>
        /// With playClipAsNode set, the count is the sound asset's clip count instead of the node
        /// array length.
        /// </summary>
        public int NodeCount => !playClipAsNode ? nodes.Length : soundAsset.ClipCount;
        public float ClipEndDelay => clipEndDelay;
        public SoundAsset SoundAsset => soundAsset;

        public bool TryGetNode(int nodeIndex, out DialogueNode node)
        {
            // Out-of-range indices, including negatives, return false with a null node instead of
            // throwing.
            if (nodeIndex >= 0 && nodeIndex < nodes.Length)
            {
                node = nodes[nodeIndex];
                return true;
            }

            node = null;
            return false;
        }

        /// <summary>
        /// Only the Linear order is handled; any other order returns false. The index list entries
        /// are not range-checked.
        /// </summary>
        public bool TryGetNode(DialogueNodeOrder nodeOrder, List<int> nodeIndexList, out DialogueNode node)
        {
            if (nodeOrder == DialogueNodeOrder.Linear)
            {
                // An empty list means no node is left; the list is only read here and never
                // changed.
                if (nodeIndexList.Count > 0)
                {
                    node = nodes[nodeIndexList[0]];
                    return true;
                }
            }

            node = null;
            return false;
        }

        //Attempts to get the next node
        //Removes the node from the list
        public bool TryGetNextNode(DialogueNodeOrder nodeOrder, ref List<int> nodeIndexList, out DialogueNode node)
        {
            if (nodeOrder == DialogueNodeOrder.Linear)
            {
                if (nodeIndexList.Count > 0)
                {
                    node = nodes[nodeIndexList[0]];
                    // Removing index 0 advances the caller's list, so a list {2, 0, 1} yields node
                    // 2, then 0, then 1, then false.
                    nodeIndexList.RemoveAt(0);
                    return true;
                }
            }

            node = null;
            return false;
        }
    }
    
    [System.Serializable]
    public class DialogueNode
    {
        public SoundAsset asset;
        public int clipIndex;
        public int sequenceIndex;
        public int speakerIndex;
        public int speakerTargetIndex;
        
        [Header("Animation")]
        public AIAnimationPlayProperty[] animationProperties;

        public bool lipSynced;
        public AnimationClip lipSyncAnimation;

        public float endDelay;
        
        [EnumMask]
        public DialogueLookFlags lookFlags = DialogueLookFlags.Speaker | DialogueLookFlags.Listeners;

        [Header("Legacy")]
        public bool customAnimation;
        public string animationId;

        public void Clear()
        {
            asset = null;
            clipIndex = 0;
            sequenceIndex = 0;
            speakerIndex = 0;
            speakerTargetIndex = 0;
            // Clear sets the look flags to None, not the Speaker | Listeners default that a new
            // node gets.
            lookFlags = DialogueLookFlags.None;
            customAnimation = false;
            animationId = string.Empty;
            lipSynced = false;
            lipSyncAnimation = null;
            endDelay = 0.0f;
        }
        
    }
}
