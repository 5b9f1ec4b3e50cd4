/*
 * Plays an AnimationSequence against a model, camera, sound source and transform that the caller
 * assigns through the setters. Play stores the sequence and callbacks and starts it at once when
 * there is no delay; otherwise Update counts the delay down and starts it on a later frame.
 * Starting plays the model animation, applies the camera offset, plays the sound and raises
 * OnPlay. Each Update then moves the target transform between the sequence's position offsets.
 * When the duration is reached, OnComplete runs and the controller no longer counts as running.
 */
using System;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Animation
{
	public class AnimationController
	{
		public enum PlaybackFlags
		{
			None	    = 0,
			Running = 1,
			Paused  = 2,
			Interrupted = 4,
			Completed   = 8
        }

		private float delayTimer;
		private float updateTimer;

		private AnimationSequence sequence;
		private GameObject instigator;

		private EntityAnimatedModel targetModel;
		private Transform targetTransform;
		private Transform targetTransformParent;
		private CameraController targetCamera;
		private SoundSource soundSource;

		private PlaybackFlags currentMode;
		private bool hasStarted;
		private Action OnPlayEvent;
		private Action OnCompleteEvent;

		public AnimationController(EntityAnimatedModel model)
		{
			targetModel = model;
        }

		public bool IsRunning => currentMode == PlaybackFlags.Running;

		public float Percentage
		{
			get
			{
				if (!IsRunning)
					return 0;

				// Example: 0.3 s into a 1.2 s sequence gives 0.25; during the delay this reads 0
				// because updateTimer has not moved.
				return updateTimer / sequence.Duration;
			}
		}

		public GameObject Instigator => instigator;

		public void SetTargetModel(EntityAnimatedModel model)
		{
			targetModel = model;
		}

		public void SetTransform(Transform transform)
		{
			targetTransform = transform;
		}

		public void SetTransformParent(Transform transform)
		{
			targetTransformParent = transform;
		}

        public void SetTargetCamera(CameraController cameraController)
        {
            targetCamera = cameraController;
        }

		public void SetSoundSource(SoundSource soundSource)
		{
			this.soundSource = soundSource;
		}

		public void Play(AnimationSequence sequence, GameObject instigator, Action OnPlay, Action OnComplete)
		{
			this.sequence = sequence;
			this.instigator = instigator;

			delayTimer = sequence.Delay;
			updateTimer = 0;
			OnPlayEvent = OnPlay;
			OnCompleteEvent = OnComplete;
			currentMode = PlaybackFlags.Running;
			hasStarted = false;

			// With a delay of zero or less, the sequence starts within this call, so OnPlay can
			// fire before Play returns.
			if (delayTimer <= 0)
			{
				OnPlayStart();
			}
		}

		private void OnPlayStart()
		{
			hasStarted = true;

			if (targetModel)
			{
				targetModel.PlayAnimation(sequence.PlayParams);
            }
			
			if (targetCamera)
			{
				targetCamera.SetPositionOffset(sequence.Camera.PositionOffset, 1.0f);
            }

			if (sequence.SoundAsset && soundSource)
			{
				soundSource.Play(sequence.SoundAsset, instigator);
            }

            OnPlayEvent?.Invoke();
        }

		public void Update(float deltaTime)
		{
			if (IsRunning)
			{
				// The frame that ends the delay only subtracts; starting and timing begin on the
				// following Update.
				if (delayTimer > 0)
				{
					delayTimer -= deltaTime;
					return;
				}
				else if (!hasStarted)
				{
					OnPlayStart();
                }

				updateTimer += deltaTime;
				// t is not clamped, but Vector3.Lerp clamps it, so overshoot on the final frame
				// lands exactly on the target offset.
				float t = updateTimer / sequence.Duration;

                if (targetTransform)
                {
                    Vector3 localPos = Vector3.Lerp(sequence.Transform.LastPositionOffset, sequence.Transform.TargetPositionOffset, t);
                    // The offsets are local to targetTransformParent, so it must be set whenever
                    // targetTransform is.
                    targetTransform.position = targetTransformParent.TransformPoint(localPos);
                }

                if (updateTimer >= sequence.Duration)
				{
					// The callback runs before the mode changes, so IsRunning still reads true
					// inside OnComplete.
					OnCompleteEvent?.Invoke();
					currentMode = PlaybackFlags.Completed;
				}
			}
		}

		public void Stop()
		{
			// Sets None without raising OnComplete; after completion it does nothing and the mode
			// stays Completed.
			if (IsRunning)
			{
				currentMode = PlaybackFlags.None;
			}
		}

    }
}
