using System.IO;
using System.Linq;
using System.Reflection;
using Elnevel.UI;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The in-game menus and HUD, as a player reaches them while playing.</summary>
    public class UI2MenuTests
    {
        private static MenuManager Menus => GameManager.UIManager.MenuManager;
        private static InGameHUD Hud => GameManager.UIManager.inGameHUD;
        private static bool Crosshair => Hud.crosshair.targetImage.gameObject.activeSelf;

        /// <summary>A fresh level with the console closed.</summary>
        private static void Play()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
        }

        /// <summary>The menus closed and the game running again.</summary>
        private static void End()
        {
            Menus.CloseWindow();
            GameManager.SetPause(false);
            Game.Frames(2);
        }

        [Fact]
        public void EscapePausesTheGameAndEscapeAgainResumesIt()
        {
            Play();
            try
            {
                Assert.False(GameManager.IsPaused);

                Game.Console("!press Escape", 5);
                Assert.True(Menus.PauseMenu.IsOpen);
                Assert.True(GameManager.IsPaused);

                Game.Console("!press Escape", 5);
                Assert.False(Menus.PauseMenu.IsOpen);
                Assert.False(GameManager.IsPaused);
            }
            finally { End(); }
        }

        [Fact]
        public void LoadMenuListsTheSlotSavedBySavegame()
        {
            Play();
            try
            {
                var load = Menus.loadGameMenu;
                Game.Console("SAVEGAME 3", 5);
                Game.Console("!press Escape", 3);

                Game.Console("!press Escape", 5);   // the pause menu, then its Load button
                Menus.PauseMenu.PressLoad();
                Game.Frames(3);

                Assert.True(load.IsOpen);
                var panels = Object.FindObjectsOfType<SaveSlotPanel>().Where(p => p.transform.parent == null).ToList();
                Assert.Equal(10, panels.Count);
                var saved = Assert.Single(panels, p => p.GetSlot() == 3);
                Assert.StartsWith("Save Slot", saved.name);
                Assert.Equal("3", ((TextBehaviour)Get(saved, "slotIndex")).GetString());
                Game.Console("!press Escape", 5);
                Menus.PauseMenu.PressResume();
                Game.Frames(3);
                Assert.False(GameManager.IsPaused);
            }
            finally { End(); }
        }

        /// <summary>
        /// The settings screen's tabs and options as its prefab holds them (the host leaves them
        /// empty): each tab a window, each option a MenuOption of its own.
        /// </summary>
        private static SettingsMenu SettingsScreen()
        {
            SettingsMenu settings = Menus.settingsMenu;
            foreach (string tab in new[] { "gameplayMenu", "cameraMenu", "videoMenu", "audioMenu", "controlsMenu" })
            {
                object sub = Get(settings, tab);
                if (!(MenuWindow)Get(sub, "window")) Set(sub, "window", Elnevel.Host.Assets.Window<MenuWindow>(settings.transform, tab));
                foreach (FieldInfo f in sub.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                    if (f.FieldType == typeof(MenuOption) && !(MenuOption)f.GetValue(sub))
                        f.SetValue(sub, Elnevel.Host.Assets.Widget<MenuOption>(settings.transform, f.Name));
            }
            object video = Get(settings, "videoMenu"), controls = Get(settings, "controlsMenu");
            if (!(BrightnessMenu)Get(video, "brightnessMenu")) Set(video, "brightnessMenu", Menus.brightnessMenu);
            if (!(InputMappingMenu)Get(controls, "inputMappingMenu"))
                Set(controls, "inputMappingMenu", Elnevel.Host.Assets.Window<InputMappingMenu>(settings.transform, "Input Mapping"));
            return settings;
        }

        [Fact]
        public void SettingsScreenSavesAChangedFieldOfViewWhenClosed()
        {
            Game.Console("LEVEL " + Elnevel.Host.Assets.TitleLevel, 60);
            Game.Console("!press Escape", 5);
            SettingsMenu settings = SettingsScreen();
            SettingsManager manager = GameManager.SettingsManager;
            int fov = manager.FieldOfView;
            string ini = Path.Combine(Game.Root, "user.ini");

            Game.Console("!click Settings", 5);
            Assert.True(settings.IsOpen);
            var option = (MenuOption)Get(Get(settings, "cameraMenu"), "fieldOfView");
            option.SetIntValue(fov + 7);   // what its slider does when dragged
            Assert.Equal(fov, manager.FieldOfView);

            Game.Console("!press Escape", 5);
            Assert.False(settings.IsOpen);
            Assert.Equal(fov + 7, manager.FieldOfView);
            Assert.Contains("FieldOfView = " + (fov + 7), File.ReadAllLines(ini).Select(l => l.Trim()));

            manager.FieldOfView = fov;
            manager.SaveSettings();
        }

        [Fact]
        public void HudCommandForcesTheCrosshairAndTurnsTheHudOff()
        {
            Play();
            Hud.Hide(HUDFlags.Crosshair);
            Assert.False(Crosshair);

            Game.Console("HUD crosshair 1");
            Assert.True(Crosshair);
            Assert.True(GameManager.SettingsManager.Crosshair);
            Game.Console("HUD crosshair 0");
            Assert.False(Crosshair);

            Game.Console("HUD 0");
            Assert.False(Hud.gameObject.activeSelf);
            Game.Console("HUD 1");
            Assert.True(Hud.gameObject.activeSelf);
            Game.Console("CROSSHAIR 1");
        }
    }
}
