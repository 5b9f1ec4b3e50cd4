/*
 * Manages the game's menu windows: it sends Escape presses to the pause menu during play, and it
 * opens, closes or looks up single menus by MenuTypes value. OnInitialize builds the menus array
 * from the serialized menu fields and sets this manager as the owner of each menu. That array must
 * exist before IsWindowsOpen, TryCloseWindow, CloseWindow, CloseMenus or SetMenuColorScheme run.
 * OnUpdate calls pauseMenu.PressPause only after the transition, game-state, open-window and
 * console checks pass, in that order. SoundSource, BackgroundVignette and PlaySound give access to
 * shared menu effects.
 */
using Elnevel.Input;
using Elnevel.Languages;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.RuntimeConsole;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.UI
{
    public class MenuManager : UIWindow
    {
        private UIManager UIManager => GameManager.UIManager;
        private MenuCursor MenuCursor => UIManager.menuCursor;

        /// <summary>
        /// Returns true as soon as any menu in the menus array is open. titleMenu is not in that
        /// array, so an open title menu alone gives false.
        /// </summary>
        public bool IsWindowsOpen
        {
            get
            {
                for (int i = 0, count = menus.Length; i < count; i++)
                {
                    if (menus[i].IsOpen)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // MENUS
        public TitleMenu titleMenu;
        public NewGameMenu newGameMenu;
        public BrightnessMenu brightnessMenu;
        public LoadGameMenu loadGameMenu;
        public SaveGameMenu saveGameMenu;
        public PauseMenu pauseMenu;
        public SettingsMenu settingsMenu;
        public TitleConfirmWindow titleConfirmWindow;
        public QuitConfirmWindow quitConfirmWindow;
        public SaveGameMenu SaveMenu => saveGameMenu;
        public PauseMenu PauseMenu => pauseMenu;

        [Header("FX")]
        [SerializeField] private FadeImage backgroundVignette;
        [SerializeField] private SoundSource soundSource;
        public SoundSource SoundSource => soundSource;
        public FadeImage BackgroundVignette => backgroundVignette;

        /// <summary>
        /// Holds every menu field except titleMenu. It is filled in OnInitialize and walked by the
        /// open, close and color loops; GetMenu does not use it.
        /// </summary>
        private MenuWindow[] menus;
        protected override void OnInitialize()
        {
            base.OnInitialize();

            // The order of entries only sets the order in which the loops below visit the menus.
            menus = new MenuWindow[]
            {
                newGameMenu,
                loadGameMenu,
                saveGameMenu,
                pauseMenu,
                settingsMenu,
                brightnessMenu,
                titleConfirmWindow,
                quitConfirmWindow
            };

            // Every serialized menu field must be assigned, because each entry is dereferenced
            // here without a check.
            for (int i = 0, count = menus.Length; i < count; i++)
            {
                menus[i].SetOwner(this);
            }

            // Unity's implicit bool check skips the vignette when it is unassigned, so ClearFade
            // only runs on an existing image at startup.
            if (backgroundVignette)
            {
                backgroundVignette.ClearFade();
            }
        }

        /// <summary>
        /// Handles Escape each frame. Each early return leaves Escape unhandled: while the pause
        /// menu is in transition, in the Title, Loading, Death or Wait states, or while any of the
        /// listed windows is open.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (pauseMenu.InTransition)
            {
                return;
            }

            GameStates currentState = GameStateManager.CurrentState;
            if (currentState is GameStates.Title 
                or GameStates.Loading 
                or GameStates.Death 
                or GameStates.Wait)
            {
                return;
            }

            // Pause is not toggled while any of these windows is open. newGameMenu and
            // brightnessMenu are not checked here.
            if (settingsMenu.IsOpen || 
                loadGameMenu.IsOpen ||
                titleConfirmWindow.IsOpen ||
                quitConfirmWindow.IsOpen ||
                saveGameMenu.IsOpen)
            {
                return;
            }

            if (InputManager.WasPressed(InputActions.Escape))
            {
                // An open runtime console takes precedence, so Escape leaves the pause menu alone.
                if (ConsoleController.Instance.IsOpen)
                {
                    return;
                }

                PlayerEntity player = GameManager.Player;
                // CanPause is only asked when the pause menu is closed and a player exists. A
                // press while already paused, or with no player, always reaches PressPause.
                if (!pauseMenu.IsOpen && player && !player.Control.CanPause())
                {
                    return;
                }
                
                pauseMenu.PressPause();
            }
        }

        /// <summary>
        /// Calls OpenWindow only when the manager itself is not already open.
        /// </summary>
        public void TryOpenWindow()
        {
            if (isOpen)
            {
                return;
            }

            OpenWindow();
        }

        /// <summary>
        /// Refuses to close while any menu is open and settled. A menu still in transition does not
        /// block: a fading pause menu lets the manager close, but a fully open one makes the method
        /// return early.
        /// </summary>
        public void TryCloseWindow()
        {
            if (!isOpen)
            {
                return;
            }

            int menuCount = menus.Length;
            if (menuCount > 0)
            {
                for (int i = 0; i < menuCount; i++)
                {
                    MenuWindow menu = menus[i];
                    if (menu.IsOpen && !menu.InTransition)
                    {
                        return;
                    }
                }
            }

            CloseWindow();
        }

        /// <summary>
        /// Unlike TryCloseWindow, this first closes every open menu, then hides the canvas and
        /// clears isOpen itself rather than calling the base implementation.
        /// </summary>
        public override void CloseWindow()
        {
            foreach (var menu in menus)
            {
                if (menu.IsOpen)
                {
                    menu.CloseWindow();
                }
            }

            canvas.enabled = false;
            isOpen = false;
        }

        /// <summary>
        /// GetMenu maps unlisted MenuTypes values to null, so OpenMenu, CloseMenu and ToggleMenu
        /// ignore them.
        /// </summary>
        public void OpenMenu(MenuTypes menuType)
        {
            MenuWindow menu = GetMenu(menuType);
            if (menu)
            {
                menu.OpenWindow();
            }
        }

        public void CloseMenu(MenuTypes menuType)
        {
            MenuWindow menu = GetMenu(menuType);
            if (menu)
            {
                menu.CloseWindow();
            }
        }

        public void ToggleMenu(MenuTypes menuType)
        {
            MenuWindow menu = GetMenu(menuType);
            if (menu)
            {
                menu.ToggleWindow();
            }
        }

        /// <summary>
        /// Closes only menus that are open and not in transition; animating menus are left
        /// untouched.
        /// </summary>
        public void TryCloseMenus()
        {
            foreach (var menu in menus)
            {
                if (menu.IsOpen && !menu.InTransition)
                {
                    menu.CloseWindow();
                }
            }
        }

        /// <summary>
        /// Calls CloseWindow on every menu in the array, including menus that are already closed.
        /// </summary>
        public void CloseMenus()
        {
            foreach (var menu in menus)
            {
                menu.CloseWindow();
            }
        }

        /// <summary>
        /// Unlike the menus array, this lookup includes titleMenu. Any value not listed gives null.
        /// </summary>
        public MenuWindow GetMenu(MenuTypes menuType)
        {
            return menuType switch
            {
                MenuTypes.Title => titleMenu,
                MenuTypes.NewGame => newGameMenu,
                MenuTypes.LoadGame => loadGameMenu,
                MenuTypes.SaveGame => saveGameMenu,
                MenuTypes.Pause => pauseMenu,
                MenuTypes.Settings => settingsMenu,
                MenuTypes.Brightness => brightnessMenu,
                MenuTypes.TitleConfirm => titleConfirmWindow,
                MenuTypes.QuitConfirm => quitConfirmWindow,
                _ => null
            };
        }

        /// <summary>
        /// Succeeds only when the menu exists and is a T. If the menu is not a T, the as-cast gives
        /// null, and the method returns false with menu set to null.
        /// </summary>
        public bool TryGetMenu<T> (MenuTypes menuType, out T menu) where T: MenuWindow
        {
            MenuWindow menuWindow = GetMenu(menuType);
            if (menuWindow)
            {
                menu = menuWindow as T;
                if (menu)
                {
                    return true;
                }
            }

            menu = null;
            return false;
        }

        /// <summary>
        /// titleMenu does not receive the color, because it is not in menus.
        /// </summary>
        public void SetMenuColorScheme(Color color)
        {
            foreach (var menu in menus)
            {
                menu.SetTextColorScheme(color);
            }
        }

        /// <summary>
        /// Nothing plays when soundSource is unassigned.
        /// </summary>
        public void PlaySound(SoundAsset soundAsset)
        {
            if (soundSource)
            {
                soundSource.Play(soundAsset);
            }
        }
    }
}
