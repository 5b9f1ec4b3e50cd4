/*
 * Asks whether to quit the game from a menu window. While the window is open and the runtime
 * console is closed, Escape cancels. Confirming applies and saves settings before quitting, and
 * cancelling plays the select sound if one is set and then closes the window.
 */
using Elnevel.Input;
using Elnevel.RuntimeConsole;
using UnityEngine;

namespace Elnevel.UI
{
    public class QuitConfirmWindow : MenuWindow
    {
        SettingsManager SettingsManager => GameManager.SettingsManager;
        
        void Update ()
        {
            if (!isOpen)
                return;
            
            // Escape is ignored while the console is open.
            if (ConsoleController.Instance.IsOpen)
                return;

            if (InputManager.WasPressed(InputActions.Escape))
            {
                CancelQuit();
                return;
            }
        }
        
        public void ConfirmQuit ()
        {
            SettingsManager.ApplySettings();
            SettingsManager.SaveSettings();
            GameManager.QuitGame();
        }

        public void CancelQuit()
        {
            if (selectSound)
                menuManager.PlaySound(selectSound);
            
            CloseWindow();
        }
    }
}
