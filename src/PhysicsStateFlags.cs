/*
 * Asleep is 0, so it means no other bit is set.
 */
namespace Elnevel
{
	public enum PhysicsStateFlags
	{
		Asleep              = 0,
		Awake               = 1,
		Water               = 2,
		Carry               = 4,
		Placing				= 8
	}
}
