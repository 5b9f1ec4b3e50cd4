/*
 * Console command that shows or sets the bloom flag in the settings manager, reading the argument
 * as an integer and treating it as on or off. A set is followed by ApplySettings, while no
 * argument just prints the stored flag.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Elnevel;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class BloomCommand
    {
        public static readonly string name = "Bloom";
        public static readonly string description = "Set the bloom setting.";
        public static readonly string usage = "Bloom [int]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // Bloom 0 = False
            // Bloom 1 = True
            var sm = GameManager.SettingsManager;
            if (sm == null)
            {
                return $"Could not find settings manager.";
            }

            if (args.Length != 0)
            {   
                int b = sm.Bloom.ToInt();
                var hasParsed = int.TryParse(args[0], out b);

                if (!hasParsed)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                // Any positive integer enables bloom and zero or a negative value disables it, so
                // "2" gives true and "-1" gives false.
                bool cb = b > 0;
                sm.Bloom = cb;
                // Storing the flag alone is not enough; ApplySettings is what makes it take
                // effect.
                sm.ApplySettings();
                return $"Bloom has been set to '{cb.ToString()}'.";
            }

            return $"Bloom is set to '{sm.Bloom}'.";
        }
    }
}
