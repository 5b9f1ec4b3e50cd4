/*
 * Console command that reads or changes the texture filtering value in the settings manager. An
 * integer argument is stored and followed by ApplySettings, and no argument reports the stored
 * value. A missing settings manager is reported before either path.
 */
using UnityEngine;
using Elnevel;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class TextureFilteringCommand
    {
        public static readonly string name = "TextureFiltering";
        public static readonly string description = "Set the texture filtering setting.";
        public static readonly string usage = "TextureFiltering [int]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            var sm = GameManager.SettingsManager;
            if (sm == null)
            {
                return $"Could not find settings manager.";
            }

            if (args.Length != 0)
            {   
                int tf = sm.TextureFiltering;
                // A non-integer returns before the setting is touched. A parsed value goes in
                // without range checking, so "TextureFiltering 2" stores 2.
                var hasParsed = int.TryParse(args[0], out tf);

                if (!hasParsed)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                sm.TextureFiltering = tf;
                sm.ApplySettings();

                return $"Texture filtering has been set to '{tf.ToString()}'.";
            }

            return $"Texture filtering is set to '{sm.TextureFiltering}'.";
        }
    }
}
