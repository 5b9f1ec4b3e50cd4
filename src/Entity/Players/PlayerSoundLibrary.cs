/*
 * Sound library asset that adds the player's motion and vocal sounds to the inherited cues.
 * AddDefinedSoundCues runs the base registration first, then pairs each serialized SoundAsset with
 * a cue ID. The jump, mantle, limp, crouch and water sounds, plus breath gasp and eat, use
 * EntitySoundCues. Think, grunt, pain and both death sounds use PlayerSoundCues.
 */
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Players
{
	[CreateAssetMenu(fileName = "PlayerSoundLibrary", menuName = "Entity/Player/Sound/Sound Library")]
	public class PlayerSoundLibrary : ActorSoundLibrary
	{
		/// <summary>
		/// Each field is passed to AddSoundCue whether or not the asset assigns it.
		/// </summary>
		[Header("Motion")]
		[SerializeField] private SoundAsset motionJumpStart;
		[SerializeField] private SoundAsset motionJumpLand;
		[SerializeField] private SoundAsset motionMantleGrab;
		[SerializeField] private SoundAsset motionMantleLift;
		[SerializeField] private SoundAsset motionLimp;
		[SerializeField] private SoundAsset motionCrouch;
		[SerializeField] private SoundAsset motionUncrouch;
		[SerializeField] private SoundAsset motionWaterBodyEnter;
		[SerializeField] private SoundAsset motionWaterBodyExit;
		[SerializeField] private SoundAsset motionWaterHeadEnter;
		[SerializeField] private SoundAsset motionWaterHeadExit;
		[SerializeField] private SoundAsset motionWaterSwim;

		[Header("Vocal")]
		[SerializeField] private SoundAsset vocalEat;
		[SerializeField] private SoundAsset vocalThink;
		[SerializeField] private SoundAsset vocalGrunt;
		[SerializeField] private SoundAsset vocalBreathGasp;
		[SerializeField] private SoundAsset vocalPain;
		[SerializeField] private SoundAsset vocalDeath;
		[SerializeField] private SoundAsset vocalDeathFalling;

		protected override void AddDefinedSoundCues()
		{
			// Calling the base first registers the inherited cues before the player's own.
			base.AddDefinedSoundCues();

			AddSoundCue(EntitySoundCues.Motion_JumpStart, motionJumpStart);
			AddSoundCue(EntitySoundCues.Motion_JumpLand, motionJumpLand);
			AddSoundCue(EntitySoundCues.Motion_MantleGrab, motionMantleGrab);
			AddSoundCue(EntitySoundCues.Motion_MantleLift, motionMantleLift);
			// The limp sound is registered under the footstep-limp cue rather than a separate limp
			// cue.
			AddSoundCue(EntitySoundCues.Motion_FootstepLimp, motionLimp);
			AddSoundCue(EntitySoundCues.Motion_Crouch, motionCrouch);
			AddSoundCue(EntitySoundCues.Motion_Uncrouch, motionUncrouch);
			AddSoundCue(EntitySoundCues.Motion_WaterBodyEnter, motionWaterBodyEnter);
			AddSoundCue(EntitySoundCues.Motion_WaterBodyExit, motionWaterBodyExit);
			AddSoundCue(EntitySoundCues.Motion_WaterHeadEnter, motionWaterHeadEnter);
			AddSoundCue(EntitySoundCues.Motion_WaterHeadExit, motionWaterHeadExit);
			AddSoundCue(EntitySoundCues.Motion_WaterSwim, motionWaterSwim);

			// Gasp and eat reuse the generic entity cue IDs, while the vocal sounds after them use
			// player-only IDs.
			AddSoundCue(EntitySoundCues.Vocal_Breath_Gasp, vocalBreathGasp);
			AddSoundCue(EntitySoundCues.Vocal_Eat, vocalEat);
			AddSoundCue(PlayerSoundCues.Vocal_Think, vocalThink);
			AddSoundCue(PlayerSoundCues.Vocal_Grunt, vocalGrunt);
			AddSoundCue(PlayerSoundCues.Vocal_Pain, vocalPain);
			AddSoundCue(PlayerSoundCues.Vocal_Death, vocalDeath);
			AddSoundCue(PlayerSoundCues.Vocal_Death_Falling, vocalDeathFalling);
		}
	}
}
