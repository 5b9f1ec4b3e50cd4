/*
 * Holds the shared entity cue instances, each built from a fixed id through the string constructor
 * so its PropertyName is computed once at class initialization. Each id carries a category prefix
 * (fx_, motion_, vocal_) matching its field name, and library lookups match the id text exactly,
 * whether it comes from a customCues entry or from a cue registered in an AddDefinedSoundCues
 * override.
 */
namespace Elnevel.Entity.Sound
{
  public static class EntitySoundCues
  {
    /// <summary>
    /// The fields are static but not readonly, so assigning one replaces the cue for every later
    /// reader.
    /// </summary>
    public static EntitySoundCue FX_Death = new EntitySoundCue( "fx_death" );

    public static EntitySoundCue Motion_Footstep      = new EntitySoundCue( "motion_footstep" );
    public static EntitySoundCue Motion_FootstepLimp  = new EntitySoundCue( "motion_footstepLimp" );
    public static EntitySoundCue Motion_JumpStart     = new EntitySoundCue( "motion_jumpStart" );
    public static EntitySoundCue Motion_JumpLand      = new EntitySoundCue( "motion_jumpLand" );
    public static EntitySoundCue Motion_MantleGrab    = new EntitySoundCue( "motion_mantleGrab" );
    public static EntitySoundCue Motion_MantleLift    = new EntitySoundCue( "motion_mantleLift" );
    public static EntitySoundCue Motion_Crouch        = new EntitySoundCue( "motion_crouch" );
    public static EntitySoundCue Motion_Uncrouch      = new EntitySoundCue( "motion_uncrouch" );
    public static EntitySoundCue Motion_WaterBodyEnter   = new EntitySoundCue( "motion_waterBodyEnter" );
    public static EntitySoundCue Motion_WaterBodyExit    = new EntitySoundCue( "motion_waterBodyExit" );
    public static EntitySoundCue Motion_WaterHeadEnter   = new EntitySoundCue( "motion_waterHeadEnter" );
    public static EntitySoundCue Motion_WaterHeadExit    = new EntitySoundCue( "motion_waterHeadExit" );
    public static EntitySoundCue Motion_WaterSwim        = new EntitySoundCue( "motion_waterSwim" );
    
    public static EntitySoundCue Vocal_JumpStart      = new EntitySoundCue( "vocal_jumpStart" );
    public static EntitySoundCue Vocal_Breath_Gasp    = new EntitySoundCue( "vocal_breathGasp" );
    public static EntitySoundCue Vocal_Choke          = new EntitySoundCue( "vocal_choke" );
    public static EntitySoundCue Vocal_Eat            = new EntitySoundCue( "vocal_eat" );

    /// <summary>
    /// The beastform cues share a vocal_beastform_ prefix, and the _loop suffix on the idle cue is
    /// part of its id string, so a library entry must spell it the same way.
    /// </summary>
    public static EntitySoundCue Vocal_Beastform_Enter      = new EntitySoundCue( "vocal_beastform_enter" );
    public static EntitySoundCue Vocal_Beastform_Idle_Loop  = new EntitySoundCue( "vocal_beastform_idle_loop" );
    public static EntitySoundCue Vocal_Beastform_Taunt      = new EntitySoundCue( "vocal_beastform_taunt" );
    public static EntitySoundCue Vocal_Beastform_Exit       = new EntitySoundCue( "vocal_beastform_exit" );
  }
}
