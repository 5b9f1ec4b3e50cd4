/*
 * An asset that pairs stim tags with the effects to apply when a stim carrying one of those tags
 * arrives. A receiver asks HasTag or CanReact whether the reaction matches, then reads the effects
 * by index through GetEffect. OnValidate passes the inspector validation on to each effect.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "StimReact", menuName = "Entity/Stim/Reaction")]
    public class EntityStimReaction : ScriptableObject
    {
        [SerializeField] private EntityStimTag[] tags = Array.Empty<EntityStimTag>();
        [SerializeField] private EntityStimEffect[] effects = Array.Empty<EntityStimEffect>();

        public int TagCount { get { return tags.Length; } }
        public int EffectCount { get { return effects.Length; } }

        private void OnValidate()
        {
            int count = effects.Length;

            for (int i = 0; i < count; i++)
            {
                effects[i].OnValidate();
            }
        }

        public bool HasTag(EntityStimTag tag)
        {
            if (TagCount > 0)
            {
                for (int i = 0; i < TagCount; i++)
                {
                    if (tags[i] == tag)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches when at least one of the action's tags is in this reaction's list. An empty list
        /// on either side gives false without scanning.
        /// </summary>
        public bool CanReact(EntityStimAction action)
        {
            if (TagCount > 0 && action.TagCount > 0)
            {
                EntityStimTag[] tags = action.Tags;

                foreach (EntityStimTag tag in tags)
                {
                    if (HasTag(tag))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Out-of-range indexes return default instead of throwing. With EffectCount 2, index 2 and
        /// index -1 both give default.
        /// </summary>
        public EntityStimEffect GetEffect(int index)
        {
            if (EffectCount > index && index >= 0)
            {
                return effects[index];
            }

            return default;
        }
    }
}
