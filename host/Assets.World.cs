using System;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Levels;
using Elnevel.Logic;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Research;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.UI.Journal;
using Elnevel.Utility;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The world's assets: research, and the entities the level's world rows use.</summary>
    internal sealed partial class Assets
    {
        /// <summary>The second level, reached through the tutorial's exit door.</summary>
        public const string CellarLevel = "Cellar";

        private ResearchManager Research(GameObject root) =>
            Add<ResearchManager>(root,
                ("researchAtlas", Asset<ResearchEntryAtlas>("Research Entries", ("researchEntries", new[]
                {
                    // the coin and the key share one identifier: researching either teaches both
                    Entry("curios", Researchable("bandage", "item_bandage"), Researchable("metal", "item_coin", "item_key_brass")),
                    Entry("munitions", Researchable("pistol_round", "item_ammo_pistol")),
                    RatEntry(out ResearchSerumConfig ratSerum),
                }))),
                ("researchSerumAtlas", Asset<ResearchSerumAtlas>("Research Serums", ("researchSerumList", new[] { ratSerum }))),
                ("researchSubstanceAtlas", Asset<ResearchSubstanceAtlas>("Research Substances", ("researchSubstanceList", ratSerum.SerumSubstances))),
                ("failedSerum", (InventoryItemConfig)LibraryEntity("item_serum_spoiled")),
                ("researchItemLogText", ItemText("Research Item", "RESEARCH_ITEM")),
                ("duplicateResearchLogText", ItemText("Research Duplicate", "RESEARCH_DUPLICATE")),
                ("researchFormulaLogText", ItemText("Research Formula", "RESEARCH_FORMULA")),
                ("researchCompleteLogText", ItemText("Research Complete", "RESEARCH_COMPLETE")),
                ("researchPassiveLogText", ItemText("Research Passive", "RESEARCH_PASSIVE")));

        private static ResearchEntryConfig Entry(string id, params ResearchItemProperty[] researchables) =>
            Asset<ResearchEntryConfig>(id, ("researchEntryID", id), ("researchables", researchables));

        /// <summary>What research learns from the library's items of the ids: one identifier.</summary>
        private ResearchItemProperty Researchable(string identifier, params string[] itemIds)
        {
            var property = new ResearchItemProperty();
            Defaults(property);
            Set(property, "identifier", Asset<ResearchItemIdentifier>(identifier, ("identifierId", identifier)));
            var items = new InventoryItemConfig[itemIds.Length];
            for (int i = 0; i < items.Length; i++) items[i] = (InventoryItemConfig)LibraryEntity(itemIds[i]);
            return Set(property, "itemConfigs", items);
        }

        /// <summary>The library's entity of the id, as an asset field of the level references it.</summary>
        internal EntityConfig LibraryEntity(string id)
        {
            GameSetup.EntityLibrary.TryGetPackages(out EntityPackage[] packages);
            foreach (EntityPackage package in packages)
            {
                package.RetrieveAssets(out EntityConfig[] assets);
                foreach (EntityConfig config in assets)
                    if (config.EntityId == id) return config;
            }
            throw new ArgumentException("no library entity " + id);
        }

        /// <summary>
        /// Adds the library's world package: the storeroom door that a level's door spawner
        /// places.
        /// </summary>
        private void WorldPackage(EntityLibrary library) => AddPackage(library, "World", StoreroomDoor());

        /// <summary>
        /// A door on go that swings 90 degrees on its hinge, its model on the Interactive layer.
        /// </summary>
        internal static Door HingedDoor(GameObject go, DoorConfig config)
        {
            GameObject hinge = Go("Hinge", go.transform);
            GameObject modelGo = Go("Model", hinge.transform, new Vector3(0f, 1f, 0f));
            modelGo.layer = LayerMask.NameToLayer("Interactive");
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.1f, 2f, 1f);
            var model = Add<EntityModel>(modelGo, ("interaction", Add<InteractiveBehaviour>(modelGo)), ("collider", box), ("hitbox", box));
            var door = Add<Door>(go, ("config", config), ("model", model));
            Set(door.Motion, "transform", hinge.transform);
            door.Motion.Enabled = true;
            door.Motion.MotionFlags = DoorMotionFlags.Rotation;
            door.Motion.OpenSpeed = 2f;
            door.Motion.CloseSpeed = 2f;
            door.Motion.EndRotation = new Vector3(0f, 90f, 0f);
            return door;
        }

        /// <summary>
        /// A hinged door (door_storeroom) with one key lock, locked and keyless as the prefab holds
        /// it: the spawner that places it gives the lock its key id and whether it starts locked.
        /// Its own logic counts its opens in the global storeroom_opened.
        /// </summary>
        private DoorConfig StoreroomDoor()
        {
            var config = Asset<DoorConfig>("door_storeroom", ("entityId", "door_storeroom"), ("entityType", EntityTypes.Props));
            GameObject prefab = Prefab("door_storeroom");
            var keyLock = Add<KeyLock>(Go("Lock", prefab.transform, new Vector3(0f, 1f, 0f)),
                ("config", Asset<KeyLockConfig>("lock_storeroom", ("entityId", "lock_storeroom"))));
            Door door = HingedDoor(prefab, config);
            door.Interaction.KeyLocks = new[] { keyLock };
            door.Interaction.ControlLocks = true;
            object opened = new LogicVariable();
            Set(opened, "varName", "storeroom_opened");
            Set(opened, "varType", LogicVariableTypes.Int);
            Set(opened, "operation", LogicArithmeticOperation.Add);
            Set(opened, "intValue", 1);
            var global = Add<LogicGlobal>(Go("Global storeroom_opened", prefab.transform), ("target", (LogicVariable)opened));
            ((Door.EventSettings)Get(door, "events")).OnOpenEnd.AddVoidPersistentListener(global, nameof(LogicGlobal.Apply));
            Set(config, "prefab", door);
            return config;
        }
    }
}
