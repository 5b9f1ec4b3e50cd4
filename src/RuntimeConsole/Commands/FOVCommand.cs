/*
 * Console command that sets the field-of-view value in the settings manager from an integer
 * argument and applies it. Without an argument it prints this command's help text instead of the
 * current value.
 */
using UnityEngine;
using Elnevel;


namespace Elnevel.RuntimeConsole.Commands
{
    public static class FOVCommand
    {
        public static readonly string name = "FOV";
        public static readonly string description = "Set the field-of-view value.";
        public static readonly string usage = "FOV [int]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            if (args.Length != 0)
            {
                // The settings manager is looked up only when a value is given, so the help path
                // still answers when it is missing.
                var sm = GameManager.SettingsManager;
                if (sm == null)
                {
                    return $"Could not find settings manager.";
                }
                int i = sm.FieldOfView;
                var hasParsed = int.TryParse(args[0], out i);

                if (!hasParsed)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                // Stored without clamping, so "FOV 90" stores 90, and ApplySettings is called next
                // so it takes effect.
                sm.FieldOfView = i;
                sm.ApplySettings();

                return $"FOV has been set to '{i.ToString()}'.";
            }
            else
            {
                return HelpCommand.Execute(name);
            }
        }
    }
}
