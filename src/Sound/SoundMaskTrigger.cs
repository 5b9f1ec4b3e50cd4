/*
 * Holds a sound source, a 0 to 1 volume modifier and lists for touching sources and listeners
 * created in Awake; its trigger callbacks take no action.
 */
using System.Collections.Generic;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Sound
{
    public class SoundMaskTrigger : MonoBehaviour
	{
		public SoundSource soundSource;
		[Range(0, 1)] public float volumeModifier = 0.5f;

		private List<SoundSource> touchingSourceList;
		private List<SoundListener> touchingListeners;

		private void Awake()
		{
			touchingSourceList = new List<SoundSource>();
			touchingListeners = new List<SoundListener>();
		}

		private void OnTriggerEnter(Collider other)
		{
		}

		private void OnTriggerExit(Collider other)
		{
		}
	}
}
