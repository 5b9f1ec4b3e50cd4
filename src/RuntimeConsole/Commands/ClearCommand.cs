/*
 * Console command that empties the console's output log through the running console controller.
 */
namespace Elnevel.RuntimeConsole.Commands { 
    public static class ClearCommand { 
        public static readonly string name = "CLEAR";
        public static readonly string description = "Clear the console log of all text.";
        public static readonly string usage = "CLEAR";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            ConsoleController controller = ConsoleController.Instance;
            // The Unity bool check also fails for a destroyed controller; if the console is
            // closed, the same error text is returned and nothing is cleared.
            if (controller && controller.IsOpen) { 
                controller.ClearOutputHistory();
            } else { 
                return "Cannot find console controller.";
            }
            return "";
        }
        
    }
}
