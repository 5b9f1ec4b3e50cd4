using System;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The level's AI ground: x >= 9, z 0..12.</summary>
    internal static partial class Scenes
    {
        private static void BuildAI()
        {
            Guard(new Vector3(14f, 0f, 6f));
        }

        /// <summary>One guard: the AI parts ai.md names, with config assets of plain values.</summary>
        private static void Guard(Vector3 position)
        {
            GameObject go = Go("Guard", null, position);
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<NavMeshAgent>();

            GameObject modelGo = Go("Model", go.transform);
            var hitbox = modelGo.AddComponent<CapsuleCollider>();
            var model = Add<AIModel>(modelGo, ("collider", hitbox), ("hitbox", hitbox), ("boneRig", Assets.BoneRig(modelGo.transform)),
                ("config", Asset<ActorModelConfig>("Guard Model")));

            var ai = Add<AIEntity>(go, ("config", assets.GuardConfig), ("model", model), ("faction", assets.GuardFaction),
                ("startMode", AIModes.Awake));
            Add<AIThink>(go, ("config", Asset<AIThinkConfig>("Guard Think", ("taskSetup", Asset<AI.Tasks.AITaskTreeSetup>("Guard Tasks")))));
            Add<AISense>(go, ("config", Asset<AISenseConfig>("Guard Sense",
                ("sightReader", Asset<AISightConfig>("Guard Sight")),
                ("sightCones", Asset<AISightConeSet>("Guard Sight Cones", ("cones", new[] { Asset<AISightConeConfig>("Guard Cone",
                    ("angleXZ", 120f), ("rangeXZ", 20f), ("rangeY", 10f), ("acuity", 1f), ("coneType", AISightConeTypes.Direct)) }))),
                ("sightProficiency", Asset<AISenseModifierSetConfig>("Guard Sight Proficiency")),
                ("hearingProficiency", Asset<AISenseModifierSetConfig>("Guard Hearing Proficiency")),
                ("smellProficiency", Asset<AISenseModifierSetConfig>("Guard Smell Proficiency")),
                ("alertModifiers", Asset<AISenseModifierSetConfig>("Guard Alert Modifiers")),
                ("hearingRange", Asset<AIHearingConfig>("Guard Hearing")))));
            Add<AITargeting>(go, ("config", Asset<AITargetingConfig>("Guard Targeting")));
            Add<AIMobility>(go, ("of", Asset<AIMobilityConfig>("Guard Mobility")));
            Add<AIHealth>(go, ("od", Asset<AIHealthConfig>("Guard Health")));
        }
    }
}
