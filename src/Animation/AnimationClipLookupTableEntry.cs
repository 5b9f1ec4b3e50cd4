/*
 * Serialized named group of clip entries that AnimationLibrary builds into one override
 * AnimationClipLookupTable keyed by tableId.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
	[Serializable]
	public class AnimationClipLookupTableEntry
	{
		[SerializeField] private string tableId;
		public string TableId => tableId;

		[SerializeField] private AnimationClipEntry[] clips = Array.Empty<AnimationClipEntry>();
		public AnimationClipEntry[] Clips => clips;
	}
}
