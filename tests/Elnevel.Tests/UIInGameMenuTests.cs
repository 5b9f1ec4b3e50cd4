/*
 * Drives the pause menu, the HUD console command and the new-game flow through simulated clicks
 * and key presses. It checks which windows are open, the pause state, the active scene and the
 * save files. Play starts a level and closes the console. End closes the menus and unpauses, and
 * it runs in finally so that a failed assertion does not leave the game paused. The new-game test
 * first fills every empty save slot and records the slot folders it created. Afterward it deletes
 * only those folders and rescans the saves.
 */
using System.Collections.Generic;
using System.IO;
using Elnevel.UI;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The in-game menus and HUD, as a player reaches them while playing.</summary>
    public class UIInGameMenuTests
    {
        private static MenuManager Menus => GameManager.UIManager.MenuManager;
        private static InGameHUD Hud => GameManager.UIManager.inGameHUD;
        /// <summary>
        /// activeSelf reads the crosshair image's own active flag, whatever the state of its
        /// parents.
        /// </summary>
        private static bool Crosshair => Hud.crosshair.targetImage.gameObject.activeSelf;

        /// <summary>A fresh level with the console closed.</summary>
        private static void Play()
        {
            Game.StartLevel();
            // This Escape closes the console left up by starting the level, so the test's next
            // Escape reaches the pause menu.
            Game.Console("!press Escape", 3);
        }

        /// <summary>The menus closed and the game running again.</summary>
        private static void End()
        {
            Menus.CloseWindow();
            // Unpausing after closing the menus covers a test that stopped with the pause menu or
            // one of its submenus open.
            GameManager.SetPause(false);
            Game.Frames(2);
        }

        [Fact]
        public void PauseMenuResumesLoadsAndReturnsToTitle()
        {
            Play();
            try
            {
                Game.Console("!press Escape", 5);
                Assert.True(Menus.PauseMenu.IsOpen);
                Assert.True(GameManager.IsPaused);
                Game.Console("!click Resume", 5);
                Assert.False(Menus.PauseMenu.IsOpen);
                Assert.False(GameManager.IsPaused);

                Game.Console("!press Escape", 5);
                Game.Console("!click Load Game", 5);
                Assert.True(Menus.loadGameMenu.IsOpen);
                // Escape closes only the load menu, so Settings is clicked next without reopening
                // the pause menu.
                Game.Console("!press Escape", 5);
                Assert.False(Menus.loadGameMenu.IsOpen);
                Game.Console("!click Settings", 5);
                Assert.True(Menus.settingsMenu.IsOpen);
                Game.Console("!click Settings Back", 5);
                Assert.False(Menus.settingsMenu.IsOpen);

                Game.Console("!click Quit to Title", 5);
                Assert.True(Menus.titleConfirmWindow.IsOpen);
                // The 120 frames let the title scene load before the scene name and the game state
                // are read.
                Game.Console("!click Yes", 120);
                Assert.Equal(Elnevel.Host.Scenes.Title, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Assert.Equal(GameStates.Title, GameStateManager.CurrentState);
            }
            finally { End(); }
        }

        [Fact]
        public void HudCommandForcesTheCrosshairAndTurnsTheHudOff()
        {
            Play();
            // Hiding the crosshair first means that a true reading afterward can only come from
            // "HUD crosshair 1".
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
            // Turns the crosshair back on after "HUD crosshair 0" left it off.
            Game.Console("CROSSHAIR 1");
        }

        [Fact]
        public void NewGameWithEverySlotTakenStartsAndKeepsTheSaves()
        {
            Core.Play();
            var made = new List<string>();
            try
            {
                // every slot holds a save
                GameManager.SaveLoadManager.FindSaveFiles();
                // Covers slots 0 to 9. A slot that already holds data is skipped, and a folder is
                // added to made only if it did not exist before. For example, if slots 0 and 3
                // held saves, eight SAVEGAME commands run.
                for (int i = 0; i < 10; i++)
                {
                    string slot = Path.Combine(Core.Saves, "Slot_" + i);
                    if (GameManager.SaveLoadManager.HasSaveSlotData(i)) continue;
                    if (!Directory.Exists(slot)) made.Add(slot);
                    Assert.Equal($"Saving the game in slot {i}.", Core.Run("SAVEGAME " + i));
                    Game.Frames(3);
                }
                // Slot 0's SaveInfo.txt is checked before and after the new game starts, showing
                // that starting the game did not remove it.
                string first = Path.Combine(Core.Saves, "Slot_0", "SaveInfo.txt");
                Assert.True(File.Exists(first));

                Core.Title();
                Game.Console("!click New Game", 3);
                Game.Console("!click Normal", 3);
                // The 300 frames let the play scene load before the scene and start method are
                // read.
                Game.Console("!click Start Game", 300);

                Assert.Equal(Elnevel.Host.Scenes.Play, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Assert.Equal(GameStartupMethods.NewGame, GameStartBehaviour.LastStartMethod);
                Assert.True(File.Exists(first));
            }
            finally
            {
                foreach (string slot in made) Directory.Delete(slot, true);
                // Rescanning after the deletions brings the manager's slot data back in line with
                // the folders on disk.
                GameManager.SaveLoadManager.FindSaveFiles();
            }
        }
    }
}
