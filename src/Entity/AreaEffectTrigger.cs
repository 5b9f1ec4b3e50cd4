/*
 * Forwards Unity trigger-collider enter and exit events on this object to the AreaEffectController
 * given through SetController. It also lets that controller turn collision on the attached
 * PhysicsListener on or off. Trigger events that arrive before a controller is set are dropped.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class AreaEffectTrigger : GameLoopComponent
    {
        [SerializeField] PhysicsListener listener;

        private AreaEffectController areaEffectController;

        public void SetController(AreaEffectController controller)
        {
            areaEffectController = controller;
        }

        /// <summary>
        /// Does nothing when no listener is assigned in the inspector.
        /// </summary>
        public void SetColliding(bool colliding)
        {
            if (listener)
            {
                listener.SetColliding(colliding);
            }
        }

        /// <summary>
        /// Unity calls this when another collider enters a trigger collider on this object; the
        /// check drops the event when no controller is set.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            if (areaEffectController)
            {
                areaEffectController.OnAreaTriggerEnter(other);
            }
        }

        void OnTriggerExit(Collider other)
        {
            if (areaEffectController)
            {
                areaEffectController.OnAreaTriggerExit(other);
            }
        }
    }
}
