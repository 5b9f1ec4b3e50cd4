using System;
using System.Collections.Generic;
using System.IO;
using Elnevel.Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elnevel.Tests
{
    /// <summary>
    /// The game as the host starts it: the assets, the scenes and the console input, shared by every
    /// test, since the engine stand-in is one per process. Tests drive it through frames and console
    /// lines, as a player would.
    /// </summary>
    internal static class Game
    {
        private static HostInput input;

        public static Assets Assets { get; private set; }
        public static string Root { get; private set; }
        public static readonly List<string> Log = new List<string>();

        /// <summary>Starts the game once: the title scene, with its data under a fresh root.</summary>
        public static void Boot()
        {
            if (input != null) return;
            Root = Path.Combine(Path.GetTempPath(), "elnevel-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ELNEVEL_ROOT", Root);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            };
            Elnevel.Console.OnConsoleLog += line => Log.Add(line);
            // one seed, so that what the game draws at random is the same in every run
            UnityEngine.Random.InitState(1);
            Assets = Assets.Create();
            Scenes.Register(Assets);
            input = new HostInput { Print = line => Log.Add(line) };
            SceneManager.LoadSceneNow(Scenes.Title);
            Frames(5);
        }

        /// <summary>Runs frames as the host does, playing queued input.</summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (input.Busy) input.BeforeFrame();
                EngineLoop.RunFrame();
                Scenes.AfterFrame();
            }
        }

        /// <summary>
        /// Types a line into the console as the host does (lines split at '\n' come one after
        /// another, as on standard input); returns what the game logged meanwhile.
        /// </summary>
        public static List<string> Console(string line, int framesAfter = 2)
        {
            Boot();
            int start = Log.Count;
            foreach (string each in line.Split('\n')) input.Enqueue(each);
            for (int i = 0; i < 200 && input.Busy; i++) Frames(1);
            Frames(framesAfter);
            return Log.GetRange(start, Log.Count - start);
        }

        /// <summary>The host's `!look` readout: what is on screen and playing now, one line each.</summary>
        public static List<string> Look() => Console("!look", 0).FindAll(l => l.StartsWith("[screen] ") || l.StartsWith("[sound] "));

        /// <summary>
        /// Starts the playable level through the LEVEL command, with the player at its start marker,
        /// at the difficulty the host starts with: a death's reload of an earlier test's save may
        /// have brought back that save's difficulty, which the level keeps.
        /// </summary>
        public static void StartLevel()
        {
            Console("DIFFICULTY normal\nLEVEL " + Assets.PlayLevel, 60);
        }
    }
}
