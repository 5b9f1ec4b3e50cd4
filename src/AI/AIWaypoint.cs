/*
 * Scene component that marks one AI waypoint. It registers with GameManager.AIManager in Awake and
 * unregisters in OnDestroy. It exposes its type, a facing flag, a random wait time and an optional
 * sense modifier asset. Position and forward come from the transform cached in Awake, so they can
 * only be read after Awake has run.
 */
using UnityEngine;

namespace Elnevel.AI
{
    public class AIWaypoint : MonoBehaviour
    {
        [SerializeField] private AIWaypointTypes waypointType = AIWaypointTypes.Checkpoint;
        [SerializeField] private bool setFacing = false;
        [SerializeField] private float waitTimeMin = 0.0f;
        [SerializeField] private float waitTimeMax = 0.0f;

        [Header("Sense")]
        [SerializeField] private bool applySenseModifier;
        [SerializeField] private AISenseModifierConfig senseModifier;

        private Transform tr;

        public string WaypointId
        {
            // Built from the object name and the current position, so moving the waypoint changes
            // its id.
            get { return $"{name}_{Position}"; }
        }

        public bool SetFacing
        {
            get { return setFacing; }
        }

        public Vector3 Position
        {
            get { return tr.position; }
        }

        public Vector3 Forward
        {
            get { return tr.forward; }
        }

        public AIWaypointTypes WaypointType
        {
            get { return waypointType; }
        }

        public float WaitTime
        {
            // Each read calls MathHelper.RandomFloat again, so two reads can differ.
            get { return MathHelper.RandomFloat(waitTimeMin, waitTimeMax); }
        }

        public bool ApplySenseModifier
        {
            get { return applySenseModifier; }
        }

        public AISenseModifierConfig SenseModifier
        {
            get { return senseModifier; }
        }

        private void Awake()
        {
            tr = GetComponent<Transform>();
            GameManager.AIManager.AddWaypoint(this);
        }

        public Vector3 GetPosition(Vector3 offset)
        {
            return tr.TransformPoint(offset);
        }

        public bool IsWaypointType(AIWaypointTypes waypointType)
        {
            // A waypoint typed None matches any request; otherwise sharing any one flag is enough.
            return this.waypointType == AIWaypointTypes.None ? true : (this.waypointType & waypointType) != 0;
        }

        private void OnDestroy()
        {
            GameManager.AIManager.RemoveWaypoint(this);
        }
    }
}
