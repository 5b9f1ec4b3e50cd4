/*
 * Lists save-object ids, set in the inspector, that ShouldDelete reports for deletion by comparing
 * each with == and returning true on the first match; an empty list deletes nothing.
 */
using UnityEngine;

namespace Elnevel.Saving
{
    public class LegacySaveHandler : MonoBehaviour
    {
        [Header("Deletion")]
        [SerializeField] SaveObjectId[] deletionIds;

        public bool ShouldDelete(SaveObjectId id)
        {
            if (deletionIds.Length > 0)
            {
                for (int i = 0; i < deletionIds.Length; i++)
                {
                    if (deletionIds[i] == id)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
