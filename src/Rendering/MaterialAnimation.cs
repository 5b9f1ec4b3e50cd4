using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Holds a material animation configuration.
    /// </summary>
    [System.Serializable]
    public struct MaterialAnimation
    {
        public float speed;
        public Color startColor;
        public Color targetColor;
        public AnimationCurve brightnessCurve;

        /// <summary>
        /// isRunning, timer and brightnessCurve are only set in the constructor here; nothing shown
        /// reads them.
        /// </summary>
        private bool isRunning;
        private float timer;
        private EntityModel targetModel;

        //+====================================================================+
        // Constructors
        //+====================================================================+

        /// <summary>
        /// Initializes a new MaterialAnimation.
        /// </summary>
        /// <param name="targetModel">The model to target.</param>
        /// <param name="speed">The speed of the transition.</param>
        /// <param name="startColor">The start color.</param>
        /// <param name="targetColor">The target color.</param>
        public MaterialAnimation(EntityModel targetModel, float speed, Color startColor, Color targetColor)
        {
            // A struct constructor must assign every field, which is why the unused ones are set
            // too.
            this.targetModel = targetModel;
            this.speed = speed;
            this.startColor = startColor;
            this.targetColor = targetColor;
            brightnessCurve = null;
            isRunning = false;
            timer = 0f;
        }
    }
}
