/*
 * Projectile enums: who may parry, what triggers a projectile, which surfaces a spawn is allowed
 * on, and how a hit spawn is rotated.
 */
using UnityEngine;

namespace Elnevel
{
    public enum ProjectileParryFlags
    {
        None            = 0,
        Instigator      = (1 << 0),
        Receiver        = (1 << 1)
    }

    /// <summary>
    /// Trigger bits combine, so Impact | Timer is 3.
    /// </summary>
    public enum ProjectileTriggerFlags
    {
        None            = 0,
        Impact          = (1 << 0),
        Timer           = (1 << 1),
        Death           = (1 << 2)
    }

    public enum ProjectileSpawnCondition
    {
        AllSurfaces,
        AllowedSurfaces,
        RestrictedSurfaces
    }

    public enum ProjectileHitSpawnRotationMode
    {
        ProjectileForward,
        SurfaceNormal
    }

}
