/*
 * Console command that switches the render manager's fullbright mode from an integer or a boolean
 * word, and returns this command's help text when no argument is given.
 */
namespace Elnevel.RuntimeConsole.Commands { 
    public static class FullbrightCommand {
        public static readonly string name = "FULLBRIGHT";
        public static readonly string description = "Set the fullbright rendering mode.";
        public static readonly string usage = "FULLBRIGHT [int]";

        public static ConsoleCommand GetCommand() { 
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args) { 
            if (args.Length > 0) {              
                bool mode = GameManager.RenderManager.IsFullbright;
                bool found = false;

                // Integers are tried first and only values above zero enable the mode, so "-1" and
                // "0" turn it off; otherwise bool.TryParse accepts "true" or "false" in any letter
                // case.
                if (int.TryParse(args[0], out int intValue)) {
                    mode = intValue > 0;
                    found = true;
                } else { 
                    if (bool.TryParse(args[0], out bool value)) { 
                        mode = value;
                        found = true;
                    }
                }

                if (!found)
                {
                    return $"Input '{args[0]}' is not a recognizable value.";
                }

                GameManager.RenderManager.SetFullbrightMode(mode);
                return $"Fullbright mode has been set to '{mode}'.";
            }

            return $"{HelpCommand.Execute(name)}";
        }
    }
}
