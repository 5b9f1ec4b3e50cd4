/*
 * Reads values from the save system's persistent state and prints them. Only the "global"
 * selector, matched case-insensitively, is handled: Execute routes it to ParseGlobalKeyCommand,
 * which looks up the second argument as a global key. The persistent state is fetched from the
 * save-load manager on every access and is not cached.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using System;
    using System.Globalization;
    using Elnevel.Saving;

    public static class GetValueCommand
    {
        public static readonly string name = "GET";
        public static readonly string description = "Get values and state by input.";
        public static readonly string usage = "GET [value] | [state]";

        private static PersistentState PersistentState
        {
            get => GameManager.SaveLoadManager.PersistentState;
        }

        private static string globalKeyArgId = "global";
        private static StringComparison comparer = StringComparison.OrdinalIgnoreCase;
        private static CultureInfo culture = CultureInfo.InvariantCulture;

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        /// <summary>
        /// Retrieve the state of various persistent state values or global key pairs.
        /// </summary>
        /// <param name="args">string globalKeyArgId: string keyPair as the key to retrieve.</param>
        public static string Execute(params string[] args)
        {
            // Default reply, also returned unchanged when the first argument is not "global".
            string result = "No arguments found to apply 'Get' to.";

            if (args.Length > 0)
            {
                if (string.Equals(args[0], globalKeyArgId, comparer))
                {
                    result = ParseGlobalKeyCommand(result, args);
                }
            }

            return result;
        }

        /// <summary>
        /// Receives the current reply so it can hand it back unchanged when the key lookup fails,
        /// e.g. "GET global missing_key" still returns the no-arguments message; only a missing key
        /// argument replaces it with its own message.
        /// </summary>
        private static string ParseGlobalKeyCommand(string result, params string[] args)
        {
            if (args.Length > 1)
            {
                string keyId = args[1];

                if (PersistentState.TryGetGlobalValue(keyId, out string value))
                {
                    result = string.Format("Global key '{0}' has value '{1}'.", keyId, value);
                }
            }
            else
            {
                result = "No global key argument found to parse.";
            }

            return result;
        }
    }
}
