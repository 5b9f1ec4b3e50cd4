/*
 * Oscillates an object's local position around the point captured by Play, along moveAmount scaled
 * by amountScale, following a sine of time multiplied by speed.
 */
#region

using UnityEngine;

#endregion

namespace Elnevel.Utility
{
    public class ObjectBob : MonoBehaviour
    {
        public bool bobOnStart = true;
        public float speed = 1;
        public float amountScale = 1f;
        public Vector3 moveAmount;
        public Vector3 rotateAmount;

        private bool isBobbing = false;
        private Vector3 startPosition;
        private Transform tr;

#region Management
        void Awake()
        {
            tr = GetComponent<Transform>();
        }

        void Start()
        {
            if (bobOnStart)
                Play();
        }

        void Update()
        {
            if (isBobbing)
            {
                // With moveAmount (0,1,0), amountScale 0.5 and speed 2, the object swings 0.5
                // units up and down with a period of about 3.14 s. The phase follows Time.time,
                // not the moment Play was called.
                tr.localPosition = startPosition + moveAmount*(amountScale)*Mathf.Sin(Time.time*speed);
            }
        }
#endregion

#region Methods
        public void Play()
        {
            startPosition = tr.localPosition;
            isBobbing = true;
        }
#endregion
    }
}
