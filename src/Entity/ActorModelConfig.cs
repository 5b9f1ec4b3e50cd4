/*
 * Config asset that maps string property ids to AnimatorOverrideController assets for ActorModel.
 * The dictionary is built lazily on the first lookup and reused after that. OnValidate discards it
 * so that inspector edits are rebuilt on the next lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Elnevel.Animation;

namespace Elnevel.Entity
{
	//
	// ActorModelConfig
	// -------------------- 
	//
	public class ActorModelConfig : EntityModelConfig
	{
		// Config

		[Header("Animation")]
		[SerializeField] private AnimatorLayerChannelSettings[] animatorLayerChannels = Array.Empty<AnimatorLayerChannelSettings>();
		[SerializeField] private AnimatorOverrideProperty[] animatorOverrides = Array.Empty<AnimatorOverrideProperty>();

		// Properties

		public AnimatorLayerChannelSettings[] AnimatorLayerChannels => animatorLayerChannels;

		private Dictionary<string, AnimatorOverrideController> animatorOverrideDict;

		private bool HasAnimatorOverrides { get; set; }

		/// <summary>
		/// OnValidate runs when inspector values change.
		/// </summary>
		private void OnValidate() => ClearAnimatorOverrideData();

		// Animator

		public bool TryGetAnimatorOverride(string propertyId, out AnimatorOverrideController animatorOverride)
		{
			if (CacheAnimatorOverrideData())
			{
				return animatorOverrideDict.TryGetValue(propertyId, out animatorOverride);
			}
			else
			{
				animatorOverride = null;
				return false;
			}
		}

		/// <summary>
		/// With an empty array, HasAnimatorOverrides stays false. Every call then checks the length
		/// again and returns false.
		/// </summary>
		private bool CacheAnimatorOverrideData()
		{
			if (!HasAnimatorOverrides)
			{
				int length = animatorOverrides.Length;
				if (length > 0)
				{
					animatorOverrideDict = new Dictionary<string, AnimatorOverrideController>();
					for (int i = 0; i < length; i++)
					{
						var property = animatorOverrides[i];
						// Entries with a null or empty id are skipped. Dictionary.Add throws on a
						// duplicate id before the flag is set, so each later lookup repeats the
						// build and the throw.
						if (!string.IsNullOrEmpty(property.PropertyId))
						{
							animatorOverrideDict.Add(property.PropertyId, property.AnimatorOverride);
						}
					}
					HasAnimatorOverrides = true;
				}
			}

			return HasAnimatorOverrides;
		}

		private void ClearAnimatorOverrideData()
		{
			if (HasAnimatorOverrides)
			{
				animatorOverrideDict = null;
				HasAnimatorOverrides = false;
			}
		}
	}
}
