/*
 * Surface materials as indices and as bits, a surface property bit, and contact flags, motion
 * flags and contact kinds.
 */
namespace Elnevel
{
	public enum SurfaceTypes
	{
		Wood,
		Stone,
		Metal,
		Tile,
		Carpet,
		Gravel,
		Shingle,
		Water,
		Glass,
		GlassShards,
		Flesh,
		Magic,
		Hay,
		Chain,
		Rope,
		Armor,
		Leaves,
		Bone,
		Mud,
		Blood
	}

    /// <summary>
    /// Each bit is 1 &lt;&lt; SurfaceTypes value, so Glass at 8 gives 256; All sets all twenty
    /// bits, 1048575.
    /// </summary>
    public enum SurfaceTypesBitmask
    {
        None        = 0,
		Wood        = 1 << 0,
		Stone       = 1 << 1,
		Metal       = 1 << 2,
		Tile        = 1 << 3,
		Carpet		= 1 << 4,
		Gravel		= 1 << 5,
		Shingle		= 1 << 6,
		Water       = 1 << 7,
		Glass       = 1 << 8,
		GlassShards = 1 << 9,
		Flesh       = 1 << 10,
		Magic       = 1 << 11,
		Hay         = 1 << 12,
		Chain       = 1 << 13,
		Rope        = 1 << 14,
		Armor       = 1 << 15,
		Leaves      = 1 << 16,
		Bone        = 1 << 17,
		Mud         = 1 << 18,
        Blood       = 1 << 19,
        All         = Wood | Stone | Metal | Tile | Carpet | Gravel | 
                        Shingle | Water | Glass | GlassShards | Flesh | 
                        Magic | Hay | Chain | Rope | Armor | Leaves | Bone | 
                        Mud | Blood
    }

    public enum SurfaceTypePropertyFlags
    {
        Flammable       = 1 << 0
    }

	public enum SurfaceContactFlags
	{
		None = 0,
		Decal = 1 << 0,
		VFX = 1 << 1,
		Sound = 1 << 2,
		Walkable = 1 << 3,
		Origin = 1 << 4,
		Ignore = 1 << 5,
		/// <summary>
		/// All is 7 and covers only Decal, VFX and Sound; Walkable, Origin and Ignore are left out.
		/// </summary>
		All = Decal | VFX | Sound
	}

	public enum SurfaceContactMotionFlags
	{
		None = 0,
		Sneak = 1 << 0,
		Crouch = 1 << 1,
		Run = 1 << 2
	}

	public enum SurfaceContactTypes
	{
		/// <summary>
		/// None is -1, so Touch takes 0 and is the zero default.
		/// </summary>
		None = -1,
		Touch,
		Footstep,
		Footfall,
		Footslide,
		Weapon,
		Projectile
	}
}
