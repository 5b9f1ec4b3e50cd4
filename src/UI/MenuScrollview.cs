/*
 * Menu element that, when locked, also stops vertical scrolling in its scroll view and disables
 * its scrollbar, and turns both back on when unlocked.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class MenuScrollview : MenuElement
    {
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private Scrollbar scrollbar;

        public override void SetLocked(bool isLocked)
        {
            base.SetLocked(isLocked);

            if (scrollRect)
            {
                scrollRect.vertical = !isLocked;
            }
            
            if (scrollbar)
            {
                scrollbar.interactable = !isLocked;
            }
        }
    }
}
