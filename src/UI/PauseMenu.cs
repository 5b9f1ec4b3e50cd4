/*
 * Runs the in-game pause menu. Opening it pauses the game with the configured pause flags and
 * shows the shared menu frame and the version text. Closing it lifts the pause and shuts the load
 * and settings sub-windows. The button handlers keep at most one of the load and settings panels
 * open, and send quit and return-to-title requests to confirmation windows. Returning to the title
 * fades to black over one real-time second, closes the menu and loads the title level, while
 * inTransition blocks a second request.
 */
using System.Collections;
using UnityEngine;

namespace Elnevel.UI
{
    public class PauseMenu : MenuWindow
    {
        /// <summary>
        /// Which game systems are paused; the same set is passed both when pausing and when
        /// unpausing.
        /// </summary>
        [SerializeField][EnumMask] private GamePauseFlags pauseFlags = GamePauseFlags.All;
        /// <summary>
        /// Seconds of the fade to black; the return coroutine waits this long in unscaled time
        /// before loading.
        /// </summary>
        private const float titleMenuFadeTime = 1.0f;

        /// <summary>
        /// Reads the global pause state; the setter pauses without passing pauseFlags.
        /// </summary>
        private bool isPaused
        {
            get => GameManager.IsPaused;
            set => GameManager.SetPause(value);
        }

        private Players.PlayerEntity player => GameManager.Player;
        private GameStateManager gameStateManager;
        private UIManager uiManager;
        private Levels.LevelManager levelManager;
        private MenuCursor menuCursor;
        private LoadGameMenu loadGameMenu;
        private SaveGameMenu saveGameMenu;
        private SettingsMenu settingsMenu;
        private TitleConfirmWindow titleConfirmWindow;
        private QuitConfirmWindow quitConfirmWindow;
        private FadeImage fadeController;

        /// <summary>
        /// Caches the managers and sibling menus from GameManager; later methods rely on these
        /// references, which is why the open and close paths call TryInitialize first.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            gameStateManager = GameManager.StateManager;
            levelManager = GameManager.LevelManager;
            uiManager = GameManager.UIManager;
            menuCursor = uiManager.menuCursor;
            fadeController = uiManager.FadeFX;
            menuManager = uiManager.menuManager;
            loadGameMenu = menuManager.loadGameMenu;
            saveGameMenu = menuManager.saveGameMenu;
            settingsMenu = menuManager.settingsMenu;
            titleConfirmWindow = menuManager.titleConfirmWindow;
            quitConfirmWindow = menuManager.quitConfirmWindow;
            // Starts with no transition running, so the return-to-title button is usable.
            inTransition = false;
        }

        public override void OpenWindow()
        {
            // The isOpen guard means repeated presses neither pause twice nor re-run the open
            // steps.
            if (!isOpen)
            {
                TryInitialize();
                GameManager.SetPause(true, pauseFlags);
                base.OpenWindow();
                menuManager.TryOpenWindow();
                uiManager.ShowVersionText();
            }
        }
        public override void CloseWindow()
        {
            if (isOpen)
            {
                TryInitialize();
                GameManager.SetPause(false, pauseFlags);
                base.CloseWindow();
                menuManager.CloseWindow();
                loadGameMenu.CloseWindow();
                settingsMenu.CloseWindow();
                uiManager.HideVersionText();
            }
        }

        private void TogglePause()
        {
            SetPause(!isPaused);
        }
        /// <summary>
        /// Pauses or unpauses directly, then opens or closes the window, whose own isOpen guard
        /// skips the work when the window is already in that state.
        /// </summary>
        public void SetPause(bool value)
        {
            GameManager.SetPause(value, pauseFlags);
            if (value) OpenWindow();
            else CloseWindow();
        }

        public void PressPause()
        {
            if (isOpen) CloseWindow();
            else OpenWindow();
            PlaySelectSound();
        }
        public void PressResume()
        {
            if (isOpen)
            {
                SetPause(false);
                if (selectSound) menuManager.PlaySound(selectSound);
            }
        }

        public void PressLoad()
        {
            // The load and settings panels share space: opening one closes the other, and nothing
            // happens if the requested one is already open.
            if (!loadGameMenu.IsOpen)
            {
                settingsMenu.CloseWindow();
                loadGameMenu.OpenWindow();
                if (selectSound) menuManager.PlaySound(selectSound);
            }
        }

        public void PressSettings()
        {
            if (!settingsMenu.IsOpen)
            {
                loadGameMenu.CloseWindow();
                settingsMenu.OpenWindow();
                if (selectSound) menuManager.PlaySound(selectSound);
            }
        }

        public void PressReturnToTitleMenu()
        {
            // Ignored while the fade to the title runs, so the confirmation window cannot be
            // reopened mid-transition.
            if (inTransition) 
                return;
            if (selectSound) menuManager.PlaySound(selectSound);
            menuManager.OpenMenu(MenuTypes.TitleConfirm);
        }
        public void ReturnTitleMenu()
        {
            StartCoroutine(ReturnToTitleTransition());
        }
        public IEnumerator ReturnToTitleTransition()
        {
            inTransition = true;

            if (loadGameMenu.IsOpen) loadGameMenu.CloseWindow();
            if (settingsMenu.IsOpen) settingsMenu.CloseWindow();

            menuCursor.SetShow(false);
            fadeController.FadeToBlack(titleMenuFadeTime);

            float fadeTimer = 0.0f;
            // Counts unscaled time, so the wait lasts real seconds whatever Time.timeScale is; at
            // 60 fps the one-second wait takes about 60 frames.
            while (fadeTimer < titleMenuFadeTime)
            {
                fadeTimer += Time.unscaledDeltaTime;
                yield return null;
            }
            // Waits for the current frame to finish rendering, so the fully black frame is drawn
            // before the text is cleared and the menu closes.
            yield return new WaitForEndOfFrame();
            uiManager.ClearText();
            // CloseWindow lifts the pause and closes the sub-windows before the title level starts
            // loading.
            CloseWindow();
            // These static start settings are assigned before LoadTitleLevel is called.
            GameStartBehaviour.NextStartMethod = GameStartupMethods.TitleMenu;
            GameStartBehaviour.NextTransition = LevelTransitionType.Fade;
            levelManager.LoadTitleLevel();

            inTransition = false;
        }
        public void PressQuit()
        {
            if (selectSound) menuManager.PlaySound(selectSound);
            menuManager.OpenMenu(MenuTypes.QuitConfirm);
        }
    }
}
