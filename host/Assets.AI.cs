using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.AI.Weapons;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Levels;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Research;
using Elnevel.RuntimeConsole;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.UI.Journal;
using Elnevel.Utility;
using Elnevel.World;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The AI's assets: the guard prefab and its configs, the factions, the critter prefab, the stims that reach him and the library's blinding flash.</summary>
    internal sealed partial class Assets
    {
        public AIEntity GuardPrefab;
        public EntityConfig CritterConfig;
        public EntityCorpseConfig GuardCorpseConfig;
        public AIFaction CritterFaction;
        /// <summary>The stims that reach a guard's health through his receiver: the strongroom's gas chokes, the library's flash blinds.</summary>
        public EntityStimAction ChokeStim, BlindStim;
        private EntityStimReaction chokeReaction, blindReaction;
        private AIFactionTable factionTable;

        /// <summary>The guard's entity config, whose prefab is the guard the level places and SPAWN makes.</summary>
        private EntityConfig Guard()
        {
            Factions();
            (ChokeStim, chokeReaction) = HealthStim("choke");
            (BlindStim, blindReaction) = HealthStim("blind");
            GuardConfig = Asset<AIEntityConfig>("ai_guard", ("entityId", "ai_guard"), ("entityType", EntityTypes.AI), ("localizationId", "AI_GUARD"));
            GuardPrefab = GuardBody();
            Set(GuardConfig, "prefab", GuardPrefab);
            GuardCorpseConfig = GuardCorpse();
            CritterConfig = Critter();
            return GuardConfig;
        }

        /// <summary>
        /// A pigeon, which a level's entity spawn places by its roost: a small AI with a flying
        /// mobility, grounded on the level's floor, whose startled cry on takeoff carries to AI ears
        /// (Moderate).
        /// </summary>
        private EntityConfig Critter()
        {
            var config = Asset<AIEntityConfig>("ai_pigeon", ("entityId", "ai_pigeon"), ("entityType", EntityTypes.AI), ("localizationId", "AI_PIGEON"));
            GameObject go = Prefab("Pigeon");
            go.layer = (int)LayerTypes.AI;
            var body = go.AddComponent<SphereCollider>();
            body.radius = 0.2f;
            body.center = new Vector3(0f, 0.2f, 0f);
            GameObject modelGo = Go("Model", go.transform);
            var model = Add<AIModel>(modelGo, ("collider", body), ("hitbox", body), ("boneRig", BoneRig(modelGo.transform)),
                ("animator", modelGo.AddComponent<Animator>()), ("config", Asset<AIModelConfig>("Pigeon Model")));
            var ai = Add<AIEntity>(go, ("config", config), ("model", model), ("faction", CritterFaction), ("startMode", AIModes.Awake));
            Add<AICritterFlyMobility>(go, ("config", Asset<AICritterFlyMobilityConfig>("Pigeon Mobility",
                ("groundLayer", (LayerMask)LayerMask.GetMask("Default", "World")))));
            object cry = new EntitySoundCueField();
            Set(cry, "soundCueId", "vocal_takeoff");
            Set(cry, "soundAsset", Asset<SoundAsset>("Pigeon Takeoff", ("clips", new[] { AudioClip.Create("pigeon_takeoff", 22050, 1, 44100, false) }),
                ("AILevelMin", AISoundType.Moderate), ("AILevelMax", AISoundType.Moderate), ("rangeMax", 20f)));
            Add<AISounds>(go, ("config", Asset<AISoundConfig>("Pigeon Sounds")), ("channels", SoundChannels(go.transform)),
                ("library", Asset<AISoundCueLibrary>("Pigeon Sound Cues", ("customCues", new[] { (EntitySoundCueField)cry }))));
            Set(config, "prefab", ai);
            return config;
        }

        /// <summary>
        /// The guard's corpse, whose owner is the guard: a body lying on the PhysicsLarge layer with
        /// the guard's skinned model, as a level's corpse spawner places it.
        /// </summary>
        private EntityCorpseConfig GuardCorpse()
        {
            var config = Asset<EntityCorpseConfig>("ai_guard_corpse", ("entityId", "ai_guard_corpse"), ("entityType", EntityTypes.Corpse),
                ("localizationId", "AI_GUARD"), ("owner", GuardConfig));
            GameObject go = Prefab("Guard Corpse");
            go.layer = (int)LayerTypes.PhysicsLarge;
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(0.6f, 0.4f, 1.9f);
            box.center = new Vector3(0f, 0.2f, 0f);
            GameObject modelGo = Go("Model", go.transform);
            var body = Go("Body", modelGo.transform).AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = new Mesh();
            var model = Add<AIModel>(modelGo, ("collider", box), ("hitbox", box), ("boneRig", BoneRig(modelGo.transform)),
                ("skinnedMeshRenderer", body), ("animator", modelGo.AddComponent<Animator>()), ("config", Asset<AIModelConfig>("Guard Corpse Model")));
            var corpse = Add<AICorpse>(go, ("config", config), ("model", model), ("ownerType", GuardConfig));
            Set(config, "prefab", corpse);
            return config;
        }

        /// <summary>
        /// The guard prefab: on the AI layer, a capsule a man's height, eyes that see in the dark,
        /// ears, a club in hand, the tasks of a fighting guard, and his debug switches on.
        /// </summary>
        private AIEntity GuardBody()
        {
            GameObject go = Prefab("Guard");
            go.AddComponent<Rigidbody>().isKinematic = true;
            Capsule(go);
            go.AddComponent<NavMeshAgent>();

            GameObject modelGo = Go("Model", go.transform);
            var hitbox = Capsule(modelGo);
            // the skinned body and animator a model prefab holds (combat sets both to animate offscreen)
            var body = Go("Body", modelGo.transform).AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = new Mesh();
            var model = Add<AIModel>(modelGo, ("collider", hitbox), ("hitbox", hitbox), ("boneRig", BoneRig(modelGo.transform)),
                ("skinnedMeshRenderer", body), ("animator", modelGo.AddComponent<Animator>()), ("config", Asset<AIModelConfig>("Guard Model")));

            var ai = Add<AIEntity>(go, ("config", GuardConfig), ("model", model), ("faction", GuardFaction), ("startMode", AIModes.Awake));
            Add<AIThink>(go, ("config", Asset<AIThinkConfig>("Guard Think", ("taskSetup", GuardTasks()),
                ("reactions", new[] { Reaction("react_blind", 4f), Reaction("react_choke", 3f) }))));
            var levels = Asset<AISenseModifierSetConfig>("Guard Levels");
            var sense = Add<AISense>(go, ("config", Asset<AISenseConfig>("Guard Sense",
                ("sightReader", Asset<AISightConfig>("Guard Sight")),
                ("sightCones", Asset<AISightConeSet>("Guard Sight Cones", ("cones", new[] { Asset<AISightConeConfig>("Guard Cone",
                    ("angleXZ", 120f), ("rangeXZ", 20f), ("rangeY", 10f), ("acuity", 1f),
                    ("coneType", AISightConeTypes.Direct | AISightConeTypes.DarkVision)) }))),
                ("sightProficiency", levels), ("hearingProficiency", levels), ("smellProficiency", levels), ("alertModifiers", levels),
                ("hearingRange", Asset<AIHearingConfig>("Guard Hearing")), ("smellRange", Asset<AISmellConfig>("Guard Smell")))));
            Set(Get(sense, "hearing"), "logEvents", true);
            Add<AITargeting>(go, ("config", Asset<AITargetingConfig>("Guard Targeting")));
            Add<AIMobility>(go, ("of", GuardMobility()), ("debugMode", true));
            Add<AIHealth>(go, ("od", Asset<AIHealthConfig>("Guard Health")));
            Add<AICombat>(go, ("config", GuardCombat(2.5f)));
            // what reaches him as a stim: a choking or blinding one sets his health's property of that name
            Add<EntityStimReceiver>(go, ("reactions", new[] { chokeReaction, blindReaction }));
            // the barks by which he warns and informs his allies (he tells them only with a bark to say)
            var library = Asset<AISoundCueLibrary>("Guard Sound Cues");
            var bark = Asset<SoundAsset>("Guard Bark", ("clips", new[] { AudioClip.Create("guard_bark", 4410, 1, 44100, false) }));
            Set(Get(library, "vocal"), "combatWarnAlly", bark);
            Set(Get(library, "vocal"), "informFoundPlayer", bark);
            Add<AISounds>(go, ("config", Asset<AISoundConfig>("Guard Sounds")), ("channels", SoundChannels(go.transform)), ("library", library));
            Add<AIInteract>(go, ("config", Asset<AIInteractConfig>("Guard Interact",
                ("doors", Asset<AIDoorConfig>("Guard Doors", ("canOpen", true))))));
            Child<SoundListener>(go.transform, "Ears", ("owner", go));

            GameObject clubGo = Go("Club", go.transform, new Vector3(0.4f, 1f, 0.3f));
            clubGo.AddComponent<BoxCollider>().isTrigger = true;
            var entry = new AIEquipment.AIWeaponEntry { weapon = Add<AIWeapon>(clubGo, ("config", Club(10, 2.5f))), drawn = true };
            Defaults(entry);
            Add<AIEquipment>(go, ("startWeapons", new[] { entry }));

            // the body on the AI layer (what KILL and GIB aim at); the club keeps its own
            go.layer = modelGo.layer = (int)LayerTypes.AI;
            return ai;
        }

        /// <summary>
        /// A stim of the id: its tag, the action that carries it (an area effect or a projectile
        /// hands it on), and the reaction by which a receiver sets the property of that name on its
        /// entity's health (1: choke or blind him).
        /// </summary>
        private static (EntityStimAction, EntityStimReaction) HealthStim(string id)
        {
            var tag = Asset<EntityStimTag>("stim_" + id, ("id", id));
            var property = new EntityStimProperty();
            Defaults(property);
            Set(property, "componentId", "component_health");
            Set(property, "propertyId", id);
            Set(property, "intValue", 1);
            var effect = new EntityStimEffect();
            Set(effect, "name", id);
            Set(effect, "properties", new[] { property });
            return (Asset<EntityStimAction>("Stim " + id, ("tags", new[] { tag })),
                Asset<EntityStimReaction>("React " + id, ("tags", new[] { tag }), ("effects", new[] { effect })));
        }

        /// <summary>
        /// The AI's package of the library: a blinding flash (effect_flash), as SPAWN plays an effect
        /// entity. For half a second it blinds, once, each AI within 4 m that nothing of the world
        /// hides from it.
        /// </summary>
        private void AIPackage(EntityLibrary library)
        {
            var target = new AreaEffectTargetProperty();
            Defaults(target);
            Set(Get(target, "targetFilter"), "targetLayers", LayerHelper.AI);
            Set(target, "conditionFlags", AreaEffectTargetConditionFlags.LOS);
            Set(target, "sightcastBlockLayers", LayerHelper.World);
            Set(target, "stimActions", new[] { BlindStim });
            var config = Asset<AreaEffectConfig>("effect_flash", ("entityId", "effect_flash"), ("entityType", EntityTypes.Effect),
                ("targetProperties", new[] { target }));
            GameObject go = Prefab("Flash");
            var light = go.AddComponent<SphereCollider>();
            light.isTrigger = true;
            light.radius = 4f;
            Set(config, "prefab", Add<AreaEffectController>(go, ("config", config), ("duration", 0.5f), ("hitCountMax", 1)));
            AddPackage(library, "AI", config);
        }

        /// <summary>A capsule a man's height standing on the object's feet: it reaches the eye line of a player facing it.</summary>
        private static CapsuleCollider Capsule(GameObject go)
        {
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.height = 1.9f;
            capsule.radius = 0.35f;
            capsule.center = new Vector3(0f, 0.95f, 0f);
            return capsule;
        }

        /// <summary>
        /// A fighting guard's tasks: move (his leash), chase with its attack, search, stalk, flee
        /// (from fire), wander and sleep (when nothing is given him; a noise wakes him), and react.
        /// </summary>
        private static AITaskTreeSetup GuardTasks()
        {
            var move = Asset<AIMoveConfig>("Guard Move");
            var chase = Asset<AIChaseTaskConfig>("Guard Chase", ("moveConfig", move), ("attackConfig", Asset<AIAttackTaskConfig>("Guard Attack")));
            return Asset<AITaskTreeSetup>("Guard Tasks", ("move", move), ("combat", chase), ("search", Asset<AISearchTaskConfig>("Guard Search", ("moveConfig", move))),
                ("stalk", Asset<AIStalkConfig>("Guard Stalk")), ("flee", Asset<AIFleeConfig>("Guard Flee")), ("wander", Asset<AIWanderConfig>("Guard Wander")),
                ("sleep", Asset<AISleepConfig>("Guard Sleep", ("allowedSenseTypes", AISensoryTypeFlags.Sound))), ("react", Asset<AIReactConfig>("Guard React")));
        }

        /// <summary>A one-state reaction of the given length (a blinded or choking guard stands and suffers it).</summary>
        private static AIReaction Reaction(string id, float duration)
        {
            var state = new AIReactionState();
            Defaults(state);
            Set(state, "name", id);
            Set(state, "duration", duration);
            return Asset<AIReaction>(id, ("reactId", id), ("states", new[] { state }), ("cooldown", 10f), ("applyCooldownOnEndOfReaction", true));
        }

        /// <summary>Move stances by speed type (stopped, slow, normal, fast, very fast).</summary>
        private static AIMobilityConfig GuardMobility()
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

        /// <summary>
        /// A club: one attack, one sequence, one state that hits what it aims at within reach
        /// (auto hit) for the given damage.
        /// </summary>
        private static AIWeaponConfig Club(int damage, float reach)
        {
            var state = Asset<WeaponAttackState>("Club Swing", ("duration", 0.3f), ("autoHitRange", reach), ("targetFlags", AttackTargetHitFlags.Enemies),
                ("damage", Asset<DamageConfig>("Club Damage", ("amountMin", damage), ("amountMax", damage))));
            var sequence = Asset<WeaponAttackSequence>("Club Sequence", ("states", new WeaponState[] { state }), ("playAnimation", false));
            var attack = Asset<AIWeaponAttack>("Club Attack", ("attackId", "swing"), ("sequences", new WeaponSequence[] { sequence }));
            return Asset<AIWeaponConfig>("Club", ("attacks", new WeaponAttack[] { attack }));
        }

        /// <summary>The guard's combat: one sequence, in reach, whose one state swings the weapon in hand.</summary>
        private static AICombatConfig GuardCombat(float reach)
        {
            var swing = Asset<AICombatState>("Swing", ("useWeapon", true), ("duration", 0.5f), ("weaponIndex", 0), ("attackIndex", 0));
            var sequence = Asset<AICombatSequence>("Strike", ("rangeMin", 0f), ("rangeMax", reach), ("states", new[] { swing }), ("playAnimation", false));
            return Asset<AICombatConfig>("Guard Combat", ("sequences", new[] { sequence }), ("intervalTimeMin", 0.2f), ("intervalTimeMax", 0.3f));
        }

        /// <summary>
        /// The player's footsteps, as his mobility config gives them: a step every metre and a half
        /// or so, and a footstep table with one step sound for every surface, quiet for the ears of
        /// AI (Minor, heard within a hearing config's minor range).
        /// </summary>
        internal static void PlayerFootsteps(PlayerMobilityConfig config)
        {
            Set(Get(config, "motion"), "stepCycleSpeed", 6f);
            Set(Get(config, "run"), "stepCycleSpeed", 6f);
            var step = Asset<SoundAsset>("Footstep", ("clips", new[] { AudioClip.Create("footstep", 4410, 1, 44100, false) }),
                ("AILevelMin", AISoundType.Minor), ("AILevelMax", AISoundType.Minor), ("rangeMax", 10f));
            Set(Get(config, "physics"), "footstepFXTable", Asset<SurfaceContactFXTable>("Player Footsteps",
                ("contactType", SurfaceContactTypes.Footstep), ("generic", Asset<SurfaceContactFXConfig>("Footstep Generic", ("contactSound", step)))));
        }

        private AIFactionTable Factions()
        {
            if (factionTable) return factionTable;
            PlayerFaction = Asset<AIFaction>("Player");
            GuardFaction = Asset<AIFaction>("Guards");
            CritterFaction = Asset<AIFaction>("Critters");
            var players = Asset<AIFactionGroup>("Player Group", ("groupId", "player"), ("factions", new[] { PlayerFaction }));
            var guards = Asset<AIFactionGroup>("Guard Group", ("groupId", "guards"), ("factions", new[] { GuardFaction }));
            var enemies = Asset<AIFactionRelationship>("Guards vs Player", ("factionGroupA", guards), ("factionGroupB", players),
                ("relationType", AIRelationType.Enemy));
            factionTable = Asset<AIFactionTable>("Faction Table", ("relationships", new[] { enemies }),
                ("aiFactions", new[] { PlayerFaction, GuardFaction, CritterFaction }), ("playerFaction", PlayerFaction));
            return factionTable;
        }
    }
}
