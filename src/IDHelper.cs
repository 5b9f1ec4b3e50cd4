/*
 * Hands out 64-bit ids from one static counter. Reading NextUID returns the current value and then
 * increments it, so the first id is 0.
 */
using UnityEngine;

namespace Elnevel
{
    public static class IDHelper
    {
        private static ulong currentUID;
        public static ulong CurrentUID => currentUID;

        public static ulong NextUID => GetNextUID();

        private static ulong GetNextUID()
        {
            ulong currentUID = IDHelper.currentUID;
            IDHelper.currentUID ++;
            return currentUID;
        }
    }
}
