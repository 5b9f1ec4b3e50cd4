using UnityEngine;

namespace Elnevel.Sound
{
    /// <summary>
    /// Several blockers that close one portal together, such as double doors. Sound goes through
    /// the most open of them.
    /// </summary>
    public class SoundBlockerGroup : MonoBehaviour
    {
        [SerializeField] private SoundBlocker[] blockers = new SoundBlocker[0];

        /// <summary>
        /// The lowest block percentage of the group; 0 with no blockers.
        /// </summary>
        public float BlockPercentage
        {
            get
            {
                if (blockers.Length == 0)
                {
                    return 0f;
                }

                float percentage = 1f;
                for (int i = 0; i < blockers.Length; i++)
                {
                    if (blockers[i])
                    {
                        percentage = Mathf.Min(percentage, blockers[i].BlockPercentage);
                    }
                }
                return percentage;
            }
        }

        public bool ContainsBlocker(SoundBlocker blocker)
        {
            if (!blocker)
            {
                return false;
            }

            for (int i = 0; i < blockers.Length; i++)
            {
                if (blockers[i] == blocker)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
