/*
 * Console command that prints the current difficulty or changes it. The argument can be an integer
 * or a named id, and the resulting number is turned into a level by the difficulty settings and
 * then applied.
 */
namespace Elnevel.RuntimeConsole.Commands {
    public static class DifficultyCommand {
        public static readonly string name = "DIFFICULTY";
        public static readonly string description = "Display or set the game difficulty.";
        public static readonly string usage = "DIFFICULTY [int][string]";

        private const string easyId = "easy";
        private const string normalId = "normal";
        private const string hardId = "hard";
        private const string expertId = "expert";
        private const string customId = "custom";

        private const string crescentId = "crescent";
        private const string halfMoonId = "halfmoon";
        private const string fullMoonId = "fullmoon";
        private const string bloodMoonId = "bloodmoon";
        private const string lunacyId = "lunacy";

        /// <summary>
        /// The two id lists are parallel: an id maps to its array position, so "hard" and
        /// "fullmoon" both yield 2.
        /// </summary>
        static readonly string[] internalIds = new string[] { easyId, normalId, hardId, expertId, customId };
        static readonly string[] externalIds = new string[] { crescentId, halfMoonId, fullMoonId, bloodMoonId, lunacyId };

        public static ConsoleCommand GetCommand() {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {              
            DifficultySettings difficultySettings = GameManager.DifficultySettings;

            if (args.Length > 0)
            {
                int difficultyValue = (int)difficultySettings.DifficultyLevel;
                string input = args[0];

                bool valueFound = false;
                // An integer argument is passed straight to GetDifficulty, which decides the level
                // it maps to.
                if (int.TryParse(input, out difficultyValue)) { 
                    valueFound = true;
                } else { 
                    // Names are compared with exact, case-sensitive equality, so "Hard" matches
                    // neither list; internal ids are tried before external ones, and each loop
                    // stops at the first match.
                    for (int i = 0; !valueFound && (i < internalIds.Length); i++)
                    {
                        if (string.Equals(input, internalIds[i]))
                        {
                            difficultyValue = i;
                            valueFound = true;
                        }
                    }

                    for (int i = 0; !valueFound && (i < externalIds.Length); i++)
                    {
                        if (string.Equals(input, externalIds[i]))
                        {
                            difficultyValue = i;
                            valueFound = true;
                        }
                    }
                }

                if (!valueFound)
                {
                    return $"Input '{input}' is not a recognizable value.";
                }

                // Example: "expert" gives index 3, which GetDifficulty converts and SetDifficulty
                // applies; the reply prints the level's name.
                DifficultyLevels level = difficultySettings.GetDifficulty(difficultyValue);
                difficultySettings.SetDifficulty(level);
                return $"Difficulty has been set to '{level}'.";               
            }

            return $"Current difficulty level is '{difficultySettings.DifficultyLevel}'.";
        }       
    }
}
