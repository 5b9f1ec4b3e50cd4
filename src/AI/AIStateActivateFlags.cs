/*
 * Bits marking state start, update and end; all three together equal 7.
 */
namespace Elnevel.AI
{
    public enum AIStateActivateFlags
	{
		None = 0,
		Start = 1 << 0,
		Update = 1 << 1,
		End = 1 << 2
	}
}
