/*
 * Declares four exclusive key kinds, with Standard as the default 0.
 */
namespace Elnevel.Items
{
    public enum KeyTypes
    {
        Standard = 0,
        Seal = 1,
        Emblem = 2,
        Tools = 3,
    }
}
