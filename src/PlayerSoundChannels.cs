/*
 * Sequential indices for the player's sound channels, starting with Vocal at 0.
 */
namespace Elnevel
{
	public enum PlayerSoundChannels
	{
		Vocal,
		MovementBody,
		MovementFootstep,
		MovementJump,
		MovementLand,
		MovementWater,
		Viewmodel,
		Ambience,
		Music,
	}
}
