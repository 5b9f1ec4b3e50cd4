/*
 * Base condition component. GetResult yields true, flipped by the invert flag. Subclasses override
 * it and reuse the protected GetResult(bool) to apply inversion. A target GameObject, a single
 * entity link or an entity link group give subclasses ways to resolve the entity they test.
 * GetResult(GameObject) stores the target before evaluating so overrides can read it.
 */
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.Logic
{
    public class LogicCondition : MonoBehaviour, ILogicResult
    {
        [SerializeField] protected GameObject target = null;
        [SerializeField] protected EntityLink entityLink = null;
        [SerializeField] protected EntityLinkGroup entityLinkGroup = null;
        [SerializeField] protected bool invert = false;

        public void SetTarget(GameObject target)
        {
            this.target = target;
        }

        public bool TryGetEntityTarget(int index, out EntityBehaviour entityTarget)
        {
            // With no group assigned the lookup fails and the out value is null, whatever the
            // index.
            if (entityLinkGroup == true)
            {
                return entityLinkGroup.TryGetEntity(index, out entityTarget);
            }
            else
            {
                entityTarget = null;
                return false;
            }
        }

        public bool TryGetEntityTarget(out EntityBehaviour entityTarget)
        {
            bool hasTarget = false;

            // The entity link takes priority; the raw target is searched only when the link is
            // unset or holds no entity.
            if (entityLink == true && entityLink.EntityBehaviour != null)
            {
                entityTarget = entityLink.EntityBehaviour;
                hasTarget = true;
            }
            else if (target != null && GameObjectExtensions.TryFindEntity(target, out entityTarget))
            {
                hasTarget = true;
            }
            else
            {
                entityTarget = null;
            }
            return hasTarget;
        }

        public virtual bool GetResult()
        {
            return GetResult(true);
        }

        protected bool GetResult(bool result)
        {
            if (invert == true)
            {
                result = !result;
            }
            return result;
        }

        public bool GetResult(GameObject target)
        {
            SetTarget(target);
            return GetResult();
        }
    }
}
