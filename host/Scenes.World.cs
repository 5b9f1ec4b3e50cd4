using Elnevel.Entity;
using Elnevel.Levels;
using Elnevel.Logic;
using Elnevel.Logic.Encounters;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.World;
using UnityEngine;
using UnityEngine.Events;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>
    /// The level's world rows: z >= 14. The player walks the lane x = 4 (strafing), facing the
    /// objects that are used at x = 5.5; the volumes walked into sit behind the lane at x = 1.
    /// What happens is written to LogicGlobal keys by the level's logic, as a level wires it.
    /// </summary>
    internal static partial class Scenes
    {
        /// <summary>Where the row objects stand, in front of the lane.</summary>
        private const float RowX = 5.5f;

        private static Transform world, worldLogic;

        private static void BuildWorld()
        {
            // the rows wake together once built, as a scene's objects do on load
            world = Go("World").transform;
            world.gameObject.SetActive(false);
            worldLogic = Go("World Logic", world).transform;

            // the row (x = 5.5): z 14 cellar door, 16 lever, 18 phonograph, 20 brazier, 22 box,
            // 23.5/24.5 dials of the strongroom door (x = 7.5, z 24), 26 exit, 28 ladder, 29.5 cannon,
            // 31 storeroom door (spawned), 33 rope; on the lane at z 24 the strongroom's gas trap;
            // behind the lane (x = 1): z 14 doorstep, 16 ambush, 18 autosave, 20 spikes, 22 pool,
            // 24 creaking board and alarm bell, 26 the guard's line; the rows past the level's floor
            // (z > 30) stand on their own floor
            KeyLock cellarLock = Add<KeyLock>(Go("Cellar Lock", world, new Vector3(RowX, 1f, 14f)),
                ("config", Asset<KeyLockConfig>("lock_cellar", ("entityId", "lock_cellar"))), ("keyIds", new[] { "cellar" }));
            Door cellar = Door("Cellar Door", new Vector3(RowX, 0f, 14f), "door");
            cellar.Interaction.KeyLocks = new[] { cellarLock };
            cellar.Interaction.ControlLocks = true;
            On((UnityEvent<GameObject>)Get(cellarLock, "OnUnlock"), Count("door_unlocked"));

            LeverPlatformAndCircuit(16f);
            SavePoints(18f);
            FireAndHazards(20f, 22f);
            CombinationDoor(24f);
            LevelExit(Assets.CellarLevel, new Vector3(RowX, 0f, 26f));
            Ladder(28f);
            Turret(29.5f);
            FarFloor();
            SpawnedDoor(31f);
            Rope(33f);
            Logic(14f, 16f);
            Pool(22f);
            TrapAndAlarm(24f);
            Choreography(26f);
            BuildResearchTable();

            world.gameObject.SetActive(true);
        }

        /// <summary>
        /// A hinged door of the level, its model on the Interactive layer; its opens and closes
        /// counted in the globals prefix_opened and prefix_closed.
        /// </summary>
        private static Door Door(string name, Vector3 at, string prefix)
        {
            Door door = Assets.HingedDoor(Go(name, world, at), Asset<DoorConfig>("door_" + prefix, ("entityId", "door_" + prefix)));
            var events = (Door.EventSettings)Get(door, "events");
            On(events.OnOpenEnd, Count(prefix + "_opened"));
            On(events.OnCloseEnd, Count(prefix + "_closed"));
            return door;
        }

        /// <summary>
        /// A lever (z) whose toggles move a lift one node along its track (beyond the rows, x = 12)
        /// and close or open a circuit of a generator that powers a lamp: lever_on, platform_node
        /// and lamp_powered hold each state.
        /// </summary>
        private static void LeverPlatformAndCircuit(float z)
        {
            GameObject leverGo = Go("Lever", world, new Vector3(RowX, 1.5f, z));
            var lever = Add<FrobEntity>(leverGo, ("config", Asset<FrobEntityConfig>("frob_lever", ("entityId", "frob_lever"))),
                ("model", Model(leverGo.transform, new Vector3(0.2f, 0.6f, 1.2f))));
            var leverEvents = (FrobEntity.Events)Get(lever, "events");

            GameObject trackGo = Go("Lift Track", world);
            Vector3[] points = { new Vector3(12f, 0f, z), new Vector3(12f, 3f, z) };
            var nodes = new PlatformTrackNode[points.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i] = new PlatformTrackNode();
                Defaults(nodes[i]);
                Set(nodes[i], "transform", Go("Node " + i, trackGo.transform, points[i]).transform);
                On(nodes[i].OnEnterEvent, Global("platform_node", i));
            }
            var track = Add<PlatformTrack>(trackGo, ("nodes", nodes));
            GameObject liftGo = Go("Lift", world, points[0]);
            liftGo.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
            var lift = Add<MovingPlatform>(liftGo, ("config", Asset<MovingPlatformConfig>("platform_lift", ("entityId", "platform_lift"))));
            object motion = Get(lift, "motion");
            Set(motion, "enabled", true);
            Set(motion, "motionType", MovingPlatform.MotionTypes.Track);
            Set(motion, "motionFlags", PlatformTransformMotionFlags.Position);
            Set(motion, "track", track);
            Set(motion, "speed", 2f);
            Set(motion, "acceleration", 100f);

            GameObject generatorGo = Go("Generator", world, new Vector3(12f, 0f, z + 1.5f));
            var generator = Add<ElectricalSource>(generatorGo);
            var circuit = Add<ElectricalCircuit>(Go("Circuit Switch", generatorGo.transform), ("electricSource", generator), ("startOpen", false));
            var lamp = Add<ElectricalBehaviour>(Go("Lamp", generatorGo.transform, new Vector3(0f, 2f, 0f)), ("electricCircuit", circuit));
            On(lamp.OnPowerOn, Global("lamp_powered", 1));
            On(lamp.OnPowerOff, Global("lamp_powered", 0));

            leverEvents.OnToggledOn.AddListener(lift.MoveForward);
            leverEvents.OnToggledOn.AddListener(circuit.Open);
            On(leverEvents.OnToggledOn, Global("lever_on", 1));
            leverEvents.OnToggledOff.AddListener(lift.MoveBackward);
            leverEvents.OnToggledOff.AddListener(circuit.Close);
            On(leverEvents.OnToggledOff, Global("lever_on", 0));
        }

        /// <summary>
        /// Behind the lane (x = 1): a doorstep trigger counting the player's entries (trigger_entries)
        /// into a counter whose max (2) counts in counter_max; and an encounter trigger that sets the
        /// level's "ambush" encounter and evaluates it: the encounter, off at start
        /// (encounter_active 0), turns on (1), and as it turns on (on a level start too, once set)
        /// its spawn group spawns a coin pickup from the library (encounter_spawned) and its
        /// object spawner a box of pistol rounds.
        /// </summary>
        private static void Logic(float counterZ, float encounterZ)
        {
            LogicTrigger doorstep = Trigger("Doorstep Trigger", new Vector3(1f, 1.5f, counterZ), false);
            var counter = Add<LogicCounter>(Go("Doorstep Counter", worldLogic), ("maxValue", 2));
            On(Events(doorstep).OnEnterEvent, Count("trigger_entries"));
            Events(doorstep).OnEnterEvent.AddListener(_ => counter.Add(1));
            On((LogicEvent)Get(counter, "OnMaxValue"), Count("counter_max"));

            LogicTrigger ambush = Trigger("Ambush Trigger", new Vector3(1f, 1.5f, encounterZ), true);
            var set = Add<EncounterLogicSet>(Go("Ambush Set", worldLogic), ("encounters", new[]
            {
                new EncounterLogicSet.EncounterVariable { encounterId = "ambush", levelId = Assets.PlayLevel, encounterValue = 1 },
            }));
            GameObject groupGo = Go("Ambush Spawns", world, new Vector3(1f, 0.2f, encounterZ + 1f));
            var spawn = Add<EntitySpawn>(Go("Coin Spawn", groupGo.transform), ("entity", assets.LibraryEntity("pickup_coin")), ("spawnOnStart", false));
            On((UnityEvent<EntityBehaviour>)Get(spawn, "OnSpawnComplete"), Count("encounter_spawned"));
            var group = Add<EntitySpawnGroup>(groupGo, ("spawners", new[] { spawn }));
            var start = Add<EncounterLogicStart>(Go("Ambush Start", worldLogic), ("encounterId", "ambush"), ("spawnGroup", group),
                ("entitySpawns", new EntitySpawn[0]), ("triggers", new LogicTrigger[0]));
            On((UnityEvent)Get(start, "OnEncounterActive"), Global("encounter_active", 1));
            ((UnityEvent)Get(start, "OnEncounterActive")).AddListener(group.Spawn);
            // the encounter also drops a box of pistol rounds from its object spawner
            var spawner = Add<ObjectSpawner>(Go("Ammo Drop", world, new Vector3(1f, 0.2f, encounterZ - 1f)));
            spawner.prefab = assets.LibraryEntity("pickup_ammo_pistol").Prefab.gameObject;
            ((UnityEvent)Get(start, "OnEncounterActive")).AddListener(spawner.Spawn);
            On((UnityEvent)Get(start, "OnEncounterInactive"), Global("encounter_active", 0));
            Events(ambush).OnEnterEvent.AddListener(_ => set.Apply());
            Events(ambush).OnEnterEvent.AddListener(_ => start.Evaluate());
        }

        /// <summary>
        /// A phonograph save point in the row (z): a tap of F saves, paid in bandages (its wax
        /// cylinders) on a difficulty whose saves cost an item (phonograph_saved); a hold opens
        /// the save menu. Behind the lane, an autosave volume whose trigger writes the autosave
        /// (autosaved).
        /// </summary>
        private static void SavePoints(float z)
        {
            GameObject go = Go("Phonograph", world, new Vector3(RowX, 0f, z));
            var phonograph = Add<Phonograph>(go, ("config", Asset<PhonographConfig>("entity_phonograph", ("entityId", "entity_phonograph"))),
                ("model", Model(Go("Horn", go.transform, new Vector3(0f, 1.5f, 0f)).transform, new Vector3(0.5f, 1f, 1.2f))),
                ("waxCylinder", assets.LibraryEntity("item_bandage")));
            On((UnityEvent)Get(phonograph, "OnActivate"), Count("phonograph_saved"));

            LogicTrigger volume = Trigger("Autosave Volume", new Vector3(1f, 1.5f, z), true);
            var autoSave = Add<Saving.AutoSave>(volume.gameObject);
            Events(volume).OnEnterEvent.AddListener(_ => autoSave.Save());
            On(Events(volume).OnEnterEvent, Count("autosaved"));
        }

        /// <summary>
        /// In the row: a burning brazier that F puts out and lights again (its flames are a
        /// particle system); a breakable box (its health's death breaks it: breakable_broken).
        /// Behind the lane: a hazard that hurts whoever walks in, 10 a step in.
        /// </summary>
        private static void FireAndHazards(float z, float breakableZ)
        {
            GameObject brazierGo = Go("Brazier", world, new Vector3(RowX, 0f, z));
            VFX.VFXSystem flameFX = Particles(brazierGo.transform, "Flames", new Vector3(0f, 1.5f, 0f));
            GameObject flames = flameFX.gameObject;
            Add<FireSource>(brazierGo, ("config", Asset<FireSourceConfig>("fire_brazier", ("entityId", "fire_brazier"))),
                ("model", Model(flames.transform, new Vector3(0.6f, 0.6f, 1.2f))), ("flameFX", flameFX), ("startHealth", 50));

            GameObject boxGo = Go("Breakable Box", world, new Vector3(RowX, 1.5f, breakableZ));
            boxGo.layer = LayerMask.NameToLayer("PhysicsMedium");
            boxGo.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1f, 1.2f);
            Add<EntityHealth>(boxGo, ("od", Asset<EntityHealthConfig>("Box Health", ("amountMax", 20))));
            var box = Add<BreakableEntity>(boxGo, ("config", Asset<BreakableConfig>("breakable_box", ("entityId", "breakable_box"))),
                ("startIntegrity", 20), ("integrityMax", 20));
            On((UnityEvent<GameObject>)Get(box, "OnBreak"), Count("breakable_broken"));

            GameObject hazardGo = Go("Spike Hazard", world, new Vector3(1f, 1f, z));
            var hazardBox = hazardGo.AddComponent<BoxCollider>();
            hazardBox.isTrigger = true;
            hazardBox.size = new Vector3(2f, 2f, 1.5f);
            Add<DamageTrigger>(hazardGo, ("damageConfig", Asset<DamageConfig>("Spike Damage", ("amountMin", 10), ("amountMax", 10))));
        }

        /// <summary>
        /// A strongroom door (x = 7.5, z) behind a combination lock: two dials in the row, at
        /// z - 0.5 and z + 0.5, each turned one digit on by F; the code is 31. The door is seen
        /// between them (strongroom_opened). The lock is trapped: its trap code 13 opens the door
        /// too, but lets out a cloud of gas over the lane in front of it for 5 seconds that hurts
        /// whoever is in it, once each (20).
        /// </summary>
        private static void CombinationDoor(float z)
        {
            GameObject lockGo = Go("Strongroom Lock", world, new Vector3(RowX, 1.6f, z));
            var dials = new CombinationDial[2];
            for (int i = 0; i < dials.Length; i++)
            {
                Transform dialGo = Go("Dial " + i, lockGo.transform, new Vector3(0f, 0f, i - 0.5f)).transform;
                EntityModel model = Model(dialGo, new Vector3(0.1f, 0.3f, 0.45f));
                dials[i] = Add<CombinationDial>(dialGo.gameObject, ("config", Asset<EntityConfig>("dial_strongroom", ("entityId", "dial_strongroom"))),
                    ("model", model), ("createInputEvents", true), ("interactive", model.Interaction), ("turnSpeed", 4f),
                    ("soundSource", Sound(dialGo, "Click")));
            }
            var combination = Add<CombinationLock>(lockGo, ("config", Asset<EntityConfig>("lock_strongroom", ("entityId", "lock_strongroom"))),
                ("dials", dials), ("code", 31), ("startTrapped", true), ("trapCode", 13));
            Door door = Door("Strongroom Door", new Vector3(7.5f, 0f, z), "strongroom");
            door.Interaction.CombinationLocks = new[] { combination };
            door.Interaction.ControlLocks = true;

            GameObject gasGo = Go("Strongroom Gas", world, new Vector3(4f, 1f, z));
            var gasBox = gasGo.AddComponent<BoxCollider>();
            gasBox.isTrigger = true;
            gasBox.size = new Vector3(2f, 2.5f, 2f);
            var gasTarget = new AreaEffectTargetProperty();
            Defaults(gasTarget);
            Set(gasTarget, "damage", Asset<DamageConfig>("Gas Damage", ("amountMin", 20), ("amountMax", 20)));
            Set(gasTarget, "stimActions", new[] { assets.ChokeStim });   // and chokes them
            Set(door.Interaction, "areaEffect", Add<AreaEffectController>(gasGo,
                ("config", Asset<AreaEffectConfig>("effect_gas", ("entityId", "effect_gas"), ("targetProperties", new[] { gasTarget }))),
                ("duration", 5f), ("hitCountMax", 1), ("fxLoopSystem", Particles(gasGo.transform, "Gas Cloud", Vector3.zero))));
        }

        /// <summary>
        /// A door (F) whose level trigger takes the player to the connected level (connection 0),
        /// and the marker where the player arrives from there, in front of the door.
        /// </summary>
        private static void LevelExit(string connectedLevel, Vector3 at)
        {
            Door door = Door(connectedLevel + " Exit", at, "exit");
            door.Interaction.LevelTrigger = Add<LevelTrigger>(door.gameObject, ("connectedLevel", connectedLevel),
                ("transitionType", LevelTransitionType.Fade), ("door", door), ("fadeTime", 0.5f));
            GameObject arrival = Go("From " + connectedLevel, world, at + new Vector3(-1.5f, 0f, 0f));
            arrival.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Add<EntityMarker>(arrival, ("markerFlags", MarkerFlags.Transition), ("connectedLevel", connectedLevel),
                ("controlMode", PlayerControlModes.FirstPerson));
        }

        /// <summary>
        /// The second level, the cellar below the tutorial: a floor, its start, the player, and the
        /// door back up with the marker where the player arrives from the tutorial.
        /// </summary>
        private static void BuildCellar()
        {
            watchedStart = Start(GameStartupMethods.NewGame);
            GameObject floor = Go("Floor", null, new Vector3(0f, -0.5f, 0f));
            floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            // the level holds the player, as the tutorial does; the start moves him to his marker
            GameObjectGenerator.Create(assets.GameSetup.player, Vector3.zero, Quaternion.identity);
            world = Go("World").transform;
            world.gameObject.SetActive(false);
            worldLogic = Go("World Logic", world).transform;
            LevelExit(Assets.PlayLevel, new Vector3(RowX, 0f, 0f));
            world.gameObject.SetActive(true);
        }

        /// <summary>A trigger volume of the level's logic that the player walks into.</summary>
        private static LogicTrigger Trigger(string name, Vector3 at, bool playOnce)
        {
            GameObject go = Go(name, world, at);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(2f, 3f, 1.5f);
            return Add<LogicTrigger>(go, ("playOnce", playOnce));
        }

        private static LogicTrigger.EventSettings Events(LogicTrigger trigger) => (LogicTrigger.EventSettings)Get(trigger, "events");

        /// <summary>
        /// Behind the lane (x = 1, z): a flooded pit, its water up over the head, so the player
        /// who walks in swims underwater.
        /// </summary>
        private static void Pool(float z)
        {
            GameObject poolGo = Go("Pool", world, new Vector3(1f, 0f, z));
            GameObject cell = Go("Water Cell", poolGo.transform, new Vector3(0f, 1f, 0f));
            cell.layer = LayerMask.NameToLayer("Water");
            var box = cell.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(2f, 3f, 1.5f);
            Add<Water>(poolGo, ("config", Asset<WaterConfig>("Pool Water", ("soundscape", assets.UnderwaterSoundscape),
                ("underwaterColor", new Color(0.1f, 0.3f, 0.35f, 0.6f)))));
        }

        /// <summary>
        /// Behind the lane (x = 1, z): a creaking floorboard (a sound trap) that whoever steps on
        /// it, player or guard, springs (trap_sprung); it sets off the alarm bell above it
        /// (alarm_rung), which rings for 5 seconds and arms again. Its ringing loops, loud for the
        /// ears of AI (Max, heard within a hearing config's max range: the guard's whole round).
        /// </summary>
        private static void TrapAndAlarm(float z)
        {
            GameObject bellGo = Go("Alarm Bell", world, new Vector3(1f, 3f, z));
            Sound.SoundSource ring = Sound(bellGo.transform, "Ring");
            Set(ring, "playPreset", Elnevel.Sound.SoundPlayPresets.LoopOnDemand);
            Set(ring, "asset", Asset<Sound.SoundAsset>("Alarm Bell", ("clips", new[] { AudioClip.Create("alarm_bell", 44100, 1, 44100, false) }),
                ("AILevelMin", AI.AISoundType.Max), ("AILevelMax", AI.AISoundType.Max), ("rangeMax", 30f)));
            var bell = Add<AlarmEntity>(bellGo, ("config", Asset<EntityConfig>("alarm_bell", ("entityId", "alarm_bell"))),
                ("triggerDuration", 5f), ("loopSource", ring));
            On((UnityEvent<GameObject>)Get(bell, "OnTriggered"), Count("alarm_rung"));

            GameObject boardGo = Go("Creaking Board", world, new Vector3(1f, 0.5f, z));
            var box = boardGo.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(2f, 1f, 1.5f);
            var creak = new SurfaceContactOverride();
            Defaults(creak);
            var trap = Add<SoundTrap>(boardGo, ("config", Asset<SoundTrapConfig>("trap_board", ("entityId", "trap_board"),
                ("contactOverrides", new[] { creak }))), ("soundSource", Sound(boardGo.transform, "Creak")));
            var sprung = (UnityEvent<GameObject>)Get(trap, "OnTrigger");
            On(sprung, Count("trap_sprung"));
            sprung.AddListener(bell.TryTrigger);
        }

        /// <summary>
        /// Behind the lane (x = 1, z): a play-once trigger that starts a choreographed line of the
        /// guard (choreography_started), reporting its end (choreography_completed). The line is
        /// captioned as dialogue from the Dialogue table (GUARD_IDLE).
        /// </summary>
        private static void Choreography(float z)
        {
            var line = new AI.Dialogue.DialogueNode();
            Defaults(line);
            line.asset = Asset<Sound.SoundAsset>("Guard Grumble", ("clips", new[] { AudioClip.Create("guard_idle", 88200, 1, 44100, false) }),
                ("captioned", true), ("captionId", "guard_idle"), ("captionType", Languages.CaptionMode.Dialogue));
            var dialogue = Asset<AI.Dialogue.DialogueConfig>("Guard Grumble", ("nodes", new[] { line }));
            var choreographer = Add<LogicChoreographer>(Go("Guard Grumble", worldLogic), ("dialogue", dialogue),
                ("targets", new EntityBehaviour[] { UnityEngine.Object.FindObjectOfType<AIEntity>() }));
            On((UnityEvent)Get(choreographer, "OnStart"), Count("choreography_started"));
            On((UnityEvent)Get(choreographer, "OnComplete"), Count("choreography_completed"));
            Events(Trigger("Grumble Trigger", new Vector3(1f, 1.5f, z), true)).OnEnterEvent.AddListener(_ => choreographer.Play());
        }

        /// <summary>
        /// A mounted cannon in the row (z), stocked: F on its fuse lights it, and a second later
        /// it fires, a puff of smoke from its muzzle.
        /// </summary>
        private static void Turret(float z)
        {
            GameObject go = Go("Cannon", world, new Vector3(RowX, 0f, z));
            VFX.VFXSystem muzzleSmoke = Particles(go.transform, "Muzzle Smoke", new Vector3(0.5f, 1.2f, 0f), false);
            EntityModel fuse = Model(Go("Fuse", go.transform, new Vector3(0f, 1.5f, 0f)).transform, new Vector3(0.3f, 0.4f, 0.8f));
            var turret = Add<MountedTurret>(go, ("config", Asset<MountedTurretConfig>("turret_cannon", ("entityId", "turret_cannon"))),
                ("muzzleSmoke", muzzleSmoke), ("fuseTime", 1f), ("fuseTrigger", fuse.Interaction),
                ("startStockFlags", MountedTurretStockFlags.Propellant | MountedTurretStockFlags.Ammunition | MountedTurretStockFlags.Fuse));
            var light = new InteractionEvent();
            light.AddListener(turret.TryLightFuseTouch);
            Set(fuse.Interaction, "InputActions", new[] { new InteractionAction(new Input.InputParams(Input.InputActions.Interact), light) });
        }

        /// <summary>A ladder in the row (z), 8 high against a wall: walking into it (W) climbs it.</summary>
        private static void Ladder(float z)
        {
            GameObject go = Go("Ladder", world, new Vector3(RowX, 0f, z));
            GameObject rungs = Go("Rungs", go.transform, new Vector3(0f, 4f, 0f));
            rungs.layer = LayerMask.NameToLayer("Climbable");
            rungs.AddComponent<BoxCollider>().size = new Vector3(0.2f, 8f, 1f);
            GameObject volume = Go("Ladder Volume", go.transform, new Vector3(-0.3f, 4f, 0f));
            var box = volume.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.6f, 8f, 1f);
            Add<ClimbableEntity>(go, ("config", Asset<ClimbableConfig>("climbable_ladder", ("entityId", "climbable_ladder"))),
                ("climbableType", ClimbableTypeFlags.Ladder), ("climbableCollider", Add<ClimbableCollider>(rungs)),
                ("climbableTrigger", Add<LadderTrigger>(volume)));
        }

        /// <summary>The floor of the rows' far end, past the level's floor (z 30..38).</summary>
        private static void FarFloor()
        {
            GameObject floor = Go("Far Floor", world, new Vector3(4f, -0.5f, 34f));
            floor.AddComponent<BoxCollider>().size = new Vector3(12f, 1f, 8f);
        }

        /// <summary>
        /// A rope in the row (z), hung 6 up and let down to a metre above the floor: walking into
        /// it (W) climbs it.
        /// </summary>
        private static void Rope(float z)
        {
            GameObject go = Go("Rope", world, new Vector3(RowX, 6f, z));
            go.layer = LayerMask.NameToLayer("Climbable");
            go.AddComponent<BoxCollider>();
            go.AddComponent<LineRenderer>().useWorldSpace = false;
            GameObject volume = Go("Rope Volume", go.transform);
            var box = volume.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1.2f, 6f, 1.2f);
            Add<ClimbableRope>(go, ("config", Asset<ClimbableConfig>("climbable_rope", ("entityId", "climbable_rope"))),
                ("climbableType", ClimbableTypeFlags.Rope), ("climbableCollider", Add<ClimbableCollider>(go)),
                ("climbableTrigger", Add<RopeTrigger>(volume)), ("maxLength", 6f), ("groundCheckMask", (LayerMask)LayerMask.GetMask("Default")));
        }

        /// <summary>
        /// A door spawner in the row (z) that places the library's storeroom door as the level
        /// starts, in its first frame, not a game frame later (door_spawned), its lock given the
        /// key id "storeroom" and set unlocked, so F opens it.
        /// </summary>
        private static void SpawnedDoor(float z)
        {
            var keyLock = new DoorSpawner.KeyLockProperty();
            Defaults(keyLock);
            Set(keyLock, "keyId", "storeroom");
            var spawner = Add<DoorSpawner>(Go("Storeroom Door Spawner", world, new Vector3(RowX, 0f, z)),
                ("entity", assets.LibraryEntity("door_storeroom")), ("delayFrames", 0));
            Set(Get(spawner, "interact"), "keyLocks", new[] { keyLock });
            On((UnityEvent<EntityBehaviour>)Get(spawner, "OnSpawnComplete"), Count("door_spawned"));
        }

        /// <summary>
        /// An effect of an object: a particle system that plays when the effect is played. A loop
        /// emits until the effect is stopped, a one-shot for a second; its particles live a second.
        /// </summary>
        private static VFX.VFXSystem Particles(Transform owner, string name, Vector3 at, bool loop = true)
        {
            GameObject go = Go(name, owner, at);
            var main = go.AddComponent<ParticleSystem>().main;
            main.playOnAwake = false;
            main.loop = loop;
            main.duration = 1f;
            main.startLifetime = 1f;
            return Add<VFX.VFXSystem>(go, ("targetComponents", new VFX.VFXComponent[] { Add<VFX.ParticleFX>(go) }));
        }

        /// <summary>A sound source of an object, its clip a blank placeholder.</summary>
        private static Sound.SoundSource Sound(Transform owner, string name)
        {
            GameObject go = Go(name, owner);
            go.AddComponent<AudioSource>();
            return Widgets(Add<Sound.SoundSource>(go));
        }

        /// <summary>The model of a used object: a box on the Interactive layer that the player selects.</summary>
        private static EntityModel Model(Transform owner, Vector3 size)
        {
            GameObject modelGo = Go("Model", owner);
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = size;
            return Add<EntityModel>(modelGo, ("interaction", Add<InteractiveBehaviour>(modelGo)), ("collider", box), ("hitbox", box));
        }

        /// <summary>A LogicGlobal that adds one to a key each time it is applied.</summary>
        private static LogicGlobal Count(string key) => Global(key, 1, LogicArithmeticOperation.Add);

        /// <summary>A LogicGlobal of the level's logic that applies one change to a key.</summary>
        private static LogicGlobal Global(string key, int value, LogicArithmeticOperation operation = LogicArithmeticOperation.Equal)
        {
            object variable = new LogicVariable();
            Set(variable, "varName", key);
            Set(variable, "varType", LogicVariableTypes.Int);
            Set(variable, "operation", operation);
            Set(variable, "intValue", value);
            return Add<LogicGlobal>(Go("Global " + key, worldLogic), ("target", (LogicVariable)variable));
        }

        /// <summary>An event's persistent call to a global's Apply, as the level's inspector wires it.</summary>
        private static void On<T>(UnityEvent<T> e, LogicGlobal global) => e.AddListener(_ => global.Apply());

        private static void On(UnityEvent e, LogicGlobal global) => e.AddListener(global.Apply);
    }
}
