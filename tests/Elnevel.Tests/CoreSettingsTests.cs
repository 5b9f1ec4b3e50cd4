/*
 * Tests how settings, key binds, difficulty, localization and seasonal content reach the running
 * game and the user.ini file under the test root. Most tests boot or start a level through Game
 * and Core and drive it with console commands or key presses. They then read the results back from
 * the managers, or from user.ini through IniValue. Tests that change shared state, such as
 * user.ini, the gamepad mode or the difficulty, restore it in finally blocks or closing steps,
 * because every test runs against the same game process.
 */
using System;
using System.IO;
using System.Linq;
using Elnevel.Input;
using Elnevel.Languages;
using Elnevel.Seasonal;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    public class CoreSettingsTests
    {
        /// <summary>
        /// Evaluated on each access, so it always returns the manager the game holds at that
        /// moment.
        /// </summary>
        private static SettingsManager Settings => GameManager.SettingsManager;
        /// <summary>
        /// Root is set by Game.Boot, so read this path only after a boot.
        /// </summary>
        private static string UserIni => Path.Combine(Game.Root, "user.ini");

        /// <summary>The value user.ini holds for a key ("Key = value" lines), or null.</summary>
        private static string IniValue(string key) =>
            File.ReadAllLines(UserIni).Select(l => l.Split('=', 2)).Where(p => p.Length == 2 && p[0].Trim() == key)
                .Select(p => p[1].Trim()).FirstOrDefault();

        [Fact]
        public void UserIniIsReadAndKeptInTheDefaultsLayout()
        {
            Game.Boot();
            // Keeps the booted file so the test can restore it at the end.
            string saved = File.ReadAllText(UserIni);
            // a user file edited by hand: a changed value, a key missing, a section the game does not know
            File.WriteAllText(UserIni, string.Join("\n", saved.Split('\n').Where(l => !l.StartsWith("Tutorials"))
                .Select(l => l.StartsWith("FieldOfView") ? "FieldOfView = 75" : l)) + "\n[Mods]\nEnabled = 1\n");

            // Reading the edited file applies FieldOfView 75 and falls back to the default for the
            // missing Tutorials key. It also rewrites user.ini in the defaults layout, which puts
            // Tutorials back as 1 and drops the unknown [Mods] section.
            Settings.LoadSettings();
            Assert.Equal(75, Settings.FieldOfView);
            Assert.True(Settings.Tutorials);
            Assert.Equal("1", IniValue("Tutorials"));
            Assert.DoesNotContain("[Mods]", File.ReadAllText(UserIni));

            // Restores the original file and reloads it so later tests see the booted settings.
            File.WriteAllText(UserIni, saved);
            Settings.LoadSettings();
        }

        [Fact]
        public void CrosshairCommandSavesTheSetting()
        {
            Game.Boot();
            // 0 is read as false, the answer echoes the parsed boolean, and the new value is
            // already in user.ini on the next line.
            Assert.Equal("Crosshair shown has been set to 'False'.", Core.Run("CROSSHAIR 0"));
            Assert.Equal("0", IniValue("Crosshair"));
            // An argument that cannot be parsed as a boolean gets this message instead of a set
            // answer.
            Assert.Equal("Input 'maybe' is not a recognizable value.", Core.Run("CROSSHAIR maybe"));
            // Turns the crosshair back on for the tests that follow.
            Core.Run("CROSSHAIR 1");
            Assert.Equal("1", IniValue("Crosshair"));
        }

        [Fact]
        public void ReboundNextWeaponIsSavedAndReadBack()
        {
            Game.Boot();
            // what the key binding menu does, then its apply: bind, save settings
            InputManager.SetKeybind(KeyCode.N, InputActions.NextWeapon);
            InputManager.Instance.RefreshInputStates();
            Settings.SaveSettings();
            // The bind is saved under the action name, with the key's name as its value.
            Assert.Equal("N", IniValue("NextWeapon"));

            // the settings file read again, as at the next start, whose input manager loads these binds
            Settings.LoadSettings();
            // Loading rebuilds Settings.Keybinds from the file, so the N bind must appear there as
            // an equal InputKeybindData.
            Assert.Contains(new InputKeybindData(new InputKeybind(KeyCode.N), InputActions.NextWeapon), Settings.Keybinds);

            // Restores the default binds and writes them, so NextWeapon is back on the mouse wheel
            // for later tests.
            InputManager.SetDefaultKeybinds();
            Settings.SaveSettings();
            Settings.LoadSettings();
            Assert.Equal("MouseWheelUp", IniValue("NextWeapon"));
        }

        [Fact]
        public void GamepadModeBindsTheGamepadButtonsAndBackTheKeys()
        {
            Core.Play();
            try
            {
                // Gamepad mode replaces the Interact key bind with gamepad button 0.
                Core.Run("GAMEPAD 1");
                Assert.Equal(new InputKeybind(GamepadCode.Button_0), InputManager.GetKeybind(InputActions.Interact));
            }
            finally { Core.Run("GAMEPAD 0"); }
            // GAMEPAD 0 runs in the finally even when the check above fails, and this assert
            // confirms it restores the keyboard bind F for Interact.
            Assert.Equal(new InputKeybind(KeyCode.F), InputManager.GetKeybind(InputActions.Interact));
        }

        [Fact]
        public void LocalizedTextIsLookedUpByTableAndElement()
        {
            Game.Boot();
            LanguageManager languages = GameManager.LanguageManager;
            // The two-argument form looks up an id in one table. The three-argument form also
            // selects an element, here the title or body of a document entry.
            Assert.Equal("New Game", languages.GetLocalizedContent(LanguageDataTypes.Menus, "MENU_NEW_GAME"));
            Assert.Equal("A Torn Note", languages.GetLocalizedContent(LanguageDataTypes.Documents, LanguageElementTypes.Title, "NOTE_EXAMPLE"));
            Assert.Equal("The rest of the page has been torn away.",
                languages.GetLocalizedContent(LanguageDataTypes.Documents, LanguageElementTypes.Body, "NOTE_EXAMPLE"));
            // The Try form returns false when the id is not in the requested table, even though it
            // exists in Menus.
            Assert.False(languages.TryGetLocalizedContent(LanguageDataTypes.Items, "MENU_NEW_GAME", out _));
            // The single-argument lookup yields an empty string, not null, for an unknown id.
            Assert.Equal("", languages.GetLocalizedContent("NO_SUCH_TEXT"));
            // each id in the table its reader asks: the save messages in Menus, item names in Items
            Assert.Equal("Game saved.", languages.GetLocalizedContent(LanguageDataTypes.Menus, "SAVE_QUICKSAVE"));
            // Item names come through the entity config's localized name rather than a direct
            // table lookup.
            Assert.True(Entity.EntityManager.TryFindEntityType("item_bandage", out Entity.EntityConfig bandage));
            Assert.Equal("Bandage", bandage.GetLocalizedName());
            // The English menus table is also present as a file under the root's Localization
            // folder.
            Assert.True(File.Exists(Path.Combine(Game.Root, "Localization", "English", "English_Menus")));
        }

        [Fact]
        public void TheLevelsKeysAndTheAtlasEntriesAreNamedInTheActionLog()
        {
            PlayerRig.Start();
            PlayerRig.Command("GIVE item_key_brass keyid:cellar");
            // Action log lines are read from the look readout, and each must end with the
            // localized name of the given key or research entry.
            Assert.Contains(Game.Look(), l => l.StartsWith("[screen] text Action Log Line") && l.EndsWith("Picked up Cellar Key."));
            PlayerRig.Command("RESEARCH munitions");
            Assert.Contains(Game.Look(), l => l.StartsWith("[screen] text Action Log Line") && l.EndsWith("Research complete: Munitions."));
        }

        [Fact]
        public void DifficultyCommandAppliesPreset()
        {
            Game.Boot();
            DifficultySettings difficulty = GameManager.DifficultySettings;
            Assert.Equal("Difficulty has been set to 'Hard'.", Core.Run("DIFFICULTY hard"));
            // The Hard preset sets a damage modifier of 1.5, turns quicksaving off and makes each
            // save cost one item.
            Assert.Equal(1.5f, difficulty.PlayerDamageInputMod);
            Assert.False(difficulty.AllowQuicksaving);
            Assert.Equal(1, difficulty.SaveItemCost);
            Assert.Equal("Hard", difficulty.GetDifficultyName());

            // The level can also be given by number, and 0 selects Easy.
            Assert.Equal("Difficulty has been set to 'Easy'.", Core.Run("DIFFICULTY 0"));
            Assert.Equal(0.5f, difficulty.PlayerDamageInputMod);
            // With no argument, the command reports the current level instead of setting one.
            Assert.Equal("Current difficulty level is 'Easy'.", Core.Run("DIFFICULTY"));
            Assert.Equal("Input 'impossible' is not a recognizable value.", Core.Run("DIFFICULTY impossible"));

            // custom keeps the values of the preset before it
            Core.Run("DIFFICULTY 4");
            Assert.Equal(DifficultyLevels.Custom, difficulty.DifficultyLevel);
            // 0.5 here is Easy's value, set two commands earlier.
            Assert.Equal(0.5f, difficulty.PlayerDamageInputMod);
            // Normal brings the modifier back to 1 and leaves later tests on the default
            // difficulty.
            Core.Run("DIFFICULTY normal");
            Assert.Equal(1f, difficulty.PlayerDamageInputMod);
        }

        [Fact]
        public void SeasonalContentInUserIniShowsOrHidesTheSeasonalBanner()
        {
            Core.Play();
            Assert.True(Banner().activeSelf);   // the calendar's event runs all year, and a new user.ini allows it
            string saved = File.ReadAllText(UserIni);
            try
            {
                // Turns seasonal content off in the file only; the banner changes only after the
                // load and apply that follow.
                File.WriteAllText(UserIni, saved.Replace("SeasonalContent = 1", "SeasonalContent = 0"));
                Settings.LoadSettings();
                Settings.ApplySettings();   // what the start does with user.ini
                Assert.False(Banner().activeSelf);

                // Restarting the level must not bring the banner back while the setting is off.
                Game.Console("RESTART", 60);
                Core.CloseConsole();
                Assert.False(Banner().activeSelf);
            }
            finally
            {
                // Restoring the file and applying it again shows the banner, which is checked
                // after the finally.
                File.WriteAllText(UserIni, saved);
                Settings.LoadSettings();
                Settings.ApplySettings();
            }
            Assert.True(Banner().activeSelf);
        }

        /// <summary>
        /// Fails with a null reference if the scene has no SeasonalObject or it has no child at
        /// that path.
        /// </summary>
        private static GameObject Banner() =>
            UnityEngine.Object.FindObjectOfType<SeasonalObject>().transform.Find(Host.Scenes.SeasonalBanner).gameObject;

        [Fact]
        public void DifficultyDecidesWhetherTheBandageCacheIsInTheLevel()
        {
            Core.Play();
            try
            {
                // Core.Play starts the level at normal difficulty through Game.StartLevel, and at
                // that difficulty the cache is in the level.
                Assert.NotNull(GameObject.Find(Host.Scenes.BandageCache));
                // Each difficulty takes effect only after a restart, so expert must remove the
                // cache and easy must bring it back.
                foreach (var (difficulty, present) in new[] { ("expert", false), ("easy", true) })
                {
                    Core.Run("DIFFICULTY " + difficulty);
                    Game.Console("RESTART", 60);
                    Core.CloseConsole();
                    Assert.Equal(present, GameObject.Find(Host.Scenes.BandageCache) != null);
                }
            }
            finally { Core.Run("DIFFICULTY normal"); }
        }

        [Fact]
        public void ScreenshotKeyWritesPng()
        {
            Core.Play();
            string folder = Path.Combine(Game.Root, "Screenshots");
            // Counts the existing screenshots first, because the root is shared by every test in
            // the process and earlier shots remain.
            int before = Directory.Exists(folder) ? Directory.GetFiles(folder, "Screen_*.png").Length : 0;
            // F12 is pressed through the host's !press line, and the game logs the saved file's
            // name.
            var log = Game.Console("!press F12", 3);
            Assert.Contains(log, l => l.StartsWith("Screenshot 'Screen_") && l.EndsWith("' captured."));
            string[] shots = Directory.GetFiles(folder, "Screen_*.png");
            Assert.Equal(before + 1, shots.Length);
            // Takes the newest file by write time and checks its first four bytes against the PNG
            // file signature.
            byte[] png = File.ReadAllBytes(shots.OrderBy(File.GetLastWriteTimeUtc).Last());
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        }
    }
}
