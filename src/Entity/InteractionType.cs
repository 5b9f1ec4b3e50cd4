using System;

namespace Elnevel
{
    /// <summary>
    /// The kinds of interaction an interactive offers; set in the inspector and kept with the
    /// interactive.
    /// </summary>
    [Flags]
    public enum InteractionType
    {
        None = 0
    }
}
