using UnityEngine;
using Elnevel.UI;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "BeastForm", menuName = "Entity/Components/Beast Form")]
    public class EntityBeastFormConfig : EntityComponentConfig
    {
        [Header("Transition")]
        [SerializeField]
        private EntityBeastFormTransition formEnterTransition; // The enter transition for the Entity's form.

        [SerializeField]
        private EntityBeastFormTransition formExitWarningTransition; // The exit warning transition for the Entity's form.

        [SerializeField]
        private EntityBeastFormTransition formExitTransition; // The exit transition for the Entity's form.

        [Header("Modes")]
        [SerializeField]
        private EntityBeastFormMode[] modes; // The different supported modes to use for the Entity. 

        [Header("UI")]
        [SerializeField]
        private TextEntryAsset invalidInteractLogText; // Log text to show when attempting to interact with a node demanding more strength than the Entity is capable of.

        public EntityBeastFormTransition FormEnterTransition => formEnterTransition;

        public EntityBeastFormTransition FormExitWarningTransition => formExitWarningTransition;

        public EntityBeastFormTransition FormExitTransition => formExitTransition;

        /// <summary>
        /// Assumes the modes array is assigned, because a null array would throw here.
        /// </summary>
        public int ModeCount => modes.Length;

        public TextEntryAsset InvalidInteractLogText => invalidInteractLogText;

        public EntityBeastFormMode GetMode(int index)
        {
            return modes[index];
        }

        /// <summary>
        /// Returns the first mode whose id matches, using an ordinal, case-sensitive comparison, so
        /// duplicate ids after the first are unreachable.
        /// </summary>
        public bool TryGetMode(string modeId, out EntityBeastFormMode mode)
        {
            int modeCount = ModeCount;

            if (modeCount > 0)
            {
                for (int i = 0; i < modeCount; i++)
                {
                    mode = modes[i];

                    if (string.Equals(modeId, mode.ModeId))
                    {
                        return true;
                    }
                }
            }

            mode = null;
            return false;
        }
    }
}
