/*
 * Provides a PlayableBehaviour base for animation nodes. Initialize stores the graph, the owner
 * playable, the id, the type and the position, then calls the OnInitialize hook, where a subclass
 * can build its mixer with CreateMixer. Most playback, blend, transition and stop methods here are
 * empty virtuals or return false or zero, so a caller can issue them on any node and only
 * subclasses that override them react. Output weight goes to OnOutputWeight when it is set, and
 * otherwise to the owner playable. Complete invokes the completion callback first and then Stop.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Elnevel.Utility;

namespace Elnevel.Animation
{
	public struct AnimationPlayableNodeParams
	{
		public AnimationPlayableNodeParamFlags flags;
		public PropertyName blendClipId;
		public Vector2 blendPosition;
		public float blendSpeed;
		public float animationSpeed;
		public bool instant;

		/// <summary>
		/// True only when every bit of the given mask is set, so a combined mask needs all of its
		/// bits and not just one.
		/// </summary>
		public bool HasFlag( AnimationPlayableNodeParamFlags flag )
		{
			return ( this.flags & flag ) == flag;
		}

		/// <summary>
		/// Speeds reset to 1 rather than 0, so a cleared struct plays at normal rate, unlike a
		/// default-constructed one whose speeds are 0.
		/// </summary>
		public void Clear()
		{
			this.flags = AnimationPlayableNodeParamFlags.None;
			this.blendClipId = 0;
			this.blendPosition = default;
			this.blendSpeed = 1f;
			this.animationSpeed = 1f;
			this.instant = false;
		}
	}

	public struct AnimationPlayableParam
	{
		public string paramId;
		public float floatValue;
		private int paramHash;

		public AnimationPlayableParam( string paramId, float floatValue )
		{
			this.paramId = paramId;
			this.floatValue = floatValue;
			// Hashed once here with Animator.StringToHash so the string is not rehashed on each
			// use.
			this.paramHash = Animator.StringToHash( paramId );
		}
	}

	public class AnimationPlayableNode : PlayableBehaviour
	{
		/// <summary>
		/// Replaced by Initialize and invoked by Complete before Stop runs.
		/// </summary>
		public Action OnNodeComplete;
		/// <summary>
		/// When set, it receives every output weight in place of the owner playable.
		/// </summary>
		public Action<float> OnOutputWeight;

		protected PropertyName nodeId;
		protected AnimationNodeTypes nodeType;
		protected float position;
		protected float speedMultiplier = 1f;

		protected AnimationMixerPlayable animationMixer;

		private PlayableGraph playableGraph;
		private Playable playableOwner;

		public Playable PlayableOwner { get { return playableOwner; } }
		public PropertyName NodeId { get { return nodeId; } }
		public AnimationNodeTypes NodeType { get { return nodeType; } }
		public float Position { get { return position; } }

		protected PlayableGraph PlayableGraph { get { return playableGraph; } }

		/// <summary>
		/// Must run before any other member, since CreateMixer and the weight methods use the
		/// stored graph and owner. OnInitialize is called last so a subclass sees these fields
		/// already filled in.
		/// </summary>
		public void Initialize( PlayableGraph playableGraph, Playable playableOwner, PropertyName nodeId, AnimationNodeTypes nodeType, float position, Action OnNodeComplete )
		{
			this.playableGraph = playableGraph;
			this.playableOwner = playableOwner;
			this.nodeId = nodeId;
			this.nodeType = nodeType;
			this.position = position;
			this.OnNodeComplete = OnNodeComplete;

			// Reset so a reused node does not keep a multiplier from an earlier run.
			this.speedMultiplier = 1f;

			OnInitialize( playableGraph, playableOwner );
		}

		/// <summary>
		/// Routes to the handler when one is set, otherwise to the owner's blend-weight extension.
		/// SetOutputWeight below follows the same routing but calls a different owner method.
		/// </summary>
		public void BlendOutputWeight( float weight )
		{
			if ( OnOutputWeight != null )
				OnOutputWeight( weight );
			else
				playableOwner.BlendOutputWeight( weight );
		}
		
		public void SetOutputWeightEvent( Action<float> OnOutputWeightEvent )
		{
			OnOutputWeight = OnOutputWeightEvent;
		}

		public void SetOutputWeight( float weight )
		{
			if ( OnOutputWeight != null )
				OnOutputWeight( weight );
			else
				playableOwner.SetOuputWeight( weight );
		}

		protected virtual void OnInitialize( PlayableGraph playableGraph, Playable playableOwner )
		{

		}

		/// <summary>
		/// Creates a mixer with clipCount inputs and connects its outputIndex output to the owner's
		/// inputIndex input at the given weight. The owner must already have that input slot; for
		/// example, the queue sets one input and then connects at 0.
		/// </summary>
		protected AnimationMixerPlayable CreateMixer( int inputIndex, int outputIndex, int clipCount, float weight )
		{
			AnimationMixerPlayable animationMixer = AnimationMixerPlayable.Create( playableGraph, clipCount );
			PlayableOwner.ConnectInput( inputIndex, animationMixer, outputIndex, weight );
			return animationMixer;
		}

		/// <summary>
		/// The base has no clip, so it returns false with a default playable.
		/// </summary>
		public virtual bool TryGetClipPlaybackData( out AnimationClipPlayable clipPlayable )
		{
			clipPlayable = new AnimationClipPlayable();
			return false;
		}

		public virtual float GetPlaybackTime()
		{
			return 0f;
		}

		public virtual void SetPlaybackTime( double time )
		{

		}

		public virtual void SetPlaybackTime( double time, double speed )
		{

		}

		public virtual float GetPlaybackSpeed()
		{
			return speedMultiplier;
		}

		public void SetPlaybackSpeed( float speed )
		{

		}

		/// <summary>
		/// Forwards with instant false; nothing happens unless a subclass overrides the bool
		/// overload.
		/// </summary>
		public virtual void SetBlendPosition( PropertyName animationId )
		{
			SetBlendPosition( animationId, false );
		}

		public virtual void SetBlendPosition( PropertyName animationId, float blendSpeed )
		{

		}

		public virtual void SetBlendPosition( PropertyName animationId, bool instant )
		{

		}

		public void SetBlendPosition( float value )
		{
			SetBlendPosition( value, false );
		}

		public virtual void SetBlendPosition( float value, float blendSpeed )
		{

		}

		public virtual void SetBlendPosition( float value, bool instant )
		{

		}

		public virtual void SetBlendPositionElementValue( int elementIndex, float value )
		{
			SetBlendPositionElementValue( elementIndex, value, false );
		}

		public virtual void SetBlendPositionElementValue( int elementIndex, float value, float blendSpeed )
		{

		}

		public virtual void SetBlendPositionElementValue( int elementIndex, float value, bool instant )
		{

		}

		public void SetBlendPosition( Vector2 value )
		{
			SetBlendPosition( value, false );
		}

		public virtual void SetBlendPosition( Vector2 value, float blendSpeed )
		{

		}

		public virtual void SetBlendPosition( Vector2 value, bool instant )
		{

		}

		public virtual bool TryGetBlendPositionElementValue( int elementIndex, out float value )
		{
			value = 0f;
			return false;
		}

		public virtual bool TrySetBlendPosition( PropertyName animationId )
		{
			return false;
		}

		public virtual bool TrySetBlendPosition( PropertyName animationId, bool instant )
		{
			return false;
		}

		/// <summary>
		/// Forwards with instant false, so an override of the bool overload covers both calls.
		/// </summary>
		public virtual bool TrySetBlendPosition( float value )
		{
			return TrySetBlendPosition( value, false );
		}

		public virtual bool TrySetBlendPosition( float value, float blendSpeed )
		{
			return false;
		}

		public virtual bool TrySetBlendPosition( float value, bool instant )
		{
			return false;
		}

		public virtual bool TrySetBlendPosition( Vector2 value )
		{
			return TrySetBlendPosition( value, false );
		}

		public virtual bool TrySetBlendPosition( Vector2 value, bool instant )
		{
			return false;
		}

		public bool TrySetBlendPositionElementValue( int elementIndex, float value )
		{
			return TrySetBlendPositionElementValue( elementIndex, value, false );
		}

		public virtual bool TrySetBlendPositionElementValue( int elementIndex, float value, float blendSpeed )
		{
			return false;
		}

		public virtual bool TrySetBlendPositionElementValue( int elementIndex, float value, bool instant )
		{
			return false;
		}

		public virtual void SetBlendSpeed( float speed )
		{

		}

		/// <summary>
		/// Stored only; subclasses read it when they advance time, for example by scaling clip
		/// speed in the queue.
		/// </summary>
		public virtual void SetSpeedMultiplier( float value )
		{
			this.speedMultiplier = value;
		}

		public virtual void PlayTransition( PropertyName animationId )
		{
		}

		public virtual void PlayTransition( PropertyName animationId, float speed )
		{

		}

		public virtual void PlayTransition( float position, float speed )
		{

		}

		public virtual bool TryPlayTransition( PropertyName animationId )
		{
			return false;
		}

		public virtual bool TryPlayTransition( PropertyName animationId, float speed )
		{
			return false;
		}

		public virtual bool TryPlayTransition( float position, float speed )
		{
			return false;
		}

		public virtual void Progress()
		{
		}

		public virtual void Interrupt()
		{
		}

		public virtual void Stop()
		{

		}

		public virtual void Stop( float duration, Action OnComplete )
		{

		}

		public virtual void Stop( bool instant, Action OnComplete )
		{

		}

		public virtual void Clear()
		{

		}

		/// <summary>
		/// The callback runs before Stop, so it sees the node still in its playing state.
		/// </summary>
		public void Complete()
		{
			if ( OnNodeComplete != null )
				OnNodeComplete();

			Stop();
		}

		/// <summary>
		/// Does nothing for an invalid child. Otherwise it disconnects the owner input first and
		/// then destroys the child, and destroyChildren also destroys that child's own inputs.
		/// </summary>
		protected void DestroyInput( int inputIndex, Playable childPlayable, bool destroyChildren )
		{
			if ( childPlayable.IsValid() )
			{
				PlayableOwner.DisconnectInput( inputIndex );
				PlayableGraph.DestroyPlayable( childPlayable, destroyChildren );
			}
		}
	}
}
