/*
 * Central UI hub that holds the registered windows, the on-screen text displays and the screen
 * effects. Awake builds two lookups from inspector references: text displays by text type and
 * windows by window type. GetText and GetWindow read these lookups later. Text requests must pass
 * the tooltip switch and the tutorial setting before they reach a display. ClearText and HideUI
 * hide the shown texts and clear the prompt and caption windows. The lookups are created in Awake,
 * so no query may come before it.
 */
using Elnevel.Languages;
using Elnevel.RuntimeConsole;
using Elnevel.UI.Journal;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elnevel.UI
{
    public class UIManager : MonoBehaviour
    {
        [SerializeField]
        private UIWindowConfig config;

        [SerializeField]
        [Header("Windows")]
        private TextPromptWindow textTutorialWindow;
        [SerializeField]
        private TextPromptWindow textCreditWindow;
        [SerializeField]
        private ActionLogWindow actionLogWindow;
        [SerializeField]
        private CaptionWindow captionWindow;
        [SerializeField]
        private UIWindow earlyAccessEndWindow;

        [Header("FX")]
        [SerializeField]
        private FadeImage fadeFX;
        [SerializeField]
        private MirrorTransitionController mirrorFX;

        /// <summary>
        /// Inspector group holding the fixed text displays and their colors.
        /// </summary>
        [Serializable]
        public class TextSettings
        {
            public TextBehaviour versionText;
            public TextBehaviour alphaDisclaimerText;

            [Header("Prompts")]
            public TextBehaviour tutorialText;
            public TextBehaviour interactText;
            public TextBehaviour narrativeText;

            [Header("Colors")]
            public Color textColor = Color.white;
            public Color textColorShadow = Color.gray;
        }

        public Canvas mainCanvas;
        [SerializeField]
        private CanvasGroup canvasGroup;

        public EventSystem eventSystem;
        public MenuCursor menuCursor;
        public MenuManager menuManager;
        public TextSettings text;
        public FlashController flashController;
        public InGameHUD inGameHUD;
        public ReadableWindow examinableUI;
        public FadeImage titleCard;

        [SerializeField]
        private JournalUI journal;

        private VersionInfo versionInfo;
        /// <summary>
        /// Windows made at runtime from templates. They are only collected here.
        /// </summary>
        private List<UIWindow> windowList;
        private List<TextBehaviour> textList;
        /// <summary>
        /// Lookup read by GetWindow and filled by RegisterWindow in Awake.
        /// </summary>
        private Dictionary<UIWindowTypes, UIWindow> windowDict;
        /// <summary>
        /// Text displays by type. Filled in Awake and extended on demand by GetText.
        /// </summary>
        private Dictionary<UITextTypes, TextBehaviour> textDict;
        private SettingsManager settingsManager;
        private LanguageManager languageManager;
        private RectTransform rectTransform;

        public CanvasGroup CanvasGroup { get { return canvasGroup; } }
        public TextPromptWindow TextPromptWindow { get { return textTutorialWindow; } }
        public TextPromptWindow TextCreditWindow { get { return textCreditWindow; } }
        public CaptionWindow CaptionWindow { get { return captionWindow; } }
        /// <summary>
        /// True while a menu window or the runtime console is open.
        /// </summary>
        public bool IsWindowOpen { get { return menuManager.IsWindowsOpen || ConsoleController.Instance.IsOpen; } }
        public MenuManager MenuManager { get { return menuManager; } }
        public FlashController FlashFX { get { return flashController; } }
        public FadeImage FadeFX { get { return fadeFX; } }
        public MirrorTransitionController MirrorFX { get { return mirrorFX; } }
        public InGameHUD InGameHUD { get { return inGameHUD; } }

        /// <summary>
        /// While false, ShowText returns without showing anything. It is set through SetTooltips.
        /// </summary>
        private bool showTooltips = true;

        private void Awake()
        {
            this.versionInfo = GameManager.GameSetup.versionInfo;
            settingsManager = GameManager.SettingsManager;
            languageManager = GameManager.LanguageManager;
            rectTransform = mainCanvas.GetComponent<RectTransform>();
            windowList = new List<UIWindow>();
            windowDict = new Dictionary<UIWindowTypes, UIWindow>();
            textList = new List<TextBehaviour>();
            textDict = new Dictionary<UITextTypes, TextBehaviour>();
            // A null display is skipped, so a missing inspector reference leaves its type out of
            // the lookup.
            AddTextDisplay(UITextTypes.Version, text.versionText);
            AddTextDisplay(UITextTypes.Tutorial, text.tutorialText);
            AddTextDisplay(UITextTypes.Narrative, text.narrativeText);
            AddTextDisplay(UITextTypes.Interact, text.interactText);
            AddTextDisplay(UITextTypes.AlphaDisclaimer, text.alphaDisclaimerText);

            RegisterWindow(UIWindowTypes.Tutorial, textTutorialWindow);
            RegisterWindow(UIWindowTypes.ActionLog, actionLogWindow);
            RegisterWindow(UIWindowTypes.Caption, captionWindow);
            RegisterWindow(UIWindowTypes.Credit, textCreditWindow);
            RegisterWindow(UIWindowTypes.EarlyAccessEndScreen, earlyAccessEndWindow);
        }

        private void Start()
        {
            GameSetup gameSetup = GameManager.GameSetup;
            // Runs in Start, after Awake has filled the text lookup.
            SetTextDisplay(UITextTypes.AlphaDisclaimer, gameSetup.showAlphaDisclaimer);
        }

        /// <summary>
        /// Adds or replaces the window for a type, so each type maps to at most one window.
        /// </summary>
        private void RegisterWindow(UIWindowTypes windowType, UIWindow window)
        {
            if (windowDict.ContainsKey(windowType))
            {
                windowDict[windowType] = window;
            }
            else
            {
                windowDict.Add(windowType, window);
            }
        }

        /// <summary>
        /// Returns null if the type is not registered or the window is not of type T.
        /// </summary>
        public T GetWindow<T>(UIWindowTypes windowType) where T : UIWindow
        {
            if (windowDict.TryGetValue(windowType, out UIWindow window))
            {
                return window as T;
            }

            return null;
        }

        public T CreateWindow<T>(T template) where T : UIWindow
        {
            // The copy is placed at the main canvas position and rotation, with no parent.
            T window = Instantiate(template, rectTransform.position, rectTransform.rotation);
            windowList.Add(window);

            return window;
        }

        public T CreateWindow<T>(T template, Vector3 position, Quaternion rotation, Transform parent) where T : UIWindow
        {
            T window = Instantiate(template, position, rotation, parent);
            windowList.Add(window);

            return window;
        }

        public void ClearCursorObject()
        {
            eventSystem.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Reads the current EventSystem rather than the eventSystem field.
        /// </summary>
        public bool TryGetSelectedObject(out GameObject selectedObject)
        {
            selectedObject = EventSystem.current.currentSelectedGameObject;

            return selectedObject != null;
        }

        /// <summary>
        /// Closes menus and hides the HUD, the flash effect and the title card. It then hides shown
        /// texts and clears the prompt and caption windows.
        /// </summary>
        public void HideUI()
        {
            menuManager.CloseWindow();
            inGameHUD.Hide();
            flashController.Hide();
            titleCard.gameObject.SetActive(false);
            ClearText();
            textTutorialWindow.ClearPrompts();
            textCreditWindow.ClearPrompts();
            captionWindow.ClearChannels();
        }

        public void OpenMenuWindow()
        {
            menuManager.OpenWindow();
        }

        public void CloseWindows()
        {
            menuManager.CloseWindow();
        }

        /// <summary>
        /// Turns the title card on. If its object has a FadeImage component, the duration goes
        /// there; otherwise the component is just enabled.
        /// </summary>
        public void ShowTitleCard(float duration)
        {
            if (titleCard)
            {
                titleCard.gameObject.SetActive(true);

                if (titleCard.TryGetComponent(out FadeImage fadeImage))
                {
                    fadeImage.SetShowTime(duration);
                }
                else
                {
                    titleCard.enabled = true;
                }
            }
        }

        /// <summary>
        /// Channel 1 uses the HUD's flash controller. Channel 0, and any other index, uses the
        /// manager's own controller.
        /// </summary>
        public bool TryGetFlashController(int flashChannelIndex, out FlashController flashController)
        {
            switch (flashChannelIndex)
            {
                default:
                case 0:
                    flashController = this.flashController;
                    break;
                case 1:
                    flashController = InGameHUD.GetFlashController();
                    break;
            }

            if (flashController != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps text types to their prompt windows. Only Tutorial and Credit have one; every other
        /// type yields null.
        /// </summary>
        public T GetWindow<T>(UITextTypes textType) where T : UIWindow
        {
            switch (textType)
            {
                case UITextTypes.Tutorial:
                    return GetWindow<T>(UIWindowTypes.Tutorial);
                case UITextTypes.Credit:
                    return GetWindow<T>(UIWindowTypes.Credit);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the display registered for the type. If there is none, it instantiates one from
        /// the config under the tutorial window and caches it for later calls.
        /// </summary>
        public TextBehaviour GetText(UITextTypes textType)
        {
            if (!textDict.TryGetValue(textType, out TextBehaviour textWindow))
            {
                textWindow = Instantiate(config.GetTextWindow(textType), textTutorialWindow.RectTransform);
                textDict[textType] = textWindow;
            }

            return textWindow;
        }

        /// <summary>
        /// Turning tooltips off also hides any text that is showing now.
        /// </summary>
        public void SetTooltips(bool enabled)
        {
            showTooltips = enabled;

            if (!enabled)
            {
                ClearText();
            }
        }

        private void AddTextDisplay(UITextTypes textType, TextBehaviour textDisplay)
        {
            if(textDisplay == null)
            {
                return;
            }

            // A display object is registered under one type only. A second type that points to the
            // same object is skipped.
            if (textList.Contains(textDisplay))
            {
                return;
            }

            // Dictionary.Add throws on a repeated key. Each call in Awake uses a distinct type, so
            // that does not happen there.
            textDict.Add(textType, textDisplay);
            textList.Add(textDisplay);
        }

        private void SetTextDisplay(UITextTypes textType, bool shown)
        {
            if(textDict.TryGetValue(textType, out TextBehaviour textDisplay))
            {
                if (shown)
                {
                    textDisplay.Show();
                }
                else
                {
                    textDisplay.Hide();
                }
            }
        }

        public void ShowVersionText()
        {
            ShowText(this.versionInfo.GetVersionText(), UITextTypes.Version);
        }

        public void HideVersionText()
        {
            HideText(UITextTypes.Version);
        }

        public void HidePrompt(TextPrompt prompt)
        {

        }

        /// <summary>
        /// Passes a duration of zero, which the overload below turns into -1.
        /// </summary>
        public void ShowText(string text, UITextTypes textType)
        {
            ShowText(text, textType, 0f);
        }

        /// <summary>
        /// Returns silently while tooltips are off, and for tutorial text while tutorials are
        /// turned off in settings.
        /// </summary>
        public void ShowText(string text, UITextTypes textType, float duration)
        {
            if(!showTooltips)
            {
                return;
            }

            if (textType == UITextTypes.Tutorial && !settingsManager.Tutorials)
            {
                return;
            }

            TextBehaviour textDisplay = GetTextDisplay(textType);

            if (textDisplay)
            {
                // A duration of zero or less is passed to the display as -1.
                if (duration > 0f)
                {
                    textDisplay.Show(text, duration);
                }
                else
                {
                    textDisplay.Show(text, -1f);
                }
            }
        }

        /// <summary>
        /// Same gates as above, but the duration and fade flags are passed on unchanged.
        /// </summary>
        public void ShowText(string text, UITextTypes textType, float duration, bool fadeIn, bool fadeOut)
        {
            if (!showTooltips)
            {
                return;
            }

            if (textType == UITextTypes.Tutorial && !settingsManager.Tutorials)
            {
                return;
            }

            TextBehaviour textDisplay = GetTextDisplay(textType);

            if (textDisplay)
            {
                textDisplay.Show(text, duration, fadeIn, fadeOut);
            }
        }

        /// <summary>
        /// Only hides a display that reports it is showing.
        /// </summary>
        public void HideText(UITextTypes textType)
        {
            TextBehaviour textDisplay = GetTextDisplay(textType);

            if (textDisplay && textDisplay.IsShowing)
            {
                textDisplay.Hide();
            }
        }

        /// <summary>
        /// Hides every registered display that is showing, except the alpha disclaimer, which stays
        /// up.
        /// </summary>
        public void ClearText()
        {
            if (textList.Count > 0)
            {
                for (int i = 0; i < textList.Count; i++)
                {
                    if (textList[i].IsShowing)
                    {
                        if (textList[i] != text.alphaDisclaimerText)
                        {
                            textList[i].Hide();
                        }
                    }
                }
            }

            textTutorialWindow.ClearPrompts();
            textCreditWindow.ClearPrompts();
            captionWindow.ClearChannels();
        }

        /// <summary>
        /// Reads the inspector text settings directly rather than the lookup, so displays made by
        /// GetText are not returned here. Unknown types fall back to the tutorial display.
        /// </summary>
        private TextBehaviour GetTextDisplay(UITextTypes promptType)
        {
            switch (promptType)
            {
                case UITextTypes.Tutorial:
                    return text.tutorialText;
                case UITextTypes.Interact:
                    return text.interactText;
                case UITextTypes.Narrative:
                    return text.narrativeText;
                case UITextTypes.Version:
                    return text.versionText;
                case UITextTypes.AlphaDisclaimer:
                    return text.alphaDisclaimerText;
                default:
                    return text.tutorialText;
            }
        }


    }
}
