using System;

namespace Elnevel.Rendering
{
    /// <summary>
    /// How an area portal decides to close: beyond a view distance, or behind its plane.
    /// </summary>
    [Flags]
    public enum AreaPortalFlags
    {
        None     = 0,
        Distance = 1 << 0,
        Plane    = 1 << 1
    }
}
