/*
 * Drives the title menus as a player would, through console `!click` and `!press` commands, and
 * checks what each step leaves behind: which menu is open, the active scene, the start method, the
 * difficulty reported by `DIFFICULTY`, the loaded save slot and the contents of user.ini. Each
 * test first calls `Title()`, so every click lands on the title scene with the console closed.
 * Tests that change state outliving them (difficulty, field of view, key bindings) restore it in a
 * `finally` block, even when an assertion fails. `IniValue` reads user.ini from disk, so its
 * checks see what was actually written there.
 */
using System.IO;
using System.Linq;
using Elnevel.Host;
using Elnevel.Input;
using Elnevel.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The menus as a player clicks through them from the title: new game, load, settings, key bindings, quit.</summary>
    public class UIMenuTests
    {
        private static MenuManager Menus => GameManager.UIManager.MenuManager;
        private static SettingsManager Settings => GameManager.SettingsManager;

        /// <summary>Back on the title scene, with the console closed.</summary>
        private static void Title()
        {
            // The level load gets 60 frames before Escape closes the console. The scene-name
            // assertion fails here, rather than later in a confusing click, if the title did not
            // load.
            Game.Console("LEVEL " + Assets.TitleLevel, 60);
            Game.Console("!press Escape", 5);
            Assert.Equal(Scenes.Title, SceneManager.GetActiveScene().name);
        }

        /// <summary>The value user.ini holds for a key ("Key = value" lines), or null.</summary>
        private static string IniValue(string key) =>
            File.ReadAllLines(Path.Combine(Game.Root, "user.ini")).Select(l => l.Split('=', 2))
                .Where(p => p.Length == 2 && p[0].Trim() == key).Select(p => p[1].Trim()).FirstOrDefault();

        [Fact]
        public void QuitAsksForConfirmationAndEscapeCancelsIt()
        {
            Title();
            Game.Console("!click Quit", 5);
            Assert.True(Menus.GetMenu(MenuTypes.QuitConfirm).IsOpen);

            // Escape while the confirmation is open closes it without quitting, so `QuitRequested`
            // must still be false afterwards.
            Game.Console("!press Escape", 5);

            Assert.False(Menus.GetMenu(MenuTypes.QuitConfirm).IsOpen);
            Assert.False(EngineLoop.QuitRequested);
        }

        /// <summary>
        /// The mirror's fade out on the title, where no player is (as a mirror that leads to the
        /// title ends its transition there), runs to its end.
        /// </summary>
        [Fact]
        public void TheMirrorsFadeOutOnTheTitleEndsAndCallsBack()
        {
            Title();
            MirrorTransitionController mirror = GameManager.UIManager.MirrorFX;
            bool ended = false;
            // The callback only flips a local flag, so `ended` being true after the frames run
            // shows the fade reached its end.
            mirror.FadeOut(1f, () => ended = true);
            Game.Frames(90);
            Assert.True(ended);
            Assert.False(mirror.IsInTransition);
        }

        [Fact]
        public void NewGameOnHardStartsTheFirstLevelOnHard()
        {
            Title();
            // Difficulty outlives the test, so the `finally` block puts it back to normal even
            // when an assertion fails.
            try
            {
                Game.Console("!click New Game", 3);
                Assert.True(Menus.newGameMenu.IsOpen);
                Game.Console("!click Hard", 3);
                Assert.Equal("For the wary. Every wound and every shot counts.", Menus.newGameMenu.difficulty.descriptText.GetString());

                Game.Console("!click Start Game", 300);

                Assert.Equal(Scenes.Play, SceneManager.GetActiveScene().name);
                Assert.Equal(GameStartupMethods.NewGame, GameStartBehaviour.LastStartMethod);
                Assert.Equal("Current difficulty level is 'Hard'.", Core.Run("DIFFICULTY"));
            }
            finally { Core.Run("DIFFICULTY normal"); }
        }

        [Fact]
        public void LoadGameListsTheSavedSlotsAndLoadsTheOneClicked()
        {
            Core.Play();
            Game.Console("SAVEGAME 1", 5);
            Game.Console("SAVEGAME 2", 5);
            Title();

            Game.Console("!click Load Game", 5);
            Assert.True(Menus.loadGameMenu.IsOpen);
            // Only panels named "Saved Slot..." are listed saves; slots 1 and 2 exist because of
            // the `SAVEGAME` commands above.
            var saved = Object.FindObjectsOfType<SaveSlotPanel>().Where(p => p.name.StartsWith("Saved Slot")).ToList();
            Assert.Contains(saved, p => p.GetSlot() == 1);
            // the slot's button, as !click presses it (every listed slot is a copy of one template, so of one name)
            saved.Single(p => p.GetSlot() == 2).GetComponent<Button>().Press();
            // Two frames let the selection take effect before "Load Selected" is clicked.
            Game.Frames(2);
            Game.Console("!click Load Selected", 200);

            Assert.Equal(GameStartupMethods.LoadSave, GameStartBehaviour.LastStartMethod);
            Assert.Equal(Scenes.Play, SceneManager.GetActiveScene().name);
            // Slot 2, the one pressed, is current, not slot 1, so the click chose which save
            // loaded.
            Assert.Equal(2, GameManager.SaveLoadManager.CurrentSaveSlot);
        }

        [Fact]
        public void SettingsKeepAChangedFieldOfViewInUserIni()
        {
            Title();
            // The starting value is kept both as the baseline for the assertions and for the
            // restore in `finally`.
            int fov = Settings.FieldOfView;
            try
            {
                Game.Console("!click Settings", 3);
                Assert.True(Menus.settingsMenu.IsOpen);
                Game.Console("!click Camera", 3);
                Game.Console("!click Field Of View +", 3);
                Assert.Equal(fov, Settings.FieldOfView);   // the option holds it until the screen closes

                Game.Console("!press Escape", 3);

                Assert.False(Menus.settingsMenu.IsOpen);
                // One click of + adds 5; for example, 70 becomes 75 in `SettingsManager` and in
                // user.ini's `FieldOfView` line once the menu closes.
                Assert.Equal(fov + 5, Settings.FieldOfView);
                Assert.Equal((fov + 5).ToString(), IniValue("FieldOfView"));
            }
            finally
            {
                // The setting is written back to user.ini as well, so later tests and starts read
                // the original value.
                Settings.FieldOfView = fov;
                Settings.SaveSettings();
            }
        }

        [Fact]
        public void RebindingQuicksaveInTheMenuSavesTheKeyThatThenQuicksaves()
        {
            Title();
            try
            {
                Game.Console("!click Settings", 3);
                Game.Console("!click Controls", 3);
                Game.Console("!click Key Bindings", 3);
                InputMappingMenu mapping = Menus.settingsMenu.InputMappingMenu;
                Assert.True(mapping.IsOpen);
                // `Single` fails if the Quicksave entry is missing or appears twice.
                KeybindButton entry = Object.FindObjectsOfType<KeybindButton>().Single(k => k.Action == InputActions.Quicksave);
                Assert.Equal("Quicksave", entry.ActionText);
                entry.button.Press();   // as !click presses it (the entries are copies of one prefab)
                Game.Frames(5);
                Assert.True(mapping.WaitingForInput);

                Game.Console("!press F5", 3);
                // The button shows the key in lower case ("f5"), while user.ini stores it as "F5".
                Assert.Equal("f5", entry.value.text);
                Game.Console("!press Escape", 3);   // closing the screen saves

                Assert.Equal("F5", IniValue("Quicksave"));
                Settings.LoadSettings();   // user.ini read as the next start reads it
                Assert.Contains(new InputKeybindData(new InputKeybind(KeyCode.F5), InputActions.Quicksave), Settings.Keybinds);

                Core.Play();
                string info = Path.Combine(Core.Saves, "QuickSave", "SaveInfo.txt");
                // Deleting SaveInfo.txt first means its existence after F5 can only come from the
                // rebound key saving.
                if (File.Exists(info)) File.Delete(info);
                Core.Press(KeyCode.F5, 10);
                Assert.True(File.Exists(info));
            }
            finally
            {
                // Default bindings are restored and saved, so F5 stays bound to Quicksave only
                // within this test.
                InputManager.SetDefaultKeybinds();
                Settings.SaveSettings();
            }
        }
    }
}
