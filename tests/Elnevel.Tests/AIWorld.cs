using System;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The playable level as the AI tests use it: its guard, the library's guard prefab, and a few things a scene places.</summary>
    internal static class AIWorld
    {
        /// <summary>Starts the level afresh and closes the console (which pauses play); returns its player.</summary>
        public static PlayerEntity Level()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 2);
            return GameManager.Player;
        }

        /// <summary>The level's guard.</summary>
        public static AIEntity LevelGuard()
        {
            foreach (AIEntity ai in UnityEngine.Object.FindObjectsOfType<AIEntity>())
                if (ai.name == "Guard") return ai;
            return null;
        }

        /// <summary>Types a console line in play: the console opens, takes the line, and is closed again; returns the answer.</summary>
        public static string Command(string line)
        {
            var log = Game.Console(line);
            Game.Console("!press Escape", 2);
            return log.Count > 1 ? log[log.Count - 1] : "";
        }

        /// <summary>Whether the game has logged a line holding the text since the given log position.</summary>
        public static bool Logged(int since, string text) => Game.Log.FindIndex(since, l => l.Contains(text)) >= 0;

        /// <summary>With the player hidden (NOTARGET 1), runs frames until the guard walks his round away from the start, then shows the player again.</summary>
        public static void UntilGuardTurnsAway(AIEntity guard)
        {
            Command("NOTARGET 1");
            Assert.True(Until(() => guard.transform.position.x > 13f && guard.transform.forward.x > 0.9f, 900));
            Command("NOTARGET 0");
        }

        /// <summary>A sight cone; a dark-vision one sees a target in the unlit level as fully lit.</summary>
        public static AISightConeConfig Cone(float angle = 120f, float range = 20f, bool darkVision = true) =>
            Asset<AISightConeConfig>("Guard Cone", ("angleXZ", angle), ("rangeXZ", range), ("rangeY", 10f), ("acuity", 1f),
                ("coneType", darkVision ? AISightConeTypes.Direct | AISightConeTypes.DarkVision : AISightConeTypes.Direct));

        /// <summary>A guard of the library's prefab placed at a point, facing a direction (with another sight cone or start mode if given).</summary>
        public static AIEntity Guard(Vector3 position, Vector3 facing, AISightConeConfig cone = null, AIModes startMode = AIModes.Awake)
        {
            GameObject prefab = Game.Assets.GuardPrefab.gameObject;
            prefab.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(facing));
            prefab.SetActive(true);
            if (cone != null)
            {
                var sense = go.GetComponent<AISense>();
                var config = UnityEngine.Object.Instantiate((AISenseConfig)Get(sense, "config"));
                Set(config, "sightCones", Asset<AISightConeSet>("Guard Sight Cones", ("cones", new[] { cone })));
                Set(sense, "config", config);
            }
            Set(go.GetComponent<AIEntity>(), "startMode", startMode);
            go.SetActive(true);
            return go.GetComponent<AIEntity>();
        }

        /// <summary>A guard of the library's prefab made a sentry that turns on the spot all round, the way given.</summary>
        public static AIEntity LoopingSentry(Vector3 position, Vector3 facing, bool clockwise)
        {
            GameObject prefab = Game.Assets.GuardPrefab.gameObject;
            prefab.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(facing));
            prefab.SetActive(true);
            Add<AISentry>(go, ("sentrySettings", new SentrySettings(SentryMoveType.Looping, 5f, new Vector2(60f, 60f), clockwise)));
            var think = go.GetComponent<AIThink>();
            var config = UnityEngine.Object.Instantiate((AIThinkConfig)Get(think, "config"));
            var tasks = UnityEngine.Object.Instantiate((Elnevel.AI.Tasks.AITaskTreeSetup)Get(config, "taskSetup"));
            Set(tasks, "sentry", Asset<Elnevel.AI.Tasks.AISentryConfig>("Guard Sentry"));
            Set(config, "taskSetup", tasks);
            Set(think, "config", config);
            go.SetActive(true);
            return go.GetComponent<AIEntity>();
        }

        /// <summary>A sound played where given, of the AI level given (down to the lowest given, by distance), as a sound source in the level plays it (a weapon's, if its owner is given).</summary>
        public static SoundSource Noise(Vector3 at, AISoundType level, GameObject instigator, float range = 30f, AISoundType? lowest = null, GameObject owner = null)
        {
            GameObject go = Go("Noise", null, at);
            go.SetActive(false);
            go.AddComponent<AudioSource>();
            var source = Widgets(Add<SoundSource>(go, ("owner", owner)));
            go.SetActive(true);
            var clip = AudioClip.Create("noise", 44100, 1, 44100, false);
            var asset = Asset<SoundAsset>("Noise", ("clips", new[] { clip }), ("AILevelMax", level), ("AILevelMin", lowest ?? level),
                ("rangeMax", range));
            source.Play(asset, instigator);
            return source;
        }

        /// <summary>A one-second bark of the clip's name, as a sound cue library holds one.</summary>
        public static SoundAsset Bark(string clip) =>
            Asset<SoundAsset>(clip, ("clips", new[] { AudioClip.Create(clip, 44100, 1, 44100, false) }));

        /// <summary>A wall of the level (World layer) standing across the x axis at x.</summary>
        public static GameObject Wall(float x, Vector3 near)
        {
            GameObject go = Go("Wall", null, new Vector3(x, 1.5f, near.z));
            go.layer = (int)LayerTypes.World;
            go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 3f, 6f);
            return go;
        }

        /// <summary>Runs frames until the condition holds, at most the given count; whether it came to hold.</summary>
        public static bool Until(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Game.Frames(1);
            }
            return condition();
        }

        public static AIDetectInfo Detection(AIEntity ai, PlayerEntity player) => ai.Sense.GetDetection(player.gameObject);

        /// <summary>What the game logs through Unity's log (the guard's move goals, exceptions) while the action runs, one line each.</summary>
        public static System.Collections.Generic.List<(string text, LogType type)> Logging(Action action)
        {
            var lines = new System.Collections.Generic.List<(string, LogType)>();
            Application.LogCallback logged = (text, trace, type) => lines.Add((text, type));
            Application.logMessageReceived += logged;
            try { action(); }
            finally { Application.logMessageReceived -= logged; }
            return lines;
        }
    }
}
