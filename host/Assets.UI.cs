using System;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Levels;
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
using Elnevel.Utility;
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
        private UIManager UI(Transform root)
        {
            GameObject canvasGo = Go("Canvas", root);
            canvasGo.AddComponent<RectTransform>();
            var canvas = canvasGo.AddComponent<Canvas>();
            Transform c = canvasGo.transform;

            var eventSystem = Child<EventSystem>(root, "EventSystem");
            var ui = Add<UIManager>(root.gameObject, ("mainCanvas", canvas), ("eventSystem", eventSystem),
                ("canvasGroup", canvasGo.AddComponent<CanvasGroup>()),
                ("config", Asset<UIWindowConfig>("UI Windows", ("tutorialText", TextTemplate("Tutorial Text")))));
            ui.menuCursor = Widget<MenuCursor>(c, "Menu Cursor");
            ui.flashController = Widget<FlashController>(c, "Flash");
            ui.titleCard = Widget<FadeImage>(c, "Title Card");
            ui.examinableUI = Window<ReadableWindow>(c, "Readable");
            ui.inGameHUD = Hud(c);
            ui.text.versionText = TextLine(c, "Version");
            ui.text.alphaDisclaimerText = TextLine(c, "Alpha Disclaimer");
            ui.text.tutorialText = TextLine(c, "Tutorial");
            ui.text.interactText = TextLine(c, "Interact");
            ui.text.narrativeText = TextLine(c, "Narrative");
            Set(ui, "fadeFX", Widget<FadeImage>(c, "Fade"));
            var mirror = Widget<MirrorTransitionController>(c, "Mirror");
            ((RawImage)Get(mirror, "target")).material = new Material((Shader)null) { name = "Mirror" };
            Set(ui, "mirrorFX", mirror);
            Set(ui, "textTutorialWindow", Window<TextPromptWindow>(c, "Tutorial Window"));
            Set(ui, "textCreditWindow", Window<TextPromptWindow>(c, "Credit Window"));
            Set(ui, "actionLogWindow", Window<ActionLogWindow>(c, "Action Log",
                ("textLinePrefab", TextTemplate("Action Log Line")), ("textField", TextLine(c, "Action Log Text"))));
            Set(ui, "captionWindow", Window<CaptionWindow>(c, "Captions"));
            Set(ui, "earlyAccessEndWindow", Window<UIWindow>(c, "Early Access End"));
            Set(ui, "journal", Window<JournalUI>(c, "Journal"));
            ui.menuManager = Menus(c);
            return ui;
        }

        private MenuManager Menus(Transform canvas)
        {
            // The manager stays awake on its own object to listen for Escape while closed; it shows
            // and hides the canvas on its child, which holds the menus.
            GameObject root = Go("Menus", canvas);
            root.AddComponent<RectTransform>();
            GameObject canvasGo = Go("Menus Canvas", root.transform);
            canvasGo.AddComponent<RectTransform>();
            var menus = Widgets(Add<MenuManager>(root, ("canvas", canvasGo.AddComponent<Canvas>()),
                ("updateMode", UIWindowUpdateMode.Open | UIWindowUpdateMode.Closed)));
            Transform m = canvasGo.transform;
            menus.newGameMenu = NewGame(m);
            menus.loadGameMenu = SaveSlots(Window<LoadGameMenu>(m, "Load Game"));
            Set(menus.loadGameMenu, "quickSaveSlotPanel", SlotPanel(menus.loadGameMenu.transform, "Quicksave Slot"));
            menus.loadGameMenu.title = Go("Title", menus.loadGameMenu.transform);
            menus.loadGameMenu.noSaveTitle = Go("No Save Title", menus.loadGameMenu.transform);
            menus.saveGameMenu = SaveSlots(Window<SaveGameMenu>(m, "Save Game"));
            menus.pauseMenu = Window<PauseMenu>(m, "Pause");
            menus.settingsMenu = Window<SettingsMenu>(m, "Settings");
            menus.brightnessMenu = Window<BrightnessMenu>(m, "Brightness");
            menus.titleConfirmWindow = Window<TitleConfirmWindow>(m, "Title Confirm");
            menus.quitConfirmWindow = Window<QuitConfirmWindow>(m, "Quit Confirm");
            Set(menus, "backgroundVignette", Widget<FadeImage>(m, "Vignette"));
            Set(menus, "soundSource", Source(root.transform, "Menu Sound"));
            return menus;
        }

        /// <summary>The New Game window: a button a difficulty, and the texts its choice tags.</summary>
        private NewGameMenu NewGame(Transform menus)
        {
            var menu = Window<NewGameMenu>(menus, "New Game");
            Transform t = menu.transform;
            var buttons = menu.difficulty.buttons;
            buttons.easyButton = DifficultyButton(menu, t, "Easy", 0);
            buttons.normalButton = DifficultyButton(menu, t, "Normal", 1);
            buttons.hardButton = DifficultyButton(menu, t, "Hard", 2);
            buttons.expertButton = DifficultyButton(menu, t, "Expert", 3);
            menu.difficulty.promptText = TextLine(t, "Prompt");
            menu.difficulty.descriptText = LocalizedLine(t, "Description", "DIFFICULTY_DESCRIPTION");
            menu.difficulty.featuresText = LocalizedLine(t, "Features", "DIFFICULTY_FEATURES");
            return menu;
        }

        private static MenuButton DifficultyButton(NewGameMenu menu, Transform parent, string name, int index)
        {
            GameObject go = Go(name, parent);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            var button = Widgets(Add<MenuButton>(go, ("label", TextLine(go.transform, "Label"))));
            button.Button.onClick.AddListener(() => menu.SelectDifficulty(index));
            return button;
        }

        /// <summary>A text line whose content a LocalizedText looks up by id (plus the tags appended to it).</summary>
        private static TextBehaviour LocalizedLine(Transform parent, string name, string contentId)
        {
            TextBehaviour text = TextLine(parent, name);
            var localizer = Add<LocalizedText>(text.gameObject, ("contentId", contentId), ("contentType", LanguageDataTypes.Menus));
            Set(text, "localizer", localizer);
            return text;
        }

        /// <summary>The save slot panels and the modal prompt the load and save menus hold.</summary>
        private T SaveSlots<T>(T menu) where T : MenuWindow
        {
            Transform t = menu.transform;
            Set(menu, "modalPrompt", Widget<ModalPrompt>(t, "Modal Prompt"));
            Set(menu, "modalSlotPanel", SlotPanel(t, "Modal Slot"));
            Set(menu, "saveSlotTemplate", SlotPanel(prefabs, "Save Slot"));
            Set(menu, "emptySlotTemplate", SlotPanel(prefabs, "Empty Slot"));
            return menu;
        }

        /// <summary>A save slot panel with the text lines it fills from a save file.</summary>
        private static SaveSlotPanel SlotPanel(Transform parent, string name)
        {
            var panel = Widget<SaveSlotPanel>(parent, name);
            foreach (string text in new[] { "slotLabel", "slotIndex", "fileName", "fileDescription", "fileDifficulty", "fileVersion", "compatibilityText" })
                Set(panel, text, TextLine(panel.transform, text));
            return panel;
        }
    }
}
