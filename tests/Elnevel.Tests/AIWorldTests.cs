using System;
using System.Collections.Generic;
using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.AI;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>
    /// The playable level with guards built as a scene holds them: the AI parts ai.md names, each
    /// with config assets of plain values, made once the level has placed its player.
    /// </summary>
    internal static class AIWorld
    {
        /// <summary>Starts the level afresh, closes the console (which pauses play) and returns its player.</summary>
        public static PlayerEntity Level()
        {
            Game.Boot();
            // The player prefab as the AI's relationship check reads it: with its beast form part
            // (AIManager.TryGetRelationship reads player.BeastForm unguarded; the host's prefab lacks it).
            GameObject prefab = Game.Assets.GameSetup.player.gameObject;
            if (!prefab.GetComponent<EntityBeastForm>())
                Add<EntityBeastForm>(prefab, ("config", Asset<EntityBeastFormConfig>("Player Beast Form")));
            Game.StartLevel();
            Game.Console("!press Escape", 2);
            // the scene's own guard stays out of these tests' way
            foreach (AIEntity ai in UnityEngine.Object.FindObjectsOfType<AIEntity>()) ai.gameObject.SetActive(false);
            return GameManager.Player;
        }

        /// <summary>A sight cone; a dark-vision one sees a target in the unlit test level as fully lit.</summary>
        public static AISightConeConfig Cone(float angle = 120f, float range = 20f, bool darkVision = true) =>
            Asset<AISightConeConfig>("Guard Cone", ("angleXZ", angle), ("rangeXZ", range), ("rangeY", 10f), ("acuity", 1f),
                ("coneType", darkVision ? AISightConeTypes.Direct | AISightConeTypes.DarkVision : AISightConeTypes.Direct));

        /// <summary>A guard at a point, facing a direction, of the given faction.</summary>
        public static AIEntity Guard(Vector3 position, Vector3 facing, AIFaction faction = null, AITaskTreeSetup tasks = null,
            AISightConeConfig cone = null, AIModes startMode = AIModes.Awake, Action<GameObject> extra = null)
        {
            GameObject go = Go("Test Guard", null, position);
            go.transform.rotation = Quaternion.LookRotation(facing);
            go.layer = (int)LayerTypes.AI;
            go.SetActive(false);
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<NavMeshAgent>();

            GameObject modelGo = Go("Model", go.transform);
            var hitbox = modelGo.AddComponent<CapsuleCollider>();
            // the skinned body and animator a model prefab holds (combat sets both to animate offscreen)
            var body = Go("Body", modelGo.transform).AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = new Mesh();
            var model = Add<AIModel>(modelGo, ("collider", hitbox), ("hitbox", hitbox), ("boneRig", Assets.BoneRig(modelGo.transform)),
                ("skinnedMeshRenderer", body), ("animator", modelGo.AddComponent<Animator>()), ("config", Asset<AIModelConfig>("Guard Model")));

            var ai = Add<AIEntity>(go, ("config", Game.Assets.GuardConfig), ("model", model), ("faction", faction ?? Game.Assets.GuardFaction),
                ("startMode", startMode));
            Add<AIThink>(go, ("config", Asset<AIThinkConfig>("Guard Think", ("taskSetup", tasks ?? Asset<AITaskTreeSetup>("Guard Tasks")))));
            var levels = Asset<AISenseModifierSetConfig>("Guard Levels");
            Add<AISense>(go, ("config", Asset<AISenseConfig>("Guard Sense",
                ("sightReader", Asset<AISightConfig>("Guard Sight")),
                ("sightCones", Asset<AISightConeSet>("Guard Sight Cones", ("cones", new[] { cone ?? Cone() }))),
                ("sightProficiency", levels), ("hearingProficiency", levels), ("smellProficiency", levels), ("alertModifiers", levels),
                ("hearingRange", Asset<AIHearingConfig>("Guard Hearing")))));
            Add<AITargeting>(go, ("config", Asset<AITargetingConfig>("Guard Targeting")));
            Add<AIMobility>(go, ("of", Mobility()));
            Add<AIHealth>(go, ("od", Asset<AIHealthConfig>("Guard Health")));
            Add<AICombat>(go, ("config", Asset<AICombatConfig>("Guard Combat")));
            Add<AISounds>(go, ("config", Asset<AISoundConfig>("Guard Sounds")), ("library", Asset<AISoundCueLibrary>("Guard Sound Cues")));
            Child<SoundListener>(go.transform, "Ears", ("owner", go));
            extra?.Invoke(go);
            go.SetActive(true);
            return ai;
        }

        /// <summary>Move stances by speed type (stopped, slow, normal, fast, very fast), as a guard's mobility asset lists them.</summary>
        private static AIMobilityConfig Mobility()
        {
            float[] speeds = { 0f, 1f, 2f, 4f, 5f };
            var stances = new AIMobilityMoveStance[speeds.Length];
            for (int i = 0; i < speeds.Length; i++)
            {
                stances[i] = new AIMobilityMoveStance();
                Defaults(stances[i]);
                Set(stances[i], "moveSpeed", speeds[i]);
                Set(stances[i], "moveAcceleration", 20f);
                Set(stances[i], "stoppingDistance", 1f);
            }
            return Asset<AIMobilityConfig>("Guard Mobility", ("motionStances", stances));
        }

        /// <summary>A task tree setup: chase (with its attack) and search, as a fighting guard's asset holds them.</summary>
        public static AITaskTreeSetup Fighter(params (string slot, object config)[] more)
        {
            var move = Asset<AIMoveConfig>("Guard Move");
            var chase = Asset<AIChaseTaskConfig>("Guard Chase", ("moveConfig", move), ("attackConfig", Asset<AIAttackTaskConfig>("Guard Attack")));
            var setup = Asset<AITaskTreeSetup>("Guard Tasks", ("move", move), ("combat", chase), ("search", Asset<AISearchTaskConfig>("Guard Search")));
            foreach (var (slot, config) in more) Set(setup, slot, config);
            return setup;
        }

        /// <summary>A guard standing some metres in front of the player, facing him.</summary>
        public static AIEntity GuardFacing(PlayerEntity player, float distance, AIFaction faction = null, AITaskTreeSetup tasks = null)
        {
            Vector3 p = player.transform.position;
            Vector3 at = p + new Vector3(distance, 0f, 0f);
            return Guard(at, p - at, faction, tasks);
        }

        /// <summary>A sound played where given, of the AI level given, as a sound source in the level plays it.</summary>
        public static SoundSource Noise(Vector3 at, AISoundType level, GameObject instigator, float range = 30f)
        {
            GameObject go = Go("Noise", null, at);
            go.SetActive(false);
            go.AddComponent<AudioSource>();
            var source = Widgets(Add<SoundSource>(go));
            go.SetActive(true);
            var clip = AudioClip.Create("noise", 44100, 1, 44100, false);
            var asset = Asset<SoundAsset>("Noise", ("clips", new[] { clip }), ("AILevelMax", level), ("AILevelMin", level),
                ("rangeMax", range));
            source.Play(asset, instigator);
            return source;
        }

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
    }
}
