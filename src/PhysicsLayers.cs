/*
 * Layer names as indices 0 to 31, plus physics tracking bits.
 */
using UnityEngine;

namespace Elnevel
{
	/// <summary>
	/// A layer's mask bit is 1 &lt;&lt; value; for example, AI is 10 and gives 1024, and Submodel
	/// is 31, the top bit of a 32-bit mask.
	/// </summary>
	public enum LayerTypes
	{
		Default,
		TransparentFX,
		IgnoreRaycast,
		IgnoreFlare,
		Water,
		UI,
		Placement,
		Fire,
		Skybox,
		Interactive,
		AI,
		World,
		Occluder,
		Platform,
		Viewmodel,
		LightFX,
		Projectile,
		Trigger,
		Climbable,
		Clipping,
		PassThrough,
		Player,
		Hitbox,
		Hurtbox,
		Translucent,
        PhysicsSmall,
        PhysicsMedium,
        PhysicsLarge,
        WorldUI,
        Room,
        Door,
        Submodel
    }

	public enum PhysicsTrackFlags
	{
		None            = 0,
		Water           = 1 << 1,
		Doors           = 1 << 2,
		Climbables      = 1 << 3,
		Platform        = 1 << 4,
		/// <summary>
		/// Set is 30, all four tracking bits.
		/// </summary>
		Set             = Water | Doors | Climbables | Platform
	}
}
