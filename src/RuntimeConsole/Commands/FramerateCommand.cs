/*
 * Console command that sets the framerate cap stored in the settings manager from an integer
 * argument and calls ApplySettings. With no argument it returns the help text for FRAMERATE.
 */
using UnityEngine;
using Elnevel.Utility;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class FramerateCommand
    {
        public static readonly string name = "FRAMERATE";
        public static readonly string description = "Set the framerate cap value.";
        public static readonly string usage = "FRAMERATE [int]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            if (args.Length != 0)
            {
                // Looked up only on the set path, so a missing settings manager is reported only
                // when a value was given.
                var sm = GameManager.SettingsManager;
                if (sm == null)
                {
                    return $"Could not find settings manager.";
                }
                int fr = sm.Framerate;
                var hasParsed = int.TryParse(args[0], out fr);

                if (!hasParsed)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                // The parsed value goes in unchecked, so "FRAMERATE 60" stores 60 exactly as
                // typed.
                sm.Framerate = fr;
                sm.ApplySettings();

                return $"Framerate limit has been set to '{fr.ToString()}'.";
            }

            return HelpCommand.Execute(name);
        }
    }
}
