/*
 * Moves the object along with a target, keeping the offset measured at Start and optionally
 * combining the start rotation with the target's rotation.
 */
#region

using UnityEngine;

#endregion

namespace Elnevel.Utility
{
    public class ObjectFollow : MonoBehaviour
    {
        public Transform target;
        public bool inheritRotation;
        
        private Vector3 positionOffset;
        private Quaternion startRotation;
        private Transform tr;
        
#region Management

        void Awake()
        {
            tr = GetComponent<Transform>();
        }

        void Start()
        {
            positionOffset = tr.position - target.position;
            startRotation = tr.rotation;
        }

        void Update()
        {
            if (target)
            {
                // The offset was measured in world axes but is applied in the target's local
                // space, so it turns and scales with the target.
                tr.position = target.TransformPoint(positionOffset);
                if (inheritRotation)
                    tr.rotation = startRotation * target.rotation;
            }
        }
        #endregion
        
    }
}
