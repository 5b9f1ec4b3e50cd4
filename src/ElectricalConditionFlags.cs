/*
 * Power state bits: Unpowered is 1 and Powered is 2.
 */
namespace Elnevel
{
    public enum ElectricalConditionFlags
    {
        None            = 0,
        Unpowered       = 1 << 0,
        Powered         = 1 << 1
    }
}
