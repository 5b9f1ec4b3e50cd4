using System.Collections.Generic;
using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Orders raycast hits nearest first, for sorting the results of the NonAlloc casts.
    /// </summary>
    public class RaycastHitDistanceComparer : IComparer<RaycastHit>
    {
        public static readonly RaycastHitDistanceComparer Default = new RaycastHitDistanceComparer();

        public int Compare(RaycastHit a, RaycastHit b)
        {
            return a.distance.CompareTo(b.distance);
        }
    }
}
