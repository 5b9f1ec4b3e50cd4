using System;
using Elnevel.Entity;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.RuntimeConsole;
using UnityEngine;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>
    /// The player as the tests drive it: the level started as the host does, the console closed so
    /// the game runs, and keys held through the host's input lines.
    /// </summary>
    internal static class PlayerRig
    {
        public static PlayerEntity Player => GameManager.Player;

        /// <summary>A fresh level with the player at its start marker, the game running.</summary>
        public static PlayerEntity Start()
        {
            Game.Boot();
            Game.StartLevel();
            CloseConsole();
            return GameManager.Player;
        }

        public static void CloseConsole()
        {
            if (ConsoleController.Instance.IsOpen) Game.Console("!press BackQuote", 3);
        }

        /// <summary>Types a console line, then closes the console again so frames run unpaused.</summary>
        public static System.Collections.Generic.List<string> Command(string line)
        {
            var log = Game.Console(line, 2);
            CloseConsole();
            return log;
        }

        /// <summary>Holds a key for some frames through the host's input, as a player would.</summary>
        public static void Hold(string key, int frames) => Game.Console($"!hold {key} {frames}", 1);

        /// <summary>A static box of the level (a wall, a ceiling), removed by the caller.</summary>
        public static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            GameObject go = Go(name, null, center);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }
    }
}
