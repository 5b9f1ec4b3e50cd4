/*
 * Holds the designer-set data for one AI ambient bark: the sound and cue to play, optional
 * animation settings, vocal pitch and conversation flags, and per-bark and global cooldowns, all
 * exposed read-only. TryGetAnimationHashId turns the animation id into an Animator hash on first
 * use and caches it in non-serialized fields, so the cache starts empty each time the asset is
 * loaded.
 */
using System;
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.AI {
	[CreateAssetMenu(fileName = "AIAmbientBark", menuName = "Entity/AI/Sound/Ambient Bark")]
	public class AIAmbientBarkConfig : ScriptableObject {
		[SerializeField] private SoundAsset soundAsset;
		[SerializeField] private EntitySoundCueParams soundCue;

		[SerializeField] private AIAnimationPlayProperty[] animationProperties = Array.Empty<AIAnimationPlayProperty>();
		[SerializeField] private bool playAnimation = default;
		[SerializeField] private string animationId = null;
		[NonSerialized] private bool hasAnimationHash;
		[NonSerialized] private int animationHash;

		[SerializeField] private bool useVocalPitch = false;
		[SerializeField] private bool allowInConversation = false;
		[SerializeField] private float cooldown = 0f;
		[SerializeField] private float globalCooldown = 0f;

		public SoundAsset SoundAsset => soundAsset;
		public EntitySoundCueParams SoundCue => soundCue;
		public AIAnimationPlayProperty[] AnimationProperties => animationProperties;
		public bool PlayAnimation => playAnimation;
		public string AnimationId => animationId;
		public bool UseVocalPitch => useVocalPitch;
		public bool AllowInConversation => allowInConversation;
		public float Cooldown => cooldown;
		public float GlobalCooldown => globalCooldown;

		public void OnValidate() {
			for (int i = animationProperties.Length, j = 0; j < i; j++) {
				animationProperties[j].OnValidate();
			}
		}

		/// <summary>
		/// Hashes animationId once and returns the cached value on later calls. An empty id gives
		/// -1 and false, and nothing is cached, so that check runs again on every call.
		/// </summary>
		public bool TryGetAnimationHashId(out int animationHashId) {
			if (!hasAnimationHash) {
				if (animationId != string.Empty) {
					animationHash = Animator.StringToHash(animationId);
					hasAnimationHash = true;
				}
				else {
					animationHashId = -1;
					return false;
				}
			}
			animationHashId = animationHash;
			return true;
		}
	}
}
