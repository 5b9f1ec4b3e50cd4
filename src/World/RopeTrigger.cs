/*
 * Makes sure a climbable rope has a box trigger. It uses an assigned collider, then one already on
 * the object, or else adds a trigger sized triggerSizeDefault. Callers can later recenter that
 * trigger and change its height.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.World
{
    public class RopeTrigger : ClimbableTrigger
    {
        public BoxCollider triggerCol;
        public Vector3 triggerSizeDefault;

        public void Start()
        {
            if (!triggerCol)
            {
                triggerCol = GetComponent<BoxCollider>();
            }

            if (!triggerCol)
            {
                GenerateRopeTrigger();
            }
        }

        private void GenerateRopeTrigger()
        {
            if (!triggerCol)
            {
                BoxCollider boxCollider = gameObject.AddComponent<BoxCollider>();
                boxCollider.size = triggerSizeDefault;
                boxCollider.isTrigger = true;

                triggerCol = boxCollider;
            }
        }

        public void ResizeRopeTrigger(Vector3 center, Vector3 newSize)
        {
            if (!triggerCol)
            {
                return;
            }

            // The center is passed in world space and converted to local space. Only the y size
            // changes; x and z keep their current values.
            triggerCol.center = transform.InverseTransformPoint(center);
            Vector3 size = triggerCol.size;
            size = new Vector3(size.x, newSize.y, size.z);
            triggerCol.size = size;
        }
    }
}
