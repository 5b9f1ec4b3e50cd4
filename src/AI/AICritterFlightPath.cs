/*
 * Scene component that holds path parameters and hands them to a flying critter's mobility. It
 * subscribes once to the linked entity's OnSetEntity event, either from Awake or from the first
 * Apply. It caches that entity's AICritterFlyMobility, and Apply only moves the critter once that
 * cache is set and the path has points.
 */
using UnityEngine;

namespace Elnevel.AI
{
    public class AICritterFlightPath : MonoBehaviour
    {
        [SerializeField]
        AIEntityLink target;

        [SerializeField]
        AICritterFlightPathParameters pathParameters;
        AICritterFlyMobility mobility;

        bool HasInitialized
        {
            get;
            set;
        }

        void Awake()
        {
            TryInitialize();
        }

        /// <summary>
        /// HasInitialized stops a second subscription when Apply is called either before or after
        /// Awake.
        /// </summary>
        void TryInitialize()
        {
            if(!HasInitialized)
            {
                if(target)
                {
                    target.OnSetEntity += OnEntitySet;
                }

                HasInitialized = true;
            }
        }

        public void OnEntitySet(Entity.EntityBehaviour entity)
        {
            mobility = entity.GetComponent<AICritterFlyMobility>();
        }

        public AICritterFlightPathParameters GetPathParameters()
        {
            return pathParameters;
        }

        public void Apply()
        {
            TryInitialize();

            if (mobility && pathParameters.HasValidPath)
            {
                mobility.MoveAlongPath(GetPathParameters());
            }
        }

        public void SetFacing(Vector3 target)
        {
            Vector3 lookPos = target - transform.position;
            lookPos.y = 0;
            // Y is zeroed so the transform only turns about the vertical axis.
            transform.forward = lookPos;
        }
    }
}
