/*
 * Entity that can be picked up. OnInitialize caches the PhysicsBehaviour on the same object, and
 * Start registers an interact-press input handler. When that handler runs, it asks the cached
 * behaviour to carry the object for the instigator, but only if a behaviour exists and reports
 * that it can be carried.
 */
using Elnevel.Input;
using Elnevel.World;
using Elnevel.World.Lighting;
using UnityEngine;

namespace Elnevel.Entity
{
    public class PhysicsEntity : EntityBehaviour
    {
        /// <summary>
        /// One static id shared by every instance and returned by GetEntityTypeId.
        /// </summary>
        private static PropertyName entityTypeId = "entity_physics";

        [SerializeField]
        private FireSource fireSource;

        [SerializeField]
        private LightSource lightSource;

        public FireSource FireSource => fireSource;
        public LightSource LightSource => lightSource;

        private void CreateInputEvents()
        {
            AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
        }

        private void OnInputInteractPress(GameObject instigator)
        {
            // Unity's Object bool conversion is false when GetComponent found nothing, so objects
            // without a PhysicsBehaviour ignore the press.
            if (physicsBehaviour && physicsBehaviour.CanCarry)
            {
                physicsBehaviour.Carry(instigator);
            }
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            physicsBehaviour = GetComponent<PhysicsBehaviour>();
        }

        private void Start()
        {
            CreateInputEvents();
        }
    }
}
