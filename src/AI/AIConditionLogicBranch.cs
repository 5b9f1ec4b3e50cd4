/*
 * Checks a set of AI entities against conditions and fires one of two UnityEvents, passing the
 * instigator through. Play calls HasConditions, which needs every linked AI entity to resolve and
 * pass HasCondition. HasCondition checks that the entity is alive and how it relates to a target.
 * TryGetTargetEntity finds that target from a direct GameObject or else from an entity link.
 */
using Elnevel.Players;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.AI
{
    public class AIConditionLogicBranch : MonoBehaviour
    {
        [SerializeField]
        private AIEntityLink[] aiLinks;
        [Header("Conditions")]
        [SerializeField]
        private bool requireAlive = true;
        [SerializeField]
        private Entity.EntityLink targetLink;
        [SerializeField]
        private GameObject target;
        [SerializeField]
        private AIAlertLevel minimumAlertLevel;
        [SerializeField]
        private AIAlertLevel maximumAlertLevel;
        [SerializeField, EnumMask]
        private AIRelationType requiredRelation;
        [Header("Outputs")]
        [SerializeField]
        private UnityEvent<GameObject> OnSuccess;
        [SerializeField]
        private UnityEvent<GameObject> OnFailure;

        private bool HasConditions()
        {
            // With no links the loop is skipped and the branch succeeds.
            if (this.aiLinks.Length != 0)
            {
                Entity.AIEntity aiEntity;
                foreach (var link in this.aiLinks)
                {
                    aiEntity = link.AIEntity;
                    if (aiEntity)
                    {
                        if (!HasCondition(aiEntity))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // A link that resolves to no AI entity fails the whole check; it is not
                        // skipped.
                        return false;
                    }
                }
            }
            return true;
        }

        private bool HasCondition(Entity.AIEntity ai)
        {
            if (requireAlive)
            {
                // Only an entity that has a health component reporting death fails; an entity
                // without a health component counts as alive.
                if (ai.HasComponent(Entity.AI.AIComponentFlags.Health) && ai.Health && ai.Health.IsDead)
                {
                    return false;
                }
            }
            // The relation test is skipped when no relation is required or no target resolves, so
            // a missing target does not cause a failure.
            if (this.requiredRelation != AIRelationType.None && TryGetTargetEntity(out var targetEntity))
            {
                AIRelationType relationType = AIRelationType.None;
                // Players and AI entities go through separate relationship lookups; any other
                // entity type, or a failed lookup, leaves relationType at None.
                if (targetEntity is PlayerEntity && GameManager.AIManager.TryGetRelationship(ai, targetEntity as PlayerEntity, out var playerRelation))
                {
                    relationType = playerRelation.relationType;
                }
                else if (targetEntity is Entity.AIEntity && GameManager.AIManager.TryGetRelationship(ai, targetEntity as Entity.AIEntity, out var aiRelation))
                {
                    relationType = aiRelation.relationType;
                }

                // requiredRelation is a mask, so the target passes if its relation shares any flag
                // with it, e.g. a mask of two relation types accepts either one.
                if ((this.requiredRelation & relationType) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        public void Play(GameObject instigator)
        {
            if (HasConditions())
            {
                OnSuccess?.Invoke(instigator);
            }
            else
            {
                OnFailure?.Invoke(instigator);
            }
        }

        private bool TryGetTargetEntity(out Entity.EntityBehaviour targetEntity)
        {
            // The direct GameObject wins over the link; if it is set but holds no entity, the
            // result is false and the link is never tried.
            if (this.target)
            {
                return target.TryFindEntity(out targetEntity);
            }
            if (this.targetLink)
            {
                targetEntity = this.targetLink.EntityBehaviour;
                // Success depends on HasEntity, while whatever EntityBehaviour the link holds is
                // handed out either way.
                return this.targetLink.HasEntity;
            }

            targetEntity = null;
            return false;
        }
    }
}
