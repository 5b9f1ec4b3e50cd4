/*
 * Builds the GameManager prefab's UI in code: a main canvas with the HUD, text lines, fade and
 * mirror effects and message windows, owned by a UIManager on the root, then a MenuManager whose
 * menus each come from Menu as an always-active object with its content under a canvas child.
 * Controls are wired with persistent listeners naming a target and its method, mostly via nameof,
 * and fields not exposed publicly are filled with Set and read with Get by name. Order matters:
 * the brightness menu precedes settings, each settings tab's window precedes its options, and
 * slider arrows precede the colour group's hooks.
 */
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Input;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Research;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.UI.Journal;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The UI on the GameManager prefab: windows and menus.</summary>
    internal sealed partial class Assets
    {
        /// <summary>
        /// The main canvas is built first so every later widget, text line and window can be
        /// parented to it; the UIManager goes on the root object itself, beside the EventSystem
        /// child, and receives the canvas, the event system, a CanvasGroup added to the canvas
        /// object and a window config asset whose tutorial text uses the Tutorial Text template.
        /// </summary>
        private UIManager UI(Transform root)
        {
            GameObject canvasGo = Go("Canvas", root);
            canvasGo.AddComponent<RectTransform>();
            var canvas = canvasGo.AddComponent<Canvas>();
            // c is the parent of everything the UIManager shows; the menus built at the end nest
            // canvases of their own under it.
            Transform c = canvasGo.transform;

            var eventSystem = Child<EventSystem>(root, "EventSystem");
            var ui = Add<UIManager>(root.gameObject, ("mainCanvas", canvas), ("eventSystem", eventSystem),
                ("canvasGroup", canvasGo.AddComponent<CanvasGroup>()),
                ("config", Asset<UIWindowConfig>("UI Windows", ("tutorialText", TextTemplate("Tutorial Text")))));
            // Public references are assigned directly, while fields such as fadeFX, mirrorFX and
            // the windows below go through Set by name.
            ui.menuCursor = Widget<MenuCursor>(c, "Menu Cursor");
            ui.flashController = Widget<FlashController>(c, "Flash");
            ui.titleCard = Widget<FadeImage>(c, "Title Card");
            ui.examinableUI = Window<ReadableWindow>(c, "Readable");
            ui.inGameHUD = Hud(c);
            // The five text lines fill the UIManager's text group, each a TextLine built straight
            // under the main canvas.
            ui.text.versionText = TextLine(c, "Version");
            ui.text.alphaDisclaimerText = TextLine(c, "Alpha Disclaimer");
            ui.text.tutorialText = TextLine(c, "Tutorial");
            ui.text.interactText = TextLine(c, "Interact");
            ui.text.narrativeText = TextLine(c, "Narrative");
            Set(ui, "fadeFX", Widget<FadeImage>(c, "Fade"));
            // The mirror transition's RawImage, read back from its target field, gets a material
            // of its own named Mirror before the controller is handed to the UIManager.
            var mirror = Widget<MirrorTransitionController>(c, "Mirror");
            ((RawImage)Get(mirror, "target")).material = new Material((Shader)null) { name = "Mirror" };
            Set(ui, "mirrorFX", mirror);
            Set(ui, "textTutorialWindow", Window<TextPromptWindow>(c, "Tutorial Window"));
            Set(ui, "textCreditWindow", Window<TextPromptWindow>(c, "Credit Window"));
            // The action log gets both a line template to copy from and a text field of its own,
            // each built here.
            Set(ui, "actionLogWindow", Window<ActionLogWindow>(c, "Action Log",
                ("textLinePrefab", TextTemplate("Action Log Line")), ("textField", TextLine(c, "Action Log Text"))));
            Set(ui, "captionWindow", Window<CaptionWindow>(c, "Captions"));
            Set(ui, "earlyAccessEndWindow", Window<UIWindow>(c, "Early Access End"));
            // Built last, under the same canvas c as the HUD and the windows.
            ui.menuManager = Menus(c);
            return ui;
        }

        /// <summary>
        /// Builds the menu manager and every menu it references; Brightness is built before
        /// Settings because the settings video tab stores it, and Pause is handed the manager.
        /// </summary>
        private MenuManager Menus(Transform canvas)
        {
            // The manager stays awake on its own object to listen for Escape while closed; its
            // canvas is the backdrop. The menus sit beside it, each with a canvas of its own that
            // opening switches on, so they wake with the prefab: Start Game reads the New Game
            // menu's choice before that menu was ever opened.
            GameObject root = Go("Menus", canvas);
            root.AddComponent<RectTransform>();
            GameObject canvasGo = Go("Menus Canvas", root.transform);
            canvasGo.AddComponent<RectTransform>();
            // The manager's canvas is the Menus Canvas child, not the root, so the backdrop
            // vignette goes there while the menus are siblings of that child under root.
            var menus = Widgets(Add<MenuManager>(root, ("canvas", canvasGo.AddComponent<Canvas>()),
                ("updateMode", UIWindowUpdateMode.Open | UIWindowUpdateMode.Closed)));
            Transform m = root.transform;
            menus.brightnessMenu = Brightness(m);
            menus.newGameMenu = NewGame(m);
            menus.loadGameMenu = LoadGame(m);
            menus.saveGameMenu = SaveGame(m);
            // Settings takes the brightness menu assigned just above; built earlier, it would
            // receive a null reference.
            menus.settingsMenu = Settings(m, menus.brightnessMenu);
            menus.pauseMenu = Pause(m, menus);
            // Both confirm windows share one builder; only their method names differ, passed as
            // strings and so not checked at compile time.
            menus.titleConfirmWindow = Confirm<TitleConfirmWindow>(m, "Title Confirm", "Confirm", "Cancel");
            menus.quitConfirmWindow = Confirm<QuitConfirmWindow>(m, "Quit Confirm", "ConfirmQuit", "CancelQuit");
            // The vignette is the only widget placed under the manager's own canvas; the menu
            // sound source sits on the root.
            Set(menus, "backgroundVignette", Widget<FadeImage>(canvasGo.transform, "Vignette"));
            Set(menus, "soundSource", Source(root.transform, "Menu Sound"));
            return menus;
        }

        /// <summary>
        /// A menu window: the window's object stays active while closed (so it wakes with the
        /// prefab), and what it shows sits under its canvas child, which opening switches on.
        /// </summary>
        private static T Menu<T>(Transform parent, string name) where T : MenuWindow
        {
            // The component goes on the outer object and is given the inner canvas; builders that
            // follow place their content under menu.Canvas, so that content sits under the inner
            // child.
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            GameObject canvasGo = Go(name + " Canvas", go.transform);
            canvasGo.AddComponent<RectTransform>();
            var menu = Add<T>(go, ("canvas", canvasGo.AddComponent<Canvas>()));
            return Widgets(menu, canvasGo.transform);
        }

        /// <summary>A button whose On Click list calls one method of the target (with a fixed argument when given).</summary>
        private static Button OnClick(Transform parent, string name, UnityEngine.Object target, string method, object argument = null)
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            // Any non-null argument, such as a save slot panel, takes the overload that binds that
            // fixed value for every click; null binds the method with no argument.
            if (argument == null) button.onClick.AddPersistentListener(target, method);
            else button.onClick.AddPersistentListener(target, method, argument);
            return button;
        }

        /// <summary>A MenuButton: its Button's On Click presses it; it opens <paramref name="targetWindow"/> when given.</summary>
        private static MenuButton MenuButtonOn(Transform parent, string name, MenuWindow targetWindow = null)
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            // The Button and its Image exist before the MenuButton is added with its Label text
            // line and optional target window.
            go.AddComponent<Button>().targetGraphic = go.GetComponent<Image>();
            var button = Widgets(Add<MenuButton>(go, ("label", TextLine(go.transform, "Label")), ("targetWindow", targetWindow)));
            // PressButton is wired on the Button so a click runs the MenuButton; calls added later
            // with OnPress go on the MenuButton's own OnButtonPress event, not on the Button.
            button.Button.onClick.AddPersistentListener(button, "PressButton");
            return button;
        }

        /// <summary>Adds a call to a MenuButton's On Button Press list.</summary>
        private static void OnPress(MenuButton button, UnityEngine.Object target, string method, object argument = null)
        {
            var onPress = (UnityEngine.Events.UnityEvent)Get(button, "OnButtonPress");
            // A fixed argument such as Easy's difficulty index 0 is boxed, not null, so it takes
            // the binding overload and 0 reaches SelectDifficulty.
            if (argument == null) onPress.AddPersistentListener(target, method);
            else onPress.AddPersistentListener(target, method, argument);
        }

        /// <summary>The New Game window: a button a difficulty, the texts its choice tags, and on to brightness.</summary>
        private NewGameMenu NewGame(Transform menus)
        {
            // The four difficulty buttons pass their index, 0 for Easy up to 3 for Expert;
            // Continue opens the brightness step and Back uses the shared OnPressBack.
            var menu = Menu<NewGameMenu>(menus, "New Game");
            Transform t = menu.Canvas.transform;
            var buttons = menu.difficulty.buttons;
            buttons.easyButton = DifficultyButton(menu, t, "Easy", 0);
            buttons.normalButton = DifficultyButton(menu, t, "Normal", 1);
            buttons.hardButton = DifficultyButton(menu, t, "Hard", 2);
            buttons.expertButton = DifficultyButton(menu, t, "Expert", 3);
            menu.difficulty.promptText = TextLine(t, "Prompt");
            // Description and features use LocalizedLine, so their text comes from the Menus
            // language data by id, while the prompt is a plain text line.
            menu.difficulty.descriptText = LocalizedLine(t, "Description", "DIFFICULTY_DESCRIPTION");
            menu.difficulty.featuresText = LocalizedLine(t, "Features", "DIFFICULTY_FEATURES");
            OnClick(t, "Continue", menu, nameof(NewGameMenu.OpenBrightnessMenu));
            OnClick(t, "New Game Back", menu, nameof(MenuWindow.OnPressBack));
            return menu;
        }

        /// <summary>
        /// Only the MenuButton's OnButtonPress carries the index; its Button's On Click runs
        /// PressButton as for every MenuButtonOn.
        /// </summary>
        private static MenuButton DifficultyButton(NewGameMenu menu, Transform parent, string name, int index)
        {
            MenuButton button = MenuButtonOn(parent, name);
            OnPress(button, menu, nameof(NewGameMenu.SelectDifficulty), index);
            return button;
        }

        /// <summary>The gamma step: a slider, back to the difficulty choice or on (into the game when it is the new game's step).</summary>
        private static BrightnessMenu Brightness(Transform menus)
        {
            var menu = Menu<BrightnessMenu>(menus, "Brightness");
            Transform t = menu.Canvas.transform;
            var slider = Add<Slider>(Go("Gamma", t));
            // Only the minimum changes, so the gamma slider runs from -1 to the Slider's default
            // maximum of 1.
            slider.minValue = -1f;
            Set(menu, "gammaSlider", slider);
            // The left and right controls are plain Buttons that also fill the menu's leftButton
            // and rightButton fields, each calling one BrightnessMenu method.
            Set(menu, "leftButton", OnClick(t, "Brightness Back", menu, nameof(BrightnessMenu.OnPressLeft)));
            Set(menu, "rightButton", OnClick(t, "Brightness Continue", menu, nameof(BrightnessMenu.OnPressRight)));
            return menu;
        }

        /// <summary>The pause menu's buttons, as its On Click lists call the PauseMenu.</summary>
        private static PauseMenu Pause(Transform menus, MenuManager manager)
        {
            var menu = Menu<PauseMenu>(menus, "Pause");
            Transform t = menu.Canvas.transform;
            // Each button calls one PauseMenu method and none carries an argument.
            OnClick(t, "Resume", menu, nameof(PauseMenu.PressResume));
            OnClick(t, "Load Game", menu, nameof(PauseMenu.PressLoad));
            OnClick(t, "Settings", menu, nameof(PauseMenu.PressSettings));
            OnClick(t, "Quit to Title", menu, nameof(PauseMenu.PressReturnToTitleMenu));
            OnClick(t, "Quit Game", menu, nameof(PauseMenu.PressQuit));
            return menu;
        }

        /// <summary>A yes/no window whose buttons call its confirm and cancel methods.</summary>
        private static T Confirm<T>(Transform menus, string name, string confirm, string cancel) where T : MenuWindow
        {
            var menu = Menu<T>(menus, name);
            // Yes and No go under the inner canvas, beside whatever content the window gets later.
            OnClick(menu.Canvas.transform, "Yes", menu, confirm);
            OnClick(menu.Canvas.transform, "No", menu, cancel);
            return menu;
        }

        /// <summary>A text line whose content a LocalizedText looks up by id (plus the tags appended to it).</summary>
        private static TextBehaviour LocalizedLine(Transform parent, string name, string contentId)
        {
            TextBehaviour text = TextLine(parent, name);
            // The LocalizedText is added to the text line's own object and stored in its localizer
            // field; its content type is always Menus here.
            var localizer = Add<LocalizedText>(text.gameObject, ("contentId", contentId), ("contentType", LanguageDataTypes.Menus));
            Set(text, "localizer", localizer);
            return text;
        }

        // ------------------------------------------------------------------ load and save menus

        private static LoadGameMenu LoadGame(Transform menus)
        {
            // SaveSlots runs first, so the modal prompt, slot list and both templates exist before
            // the quicksave panel is added; that panel is the only slot the load menu builds
            // itself, and it selects through the same SetTargetSaveSlot as the templates.
            var menu = SaveSlots(Menu<LoadGameMenu>(menus, "Load Game"), nameof(LoadGameMenu.SetTargetSaveSlot));
            Transform t = menu.Canvas.transform;
            var quick = SlotPanel(t, "Quicksave Slot", ("loadGameMenu", menu));
            SelectOnClick(quick, menu, nameof(LoadGameMenu.SetTargetSaveSlot));
            Set(menu, "quickSaveSlotPanel", quick);
            // title and noSaveTitle are bare objects under the inner canvas, with no text of their
            // own.
            menu.title = Go("Title", t);
            menu.noSaveTitle = Go("No Save Title", t);
            menu.loadButton = OnClick(t, "Load Selected", menu, nameof(LoadGameMenu.TryLoadGame));
            menu.deleteButton = OnClick(t, "Delete Selected", menu, nameof(LoadGameMenu.OpenDeletePrompt));
            menu.backButton = OnClick(t, "Load Back", menu, nameof(MenuWindow.OnPressBack));
            return menu;
        }

        private static SaveGameMenu SaveGame(Transform menus)
        {
            // Built like LoadGame but with no quicksave panel; its templates select through
            // SaveGameMenu.SetTargetSaveSlot.
            var menu = SaveSlots(Menu<SaveGameMenu>(menus, "Save Game"), nameof(SaveGameMenu.SetTargetSaveSlot));
            Transform t = menu.Canvas.transform;
            menu.title = Go("Title", t);
            menu.noSaveTitle = Go("No Save Title", t);
            menu.saveButton = OnClick(t, "Save Selected", menu, nameof(SaveGameMenu.TrySaveGame));
            menu.deleteButton = OnClick(t, "Delete Selected", menu, nameof(SaveGameMenu.OpenDeletePrompt));
            menu.backButton = OnClick(t, "Save Back", menu, nameof(MenuWindow.OnPressBack));
            return menu;
        }

        /// <summary>
        /// The slot list, the slot templates (inactive children the menu copies into the list, each
        /// a button that selects its slot) and the modal prompt the load and save menus hold.
        /// </summary>
        private static T SaveSlots<T>(T menu, string select) where T : MenuWindow
        {
            Transform t = menu.Canvas.transform;
            // Panels get a back reference under the field matching the menu type: a LoadGameMenu
            // fills loadGameMenu, and any other menu, here the save menu, fills saveGameMenu.
            string owner = menu is LoadGameMenu ? "loadGameMenu" : "saveGameMenu";
            Set(menu, "modalPrompt", Widget<ModalPrompt>(t, "Modal Prompt"));
            // The modal slot panel gets neither the owner reference nor a click listener, unlike
            // the templates below.
            Set(menu, "modalSlotPanel", SlotPanel(t, "Modal Slot"));
            GameObject list = Go("Slots", t);
            list.AddComponent<RectTransform>();
            Set(menu, "saveSlotScrollViewContent", list.transform);
            // Two passes: saveSlotTemplate becomes the Saved Slot panel and emptySlotTemplate the
            // Empty Slot panel, each wired to select, switched off and then stored in its field.
            foreach (string template in new[] { "saveSlotTemplate", "emptySlotTemplate" })
            {
                SaveSlotPanel panel = SlotPanel(t, template == "saveSlotTemplate" ? "Saved Slot" : "Empty Slot", (owner, menu));
                SelectOnClick(panel, menu, select);
                panel.gameObject.SetActive(false);
                Set(menu, template, panel);
            }
            return menu;
        }

        /// <summary>A slot panel that is a button: clicking it hands the panel to the menu's select method.</summary>
        private static void SelectOnClick(SaveSlotPanel panel, MenuWindow menu, string select)
        {
            // The panel is bound as the fixed argument, so the menu's select method receives the
            // very panel that was clicked.
            panel.gameObject.AddComponent<Button>().onClick.AddPersistentListener(menu, select, panel);
        }

        /// <summary>A save slot panel with the text lines it fills from a save file.</summary>
        private static SaveSlotPanel SlotPanel(Transform parent, string name, params (string field, object value)[] fields)
        {
            // The optional fields go straight to Widget; this is how a panel receives its owning
            // menu.
            var panel = Widget<SaveSlotPanel>(parent, name, fields);
            // Seven text lines, each named after the field it fills, are parented to the panel.
            foreach (string text in new[] { "slotLabel", "slotIndex", "fileName", "fileDescription", "fileDifficulty", "fileVersion", "compatibilityText" })
                Set(panel, text, TextLine(panel.transform, text));
            return panel;
        }

        // ------------------------------------------------------------------ settings

        /// <summary>
        /// The settings screen: a tab a sub-menu (a window with its select button), each option
        /// a MenuOption whose toggle, slider or dropdown hands its value on, the key bindings
        /// window under the controls tab, and Apply and Back.
        /// </summary>
        private SettingsMenu Settings(Transform menus, BrightnessMenu brightness)
        {
            var menu = Menu<SettingsMenu>(menus, "Settings");
            Transform t = menu.Canvas.transform;
            // Apply and Back sit on the settings canvas beside the tab buttons; Back calls
            // CloseWindow.
            OnClick(t, "Apply", menu, nameof(SettingsMenu.PressApply));
            OnClick(t, "Settings Back", menu, nameof(SettingsMenu.CloseWindow));

            // Each tuple is (field, label, control, min, max); toggles ignore min and max, and for
            // 'D' max is the choice count, so actionLog's 0, 2 gives two choices.
            Options(Tab(menu, "gameplayMenu", "Gameplay"),
                ("tutorials", "Tutorials", 'T', 0, 0), ("allowQuicksave", "Allow Quicksave", 'T', 0, 0),
                ("crosshair", "Crosshair", 'T', 0, 0), ("actionLog", "Action Log", 'D', 0, 2),
                ("highlights", "Highlights", 'T', 0, 0), ("highlightBrightness", "Highlight Brightness", 'S', 0, 1),
                ("highlightColor", "Highlight Color", 'C', 0, 1), ("inventoryGridOpacity", "Inventory Grid Opacity", 'S', 0, 1),
                ("inventorySelectOpacity", "Inventory Select Opacity", 'S', 0, 1), ("visionCones", "Vision Cones", 'D', 0, 3),
                ("seasonalContent", "Seasonal Content", 'T', 0, 0), ("developerConsole", "Developer Console", 'T', 0, 0));
            // 'I' sliders step by whole increments: field of view runs from 60 to 120 and
            // framerate from 30 to 240.
            Options(Tab(menu, "cameraMenu", "Camera"),
                ("fieldOfView", "Field Of View", 'I', 60, 120), ("viewSensitivity", "Look Sensitivity", 'S', 0.1f, 5),
                ("viewInvertY", "Invert Y", 'T', 0, 0), ("viewSmoothing", "Look Smoothing", 'T', 0, 0),
                ("viewBobAmount", "View Bob", 'S', 0, 1), ("viewSwayAmount", "View Sway", 'S', 0, 1));
            // The video and controls sub-menus are kept because fields beyond their options are
            // filled once Options returns.
            object video = Options(Tab(menu, "videoMenu", "Video"),
                ("display", "Display", 'P', 0, 0), ("resolution", "Resolution", 'R', 0, 0),
                ("fullscreen", "Fullscreen", 'D', 0, 3), ("brightness", "Brightness", 'S', -1, 1),
                ("contrast", "Contrast", 'S', -1, 1), ("gamma", "Gamma", 'S', -1, 1), ("vsync", "VSync", 'T', 0, 0),
                ("framerate", "Framerate", 'I', 30, 240), ("antialiasing", "Antialiasing", 'D', 0, 4),
                ("textureFiltering", "Texture Filtering", 'D', 0, 3), ("anisotropicFiltering", "Anisotropic Filtering", 'T', 0, 0),
                ("lightmapResolution", "Lightmap Resolution", 'D', 0, 4), ("lightFlares", "Light Flares", 'T', 0, 0),
                ("dynamicShadowQuality", "Shadow Quality", 'D', 0, 4), ("shadowProjectorQuality", "Projected Shadow Quality", 'D', 0, 4),
                ("shadowProjectorDistance", "Projected Shadow Distance", 'D', 0, 3), ("weatherQuality", "Weather Quality", 'D', 0, 3));
            Set(video, "brightnessMenu", brightness);
            // The Calibrate Brightness button is placed in the video tab's window but calls the
            // settings menu, not the tab.
            OnClick(((MenuWindow)Get(video, "window")).Canvas.transform, "Calibrate Brightness", menu, nameof(SettingsMenu.OpenBrightnessMenu));
            // speakerMode's 0, 6 gives six dropdown choices, 0 to 5; the volumes are 0 to 1
            // sliders.
            Options(Tab(menu, "audioMenu", "Audio"),
                ("speakerMode", "Speaker Mode", 'D', 0, 6), ("masterVolume", "Master Volume", 'S', 0, 1),
                ("sfxVolume", "Effects Volume", 'S', 0, 1), ("vocalVolume", "Voice Volume", 'S', 0, 1),
                ("ambienceVolume", "Ambience Volume", 'S', 0, 1), ("musicVolume", "Music Volume", 'S', 0, 1),
                ("subtitleMode", "Subtitles", 'D', 0, 3));
            object controls = Options(Tab(menu, "controlsMenu", "Controls"),
                ("gamepad", "Gamepad", 'T', 0, 0), ("sneakToggle", "Toggle Sneak", 'T', 0, 0),
                ("crouchToggle", "Toggle Crouch", 'T', 0, 0), ("switchWeaponDraw", "Switch Weapon Draw", 'T', 0, 0));
            // The key bindings window is built under the settings canvas, not under the controls
            // tab's window, while its Key Bindings opener is placed in the tab window.
            Set(controls, "inputMappingMenu", KeyBindings(menu, t));
            OnClick(((MenuWindow)Get(controls, "window")).Canvas.transform, "Key Bindings", menu, nameof(SettingsMenu.ShowInputMappingMenu));
            return menu;
        }

        /// <summary>A settings tab: its window and the button that opens it; gives the sub-menu.</summary>
        private static object Tab(SettingsMenu settings, string field, string name)
        {
            // The sub-menu object already exists on SettingsMenu and is fetched by field name; Tab
            // fills its window and button fields and returns it for Options to fill.
            object sub = Get(settings, field);
            Transform t = settings.Canvas.transform;
            // The tab window is built under the settings canvas, so it is a sibling of the other
            // tabs and of their buttons.
            var window = Menu<MenuWindow>(t, name + " Tab");
            // The same MenuButton fills three references: the window's selectButton, the
            // sub-menu's button and, as its Button, the sub-menu's selectButton.
            MenuButton button = MenuButtonOn(t, name, window);
            Set(window, "selectButton", button);
            Set(sub, "window", window);
            Set(sub, "button", button);
            Set(sub, "selectButton", button.Button);
            Set(sub, "menuObj", window.gameObject);
            return sub;
        }

        /// <summary>
        /// The options of a tab, each (field, label, control, min, max): 'T' a toggle, 'S' a slider,
        /// 'I' a slider of whole numbers, 'D' a dropdown of max choices, 'C' a red, green and blue
        /// slider group, 'P' the display and 'R' the resolution selector.
        /// </summary>
        private static object Options(object sub, params (string field, string label, char control, float min, float max)[] options)
        {
            // The window must already be set by Tab; each option's field receives the MenuOption
            // built for it inside that window.
            Transform t = ((MenuWindow)Get(sub, "window")).Canvas.transform;
            foreach (var o in options) Set(sub, o.field, Option(t, o.label, o.control, o.min, o.max));
            return sub;
        }

        private static MenuOption Option(Transform parent, string label, char control, float min, float max)
        {
            GameObject go = Go(label + " Option", parent);
            go.AddComponent<RectTransform>();
            // Every option has a Header text line; the control after it depends on the char, and
            // any other char leaves the option with only its header.
            var option = Add<MenuOption>(go, ("headerText", TextLine(go.transform, "Header")));
            Transform t = go.transform;
            switch (control)
            {
                case 'T':
                    // the value button flips the toggle, which hands the new value to the option
                    var toggle = Add<MenuToggle>(Go("Toggle", t));
                    MenuButton value = MenuButtonOn(toggle.transform, label);
                    Set(value, "valueText", TextLine(value.transform, "Value"));
                    // The toggle owns the value button, whose press calls OnPressElement; the
                    // toggle's bool event in turn calls SetBoolValue on the option.
                    OnPress(value, toggle, nameof(MenuToggle.OnPressElement));
                    Set(toggle, "valueButton", value);
                    ((UnityEngine.Events.UnityEvent<bool>)Get(toggle, "OnToggleChanged")).AddPersistentListener(option, nameof(MenuOption.SetBoolValue));
                    Set(option, "toggles", new[] { toggle });
                    break;
                case 'S':
                case 'I':
                    // 'S' and 'I' share one slider builder; 'I' differs by reporting through
                    // SetFloatToIntValue and by the whole steps and rounding SliderControl sets.
                    var menuSlider = SliderControl(t, label, min, max, control == 'I');
                    ((UnityEngine.Events.UnityEvent<float>)Get(menuSlider, "OnSliderChanged"))
                        .AddPersistentListener(option, control == 'I' ? nameof(MenuOption.SetFloatToIntValue) : nameof(MenuOption.SetFloatValue));
                    Set(option, "sliders", new[] { menuSlider });
                    break;
                case 'C':
                    // each arrow steps its slider, then the group hands the colour to the option
                    var group = Add<MenuSliderGroup>(Go("Color", t));
                    var channels = new[] { "Red", "Green", "Blue" };
                    var sliders = new MenuSlider[channels.Length];
                    for (int i = 0; i < channels.Length; i++)
                    {
                        // Each channel slider uses the option's own range, 0 to 1 for Highlight
                        // Color, and is named after the label plus the channel.
                        sliders[i] = SliderControl(group.transform, label + " " + channels[i], min, max, false);
                        // Both arrows of each channel also press HasChangedValue on the group,
                        // after the slider's own step call added in SliderControl.
                        OnPress((MenuButton)Get(sliders[i], "leftArrowButton"), group, nameof(MenuSliderGroup.HasChangedValue));
                        OnPress((MenuButton)Get(sliders[i], "rightArrowButton"), group, nameof(MenuSliderGroup.HasChangedValue));
                    }
                    Set(group, "sliders", sliders);
                    ((UnityEngine.Events.UnityEvent<Color>)Get(group, "OnSliderGroupChangedColor")).AddPersistentListener(option, nameof(MenuOption.SetColorValue));
                    Set(option, "sliderGroup", group);
                    break;
                case 'P':
                case 'R':
                    // the screen's displays or resolutions in a dropdown, the arrows step through them
                    GameObject selectorGo = Go(label + " Dropdown", t);
                    selectorGo.AddComponent<RectTransform>();
                    var list = selectorGo.AddComponent<TMP_Dropdown>();
                    // Display and resolution differ only in selector type, the event that reaches
                    // the option and the arrow buttons, which only resolution gets.
                    bool resolution = control == 'R';
                    var selector = Add<MenuResolutionSelector>(selectorGo, ("dropdown", list),
                        ("selectorType", resolution ? MenuResolutionSelector.SelectorType.Resolution : MenuResolutionSelector.SelectorType.Display));
                    // A dropdown change reaches the selector's HasChangedValue, and the selector's
                    // own event then carries the chosen resolution or display index to the option.
                    list.onValueChanged.AddPersistentListener(selector, nameof(MenuResolutionSelector.HasChangedValue));
                    if (resolution)
                    {
                        ((UnityEngine.Events.UnityEvent<Resolution>)Get(selector, "OnResolutionChanged")).AddPersistentListener(option, nameof(MenuOption.SetResolutionValue));
                        // The arrow buttons are plain Buttons placed beside the dropdown under the
                        // option object.
                        OnClick(t, label + " -", selector, nameof(MenuResolutionSelector.SetPreviousResolution));
                        OnClick(t, label + " +", selector, nameof(MenuResolutionSelector.SetNextResolution));
                    }
                    else ((UnityEngine.Events.UnityEvent<int>)Get(selector, "OnDisplayChanged")).AddPersistentListener(option, nameof(MenuOption.SetDisplayValue));
                    Set(option, resolution ? "resolution" : "display", selector);
                    break;
                case 'D':
                    // the dropdown's choice goes through the menu dropdown to the option
                    GameObject dropdownGo = Go(label + " Dropdown", t);
                    dropdownGo.AddComponent<RectTransform>();
                    var dropdown = dropdownGo.AddComponent<TMP_Dropdown>();
                    // max counts entries labelled by their index: Fullscreen's 0, 3 gives 0, 1 and
                    // 2, the cast dropping any fraction; min is not used here.
                    for (int i = 0; i < (int)max; i++) dropdown.options.Add(new TMP_Dropdown.OptionData(i.ToString()));
                    var menuDropdown = Add<MenuDropdown>(dropdownGo, ("dropdown", dropdown), ("valueText", TextLine(dropdownGo.transform, "Value")));
                    // The dropdown's change goes to MenuDropdown.HasChangedValue, whose
                    // OnDropdownChanged event then calls SetIntValue on the option.
                    dropdown.onValueChanged.AddPersistentListener(menuDropdown, nameof(MenuDropdown.HasChangedValue));
                    ((UnityEngine.Events.UnityEvent<int>)Get(menuDropdown, "OnDropdownChanged")).AddPersistentListener(option, nameof(MenuOption.SetIntValue));
                    Set(option, "dropdowns", new[] { menuDropdown });
                    break;
            }
            return option;
        }

        /// <summary>A slider with its value text and arrows: the arrows step it, it shows its value and reports it.</summary>
        private static MenuSlider SliderControl(Transform parent, string label, float min, float max, bool whole)
        {
            // Whole-number sliders step by 5 and round to 0 places, others by 0.1 and to 2 places:
            // View Bob's 0 to 1 spans ten steps, Framerate's 30 to 240 spans 42.
            var menuSlider = Add<MenuSlider>(Go(label + " Control", parent), ("increment", whole ? 5f : 0.1f), ("roundPlaceValue", whole ? 0 : 2));
            Set(menuSlider, "valueText", TextLine(menuSlider.transform, "Value"));
            var slider = Add<Slider>(Go(label + " Slider", menuSlider.transform));
            slider.maxValue = max;
            slider.minValue = min;
            // The raw slider reports to MenuSlider.HasChangedValue, and the two arrow MenuButtons
            // decrement and increment it through their OnButtonPress events.
            slider.onValueChanged.AddPersistentListener(menuSlider, nameof(MenuSlider.HasChangedValue));
            MenuButton less = MenuButtonOn(menuSlider.transform, label + " -");
            MenuButton more = MenuButtonOn(menuSlider.transform, label + " +");
            OnPress(less, menuSlider, nameof(MenuSlider.DecrementSliderValue));
            OnPress(more, menuSlider, nameof(MenuSlider.IncrementSliderValue));
            Set(menuSlider, "slider", slider);
            // The arrows are stored in leftArrowButton and rightArrowButton, which the colour case
            // reads back to hook its group.
            Set(menuSlider, "leftArrowButton", less);
            Set(menuSlider, "rightArrowButton", more);
            return menuSlider;
        }

        /// <summary>
        /// The key bindings window: an entry an action (copied from the entry prefab into the list
        /// when the window starts), the prompt shown while it waits for a key, reset and back.
        /// </summary>
        private InputMappingMenu KeyBindings(SettingsMenu settings, Transform parent)
        {
            var menu = Menu<InputMappingMenu>(parent, "Key Bindings Window");
            Transform t = menu.Canvas.transform;
            // keybindParent is a bare object under the inner canvas, and bindPromptPopUp is a bare
            // object whose only child is the prompt text.
            menu.keybindParent = Go("Bindings", t).transform;
            menu.keybindPrefab = KeybindEntry();
            menu.bindPromptPopUp = Go("Bind Prompt", t);
            menu.bindPrompt = TextLine(menu.bindPromptPopUp.transform, "Prompt").GetComponent<TextMeshProUGUI>();
            OnClick(t, "Reset Bindings", menu, nameof(InputMappingMenu.ResetDefaultBinds));
            // Back calls the settings menu's CloseInputMappingMenu rather than a method on this
            // window.
            OnClick(t, "Bindings Back", settings, nameof(SettingsMenu.CloseInputMappingMenu));
            return menu;
        }

        /// <summary>The key binding entry prefab: the action's localized name, its key, and a button that waits for a new key.</summary>
        private KeybindButton KeybindEntry()
        {
            // The entry is built with Prefab rather than under the canvas, so it stands apart from
            // the menu hierarchy; its header is a localized line whose LocalizedText the entry
            // keeps as nameLocalizer.
            GameObject go = Prefab("Keybind");
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            TextBehaviour header = LocalizedLine(go.transform, "Action", "");
            var entry = Add<KeybindButton>(go, ("nameLocalizer", header.GetComponent<LocalizedText>()),
                ("header", header.GetComponent<TextMeshProUGUI>()), ("value", TextLine(go.transform, "Key").GetComponent<TextMeshProUGUI>()),
                ("button", button));
            // Clicking an entry calls TryAssignBind on that entry itself.
            button.onClick.AddPersistentListener(entry, nameof(KeybindButton.TryAssignBind));
            return entry;
        }
    }
}
