/*
 * Console command that lists names from the game's data. The argument is first matched as an
 * entity type prefix through the entity manager, and the word "levels" lists level names from the
 * level manager instead. The names are sorted and joined into one multi-line reply, or a not-found
 * message is returned.
 */
using System;
using Elnevel.Entity;
using Elnevel.Levels;

namespace Elnevel.RuntimeConsole.Commands {
    public static class ListCommand {
        public static readonly string name = "LIST";
        public static readonly string description = "List entities and values from the game asset database.";
        public static readonly string usage = "LIST [value] | [entity]";

        private static StringComparison comparer = StringComparison.OrdinalIgnoreCase;
        private const string levelId = "levels";
        private const string itemsId = "items";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            if (args.Length > 0)
            {
                string result = string.Empty;
                // Lowercased so "LEVELS" also matches the level id; this lowercased text is what
                // appears in the not-found message.
                string input = args[0].ToLower();
                string[] entriesFound = new string[0];

                EntityManager entityManager = GameManager.EntityManager;
                EntityTypes entityType = entityManager.FindEntityTypeByPrefix(input);

                // Entity types take priority, so levels are listed only when no entity type is
                // found for the input.
                if (entityType != EntityTypes.None)
                {
                    entityManager.GetEntityNames(entityType, out entriesFound);
                }
                else if (input == levelId)
                {
                    LevelManager levelManager = GameManager.LevelManager;
                    if (levelManager)
                    {
                        entriesFound = levelManager.GetLevelNames();
                    }
                }

                Array.Sort(entriesFound);

                if (entriesFound.Length > 0)
                {
                    // Each entry gets a leading space, and all but the last are followed by a line
                    // break, so sorted ["a", "b"] becomes " a", a line break, then " b".
                    for (int i = 0; i < entriesFound.Length; i++)
                    {
                        result = string.Concat(result, ' ', entriesFound[i]);
                        if ((entriesFound.Length - 1) > i)
                        {
                            result = string.Concat(result, '\n');
                        }
                    }
                }
                else
                {
                    result = $"No entries for {input} was found.";
                }

                return result;
            }

            return $"{HelpCommand.Execute(name)}";
        }
    }
}
