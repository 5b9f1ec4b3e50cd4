/*
 * Enums for navigation media, the kinds of obstacle met on a path, the response to one, and
 * NavMesh link kinds.
 */
using UnityEngine.AI;

namespace Elnevel.AI
{
    public enum AINavigationTypes
    {
        /// <summary>
        /// Navigation types are bits, so Ground | Swimming is 3.
        /// </summary>
        Ground              = 1 << 0,
        Swimming            = 1 << 1,
        Flying              = 1 << 2
    }

    public enum AIPathObstacleTypes
    {
        None,
        Player,
        AI,
        Door,
        Prop
    }

    public enum AIPathObstacleResults
    {
        None,
        Wait,
        Avoid,
        Ignore
    }

    public enum AINavMeshLinkType
    {
        Default,
        Jump,
        Hole
    }
}
