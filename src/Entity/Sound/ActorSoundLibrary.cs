/*
 * Extends the entity sound library with actor vocal sounds assigned in the inspector. Six single
 * assets are registered as cues when AddDefinedSoundCues runs. Pain sounds stay in a separate
 * table keyed by damage type, which is consulted for each damage event.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Sound
{
	[CreateAssetMenu(fileName = "ActorSoundLibrary", menuName = "Entity/Actor/Sound/Sound Library")]
	public class ActorSoundLibrary : EntitySoundLibrary
	{
		[Header("Vocal")]
		[SerializeField]
		private SoundAsset vocalJumpStart;
		[SerializeField]
		private SoundAsset vocalChoke;
		[SerializeField]
		private DamageSoundAssetTable vocalPainTable;

		[Header("Beastform")]
		[SerializeField]
		private SoundAsset vocalBeastFormEnter;
		[SerializeField]
		private SoundAsset vocalBeastFormIdleLoop;
		[SerializeField]
		private SoundAsset vocalBeastFormTaunt;
		[SerializeField]
		private SoundAsset vocalBeastFormExit;

		/// <summary>
		/// The pain table is not registered as a cue here, so TryGetDamageSoundAsset is the only
		/// way to reach damage sounds.
		/// </summary>
		protected override void AddDefinedSoundCues()
		{
			AddSoundCue(EntitySoundCues.Vocal_JumpStart, vocalJumpStart);
			AddSoundCue(EntitySoundCues.Vocal_Choke, vocalChoke);
			AddSoundCue(EntitySoundCues.Vocal_Beastform_Enter, vocalBeastFormEnter);
			AddSoundCue(EntitySoundCues.Vocal_Beastform_Idle_Loop, vocalBeastFormIdleLoop);
			AddSoundCue(EntitySoundCues.Vocal_Beastform_Taunt, vocalBeastFormTaunt);
			AddSoundCue(EntitySoundCues.Vocal_Beastform_Exit, vocalBeastFormExit);
		}

		public bool TryGetDamageSoundAsset(DamageEventInfo damageEvent, out SoundAsset soundAsset)
		{
			// Unity's object bool conversion treats a missing or destroyed table as absent, so the
			// lookup returns false with a null asset instead of dereferencing it.
			if (vocalPainTable)
			{
				return vocalPainTable.TryGetSoundAsset(damageEvent.DamageType, out soundAsset);
			}

			soundAsset = null;
			return false;
		}
	}
}
