/*
 * Console command that turns gamepad control mode on or off through the settings manager and
 * applies the settings at once. Without an argument it returns the help text for this command.
 */
namespace Elnevel.RuntimeConsole.Commands { 
    public static class GamepadCommand { 
        public static readonly string name = "GAMEPAD";
        public static readonly string description = "Set the gamepad control state.";
        public static readonly string usage = "GAMEPAD [index]";

        public static ConsoleCommand GetCommand() {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            string result = string.Empty;

            if (args.Length > 0) {
                // A boolean word is tried before an integer; for integers only values above zero
                // mean on, so "GAMEPAD 1" enables and "GAMEPAD 0" or "GAMEPAD -3" disables.
                bool valueFound = bool.TryParse(args[0], out bool value);
                
                if (!valueFound && int.TryParse(args[0], out int intValue)) {
                    value = intValue > 0;
                    valueFound = true;
                }

                if (valueFound)
                {
                    GameManager.SettingsManager.SetGamepadMode(value);
                    GameManager.SettingsManager.ApplySettings();
                    result = $"Setting Gamepad value to '{value}'.";
                }
                else
                {
                    result = $"Value '{args[0]}' is not a valid input.";
                }

            }
            else
            {
                result = HelpCommand.Execute(name);
            }
            return result;
        }        
    }
}
