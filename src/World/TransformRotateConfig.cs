/*
 * Stores rotator animation sequences and start, stop and loop sounds as an asset. Sequences can be
 * looked up by index or by name; name lookups use a dictionary built on first use, and OnValidate
 * clears it so inspector edits rebuild it.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Sound;

namespace Elnevel.World
{
	[CreateAssetMenu(fileName = "TransformShake", menuName = "Transform/Rotator")]
	public class TransformRotateConfig : ScriptableObject
	{
		[Header("Animation")]
		[SerializeField] private RotatorAnimationSequence[] animationSequences = null;

		[Header("FX")]
		[SerializeField] private SoundSettings sounds;

		public SoundSettings Sounds => sounds;

		private Dictionary<PropertyName, int> animationIdDict = null;

		private bool HasCachedAnimationIds { get; set; } = false;

		private void OnValidate()
		{
			animationIdDict = null;
			HasCachedAnimationIds = false;
		}

		/// <summary>
		/// Maps each sequence name to its array index. Dictionary.Add throws if two sequences share
		/// a name.
		/// </summary>
		private void CacheAnimationIds()
		{
			animationIdDict = new Dictionary<PropertyName, int>();

			int numValues = animationSequences.Length;

			for (int i = 0; i < numValues; i++)
			{
				animationIdDict.Add(animationSequences[i].Name, i);
			}

			HasCachedAnimationIds = true;
		}

		public bool TryGetAnimationSequence(int index, out RotatorAnimationSequence sequence)
		{
			if (index >= 0 && index < animationSequences.Length)
			{
				sequence = animationSequences[index];
				return true;
			}

			sequence = null;
			return false;
		}

		/// <summary>
		/// Empty or unknown names return false with a null sequence.
		/// </summary>
		public bool TryGetAnimationSequence(PropertyName id, out RotatorAnimationSequence sequence)
		{
			if (!HasCachedAnimationIds)
			{
				CacheAnimationIds();
			}

			if (!PropertyName.IsNullOrEmpty(id) && animationIdDict.TryGetValue(id, out int index))
			{
				return TryGetAnimationSequence(index, out sequence);
			}

			sequence = null;
			return false;
		}

		[System.Serializable]
		public class SoundSettings
		{
			[SerializeField] private SoundAsset startSound;
			[SerializeField] private SoundAsset stopSound;
			[SerializeField] private SoundAsset loopSound;

			public SoundAsset StartSound => startSound;
			public SoundAsset StopSound => stopSound;
			public SoundAsset LoopSound => loopSound;
		}
	}
}
