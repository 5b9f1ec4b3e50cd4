/*
 * Applies a list of EntityStimAction assets to a target, and optionally to colliders around tr,
 * through each object's EntityStimReceiver. Hit counts per GameObject are kept in a dictionary
 * that is created lazily, so an action's HitCountMax can cap repeated reactions. TryAct creates
 * the dictionary before any reaction is tried.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityStimActor : EntityComponent
    {
        /// <summary>
        /// Cached from tags.Length at entity initialisation and not updated if the array changes.
        /// </summary>
        public int TagCount { get; private set; }
        [SerializeField] private EntityStimTag[] tags;

        public EntityStimTag[] Tags
        {
            get { return tags; }
        }

        public int ActionCount { get; private set; }
        [SerializeField] private EntityStimAction[] actions;

        /// <summary>
        /// Successful reactions per target GameObject, counted only for actions whose HitCountMax
        /// is not -1.
        /// </summary>
        private Dictionary<GameObject, int> hitCountDict;

        private bool HasCreatedHitCache { get; set; }

        private static PropertyName componentId = "component_stim_actor";

        protected override void OnEntityInitialize()
        {
            TagCount = tags.Length;
            ActionCount = actions.Length;
        }

        public override PropertyName GetComponentId()
        {
            return componentId;
        }

        private void CreateHitCache()
        {
            hitCountDict = new Dictionary<GameObject, int>();
            HasCreatedHitCache = true;
        }

        private void TryCreateHitCache()
        {
            if (!HasCreatedHitCache)
            {
                CreateHitCache();
            }
        }

        public EntityStimAction GetAction(int index)
        {
            return actions[index];
        }

        public void TryAct(GameObject target, GameObject source, GameObject instigator)
        {
            if (ActionCount > 0)
            {
                TryCreateHitCache();
                for (int i = 0; i < ActionCount; i++)
                {
                    EntityStimAction action = actions[i];
                    TryReact(target, action, source, instigator);
                    //react to surroundings
                    if (action.RadiusMin > 0f)
                    {
                        ActivateInRadius(action, source, instigator);
                    }

                    // Resets the direct target after each action, so its cap covers one action
                    // pass. Example: with HitCountMax 1 and the target inside the radius, the
                    // direct reaction counts 1, the radius sweep skips it, and the count then
                    // returns to 0. Other objects hit by the sweep keep their counts.
                    hitCountDict[target] = 0;
                }
            }
        }

        public void ActivateInRadius(EntityStimAction action, GameObject source, GameObject instigator)
        {
            //random radius
            float radius = MathHelper.RandomFloat(action.RadiusMin, action.RadiusMax);
            // Centred on tr's position, not on source; results are limited to the length of the
            // shared ColliderHits buffer.
            int hitCount = UnityEngine.Physics.OverlapSphereNonAlloc(tr.position, radius, ReusableArrayHolder.ColliderHits, action.TargetLayers);
            if (hitCount > 0)
            {
                for (int i = 0; i < hitCount; i++)
                {
                    TryReact(ReusableArrayHolder.ColliderHits[i].gameObject, action, source, instigator);
                }
            }
        }

        private void TryReact(GameObject target, EntityStimAction action, GameObject source, GameObject instigator)
        {
            int currentHitCount;
            // Targets not yet in the dictionary pass this check; -1 disables both the cap and the
            // counting.
            if (action.HitCountMax != -1 && hitCountDict.TryGetValue(target, out currentHitCount) &&
                currentHitCount >= action.HitCountMax)
            {
                return;
            }

            EntityStimReceiver receiver;

            // Only a receiver that accepts the action counts as a hit.
            if (target.TryGetComponent(out receiver) && receiver.TryReact(action, source, instigator))
            {
                if (action.HitCountMax != -1)
                {
                    if (hitCountDict.ContainsKey(target))
                    {
                        hitCountDict[target]++;
                    }
                    else
                    {
                        hitCountDict.Add(target, 1);
                    }
                }
            }
        }
    }
}
