/*
 * True only when all bits of flags are set in sortFlags and neither value is None.
 */
namespace Elnevel.AI
{
    public static class AIExtensions
    {
        public static bool HasSortFlags(this AIDetectSortFlags sortFlags, AIDetectSortFlags flags) =>
            sortFlags != AIDetectSortFlags.None && flags != AIDetectSortFlags.None && (sortFlags & flags) == flags;
    }
}
