/*
 * Console command that reports the cheats setting when given no argument, or sets it from an
 * integer argument where any non-zero value enables cheats and zero disables them.
 */
namespace Elnevel.RuntimeConsole.Commands { 
    public static class CheatsCommand { 
        public static readonly string name = "CHEATS";
        public static readonly string description = "Toggle the cheats system.";
        public static readonly string usage = "CHEATS [int]";

        public static ConsoleCommand GetCommand() {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args) {
            SettingsManager settingsManager = GameManager.SettingsManager;
            if (args.Length > 0) { 
                bool cheatsMode = settingsManager.Cheats;

                // Only integers are accepted: "CHEATS 2" sets true, "CHEATS 0" sets false, and
                // "CHEATS on" returns an error and leaves the setting unchanged.
                if (int.TryParse(args[0], out int value)) { 
                    cheatsMode = value != 0 ? true : false;
                    settingsManager.Cheats = cheatsMode;
                } else { 
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                return $"Cheats mode has been set to '{cheatsMode}'.";
            }

            return $"Cheats mode is set to '{settingsManager.Cheats}'.";
        }        
    }
}
