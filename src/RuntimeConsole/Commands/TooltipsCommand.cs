/*
 * Console command that turns text tooltips on or off through the UI manager from a boolean
 * argument, and otherwise returns the Tooltips help text.
 */
using UnityEngine;
using Elnevel.Utility;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class TooltipsCommand
    {
        public static readonly string name = "Tooltips";
        public static readonly string description = "Enable and disable text tooltips.";
        public static readonly string usage = "Tooltips [element] [int]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // tooltips 0 = False
            // tooltips 1 = True

            bool b = false;

            if (args.Length != 0)
            {
                // isEnabled records whether parsing succeeded; the parsed state itself is in b.
                bool isEnabled = StringHelper.TryParseBool(args[0], out b);

                if (!isEnabled)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }
                // Passed straight to the UI manager, with no stored setting or ApplySettings call.
                GameManager.UIManager.SetTooltips(b);
                return $"Tooltips display has been set to '{b}'.";
            }

            return HelpCommand.Execute(name);
        }
    }
}
