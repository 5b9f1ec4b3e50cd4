/*
 * Shows or hides one overwrite-confirmation object and reports its visibility through IsOpen;
 * Start hides it, both buttons hide it again, and denying also lifts the game pause.
 */
using UnityEngine;

namespace Elnevel.UI
{
    public class SaveMenu : MonoBehaviour
    {
        public GameObject overwriteWindow;

        bool overwriteDisplayed;
        Players.PlayerEntity player;

        public bool IsOpen => overwriteDisplayed;
        private void Awake()
        {
            player = GameManager.Player;
        }
        private void Start()
        {
            SetDisplay(false);
        }

        public void SetDisplay(bool value)
        {
            SetOverwriteDisplay(value);
        }
        public void SetOverwriteDisplay(bool value)
        {
            // Does nothing when no window is assigned, so IsOpen then stays false.
            if (overwriteWindow)
            {
                overwriteDisplayed = value;
                overwriteWindow.SetActive(value);
            }
        }

        public void PressOverwriteConfirm()
        {
            SetOverwriteDisplay(false);
        }
        public void PressOverwriteDeny()
        {
            SetOverwriteDisplay(false);
            GameManager.SetPause(false);
        }
    }
}
