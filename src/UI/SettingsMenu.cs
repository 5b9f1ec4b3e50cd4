/*
 * Drives the settings screen. It groups inspector-assigned MenuOption controls into five sub-pages
 * and binds each option to a getter, a setter and an optional apply action on the shared
 * SettingsManager. It then moves values between the options, the stored settings and the running
 * game. Options are bound only on the first OpenWindow; every open reloads stored settings into
 * the options and reopens the last sub-page. Three passes walk every registered option: settings
 * to options, options to settings, and settings to game. CloseWindow runs the last two only when
 * an option reports a change, while PressApply and ResetToDefaults run them unconditionally.
 */
using Elnevel.Input;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.UI
{
	public class SettingsMenu : MenuWindow
	{
        /// <summary>
        /// Serialized pairing of a sub-page window with its button, filled in the inspector;
        /// InitializeOptions and GetMenuWindow reach the page only through Window.
        /// </summary>
        [System.Serializable]
        public class SubMenu
        {
            [SerializeField] private MenuWindow window;
            [SerializeField] private MenuButton button;

            public MenuWindow Window { get { return window; } }
        }

        /// <summary>
        /// Gameplay page. InitializeOptions binds each option here to a settings getter and setter,
        /// and all but ActionLog and DeveloperConsole also receive an apply action.
        /// </summary>
        [System.Serializable]
        public class GameMenu : SubMenu
        {
            public UnityEngine.UI.Button selectButton;
            public GameObject menuObj;

            [Header("Settings")]
            [SerializeField] private MenuOption tutorials;
            [SerializeField] private MenuOption allowQuicksave;
            [SerializeField] private MenuOption crosshair;
            [SerializeField] private MenuOption actionLog;
            [SerializeField] private MenuOption highlights;
            [SerializeField] private MenuOption highlightBrightness;
            [SerializeField] private MenuOption highlightColor;
            [SerializeField] private MenuOption inventoryGridOpacity;
            [SerializeField] private MenuOption inventorySelectOpacity;
            [SerializeField] private MenuOption visionCones;
            [SerializeField] private MenuOption seasonalContent;
            [SerializeField] private MenuOption developerConsole;

            public MenuOption Tutorials { get { return tutorials; } }
            public MenuOption AllowQuicksave { get { return allowQuicksave; } }
            public MenuOption Crosshair { get { return crosshair; } }
            public MenuOption ActionLog { get { return actionLog; } }
            public MenuOption Highlights { get { return highlights; } }
            public MenuOption HighlightBrightness { get { return highlightBrightness; } }
            public MenuOption HighlightColor { get { return highlightColor; } }
            public MenuOption InventoryGridOpacity { get { return inventoryGridOpacity; } }
            public MenuOption InventorySelectOpacity { get { return inventorySelectOpacity; } }
            public MenuOption VisionCones { get { return visionCones; } }
            public MenuOption SeasonalContent { get { return seasonalContent; } }
            public MenuOption DeveloperConsole { get { return developerConsole; } }
        }

        /// <summary>
        /// Camera page; InitializeOptions gives all six options an apply action.
        /// </summary>
        [System.Serializable]
        public class CameraMenu : SubMenu
        {
            public UnityEngine.UI.Button selectButton;
            public GameObject menuObj;

            [Header("Settings")]
            [SerializeField] private MenuOption fieldOfView;
            [SerializeField] private MenuOption viewSensitivity;
            [SerializeField] private MenuOption viewInvertY;
            [SerializeField] private MenuOption viewSmoothing;
            [SerializeField] private MenuOption viewBobAmount;
            [SerializeField] private MenuOption viewSwayAmount;

            public MenuOption FieldOfView { get { return fieldOfView; } }
            public MenuOption ViewSensitivity { get { return viewSensitivity; } }
            public MenuOption ViewInvertY { get { return viewInvertY; } }
            public MenuOption ViewSmoothing { get { return viewSmoothing; } }
            public MenuOption ViewBobAmount { get { return viewBobAmount; } }
            public MenuOption ViewSwayAmount { get { return viewSwayAmount; } }
        }

        /// <summary>
        /// Video page. Besides its options it holds the BrightnessMenu window, which is registered
        /// and opened as a page of its own (MenuTypes.Brightness) rather than bound as an option.
        /// </summary>
        [System.Serializable]
        public class VideoMenu : SubMenu
        {
            public UnityEngine.UI.Button selectButton;
            public GameObject menuObj;

            [SerializeField] private BrightnessMenu brightnessMenu;

            [Header("Settings")]
            [SerializeField] private MenuOption display;
            [SerializeField] private MenuOption resolution;
            [SerializeField] private MenuOption fullscreen;
            [SerializeField] private MenuOption brightness;
            [SerializeField] private MenuOption contrast;
            [SerializeField] private MenuOption gamma;
            [SerializeField] private MenuOption vsync;
            [SerializeField] private MenuOption framerate;
            [SerializeField] private MenuOption antialiasing;
            [SerializeField] private MenuOption textureFiltering;
            [SerializeField] private MenuOption anisotropicFiltering;
            [SerializeField] private MenuOption lightmapResolution;
            [SerializeField] private MenuOption lightFlares;
            [SerializeField] private MenuOption dynamicShadowQuality;
            [SerializeField] private MenuOption shadowProjectorQuality;
            [SerializeField] private MenuOption shadowProjectorDistance;
            [SerializeField] private MenuOption weatherQuality;

            public BrightnessMenu BrightnessMenu { get { return brightnessMenu; } }

            public MenuOption Display { get { return display; } }
            public MenuOption Resolution { get { return resolution; } }
            public MenuOption Fullscreen { get { return fullscreen; } }
            public MenuOption Brightness { get { return brightness; } }
            public MenuOption Contrast { get { return contrast; } }
            public MenuOption Gamma { get { return gamma; } }
            public MenuOption VSync { get { return vsync; } }
            public MenuOption Framerate { get { return framerate; } }
            public MenuOption Antialiasing { get { return antialiasing; } }
            public MenuOption TextureFiltering { get { return textureFiltering; } }
            public MenuOption AnisotropicFiltering { get { return anisotropicFiltering; } }
            public MenuOption LightmapResolution { get { return lightmapResolution; } }
            public MenuOption LightFlares { get { return lightFlares; } }
            public MenuOption DynamicShadowQuality { get { return dynamicShadowQuality; } }
            public MenuOption ShadowProjectorQuality { get { return shadowProjectorQuality; } }
            public MenuOption ShadowProjectorDistance { get { return shadowProjectorDistance; } }
            public MenuOption WeatherQuality { get { return weatherQuality; } }
        }

        /// <summary>
        /// Audio page; InitializeOptions binds all seven options with apply actions.
        /// </summary>
        [System.Serializable]
        public class AudioMenu : SubMenu
        {
            public UnityEngine.UI.Button selectButton;
            public GameObject menuObj;

            [Header("Settings")]
            [SerializeField] private MenuOption speakerMode;
            [SerializeField] private MenuOption masterVolume;
            [SerializeField] private MenuOption sfxVolume;
            [SerializeField] private MenuOption vocalVolume;
            [SerializeField] private MenuOption ambienceVolume;
            [SerializeField] private MenuOption musicVolume;
            [SerializeField] private MenuOption subtitleMode;

            public MenuOption SpeakerMode { get { return speakerMode; } }
            public MenuOption MasterVolume { get { return masterVolume; } }
            public MenuOption SFXVolume { get { return sfxVolume; } }
            public MenuOption VocalVolume { get { return vocalVolume; } }
            public MenuOption AmbienceVolume { get { return ambienceVolume; } }
            public MenuOption MusicVolume { get { return musicVolume; } }
            public MenuOption SubtitleMode { get { return subtitleMode; } }
        }

        /// <summary>
        /// Controls page. Its InputMappingMenu window's WaitingForInput and HasChanged state
        /// decide, in this class, whether Escape closes the menu and whether closing saves.
        /// </summary>
        [System.Serializable]
        public class ControlsMenu : SubMenu
        {
            public UnityEngine.UI.Button selectButton;
            public GameObject menuObj;
            public Transform keybindParent;
            public KeybindButton keybindPrefab;

            [SerializeField] private InputMappingMenu inputMappingMenu;

            [Header("Settings")]
            [SerializeField] private MenuOption gamepad;
            [SerializeField] private MenuOption sneakToggle;
            [SerializeField] private MenuOption crouchToggle;
            [SerializeField] private MenuOption switchWeaponDraw;

            public InputMappingMenu InputMappingMenu { get { return inputMappingMenu; } }

            public MenuOption Gamepad { get { return gamepad; } }
            public MenuOption SneakToggle { get { return sneakToggle; } }
            public MenuOption CrouchToggle { get { return crouchToggle; } }
            public MenuOption SwitchWeaponDraw { get { return switchWeaponDraw; } }
        }

		public enum MenuTabs { Gameplay, Camera, Video, Audio, Controls };

        /// <summary>
        /// Values are distinct powers of two, but GetMenuWindow matches single values only. A
        /// combined value such as 3 (Gameplay | Camera) falls to the default branch and opens the
        /// gameplay page.
        /// </summary>
        public enum MenuTypes { Gameplay = 1, Camera = 2, Video = 4, Brightness = 8, Audio = 16, Controls = 32, InputMapping = 64 }

        #region Fields

        private const string resolutionFormat = "{0}x{1}";
        private const string percentageFormat = "{0}%";
        private const float keybindOffset = 105f;
        private const float keybindSpacing = 55f;
        private const float enabledAlpha = 0.95f;
        private const float disabledAlpha = 0.5f;

        /// <summary>
        /// Set when the input-mapping window reports changes; it forces a save on CloseWindow even
        /// when no MenuOption changed, and is cleared only after that save.
        /// </summary>
        private bool hasChanged;
        private bool waitingForInput;
        private bool assigningBind;
        private int resolutionIndex;
        private int displayIndex;

        [Header("Menus")]
        [SerializeField] private GameMenu gameplayMenu;
        [SerializeField] private CameraMenu cameraMenu;
        [SerializeField] private VideoMenu videoMenu;
        [SerializeField] private AudioMenu audioMenu;
        [SerializeField] private ControlsMenu controlsMenu;

        // Private
        private MenuTypes menuType;
        /// <summary>
        /// Last page opened through OpenMenuWindow. It survives close and reopen, so OpenWindow
        /// returns to it. OpenBrightnessMenu and ShowInputMappingMenu bypass that method, so they
        /// leave this field unchanged.
        /// </summary>
        private MenuWindow currentMenuWindow;
        /// <summary>
        /// Both lists stay null until InitializeOptions runs on the first OpenWindow, so every
        /// method that walks them needs that call first.
        /// </summary>
        private List<MenuWindow> menuWindowList;
        private List<MenuOption> menuOptionList;

        // Public
        public bool IsAssigningControl { get { return waitingForInput; } }
        public MenuOption ResolutionOption { get { return videoMenu.Resolution; } }
        public InputMappingMenu InputMappingMenu { get { return inputMappingMenu; } }

        #endregion

        #region Properties

        /// <summary>
        /// Set at the end of InitializeOptions so that OpenWindow binds options only once.
        /// </summary>
        private bool HasInitializedOptions { get; set; }
        /// <summary>
        /// Resolved through the page groups on every access, so these always follow what is
        /// currently assigned to videoMenu and controlsMenu.
        /// </summary>
        private BrightnessMenu brightnessMenu { get { return videoMenu.BrightnessMenu; } }
        private InputMappingMenu inputMappingMenu { get { return controlsMenu.InputMappingMenu; } }
        /// <summary>
        /// Read from GameManager on each access. However, the method-group delegates built from it
        /// in InitializeOptions capture the SettingsManager instance that was current at that time.
        /// </summary>
        private SettingsManager settings { get { return GameManager.SettingsManager; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Restores one settings section, then pushes values through every option, not only that
        /// section's. The order is: reset the stored section, retrieve all option values from
        /// settings, flag every option dirty, apply settings to the game, then write the options
        /// back and clear their HasChanged. It does not call SaveSettings. InitializeOptions must
        /// have run first, since menuOptionList is null before it.
        /// </summary>
        public void ResetToDefaults(string section)
        {
            settings.ResetSectionToDefaults(section);
            ApplySettingsToOptions();

            int count = menuOptionList.Count;
            if (count > 0)
            {
                // Every option gets IsSettingDirty before the game-apply pass, whichever section
                // it belongs to.
                for (int i = 0; i < count; i ++)
                {
                    menuOptionList[i].IsSettingDirty = true;
                }
            }

            ApplySettingsToGame();
            ApplyOptionsToSettings();
        }

        #endregion

        #region Private Methods

        // One-time setup of options, should only be called once for the game
        private void InitializeOptions()
        {
            // Registers the windows in this order; SetMenuWindow closes them in the same order,
            // and it includes the brightness and input-mapping windows as well as the pages.
            menuWindowList = new List<MenuWindow>();
            AddMenuWindow(gameplayMenu.Window);
            AddMenuWindow(cameraMenu.Window);
            AddMenuWindow(videoMenu.Window);
            AddMenuWindow(brightnessMenu);
            AddMenuWindow(controlsMenu.Window);
            AddMenuWindow(inputMappingMenu);
            AddMenuWindow(audioMenu.Window);

            // Options are registered gameplay, camera, controls, video, audio. All three passes
            // walk menuOptionList in this order, so within video the display option comes before
            // resolution and fullscreen.
            menuOptionList = new List<MenuOption>();

            // Gameplay
            AddOption(gameplayMenu.Tutorials,              settings.GetTutorials,               settings.SetTutorials, settings.ApplyTutorials);
            // The AddOption overload is chosen by the getter's return type (bool, float, float[],
            // int, Color or Resolution) and by whether an apply action is passed.
            AddOption(gameplayMenu.AllowQuicksave,         settings.GetAllowQuicksave,          settings.SetAllowQuicksave, settings.ApplyQuicksave);
            AddOption(gameplayMenu.Crosshair,              settings.GetShowCrosshair,           settings.SetShowCrosshair, settings.ApplyShowCrosshair);
            // Only the bool and int overloads accept no apply action, so ActionLog and
            // DeveloperConsole get no OnApply from this class.
            AddOption(gameplayMenu.ActionLog,              settings.GetActionLogValue,          settings.SetActionLogValue);
            AddOption(gameplayMenu.Highlights,             settings.GetShowHighlights,          settings.SetShowHighlights, settings.ApplyShowHighlights);
            AddOption(gameplayMenu.HighlightBrightness,    settings.GetHighlightBrightness,     settings.SetHighlightBrightness, settings.ApplyHighlightBrightness);
            AddOption(gameplayMenu.HighlightColor,         settings.GetHighlightColor,          settings.SetHighlightColor, settings.ApplyHighlightColor);
            // Both inventory opacity options are handed the same apply action,
            // ApplyInventoryOpacity. Brightness, Contrast and Gamma below likewise share
            // ApplyBrightnessContrastGamma.
            AddOption(gameplayMenu.InventoryGridOpacity,   settings.GetInventoryGridOpacity,    settings.SetInventoryGridOpacity, settings.ApplyInventoryOpacity);
            AddOption(gameplayMenu.InventorySelectOpacity, settings.GetInventorySelectOpacity,  settings.SetInventorySelectOpacity, settings.ApplyInventoryOpacity);
            AddOption(gameplayMenu.SeasonalContent,        settings.GetSeasonalContent,         settings.SetSeasonalContent, settings.ApplySeasonalContent);
            AddOption(gameplayMenu.VisionCones,            settings.GetVisionConeMode,          settings.SetVisionConeMode, settings.ApplyVisionConeMode);
            AddOption(gameplayMenu.DeveloperConsole,       settings.GetDeveloperConsoleMode,    settings.SetDeveloperConsoleMode);

            // Camera
            AddOption(cameraMenu.FieldOfView,              settings.GetViewFieldOfView,         settings.SetViewFieldOfView, settings.ApplyViewFieldOfView); 
            AddOption(cameraMenu.ViewSensitivity,          settings.GetViewSensitivity,         settings.SetViewSensitivity, settings.ApplyViewSensitivity);
            AddOption(cameraMenu.ViewInvertY,              settings.GetViewInvertY,             settings.SetViewInvertY, settings.ApplyViewInvertY);
            AddOption(cameraMenu.ViewSmoothing,            settings.GetViewSmoothing,           settings.SetViewSmoothing, settings.ApplyViewSmoothing);
            AddOption(cameraMenu.ViewBobAmount,            settings.GetViewBobAmount,           settings.SetViewBobAmount, settings.ApplyViewBobAmount);
            AddOption(cameraMenu.ViewSwayAmount,           settings.GetViewSwayAmount,          settings.SetViewSwayAmount, settings.ApplyViewSwayAmount);

            // Controls   
            AddOption(controlsMenu.Gamepad,                settings.GetGamepadMode,             settings.SetGamepadMode, settings.ApplyGamepadMode);
            // Sneak and crouch toggle modes are bound without an apply action, like ActionLog
            // above.
            AddOption(controlsMenu.SneakToggle,            settings.GetSneakToggleMode,         settings.SetSneakToggleMode);
            AddOption(controlsMenu.CrouchToggle,           settings.GetCrouchToggleMode,        settings.SetCrouchToggleMode);
            AddOption(controlsMenu.SwitchWeaponDraw,       settings.GetSwitchWeaponDrawMode,    settings.SetSwitchWeaponDrawMode, settings.ApplySwitchWeaponDrawMode);

            // Video 
            AddOption(videoMenu.Display,                   settings.GetScreenDisplay,           settings.SetScreenDisplay,          settings.ApplyScreenDisplay,            MenuOption.ParameterFlags.Display);
            AddOption(videoMenu.Resolution,                settings.GetScreenResolution,        settings.SetScreenResolution,       settings.ApplyScreenResolution); 
            AddOption(videoMenu.Fullscreen,                settings.GetFullscreenMode,          settings.SetFullscreenMode,         settings.ApplyFullscreenMode);
            AddOption(videoMenu.VSync,                     settings.GetVSyncMode,               settings.SetVSyncMode,              settings.ApplyVSyncMode);
            AddOption(videoMenu.Framerate,                 settings.GetFramerateLimit,          settings.SetFramerateLimit,         settings.ApplyFramerateLimit);
            AddOption(videoMenu.Brightness,                settings.GetBrightnessAmount,        settings.SetBrightnessAmount,       settings.ApplyBrightnessContrastGamma);
            AddOption(videoMenu.Contrast,                  settings.GetContrastAmount,          settings.SetContrastAmount,         settings.ApplyBrightnessContrastGamma);
            AddOption(videoMenu.Gamma,                     settings.GetGammaAmount,             settings.SetGammaAmount,            settings.ApplyBrightnessContrastGamma);
            AddOption(videoMenu.Antialiasing,              settings.GetAntialiasingSampleIndex, settings.SetAntialiasingSampleIndex, settings.ApplyAntialiasingSampleCount);
            AddOption(videoMenu.TextureFiltering,          settings.GetTextureFilterMode,       settings.SetTextureFilterMode,      settings.ApplyTextureFilterMode);
            AddOption(videoMenu.AnisotropicFiltering,      settings.GetAnisotropicFiltering,    settings.SetAnisotropicFiltering,   settings.ApplyAnisotropicFiltering);
            AddOption(videoMenu.LightmapResolution,        settings.GetLightmapResolution,      settings.SetLightmapResolution,     settings.ApplyLightmapResolution);
            AddOption(videoMenu.LightFlares,               settings.GetLightFlares,             settings.SetLightFlares,            settings.ApplyLightFlares);
            AddOption(videoMenu.DynamicShadowQuality,      settings.GetDynamicShadowQuality,    settings.SetDynamicShadowQuality,   settings.ApplyDynamicShadowQuality);
            AddOption(videoMenu.ShadowProjectorQuality,    settings.GetProjectedShadowQuality,  settings.SetProjectedShadowQuality, settings.ApplyProjectedShadowQuality);
            AddOption(videoMenu.ShadowProjectorDistance,   settings.GetProjectedShadowDistance, settings.SetProjectedShadowDistance, settings.ApplyProjectedShadowDistance);
            AddOption(videoMenu.WeatherQuality,            settings.GetWeatherQuality,          settings.SetWeatherQuality,         settings.ApplyWeatherQuality);

            // Audio
            AddOption(audioMenu.SpeakerMode,               settings.GetSpeakerMode,             settings.SetSpeakerMode,            settings.ApplySpeakerMode);
            AddOption(audioMenu.MasterVolume,              settings.GetMasterVolume,            settings.SetMasterVolume,           settings.ApplyMasterVolume);
            AddOption(audioMenu.SFXVolume,                 settings.GetSFXVolume,               settings.SetSFXVolume,              settings.ApplySFXVolume);
            AddOption(audioMenu.VocalVolume,               settings.GetVocalVolume,             settings.SetVocalVolume,            settings.ApplyVocalVolume);
            AddOption(audioMenu.AmbienceVolume,            settings.GetAmbienceVolume,          settings.SetAmbienceVolume,         settings.ApplyAmbienceVolume);
            AddOption(audioMenu.MusicVolume,               settings.GetMusicVolume,             settings.SetMusicVolume,            settings.ApplyMusicVolume);
            AddOption(audioMenu.SubtitleMode,              settings.GetSubtitleMode,            settings.SetSubtitleMode,           settings.ApplySubtitleMode);

            // Set only after every binding has run, so OpenWindow repeats InitializeOptions if an
            // earlier call did not reach this line.
            HasInitializedOptions = true;
        }

        /// <summary>
        /// When the window has a SelectButton, pressing it opens that window through
        /// OpenMenuWindow(MenuWindow) and plays the select sound. Windows without one are still
        /// listed and can be opened by type or directly.
        /// </summary>
        private void AddMenuWindow(MenuWindow window)
        {
            if (window.SelectButton)
            {
                window.SelectButton.OnPressWindow += OpenMenuWindow;
                window.SelectButton.OnClick += OnPressButtonClick;
            }

            menuWindowList.Add(window);
        }

        // Toggle
        private void AddOption(MenuOption menuOption, System.Func<bool> GetValue, System.Action<bool> SetValue, System.Action Apply)
        {
            // Toggle binding with an apply action. The delegates are set before the shared
            // AddOption call because that call runs Initialize on the option.
            menuOption.OnGetBool = GetValue;
            menuOption.OnSetBool = SetValue;
            menuOption.OnApply = Apply;
            menuOption.AddParameterFlags(MenuOption.ParameterFlags.Bool);

            AddOption(menuOption);
        }

        // Toggle
        private void AddOption(MenuOption menuOption, System.Func<bool> GetValue, System.Action<bool> SetValue)
        {
            // Toggle binding with no apply action; this overload leaves OnApply as it was.
            menuOption.OnGetBool = GetValue;
            menuOption.OnSetBool = SetValue;
            menuOption.AddParameterFlags(MenuOption.ParameterFlags.Bool);

            AddOption(menuOption);
        }

        // Slider
        private void AddOption(MenuOption menuOption, System.Func<float> GetValue, System.Action<float> SetValue, System.Action Apply)
        {
            // Slider binding: float getter and setter, marked with the Float flag.
            menuOption.OnGetFloat = GetValue;
            menuOption.OnSetFloat = SetValue;
            menuOption.OnApply = Apply;
            menuOption.AddParameterFlags(MenuOption.ParameterFlags.Float);

            AddOption(menuOption);
        }

        // Array
        private void AddOption(MenuOption menuOption, System.Func<float[]> GetValue, System.Action<float[]> SetValue, System.Action Apply)
        {
            // Float-array binding, marked with the FloatArray flag.
            menuOption.OnGetFloatArray = GetValue;
            menuOption.OnSetFloatArray = SetValue;
            menuOption.OnApply = Apply;
            menuOption.AddParameterFlags(MenuOption.ParameterFlags.FloatArray);

            AddOption(menuOption);
        }

        // Selection
        private void AddOption(MenuOption menuOption, System.Func<int> GetValue, System.Action<int> SetValue, System.Action Apply)
        {
            // Selection binding with an apply action, marked with the Int flag.
            menuOption.OnGetInt = GetValue;
            menuOption.OnSetInt = SetValue;
            menuOption.OnApply = Apply;
            menuOption.AddParameterFlags(MenuOption.ParameterFlags.Int);

            AddOption(menuOption);
        }

        // Selection
        private void AddOption(MenuOption menuOption, System.Func<int> GetValue, System.Action<int> SetValue)
        {
            // Selection binding without an apply action; OnApply is left as it was.
            menuOption.OnGetInt = GetValue;
            menuOption.OnSetInt = SetValue;
            menuOption.AddParameterFlags(MenuOption.ParameterFlags.Int);

            AddOption(menuOption);
        }

        /// <summary>
        /// Int binding whose flags come from the caller instead of the fixed Int flag;
        /// InitializeOptions uses it only for the display option, passing ParameterFlags.Display.
        /// Unlike the other binding overloads, it is public.
        /// </summary>
        public void AddOption(MenuOption menuOption, System.Func<int> GetValue, System.Action<int> SetValue, System.Action Apply, MenuOption.ParameterFlags parameterFlags)
        {
            menuOption.OnGetInt = GetValue;
            menuOption.OnSetInt = SetValue;
            menuOption.OnApply = Apply;
            menuOption.AddParameterFlags(parameterFlags);

            AddOption(menuOption);
        }

        // Color
        private void AddOption(MenuOption menuOption, System.Func<Color> GetValue, System.Action<Color> SetValue, System.Action Apply)
        {
            // Color binding, marked with the Color flag.
            menuOption.OnGetColor = GetValue;
            menuOption.OnSetColor = SetValue;
            menuOption.OnApply = Apply;
            menuOption.AddParameterFlags(MenuOption.ParameterFlags.Color);

            AddOption(menuOption);
        }

        // Resolution
        private void AddOption(MenuOption menuOption, System.Func<Resolution> GetValue, System.Action<Resolution> SetValue, System.Action Apply)
        {
            // Screen-resolution binding, marked with the Resolution flag.
            menuOption.OnGetResolution = GetValue;
            menuOption.OnSetResolution = SetValue;
            menuOption.OnApply = Apply;
            menuOption.AddParameterFlags(MenuOption.ParameterFlags.Resolution);

            AddOption(menuOption);
        }

        /// <summary>
        /// Common tail of every binding: it hooks the click sound, initializes the option after its
        /// delegates are set, and registers it. Registering one option twice would make every pass
        /// visit it twice.
        /// </summary>
        private void AddOption(MenuOption menuOption)
        {
            menuOption.OnPressClick = OnPressButtonClick;
            menuOption.Initialize();
            menuOptionList.Add(menuOption);
        }

        /// <summary>
        /// Returns true at the first option reporting HasChanged, and false for an empty list.
        /// ApplyOptionsToSettings clears these flags, so afterwards this returns false until an
        /// option changes again.
        /// </summary>
        private bool HasChangedOptions()
        {
            int count = menuOptionList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (menuOptionList[i].HasChanged) { return true; }
                }
            }

            return false;
        }

        /// <summary>
        /// Pulls each option's value from settings. It runs after LoadSettings on every open and
        /// after a section reset.
        /// </summary>
        private void ApplySettingsToOptions()
        {
            int count = menuOptionList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    menuOptionList[i].RetrieveValueFromSetting();
                }
            }
        }

        /// <summary>
        /// Writes each option's value to settings and clears its HasChanged, so a later CloseWindow
        /// with no new edits skips applying and saving.
        /// </summary>
        private void ApplyOptionsToSettings()
        {
            int count = menuOptionList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    menuOptionList[i].ApplyValueToSetting();
                    menuOptionList[i].HasChanged = false;
                }
            }
        }

        /// <summary>
        /// Applies each option's setting to the running game. CloseWindow and PressApply run it
        /// after ApplyOptionsToSettings; ResetToDefaults runs it before, right after the options
        /// were refreshed from the reset settings.
        /// </summary>
        private void ApplySettingsToGame()
        {
            int count = menuOptionList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    menuOptionList[i].ApplySettingToGame();
                }
            }
        }

        /// <summary>
        /// Shared click handler given to page buttons and to every option; it only plays the select
        /// sound.
        /// </summary>
        private void OnPressButtonClick()
        {
            PlaySelectSound();
        }

        #endregion
        #region Unity Callbacks

        private void Start()
        {
            menuType = MenuTypes.Gameplay;
        }

        /// <summary>
        /// Escape closes the whole settings menu, but only while it is open and the input-mapping
        /// window is not waiting for a key, so Escape pressed during key capture does not close the
        /// menu here.
        /// </summary>
        private void Update()
        {
            if (isOpen && !inputMappingMenu.WaitingForInput)
            {
                if (InputManager.WasPressed(InputActions.Escape))
                {
                    PlaySelectSound();
                    CloseWindow();
                }
            }
        }

        #endregion

        #region Inherit Methods

        /// <summary>
        /// Also gives the brightness window the same MenuManager; skipped when the video page has
        /// no brightness window assigned.
        /// </summary>
        public override void SetOwner(MenuManager menuManager)
        {
            base.SetOwner(menuManager);

            if (brightnessMenu)
            {
                brightnessMenu.SetOwner(menuManager);
            }
        }

        /// <summary>
        /// Ignored when already open. Otherwise it opens the base window and binds options on the
        /// first call only. It then reloads stored settings into the options, which needs the bound
        /// list. Finally it reopens the last page, or the gameplay page when none has been opened
        /// yet.
        /// </summary>
        public override void OpenWindow()
        {
            if (!isOpen)
            {
                base.OpenWindow();

                if (!HasInitializedOptions) 
                { 
                    InitializeOptions();
                }

                LoadSettings();

                if (currentMenuWindow)
                {
                    OpenMenuWindow(currentMenuWindow);
                }
                else
                {
                    OpenMenuWindow(MenuTypes.Gameplay);
                }
            }
        }

        /// <summary>
        /// Ignored when not open. Option edits are pushed to settings and the game only when some
        /// option reports a change. A still-open input-mapping window is closed and its changes
        /// folded into hasChanged. A save follows if either path saw a change: a lone key rebind
        /// still saves, while closing with nothing changed saves nothing.
        /// </summary>
        public override void CloseWindow()
        {
            if (isOpen)
            {
                bool applySettings = false;
                if (HasChangedOptions())
                {
                    ApplyOptionsToSettings();
                    ApplySettingsToGame();
                    applySettings = true;
                }

                if (inputMappingMenu.IsOpen)
                {
                    if (!hasChanged && inputMappingMenu.HasChanged) { hasChanged = true; }
                    inputMappingMenu.CloseWindow();
                }

                if (hasChanged || applySettings)
                {
                    settings.SaveSettings();
                    settings.ApplySettings();

                    hasChanged = false;
                }

                // The base window closes last, after any save has been made.
                base.CloseWindow();
            }
        }

        #endregion

        /// <summary>
        /// Loads stored settings before refreshing the mapping text and the option values, so both
        /// read the freshly loaded data.
        /// </summary>
        private void LoadSettings()
        {
            settings.LoadSettings();
            inputMappingMenu.RefreshText();
            ApplySettingsToOptions();
        }

        /// <summary>
        /// Closes every registered window, including brightness and input mapping, before opening
        /// the requested page; OpenMenuWindow alone closes only the current one. InitializeOptions
        /// must have run, since menuWindowList is null before it.
        /// </summary>
        public void SetMenuWindow(MenuTypes menuType)
        {
            foreach (MenuWindow menuWindow in menuWindowList)
            {
                menuWindow.CloseWindow();
            }

            OpenMenuWindow(menuType);
        }

        /// <summary>
        /// Opens the window GetMenuWindow maps to; does nothing when that page's window is
        /// unassigned.
        /// </summary>
        public void OpenMenuWindow(MenuTypes menuType)
        {
            MenuWindow menuWindow = GetMenuWindow(menuType);
            if (menuWindow) { OpenMenuWindow(menuWindow); }
        }

        /// <summary>
        /// Closes the previously current window, then opens and records the new one. Passing the
        /// current window again closes and reopens it.
        /// </summary>
        public void OpenMenuWindow(MenuWindow window)
        {
            if (currentMenuWindow) { currentMenuWindow.CloseWindow(); }
            window.OpenWindow();
            currentMenuWindow = window;
        }

        /// <summary>
        /// Maps each single MenuTypes value to its window. Any other value, including a combination
        /// of flags, falls back to the gameplay window.
        /// </summary>
        private MenuWindow GetMenuWindow(MenuTypes menuTypes)
        {
            MenuWindow targetWindow;
            switch (menuTypes)
            {
                case MenuTypes.Gameplay: targetWindow = gameplayMenu.Window; break;
                case MenuTypes.Camera: targetWindow = cameraMenu.Window; break;
                case MenuTypes.Video: targetWindow = videoMenu.Window; break;
                case MenuTypes.Brightness: targetWindow = videoMenu.BrightnessMenu; break;
                case MenuTypes.Audio: targetWindow = audioMenu.Window; break;
                case MenuTypes.Controls: targetWindow = controlsMenu.Window; break;
                case MenuTypes.InputMapping: targetWindow = controlsMenu.InputMappingMenu; break;
                default: targetWindow = gameplayMenu.Window; break;
            }

            return targetWindow;
        }

        /// <summary>
        /// Unconditional apply: writes every option to settings, applies them to the game, then
        /// saves and applies settings whether or not anything changed. It leaves hasChanged as is,
        /// so an earlier mapping change still triggers a save on CloseWindow.
        /// </summary>
        public void PressApply()
        {
            ApplyOptionsToSettings();
            ApplySettingsToGame();

            settings.SaveSettings();
            settings.ApplySettings();
            PlaySelectSound();
        }

        /// <summary>
        /// Opens the brightness window directly, not through OpenMenuWindow, so the current page is
        /// neither closed nor replaced in currentMenuWindow. isInNewGameMenu is cleared before
        /// OpenWindow, and SetButtons is called after it.
        /// </summary>
        public void OpenBrightnessMenu()
        {
            brightnessMenu.isInNewGameMenu = false;
            brightnessMenu.OpenWindow();
            brightnessMenu.SetButtons(false, true);
            PlaySelectSound();
        }

        /// <summary>
        /// Opens the mapping window directly, also without touching currentMenuWindow. Its changes
        /// are picked up later by CloseInputMappingMenu or CloseWindow.
        /// </summary>
        public void ShowInputMappingMenu()
        {
            inputMappingMenu.OpenWindow();
            PlaySelectSound();
        }

        /// <summary>
        /// Acts only while the mapping window is open. It copies that window's HasChanged into
        /// hasChanged before closing it, so the next CloseWindow saves the new bindings even when
        /// no MenuOption changed.
        /// </summary>
        public void CloseInputMappingMenu()
        {
            if (controlsMenu.InputMappingMenu.IsOpen)
            {
                if (inputMappingMenu.HasChanged) { hasChanged = true; }
                inputMappingMenu.CloseWindow();
                PlaySelectSound();
            }
        }
    }
}
