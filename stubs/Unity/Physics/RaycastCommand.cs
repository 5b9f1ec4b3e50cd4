// Stand-in for UnityEngine.RaycastCommand (Unity engine): a batch of raycasts, run at once when scheduled.
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public partial struct RaycastCommand
    {
        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue, int layerMask = ~(1 << 2))
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
        }

        internal Vector3 from;
        internal Vector3 direction;
        internal float distance;
        internal int layerMask;

        /// <summary>Runs every command now (nearest hit each; a miss leaves a hit with no collider); the handle is already complete.</summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                Physics.Raycast(c.from, c.direction, out RaycastHit hit, c.distance, c.layerMask);
                results[i] = hit;
            }
            return default;
        }
    }
}
