using UnityEngine;

namespace Elnevel.AI
{
    // Queued information about sent agents parameters to a specific destination
    public struct AIQueuedScent
    {
        /// <summary>
        /// Holds a reference to the instigator, so the struct sees later changes to that object.
        /// </summary>
        public GameObject instigator;
        public Vector3 position;
        public AIDetectLevel level;
        public float time;
    }
}
