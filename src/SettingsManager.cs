/*
 * Keeps the game's settings in two INI files, a defaults file rebuilt from a bundled resource and
 * a user file copied from it, and exposes every value as a typed property. Awake resolves both
 * file paths, loads the defaults, then reads the user file, prunes and extends it to match the
 * defaults' sections and keys, and parses each key into its property, clamping some ranges and
 * filling in screen values. Start pushes all values to the engine, renderer, audio, captions, AI
 * and player, then saves. Menus use per-setting Get, Set and Apply methods: Set only changes the
 * property, Apply pushes that one value, and SaveSettings writes all properties back to the user
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AlpacaIT.DynamicLighting;
using IniParser;
using IniParser.Model;
using IniParser.Model.Configuration;
using IniParser.Parser;
using Elnevel.AI;
using Elnevel.Input;
using Elnevel.Languages;
using Elnevel.Players;
using Elnevel.UI;
using Elnevel.World.Weather;
using Elnevel.Shaders;
using Elnevel.Rendering;
using Elnevel.Sound;
using System.IO;

namespace Elnevel {
  /// <summary>
  /// Single owner of both parsed INI objects; every read and write of a setting goes through the
  /// private helpers below, which read from userIniData and fall back to defaultIniData only when
  /// the user data object itself is missing.
  /// </summary>
  public class SettingsManager : MonoBehaviour {
    #region AppSettings
    public string DataPath { get { return Application.dataPath; } }
    public string MyGamePath { get; set; }
    public string MyGameSavePath { get; set; }
    public string MyGameScreenshotPath { get; set; }
    public string MyGameProgress { get; set; }

    public bool SkipIntro { get; set; }

    public int Difficulty { get; set; }

    public bool Tutorials { get; set; }

    public int VisionCones { get; set; }

    public bool PickupAnimations { get; set; }

    public int ActionLog { get; set; }

    public bool DevConsole { get; set; }
    public bool Cheats { get; set; }

    public bool MouseDebug { get; set; }

    public string StartLevel { get; set; }
    public bool AllowQuicksave { get; set; }
    public bool SeasonalContent { get; set; }
    #endregion

    #region VideoSettings 
    public int ResolutionWidth { get; set; }
    public int ResolutionHeight { get; set; }
    /// <summary>
    /// Stored in Fullscreen as its integer index, so 0 is exclusive fullscreen, 1 borderless and 2
    /// windowed; other stored values are not matched by the mapping switches and end up as
    /// exclusive fullscreen.
    /// </summary>
    public enum FullscreenOptions { ExclusiveFullscreen, BorderlessFullscreen, Windowed }
    /// <summary>
    /// Index into FullscreenOptions; converted to a Unity FullScreenMode by ApplySettings and
    /// GetFullscreenMode.
    /// </summary>
    public int Fullscreen { get; set; }
    public int Display { get; set; }
    public bool VSync { get; set; }
    public int Framerate { get; set; }
    public int QualityLevel { get; set; }
    public int TextureFiltering { get; set; }
    public bool AnisotropicFiltering { get; set; }

    public int AntiAliasing { get; set; }
    public float Brightness { get; set; }
    public float Contrast { get; set; }
    public float Gamma { get; set; }
    public bool LightFlares { get; set; }
    public bool Bloom { get; set; }

    /// <summary>
    /// DynamicShadowQuality is cast to this enum; values 0 to 3 pick a shadow mode and pixel light
    /// count, and anything else leaves the current QualitySettings untouched.
    /// </summary>
    public enum DynamicShadowOptions { Off, Low, Medium, High }
    public enum ShadowProjectorOptions { Near, Far }
    public int LightmapResolution { get; set; }
    public int DynamicShadowQuality { get; set; }
    public int ProjectedShadowQuality { get; set; }
    public int ProjectedShadowDistance { get; set; }
    public bool PixelFill { get; set; }

    public int WeatherQuality { get; set; }
    #endregion

    #region UISettings 
    public bool HUD { get; set; }
    public bool Crosshair { get; set; }
    public float CrosshairScale { get; set; }
    public bool Highlights { get; set; }
    public float HighlightBrightness { get; set; }
    public Color32 HighlightColor { get; set; }
    public float InventoryGridOpacity { get; set; }
    public float InventorySelectOpacity { get; set; }
    #endregion

    #region CameraSettings 
    public int FieldOfView { get; set; }
    /// <summary>
    /// Bounds used to clamp FieldOfView on load, so a stored 30 becomes 50 and a stored 200 becomes
    /// 150.
    /// </summary>
    private static int fovMin = 50;
    private static int fovMax = 150;
    public float LookSensitivity { get; set; }
    public bool LookSmoothing { get; set; }
    public bool RawLookInput { get; set; }
    public bool LookInvertY { get; set; }
    public float ViewBobAmount { get; set; }
    public float ViewSwayAmount { get; set; }
    #endregion

    #region AudioSettings 
    public int SpeakerMode { get; set; }
    public float MasterVolume { get; set; }
    public float SFXVolume { get; set; }
    public float VocalVolume { get; set; }
    public float AmbienceVolume { get; set; }
    public float MusicVolume { get; set; }
    /// <summary>
    /// Private, so outside code reaches it only through GetSubtitleMode and SetSubtitleMode; unlike
    /// SpeakerMode it is not clamped on load before being cast to CaptionMode.
    /// </summary>
    private int SubtitleMode { get; set; }
    #endregion

    #region ControlsSettings 
    public bool Gamepad { get; set; }
    public bool AlwaysRun { get; set; }
    public bool ToggleSneak { get; set; }
    public bool ToggleCrouch { get; set; }
    public bool SwitchWeaponDraw { get; set; }
    /// <summary>
    /// Built from the Keybinds section on load; SaveSettings writes keybinds from InputManager
    /// rather than from this array.
    /// </summary>
    public InputKeybindData[] Keybinds { get; set; }
    #endregion

    /// <summary>
    /// Appended to Application.dataPath, so after Path.GetFullPath both INI files sit in the folder
    /// that contains the data folder.
    /// </summary>
    private const string iniPath = "/../";

    private const string defaultsIniName = "defaults.ini";
    private const string userIniName = "user.ini";

    /// <summary>
    /// Section names must match the sections in the defaults file, because SyncIniData deletes any
    /// user section that the defaults lack.
    /// </summary>
    private const string gameSection = "Game";
    private const string videoSection = "Video";
    private const string uiSection = "UI";
    private const string cameraSection = "Camera";
    private const string audioSection = "Audio";
    private const string controlsSection = "Controls";
    private const string keybindsSection = "Keybinds";

    /// <summary>
    /// Used when the HighlightColor key is absent; a present but unparsable value also leaves this
    /// default in place.
    /// </summary>
    private static Color32 defaultHighlightColor = new Color32(167, 248, 179, 255);

    /// <summary>
    /// Copies every key of the named section from the defaults into the user data, matching the
    /// section name without regard to case, then reloads the properties. It neither writes the file
    /// nor applies the values, so callers still need SaveSettings and ApplySettings or the
    /// per-setting Apply methods.
    /// </summary>
    public void ResetSectionToDefaults(string section) {
      if (userIniData == null || defaultIniData == null) return;
      // Keys that exist only in the user section are left as they are; only keys present in the
      // defaults are overwritten.
      foreach (SectionData s in defaultIniData.Sections)
        if (s.SectionName.Equals(section, StringComparison.OrdinalIgnoreCase))
          foreach (KeyData k in defaultIniData[s.SectionName])
            SetData(section, k.KeyName, k.Value);
      // Reparses everything, not just the reset section, so any property changed by Set but not
      // yet saved is replaced by the stored value.
      UpdateSettingsFromUserData();
    }

    /// <summary>
    /// These accessors look the managers up through GameManager on every use instead of caching
    /// them, so they follow whatever GameManager holds at the time of the call.
    /// </summary>
    private Rendering.RenderManager RenderManager { get { return GameManager.RenderManager; } }
    private PostProcessManager PostProcessManager { get { return GameManager.PostProcessManager; } }
    private WeatherManager WeatherManager { get { return GameManager.WeatherManager; } }
    private SoundManager SoundManager { get { return GameManager.SoundManager; } }
    private CaptionManager CaptionManager { get { return GameManager.CaptionManager; } }
    private UIManager UIManager { get { return GameManager.UIManager; } }

    /// <summary>
    /// Shared by every read and write; its Parser is also used directly to parse the bundled
    /// defaults text without a file.
    /// </summary>
    FileIniDataParser iniParser = new FileIniDataParser();
    private string defaultsIniPath, userIniPath;
    /// <summary>
    /// userIniData is the live copy that all Set helpers modify; defaultIniData is only read,
    /// except through SetData before the user data exists.
    /// </summary>
    private IniData defaultIniData, userIniData;

    GameSetup gameSetup;
    AIManager aiManager;
    PostProcessController postProcess;
    BrightnessContrastGamma bcg;
    BloomRenderer bloomRenderer;
    MenuManager menuManager;

    /// <summary>
    /// The order matters: gameSetup must be set before GetDefaultsData checks it, and
    /// defaultIniData must exist before LoadSettings, because GetUserData copies the defaults file
    /// and SyncIniData needs both data sets.
    /// </summary>
    private void Awake() {
      gameSetup = GameManager.GameSetup;
      aiManager = GameManager.AIManager;
      menuManager = GameManager.UIManager.menuManager;
      
      // Path.Combine joins dataPath plus "/../" with the file name, and GetFullPath collapses the
      // ".." so the stored path names the parent of the data folder.
      defaultsIniPath = Path.GetFullPath(Path.Combine(DataPath + iniPath, defaultsIniName));
      userIniPath = Path.GetFullPath(Path.Combine(DataPath + iniPath, userIniName));

      // Rewrites the defaults file on disk unless this is an expo build that already has one, so
      // the later File.Copy and ResetUserFile read the bundled values.
      defaultIniData = GetDefaultsData();
      LoadSettings();
    }

    /// <summary>
    /// Start runs after the Awake of the objects loaded with the scene, so the managers reached
    /// through GameManager are already set up when the settings are pushed to them.
    /// </summary>
    private void Start() {
      ApplySettings();
      // Saving right after applying writes back values corrected during load or apply, such as
      // clamped ranges, filled-in resolution and Display reset to 0.
      SaveSettings();
    }

    bool switchingDisplays;
    /// <summary>
    /// Invoked only at the end of ApplySettings; the per-setting Apply methods do not raise it.
    /// </summary>
    public UnityEngine.Events.UnityEvent SettingsChanged;
    /// <summary>
    /// Pushes every loaded value to the screen, quality settings, shaders, audio, captions, seasonal
    /// content, AI and the player. Player-specific values are skipped while there is no player and
    /// are applied by the per-setting methods or a later call.
    /// </summary>
    public void ApplySettings() {
      // May be null before a player exists; the player block below is skipped in that case.
      var player = GameManager.Player;

      // Same mapping as GetFullscreenMode(FullscreenOptions): for example Fullscreen = 1 gives
      // FullScreenWindow, and an index outside the enum keeps ExclusiveFullScreen.
      FullscreenOptions option = (FullscreenOptions)Fullscreen;
      FullScreenMode mode = FullScreenMode.ExclusiveFullScreen;
      switch (option) {
        case FullscreenOptions.ExclusiveFullscreen:
          mode = FullScreenMode.ExclusiveFullScreen;
          break;
        case FullscreenOptions.BorderlessFullscreen:
          mode = FullScreenMode.FullScreenWindow;
          break;
        case FullscreenOptions.Windowed:
          mode = FullScreenMode.Windowed;
          break;
      }

      UnityEngine.Resolution resolution = Screen.currentResolution;
      FullScreenMode currentFullscreenMode = Screen.fullScreenMode;

      // Capped at 8 before being compared with the number of connected displays.
      int monitor = Mathf.Min(Display, 8);
      List<DisplayInfo> displays = new List<DisplayInfo>();
      Screen.GetDisplayLayout(displays);
      // A display is switched only when the stored index exists and differs from the one the main
      // window is on, so an unchanged setting starts no coroutine.
      if (monitor < displays.Count) {
        DisplayInfo di = displays[monitor];
        if (!di.Equals(Screen.mainWindowDisplayInfo)) {
          StartCoroutine(RenderManager.SetDisplay(di));
        }
      } else {
        // An index past the last display, such as 3 with two monitors, is reset to the first
        // display and written back into Display so the next save stores 0.
        Display = 0;
        StartCoroutine(RenderManager.SetDisplay(displays[0]));
      }

      // SetResolution is called only when width, height or window mode differs from the current
      // screen, so reapplying the same values causes no mode switch.
      if (resolution.width != ResolutionWidth || resolution.height != ResolutionHeight || currentFullscreenMode != mode)
        Screen.SetResolution(ResolutionWidth, ResolutionHeight, mode);

      // VSync on means one vertical blank per frame; off gives 0, which lets targetFrameRate take
      // effect.
      QualitySettings.vSyncCount = VSync ? 1 : 0;
      Application.targetFrameRate = Framerate;

      PostProcessManager.SetBrightnessContrastGamma(Brightness, Contrast, Gamma);
      PostProcessManager.SetBloom(Bloom);
      PostProcessManager.SetPixelFill(PixelFill);
      RenderManager.SetLightFlareRendering(LightFlares);

      // The same index drives both the render manager's lightmap resolution and the dynamic
      // lighting runtime quality below.
      RenderManager.SetLightmapResolution(LightmapResolution);
      WeatherManager.SetWeatherQuality(WeatherQuality);
      // Index 0 to 3 maps to Normal, Higher, Ultra and Ultimate; any other value leaves the
      // current runtime quality unchanged.
      switch (LightmapResolution) {
        case 0: DynamicLightManager.Instance.runtimeQuality = DynamicLightingRuntimeQuality.Normal; break;
        case 1: DynamicLightManager.Instance.runtimeQuality = DynamicLightingRuntimeQuality.Higher; break;
        case 2: DynamicLightManager.Instance.runtimeQuality = DynamicLightingRuntimeQuality.Ultra; break;
        case 3: DynamicLightManager.Instance.runtimeQuality = DynamicLightingRuntimeQuality.Ultimate; break;
      }

      // Starts from the current settings so an out-of-range DynamicShadowQuality keeps them: Off
      // gives no shadows and 2 pixel lights, Low hard shadows and 4, Medium all shadows and 6,
      // High all shadows and 8.
      ShadowQuality sq = QualitySettings.shadows;
      var spl = QualitySettings.pixelLightCount;
      switch ((DynamicShadowOptions)DynamicShadowQuality) {
        case DynamicShadowOptions.Off:
          sq = ShadowQuality.Disable;
          spl = 2; break;
        case DynamicShadowOptions.Low:
          sq = ShadowQuality.HardOnly;
          spl = 4; break;
        case DynamicShadowOptions.Medium:
          sq = ShadowQuality.All;
          spl = 6; break;
        case DynamicShadowOptions.High:
          sq = ShadowQuality.All;
          spl = 8; break;
      }
      QualitySettings.shadows = sq;
      QualitySettings.pixelLightCount = spl;

      // AntiAliasing holds the MSAA sample count (0, 2, 4 or 8 when set through
      // SetAntialiasingSampleIndex), not the menu index.
      QualitySettings.antiAliasing = AntiAliasing;
      // When the option is off, Enable still lets textures that request anisotropic filtering use
      // it; ForceEnable applies it to all textures.
      QualitySettings.anisotropicFiltering = AnisotropicFiltering ? UnityEngine.AnisotropicFiltering.ForceEnable : UnityEngine.AnisotropicFiltering.Enable;

      // Global shader values read by the game's shaders; booleans are passed as 1 or 0 floats, and
      // _AntiAliasing is 1 for any sample count above zero.
      Shader.SetGlobalFloat("_Highlights", Highlights ? 1 : 0);
      Shader.SetGlobalFloat("_AntiAliasing", AntiAliasing > 0 ? 1 : 0);
      Shader.SetGlobalFloat("_TextureFiltering", TextureFiltering);

      // Turning tutorials off closes a tutorial prompt that is already open, if the prompt window
      // exists.
      if (!Tutorials && UIManager.TextPromptWindow && UIManager.TextPromptWindow.IsOpen)
        UIManager.TextPromptWindow.CloseWindow();

      ApplySpeakerMode();
      ApplyMasterVolume();
      ApplySFXVolume();
      ApplyVocalVolume();
      ApplyAmbienceVolume();
      ApplyMusicVolume();
      ApplySubtitleMode();
      ApplySeasonalContent();

      // Player-bound settings are pushed only when a player exists; the per-setting Apply methods
      // use the same null check.
      if (player) {
        player.Camera.LookSmoothing = LookSmoothing;
        player.Camera.InvertY = LookInvertY;
        player.Camera.LookSensitivity = LookSensitivity;
        player.Camera.SetBaseFOV(FieldOfView);
        player.Camera.ViewBobAmount = ViewBobAmount;
        player.Camera.ViewSwayAmount = ViewSwayAmount;

        player.Interact.SetHighlight(Highlights, HighlightColor, HighlightBrightness);

        player.Equipment.SwitchWeaponDraw = SwitchWeaponDraw;

        // The inventory grid only picks up new opacity values while the luggage is open; otherwise
        // they are read later from this manager.
        if (player.Equipment.IsLuggageOpen) player.Equipment.Inventory.Controller.UpdateGridOpacity();
      }

      // The AI manager reads the vision cone setting itself; nothing is passed here.
      aiManager.ApplyVisionConeSettings();

      InputManager.SetGamepadMode(Gamepad);

      // Raised last, after every system has received its values, so listeners see the applied
      // state.
      SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Last-resort screen values used only when the file asked for automatic values and the display
    /// reported nothing usable.
    /// </summary>
    static Resolution fallbackResolution = new Resolution() { width = 1920, height = 1080, refreshRate = 60 };

    private void CallUpdateAvailableResolutions() {
      _ = menuManager.GetMenu(MenuTypes.Settings) is SettingsMenu settingsMenu && settingsMenu;
    }

    /// <summary>
    /// Reads and syncs the user file with the defaults, writing it back, then parses it into the
    /// properties; it does not apply anything to the game.
    /// </summary>
    public void LoadSettings() {
      ReadSettingsFile();
      UpdateSettingsFromUserData();
    }

    /// <summary>
    /// Turns the stored strings into typed properties; absent or unparsable keys become 0, false or
    /// an empty string unless a fallback or clamp is given, and SaveSettings writes the same keys
    /// back.
    /// </summary>
    public void UpdateSettingsFromUserData() {
      MyGamePath = GetString(gameSection, "MyGamePath");
      MyGameSavePath = GetString(gameSection, "MyGameSavePath");
      MyGameScreenshotPath = GetString(gameSection, "MyGameScreenshotPath");
      MyGameProgress = GetString(gameSection, "MyGameProgress");

      Difficulty = GetInt(gameSection, "Difficulty");

      SkipIntro = GetBool(gameSection, "SkipIntro");
      Tutorials = GetBool(gameSection, "Tutorials");
      // An absent key gives 1, but a present non-numeric value gives 0, because the fallback is
      // used only when the key is missing.
      VisionCones = GetInt(gameSection, "VisionCones", 1);
      PickupAnimations = GetBool(gameSection, "PickupAnimations");
      ActionLog = GetInt(gameSection, "ActionLog");
      DevConsole = GetBool(gameSection, "DevConsole");
      Cheats = GetBool(gameSection, "Cheats");
      MouseDebug = GetBool(gameSection, "MouseDebug");

      StartLevel = GetString(gameSection, "StartLevel");
      AllowQuicksave = GetBool(gameSection, "AllowQuicksave");
      SeasonalContent = GetBool(gameSection, "SeasonalContent");

      ResolutionWidth = GetInt(videoSection, "ResolutionWidth");
      ResolutionHeight = GetInt(videoSection, "ResolutionHeight");
      Fullscreen = GetInt(videoSection, "Fullscreen");
      Display = GetInt(videoSection, "Display");
      VSync = GetBool(videoSection, "VSync");
      Framerate = GetInt(videoSection, "Framerate");
      // The four-argument GetInt clamps after parsing, so a missing or bad value becomes 0 and
      // then the lower bound, for example WeatherQuality "7" becomes 2.
      QualityLevel = GetInt(videoSection, "QualityLevel", 0, 5);
      TextureFiltering = GetInt(videoSection, "TextureFiltering");
      AnisotropicFiltering = GetBool(videoSection, "AnisotropicFiltering");
      AntiAliasing = GetInt(videoSection, "AntiAliasing");
      Brightness = GetFloat(videoSection, "Brightness");
      Contrast = GetFloat(videoSection, "Contrast");
      Gamma = GetFloat(videoSection, "Gamma");
      LightFlares = GetBool(videoSection, "LightFlares");
      Bloom = GetBool(videoSection, "Bloom");

      LightmapResolution = GetInt(videoSection, "LightmapResolution");
      DynamicShadowQuality = GetInt(videoSection, "DynamicShadowQuality");
      ProjectedShadowQuality = GetInt(videoSection, "ProjectedShadowQuality", 0, 3);
      ProjectedShadowDistance = GetInt(videoSection, "ProjectedShadowDistance", 0, 1);
      PixelFill = GetBool(videoSection, "PixelFill");
      WeatherQuality = GetInt(videoSection, "WeatherQuality", 0, 2);

      //Set resolution to maximum values if no valid video settings are found.
      if (ResolutionWidth == -1 || ResolutionHeight == -1 || Framerate == -1) {
        // Sorted ascending by width, then height, then refresh rate, so the last entry is the
        // widest mode and, among equals, the tallest and fastest.
        List<Resolution> resolutions = new List<Resolution>(
          Screen.resolutions.OrderBy(resolution => resolution.width).ThenBy(resolution => resolution.height).ThenBy(resolution => resolution.refreshRate)
          );
        // For example, with modes 1920x1080@60 and 2560x1440@144 this picks 2560x1440@144.
        Resolution largestResolution = resolutions[resolutions.Count - 1];

        if (ResolutionWidth == -1 || ResolutionHeight == -1) {
          ResolutionWidth = largestResolution.width;
          ResolutionHeight = largestResolution.height;
        }

        // Framerate is replaced independently, so a file with a real resolution and Framerate -1
        // keeps its resolution but takes the largest mode's refresh rate.
        if (Framerate == -1)
          Framerate = largestResolution.refreshRate;

        // This check runs only inside the -1 branch; a stored 0 or other positive garbage without
        // any -1 is not corrected here.
        if (ResolutionWidth < 1 || ResolutionHeight < 1 || Framerate < 1) { //Last case resort
          ResolutionWidth = fallbackResolution.width;
          ResolutionHeight = fallbackResolution.height;
          Framerate = fallbackResolution.refreshRate;
        }
      }

      HUD = GetBool(uiSection, "HUD");
      Crosshair = GetBool(uiSection, "Crosshair");
      CrosshairScale = GetFloat(uiSection, "CrosshairScale");
      Highlights = GetBool(uiSection, "Highlights");
      HighlightBrightness = GetFloat(uiSection, "HighlightBrightness");
      // Accepts a hex string with or without '#' or four comma-style numbers; see GetColor32.
      HighlightColor = GetColor32(uiSection, "HighlightColor", defaultHighlightColor);
      InventoryGridOpacity = GetFloat(uiSection, "InventoryGridOpacity", 0f, 1f);
      InventorySelectOpacity = GetFloat(uiSection, "InventorySelectOpacity", 0f, 1f);

      // Clamped to fovMin..fovMax, so a missing key yields 50 rather than 0.
      FieldOfView = GetInt(cameraSection, "FieldOfView", fovMin, fovMax);
      // Only a lower bound: values below 0.01, including a missing key, become 0.01 so looking
      // never stops entirely.
      LookSensitivity = GetFloat(cameraSection, "LookSensitivity", 0.01f);
      LookSmoothing = GetBool(cameraSection, "LookSmoothing");
      // Defaults to true only when the key is missing; a present "0" still turns it off.
      RawLookInput = GetBool(cameraSection, "RawLookInput", true);
      LookInvertY = GetBool(cameraSection, "LookInvertY");
      ViewBobAmount = GetFloat(cameraSection, "ViewBobAmount");
      ViewSwayAmount = GetFloat(cameraSection, "ViewSwayAmount");

      // Clamped to 0..5 before ApplySpeakerMode casts it to SoundSpeakerMode.
      SpeakerMode = GetInt(audioSection, "SpeakerMode", 0, 5);
      MasterVolume = GetFloat(audioSection, "MasterVolume", 0, 1);
      SFXVolume = GetFloat(audioSection, "SFXVolume", 0, 1);
      VocalVolume = GetFloat(audioSection, "VocalVolume", 0, 1);
      AmbienceVolume = GetFloat(audioSection, "AmbienceVolume", 0, 1);
      MusicVolume = GetFloat(audioSection, "MusicVolume", 0, 1);
      // Read without clamping, so any stored integer reaches the CaptionMode cast in
      // ApplySubtitleMode.
      SubtitleMode = GetInt(audioSection, "SubtitleMode");

      Gamepad = GetBool(controlsSection, "Gamepad");
      AlwaysRun = GetBool(controlsSection, "AlwaysRun");
      ToggleSneak = GetBool(controlsSection, "ToggleSneak");
      ToggleCrouch = GetBool(controlsSection, "ToggleCrouch");
      SwitchWeaponDraw = GetBool(controlsSection, "SwitchWeaponDraw");

      // Must come after the user data is loaded; the names stored under Keybinds are resolved
      // through InputStrings.
      Keybinds = GetKeybinds();
    }

    /// <summary>
    /// Writes every property into userIniData through the typed setters and then saves the file;
    /// nothing is applied to the game here.
    /// </summary>
    public void SaveSettings() {
      SetString(gameSection, "MyGamePath", MyGamePath);
      SetString(gameSection, "MyGameSavePath", MyGameSavePath);
      SetString(gameSection, "MyGameScreenshotPath", MyGameScreenshotPath);
      SetString(gameSection, "MyGameProgress", MyGameProgress);
      SetInt(gameSection, "Difficulty", Difficulty);
      SetBool(gameSection, "SkipIntro", SkipIntro);
      SetBool(gameSection, "Tutorials", Tutorials);
      SetInt(gameSection, "VisionCones", VisionCones);
      SetBool(gameSection, "PickupAnimations", PickupAnimations);
      SetInt(gameSection, "ActionLog", ActionLog);
      SetBool(gameSection, "DevConsole", DevConsole);
      SetBool(gameSection, "Cheats", Cheats);
      SetBool(gameSection, "MouseDebug", MouseDebug);

      SetString(gameSection, "StartLevel", StartLevel);
      SetBool(gameSection, "AllowQuicksave", AllowQuicksave);
      SetBool(gameSection, "SeasonalContent", SeasonalContent);

      SetInt(videoSection, "ResolutionWidth", ResolutionWidth);
      SetInt(videoSection, "ResolutionHeight", ResolutionHeight);
      SetInt(videoSection, "Fullscreen", Fullscreen);
      SetInt(videoSection, "Display", Display);
      SetBool(videoSection, "VSync", VSync);
      SetInt(videoSection, "Framerate", Framerate);
      SetInt(videoSection, "QualityLevel", QualityLevel);
      SetInt(videoSection, "TextureFiltering", TextureFiltering);
      SetBool(videoSection, "AnisotropicFiltering", AnisotropicFiltering);
      SetInt(videoSection, "AntiAliasing", AntiAliasing);
      SetFloat(videoSection, "Brightness", Brightness);
      SetFloat(videoSection, "Contrast", Contrast);
      SetFloat(videoSection, "Gamma", Gamma);
      SetBool(videoSection, "LightFlares", LightFlares);
      SetBool(videoSection, "Bloom", Bloom);

      SetInt(videoSection, "LightmapResolution", LightmapResolution);
      SetInt(videoSection, "DynamicShadowQuality", DynamicShadowQuality);
      SetInt(videoSection, "ProjectedShadowQuality", ProjectedShadowQuality);
      SetInt(videoSection, "ProjectedShadowDistance", ProjectedShadowDistance);
      SetBool(videoSection, "PixelFill", PixelFill);
      SetInt(videoSection, "WeatherQuality", WeatherQuality);

      SetBool(uiSection, "HUD", HUD);
      SetBool(uiSection, "Crosshair", Crosshair);
      SetFloat(uiSection, "CrosshairScale", CrosshairScale);
      SetBool(uiSection, "Highlights", Highlights);
      SetFloat(uiSection, "HighlightBrightness", HighlightBrightness);
      SetColor32(uiSection, "HighlightColor", HighlightColor);

      SetFloat(uiSection, "InventoryGridOpacity", InventoryGridOpacity);
      SetFloat(uiSection, "InventorySelectOpacity", InventorySelectOpacity);

      SetInt(cameraSection, "FieldOfView", FieldOfView);
      SetFloat(cameraSection, "LookSensitivity", LookSensitivity);
      SetBool(cameraSection, "LookSmoothing", LookSmoothing);
      SetBool(cameraSection, "RawLookInput", RawLookInput);
      SetBool(cameraSection, "LookInvertY", LookInvertY);
      SetFloat(cameraSection, "ViewBobAmount", ViewBobAmount);
      SetFloat(cameraSection, "ViewSwayAmount", ViewSwayAmount);

      SetInt(audioSection, "SpeakerMode", SpeakerMode);
      SetFloat(audioSection, "MasterVolume", MasterVolume);
      SetFloat(audioSection, "SFXVolume", SFXVolume);
      SetFloat(audioSection, "VocalVolume", VocalVolume);
      SetFloat(audioSection, "AmbienceVolume", AmbienceVolume);
      SetFloat(audioSection, "MusicVolume", MusicVolume);
      SetInt(audioSection, "SubtitleMode", SubtitleMode);

      SetBool(controlsSection, "Gamepad", Gamepad);
      SetBool(controlsSection, "AlwaysRun", AlwaysRun);
      SetBool(controlsSection, "ToggleSneak", ToggleSneak);
      SetBool(controlsSection, "ToggleCrouch", ToggleCrouch);
      SetBool(controlsSection, "SwitchWeaponDraw", SwitchWeaponDraw);

      // Keybinds are taken from InputManager's current bindings, not from the Keybinds property.
      SetKeybinds();

      // Writes only if the user file already exists on disk; otherwise the changes stay in memory.
      WriteUserFile();
    }

    #region File Handling
    /// <summary>
    /// Reads the user file, creating it from the defaults if needed, then brings its sections and
    /// keys in line with the defaults and writes the result.
    /// </summary>
    private void ReadSettingsFile() {
      userIniData = GetUserData();
      // Returns without changes when either data set failed to load.
      SyncIniData();
    }

    /// <summary>
    /// Failures while writing are swallowed and logged, so a read-only or locked file does not stop
    /// the caller.
    /// </summary>
    private void WriteUserFile() {
      if (iniParser != null)
        try {
          // Never creates the file; GetUserData is responsible for that.
          if (File.Exists(userIniPath))
            iniParser.WriteFile(userIniPath, userIniData);
        } catch {
          Console.Log("Failed to write settings.ini.");
        }
    }

    /// <summary>
    /// Discards all user values: the in-memory data becomes a fresh parse of the defaults file,
    /// then properties are reloaded, written, applied and keybinds reset.
    /// </summary>
    public void ResetUserFile() {
      // When the user file is missing, GetUserData copies the defaults to create it and reads that
      // copy, giving the same values.
      if (File.Exists(userIniPath))
        userIniData = iniParser.ReadFile(defaultsIniPath);
      else
        userIniData = GetUserData();
      UpdateSettingsFromUserData();
      WriteUserFile();
      ApplySettings();
      // Runs after ApplySettings, so the SettingsChanged listeners see the old keybinds; the new
      // defaults are written to the file only at the next SaveSettings.
      InputManager.SetDefaultKeybinds();
    }

    /// <summary>
    /// Chooses where default values come from and also keeps the defaults file on disk in step with
    /// the bundled resource.
    /// </summary>
    private IniData GetDefaultsData() {
      // Only expo builds may use an existing defaults file from disk; other builds always use the
      // resource.
      if (gameSetup.IsExpoBuild && File.Exists(defaultsIniPath))
        return iniParser.ReadFile(defaultsIniPath);

      else {
        // Loads the resource named by defaultsIniName; the parsed text is returned and the same
        // text overwrites the file on disk.
        TextAsset dfIni = Resources.Load<TextAsset>(defaultsIniName);
        IniData newIniData = iniParser.Parser.Parse(dfIni.text);
        // Any earlier change to the defaults file on disk is replaced here, so user files created
        // later by File.Copy start from the bundled values.
        File.WriteAllText(defaultsIniPath, dfIni.text);
        return newIniData;
      }
    }

    /// <summary>
    /// Creates the user file as a byte copy of the defaults file when it is missing, then parses
    /// it.
    /// </summary>
    private IniData GetUserData() {
      if (!File.Exists(userIniPath)) {
        // Relies on GetDefaultsData having written or found the defaults file first.
        File.Copy(defaultsIniPath, userIniPath);
        Console.Log($"Creating new '{userIniName}' at path '{userIniPath}'.");
      }
      try {
        // A parse or read error returns the defaults instead; the broken user file stays on disk
        // until a later write replaces it.
        return iniParser.ReadFile(userIniPath);
      } catch {
        // Goes through GetDefaultsData again, so a non-expo build also rewrites the defaults file
        // here.
        return GetDefaultsData();
      }
    }

    /// <summary>
    /// Looks a key up as one combined section-and-key string; returns false with an empty string
    /// when the key is absent.
    /// </summary>
    bool TryGetData(string sectionName, string keyName, out string value) {
      var dataContainer = userIniData ?? defaultIniData;
      // The key is built as section name, the data's own separator, then key name, so it follows
      // whatever separator the parser configuration uses.
      if (dataContainer.TryGetKey($"{sectionName}{dataContainer.SectionKeySeparator}{keyName}", out value))
        return true;
      value = string.Empty;
      return false;
    }

    /// <summary>
    /// Unlike TryGetData, falls back to the defaults whenever reading from the user data throws,
    /// and throws itself only when both data sets are unavailable.
    /// </summary>
    private string GetData(string sectionName, string keyName) {
      try {
        if (userIniData != null)
          return userIniData[sectionName][keyName];
        else throw new Exception();
      } catch {
        // Reached when userIniData is null or its lookup throws; the defaults are read with the
        // same section and key.
        if (defaultIniData != null)
          return defaultIniData[sectionName][keyName];
        else
          throw new Exception("Could not find settings.ini or defaults.ini.");
      }
    }
    /// <summary>
    /// Writes to the user data when it exists, otherwise to the defaults; nothing reaches disk
    /// until WriteUserFile.
    /// </summary>
    private void SetData(string sectionName, string keyName, string valueData) {
      (userIniData ?? defaultIniData)[sectionName][keyName] = valueData;
    }

    /// <summary>
    /// A missing key and an empty stored value both give an empty string.
    /// </summary>
    private string GetString(string sectionName, string keyName) {
      if (TryGetData(sectionName, keyName, out string value)) return value;
      return string.Empty;
    }
    private void SetString(string sectionName, string keyName, string value) {
      SetData(sectionName, keyName, value);
    }

    /// <summary>
    /// Stored booleans are integers: "0" gives false, "1" or "2" true, and a missing or non-numeric
    /// value false because TryParse leaves 0.
    /// </summary>
    private bool GetBool(string sectionName, string keyName) {
      int boolInt = 0;
      if (TryGetData(sectionName, keyName, out string data))
        int.TryParse(data, out boolInt);
      return boolInt != 0;
    }
    /// <summary>
    /// The fallback applies only when the key is absent; a present value that does not parse still
    /// reads as false.
    /// </summary>
    private bool GetBool(string sectionName, string keyName, bool fallbackValue) {
      int boolInt = 0;
      if (TryGetData(sectionName, keyName, out string data))
        int.TryParse(data, out boolInt);
      else boolInt = fallbackValue.ToInt();
      return boolInt != 0;
    }
    /// <summary>
    /// Writes "1" or "0", the form both GetBool overloads read back.
    /// </summary>
    private void SetBool(string sectionName, string keyName, bool value) {
      var data = value ? "1" : "0";
      SetData(sectionName, keyName, data);
    }

    /// <summary>
    /// A missing key or a value such as "abc" returns 0.
    /// </summary>
    private int GetInt(string sectionName, string keyName) {
      int toReturn = 0;
      if (TryGetData(sectionName, keyName, out string data))
        int.TryParse(data, out toReturn);
      return toReturn;
    }
    /// <summary>
    /// Public overload: the fallback replaces only a missing key; a present unparsable value
    /// returns 0.
    /// </summary>
    public int GetInt(string sectionName, string keyName, int fallbackValue) {
      int toReturn = 0;
      if (TryGetData(sectionName, keyName, out string data))
        int.TryParse(data, out toReturn);
      else toReturn = fallbackValue;
      return toReturn;
    }
    /// <summary>
    /// Clamps after the plain read, so a missing key gives 0 clamped to the range, for example 1
    /// for a range of 1 to 3.
    /// </summary>
    private int GetInt(string sectionName, string keyName, int min, int max) {
      return Mathf.Clamp(GetInt(sectionName, keyName), min, max);
    }
    private void SetInt(string sectionName, string keyName, int value) {
      SetData(sectionName, keyName, value.ToString());
    }

    /// <summary>
    /// Parses with the invariant culture so "0.5" reads the same on systems whose locale uses a
    /// decimal comma; missing or bad values give 0.
    /// </summary>
    private float GetFloat(string sectionName, string keyName) {
      float toReturn = 0;
      if (TryGetData(sectionName, keyName, out string data))
        float.TryParse(data, System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out toReturn);
      return toReturn;
    }
    /// <summary>
    /// Enforces a floor only; for example min 0.01 turns a stored 0 into 0.01.
    /// </summary>
    private float GetFloat(string sectionName, string keyName, float min) {
      return Mathf.Max(GetFloat(sectionName, keyName), min);
    }
    /// <summary>
    /// Used for volumes and opacities with 0 and 1, so a stored 1.5 becomes 1.
    /// </summary>
    private float GetFloat(string sectionName, string keyName, float min, float max) {
      return Mathf.Clamp(GetFloat(sectionName, keyName), min, max);
    }
    /// <summary>
    /// Writes with the invariant culture, matching GetFloat, so saved floats reload the same on any
    /// locale.
    /// </summary>
    private void SetFloat(string sectionName, string keyName, float value) {
      SetData(sectionName, keyName, value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
    }

    /// <summary>
    /// Reads a color through the string ToColor extension, keeping the default when the key is
    /// absent.
    /// </summary>
    private Color GetColor(string sectionName, string keyName, Color defaultColor) {
      Color toReturn = defaultColor;
      if (TryGetData(sectionName, keyName, out string data))
        toReturn = data.ToColor();
      return toReturn;
    }
    private void SetColor(string sectionName, string keyName, Color value) {
      Color32 colorValue = value;
      SetData(sectionName, keyName, ColorUtility.ToHtmlStringRGBA(value));
    }

    /// <summary>
    /// Tries three formats in turn and keeps the default if none matches, so a bad value falls back
    /// without an error.
    /// </summary>
    private Color32 GetColor32(string sectionName, string keyName, Color32 defaultColor) {
      Color32 toReturn = defaultColor;
      if (TryGetData(sectionName, keyName, out string data)) {
        // Unity parses hex only with a leading '#', and SetColor32 writes the hex without one, so
        // the second attempt is what reads saved colors back.
        if ((ColorUtility.TryParseHtmlString(data, out Color c)) || (ColorUtility.TryParseHtmlString("#" + data, out c)))
          toReturn = c;
        else if (StringExtensions.TryParseVector4(data, System.Globalization.CultureInfo.InvariantCulture, out var numbers)) {
          // Each vector component is cast straight to a byte, so values are expected in 0 to 255,
          // for example "167,248,179,255".
          toReturn = new Color32((byte)numbers.x, (byte)numbers.y, (byte)numbers.z, (byte)numbers.w);
        }
      }
      return toReturn;
    }
    /// <summary>
    /// Writes eight hex digits in RGBA order without '#'.
    /// </summary>
    private void SetColor32(string sectionName, string keyName, Color32 value) {
      SetData(sectionName, keyName, ColorUtility.ToHtmlStringRGBA(value));
    }

    /// <summary>
    /// Builds one binding per bindable action from the Keybinds section, using the action's enum
    /// name as the key.
    /// </summary>
    private InputKeybindData[] GetKeybinds() {
      InputActions[] bindableActions = InputManager.BindableActions;
      InputKeybindData newKeybindData;
      List<InputKeybindData> toReturn = new List<InputKeybindData>();
      if (bindableActions.Length > 0)
        for (int i = 0; i < bindableActions.Length; i++) {
          string actionName = bindableActions[i].ToString();
          string keybindName = GetData(keybindsSection, actionName);
          // Actions with an empty stored value get no entry, so the result can hold fewer entries
          // than there are bindable actions.
          if (keybindName != string.Empty) {
            newKeybindData = new InputKeybindData(InputStrings.FindKeybind(keybindName), InputStrings.FindAction(actionName));
            // Entries that Contains reports as already present are skipped, so repeated bindings
            // are added once.
            if (!toReturn.Contains(newKeybindData))
              toReturn.Add(newKeybindData);
          }
        }
      return toReturn.ToArray();
    }
    /// <summary>
    /// Stores the current binding of every bindable action under the Keybinds section, using the
    /// names InputStrings gives for the action and the raw key.
    /// </summary>
    private void SetKeybinds() {
      InputActions[] bindableActions = InputManager.BindableActions;
      if (bindableActions.Length > 0)
        for (int i = 0; i < bindableActions.Length; i++) {
          InputActions a = bindableActions[i];
          InputKeybind keybind = InputManager.GetKeybind(a);
          string actionName = InputStrings.GetActionName(a);
          string keybindName = InputStrings.GetRawKeybindName(keybind);
          SetString(keybindsSection, actionName, keybindName);

        }
    }

    /// <summary>
    /// Makes the user data mirror the defaults' layout: missing sections and keys are added with
    /// default values, extra ones removed, and existing user values kept.
    /// </summary>
    private void SyncIniData() {
      if (defaultIniData == null || userIniData == null) return;
      // Sections are added before the per-section loop so every defaults section has a user
      // counterpart to fill.
      AddSections(defaultIniData, userIniData);
      RemoveSections(defaultIniData, userIniData);

      // For example, a key new in the defaults appears in the user data with its default value,
      // and a key the defaults dropped is deleted.
      foreach (SectionData s in defaultIniData.Sections) {
        SectionData u = userIniData.Sections.GetSectionData(s.SectionName);
        if (u != null) {
          AddSettings(s, u);
          RemoveSettings(s, u);
        }
      }

      // Writes the synced data at once, so the file on disk reflects the added and removed keys
      // even if SaveSettings is never called.
      WriteUserFile();
    }

    /// <summary>
    /// Adds an empty section for each source section the destination lacks; keys are filled later
    /// by AddSettings.
    /// </summary>
    private void AddSections(IniData srcData, IniData dstData) {
      if (srcData == null || dstData == null) return;
      foreach (SectionData sd in srcData.Sections) {
        if (!dstData.Sections.ContainsSection(sd.SectionName))
          dstData.Sections.AddSection(sd.SectionName);
      }
    }
    /// <summary>
    /// Deletes destination sections whose names do not appear in the source, gathering names first
    /// and removing them afterwards.
    /// </summary>
    private void RemoveSections(IniData srcData, IniData dstData) {
      if (srcData == null || dstData == null) return;
      List<string> temp = new List<string>();
      //Could not do a foreach statement without error
      foreach (SectionData sd in dstData.Sections) {
        if (!srcData.Sections.ContainsSection(sd.SectionName)) {
          temp.Add(sd.SectionName);
        }
      }
      foreach (string i in temp) {
        dstData.Sections.RemoveSection(i);
      }
    }

    /// <summary>
    /// Adds source keys missing from the destination, carrying the source value; keys already
    /// present keep their destination value.
    /// </summary>
    private void AddSettings(SectionData srcSection, SectionData dstSection) {
      if (srcSection == null || dstSection == null) return;
      foreach (KeyData kd in srcSection.Keys) {
        if (!dstSection.Keys.ContainsKey(kd.KeyName))
          dstSection.Keys.AddKey(kd);
      }
    }

    /// <summary>
    /// Deletes destination keys that do not exist in the source section, so stray or old keys
    /// disappear from the user file.
    /// </summary>
    private void RemoveSettings(SectionData srcSection, SectionData dstSection) {
      if (srcSection == null || dstSection == null) return;
      List<string> temp = new List<string>();
      //Could not do a foreach statement without error
      foreach (KeyData kd in dstSection.Keys) {
        if (!srcSection.Keys.ContainsKey(kd.KeyName))
          temp.Add(kd.KeyName);
      }
      foreach (string i in temp) {
        dstSection.Keys.RemoveKey(i);
      }
    }

    #endregion

    #region Game Settings
    /// <summary>
    /// From here on each setting follows the same pattern: Get returns the property, Set changes
    /// only the property, and Apply, where present, pushes it to the system that uses it.
    /// </summary>
    public bool GetAllowQuicksave() {
      return AllowQuicksave;
    }
    public void SetAllowQuicksave(bool allowQuicksave) {
      AllowQuicksave = allowQuicksave;
    }
    public void ApplyQuicksave() {
    }

    public bool GetTutorials() {
      return Tutorials;
    }
    public void SetTutorials(bool showTutorials) {
      Tutorials = showTutorials;
    }
    public void ApplyTutorials() {
    }
    #endregion

    #region Interface Settings
    public bool GetShowCrosshair() {
      return Crosshair;
    }
    public void SetShowCrosshair(bool showCrosshair) {
      Crosshair = showCrosshair;
    }
    /// <summary>
    /// The crosshair is hidden by setting its block flag when Crosshair is false and shown by
    /// clearing it when true.
    /// </summary>
    public void ApplyShowCrosshair() {
      UIManager.InGameHUD.SetBlockFlags(HUDFlags.Crosshair, !Crosshair);
    }

    public int GetActionLogValue() {
      return ActionLog;
    }

    public void SetActionLogValue(int value) {
      ActionLog = value;
    }

    public bool GetShowHighlights() {
      return Highlights;
    }
    public void SetShowHighlights(bool showHighlights) {
      Highlights = showHighlights;
    }
    /// <summary>
    /// Highlight on/off, color and brightness are applied together in one call, so the brightness
    /// and color Apply methods reuse this.
    /// </summary>
    public void ApplyShowHighlights() {
      if (GameManager.Player) GameManager.Player.Interact.SetHighlight(Highlights, HighlightColor, HighlightBrightness);
    }

    public float GetHighlightBrightness() {
      return HighlightBrightness;
    }
    public void SetHighlightBrightness(float highlightBrightness) {
      HighlightBrightness = highlightBrightness;
    }
    /// <summary>
    /// Changing brightness alone still resends all three highlight values.
    /// </summary>
    public void ApplyHighlightBrightness() {
      ApplyShowHighlights();
    }

    public Color GetHighlightColor() {
      return HighlightColor;
    }
    public void SetHighlightColor(Color highlightColor) {
      HighlightColor = highlightColor;
    }
    public void ApplyHighlightColor() {
      ApplyShowHighlights();
    }

    public float GetInventoryGridOpacity() {
      return InventoryGridOpacity;
    }
    public void SetInventoryGridOpacity(float opacity) {
      InventoryGridOpacity = opacity;
    }
    public float GetInventorySelectOpacity() {
      return InventorySelectOpacity;
    }
    public void SetInventorySelectOpacity(float opacity) {
      InventorySelectOpacity = opacity;
    }
    /// <summary>
    /// Only updates the grid while the player's luggage is open; otherwise the new opacity is
    /// picked up from this manager later.
    /// </summary>
    public void ApplyInventoryOpacity() {
      if (GameManager.Player && GameManager.Player.Equipment.IsLuggageOpen) GameManager.Player.Equipment.Inventory.Controller.UpdateGridOpacity();
    }
    #endregion

    #region Gameplay Settings
      /// <summary>
      /// Integer mode read by the AI manager when ApplyVisionConeSettings runs; the Set call alone
      /// has no visible effect.
      /// </summary>
      public int GetVisionConeMode() {
        return VisionCones;
      }
      public void SetVisionConeMode(int mode) {
        VisionCones = mode;
      }
      /// <summary>
      /// Reaches the AI manager through GameManager directly rather than the cached aiManager
      /// field.
      /// </summary>
      public void ApplyVisionConeMode() {
        GameManager.AIManager.ApplyVisionConeSettings();
      }

    public bool GetSeasonalContent () {
      return SeasonalContent;
    }
    public void SetSeasonalContent(bool enabled) {
      SeasonalContent = enabled;
    }
    /// <summary>
    /// Also called from ApplySettings, so seasonal content is refreshed on every full apply.
    /// </summary>
    public void ApplySeasonalContent () {
      GameManager.DateTimeManager.SetSeasonalContent (SeasonalContent);
    }

    public bool GetDeveloperConsoleMode() {
      return DevConsole;
    }
    public void SetDeveloperConsoleMode(bool enabled) {
      DevConsole = enabled;
    }
    #endregion

    #region Camera Settings

    public int GetViewFieldOfView() {
      return FieldOfView;
    }
    public void SetViewFieldOfView(int fov) {
      FieldOfView = fov;
    }
    /// <summary>
    /// Does nothing without a player; ApplySettings sets the same value when called after a player
    /// exists.
    /// </summary>
    public void ApplyViewFieldOfView() {
      if (GameManager.Player) GameManager.Player.Camera.SetBaseFOV(FieldOfView);
    }

    public float GetViewSensitivity() {
      return LookSensitivity;
    }
    public void SetViewSensitivity(float sensitivity) {
      LookSensitivity = sensitivity;
    }
    public void ApplyViewSensitivity() {
      if (GameManager.Player) GameManager.Player.Camera.LookSensitivity = LookSensitivity;
    }

    public bool GetViewInvertY() {
      return LookInvertY;
    }
    public void SetViewInvertY(bool invertY) {
      LookInvertY = invertY;
    }
    public void ApplyViewInvertY() {
      if (GameManager.Player) GameManager.Player.Camera.InvertY = LookInvertY;
    }

    public bool GetViewSmoothing() {
      return LookSmoothing;
    }
    public void SetViewSmoothing(bool smoothing) {
      LookSmoothing = smoothing;
    }
    public void ApplyViewSmoothing() {
      if (GameManager.Player) GameManager.Player.Camera.LookSmoothing = LookSmoothing;
    }

    public float GetViewBobAmount() {
      return ViewBobAmount;
    }
    public void SetViewBobAmount(float amount) {
      ViewBobAmount = amount;
    }
    public void ApplyViewBobAmount() {
      if (GameManager.Player) GameManager.Player.Camera.ViewBobAmount = ViewBobAmount;
    }

    public float GetViewSwayAmount() {
      return ViewSwayAmount;
    }
    public void SetViewSwayAmount(float amount) {
      ViewSwayAmount = amount;
    }
    public void ApplyViewSwayAmount() {
      if (GameManager.Player) GameManager.Player.Camera.ViewSwayAmount = ViewSwayAmount;
    }

    #endregion

    #region Screen Settings
    public int GetScreenDisplay() {
      return Display;
    }
    public void SetScreenDisplay(int displayIndex) {
      Display = displayIndex;
    }
    /// <summary>
    /// Moves the window to the display at the stored index using the render manager's list of
    /// screens, then refreshes the settings menu's resolution option when that menu and option
    /// exist.
    /// </summary>
    public void ApplyScreenDisplay() {
      DisplayInfo display = RenderManager.GetScreenDisplays()[Display];
      StartCoroutine(RenderManager.SetDisplay(display));

      // TryGetMenu fails quietly when the settings menu is absent, so this is safe to call outside
      // the menu.
      if (UIManager.MenuManager.TryGetMenu(MenuTypes.Settings, out SettingsMenu settingsMenu) && settingsMenu.ResolutionOption)
        settingsMenu.ResolutionOption.Refresh();
    }

    /// <summary>
    /// Packs Framerate into the returned refreshRate, although SetScreenResolution changes only
    /// width and height.
    /// </summary>
    public Resolution GetScreenResolution() {
      return new Resolution() { width = ResolutionWidth, height = ResolutionHeight, refreshRate = Framerate };
    }
    /// <summary>
    /// Framerate is not touched; use SetFramerateLimit for that.
    /// </summary>
    public void SetScreenResolution(Resolution resolution) {
      ResolutionWidth = resolution.width;
      ResolutionHeight = resolution.height;
    }
    /// <summary>
    /// Uses the same change check as ApplySettings, so calling it with unchanged values does not
    /// reset the screen mode.
    /// </summary>
    public void ApplyScreenResolution() {
      FullScreenMode selectedFullScreenMode = GetFullscreenMode((FullscreenOptions)Fullscreen);
      FullScreenMode currentFullscreenMode = Screen.fullScreenMode;

      Resolution resolution = Screen.currentResolution;
      if (resolution.width != ResolutionWidth || resolution.height != ResolutionHeight || selectedFullScreenMode != currentFullscreenMode)
        Screen.SetResolution(ResolutionWidth, ResolutionHeight, selectedFullScreenMode);

    }

    public int GetFullscreenMode() {
      return Fullscreen;
    }
    /// <summary>
    /// Private overload that maps a FullscreenOptions value to Unity's FullScreenMode, defaulting
    /// to ExclusiveFullScreen for values outside the enum.
    /// </summary>
    private FullScreenMode GetFullscreenMode(FullscreenOptions option) {
      FullScreenMode selectedFullScreenMode = FullScreenMode.ExclusiveFullScreen;
      FullScreenMode currentFullscreenMode = Screen.fullScreenMode;
      switch (option) {
        case FullscreenOptions.ExclusiveFullscreen:
          selectedFullScreenMode = FullScreenMode.ExclusiveFullScreen;
          break;
        case FullscreenOptions.BorderlessFullscreen:
          selectedFullScreenMode = FullScreenMode.FullScreenWindow;
          break;
        case FullscreenOptions.Windowed:
          selectedFullScreenMode = FullScreenMode.Windowed;
          break;
      }
      return selectedFullScreenMode;
    }
    public void SetFullscreenMode(int fullscreenMode) {
      Fullscreen = fullscreenMode;
    }
    /// <summary>
    /// Screen.SetResolution carries the window mode, so a mode change is applied through the
    /// resolution path.
    /// </summary>
    public void ApplyFullscreenMode() {
      ApplyScreenResolution();
    }

    public bool GetVSyncMode() {
      return VSync;
    }
    public void SetVSyncMode(bool vsync) {
      VSync = vsync;
    }
    /// <summary>
    /// Only changes the vsync count; the frame rate cap is applied separately by
    /// ApplyFramerateLimit.
    /// </summary>
    public void ApplyVSyncMode() {
      QualitySettings.vSyncCount = VSync ? 1 : 0;
    }

    public int GetFramerateLimit() {
      return Framerate;
    }
    public void SetFramerateLimit(int framerate) {
      Framerate = framerate;
    }
    public void ApplyFramerateLimit() {
      Application.targetFrameRate = Framerate;
    }

    public float GetBrightnessAmount() {
      return Brightness;
    }
    public void SetBrightnessAmount(float amount) {
      Brightness = amount;
    }
    public float GetContrastAmount() {
      return Contrast;
    }
    public void SetContrastAmount(float amount) {
      Contrast = amount;
    }
    public float GetGammaAmount() {
      return Gamma;
    }
    public void SetGammaAmount(float amount) {
      Gamma = amount;
    }
    /// <summary>
    /// Brightness, contrast and gamma go to post-processing in one call, so changing any one
    /// resends all three.
    /// </summary>
    public void ApplyBrightnessContrastGamma() {
      PostProcessManager.SetBrightnessContrastGamma(Brightness, Contrast, Gamma);
    }

    /// <summary>
    /// Maps the stored sample count to a menu index: 2, 4 and 8 give 1, 2 and 3; 0 and any other
    /// count give 0.
    /// </summary>
    public int GetAntialiasingSampleIndex() {
      int index;
      switch (AntiAliasing) {
        default: index = 0; break;
        case 2: index = 1; break;
        case 4: index = 2; break;
        case 8: index = 3; break;
      }
      return index;
    }
    /// <summary>
    /// Inverse of GetAntialiasingSampleIndex: index 1, 2 and 3 store 2, 4 and 8 samples; any other
    /// index stores 0, turning anti-aliasing off.
    /// </summary>
    public void SetAntialiasingSampleIndex(int index) {
      int sampleCount;
      switch (index) {
        default: sampleCount = 0; break;
        case 1: sampleCount = 2; break;
        case 2: sampleCount = 4; break;
        case 3: sampleCount = 8; break;
      }
      AntiAliasing = sampleCount;
    }
    /// <summary>
    /// Updates both the engine sample count and the shader flag, as ApplySettings does, so shaders
    /// stay in step with MSAA.
    /// </summary>
    public void ApplyAntialiasingSampleCount() {
      QualitySettings.antiAliasing = AntiAliasing;

      Shader.SetGlobalFloat("_AntiAliasing", AntiAliasing > 0 ? 1 : 0);
    }

    public bool GetAnisotropicFiltering() {
      return AnisotropicFiltering;
    }
    public void SetAnisotropicFiltering(bool anisotropicFiltering) {
      AnisotropicFiltering = anisotropicFiltering;
    }
    /// <summary>
    /// The off state keeps per-texture anisotropic filtering rather than disabling it outright.
    /// </summary>
    public void ApplyAnisotropicFiltering() {
      QualitySettings.anisotropicFiltering = AnisotropicFiltering ? UnityEngine.AnisotropicFiltering.ForceEnable : UnityEngine.AnisotropicFiltering.Enable;
    }

    public int GetTextureFilterMode() {
      return TextureFiltering;
    }
    public void SetTextureFilterMode(int mode) {
      TextureFiltering = mode;
    }
    public void ApplyTextureFilterMode() {
      // Passed as a float to all shaders; no other component reads TextureFiltering here.
      Shader.SetGlobalFloat("_TextureFiltering", TextureFiltering);
    }

    public int GetLightmapResolution() {
      return LightmapResolution;
    }
    public void SetLightmapResolution(int index) {
      LightmapResolution = index;
    }
    /// <summary>
    /// Only updates the render manager; the dynamic lighting runtime quality is set from the same
    /// value in ApplySettings.
    /// </summary>
    public void ApplyLightmapResolution() {
      RenderManager.SetLightmapResolution(LightmapResolution);
    }

    public bool GetLightFlares() {
      return LightFlares;
    }
    public void SetLightFlares(bool enabled) {
      LightFlares = enabled;
    }
    public void ApplyLightFlares() {
      RenderManager.SetLightFlareRendering(LightFlares);
    }

    public int GetDynamicShadowQuality() {
      return DynamicShadowQuality;
    }
    public void SetDynamicShadowQuality(int quality) {
      DynamicShadowQuality = quality;
    }
    /// <summary>
    /// Maps the stored level to a shadow mode and pixel light count: Off gives no shadows and 2
    /// lights, Low, Medium and High all shadows with 4, 6 and 8 lights; other values keep the
    /// current settings.
    /// </summary>
    public void ApplyDynamicShadowQuality() {
      ShadowQuality sq = QualitySettings.shadows;
      var spl = QualitySettings.pixelLightCount;
      switch ((DynamicShadowOptions)DynamicShadowQuality) {
        case DynamicShadowOptions.Off:
          sq = ShadowQuality.Disable;
          spl = 2; break;
        case DynamicShadowOptions.Low:
          sq = ShadowQuality.All;
          spl = 4; break;
        case DynamicShadowOptions.Medium:
          sq = ShadowQuality.All;
          spl = 6; break;
        case DynamicShadowOptions.High:
          sq = ShadowQuality.All;
          spl = 8; break;
      }
      QualitySettings.shadows = sq;
      QualitySettings.pixelLightCount = spl;
    }

    public int GetProjectedShadowQuality() {
      return ProjectedShadowQuality;
    }
    public void SetProjectedShadowQuality(int quality) {
      ProjectedShadowQuality = quality;
    }
    public void ApplyProjectedShadowQuality() {
    }

    public int GetProjectedShadowDistance() {
      return ProjectedShadowDistance;
    }
    public void SetProjectedShadowDistance(int distance) {
      ProjectedShadowDistance = distance;
    }
    public void ApplyProjectedShadowDistance() {
    }

    public int GetWeatherQuality() {
      return WeatherQuality;
    }
    public void SetWeatherQuality(int weatherQuality) {
      WeatherQuality = weatherQuality;
    }
    public void ApplyWeatherQuality() {
      
    }

    public bool GetGamepadMode() {
      return Gamepad;
    }
    public void SetGamepadMode(bool gamepad) {
      Gamepad = gamepad;
    }
    /// <summary>
    /// Input mode is global in InputManager, so this works with or without a player.
    /// </summary>
    public void ApplyGamepadMode() {
      InputManager.SetGamepadMode(Gamepad);
    }

    public bool GetSneakToggleMode() {
      return ToggleSneak;
    }
    public void SetSneakToggleMode(bool toggle) {
      ToggleSneak = toggle;
    }

    public bool GetCrouchToggleMode() {
      return ToggleCrouch;
    }
    public void SetCrouchToggleMode(bool toggle) {
      ToggleCrouch = toggle;
    }

    public bool GetSwitchWeaponDrawMode() {
      return SwitchWeaponDraw;
    }
    public void SetSwitchWeaponDrawMode(bool mode) {
      SwitchWeaponDraw = mode;
    }
    /// <summary>
    /// Sent to the current player's equipment only; with no player the value waits for the next
    /// ApplySettings.
    /// </summary>
    public void ApplySwitchWeaponDrawMode() {
      if (GameManager.Player) GameManager.Player.Equipment.SwitchWeaponDraw = SwitchWeaponDraw;
    }
    #endregion

    #region Audio Settings
    public int GetSpeakerMode() {
      return SpeakerMode;
    }
    public void SetSpeakerMode(int speakerMode) {
      SpeakerMode = speakerMode;
    }
    /// <summary>
    /// Casts the stored index straight to SoundSpeakerMode; load clamps it to 0..5, but values set
    /// through SetSpeakerMode are not checked.
    /// </summary>
    public void ApplySpeakerMode() {
      SoundManager.SetSpeakerMode((SoundSpeakerMode)SpeakerMode);
    }

    public float GetMasterVolume() {
      return MasterVolume;
    }
    public void SetMasterVolume(float volume) {
      MasterVolume = volume;
    }
    /// <summary>
    /// Each volume Apply passes one stored value to the sound manager; load clamps the volumes to
    /// 0..1, SetMasterVolume and the other setters do not.
    /// </summary>
    public void ApplyMasterVolume() {
      SoundManager.MasterVolume = MasterVolume;
    }

    public float GetSFXVolume() {
      return SFXVolume;
    }
    public void SetSFXVolume(float volume) {
      SFXVolume = volume;
    }
    public void ApplySFXVolume() {
      SoundManager.SFXVolume = SFXVolume;
    }

    public float GetVocalVolume() {
      return VocalVolume;
    }
    public void SetVocalVolume(float volume) {
      VocalVolume = volume;
    }
    public void ApplyVocalVolume() {
      SoundManager.VocalVolume = VocalVolume;
    }

    public float GetAmbienceVolume() {
      return AmbienceVolume;
    }
    public void SetAmbienceVolume(float volume) {
      AmbienceVolume = volume;
    }
    public void ApplyAmbienceVolume() {
      SoundManager.AmbienceVolume = AmbienceVolume;
    }

    public float GetMusicVolume() {
      return MusicVolume;
    }
    public void SetMusicVolume(float volume) {
      MusicVolume = volume;
    }
    public void ApplyMusicVolume() {
      SoundManager.MusicVolume = MusicVolume;
    }

    public int GetSubtitleMode() {
      return SubtitleMode;
    }
    public void SetSubtitleMode(int subtitleMode) {
      SubtitleMode = subtitleMode;
    }
    /// <summary>
    /// Casts the stored integer straight to CaptionMode with no range check.
    /// </summary>
    public void ApplySubtitleMode() {
      CaptionManager.SetCaptionMode((CaptionMode)SubtitleMode);
    }
    #endregion
  }
}
