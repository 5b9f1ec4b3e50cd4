/*
 * Enums for sentry movement, waypoint visiting order, and waypoint kind bits; All is 3 and covers
 * both waypoint kinds.
 */
using UnityEngine;
namespace Elnevel.AI
{
    public enum SentryMoveType
    {
        PingPong,
        Looping
    }

    public enum AIWaypointOrder
    {
        Straight,
        Seesaw,
        Loop,
        RandomPick,
        RandomOrder
    }

    public enum AIWaypointTypes
    {
        None        = 0,
        Checkpoint  = 1 << 0,
        Guide       = 1 << 1,
        All         = Checkpoint | Guide
    }
}
