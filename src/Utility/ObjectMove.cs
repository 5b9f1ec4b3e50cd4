/*
 * Slides the object in a straight line from where Move was called to a point distance units along
 * direction in its own local space, interpolating each frame until Stop is called.
 */
#region

using UnityEngine;

#endregion

namespace Elnevel.Utility
{
    public class ObjectMove : MonoBehaviour
    {
        public Vector3 direction = new Vector3(0, 0, 1);
        public float distance = 5;
        public float speed = 1;
        private bool isMoving;
        private float moveTimer;
        private Transform tr;
        private Vector3 startPosition;
        private Vector3 targetPosition;

#region Management
        void Awake()
        {
            tr = GetComponent<Transform>();
        }

        void Update()
        {
            if (isMoving)
            {
                // Lerp clamps the timer at 1, so the trip takes 1/speed seconds whatever the
                // distance. With speed 0.5 it takes 2 s, after which the object holds at the
                // target.
                moveTimer += Time.deltaTime*speed;
                tr.position = Vector3.Lerp(startPosition, targetPosition, moveTimer);
            }
        }
#endregion

#region Methods
        public void Move()
        {
            startPosition = tr.position;
            moveTimer = 0;
            // TransformPoint applies the object's rotation and scale, so direction (0,0,1) with
            // distance 5 gives 5 local units forward.
            targetPosition = tr.TransformPoint(direction*distance);
            isMoving = true;
        }

        public void Stop()
        {
            isMoving = false;
        }
#endregion
    }
}
