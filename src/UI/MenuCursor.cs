/*
 * Shows or hides the system cursor. Shown means visible and confined to the window; hidden means
 * invisible and locked. The state is stored in isShowing and applied again when the application
 * regains focus.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class MenuCursor : ScreenElement
    {
        //---------------------------------------------------------------------
        // MenuCursor - Variables
        //---------------------------------------------------------------------
        #region MenuCursor - Variables

        public Texture2D cursorTexture;
        public float cursorSize = 32f;
        #endregion MenuCursor - Variables

        //---------------------------------------------------------------------
        // MenuCursor - Properties
        //---------------------------------------------------------------------
        #region MenuCursor - Properties

        public Elnevel.SettingsManager SettingsManager => GameManager.SettingsManager;
        #endregion MenuCursor - Properties

        private void OnApplicationFocus(bool focus)
        {
            if (focus)
            {
                // Reapplies the last requested state whenever focus returns.
                this.SetShow(isShowing);
            }
        }

        public override void SetShow(bool show)
        {
            // Stored first so OnApplicationFocus can restore it.
            isShowing = show;

            if (show)
            {
                Cursor.lockState = CursorLockMode.Confined;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }
    }
}
