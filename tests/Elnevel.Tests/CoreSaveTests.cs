/*
 * Tests saving and loading driven through console commands, the F6 and F9 keys and the save
 * manager: a slot written and loaded back after the game moved on, a death returning to an
 * autosave, refused loads of empty or corrupt slots, quicksave and quickload, game object ids
 * stored in a record, and finding the newest save. Saves and loads finish over several frames, so
 * each step is followed by Game.Frames before its results are checked. A load started from the
 * console leaves the game paused, so tests close the console before reading the game state.
 * Several tests end by saving a slot again so the save a later death returns to holds ordinary
 * state.
 */
using System.IO;
using System.Threading;
using Elnevel.Entity.Items;
using Elnevel.Host;
using Elnevel.Saving;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Elnevel.Tests
{
    public class CoreSaveTests
    {
        private static SaveLoadManager Saves => GameManager.SaveLoadManager;

        [Fact]
        public void SaveToSlotThenLoadRestoresState()
        {
            Core.Play();
            Core.Run("SET global lever_pulled 5");
            Core.Run("DIFFICULTY hard");
            Assert.Equal("Saving the game in slot 1.", Core.Run("SAVEGAME 1"));
            // Lets the save finish writing its files before they are checked.
            Game.Frames(3);

            // A numbered slot is stored in its own 'Slot_' folder under the saves folder.
            string slot = Path.Combine(Core.Saves, "Slot_1");
            // Each file name is passed as the assertion message, so a failure names the file that
            // is missing.
            foreach (string file in new[] { "SaveInfo.txt", "SaveData.sav", "PlayerData.sav", "ResearchData.sav", "WorldData.sav",
                "LevelData_Tutorial.sav", "Screenshot.jpg" })
                Assert.True(File.Exists(Path.Combine(slot, file)), file);
            Assert.Contains("\"Tutorial\"", File.ReadAllText(Path.Combine(slot, "SaveInfo.txt")));

            // the game goes on, then the save is loaded again
            Core.Run("SET global lever_pulled 9");
            Core.Run("DIFFICULTY easy");
            Core.Run("LIFE 40");
            Assert.Equal("Loading the saved game in slot 1.", Core.Run("LOADGAME 1"));
            // Sixty frames let the load finish, and the console is then closed so the game runs
            // unpaused.
            Game.Frames(60);
            Core.CloseConsole();

            Assert.Equal(GameStartupMethods.LoadSave, GameStartBehaviour.LastStartMethod);
            Assert.Equal(GameStates.Playing, GameStateManager.CurrentState);
            Assert.Equal("Global key 'lever_pulled' has value '5'.", Core.Run("GET global lever_pulled"));
            Assert.Equal(DifficultyLevels.Hard, GameManager.DifficultySettings.DifficultyLevel);
            // Health was not changed before the save, so it comes back to the full 100 rather than
            // the 40 set afterwards.
            Assert.Equal(100, GameManager.Player.Health.LifeAmount);
            Core.Run("DIFFICULTY normal");
            Core.Run("SAVEGAME 1");   // the last save, which a death goes back to, is a normal one again
            Game.Frames(3);
        }

        [Fact]
        public void DeathAfterTheAutosaveVolumeComesBackToIt()
        {
            WorldRig.Start();
            PlayerRig.Command("LIFE 30");
            // The slot save keeps health at 30, which the check below tells apart from the
            // autosave's 50.
            PlayerRig.Command("SAVEGAME 2");
            WorldRig.At(18f);
            PlayerRig.Command("LIFE 50");
            WorldRig.Walk("S", 50);   // back into the autosave volume behind the lane (x = 1)
            PlayerRig.Command("LIFE 0");
            // Waits up to a thousand frames, ten at a time, for the death to start a reload, then
            // gives the load sixty frames to finish.
            for (int i = 0; i < 100 && GameStartBehaviour.LastStartMethod != GameStartupMethods.LoadSave; i++) Game.Frames(10);
            Game.Frames(60);

            // Health 50 rather than 30 shows the autosave, not slot 2, was what came back.
            Assert.Contains(PlayerRig.Command("LIFE"), l => l.Contains("'50/100"));
            Assert.True(GameManager.Player.transform.position.x < 3f && GameManager.Player.transform.position.z > 17f);
            WorldRig.End();
        }

        /// <summary>
        /// The roost's pigeon, hidden through its link, stays hidden after a save is loaded.
        /// </summary>
        [Fact]
        public void AnEntityHiddenThroughItsLinkStaysHiddenAfterALoad()
        {
            Core.Play();
            // The pigeon is hidden before the save, so the load has to bring that back.
            Object.FindObjectOfType<Elnevel.AI.AIEntityLink>().SetEntityActive(false);
            Core.Run("SAVEGAME 1");
            Game.Frames(3);
            Core.Run("LOADGAME 1");
            Game.Frames(60);
            Core.CloseConsole();

            var link = Object.FindObjectOfType<Elnevel.AI.AIEntityLink>();
            Assert.True(link.TryGetEntity(out var pigeon));
            Assert.False(pigeon.gameObject.activeSelf);
            Core.Play();
            Core.Run("SAVEGAME 1");   // the last save, which a death goes back to, has the pigeon out again
            Game.Frames(3);
        }

        [Fact]
        public void LoadingAnEmptySlotIsRefused()
        {
            Core.Play();
            // Slot 7 is never written by these tests, so the load is refused.
            Assert.Equal("Failed to load save game in slot 7.", Core.Run("LOADGAME 7"));
            Game.Frames(10);
            // The start method stays Developer from Core.Play, showing no load began, and the
            // refused load creates no slot folder.
            Assert.Equal(GameStartupMethods.Developer, GameStartBehaviour.LastStartMethod);
            Assert.False(Directory.Exists(Path.Combine(Core.Saves, "Slot_7")));
        }

        [Fact]
        public void LoadingACorruptSaveLeavesTheLevelPlaying()
        {
            Core.Play();
            // One file is spoiled per round, and every round saves the slot first, so only that
            // one file is unreadable.
            foreach (string file in new[] { "SaveData.sav", "WorldData.sav" })
            {
                Core.Run("SAVEGAME 6");
                Game.Frames(3);
                // Text that cannot be parsed as a save replaces the file.
                File.WriteAllText(Path.Combine(Core.Saves, "Slot_6", file), "{ not a save");
                Core.Run("LOADGAME 6");
                Game.Frames(30);
                Core.CloseConsole();

                Assert.Equal("Level_" + Assets.PlayLevel, SceneManager.GetActiveScene().name);
                Assert.Equal(GameStates.Playing, GameStateManager.CurrentState);
            }
            Core.Run("SAVEGAME 6");   // the last save, which a death goes back to, is a sound one again
            Game.Frames(3);
        }

        [Fact]
        public void QuicksaveAndQuickloadKeys()
        {
            Core.Play();
            Core.Run("SET global bell_rung 1");
            Core.CloseConsole();
            Core.Press(KeyCode.F6);
            string quick = Path.Combine(Core.Saves, "QuickSave");
            Assert.True(File.Exists(Path.Combine(quick, "SaveInfo.txt")));
            Assert.Equal(SaveInfoType.Quicksave, Saves.QuickSaveInfo.saveType);

            Core.Run("SET global bell_rung 2");
            Core.CloseConsole();
            // A quickload pressed too soon after the quicksave would not run, so forty frames pass
            // first.
            Game.Frames(40);   // the quicksave cooldown
            // F9 is held for a press followed by sixty frames so the quickload can finish.
            Core.Press(KeyCode.F9, 60);
            Core.CloseConsole();

            Assert.Equal(GameStartupMethods.LoadSave, GameStartBehaviour.LastStartMethod);
            // The quicksaved value 1 comes back, not the 2 set afterwards.
            Assert.Equal("Global key 'bell_rung' has value '1'.", Core.Run("GET global bell_rung"));
        }

        /// <summary>
        /// A game object's save id written into a record reads back as that object: the guard's id
        /// from his name and place, and a spawned bandage's guid.
        /// </summary>
        [Fact]
        public void AGameObjectIdWrittenToARecordReadsBackAsItsObject()
        {
            Core.Play();
            Core.Run("SPAWN item_bandage");
            Game.Frames(3);
            // The vendor check keeps out bandages a vendor holds, leaving the one just spawned.
            ItemPickup spawned = System.Array.Find(Object.FindObjectsOfType<ItemPickup>(), i => i.name == "pickup_bandage" && !i.HasVendor);
            foreach (GameObject go in new[] { GameObject.Find("Guard"), spawned.gameObject })
            {
                var record = new SaveStateData("ids");
                Assert.True(record.TryWriteGameObjectId("target", go), go.name);
                Assert.True(record.TryReadGameObjectId("target", out GameObject read), go.name);
                // The read gives back the very same object, not merely one with the same name.
                Assert.Same(go, read);
                // The stored id does not read back as a SaveObjectId.
                Assert.False(record.TryReadCastObject("target", out SaveObjectId _), go.name);
            }
        }

        [Fact]
        public void MostRecentSaveIsFoundInLastSlot()
        {
            Core.Play();
            Thread.Sleep(1100);   // save times are kept to the second: this save is the newest
            Core.Run("SAVEGAME 9");
            Game.Frames(3);
            Assert.True(File.Exists(Path.Combine(Core.Saves, "Slot_9", "SaveInfo.txt")));

            // The save files are scanned again so slot 9's new save is among those compared.
            Saves.FindSaveFiles();
            Assert.True(Saves.TryGetMostRecentValidSaveInfo(out SaveInfo newest));
            Assert.Equal(9, newest.SaveSlot);
        }
    }
}
