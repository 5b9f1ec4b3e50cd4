/*
 * Extension methods that test stim tag arrays by linear search, comparing tags with ==. Both
 * return false at once when an array is empty, and a null array throws when its Length is read.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public static class EntityStimHelper
    {
        /// <summary>
        /// Stops at the first element equal to stimTag, so duplicates in the array make no
        /// difference.
        /// </summary>
        public static bool HasStimTag(this EntityStimTag[] stimTags, EntityStimTag stimTag)
        {
            int count = stimTags.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (stimTag == stimTags[i])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reports whether the arrays share at least one tag. The nested scan does up to countA
        /// times countB comparisons, so 3 and 4 tags take at most 12 checks before returning false.
        /// </summary>
        public static bool HasAnyStimTags(this EntityStimTag[] tagsA, EntityStimTag[] tagsB)
        {
            int countA = tagsA.Length;
            int countB = tagsB.Length;

            if (countA > 0 && countB > 0)
            {
                for (int i = 0; i < countA; i++)
                {
                    EntityStimTag tagA = tagsA[i];

                    for (int j = 0; j < countB; j++)
                    {
                        if (tagA == tagsB[j])
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
