/*
 * Drives one animation layer inside a Unity PlayableGraph as a PlayableBehaviour: it builds child
 * playable nodes under the layer's owner playable, optionally through a mixer, and blends the
 * mixer's input weights toward targets taken from a scalar layer position. SetLayerData rebuilds
 * the nodes from layer data, and TryGetOrCreateNode adds them on demand. Each frame PrepareFrame
 * feeds scaled time into Update, which advances the layer's output-weight fade and moves node
 * weights toward their targets. Node-level calls are fanned out over nodeList; when a sync layer
 * is set, each node they change is given the playback time of that layer's best-weighted node.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Elnevel.Utility;

namespace Elnevel.Animation
{
public class AnimationBlendLayer : PlayableBehaviour
{

	/// <summary>
	/// Name, identifiers and the owner playable are captured once by Initialize; layerPropertyId is
	/// set by SetLayerData and lets a repeat call with the same data return without rebuilding.
	/// </summary>
	private string layerName;
	private PropertyName layerId;
	private PropertyName layerPropertyId;

	/// <summary>
	/// blendSpeed is the rate, in weight units per second, that Update moves mixer weights;
	/// baseBlendSpeed is the value ResetBlendSpeed restores once a blend finishes.
	/// </summary>
	private float blendSpeed = 1f;
	private float baseBlendSpeed = 1f;
	/// <summary>
	/// Last layer position requested, read by TryGetBestWeightedNode to decide which node currently
	/// dominates.
	/// </summary>
	private float blendPosition;
	
	/// <summary>
	/// Another layer whose best-weighted node supplies playback time; syncNodeData caches that
	/// node's clip playable for the length of a single fan-out call.
	/// </summary>
	private AnimationBlendLayer syncLayer;
	private AnimationClipPlayable syncNodeData;
	
	/// <summary>
	/// layerBlendTimer fades the owner's output weight over time; Update pushes its value to the
	/// owner while it is in transition.
	/// </summary>
	private AnimationBlendTimer layerBlendTimer;
	private AnimationBlendTimer blendTimer;

	private AnimationMixerPlayable animationMixer;
	private PlayableGraph playableGraph;
	private Playable playableOwner;

	/// <summary>
	/// nodeWeights is indexed like the mixer inputs and nodeList, and holds each input's current
	/// and target weight; nodeDict maps NodeId to node, so a later node with the same id replaces
	/// the earlier one there while nodeList keeps both.
	/// </summary>
	private AnimationBlendWeight[] nodeWeights;
	private List<AnimationPlayableNode> nodeList;
	private Dictionary<PropertyName, AnimationPlayableNode> nodeDict;
	
	private AnimationClipLookupTable clipLookupTable;

	// Accessors
	public string LayerName => layerName;
	public PropertyName LayerId => layerId;
	public PropertyName LayerPropertyId => layerPropertyId;
	public Playable PlayableOwner => playableOwner;
	/// <summary>
	/// True only when a lookup table is set and it contains at least one clip.
	/// </summary>
	public bool HasLayerClips => HasClipLookupTable && clipLookupTable.ClipCount > 0;
	
	// Properties
	private bool HasMixer { get; set; }
	private bool HasNodes { get; set; }
	private bool HasSyncLayer { get; set; }
	private bool HasSyncNodeData { get; set; }
	private int NodeCount { get; set; }
	private bool HasClipLookupTable { get; set; }
	private bool InTransition { get; set; }

	// Services
	protected PlayableGraph PlayableGraph => playableGraph;

	// Methods

	public void Initialize(PlayableGraph playableGraph, Playable playableOwner, string layerName, PropertyName layerId)
	{
		// The owner playable is the layer's attachment point in the graph; every mixer and node
		// created later hangs beneath it.
		this.playableGraph = playableGraph;
		this.playableOwner = playableOwner;
		this.layerName = layerName;
		this.layerId = layerId;

		// A timer starting at 0 is not in transition, so Update leaves the owner weight alone
		// until SetLayerWeight starts a fade.
		layerBlendTimer = new AnimationBlendTimer(0f);
		//	Create a mixer that gets connected to the owner node
		animationMixer = CreateMixer(0, 0, 1, 1f);
	}

	/// <summary>
	/// Passing null turns syncing off, and every fan-out method then takes its plain, unsynced
	/// branch.
	/// </summary>
	public void SyncLayer(AnimationBlendLayer layer)
	{
		syncLayer = layer;
		HasSyncLayer = (layer != null);
	}

	/// <summary>
	/// Overrides the blend rate only until the next completed blend in Update or an explicit
	/// ResetBlendSpeed.
	/// </summary>
	public void SetBlendSpeed(float speed)
	{
		blendSpeed = speed;
	}

	public void ResetBlendSpeed()
	{
		blendSpeed = baseBlendSpeed;
	}

	/// <summary>
	/// Stopping a running fade first prevents Update from overwriting the weight set here on the
	/// next frame; nodes flagged for Output call this through their output-weight event.
	/// </summary>
	public void SetOutputWeight(float weight)
	{
		if (layerBlendTimer.InTransition)
		{
			layerBlendTimer.Stop();
		}
		
		playableOwner.SetOuputWeight(weight);
	}

	public void SetClipLookupTable(AnimationClipLookupTable clipLookupTable)
	{
		this.clipLookupTable = clipLookupTable;
		HasClipLookupTable = (clipLookupTable != null);
	}

	/// <summary>
	/// Returns early when the data's LayerPropertyId already matches, so reapplying the same layer
	/// data keeps the existing nodes and weights.
	/// </summary>
	public void SetLayerData(AnimationBlendLayerData layerData)
	{
		if (layerPropertyId == layerData.LayerPropertyId)
		{
			return;
		}
		
		layerPropertyId = layerData.LayerPropertyId;

		// Destroys everything attached to the owner, including the mixer made in Initialize, and
		// then empties the node collections so indices start again from zero.
		DestroyInputs(true);
		ClearNodes();
		
		//	Create Mixer
		//	Initialize the node weights and create a node for every node in the layer data
		int nodeDataCount = layerData.NodeDataCount;
		nodeWeights = new AnimationBlendWeight[nodeDataCount];

		Playable nodeOwner = playableOwner;
		HasMixer = false;
		// A mixer is inserted only for two or more nodes; a single node is wired straight into the
		// owner, and HasMixer stays false, so Update skips weight blending for it.
		if (nodeDataCount > 1)
		{
			animationMixer = CreateMixer(0, 0, nodeDataCount, 1f);
			nodeOwner = animationMixer;
			HasMixer = true;
		}

		// The data's blend speed becomes both the base and the current speed, so a later
		// ResetBlendSpeed returns to this value.
		baseBlendSpeed = layerData.BlendSpeed;
		SetBlendSpeed(layerData.BlendSpeed);

		SetClipLookupTable(layerData.ClipLookupTable);
		
		// Each node starts with its current weight equal to its target weight, so it does not
		// start a blend, and it is connected at the input index and source port given in its data.
		for (int i = 0; i < nodeDataCount; i++)
		{
			//	Initialize Weights
			AnimationNodeData nodeData = layerData.GetNodeData(i);
			AnimationBlendWeight blendWeight = nodeWeights[i];
			blendWeight.currentWeight = nodeData.weight;
			blendWeight.targetWeight = nodeData.weight;
			nodeWeights[i] = blendWeight;

			AnimationPlayableNode node = CreateNode(nodeData, null);
			nodeOwner.ConnectInput(nodeData.inputIndex, node.PlayableOwner, nodeData.sourceOutputIndex, nodeData.weight);
		}
	}

	/// <summary>
	/// Growing the owner's input count to inputIndex + 1 makes sure the slot exists before
	/// connecting; with inputIndex 0 the owner ends up with a single input, which the new mixer
	/// then occupies at the given weight.
	/// </summary>
	protected AnimationMixerPlayable CreateMixer(int inputIndex, int outputIndex, int clipCount, float weight)
	{
		playableOwner.SetInputCount(inputIndex + 1);
		AnimationMixerPlayable mixer = AnimationMixerPlayable.Create(playableGraph, clipCount);
		playableOwner.ConnectInput(inputIndex, mixer, outputIndex, weight);
		return mixer;
	}

	/// <summary>
	/// Pushes a new mixer between connectPlayable and its current inputs. Each input moves to the
	/// same index on the mixer, then connectPlayable is shrunk to one input that feeds from the
	/// mixer.
	/// </summary>
	private AnimationMixerPlayable CreateAndTransferMixer(int inputIndex, int outputIndex, Playable connectPlayable, float weight)
	{
		int inputCount = connectPlayable.GetInputCount();
		AnimationMixerPlayable mixer = AnimationMixerPlayable.Create(playableGraph, inputCount);
		for (int i = 0; i < inputCount; i++)
		{
			Playable input = connectPlayable.GetInput(i);
			if (input.IsValid())
			{
				// Disconnecting first frees the input's output port so it can be connected to the
				// mixer on the next line.
				connectPlayable.DisconnectInput(i);
			}
			mixer.ConnectInput(i, input, 0);
		}
		connectPlayable.SetInputCount(1);
		connectPlayable.ConnectInput(inputIndex, mixer, outputIndex, weight);
		return mixer;
	}

	/// <summary>
	/// Runs once per unpaused frame with graph-scaled delta time. The layer fade is applied first,
	/// and then mixer weights move toward their targets.
	/// </summary>
	protected virtual void Update(float deltaTime)
	{
		if (layerBlendTimer.InTransition)
		{
			layerBlendTimer.Update(deltaTime);
			playableOwner.SetOuputWeight(layerBlendTimer.value);
		}

		// Each mixer input moves by at most blendSpeed * deltaTime per frame; with blendSpeed 2
		// and deltaTime 0.1, a weight of 0.25 heading for 1 becomes 0.45.
		if (HasMixer && InTransition)
		{
			int inputCount = animationMixer.GetInputCount();
			bool weightsUpdated = true;
			
			for (int i = 0; i < inputCount; i++)
			{
				AnimationBlendWeight blendWeight = nodeWeights[i];
				float weight = blendWeight.currentWeight;
				weight = Mathf.MoveTowards(weight, blendWeight.targetWeight, blendSpeed * deltaTime);
				animationMixer.SetInputWeight(i, weight);
				blendWeight.currentWeight = weight;
				nodeWeights[i] = blendWeight;

				if (!blendWeight.IsWithinTarget())
				{
					weightsUpdated = false;
				}
			}

			// The transition ends only when every input reports it has reached its target, so one
			// slow input keeps all of them updating.
			if (weightsUpdated)
			{
				//	Blend Speed was interrupted to transition weights quicker.
				ResetBlendSpeed();
				InTransition = false;
			}
		}
	}
	
	public void Play()
	{
		playableOwner.Play();
	}

	/// <summary>
	/// Ends both timers and the node weight blend before pausing the owner, so resuming with Play
	/// does not continue a half-finished fade.
	/// </summary>
	public void Stop()
	{
		layerBlendTimer.Stop();
		blendTimer.Stop();
		InTransition = false;
		playableOwner.Pause();
	}

	/// <summary>
	/// With no lookup table it returns false and a null clip without querying anything.
	/// </summary>
	public bool TryGetClip(int animationId, out AnimationClip clip)
	{
		if (HasClipLookupTable)
		{
			return clipLookupTable.TryGetClip(animationId, out clip);
		}

		clip = null;
		return false;
	}

	public void PlayClip(AnimationClip clip, AnimationPlayParameters animParams, Action OnComplete)
	{
		// Always targets the first Queue node, by type index 0, creating it and a mixer if none
		// exist, so repeated calls reuse the same queue.
		if (TryGetOrCreateNode<AnimationPlayableQueue>(0, 0, AnimationNodeTypes.Queue, null, out AnimationPlayableQueue node))
		{
			node.PlayClip(clip, animParams, OnComplete);
		}
	}

	public void SetLayerWeight(float weight, float duration)
	{
		// A positive duration starts a timed fade that Update applies; zero or a negative duration
		// cancels any fade and sets the weight at once.
		if (duration > 0f)
		{
			layerBlendTimer.StartTransition(weight, duration);
		}
		else
		{
			layerBlendTimer.Stop();
			playableOwner.SetOuputWeight(weight);
		}
	}

	/// <summary>
	/// Without a flag this starts a gradual blend at the current blendSpeed instead of snapping.
	/// </summary>
	public void SetLayerPosition(float position)
	{
		SetLayerPosition(position, false);
	}
	
	/// <summary>
	/// The given speed replaces blendSpeed only until this blend completes, when Update calls
	/// ResetBlendSpeed.
	/// </summary>
	public void SetLayerPosition(float position, float speed)
	{
		blendSpeed = speed;
		SetTargetLayerPosition(position);
	}
	
	public void SetLayerPosition(float position, bool instant)
	{
		if (instant)
		{
			ApplyLayerPosition(position);
		}
		else
		{
			SetTargetLayerPosition(position);
		}
	}

	/// <summary>
	/// Blends toward the stored Position of the node with this id; an unknown id does nothing.
	/// </summary>
	public void SetLayerPosition(PropertyName nodeId, float speed)
	{
		if (TryGetNode(nodeId, out AnimationPlayableNode node))
		{
			SetLayerPosition(node.Position, speed);
		}
	}

	public void SetLayerPosition(PropertyName nodeId, bool instant)
	{
		if (TryGetNode(nodeId, out AnimationPlayableNode node))
		{
			SetLayerPosition(node.Position, instant);
		}
	}

	/// <summary>
	/// Turns a scalar position into target weights: every target is zeroed, and then at most two
	/// neighbouring nodes share a total weight of 1. The search for that pair reads nodeList[0] and
	/// nodeList[nodeCount - 1] and assumes positions ascend in list order.
	/// </summary>
	private void SetTargetLayerPosition(float position)
	{
		blendPosition = position;

		int nodeCount = NodeCount;
		for (int i = 0; i < nodeCount; i++)
		{
			nodeWeights[i].targetWeight = 0f;
		}

		// Positions at or beyond either end clamp fully to the first or last node.
		if (position <= nodeList[0].Position)
		{
			//	First node
			nodeWeights[0].targetWeight = 1f;
		}
		else if (position >= nodeList[nodeCount - 1].Position)
		{
			//	Last node
			nodeWeights[nodeCount - 1].targetWeight = 1f;
		}
		else
		{
			for (int i = 0; i < nodeCount - 1; i++)
			{
				float positionA = nodeList[i].Position;
				float positionB = nodeList[i + 1].Position;

				if (position >= positionA && position <= positionB)
				{
					// Example: with node positions 0, 1 and 2 and a position of 1.25, the pair
					// found is nodes 1 and 2; lerp is 0.25, so their targets become 0.75 and 0.25.
					float lerp = Mathf.InverseLerp(positionA, positionB, position);

					nodeWeights[i].targetWeight = 1f - lerp;
					nodeWeights[i + 1].targetWeight = lerp;
					break;
				}
			}
		}

		// Raising InTransition here is what makes Update start moving the mixer weights.
		InTransition = true;
	}

	/// <summary>
	/// Snaps to the position by computing targets and copying them straight into the mixer and the
	/// current weights. InTransition stays set, so the next Update still checks every weight before
	/// it clears the flag and resets the blend speed.
	/// </summary>
	private void ApplyLayerPosition(float position)
	{
		blendPosition = position;
		if (NodeCount > 0)
		{
			int inputCount = animationMixer.GetInputCount();

			SetTargetLayerPosition(position);

			//	Set values and update blend weights
			for (int i = 0; i < inputCount; i++)
			{
				float targetWeight = nodeWeights[i].targetWeight;
				animationMixer.SetInputWeight(i, targetWeight);
				nodeWeights[i].currentWeight = targetWeight;
			}
		}
	}
	
	/// <summary>
	/// Disconnects and destroys every valid input of the owner; includeChildren decides whether
	/// playables feeding those inputs are destroyed too. The node collections are not touched, so
	/// callers pair this with ClearNodes.
	/// </summary>
	public void DestroyInputs(bool includeChildren)
	{
		int inputCount = playableOwner.GetInputCount();
		for (int i = 0; i < inputCount; i++)
		{
			Playable input = playableOwner.GetInput(i);
			if (input.IsValid())
			{
				playableOwner.DisconnectInput(i);
				playableGraph.DestroyPlayable(input, includeChildren);
			}
		}
	}
	
	/// <summary>
	/// Builds a node of the requested type at position 0 with no blend graph; TryGetOrCreateNode
	/// uses it for nodes created on demand.
	/// </summary>
	private AnimationPlayableNode CreateNode(PropertyName nodeId, AnimationNodeTypes nodeType, Action OnNodeComplete)
	{
		AnimationPlayableNode node;
		Playable nodeOwner;

		switch (nodeType)
		{
			case AnimationNodeTypes.Queue:
				ScriptPlayable<AnimationPlayableQueue> queueNode = ScriptPlayable<AnimationPlayableQueue>.Create(PlayableGraph);
				nodeOwner = queueNode;
				node = queueNode.GetBehaviour();
				break;
			case AnimationNodeTypes.BlendTree1D:
				ScriptPlayable<AnimationBlendTree1D> blendNode = ScriptPlayable<AnimationBlendTree1D>.Create(PlayableGraph);
				nodeOwner = blendNode;
				node = blendNode.GetBehaviour();
				break;
			case AnimationNodeTypes.BlendTree2D:
				ScriptPlayable<AnimationBlendTree2D> blend2DNode = ScriptPlayable<AnimationBlendTree2D>.Create(PlayableGraph);
				nodeOwner = blend2DNode;
				node = blend2DNode.GetBehaviour();
				break;
			// Types without their own script playable get a plain node object that reuses the
			// layer's owner as its playable instead of creating a new one.
			default:
				nodeOwner = playableOwner;
				node = new AnimationPlayableNode();
				break;
		}

		node.Initialize(PlayableGraph, nodeOwner, nodeId, nodeType, 0f, OnNodeComplete);

		AddNode(node);
		
		return node;
	}

	/// <summary>
	/// Builds a node from layer data: its id, type and position, plus the 1D or 2D blend graph for
	/// blend-tree types. The blend graph is set only after Initialize.
	/// </summary>
	private AnimationPlayableNode CreateNode(AnimationNodeData nodeData, Action OnNodeComplete)
	{
		AnimationPlayableNode node;
		Playable nodeOwner;

		PropertyName nodeId = nodeData.nodeId;
		AnimationNodeTypes nodeType = nodeData.nodeType;
		float position = nodeData.position;

		switch (nodeType)
		{
			case AnimationNodeTypes.Queue:
				ScriptPlayable<AnimationPlayableQueue> queueNode = ScriptPlayable<AnimationPlayableQueue>.Create(PlayableGraph);
				nodeOwner = queueNode;
				node = queueNode.GetBehaviour();
				node.Initialize(PlayableGraph, nodeOwner, nodeId, nodeType, position, OnNodeComplete);
				break;
			case AnimationNodeTypes.BlendTree1D:
				ScriptPlayable<AnimationBlendTree1D> blendNode = ScriptPlayable<AnimationBlendTree1D>.Create(PlayableGraph);
				AnimationBlendTree1D blendTree1D = blendNode.GetBehaviour();
				nodeOwner = blendNode;
				node = blendTree1D;
				node.Initialize(PlayableGraph, nodeOwner, nodeId, nodeType, position, OnNodeComplete);
				blendTree1D.SetBlendGraph(nodeData.blend1DGraph);
				break;
			case AnimationNodeTypes.BlendTree2D:
				ScriptPlayable<AnimationBlendTree2D> blend2DNode = ScriptPlayable<AnimationBlendTree2D>.Create(PlayableGraph);
				AnimationBlendTree2D blendTree2D = blend2DNode.GetBehaviour();
				nodeOwner = blend2DNode;
				node = blendTree2D;
				node.Initialize(PlayableGraph, nodeOwner, nodeId, nodeType, position, OnNodeComplete);
				blendTree2D.SetBlendGraph(nodeData.blend2DGraph);
				break;
			default:
				nodeOwner = playableOwner;
				node = new AnimationPlayableNode();
				node.Initialize(PlayableGraph, nodeOwner, nodeId, nodeType, position, OnNodeComplete);
				break;
		}

		//	Set output weight event
		AnimationNodeWeightFlags weightFlags = nodeData.weightFlags;

		// Nodes flagged with Output get SetOutputWeight as their callback, so they can drive this
		// layer's owner weight directly.
		if ((weightFlags & AnimationNodeWeightFlags.Output) == AnimationNodeWeightFlags.Output)
		{
			node.SetOutputWeightEvent(SetOutputWeight);
		}
		
		AddNode(node);
		
		return node;
	}
	
	//	Node Getters

	public bool TryGetBestWeightedNode(out AnimationPlayableNode node)
	{
		// Picks the node nearest to blendPosition within the pair that brackets it. With positions
		// 0, 1 and 2 and blendPosition 1.6, lerp is 0.6, so node 2 is returned. If no pair
		// brackets it, nodeIndex stays 0 and the first node is returned.
		if (HasNodes)
		{
			int nodeIndex = 0; 
			for (int i = 0; i < NodeCount - 1; i++)
			{
				float positionA = nodeList[i].Position;
				float positionB = nodeList[i + 1].Position;

				if (blendPosition >= positionA && blendPosition <= positionB)
				{
					//	Find blend position between positions
					float lerp = Mathf.InverseLerp(positionA, positionB, blendPosition);
					
					if (lerp < 0.5f)
					{
						nodeIndex = i;
					}
					else
					{
						nodeIndex = i + 1;
					}
					
					break;
				}
			}

			node = nodeList[nodeIndex];
			return true;
		}

		node = null;
		return false;
	}
	
	/// <summary>
	/// Looks up by NodeId through the dictionary; before any node exists it returns false without
	/// touching the uncreated collections.
	/// </summary>
	public bool TryGetNode(PropertyName nodeId, out AnimationPlayableNode node)
	{
		if (HasNodes)
		{
			return nodeDict.TryGetValue(nodeId, out node);
		}

		node = null;
		return false;
	}

	/// <summary>
	/// index counts only nodes of the given type, in list order. With nodes [Queue, BlendTree1D,
	/// Queue], index 1 of Queue returns the third entry.
	/// </summary>
	public bool TryGetNode(int index, AnimationNodeTypes nodeType, out AnimationPlayableNode node)
	{
		if (NodeCount > 0)
		{
			int nodeCount = NodeCount;
			int typeIndex = 0;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode typedNode = nodeList[i];
				if (typedNode.NodeType == nodeType)
				{
					if (index == typeIndex)
					{
						node = typedNode;
						return true;
					}
					typeIndex++;
				}
			}
		}

		node = null;
		return false;
	}

	/// <summary>
	/// Same type-indexed search as the non-generic overload, with the match cast to T; a node that
	/// is not a T comes back as null while the method still returns true.
	/// </summary>
	public bool TryGetNode<T>(int index, AnimationNodeTypes nodeType, out T node) where T : AnimationPlayableNode
	{
		if (NodeCount > 0)
		{
			int nodeCount = NodeCount;
			int typeIndex = 0;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode typedNode = nodeList[i];
				if (typedNode.NodeType == nodeType)
				{
					if (index == typeIndex)
					{
						node = typedNode as T;
						return true;
					}
					typeIndex++;
				}
			}
		}

		node = null;
		return false;
	}

	/// <summary>
	/// Returns the index-th node of nodeType if one exists; otherwise it creates one. The owner's
	/// existing inputs are first moved under a new mixer, and the new node is then added to that
	/// mixer at weight 1.
	/// </summary>
	private bool TryGetOrCreateNode<T>(int index, PropertyName nodeId, AnimationNodeTypes nodeType, Action OnNodeComplete,
			out T node) where T : AnimationPlayableNode
	{
		if (NodeCount > 0)
		{
			int nodeCount = NodeCount;
			int typeIndex = 0;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode typedNode = nodeList[i];
				if (typedNode.NodeType == nodeType)
				{
					if (index == typeIndex)
					{
						node = typedNode as T;
						return true;
					}
					typeIndex++;
				}
			}
		}
		
		//	Add new node
		if (!HasMixer)
		{
			animationMixer = CreateAndTransferMixer(0, 0, playableOwner, 1f);
			HasMixer = true;
		}
		
		node = CreateNode(nodeId, nodeType, OnNodeComplete) as T;

		animationMixer.AddInput(node.PlayableOwner, 0, 1f);
		// Keeps nodeWeights at least as long as the mixer's input list, so Update can index it for
		// every mixer input; new entries take the array element's default value.
		Array.Resize(ref nodeWeights, Mathf.Max(NodeCount, animationMixer.GetInputCount()));
		return true;
	}
	
	/// <summary>
	/// Creates the list and dictionary on the first node; until then HasNodes is false and
	/// NodeCount is 0, which is what keeps the fan-out loops from touching null collections.
	/// </summary>
	public void AddNode(AnimationPlayableNode node)
	{
		if (!HasNodes)
		{
			nodeList = new List<AnimationPlayableNode>();
			nodeDict = new Dictionary<PropertyName, AnimationPlayableNode>();
			HasNodes = true;
		}
		
		nodeList.Add(node);	
		nodeDict[node.NodeId] = node;
		NodeCount = nodeList.Count;
	}

	//	Node Blend/Bidirectional Functions

	private void TrySyncNode(AnimationPlayableNode node)
	{
		// The sync source is looked up once per fan-out call and then reused, so every node
		// changed in the same call is given the same playback time. If the sync layer has no node
		// or clip data, nodes are left unsynced.
		if (HasSyncLayer)
		{
			if (!HasSyncNodeData)
			{
				if (syncLayer.TryGetBestWeightedNode(out AnimationPlayableNode syncNode) &&
				    syncNode.TryGetClipPlaybackData(out AnimationClipPlayable data))
				{
					syncNodeData = data;
					HasSyncNodeData = true;
				}
				else
				{
					return;
				}
			}

			node.SetPlaybackTime(syncNodeData.GetTime());
		}
	}

	/// <summary>
	/// Called after each synced fan-out, so the next call reads the sync layer's current time again
	/// instead of a stale clip playable.
	/// </summary>
	private void ClearSyncNodeData()
	{
		if (HasSyncNodeData)
		{
			syncNodeData = default;
			HasSyncNodeData = false;
		}
	}

	/// <summary>
	/// Reads an element of the best-weighted node's blend position; with no nodes it returns false
	/// and value 0.
	/// </summary>
	public bool TryGetNodeBlendPositionElementValue(int elementIndex, out float value)
	{
		if (TryGetBestWeightedNode(out AnimationPlayableNode node))
		{
			return node.TryGetBlendPositionElementValue(elementIndex, out value);
		}

		value = 0f;
		return false;
	}
	
	/// <summary>
	/// Defaults to a gradual rather than instant change.
	/// </summary>
	public void SetNodeBlendPosition(PropertyName animationId)
	{
		SetNodeBlendPosition(animationId, false);
	}

	/// <summary>
	/// With a sync layer, only nodes that accept the animation id through TrySetBlendPosition are
	/// synced; without one, every node is told to set it directly.
	/// </summary>
	public void SetNodeBlendPosition(PropertyName animationId, bool instant)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TrySetBlendPosition(animationId, instant) )
					{
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					nodeList[i].SetBlendPosition(animationId, instant);
				}
			}
		}
	}

	public void SetNodeBlendPosition(float position)
	{
		SetNodeBlendPosition(position, false);
	}

	/// <summary>
	/// Same fan-out pattern, passing a blend speed to each node instead of an instant flag.
	/// </summary>
	public void SetNodeBlendPosition(float position, float blendSpeed)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TrySetBlendPosition(position, blendSpeed))
					{
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					nodeList[i].SetBlendPosition(position, blendSpeed);
				}
			}
		}
	}

	public void SetNodeBlendPosition(float position, bool instant)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < NodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TrySetBlendPosition(position, instant))
					{
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					nodeList[i].SetBlendPosition(position, instant);
				}
			}
		}
	}

	/// <summary>
	/// Playback speed is applied to a node before its time is synced, and in the synced branch only
	/// to nodes that accepted the position.
	/// </summary>
	public void SetNodeBlendPosition(float position, float animationSpeed, float blendSpeed)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TrySetBlendPosition(position, blendSpeed))
					{
						node.SetPlaybackSpeed(animationSpeed);
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					node.SetBlendPosition(position, blendSpeed);
					node.SetPlaybackSpeed(animationSpeed);
				}
			}
		}
	}

	/// <summary>
	/// Sets the position with the node's own default blending and also sets playback speed,
	/// following the same synced and unsynced split.
	/// </summary>
	public void SetNodeBlendPositionAndSpeed(float position, float animationSpeed)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TrySetBlendPosition(position))
					{
						node.SetPlaybackSpeed(animationSpeed);
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					node.SetBlendPosition(position);
					node.SetPlaybackSpeed(animationSpeed);
				}
			}
		}
	}

	/// <summary>
	/// Writes one component of each node's blend position; element 0 and 1 are used as X and Y by
	/// the helper overloads below.
	/// </summary>
	public void SetNodeBlendPositionElementValue(int elementIndex, float position, bool instant)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < NodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TrySetBlendPositionElementValue(elementIndex, position, instant))
					{
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					nodeList[i].SetBlendPositionElementValue(elementIndex, position, instant);
				}
			}
		}
	}

	/// <summary>
	/// Starts each node's transition toward the animation; in synced mode only the nodes that start
	/// a transition are time-aligned.
	/// </summary>
	public void StartNodeBlendTransition(PropertyName animationId)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TryPlayTransition(animationId))
					{
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					nodeList[i].PlayTransition(animationId);
				}
			}
		}
	}

	public void StartNodeBlendTransition(PropertyName animationId, float blendSpeed)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TryPlayTransition(animationId, blendSpeed))
					{
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					nodeList[i].PlayTransition(animationId, blendSpeed);
				}
			}
		}
	}

	/// <summary>
	/// Transition toward a numeric position at the given blend speed, fanned out like the other
	/// overloads.
	/// </summary>
	public void StartNodeBlendTransition(float position, float blendSpeed)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if (node.TryPlayTransition(position, blendSpeed))
					{
						TrySyncNode(node);
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					nodeList[i].PlayTransition(position, blendSpeed);
				}
			}
		}
	}

	/// <summary>
	/// Targets one node picked by type index instead of fanning out; the cached sync data is still
	/// cleared afterwards, so the next call reads fresh time.
	/// </summary>
	public void SetNodeBlendPosition(int nodeIndex, AnimationNodeTypes nodeType, PropertyName animationId, bool instant)
	{
		if (TryGetNode(nodeIndex, nodeType, out AnimationPlayableNode node))
		{
			if (HasSyncLayer)
			{
				if (node.TrySetBlendPosition(animationId, instant))
				{
					TrySyncNode(node);
				}

				ClearSyncNodeData();
			}
			else
			{
				node.SetBlendPosition(animationId, instant);
			}
		}
	}

	/// <summary>
	/// Single-node version of the element write, selected by type index.
	/// </summary>
	public void SetNodeBlendPositionElementValue(int nodeIndex, AnimationNodeTypes nodeType, int elementIndex,
			float value, bool instant)
	{
		if (TryGetNode(nodeIndex, nodeType, out AnimationPlayableNode node))
		{
			if (HasSyncLayer)
			{
				if (node.TrySetBlendPositionElementValue(elementIndex, value, instant))
				{
					TrySyncNode(node);
				}

				ClearSyncNodeData();
			}
			else
			{
				node.SetBlendPositionElementValue(elementIndex, value, instant);
			}
		}
	}

	/// <summary>
	/// Element index 0 is the X component.
	/// </summary>
	public void SetNodeBlendPositionX(int nodeIndex, AnimationNodeTypes nodeType, float value, bool instant)
	{
		SetNodeBlendPositionElementValue(nodeIndex, nodeType, 0, value, instant);
	}

	/// <summary>
	/// Element index 1 is the Y component.
	/// </summary>
	public void SetNodeBlendPositionY(int nodeIndex, AnimationNodeTypes nodeType, float value, bool instant)
	{
		SetNodeBlendPositionElementValue(nodeIndex, nodeType, 1, value, instant);
	}

	/// <summary>
	/// Unlike the type-wide Vector2 overloads, this one defaults to an instant change.
	/// </summary>
	public void SetNodeBlendPosition(int nodeIndex, AnimationNodeTypes nodeType, Vector2 value)
	{
		SetNodeBlendPosition(nodeIndex, nodeType, value, true);
	}

	public void SetNodeBlendPosition(int nodeIndex, AnimationNodeTypes nodeType, Vector2 value, bool instant)
	{
		if (TryGetNode(nodeIndex, nodeType, out AnimationPlayableNode node))
		{
			if (HasSyncLayer)
			{
				if (node.TrySetBlendPosition(value, instant))
				{
					TrySyncNode(node);
				}

				ClearSyncNodeData();
			}
			else
			{
				node.SetBlendPosition(value, instant);
			}
		}
	}

	/// <summary>
	/// A missing node at that type index is ignored.
	/// </summary>
	public void SetNodeBlendSpeed(int nodeIndex, AnimationNodeTypes nodeType, float speed)
	{
		if (TryGetNode(nodeIndex, nodeType, out AnimationPlayableNode node))
		{
			node.SetBlendSpeed(speed);
		}
	}

	/// <summary>
	/// Has no HasNodes guard; it relies on NodeCount being 0 before any node is added, so the loop
	/// does not run then.
	/// </summary>
	public void SetNodeSpeedMultiplier(float speed)
	{
		int nodeCount = NodeCount;
		for (int i = 0; i < nodeCount; i++)
		{
			nodeList[i].SetSpeedMultiplier(speed);
		}
	}

	/// <summary>
	/// Type-wide X setter that defaults to a gradual change.
	/// </summary>
	public void SetNodeTypeBlendPositionX(AnimationNodeTypes nodeType, float value)
	{
		SetNodeTypeBlendPositionX(nodeType, value, false);
	}

	public void SetNodeTypeBlendPositionX(AnimationNodeTypes nodeType, float value, bool instant)
	{
		SetNodeTypeBlendPositionElementValue(nodeType, 0, value, instant);
	}

	public void SetNodeTypeBlendPositionY(AnimationNodeTypes nodeType, float value)
	{
		SetNodeTypeBlendPositionY(nodeType, value, false);
	}

	public void SetNodeTypeBlendPositionY(AnimationNodeTypes nodeType, float value, bool instant)
	{
		SetNodeTypeBlendPositionElementValue(nodeType, 1, value, instant);
	}

	/// <summary>
	/// A node matches only when it has every flag in nodeType. If nodeType has no flags set, the
	/// test passes for every node.
	/// </summary>
	public void SetNodeTypeBlendPositionElementValue(AnimationNodeTypes nodeType, int elementIndex, float value,
		bool instant)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if ((nodeType & node.NodeType) == nodeType)
					{
						if (node.TrySetBlendPositionElementValue(elementIndex, value, instant))
						{
							TrySyncNode(node);
						}
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if ((nodeType & node.NodeType) == nodeType)
					{
						node.SetBlendPositionElementValue(elementIndex, value, instant);
					}
				}
			}
		}
	}

	/// <summary>
	/// Both overloads default to a gradual change.
	/// </summary>
	public void SetNodeTypeBlendPosition(AnimationNodeTypes nodeType, Vector2 value)
	{
		SetNodeTypeBlendPosition(nodeType, value, false);
	}

	public void SetNodeTypeBlendPosition(AnimationNodeTypes nodeType, float valueX, float valueY)
	{
		SetNodeTypeBlendPosition(nodeType, valueX, valueY, false);
	}

	public void SetNodeTypeBlendPosition(AnimationNodeTypes nodeType, float valueX, float valueY, bool instant)
	{
		SetNodeTypeBlendPosition(nodeType, new Vector2(valueX, valueY), instant);
	}

	/// <summary>
	/// Same all-flags match as the element overload, applied to a full 2D blend position.
	/// </summary>
	public void SetNodeTypeBlendPosition(AnimationNodeTypes nodeType, Vector2 value, bool instant)
	{
		if (HasNodes)
		{
			if (HasSyncLayer)
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if ((nodeType & node.NodeType) == nodeType)
					{
						if (node.TrySetBlendPosition(value, instant))
						{
							TrySyncNode(node);
						}
					}
				}

				ClearSyncNodeData();
			}
			else
			{
				int nodeCount = NodeCount;
				for (int i = 0; i < nodeCount; i++)
				{
					AnimationPlayableNode node = nodeList[i];
					if ((nodeType & node.NodeType) == nodeType)
					{
						node.SetBlendPosition(value, instant);
					}
				}
			}
		}
	}

	/// <summary>
	/// Sets blend speed on every node that has all flags in nodeType.
	/// </summary>
	public void SetNodeTypeBlendSpeed(AnimationNodeTypes nodeType, float speed)
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode node = nodeList[i];
				if ((nodeType & node.NodeType) == nodeType)
				{
					node.SetBlendSpeed(speed);
				}
			}
		}
	}

	/// <summary>
	/// Same all-flags match, applied to the speed multiplier.
	/// </summary>
	public void SetNodeTypeSpeedMultiplier(AnimationNodeTypes nodeType, float speed)
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode node = nodeList[i];
				if ((nodeType & node.NodeType) == nodeType)
				{
					node.SetSpeedMultiplier(speed);
				}
			}
		}
	}

	/// <summary>
	/// Calls Progress on every node, whatever its type.
	/// </summary>
	public void ProgressNodeAction()
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < NodeCount; i++)
			{
				nodeList[i].Progress();
			}
		}
	}

	/// <summary>
	/// Unlike the SetNodeType methods, a node matches here when all of its own type flags are
	/// included in nodeTypes, so a mask that combines several types reaches nodes of each of them.
	/// </summary>
	public void ProgressNodeAction(AnimationNodeTypes nodeTypes)
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode node = nodeList[i];
				if ((nodeTypes & node.NodeType) == node.NodeType)
				{
					node.Progress();
				}
			}
		}
	}

	/// <summary>
	/// Interrupts every node regardless of type.
	/// </summary>
	public void InterruptNodeAction()
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				nodeList[i].Interrupt();
			}
		}
	}

	/// <summary>
	/// Uses the same node-flags-contained-in-mask test as the typed ProgressNodeAction.
	/// </summary>
	public void InterruptNodeAction(AnimationNodeTypes nodeTypes)
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode node = nodeList[i];
				if ((nodeTypes & node.NodeType) == node.NodeType)
				{
					node.Interrupt();
				}
			}
		}
	}

	/// <summary>
	/// Stops every node over the given duration with no completion callback.
	/// </summary>
	public void StopNodeAction(float duration)
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				nodeList[i].Stop(duration, null);
			}
		}
	}

	public void StopNodeAction(int nodeIndex, AnimationNodeTypes nodeTypes, float duration)
	{
		StopNodeAction(nodeIndex, nodeTypes, duration, null);
	}

	/// <summary>
	/// OnComplete is passed to the single node found; if none exists at that type index the
	/// callback is never invoked.
	/// </summary>
	public void StopNodeAction(int nodeIndex, AnimationNodeTypes nodeTypes, float duration, Action OnComplete)
	{
		if (TryGetNode(nodeIndex, nodeTypes, out AnimationPlayableNode node))
		{
			node.Stop(duration, OnComplete);
		}
	}

	public void StopNodeAction(AnimationNodeTypes nodeTypes, float duration)
	{
		StopNodeAction(nodeTypes, duration, null);
	}

	/// <summary>
	/// The same OnComplete is passed to every matching node, so it can be invoked once per node.
	/// </summary>
	public void StopNodeAction(AnimationNodeTypes nodeTypes, float duration, Action OnComplete)
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode node = nodeList[i];
				if ((nodeTypes & node.NodeType) == node.NodeType)
				{
					node.Stop(duration, OnComplete);
				}
			}
		}
	}

	public void StopNodeAction(AnimationNodeTypes nodeTypes, bool instant)
	{
		StopNodeAction(nodeTypes, instant, null);
	}

	/// <summary>
	/// Instant-flag version of the typed stop, with the same mask test and a callback passed to
	/// each node.
	/// </summary>
	public void StopNodeAction(AnimationNodeTypes nodeTypes, bool instant, Action OnComplete)
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode node = nodeList[i];
				if ((nodeTypes & node.NodeType) == node.NodeType)
				{
					node.Stop(instant, OnComplete);
				}
			}
		}
	}

	/// <summary>
	/// Calls Clear on each node; the node list itself is kept.
	/// </summary>
	public void ClearNodeAction()
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				nodeList[i].Clear();
			}
		}
	}

	public void ClearNodeAction(AnimationNodeTypes nodeTypes)
	{
		if (HasNodes)
		{
			int nodeCount = NodeCount;
			for (int i = 0; i < nodeCount; i++)
			{
				AnimationPlayableNode node = nodeList[i];
				if ((nodeTypes & node.NodeType) == node.NodeType)
				{
					node.Clear();
				}
			}
		}
	}

	/// <summary>
	/// Only forgets the nodes; their playables stay in the graph until DestroyInputs removes them,
	/// which is the order SetLayerData uses.
	/// </summary>
	public void ClearNodes()
	{
		if (HasNodes)
		{
			NodeCount = 0;
			nodeList.Clear();
			nodeDict.Clear();
		}
	}

	//	PlayableBehaviour
	public override void PrepareFrame(Playable playable, FrameData info)
	{
		// While the game is paused no fades or weight blends advance; otherwise delta time is
		// scaled by the playable's effective speed before Update runs.
		if (GameManager.IsPaused)
		{
			return;
		}

		Update(info.deltaTime * info.effectiveSpeed);
	}
}
}
