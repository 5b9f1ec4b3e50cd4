using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Elnevel.Host
{
    /// <summary>
    /// The start: stands in for Unity loading the game's first scene. It makes the assets and the
    /// scenes' objects, loads the title scene, then runs frames until the game quits.
    /// Usage: Elnevel.Host [--root DIR]   (DIR holds defaults.ini, user.ini, Saves/, Screenshots/;
    /// default $ELNEVEL_ROOT, else ~/.elnevel). Standard input: see <see cref="HostInput"/>.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length)
                    Environment.SetEnvironmentVariable("ELNEVEL_ROOT", Path.GetFullPath(args[++i]));
                else if (args[i] == "--help" || args[i] == "-h")
                {
                    System.Console.WriteLine("usage: Elnevel.Host [--root DIR]   (console lines and !keys on standard input)");
                    return 0;
                }
            }

            // What the game logs to its console is the program's output (Debug.Log prints by itself).
            Elnevel.Console.OnConsoleLog += line => System.Console.Out.WriteLine(line);
            SceneManager.sceneLoaded += (scene, mode) => System.Console.Out.WriteLine($"[host] scene '{scene.name}' loaded");

            Assets assets = Assets.Create();
            Scenes.Register(assets);

            var input = new HostInput();
            input.Start();

            SceneManager.LoadSceneNow(Scenes.Title);

            while (!EngineLoop.QuitRequested)
            {
                // Unity logs an exception thrown inside its frame or an input handler and goes on
                // (BeforeFrame logs one from an input step itself).
                input.BeforeFrame();
                try { EngineLoop.RunFrame(); }
                catch (Exception e) { Debug.LogException(e); }
                Scenes.AfterFrame();
            }
            System.Console.Out.Flush();
            return 0;
        }
    }
}
