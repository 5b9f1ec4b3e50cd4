using Elnevel.Entity.Sound;

namespace Elnevel
{
  /// <summary>
  /// Player-only cue ids. PlayerSoundLibrary registers its vocal assets under these, so a library
  /// finds them only when the ids match exactly.
  /// </summary>
  public static class PlayerSoundCues
  {
    public static EntitySoundCue Vocal_Think          = new EntitySoundCue( "vocal_think" );
    public static EntitySoundCue Vocal_Grunt          = new EntitySoundCue( "vocal_grunt" );
    public static EntitySoundCue Vocal_Pain           = new EntitySoundCue( "vocal_pain" );
    public static EntitySoundCue Vocal_Death          = new EntitySoundCue( "vocal_death" );
    public static EntitySoundCue Vocal_Death_Falling  = new EntitySoundCue( "vocal_deathFalling" );
  }
}
