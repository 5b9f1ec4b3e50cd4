/*
 * Changes which HUD parts are shown or blocked, and can also show the title card. This happens at
 * once when Play is called, or after a set number of frames. Update counts the frame delay down
 * and applies the settings when it reaches zero.
 */
using UnityEngine;

namespace Elnevel.UI
{
    public class ToggleUI : MonoBehaviour
    {
        public int delayFrame;
        public float titleTime = 3f;
        public bool showTitle = false;
        public HUDFlags showHUD;
        public HUDFlags hideHUD;

        private int delayFrameCount;

        public void Play()
        {
            if(delayFrame <= 0)
            {
                SetUI();
            }
            else
            {
                // With delayFrame 2, the UI is applied on the second Update after Play.
                delayFrameCount = delayFrame;
            }
        }

        private void Update()
        {
            if(delayFrameCount > 0)
            {
                delayFrameCount -= 1;
                if (delayFrameCount <= 0)
                {
                    SetUI();
                }
            }
        }

        private void SetUI()
        {
            UIManager uiManager = GameManager.UIManager;

            if (showTitle)
            {
                uiManager.ShowTitleCard(titleTime);
            }

            InGameHUD ui = uiManager.inGameHUD;
            ui.Show(showHUD);
            ui.SetBlockFlags(hideHUD);

        }
    }
}
