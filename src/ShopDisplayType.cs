/*
 * Shop display kinds marked with Flags, so a mask such as CaseFlat | Stand prints both names.
 */
using System;

namespace Elnevel
{
    [Flags]
    public enum ShopDisplayType
    {
        None            = 0,
        CaseFlat        = 1 << 0,
        CaseBig         = 1 << 1,
        Stand           = 1 << 2,
        UpgradeCase     = 1 << 3,
        WeaponCase      = 1 << 4
    }
}
