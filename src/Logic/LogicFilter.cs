/*
 * Routes an instigator to a pass or fail event depending on whether its entity's config is in a
 * list, optionally inverted.
 */
using UnityEngine;
using UnityEngine.Events;
using Elnevel.Entity;

namespace Elnevel.Logic
{
    public class LogicFilter : MonoBehaviour
    {
        [SerializeField] private EntityConfig[] filterTypes = null;
        [SerializeField] private bool invert = false;


        [Header("Outputs")]
        [SerializeField] private UnityEvent<GameObject> OnPass = null;
        [SerializeField] private UnityEvent<GameObject> OnFail = null;



        public void Fire(GameObject instigator)
        {
            EntityBehaviour instigatorEntity;
            // A null instigator, or one without an entity, raises neither output.
            if (instigator && instigator.TryFindEntity(out instigatorEntity))
            {
                if (IsValid(instigatorEntity))
                {
                    // Output
                    OnPass?.Invoke(instigator);
                }
                else
                {
                    // Output
                    OnFail?.Invoke(instigator);
                }
            }
        }

        private bool IsValid(EntityBehaviour entityBehaviour)
        {
            bool result = false;

            // Matching is by config equality. An empty list never matches, so it fails everything
            // unless inverted, in which case it passes everything.
            if (filterTypes.Length > 0)
            {
                foreach (EntityConfig i in filterTypes)
                {
                    if (entityBehaviour.Config == i)
                    {
                        result = true;
                        break;
                    }
                }
            }

            // With invert set, a listed config fails and any other config passes.
            if (invert)
            {
                result = !result;
            }
            return result;
        }
    }
}
