namespace Elnevel.AI
{
    /// <summary>
    /// Bitmask of check types for checking NavMesh destinations and if they can be reached
    /// </summary>
    public enum AIMotionPathableFlags
	{
		None            = 0,
		Pathable        = 1 << 0,
		Unreachable     = 1 << 1,
		/// <summary>
		/// All is 3, both checks together.
		/// </summary>
		All             = Pathable | Unreachable
	}
}
