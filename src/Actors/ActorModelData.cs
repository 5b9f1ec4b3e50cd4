/*
 * Bits for actor model parts, with All equal to 31, and a per-hand fullness flag.
 */
using UnityEngine;

namespace Elnevel.Actors
{
    public enum ActorModelFlags
    {
        None			= 0,
        Head			= 1 << 0,
        Body			= 1 << 1,
        Torso			= 1 << 2,
        Legs			= 1 << 3,
        Feet			= 1 << 4,
        All             = Head | Body | Torso | Legs | Feet
    }

    public struct HandState
    {
        public bool isFull;
    }
}
