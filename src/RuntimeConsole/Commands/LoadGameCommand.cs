
/*
 * Console command that loads a saved game from a slot number, falling back to the current save
 * slot, and loads only after checking that the slot holds data.
 */
namespace Elnevel.RuntimeConsole.Commands { 
    public static class LoadGameCommand {
        public static readonly string name = "LOADGAME";
        public static readonly string description = "Manually loads the input save slot.";
        public static readonly string usage = "LOADGAME [index]";

        public static ConsoleCommand GetCommand() {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args) {
            int saveSlot = 0;
            // A missing or non-integer argument uses the current slot, so "LOADGAME x" acts like
            // "LOADGAME"; a parsed number is used as given.
            if (args.Length <= 0 || !int.TryParse(args[0], out saveSlot))
            {
                saveSlot = GameManager.SaveLoadManager.CurrentSaveSlot;
            }

            string result;
            if (GameManager.SaveLoadManager.HasSaveSlotData(saveSlot))
            {                
                GameManager.SaveLoadManager.LoadGame(saveSlot);
                result = $"Loading the saved game in slot {saveSlot}.";
            }
            else { 
                result = $"Failed to load save game in slot {saveSlot}.";
            }

            return result;
        }        
    }
}
