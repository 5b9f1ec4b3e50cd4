/*
 * A confirmation window for returning to the title menu. Confirm plays the select sound, tells the
 * pause menu to return to the title and closes, while Cancel or Escape only plays the sound and
 * closes.
 */
using Elnevel.Input;
using Elnevel.RuntimeConsole;
using UnityEngine;

namespace Elnevel.UI
{
    public class TitleConfirmWindow : MenuWindow
    {
        private void Update()
        {
            // Escape is ignored while the runtime console is open, so console input does not close
            // this window.
            if (!isOpen || ConsoleController.Instance.IsOpen)
            {
                return;
            }

            if (InputManager.WasPressed(InputActions.Escape))
            {
                Cancel();
            }
        }

        public void Confirm()
        {
            if (selectSound)
            {
                menuManager.SoundSource.Play(selectSound);
            }

            menuManager.PauseMenu.ReturnTitleMenu();

            CloseWindow();
        }

        public void Cancel()
        {
            if (selectSound)
            {
                menuManager.SoundSource.Play(selectSound);
            }

            CloseWindow();
        }
    }
}
