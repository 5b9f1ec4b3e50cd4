using UnityEngine;
using Elnevel;

namespace Elnevel.Cameras
{
    /// <summary>
    /// Config bundle for view buck / quick view kicks
    /// </summary>
    [CreateAssetMenu(fileName = "ViewBuck", menuName = "Entity/Player/Camera/View Buck")]
    public class ViewBuckConfig : ScriptableObject
    {
        #region Public API

        /// <summary>
        /// Offset amount
        /// </summary>
        public Vector3 Amount
        {
            // The asset values can only be read through these properties; nothing at runtime
            // changes them.
            get { return amount; }
        }
        /// <summary>
        /// Time between move towards offset amount and then returning from freeze time
        /// </summary>
        public float DelayTime
        {
            get { return delayTime; }
        }
        /// <summary>
        /// Freeze time between moving towards offset and returning from it
        /// </summary>
        public float FreezeTime
        {
            get { return freezeTime; }
        }
        /// <summary>
        /// Speed of which to move towards offset amount
        /// </summary>
        public float Speed
        {
            get { return speed; }
        }
        /// <summary>
        /// Reset speed movement after freeze time
        /// </summary>
        public float ResetSpeed
        {
            get { return resetSpeed; }
        }


        #endregion

        #region Private members

        [SerializeField]
        private Vector3 amount;
        [SerializeField]
        private float delayTime;
        [SerializeField]
        private float freezeTime;
        [SerializeField]
        private float speed;
        [SerializeField]
        private float resetSpeed;


        #endregion
    }
}
