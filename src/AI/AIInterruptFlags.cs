/*
 * Interrupt flags for an AI; values begin at 1 << 1, leaving bit 0 unassigned.
 */
namespace Elnevel.AI
{
    public enum AIInterruptFlags
    {
        LOS             = 1 << 1,
        Damage          = 1 << 2,
        Control         = 1 << 3,
        Target          = 1 << 4
    }
}
