/*
 * Console command that loads a level after resolving the typed argument through the level manager.
 * It closes menus first and marks the start as a developer start with a fade transition.
 */
using Elnevel.Levels;

namespace Elnevel.RuntimeConsole.Commands { 
    public class LevelCommand {
        public static readonly string name = "LEVEL";
        public static readonly string description = "Load a level by name.";
        public static readonly string usage = "LEVEL [name]";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            LevelManager levelManager = GameManager.LevelManager;
            string result = string.Empty;

            if (args.Length > 0)
            {
                string levelName = string.Empty;
                // The resolved name, not the raw argument, is loaded and echoed back; an
                // unresolvable argument returns an error without touching menus or load state.
                if (levelManager.TryGetLevelName(args[0], out levelName))
                {
                    GameManager.UIManager.menuManager.CloseMenus();
                    // Assigned before LoadLevel so these values are already in place when the load
                    // begins.
                    GameStartBehaviour.NextStartMethod = GameStartupMethods.Developer;
                    GameStartBehaviour.NextTransition = LevelTransitionType.Fade;
                    levelManager.LoadLevel(levelName);
                    result = $"Loading level '{levelName}'.";
                }
                else
                {
                    result = $"No level with name '{args[0]}' exists.";
                }

                return result;
            }

           return HelpCommand.Execute(name);
        }
    }
}
