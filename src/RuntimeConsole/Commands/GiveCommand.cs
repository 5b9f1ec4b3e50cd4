/*
 * Gives the player a loadout, an entity group or a single entity, with an optional second argument
 * that is either a quantity or a "keyid:" value. Execute first tries the argument as a loadout,
 * then as a plural entity type, then as a single entity id. Matched configs are created in a loop
 * capped at 100 instances. Each instance is handled by the type it reports: items go into the
 * equipment or are dropped as pickups, weapons go into the weapon slots, and pickups transfer
 * their linked item. DropPickup stacks each dropped pickup one collision radius above the previous
 * one. A summary reply replaces the result whenever anything reached the player.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel.Players;
    using Elnevel.Entity;
    using Elnevel.Entity.Items;
    using Elnevel.Entity.Weapons;

    public static class GiveCommand
    {
        private const string loadoutId = "loadout";
        /// <summary>
        /// Prefix that marks a second argument as a key id; the rest of the string becomes the key,
        /// e.g. "keyid:red" yields "red". StartsWith here is case-sensitive.
        /// </summary>
        private const string keyArgPrefix = "keyid:";
        /// <summary>
        /// Distance used both for the drop point in front of the player and as the vertical step
        /// between stacked drops.
        /// </summary>
        private const float collisionRadius = 1f;
        /// <summary>
        /// Upper bound on instances created in one call across all config variants, since
        /// spawnedEntities is never reset between variants.
        /// </summary>
        private const int spawnLimit = 100;
        private const float spawnRange = 100f;
        
        /// <summary>
        /// Entity id spawned in place of a config that is not allowed outside development builds.
        /// </summary>
        private const string spoilerEntityId = "ai_spoiler";
        /// <summary>
        /// Records which kind of second argument was recognised; None means no key id or quantity
        /// was recognised.
        /// </summary>
        private enum ArgTypes
        {
            None   = 0,
            Quantity = 1,
            KeyId    = 2,
        }

        public static readonly string name = "GIVE";
        public static readonly string description = "Gives values and items to the player.";
        public static readonly string usage = "GIVE [value] | [item]";

        private static System.StringComparison comparer = System.StringComparison.OrdinalIgnoreCase;

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            int argLen = args.Length;

            if (argLen > 0)
            {
                PlayerEntity player = GameManager.Player;

                if (!player)
                {
                    return "No active player found.";
                }

                string result = string.Empty;
                // Lower-cased once so the loadout lookup, the entity lookups and the reply text
                // all use the same form.
                string arg1 = args[0].ToLower();

                // Inject group give flag to be set based on actual found results of the entity group or unit.
                bool injectGroup = false;

                // Check for additional inputs such as key id or quantity.
                ArgTypes addArg = ArgTypes.None;

                // Set whenever at least one instance reached the player or was dropped for them;
                // this flag alone decides whether the summary reply replaces result.
                bool inLuggage = false;

                bool requipActiveWeapon = false;

                int quantity = 1;
                int ammoCapacity = 0;
                int ammoSpawned = 0;
                int spawnedEntities = 0;

                string keyArgValue = string.Empty;

                EntityConfig[] configVariants = null;
                EntityConfig entityConfig = null;
                EntityBehaviour entity = null;
                InventoryItem itemContext = null;
                ItemPickup pickup = null;
                PlayerWeapon weaponContext = null;
                InventoryItemConfig ammoItem = null;
                EntityTypes entityType = EntityTypes.None;

                // Development builds skip the allowed-entity check in the spawn loop.
                bool isDev = GameManager.GameSetup.IsDevelopmentBuild;

                // AddLuggageCase runs before any lookup, on every call that has an argument and a
                // player.
                player.Equipment.AddLuggageCase();

                // Check for loadout first

                if (player.Equipment.AddLoadout(arg1, comparer))
                {
                    result = string.Concat("Player has recieved loadout '", arg1, "'.");
                    return result;
                }

                // Second check for plural entity group.
                // Then check individual entity
                if (EntityManager.IsEntityTypePlural(arg1, out entityType))
                {
                    // A plural type counts as found only when at least one config of that type
                    // exists; otherwise injectGroup stays false and the unknown-input message is
                    // returned.
                    if (EntityManager.TryGetAllEntityType(entityType, out configVariants) > 0)
                    {
                        injectGroup = true;
                    }
                }
                else if (EntityManager.TryFindEntityType(arg1, out entityConfig) && entityConfig != null)
                {
                    // A single match is wrapped in a one-element array so the spawn loop handles
                    // single ids and groups in the same way.
                    configVariants = new EntityConfig[] { entityConfig };
                    entityType = entityConfig.EntityType;
                    injectGroup = true;
                }

                // There may be recongized second arguments such as quantity and item key ids.
                // Check this now.
                if (injectGroup)
                {
                    // The single-id lookup runs again here, so an argument that also names an
                    // individual entity replaces the group array with that one config.
                    if(EntityManager.TryFindEntityType(arg1, out entityConfig))
                    {
                        configVariants = new EntityConfig[] { entityConfig };
                    }

                    if (argLen > 1)
                    {
                        // Definable only as item type.

                        int arg2 = 1;

                        if (args[arg2].StartsWith(keyArgPrefix))
                        {
                            // The key id is later applied to every created item through SetKeyId,
                            // and quantity stays 1.
                            keyArgValue = args[arg2].Substring(keyArgPrefix.Length);
                            addArg = ArgTypes.KeyId;
                        }
                        else if (int.TryParse(args[arg2], out quantity))
                        {
                            // Define the amount, just in case.
                            quantity = Mathf.Max(quantity, 1);

                            // Only a parsed integer switches the mode to Quantity, which lets item
                            // stacks hold more than one unit.
                            addArg = ArgTypes.Quantity;
                        }
                    }

                    // ammoSpawned is the remaining-units counter for the spawn loop and is reset
                    // to the full quantity for each config variant.
                    ammoSpawned = quantity;

                    // configVariants is non-null here, because both branches that set injectGroup
                    // also fill the array.
                    if (configVariants.Length > 0)
                    {
                        // Create a dummy variable to be used to drop outside the area and push item / weapon to the pool
                        int construct = quantity;

                        // Specialized spawning rules if we are talking about weapons or items
                        int dropCount = 0;

                        // AI are placed at the world point up to spawnRange ahead, and other types
                        // use the collision-radius overload. The rotation faces back toward the
                        // camera on the horizontal plane and is used only for the spoiler spawn.
                        Vector3 start = player.mainCameraTr.position;
                        Vector3 end = entityType != EntityTypes.AI ? player.Interact.GetWorldPoint(collisionRadius, spawnRange) : player.Interact.GetWorldPoint(spawnRange);
                        Quaternion lookRotation = Quaternion.LookRotation(new Vector3(start.x - end.x, 0, start.z - end.z), Vector3.up);

                        // Might have to batch this in overlap box recursion in the future or try/catch it somehow...
                        foreach (var configEntry in configVariants)
                        {
                            // Outside development builds, a disallowed config for which the
                            // spoiler config is found spawns the spoiler at the spawn point and
                            // ends the whole command.
                            if (!isDev && !configEntry.IsEntityAllowed())
                            {
                                if (EntityManager.TryFindEntityType(spoilerEntityId, out EntityConfig spoilerConfig))
                                {
                                    entity = spoilerConfig.CreateEntity<EntityBehaviour>(end, lookRotation, null, false);

                                    result = string.Format("Could not spawn " + configEntry.EntityId + " as it is not allowed.");
                                    return result;
                                }
                            }

                            // Each pass subtracts construct, the units the last instance took,
                            // from the remaining count. For example, quantity 250 with a stack
                            // maximum of 100 creates stacks of 100, 100 and 50. A continue inside
                            // the switch still runs this subtraction and the spawnLimit count.
                            ammoSpawned = quantity;

                            // Give XYZ entities or items until the count is reached.
                            for (; ammoSpawned > 0 && spawnedEntities < spawnLimit; ammoSpawned -= construct, spawnedEntities++)
                            {
                                // We dont want to equip these items. Just drop them to the pool.
                                // UNLESS if its a weapon component being given forcefully.
                                // This counts for both the weapon type and ect.
                                if (entityType == EntityTypes.Items)
                                {
                                    // Item configs are created through the generic InventoryItem
                                    // overload and parented to the player's transform.
                                    entity = configEntry.CreateEntity<InventoryItem>(player.position, player.rotation, player.Transform);
                                }
                                else if (entityType == EntityTypes.Weapons)
                                {
                                    if (configEntry is WeaponConfig weaponConfig)
                                    {
                                        // The default ammo type and capacity are kept, so the
                                        // Items case below loads them into any item it handles
                                        // afterwards in this call.
                                        if (weaponConfig.TryGetDefaultAmmoType(out var ammoTypeConfig))
                                        {
                                            ammoItem = ammoTypeConfig.ItemType;
                                            ammoCapacity = weaponConfig.AmmoCapacityMax;
                                        }

                                        // A weapon with an item type is spawned as that item, so
                                        // the switch below handles it by the type the instance
                                        // reports.
                                        if (weaponConfig.ItemType)
                                        {
                                            entity = weaponConfig.ItemType.CreateEntity(player.position, player.rotation, player.Transform);
                                        }
                                        else
                                        {
                                            entity = configEntry.CreateEntity(player.position, player.rotation, player.Transform);
                                        }
                                    }
                                }
                                // Create entiy instance and try to parse the value for the script.
                                else
                                {
                                    entity = configEntry.CreateEntity(player.position, player.rotation, player.Transform);
                                }

                                // Define behaviour based on entity archetype.
                                // This is very similar to interaction commands but may be way more streamlined in a reworked interaction interface.
                                if (entity)
                                {
                                    // The switch uses the created instance's own type, which can
                                    // differ from the group type, e.g. a weapon spawned through
                                    // its item type.
                                    EntityTypes type = entity.EntityType;

                                    switch (type)
                                    {
                                        case EntityTypes.Items:
                                        {
                                            if (!entity.TryGetComponent<InventoryItem>(out itemContext))
                                            {
                                                continue;
                                            }

                                            // Luggage items count as received without further
                                            // handling here.
                                            if (player.Equipment.IsLuggageItemType(itemContext.ItemType))
                                            {
                                                inLuggage = true;
                                                continue;
                                            }

                                            // Set the item context.
                                            if (addArg == ArgTypes.Quantity)
                                            {
                                                // Stack size is capped by the item's maximum, so a
                                                // large quantity is split across several instances.
                                                construct = Mathf.Min(ammoSpawned, itemContext.StackCountMax);
                                            }
                                            else
                                            {
                                                construct = 1;
                                            }

                                            // Only drop a single unit if we spawn more than one typ (#)
                                            construct = Mathf.Max(construct, 1);

                                            itemContext.SetQuantity(construct);

                                            // ammoItem is set only in the weapon branch, so plain
                                            // items are loaded only after a weapon config in the
                                            // same call.
                                            if(ammoItem)
                                            {
                                                itemContext.SetLoadedType(ammoItem);
                                                itemContext.SetLoadedQuantity(ammoCapacity);
                                            }

                                            if (addArg == ArgTypes.KeyId)
                                            {
                                                itemContext.SetKeyId(keyArgValue);
                                            }

                                            // Manual transfer success?
                                            if (player.Equipment.AddItem(itemContext) != ItemTransferResult.None)
                                            {
                                                // Any transfer result other than None counts as
                                                // received, including a partial one.
                                                inLuggage = true;
                                                continue;
                                            }

                                            // An item that could not be stored is converted to a
                                            // world pickup and dropped, if its type defines one.
                                            // Each drop raises dropCount so the next pickup lands
                                            // one collision radius higher.
                                            if (itemContext.ItemType.Pickup)
                                            {
                                                Vector3 dropPosition = player.Interact.GetWorldPoint(collisionRadius);
                                                dropPosition = dropPosition + new Vector3(0, collisionRadius * dropCount, 0);
                                                Quaternion dropRotation = Quaternion.LookRotation(start - dropPosition, Vector3.up);

                                                pickup = itemContext.ConvertToPickup();

                                                DropPickup(player, pickup, dropCount);

                                                dropCount++;
                                                inLuggage = true;
                                                continue;
                                            }

                                            // An item that could neither be stored nor dropped is
                                            // destroyed. The break ends only the switch, so the
                                            // loop goes on creating the remaining units.
                                            GameObject.Destroy(entity.gameObject);

                                            result = string.Concat("Could not add '", arg1, "' to inventory or drop item as pickup.");

                                            break;
                                        }
                                        case EntityTypes.Weapons:
                                        {
                                            // A weapon counts as received only when TryAddWeapon
                                            // succeeds.
                                            if (entity.TryGetComponent<PlayerWeapon>(out weaponContext))
                                            {
                                                if (player.Equipment.TryAddWeapon(weaponContext))
                                                {
                                                    inLuggage = true;
                                                    continue;
                                                }
                                            }
                                            continue;
                                        }
                                        case EntityTypes.Pickups:
                                        {
                                            if (!entity.TryGetComponent<ItemPickup>(out pickup) || !pickup.TryGetOrCreateItemLink(out itemContext))
                                            {
                                                continue;
                                            }

                                            // A complete transfer hides the pickup; a partial or
                                            // failed transfer drops it in front of the player.
                                            ItemTransferResult transferResult = player.Equipment.AddItem(itemContext);

                                            switch (transferResult)
                                            {
                                                case ItemTransferResult.Complete:
                                                    pickup.gameObject.SetActive(false);
                                                    break;
                                                case ItemTransferResult.Partial:
                                                case ItemTransferResult.None:
                                                    DropPickup(player, pickup, dropCount);
                                                    dropCount++;
                                                    break;
                                            }

                                            // The linked item's quantity after the transfer
                                            // becomes the step subtracted from the remaining
                                            // count, at least 1 so the loop always advances.
                                            construct = Mathf.Max(itemContext.Quantity, 1);
                                            inLuggage = true;

                                            break;
                                        }
                                        default:
                                            // Other entity types clear the remaining count, so one
                                            // instance is created per variant, and they do not set
                                            // inLuggage.
                                            ammoSpawned = 0;
                                            break;
                                    }

                                }
                            }
                        }
                    }
                }
                else
                {
                    // No valid input.
                    result = string.Format("Could not determine value or item named '{0}'.", args[0]);
                }

                // The summary is written only when something reached the player; otherwise the
                // last failure message or an empty string is returned.
                if (inLuggage)
                {
                    if (requipActiveWeapon)
                    {
                        player.Inventory.TryEquipItem(weaponContext.LinkedItem, false, false);
                        player.Inventory.DrawItem(weaponContext.LinkedItem);
                    }

                    // A grant with several configs reports the entityType name instead of the
                    // typed argument.
                    if(configVariants.Length > 1)
                    {
                        result = string.Format("Player has received {0} of all entities from group '{1}'.", quantity, entityType);
                    }
                    else if (addArg == ArgTypes.KeyId)
                    {
                        result = string.Format("Player has received {0} of '{1}' with key id '{2}'.", quantity, arg1, keyArgValue);
                    }
                    else
                    {
                        result = string.Format("Player has received {0} of '{1}'.", quantity, arg1);
                    }
                }
                return result;
            }

            // No arguments returns the help text for GIVE.
            return HelpCommand.Execute(name);
        }

        /// <summary>
        /// Places a pickup one collision radius ahead of the player, raised by dropCount radii and
        /// facing the camera, e.g. the third drop (dropCount 2) sits 2 units above the first. The
        /// pickup is detached from its parent first and keeps its world position.
        /// </summary>
        private static void DropPickup(PlayerEntity player, ItemPickup pickup, int dropCount)
        {
            Vector3 start = player.mainCameraTr.position;
            Vector3 end = player.Interact.GetWorldPoint(collisionRadius);
            end = end + new Vector3(0, collisionRadius * dropCount, 0);
            Quaternion lookRotation = Quaternion.LookRotation(start - end, Vector3.up);

            pickup.Transform.SetParent(null, true);
            pickup.Transform.SetPositionAndRotation(end, lookRotation);
        }

    }
}
