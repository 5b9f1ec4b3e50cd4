/*
 * Collider shapes as powers of two, so that several can be combined in one mask.
 */
namespace Elnevel
{
    public enum ColliderTypes
    {
        None			= 0,
        Box				= 1,
        Sphere			= 2,
        Capsule			= 4,
        Character		= 8,
        Mesh            = 16
    }
}
