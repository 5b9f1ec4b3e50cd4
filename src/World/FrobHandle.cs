/*
 * Forwards rotation, percentage and animation commands to each of its TransformRotate components,
 * passing an instigator along. Every public entry point initializes lazily. The single-argument
 * AddRotatorTime uses the instigator last given to SetInstigator, which defaults to this object.
 */
using UnityEngine;

namespace Elnevel.World
{
	public class FrobHandle : MonoBehaviour
	{
		[SerializeField] private TransformRotateConfig config;
		[SerializeField] private TransformRotate[] rotators;

		private int RotatorCount { get; set; }
		private bool HasInitialized { get; set; }

		private GameObject lastInstigator;

		private void Initialize()
		{
			// The count is read once here, so the loops keep this length for the rest of the
			// component's life.
			RotatorCount = rotators.Length;
			lastInstigator = gameObject;

			HasInitialized = true;
		}

		public void SetInstigator(GameObject instigator)
		{
			if (!HasInitialized)
				Initialize();

			lastInstigator = instigator;
		}

		public void AddRotatorTime(float time)
		{
			if (!HasInitialized)
				Initialize();

			// The rotation runs non-instantly, and sound is played.
			AddRotatorTime(time, lastInstigator, false, true);
		}

		public void AddRotatorTime(float time, GameObject instigator, bool instant, bool playSound)
		{
			if (!HasInitialized)
				Initialize();

			for (int i = 0; i < RotatorCount; ++i)
			{
				rotators[i].AddRotateTime(time, instigator, instant, playSound);
			}
		}

		public void SetRotatorPercentage(float percentage, GameObject instigator, bool instant, bool playSound)
		{
			if (!HasInitialized)
				Initialize();

			for (int i = 0; i < RotatorCount; ++i)
			{
				rotators[i].SetRotatePercentage(percentage, instigator, instant, playSound);
			}
		}

		public void PlayAnimation(int animationIndex, GameObject instigator) => PlayAnimation(animationIndex, 1.0f, instigator);

		/// <summary>
		/// Each rotator receives the same index and speed. The overloads without a speed pass 1.
		/// </summary>
		public void PlayAnimation(int animationIndex, float speed, GameObject instigator)
		{
			if (!HasInitialized)
				Initialize();

			for (int i = 0; i < RotatorCount; ++i)
			{
				rotators[i].PlayAnimation(animationIndex, speed, instigator);
			}
		}

		public void PlayAnimation(PropertyName animationId, GameObject instigator) => PlayAnimation(animationId, 1.0f, instigator);

		public void PlayAnimation(PropertyName animationId, float speed, GameObject instigator)
		{
			if (!HasInitialized)
				Initialize();

			for (int i = 0; i < RotatorCount; ++i)
			{
				rotators[i].PlayAnimation(animationId, speed, instigator);
			}
		}

		private void CancelMotion()
		{
			// Before any other call has initialized the handle, this does nothing. Otherwise each
			// rotator is stopped with this object as instigator.
			if (HasInitialized)
			{
				for (int i = 0; i < RotatorCount; ++i)
				{
					rotators[i].Stop(gameObject, false, true);
				}
			}
		}
	}
}
