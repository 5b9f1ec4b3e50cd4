/*
 * Builds the HELP reply as one string. A non-empty first argument is looked up on the controller
 * and answered with its description and usage. Otherwise every command is listed, one per line, in
 * the controller's order.
 */
using System.Text;

namespace Elnevel.RuntimeConsole.Commands
{
    /// <summary>
    /// Lists the registered commands, or gives one command's description and usage. Other
    /// commands call Execute with their own name to show their usage on bad input.
    /// </summary>
    public static class HelpCommand
    {
        public static readonly string name = "HELP";
        public static readonly string description = "List the console commands, or describe one.";
        public static readonly string usage = "HELP [command]";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            ConsoleController controller = ConsoleController.Instance;

            // Without a controller instance, an error text is returned as the reply.
            if (!controller)
            {
                return "Cannot find console controller.";
            }

            // Arguments after the first are ignored, and an empty first word falls through to the
            // full list.
            if (args.Length > 0 && !string.IsNullOrEmpty(args[0]))
            {
                if (controller.TryGetCommand(args[0], out ConsoleCommand command))
                {
                    return $"{command.name}: {command.description}\nUsage: {command.usage}";
                }

                // The name is echoed in upper case, so 'foo' reports Command 'FOO' not found.
                return $"Command '{args[0].ToUpper()}' not found.";
            }

            var builder = new StringBuilder("Commands:");

            foreach (ConsoleCommand command in controller.CommandsInOrder)
            {
                builder.Append('\n').Append(command.name).Append(" - ").Append(command.description);
            }

            return builder.ToString();
        }
    }
}
