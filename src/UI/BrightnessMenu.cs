using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    /// <summary>
    /// Gamma calibration screen, opened from the video settings or as a step of a new game. The
    /// slider edits the Gamma setting and applies it at once; confirming saves the settings.
    /// </summary>
    public class BrightnessMenu : MenuWindow
    {
        [SerializeField] private Slider gammaSlider;
        [SerializeField] private Button leftButton;
        [SerializeField] private Button rightButton;

        /// <summary>
        /// Set by whoever opens the menu: true when it is the new game's step, so confirming
        /// starts the game and going back returns to the difficulty choice.
        /// </summary>
        public bool isInNewGameMenu;

        private bool hasSliderListener;

        private SettingsManager SettingsManager => GameManager.SettingsManager;

        public override void OpenWindow()
        {
            base.OpenWindow();

            if (gammaSlider)
            {
                if (!hasSliderListener)
                {
                    gammaSlider.onValueChanged.AddListener(OnGammaChanged);
                    hasSliderListener = true;
                }

                gammaSlider.value = SettingsManager.GetGammaAmount();
            }
        }

        public void SetButtons(bool enableLeftBTN, bool enableRightBTN)
        {
            if (leftButton)
            {
                leftButton.gameObject.SetActive(enableLeftBTN);
            }

            if (rightButton)
            {
                rightButton.gameObject.SetActive(enableRightBTN);
            }
        }

        /// <summary>
        /// Slider listener: stores and applies the new gamma without saving it yet.
        /// </summary>
        public void OnGammaChanged(float value)
        {
            SettingsManager.SetGammaAmount(value);
            SettingsManager.ApplyBrightnessContrastGamma();
        }

        /// <summary>
        /// Called by the left button: back to the difficulty choice, or just closes.
        /// </summary>
        public void OnPressLeft()
        {
            PlaySelectSound();
            CloseWindow();

            if (isInNewGameMenu && menuManager)
            {
                menuManager.OpenMenu(MenuTypes.NewGame);
            }
        }

        /// <summary>
        /// Called by the right button: keeps the gamma, then starts the new game when this is its
        /// step, or closes.
        /// </summary>
        public void OnPressRight()
        {
            PlaySelectSound();
            SettingsManager.SaveSettings();

            if (isInNewGameMenu && menuManager && menuManager.TryGetMenu(MenuTypes.Title, out TitleMenu titleMenu))
            {
                titleMenu.OnPressStartGame();
                return;
            }

            CloseWindow();
        }
    }
}
