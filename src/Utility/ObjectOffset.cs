/*
 * Shifts and turns an object once by fixed amounts, relative to an acting parent, to its own axes
 * or to world space, and scales it relative to the scale recorded at Start. Apply can run from
 * Start or be called later.
 */
#region

using UnityEngine;

#endregion

namespace Elnevel.Utility
{
    public class ObjectOffset : MonoBehaviour
    {
        public bool applyOnStart;
        public bool local;
        public Vector3 position = Vector3.zero;
        public Vector3 rotation = Vector3.zero;
        public Vector3 scale = Vector3.one;
        public Transform actingParent;
        
        
        private Vector3 startPosition;
        private Quaternion startRotation;
        private Vector3 startScale;
        private Transform tr;

#region Management

        void Awake()
        {
            tr = GetComponent<Transform>();
        }

        void Start()
        {
            startPosition = tr.position;
            startRotation = tr.rotation;
            startScale = tr.localScale;
            if (applyOnStart)
                Apply();
        }
#endregion

#region Methods
        public void Apply()
        {
            // With an acting parent, position is read in that parent's space and its rotation is
            // multiplied in, and the method returns before scale is touched.
            if (actingParent)
            {
                tr.position = actingParent.TransformPoint(position); // Apply position to acting parent
                tr.rotation *= actingParent.rotation * Quaternion.Euler(rotation); // Apply rotation to acting parent    
                return;
            }
            // Position and rotation build on the current transform, so calling Apply twice moves
            // and turns the object twice.
            tr.position = local
                ? tr.TransformPoint(position)
                : tr.position + position; // Will apply to local if 'local' is true, else in world coordinates
            tr.rotation *= Quaternion.Euler(rotation); // Apply rotation to local coordinates

            // Scale multiplies the Start scale rather than the current one, so repeated calls do
            // not compound: scale (2,1,1) on a start scale of (1,1,1) always yields (2,1,1).
            tr.localScale = new Vector3(startScale.x*scale.x, startScale.y*scale.y, startScale.z*scale.z);
        }
#endregion
    }
}
