/*
 * Plays one AnimationClip at a time through a two-input mixer, swapping inputs on each new clip so
 * the new clip can crossfade over the previous one, and holds a FIFO of clips waiting behind the
 * current one. PlayClip applies the order rules: None ignores a request while a same or
 * higher-priority clip runs, and Queue enqueues while busy. It then sets clip time and speed and
 * starts a blend-in. PrepareFrame drives Update each frame: clipTimer counts down by speed, the
 * blend timers advance, a blend-out starts near the end, and at the end the next queued clip plays
 * or the wrap mode applies. AnimationPlayProperty is serialized configuration whose string ids are
 * hashed lazily, and AnimationPlayParameters carries values into PlayClip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Elnevel.AI;
using Elnevel.Utility;

namespace Elnevel.Animation
{ 
	/// <summary>
	/// Each SetParameters overload fills a different subset. The string-based property sets
	/// layerId, the AI property sets layerIdFlags and nodeId, and clip data sets neither the
	/// animation id nor the order flags.
	/// </summary>
	public struct AnimationPlayParameters
	{
		public int animationId;
		public int layerId;
		public int layerPropertyId;
		public int layerIdFlags;
		public int nodeId;
		public AnimationLayerActionFlags layerActionFlags;
		public AnimationBlendLayerMode layerBlendMode;

		public AnimationWrapFlags wrapMode;
		public Vector2 position;
		public float speed;
		public float time;
		public int priority;
		public AnimationOrderFlags orderFlags;
		public AnimationBlendFlags blendFlags;
		public AnimationPlayableTransitionParams enterTransition;
		public AnimationPlayableTransitionParams exitTransition;

		public bool HasActionFlag( AnimationLayerActionFlags flags )
		{
			return ( this.layerActionFlags & flags ) == flags;
		}

		public void SetParameters( AnimationPlayProperty property )
		{
			// GetAnimationHash picks at random when several ids are configured, so two calls on
			// the same property can yield different animations.
			this.animationId = property.GetAnimationHash();
			this.layerId = property.LayerId;
			this.layerPropertyId = property.LayerPropertyId;
			this.layerBlendMode = AnimationBlendLayerMode.Override;
			this.layerActionFlags = property.LayerActionFlags;
			this.position = property.LayerPosition;
			this.wrapMode = property.WrapMode;
			this.speed = property.Speed;
			this.time = property.Time;
			this.priority = property.Priority;
			this.orderFlags = property.OrderFlags;
			this.blendFlags = property.BlendFlags;
			this.enterTransition = property.EnterTransition;
			this.exitTransition = property.ExitTransition;
		}

		public void SetParameters( AIAnimationPlayProperty property )
		{
			this.animationId = property.GetAnimationHash();
			this.layerIdFlags = ( int ) property.Layer;
			this.layerBlendMode = property.LayerMode;
			this.layerPropertyId = property.LayerPropertyId;
			this.layerActionFlags = property.LayerActionFlags;
			// Taken from the id's GetHashCode, not from Animator.StringToHash.
			this.nodeId = property.NodeId.GetHashCode();
			this.position = property.Position;
			this.wrapMode = property.WrapMode;
			this.speed = property.Speed;
			this.time = property.Time;
			this.priority = property.Priority;
			this.orderFlags = property.OrderFlags;
			this.blendFlags = property.BlendFlags;
			this.enterTransition = property.EnterTransition;
			this.exitTransition = property.ExitTransition;
		}

		/// <summary>
		/// animationId and orderFlags keep their previous values, so callers such as
		/// TryPlayNextClip set orderFlags afterwards.
		/// </summary>
		public void SetParameters( AnimationPlayableClipData data )
		{
			this.layerId = 0;
			this.layerBlendMode = AnimationBlendLayerMode.Override;
			this.layerPropertyId = 0;
			this.layerActionFlags = AnimationLayerActionFlags.None;
			this.nodeId = 0;
			this.position = default;
			this.wrapMode = data.wrapMode;
			this.speed = data.speed;
			this.time = data.time;
			this.priority = data.priority;
			this.blendFlags = data.blendFlags;
			this.enterTransition = data.enterTransition;
			this.exitTransition = data.exitTransition;
		}

		/// <summary>
		/// orderFlags and layerIdFlags are left as they were. Speed returns to 1 so a cleared
		/// struct plays at normal rate.
		/// </summary>
		public void Clear()
		{
			this.animationId = 0;
			this.layerId = 0;
			this.layerBlendMode = AnimationBlendLayerMode.Override;
			this.layerPropertyId = 0;
			this.layerActionFlags = AnimationLayerActionFlags.None;
			this.nodeId = 0;
			this.position = default;
			this.wrapMode = AnimationWrapFlags.None;
			this.speed = 1f;
			this.time = 0f;
			this.priority = 0;
			this.blendFlags = AnimationBlendFlags.None;
			this.enterTransition = default;
			this.exitTransition = default;
		}
	}

	/// <summary>
	/// The hash fields are not serialized, so they are rebuilt on first access after load through
	/// CacheAnimationHash.
	/// </summary>
	[System.Serializable]
	public class AnimationPlayProperty
	{
		[SerializeField] private string propertyId;
		[SerializeField] private AnimationPlayPropertyMode actionType;
		[SerializeField] private string layerId = "layer_action_additive";
		[SerializeField] private string[] animationIds;
		[SerializeField] private string layerPropertyId;
		[SerializeField, EnumMask] private AnimationLayerActionFlags layerActionFlags;
		[SerializeField] private AnimationWrapFlags wrapMode;
		[SerializeField] private Vector2 layerPosition;
		[SerializeField] private float speed = 1f;
		[SerializeField] private float time;
		[SerializeField] private int priority;
		[SerializeField] private AnimationOrderFlags orderFlags;
		[SerializeField, EnumMask] private AnimationBlendFlags blendFlags;
		[SerializeField] private AnimationPlayableTransitionParams enterTransition;
		[SerializeField] private AnimationPlayableTransitionParams exitTransition;

		private int layerHash;
		private int layerPropertyHash;
		private int[] animationHash;

		public string PropertyId { get { return propertyId; } }
		public AnimationPlayPropertyMode ActionType { get { return actionType; } }
		public int LayerId { get { return GetLayerHash(); } }
		public string LayerName { get { return this.layerId; } }
		public int LayerPropertyId { get { return GetLayerPropertyHash(); } }
		public AnimationLayerActionFlags LayerActionFlags { get { return layerActionFlags; } }
		public Vector2 LayerPosition { get { return layerPosition; } }
		public AnimationWrapFlags WrapMode { get { return wrapMode; } }
		public float Speed { get { return speed; } }
		public float Time { get { return time; } }
		public int Priority { get { return priority; } }
		public AnimationOrderFlags OrderFlags { get { return orderFlags; } }
		public AnimationBlendFlags BlendFlags { get { return blendFlags; } }
		public AnimationPlayableTransitionParams EnterTransition { get { return enterTransition; } }
		public AnimationPlayableTransitionParams ExitTransition { get { return exitTransition; } }

		private bool HasAnimationIdHash { get; set; }
		private int HashCount { get; set; }

		/// <summary>
		/// This is a plain serializable class and not a MonoBehaviour, so Unity does not call this
		/// itself; its owner must forward OnValidate so that edited ids are rehashed on the next
		/// read.
		/// </summary>
		public void OnValidate()
		{
			if ( HasAnimationIdHash )
			{
				this.layerHash = 0;
				this.layerPropertyHash = 0;
				this.animationHash = null;
				this.HashCount = 0;
				this.HasAnimationIdHash = false;
			}
		}

		/// <summary>
		/// With no ids it returns 0; with one id it returns that hash; with several it returns a
		/// random entry. An empty id string was cached as -1, so ids ["a", ""] can return -1.
		/// </summary>
		public int GetAnimationHash()
		{
			if ( !HasAnimationIdHash )
				CacheAnimationHash();

			int hashIndex = 0;
			if ( HashCount > 0 )
			{
				if ( HashCount > 1 )
					hashIndex = MathHelper.RandomInt( 0, HashCount );

				return animationHash[hashIndex];
			}

			return 0;
		}

		/// <summary>
		/// The index is not range-checked, so an index past the array throws when at least one id
		/// exists.
		/// </summary>
		public int GetAnimationHash( int index )
		{
			if ( !HasAnimationIdHash )
				CacheAnimationHash();

			if ( HashCount > 0 )
				return animationHash[index];

			return 0;
		}

		private int GetLayerHash()
		{
			if ( !HasAnimationIdHash )
				CacheAnimationHash();

			return layerHash;
		}

		private int GetLayerPropertyHash()
		{
			if ( !HasAnimationIdHash )
				CacheAnimationHash();

			return layerPropertyHash;
		}

		/// <summary>
		/// Empty or null ids hash to -1, while empty layer strings hash to 0. HashCount and the
		/// flag are set last, after the array is filled.
		/// </summary>
		private void CacheAnimationHash()
		{
			this.layerHash = !string.IsNullOrEmpty( this.layerId ) ? Animator.StringToHash( layerId ) : 0;
			this.layerPropertyHash = !string.IsNullOrEmpty( this.layerPropertyId ) ? Animator.StringToHash( layerPropertyId ) : 0;

			int idCount = this.animationIds.Length;

			this.animationHash = new int[animationIds.Length];

			for ( int i = 0; i < idCount; i++ )
			{
				string animationId = animationIds[i];
				int hash = !string.IsNullOrEmpty( animationId ) ? Animator.StringToHash( animationId ) : -1;
				animationHash[i] = hash;
			}

			this.HashCount = idCount;
			this.HasAnimationIdHash = true;
		}
	}

	[System.Serializable]
	public class AnimationQueueProperty
	{
		[SerializeField] private bool controlLayerOutput;

		public bool ControlLayerOutput { get { return controlLayerOutput; } }
	}

	[System.Serializable]
	public struct AnimationPlayableTransitionParams
	{
		public bool enabled;
		public float transitionTime;
		public bool isFixedDuration;

		public AnimationPlayableTransitionParams( bool enabled, float transitionTime, bool isFixedDuration )
		{
			this.enabled = enabled;
			this.transitionTime = transitionTime;
			this.isFixedDuration = isFixedDuration;
		}

		public bool Enabled { get { return enabled; } }
		public float TransitionTime { get { return transitionTime; } }
		public bool IsFixedDuration { get { return isFixedDuration; } }

		/// <summary>
		/// A fixed duration is used as seconds; otherwise transitionTime is a fraction of the clip.
		/// For example, 0.2 with a 2 s clip gives 0.4 s. A negative result is made positive.
		/// </summary>
		public float GetBlendDuration( float clipDuration )
		{
			float duration = transitionTime;

			if ( !isFixedDuration )
				duration = clipDuration * transitionTime;

			if ( duration < 0f )
				duration = Mathf.Abs( duration );

			return duration;
		}
	}

	public class AnimationPlayableQueue : AnimationPlayableNode
	{
		public Action OnBlendInComplete;

		/// <summary>
		/// Default blend length is the smaller of 0.1 s and a quarter of the clip: a 0.2 s clip
		/// gives min(0.1, 0.05) = 0.05 s.
		/// </summary>
		private const float blendTimeMax = 0.1f;
		private const float blendClipLengthMax = 0.25f;

		private const AnimationBlendFlags defaultBlendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;

		/// <summary>
		/// When true, ApplyBlendWeight splits weight between the two mixer inputs; when false, it
		/// fades the whole node output instead.
		/// </summary>
		private bool isCrossfading;

		/// <summary>
		/// targetInput holds the current clip and lastInput the previous one. Starting at 1 and 0
		/// means the first swap in PlayClip puts the first clip on input 0.
		/// </summary>
		private int targetInput = 1;
		private int lastInput;
		private bool isExiting;
		/// <summary>
		/// Remaining clip time. It is counted down by delta times speed, and a value above 0 means
		/// playing.
		/// </summary>
		private float clipTimer;

		public bool ShouldPlay { get { return ( clipTimer > 0f || ( HasCreatedQueue && clipQueue.Count > 0 ) ); } }
		public bool IsPlaying { get { return clipTimer > 0f; } }

		private bool HasCreatedQueue { get; set; }

		private AnimationClipPlayable clipPlayable;

		private AnimationPlayParameters animParams;
		private AnimationPlayableClipData clipData;
		private AnimationPlayableClipData queueClipData;
		private Queue<AnimationPlayableClipData> clipQueue;

		private AnimationBlendTimer blendInTimer;
		private AnimationBlendTimer blendOutTimer;

		/// <summary>
		/// The owner gets one input, fed by a two-input mixer at full weight; PlayClip alternates
		/// between the mixer's inputs 0 and 1.
		/// </summary>
		protected override void OnInitialize( PlayableGraph playableGraph, Playable playableOwner )
		{
			this.blendInTimer = new AnimationBlendTimer( 0f );
			this.blendOutTimer = new AnimationBlendTimer( 0f );

			playableOwner.SetInputCount( 1 );

			this.animationMixer = CreateMixer( 0, 0, 2, 1f );
		}

		public override void Progress()
		{
			TryPlayNextClip();
		}

		/// <summary>
		/// A dequeued clip is forced to Interrupt so PlayClip skips both the None and Queue checks
		/// and starts it at once. Layer fields are zeroed by SetParameters, and animationId keeps
		/// its old value.
		/// </summary>
		public bool TryPlayNextClip()
		{
			if ( HasCreatedQueue && clipQueue.TryDequeue( out AnimationPlayableClipData queue ) )
			{
				animParams.SetParameters( queue );
				animParams.orderFlags = AnimationOrderFlags.Interrupt;

				PlayClip( queue.clip, animParams, queue.OnComplete );
				return true;
			}

			return false;
		}

		/// <summary>
		/// The switch matches exact values, so Interrupt or any combined flag value falls through
		/// to immediate playback.
		/// </summary>
		public void PlayClip( AnimationClip clip, AnimationPlayParameters animParams, Action OnComplete )
		{
			PlayState playState = PlayableOwner.GetPlayState();

			// Stays true unless the current clip playable is valid and already holds this clip.
			// When true, a new playable is built on the other input; when false, the existing one
			// is rewound in place with no blend.
			bool usingSameClip = true;
			if ( clipPlayable.IsValid() && clipPlayable.GetAnimationClip() == clip )
				usingSameClip = false;

			switch ( animParams.orderFlags )
			{
				case AnimationOrderFlags.None:
				{
					if ( clipTimer > 0f )
					{
						if ( this.clipData.clip == clip )
							return;

						if ( this.clipData.priority > animParams.priority )
							return;
					}
				}
				break;

				case AnimationOrderFlags.Queue:
				{
					if ( clipTimer > 0f || ( HasCreatedQueue && clipQueue.Count > 0 ) )
					{
						if ( !HasCreatedQueue )
						{
							this.clipQueue = new Queue<AnimationPlayableClipData>();
							this.HasCreatedQueue = true;
						}

						this.queueClipData = new AnimationPlayableClipData( clip,
																animParams.wrapMode,
																animParams.speed,
																animParams.time,
																animParams.priority,
																animParams.blendFlags,
																animParams.enterTransition,
																animParams.exitTransition,
																OnComplete );

						clipQueue.Enqueue( this.queueClipData );
						return;
					}
				}
				break;
			}

			bool shouldBlend = false;
			if ( usingSameClip )
			{
				// Alternate inputs when using a different clip.
				int temp = this.targetInput;
				targetInput = lastInput;
				lastInput = temp;

				// The previous input is read before anything is destroyed. The target slot may
				// still hold the clip from two plays ago, which is destroyed to free the slot.
				Playable targetInputPlayable = animationMixer.GetInput( targetInput );
				Playable lastInputPlayable = animationMixer.GetInput( lastInput );

				if ( targetInputPlayable.IsValid() )
				{
					animationMixer.DisconnectInput( targetInput );
					this.PlayableGraph.DestroyPlayable( targetInputPlayable );
				}

				clipPlayable = AnimationClipPlayable.Create( this.PlayableGraph, clip );
				// Connected at weight 0, so the new clip is silent until ApplyBlendWeight sets its
				// weight.
				animationMixer.ConnectInput( targetInput, clipPlayable, 0 );

				// Crossfading needs a previous clip that is still playing; otherwise the blend
				// fades the node output instead.
				shouldBlend = lastInputPlayable.IsValid() && lastInputPlayable.GetPlayState() == PlayState.Playing;
			}
			else
				shouldBlend = false;

			this.clipData.clip = clip;
			this.clipData.wrapMode = animParams.wrapMode;
			this.clipData.speed = animParams.speed;
			this.clipData.blendFlags = animParams.blendFlags;
			this.clipData.enterTransition = animParams.enterTransition;
			this.clipData.exitTransition = animParams.exitTransition;
			this.clipData.priority = animParams.priority;
			// Not divided by speed, because Update subtracts delta times speed. A 2 s clip started
			// at 0.5 gives 1.5.
			this.clipTimer = clip.length - animParams.time;

			clipPlayable.SetTime( animParams.time );
			clipPlayable.SetSpeed( animParams.speed );

			// The previous clip's callback is overwritten without being invoked.
			this.OnNodeComplete = OnComplete;
			this.isCrossfading = shouldBlend;
			this.isExiting = false;

			// Stopped so a blend left over from the previous clip does not keep driving the
			// weights.
			this.blendInTimer.Stop();
			this.blendOutTimer.Stop();

			if ( usingSameClip && animParams.blendFlags != AnimationBlendFlags.None )
			{
				if ( clipData.HasBlendFlags( AnimationBlendFlags.BlendIn ) )
				{
					float blendInDuration = 0f;
					AnimationPlayableTransitionParams enter = animParams.enterTransition;
					if ( enter.Enabled )
						blendInDuration = enter.GetBlendDuration( this.clipTimer );
					else
						blendInDuration = GetBlendDuration( this.clipTimer );

					// The current OnBlendInComplete value is passed, so a handler added after this
					// call is not run for this blend.
					StartBlendInTransition( blendInDuration, shouldBlend, OnBlendInComplete );
				}
				else
				{
					this.isCrossfading = false;
					ApplyBlendWeight( 1f );
				}
			}
			else
			{
				this.isCrossfading = false;
				ApplyBlendWeight( 1f );
			}

			// Resumes an owner that the Wait wrap mode paused.
			if ( playState != PlayState.Playing )
				PlayableOwner.Play();
		}

		private void StartBlendInTransition( float duration, bool crossfade, Action OnComplete )
		{
			this.blendInTimer.StartTransition( 0f, 1f, duration, 0f, OnComplete );
			this.isCrossfading = crossfade;
		}

		private void StartBlendOutTransition( float duration, bool crossfade, Action OnComplete )
		{
			this.blendOutTimer.StartTransition( 1f, 0f, duration, 0f, OnComplete );
			this.isCrossfading = crossfade;
		}

		private float GetBlendDuration( float clipLength )
		{
			return Mathf.Min( blendTimeMax, clipLength * blendClipLengthMax );
		}

		/// <summary>
		/// When crossfading, a weight of 0.3 gives the new input 0.3 and the old input 0.7.
		/// Otherwise the mixer stays fully on the new input and the weight fades the node output
		/// through BlendOutputWeight.
		/// </summary>
		private void ApplyBlendWeight( float weight )
		{
			if ( isCrossfading )
			{
				animationMixer.SetInputWeight( targetInput, weight );
				animationMixer.SetInputWeight( lastInput, 1f - weight );
			}
			else
			{
				animationMixer.SetInputWeight( targetInput, 1f );
				animationMixer.SetInputWeight( lastInput, 0f );

				BlendOutputWeight( weight );
			}
		}

		/// <summary>
		/// Returns a copy of the current data. It is false when nothing is playing or the target
		/// input is empty.
		/// </summary>
		public bool TryGetCurrentClipData( out AnimationPlayableClipData clipData )
		{
			if ( IsPlaying && animationMixer.GetInputCount() > 0 && animationMixer.GetInput( targetInput ).IsValid() )
			{
				clipData = this.clipData;
				return true;
			}
			else
			{
				clipData = default;
				return false;
			}
		}

		private void PlayBlendInComplete()
		{
			animationMixer.SetInputWeight( targetInput, 1f );
			animationMixer.SetInputWeight( lastInput, 0f );

			if ( !isCrossfading )
				BlendOutputWeight( 1f );

			OnBlendInComplete?.Invoke();
			isCrossfading = false;
		}

		/// <summary>
		/// Blend timers advance by the same scaled delta, so blend durations are measured in clip
		/// time. At speed 2, a 0.1 s blend takes 0.05 s of real time.
		/// </summary>
		private void Update( float deltaTime )
		{
			if ( !ShouldPlay )
				return;

			if ( clipData.clip != null && clipTimer > 0f )
			{
				float speed = clipData.speed * speedMultiplier;
				this.clipTimer -= deltaTime * speed;
				// Stays at 1 when no blend timer is running, so the clip holds full weight.
				float weightMode = 1f;
				if ( clipTimer > 0f )
				{
					// While playing the clip once, blend with clip over specified time.
					if ( blendInTimer.InTransition )
					{
						this.blendInTimer.Update( deltaTime * speed );
						weightMode = this.blendInTimer.value;
					}
					else if ( blendOutTimer.InTransition )
					{
						this.blendOutTimer.Update( deltaTime * speed );
						weightMode = this.blendOutTimer.value;
					}
					// Check for exit transition
					else if ( !isExiting && clipData.HasBlendFlags( AnimationBlendFlags.BlendOut )
						&& ShouldProgressQueue() )
					{
						AnimationPlayableTransitionParams exit = this.clipData.exitTransition;
						float blendOutDuration = 0.0f;
						float clipLength = this.clipData.clip.length;
						if ( exit.Enabled )
						{
							blendOutDuration = exit.GetBlendDuration( clipLength );

							// With an exit transition, a remaining time shorter than the blend is
							// raised to it. For example, 0.05 s left with a 0.2 s blend becomes
							// 0.2 s, so the full fade fits.
							if ( clipTimer < blendOutDuration )
								this.clipTimer = blendOutDuration;
						}
						else
						{
							blendOutDuration = GetBlendDuration( clipLength );
						}

						// Starts once the remaining time reaches the blend length. The blend fades
						// the node output, not the mixer inputs.
						if ( this.clipTimer <= blendOutDuration )
						{
							StartBlendOutTransition( blendOutDuration, false, null );
							this.isExiting = true;
						}
					}

					// Apply weight changes.
					ApplyBlendWeight( weightMode );
				}
				else
				{
					// The queue is tried only when not exiting and the queue may progress. If
					// TryPlayNextClip succeeds, the wrap mode is skipped because a new clip now
					// runs.
					if ( isExiting || !ShouldProgressQueue() || !TryPlayNextClip() )
					{
						switch ( clipData.wrapMode )
						{
							case AnimationWrapFlags.None:
							{
								// Complete runs the callback and then Stop, which clears the queue
								// and destroys the mixer inputs.
								Complete();
							}
							break;

							case AnimationWrapFlags.Loop:
							{
								if ( isExiting )
									Complete();
								else
									this.clipTimer += clipData.clip.length;
							}
							break;

							case AnimationWrapFlags.Wait:
							{
								// We should wait for input to play another clip, pause on the last frame.
								PlayableOwner.Pause();
								if ( isExiting )
								{
									ApplyBlendWeight( 0f );
									this.blendInTimer.Stop();
									this.blendOutTimer.Stop();
								}
							}
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// False only when the current clip wraps and the queue head has lower priority. A looping
		/// clip at priority 5 keeps looping over a queued priority-3 clip but yields to a queued
		/// priority 5.
		/// </summary>
		private bool ShouldProgressQueue()
		{
			bool shouldProgress = true;
			if ( HasCreatedQueue && clipData.wrapMode != AnimationWrapFlags.None && clipQueue.Count > 0 && clipQueue.Peek().priority < clipData.priority )
				shouldProgress = false;

			return shouldProgress;
		}

		/// <summary>
		/// Ends the clip and empties the queue with no blend and no callback. Mixer weights and
		/// playables stay as they are.
		/// </summary>
		public override void Interrupt()
		{
			this.clipTimer = 0f;
			ClearQueue();
		}

		public override void Stop()
		{
			Stop( 0f, null );
		}

		public override void Stop( float duration, Action OnComplete )
		{
			this.blendInTimer.Stop();

			// Clears the queue and sets the remaining time to the fade length, so the clip ends
			// exactly when the fade does; Update then finishes it through the wrap mode with
			// isExiting set. In the immediate branch OnComplete is not invoked.
			if ( duration > 0f && clipTimer > 0f )
			{
				ClearQueue();
				this.clipTimer = duration;
				this.isExiting = true;

				StartBlendOutTransition( duration, false, OnComplete );
			}
			else
			{
				Clear();
			}
		}

		public override void Stop( bool instant, Action OnComplete )
		{
			// Instant means 0, which clears at once; otherwise the default 0.1 s fade is used.
			Stop( instant ? 0f : blendTimeMax, OnComplete );
		}

		/// <summary>
		/// Resets the inputs to 1 and 0 so the next clip lands on input 0. Every mixer input is
		/// destroyed, but the mixer itself is kept so the node can be reused.
		/// </summary>
		public override void Clear()
		{
			ClearQueue();

			this.clipTimer = 0f;
			this.blendInTimer.Stop();
			this.blendOutTimer.Stop();

			this.targetInput = 1;
			this.lastInput = 0;
			this.isExiting = false;

			ApplyBlendWeight( 0f );

			int inputCount = animationMixer.GetInputCount();

			for ( int i = 0; i < inputCount; i++ )
			{
				Playable playable = animationMixer.GetInput( i );
				if ( playable.IsValid() )
					this.PlayableGraph.DestroyPlayable( playable );

				animationMixer.DisconnectInput( i );
			}

			if ( clipPlayable.IsValid() )
				this.PlayableGraph.DestroyPlayable( clipPlayable );
		}

		/// <summary>
		/// Has no effect until the first Queue request creates the queue.
		/// </summary>
		public void ClearQueue()
		{
			if ( HasCreatedQueue )
				clipQueue.Clear();
		}

		/// <summary>
		/// Unity calls this each time the graph evaluates. While GameManager.IsPaused, timers and
		/// blends freeze, and the delta is scaled by the playable's effective speed.
		/// </summary>
		public override void PrepareFrame( Playable playable, FrameData info )
		{
			if ( GameManager.IsPaused )
				return;

			Update( info.deltaTime * info.effectiveSpeed );
		}
	}
}
