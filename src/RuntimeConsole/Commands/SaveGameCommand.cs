/*
 * Console command that saves the game through the save/load manager, into the slot given as the
 * first argument or into the current save slot otherwise.
 */
using UnityEngine;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class SaveGameCommand
    {
        public static readonly string name = "SAVEGAME";
        public static readonly string description = "Manually saves the current game to input save slot.";
        public static readonly string usage = "SAVEGAME [index]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            int slotIndex = 0;

            // A missing or non-integer argument, such as "SAVEGAME two", falls back to
            // CurrentSaveSlot. "SAVEGAME 2" saves to slot 2, with no bounds check here.
            if (args.Length == 0 || !int.TryParse(args[0], out slotIndex))
            {
                slotIndex = GameManager.SaveLoadManager.CurrentSaveSlot;
            }

            GameManager.SaveLoadManager.SaveGame(slotIndex);

            return $"Saving the game in slot {slotIndex}.";
        }
    }
}
