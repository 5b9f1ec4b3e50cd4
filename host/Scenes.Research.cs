using Elnevel.Entity;
using Elnevel.Research;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Events;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The research table at the end of the world rows (x = 5.5, z 35 to 39), past the rope.</summary>
    internal static partial class Scenes
    {
        /// <summary>
        /// The research table, its parts along the row: the item receptacle (z 35) that takes a
        /// specimen placed onto it from the case, the lens (z 36) that studies it, the two substance
        /// receptacles (z 37, 38) and the burner (z 39) whose use distills their substances with the
        /// specimen into a serum, handed out by the item receptacle. The level's logic counts a
        /// study (research_studied), a distillation's start and end (distillation_started,
        /// distillation_ended) and the serum taken (serum_taken).
        /// </summary>
        private static void BuildResearchTable()
        {
            // the floor runs on past the rows' far floor (z 38) under the table's end of the row
            GameObject floor = Go("Research Floor", world, new Vector3(4f, -0.5f, 39.5f));
            floor.AddComponent<BoxCollider>().size = new Vector3(12f, 1f, 3f);

            GameObject tableGo = Go("Research Table", world, new Vector3(RowX, 0f, 35f));
            Transform table = tableGo.transform;

            GameObject receptacleGo = Go("Item Receptacle", table, new Vector3(0f, 1.6f, 0f));
            Transform rest = Go("Rest Target", receptacleGo.transform, new Vector3(0f, 0.3f, 0f)).transform;
            GameObject disposal = Go("Disposal", receptacleGo.transform);
            GameObject syringe = Go("Syringe", receptacleGo.transform, new Vector3(0f, 0.3f, 0.3f));
            syringe.AddComponent<MeshRenderer>();
            // the dissolve: the plane cutting the specimen sinks through it in a second
            var sink = new Animation.TransformAnimationBuilder.AnimationSegment
            {
                name = "Dissolve", positionSpace = Space.Self, startPosition = new Vector3(0f, 0.6f, 0f), targetPosition = Vector3.zero,
            };
            Defaults(sink);
            var receptacle = Add<ResearchItemReceptacle>(receptacleGo,
                ("config", Asset<EntityConfig>("research_item_receptacle", ("entityId", "research_item_receptacle"))),
                ("model", Slot(receptacleGo.transform, new Vector3(0.6f, 0.6f, 0.8f))),
                ("researchItemEntryTarget", Go("Entry Target", receptacleGo.transform, new Vector3(0f, 0.6f, 0f)).transform),
                ("researchItemRestTarget", rest), ("syringeTarget", syringe.transform),
                ("soundSource", Sound(receptacleGo.transform, "Receptacle Sound")),
                ("itemDisposalAnimationBuilder", Set(new Animation.TransformAnimationBuilder(), "segments", new[] { sink })),
                ("disposalSystem", Particles(receptacleGo.transform, "Dissolve", Vector3.zero)),
                ("disposalCollisionPlane", Go("Dissolve Plane", disposal.transform).transform),
                ("disposalSystemRoot", disposal.transform),
                ("disposalSystemStart", Go("Dissolve Start", disposal.transform).transform),
                ("disposalSystemEnd", Go("Dissolve End", disposal.transform).transform),
                ("tableSyringeModel", Add<EntityModel>(syringe)), ("syringeLiquidRenderer", syringe.GetComponent<MeshRenderer>()));
            On((UnityEvent)Get(receptacle, "OnResearch"), Count("research_studied"));
            On((UnityEvent)Get(receptacle, "OnSyringePickedUp"), Count("serum_taken"));

            GameObject lensGo = Go("Research Lens", table, new Vector3(0f, 1.6f, 1f));
            var lens = Add<ResearchLens>(lensGo, ("config", Asset<EntityConfig>("research_lens", ("entityId", "research_lens"))),
                ("model", Model(lensGo.transform, new Vector3(0.4f, 0.6f, 0.6f))), ("lensHinge", Go("Hinge", lensGo.transform).transform));

            var substances = new ResearchSubstanceReceptacle[2];
            for (int i = 0; i < substances.Length; i++)
            {
                GameObject go = Go("Substance Receptacle " + i, table, new Vector3(0f, 1.6f, 2f + i));
                substances[i] = Add<ResearchSubstanceReceptacle>(go,
                    ("config", Asset<EntityConfig>("research_substance_receptacle", ("entityId", "research_substance_receptacle"))),
                    ("model", Slot(go.transform, new Vector3(0.4f, 0.6f, 0.6f))),
                    ("targetTransform", Go("Target", go.transform, new Vector3(0f, 0.3f, 0f)).transform),
                    ("substanceLoopSoundSource", Sound(go.transform, "Substance Loop")));
            }

            GameObject burnerGo = Go("Burner", table, new Vector3(0f, 1.5f, 4f));
            var burner = Add<FrobEntity>(burnerGo, ("config", Asset<FrobEntityConfig>("frob_burner", ("entityId", "frob_burner"))),
                ("model", Model(burnerGo.transform, new Vector3(0.4f, 0.6f, 0.6f))));

            GameObject vessel = Go("Vessel Liquid", table, new Vector3(0f, 2.2f, 3f));
            var researchTable = Add<ResearchTable>(tableGo, ("config", assets.ResearchTableConfig),
                ("itemReceptacle", receptacle), ("researchLens", lens), ("substanceReceptacles", substances),
                ("burnerFrob", burner), ("vesselLiquidRenderer", vessel.AddComponent<MeshRenderer>()),
                ("objectivesSoundSource", Sound(table, "Objectives Sound")), ("vesselSoundSource", Sound(vessel.transform, "Vessel Sound")));
            // the burner's use lights the distillation
            ((FrobEntity.Events)Get(burner, "events")).OnToggled.AddListener(researchTable.TryDistillSerum);
            On((UnityEvent)Get(researchTable, "OnDistillationStart"), Count("distillation_started"));
            On((UnityEvent)Get(researchTable, "OnDistillationEnd"), Count("distillation_ended"));
        }

        /// <summary>
        /// The model of a receptacle: its box a trigger, so that what is placed into it touches it
        /// (and the player still selects it).
        /// </summary>
        private static EntityModel Slot(Transform owner, Vector3 size)
        {
            EntityModel model = Model(owner, size);
            model.GetComponent<BoxCollider>().isTrigger = true;
            Set(model.GetComponent<InteractiveBehaviour>(), "touchLayer", (LayerMask)LayerMask.GetMask("Placement", "Interactive"));
            return model;
        }
    }
}
