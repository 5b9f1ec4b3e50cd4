/*
 * Title screen window that opens its sibling menus and starts a new game. Starting runs a
 * coroutine that blocks these actions through inTransition and plays the camera dolly, flash and
 * fade to black. It then waits out the fade time, picks and prepares a save slot, and loads level
 * 0 as a new game with a fade transition.
 */
using System.Collections;
using Elnevel.Cameras;
using Elnevel.Levels;
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class TitleMenu : MenuWindow
    {
        [SerializeField] private bool useDemoLevel;
        [SerializeField] private SoundAsset newGameSound;
        [SerializeField] private TitleCamera menuCamera;
        [SerializeField] private Button settingsButton;
        [SerializeField] private float newGameFadeTime = 4f;
        [SerializeField] private float newGameFlashTime = 1f;
        [SerializeField] private Color newGameFlashColor = Color.white;
        private const float loadGameFadeTime = 1.5f;

        private LevelManager LevelManager => GameManager.LevelManager;
        private SaveLoadManager SaveLoadManager => GameManager.SaveLoadManager;
        private UIManager UIManager => GameManager.UIManager;
        private MenuCursor MenuCursor => UIManager.menuCursor;

        /// <summary>
        /// Registers itself with the menu manager; the base Awake is not called.
        /// </summary>
        protected override void Awake() {
            menuManager = UIManager.MenuManager;
            menuManager.titleMenu = this;
        }
        
        private void Start()
        {
            inTransition = false;
            UIManager.ShowVersionText();
        }

        /// <summary>
        /// Closes the load and settings menus before toggling the new game menu; ignored during a
        /// transition.
        /// </summary>
        public void OpenNewGameMenu()
        {
            if (inTransition) return;

            PlaySelectSound();
            menuManager.CloseMenu(MenuTypes.LoadGame);
            menuManager.CloseMenu(MenuTypes.Settings);
            menuManager.ToggleMenu(MenuTypes.NewGame);
        }

        public void OnPressStartGame() {
            if (inTransition) return;

            // Difficulty is applied only when the new game menu exists and is a NewGameMenu.
            var newGameMenu = menuManager.GetMenu(MenuTypes.NewGame) as NewGameMenu;
            if (newGameMenu)
                newGameMenu.ApplyDifficulty();
            
            StartCoroutine(StartGameTransition());
        }

        private IEnumerator StartGameTransition() {
            inTransition = true;
            MenuCursor.SetShow(false);
            menuManager.CloseMenus();
            UIManager.ClearText();
            if (newGameSound)
                soundSource.Play(newGameSound);
            menuCamera.Dolly.Play();
            UIManager.FlashFX.FlashFromColor(newGameFlashColor, newGameFlashTime);
            UIManager.FadeFX.FadeToBlack(newGameFadeTime);
            
            // Sums scaled frame time, so with the default of 4 seconds the loop yields until about
            // 4 seconds of deltaTime have passed, matching the fade started above.
            var delayTimer = 0f;
            while (delayTimer < newGameFadeTime) {
                delayTimer += Time.deltaTime;
                yield return null;
            }
            
            //fade in time takes an extra frame
            yield return new WaitForEndOfFrame();
            
            // Slot 0 is the value in place when no empty slot is reported.
            var slotIndex = 0;

            bool emptySlotFound = SaveLoadManager.TryGetFirstEmptySaveSlot(out slotIndex);
            SaveLoadManager.SetCurrentSaveSlot(slotIndex);
            // The chosen slot is cleared before use, so nothing from an earlier run in that slot
            // carries into the new game; a slot that holds a save is kept.
            if (emptySlotFound)
                SaveLoadManager.ClearSaveFolder(slotIndex);

            //remove excess information from disc when none of it is needed
            SaveLoadManager.DeletePersistentData();

            // These static values are set before LoadLevel(0) so that the load sees a new-game
            // start with a fade transition.
            GameStartBehaviour.NextStartMethod = GameStartupMethods.NewGame;
            GameStartBehaviour.NextTransition = LevelTransitionType.Fade;
            LevelManager.LoadLevel(0);

            //done with transition, ready to enter gameplay
            inTransition = false;
        }

        /// <summary>
        /// Closes the new game, brightness and settings menus before toggling the load menu.
        /// </summary>
        public void OpenLoadGameMenu() {
            PlaySelectSound();
            menuManager.CloseMenu(MenuTypes.NewGame);
            menuManager.CloseMenu(MenuTypes.Brightness);
            menuManager.CloseMenu(MenuTypes.Settings);
            menuManager.ToggleMenu(MenuTypes.LoadGame);
        }

        public void OpenSettingsMenu() {
            PlaySelectSound();
            menuManager.CloseMenu(MenuTypes.NewGame);
            menuManager.CloseMenu(MenuTypes.Brightness);
            menuManager.CloseMenu(MenuTypes.LoadGame);
            menuManager.ToggleMenu(MenuTypes.Settings);
        }

        public void OpenQuitConfirm() {
            PlaySelectSound();
            menuManager.OpenMenu(MenuTypes.QuitConfirm);
        }
    }
}
