/*
 * Checks the console window through the shared Core helpers. BackQuote opens the window and its
 * game object, and Escape closes both. Up and Down arrows step through the typed history, and
 * command names match in any case.
 */
using Elnevel.RuntimeConsole;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    public class ConsoleCommandWindowTests
    {
        private static ConsoleController Console => ConsoleController.Instance;

        [Fact]
        public void ConsoleKeyOpensAndEscapeCloses()
        {
            // Starts from a closed console, because the shared game keeps whatever state an
            // earlier test left.
            Core.CloseConsole();
            Assert.False(Console.window.gameObject.activeSelf);
            Core.Press(KeyCode.BackQuote);
            Assert.True(Console.IsOpen);
            Assert.True(Console.window.gameObject.activeSelf);
            Core.Press(KeyCode.Escape);
            Assert.False(Console.IsOpen);
            Assert.False(Console.window.gameObject.activeSelf);
        }

        [Fact]
        public void UpArrowRecallsEarlierInputNewestFirst()
        {
            Core.Run("VERSION");
            Core.Run("CHEATS");
            Core.Run("cheats");   // the same input again, in other case: not a new entry
            Core.Press(KeyCode.UpArrow);
            Assert.Equal("CHEATS", Console.window.inputField.text);
            Core.Press(KeyCode.UpArrow);
            Assert.Equal("VERSION", Console.window.inputField.text);
            Core.Press(KeyCode.DownArrow);
            Assert.Equal("CHEATS", Console.window.inputField.text);
            // Empties the input field so the recalled text does not stay for a later test.
            Console.window.ClearInput();
        }

        [Fact]
        public void CommandsIgnoreCaseAndUnknownOnesAreNamed()
        {
            Assert.StartsWith("Elnevel Development v", Core.Run("version"));
            // Only the first word is taken as the command name, and the answer shows it
            // upper-cased.
            Assert.Equal("Command 'FROB' not found.", Core.Run("frob now"));
            Assert.StartsWith("HUD: ", Core.Run("HELP HUD"));
        }
    }
}
