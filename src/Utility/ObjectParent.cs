/*
 * Reparents the object under a given transform, either on Awake or on demand, then optionally
 * places and turns it relative to that parent using fixed offsets.
 */
#region

using UnityEngine;

#endregion

namespace Elnevel.Utility
{
    public class ObjectParent : MonoBehaviour
    {
        public Transform parent;
        public bool occurOnAwake;
        public bool inheritScale;

        public bool setPosition;
        public Vector3 positionOffset;

        public bool setRotation;
        public Vector3 rotationOffset;
        
        
        private Transform tr;

#region Management
        void Awake()
        {
            tr = GetComponent<Transform>();

            if (occurOnAwake)
                Apply();
        }
#endregion

#region Methods
        public void Apply()
        {
            // SetParent keeps the world transform and so adjusts localScale. When inheritScale is
            // false, the old localScale is put back, so the world size becomes the parent's scale
            // multiplied by it.
            Vector3 localScale = tr.localScale;
            if (parent)
                tr.SetParent(parent);
            
            if (!inheritScale) 
                tr.localScale = localScale;

            if (setPosition)
            {
                // positionOffset is in the parent's local space, including the parent's scale.
                tr.position = parent.TransformPoint(positionOffset);
            }

            if (setRotation)
            {
                tr.rotation = parent.rotation * Quaternion.Euler(rotationOffset);
            }
        }
#endregion
    }
}
