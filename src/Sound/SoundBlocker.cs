using UnityEngine;

namespace Elnevel.Sound
{
    /// <summary>
    /// Muffles the sound that passes through a room portal while closed (a door, a hatch, a
    /// curtain). RoomPortal reads BlockPercentage during propagation; an open blocker blocks
    /// nothing.
    /// </summary>
    public class SoundBlocker : MonoBehaviour
    {
        [SerializeField, Range(0f, 1f)] private float blockPercentage = 1f;
        [SerializeField] private bool startOpen;
        /// <summary>
        /// Lets a leaning player listen through this blocker as if it were open.
        /// </summary>
        public bool canEavesdrop = true;

        private bool isOpen;

        /// <summary>
        /// The share of the sound held back: the configured amount while closed, 0 while open.
        /// </summary>
        public float BlockPercentage => isOpen ? 0f : blockPercentage;

        private void Awake()
        {
            isOpen = startOpen;
        }

        public void Open(bool open)
        {
            SetOpenState(open);
        }

        public void SetOpenState(bool open)
        {
            SetOpenState(open, true);
        }

        /// <summary>
        /// Sounds already playing are propagated again when the state changes, unless
        /// updatePropagation is false.
        /// </summary>
        public void SetOpenState(bool open, bool updatePropagation)
        {
            if (isOpen == open)
            {
                return;
            }

            isOpen = open;

            if (updatePropagation && GameManager.SoundManager)
            {
                GameManager.SoundManager.UpdatePropagation();
            }
        }

        public void SetOpenState(SoundBlockerFlags flags)
        {
            SetOpenState((flags & SoundBlockerFlags.Open) != 0);
        }
    }
}
