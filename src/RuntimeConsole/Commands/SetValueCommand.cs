/*
 * Console command that writes values into persistent game state or resizes the player's inventory,
 * dispatching on its first argument. "global" sets a named global value whose type is inferred
 * from the text, and "encounter" sets an encounter count for the current or a named level.
 * "inventory size" resizes the storage grid. Each helper receives the default message and returns
 * it unchanged when its arguments do not fit, so an unknown first word or too few arguments yields
 * that text.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Elnevel.Logic;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Entity;
using Elnevel.Entity.Items;


namespace Elnevel.RuntimeConsole.Commands
{
    public static class SetValueCommand
    {
        static readonly string globalKeyArgId = "global";
        static readonly string inventoryArgId = "inventory"; // Set inventory [option]
        static readonly string encounterKeyArgId = "encounter";
        static readonly string sizeArgId = "size";
        static readonly string inventorySizeFormat = "{0}x{1}";
        /// <summary>
        /// Used for every keyword match, so "GLOBAL" and "global" select the same branch.
        /// </summary>
        static readonly StringComparison comparer = StringComparison.CurrentCultureIgnoreCase;
        /// <summary>
        /// The invariant culture makes float and size parsing use '.' as the decimal mark whatever
        /// the system locale.
        /// </summary>
        static readonly CultureInfo culture = CultureInfo.InvariantCulture;

        public static readonly string name = "SET";
        public static readonly string description = "Set values and state by input.";
        public static readonly string usage = "SET [value] | [state]";

        /// <summary>
        /// Read from the save/load manager on each access rather than cached.
        /// </summary>
        static PersistentState PersistentState => GameManager.SaveLoadManager.PersistentState;

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // SET global fire 1
            // SET encounter guards 5
            // SET inventory size 30x15

            string result = "No arguments found to apply 'Set' to.";
            if (args.Length == 0)
                return result;

            if (string.Equals(args[0], globalKeyArgId, comparer))
            {
                result = ParseGlobalKeyCommand(result, args);
            }
            else if (string.Equals(args[0], inventoryArgId, comparer))
            {
                result = ParseInventoryCommand(result, args);
            }
            else if (string.Equals(args[0], encounterKeyArgId, comparer))
            {
                result = ParseEncounterKeyCommand(result, args);
            }

            return result;
        }

        /// <summary>
        /// Infers the value type from args[2] by trying bool, then int, then float. "SET global
        /// fire 1" stores int 1, "SET global fire 2.5" stores float 2.5 and "SET global fire true"
        /// stores bool true. Without a third argument, or when none of the parses succeed, it
        /// stores bool true.
        /// </summary>
        private static string ParseGlobalKeyCommand(string result, params string[] args)
        {
            if (args.Length > 1)
            {
                string key = args[1];
                bool b = true;
                int i = 1;
                float f = 1f;

                LogicVariableTypes type = LogicVariableTypes.Bool;

                // Get value type.
                if (args.Length > 2)
                {
                    string value = args[2];
                    // bool.TryParse accepts only "true" or "false" in any case, so "1" and "0"
                    // fall through to the int branch.
                    if (bool.TryParse(value, out bool boolValue))
                    {
                        b = boolValue;
                    }
                    else if (int.TryParse(value, out int intValue))
                    {
                        i = intValue;
                        type = LogicVariableTypes.Int;
                    }
                    else if (float.TryParse(value, NumberStyles.Float, culture, out float floatValue))
                    {
                        f = floatValue;
                        type = LogicVariableTypes.Float;
                    }
                }

                // Convert to type save.
                switch (type)
                {
                    case LogicVariableTypes.Bool:
                        PersistentState.SetGlobalValue(key, b);
                        result = $"Global key '{key}' has been set to value '{b}'.";
                        break;
                    case LogicVariableTypes.Int:
                        PersistentState.SetGlobalValue(key, i);
                        result = $"Global key '{key}' has been set to value '{i}'.";
                        break;
                    case LogicVariableTypes.Float:
                        PersistentState.SetGlobalValue(key, f);
                        result = $"Global key '{key}' has been set to value '{f}'.";
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Three arguments set a count for the current level; four set one for a named level after
        /// the level manager confirms the name. Any other count leaves result as passed in. A
        /// missing or non-integer amount stays 1, so "SET encounter guards x" stores 1.
        /// </summary>
        private static string ParseEncounterKeyCommand(string result, params string[] args)
        {
            if (args.Length > 1)
            {
                int amount = 1;
                string key = string.Empty;
                string levelName = string.Empty;

                // Set encounter [key] [value]
                if (args.Length == 3)
                {
                    key = args[1];
                    if (int.TryParse(args[2], out int newAmount))
                    {
                        amount = newAmount;
                    }
                    PersistentState.SetLevelEncounterValue(key, amount);
                    result = $"Encounter with key '{key}' has been set to value '{amount}' for the current level.";
                }
                else if (args.Length == 4)
                {
                    // Set encounter [level] [key] [value]
                    levelName = args[1];
                    key = args[2];
                    if (int.TryParse(args[3], out int newAmount))
                    {
                        amount = newAmount;
                    }

                    if (GameManager.LevelManager.TryGetLevelName(levelName, out string value))
                    {
                        PersistentState.SetLevelEncounterValue(levelName, key, amount);
                        result = $"Encounter with key '{key}' has been set to value '{amount}' for level {levelName}.";
                    }
                    else
                    {
                        result = $"No level of name '{levelName}' exists.";
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Needs at least three arguments. AddLuggageCase is called before the option is checked,
        /// so it runs for any such inventory command, whether or not the second word is "size".
        /// </summary>
        private static string ParseInventoryCommand(string result, params string[] args)
        {
            if (args.Length > 2)
            {
                PlayerEntity player = GameManager.Player;
                player.Equipment.AddLuggageCase();

                if (string.Equals(args[1], sizeArgId, comparer))
                {
                    result = ParseInventorySize(player, result, args[2]);
                }
            }
           
            return result;
        }

        /// <summary>
        /// Parses the text with TryParseVector2 and rounds each component to the nearest integer,
        /// so 29.6 becomes 30. When both sides are positive and a storage grid exists, it sets the
        /// override size and resizes the grid. A parse that succeeds but gives a zero or negative
        /// side, or finds no storage grid, returns result unchanged.
        /// </summary>
        private static string ParseInventorySize(PlayerEntity player, string result, string arg)
        {
            if (arg.TryParseVector2(culture, out Vector2 newSize))
            {
                Vector2Int sizeInt = new Vector2Int(Mathf.RoundToInt(newSize.x), Mathf.RoundToInt(newSize.y));
                if (sizeInt.x > 0 && sizeInt.y > 0 && player.Inventory.TryFindGrid(InventoryGridTypeFlags.Storage, out InventoryGrid storageGrid))
                {
                    storageGrid.SetOverrideSize(sizeInt);
                    storageGrid.Resize(sizeInt);
                    result = string.Format("Inventory size has been set to '{0}'.", sizeInt);
                }
            }
            else
            {
                result = string.Format("Value '{0}' is not a recognizable size value.", arg);
            }

            return result;
        }
    }
}
