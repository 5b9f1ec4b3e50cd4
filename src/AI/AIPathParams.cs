/*
 * Bundles the inputs for a path query. The two-point constructor sets both sample tolerances to
 * zero, the area mask to -1 (every navmesh area) and the floor mask to LayerHelper.World.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    public struct AIPathParams
    {
        public Vector3 startPoint;
        public Vector3 endPoint;
        public float sampleDistanceMax;
        public float sampleHeightMax;
        public int areaMask;
        public LayerMask floorMask;

        public AIPathParams(Vector3 startPoint, Vector3 endPoint)
        {
            this.startPoint = startPoint;
            this.endPoint = endPoint;
            this.sampleDistanceMax = 0.0f;
            this.sampleHeightMax = 0.0f;
            this.areaMask = -1;
            this.floorMask = LayerHelper.World;
        }
    }
}
