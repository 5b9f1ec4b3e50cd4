/*
 * Console command that spawns an entity, or every entity of a group, near the player, and hands
 * items straight to the player's equipment where it can. The first argument is lowercased and
 * looked up first as a plural group name, then as a single entity id, and an optional count is
 * clamped to 1–100. Each config is then created in a loop of passes that share one spawn point and
 * one pass counter. Items are grouped into stacks, and flagged results are marked for the save
 * system. When anything was handed out, placed or played, the reply is replaced by a summary line.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;
using Elnevel.Saving;
using Elnevel.Players;
using Elnevel.Utility;
using Elnevel.World;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class SpawnCommand
    {
        /// <summary>
        /// Vertical step between passes. The offset grows with the pass count and adds up, so
        /// successive positions sit 0, 1, 3 and 6 units above the first point.
        /// </summary>
        private const float collisionRadius = 1f;
        /// <summary>
        /// Distance passed to the player's GetWorldPoint when picking the spawn point.
        /// </summary>
        private const float spawnRange = 100f;
        /// <summary>
        /// Caps both the parsed amount and the total passes across all configs of one call, so a
        /// group spawn makes at most 100 passes per call.
        /// </summary>
        private const int spawnLimit = 100;
        private const string spoilerEntityId = "ai_spoiler";

        public static readonly string name = "SPAWN";
        public static readonly string description = "Spawn entities into the game world.";
        public static readonly string usage = "SPAWN [entity]";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // spawn desk
            // spawn boss
            // spawn pack_pistol 1
            // spawn pack_revolver 1
            // spawn guards
            // spawn all_prizes 1
            // spawn all_maps 1
            // spawn all_pistols 1

            if (args.Length == 0)
                return HelpCommand.Execute(name);

            PlayerEntity player = GameManager.Player;
            // Unity's bool conversion on the player object also treats a destroyed player as
            // missing.
            if (!player)
                return "No active player found.";

            string result = string.Empty;
            // Lowercased for both lookups and the reply; args[0] itself keeps its original case.
            string entityName = args[0].ToLower();
            bool hasAddedItemsToPlayer = false;
            bool isEntityTypeFound = false;

            int amount = 1;
            int amountCounter = 0;
            // Units still to spawn for the current config. It is reset to amount for each config
            // and lowered inside each pass.
            int qty = 0;
            bool parsedAmountInput = false;

            var entityPrefabs = Array.Empty<EntityConfig>();
            EntityConfig itemPrefab = null;
            InventoryItemConfig loadedItemPrefab = null;
            EntityTypes entityType = EntityTypes.None;
            EntityBehaviour spawnedEntity = null;

            // A group name fills entityPrefabs with every config of that type, and a single id
            // wraps its one config, so the spawn loop below is the same for both. If neither
            // matches, isEntityTypeFound stays false and the reply names the unknown input.
            if (EntityManager.IsEntityTypePlural(entityName, out entityType))
            {
                int amountFound = EntityManager.TryGetAllEntityType(entityType, out entityPrefabs);
                if (amountFound > 0)
                {
                    isEntityTypeFound = true;
                }
            }
            else if (EntityManager.TryFindEntityType(entityName, out itemPrefab))
            {
                if (itemPrefab != null)
                {
                    entityPrefabs = new EntityConfig[] { itemPrefab };
                    entityType = itemPrefab.EntityType;
                    isEntityTypeFound = true;
                }
            }

            if (isEntityTypeFound)
            {
                // A failed parse leaves amount at 1; parsedAmountInput stays false, so item
                // stacks fall back to their maximum size.
                if (args.Length > 1 && int.TryParse(args[1], out int parsedAmount))
                {
                    // Clamped so "0" spawns 1 and "500" spawns 100.
                    amount = Mathf.Clamp(parsedAmount, 1, spawnLimit);
                    parsedAmountInput = true;
                }
                if (entityPrefabs.Length > 0)
                {
                    // Spawn all entities defined by an input group.

                    int itemsSpawned = amount;
                    // Holds the ammo or load count for the current item. It is not reset between
                    // configs, unlike loadedItemPrefab.
                    int loadedQuantity = 0;

                    // The camera position is used for facing, not for placement.
                    Vector3 playerPos = player.mainCameraTr.position;
                    // AI uses the single-argument GetWorldPoint overload and every other type the
                    // two-argument one. The point is computed once and shared by all configs.
                    Vector3 spawnPos = (entityType == EntityTypes.AI) ? player.Interact.GetWorldPoint(spawnRange) : player.Interact.GetWorldPoint(1f, spawnRange);
                    // The look direction has its vertical part zeroed, so spawned entities face
                    // the player horizontally without tilting.
                    Quaternion spawnRot = Quaternion.LookRotation(new Vector3(playerPos.x - spawnPos.x, 0, playerPos.z - spawnPos.z), Vector3.up);

                    bool isEntitySpoiler = false;
                    ItemPickup spawnedPickup;
                    bool addedToInventory = false;
                    int itemArgId = 0;

                    foreach (EntityConfig config in entityPrefabs)
                    {
                        addedToInventory = false;
                        loadedItemPrefab = null;

                        if (!config.IsEntityASpoiler() && EntityManager.TryFindEntityType(spoilerEntityId, out EntityConfig spoilerEntity))
                        {
                            spawnedEntity = spoilerEntity.CreateEntity<EntityBehaviour>(spawnPos, spawnRot, null, false);
                            return $"Could not spawn {config.EntityId} as it is not allowed.";
                        }

                        qty = amount;
                        // Pass loop for one config. It ends when qty runs out or the call has made
                        // spawnLimit passes in total.
                        while (qty > 0 && amountCounter < spawnLimit)
                        {
                            spawnPos += new Vector3(0, collisionRadius * amountCounter, 0);
                            // A weapon config is made below, as its item when it has one.
                            spawnedEntity = (config is WeaponConfig) ? null : config.CreateEntity<EntityBehaviour>(spawnPos, spawnRot, null, false);

                            // This switch keys on the requested type and only gathers what to load
                            // into an item; the switch below keys on what was actually created.
                            switch (entityType)
                            {
                                case EntityTypes.AI:
                                    isEntitySpoiler = true;
                                    break;
                                case EntityTypes.Items:
                                    {
                                        var itemType = config as InventoryItemConfig;
                                        if (itemType is InventoryItemConfig)
                                        {
                                            // An item with a weapon gets the weapon's default ammo
                                            // at full capacity. A SpawnLoaded item with its own
                                            // LoadedType overrides that, because it is checked
                                            // second.
                                            if (itemType.Weapon && itemType.Weapon.TryGetDefaultAmmoType(out WeaponAmmoTypeConfig defaultAmmo))
                                            {
                                                loadedItemPrefab = defaultAmmo.ItemType;
                                                loadedQuantity = itemType.Weapon.AmmoCapacityMax;
                                            }
                                            if (itemType.SpawnLoaded && itemType.LoadedType != null)
                                            {
                                                loadedItemPrefab = itemType.LoadedType;
                                                loadedQuantity = itemType.LoadedCountMax;
                                            }
                                        }
                                    }
                                    break;
                                case EntityTypes.Weapons:
                                    {
                                        var weaponType = config as WeaponConfig;
                                        if (weaponType is WeaponConfig)
                                        {
                                            if (weaponType.TryGetDefaultAmmoType(out WeaponAmmoTypeConfig defaultAmmoPrefab))
                                            {
                                                loadedItemPrefab = defaultAmmoPrefab.ItemType;
                                                loadedQuantity = weaponType.AmmoCapacityMax;
                                            }
                                            if (weaponType.ItemType)
                                            {
                                                // A weapon with an item type is spawned as that
                                                // item alone.
                                                spawnedEntity = weaponType.ItemType.CreateEntity(spawnPos, spawnRot);
                                            }
                                            else
                                            {
                                                spawnedEntity = config.CreateEntity(spawnPos, spawnRot);
                                            }
                                        }
                                    }
                                    break;

                                default:
                                    break;
                            }
                            if (spawnedEntity)
                            {
                                // Keys on the created entity's own type, which can differ from the
                                // requested group type.
                                switch (spawnedEntity.EntityType)
                                {
                                    case EntityTypes.AI:
                                        if (spawnedEntity is AIEntity aiEntity)
                                        {
                                            // Spawned AI is switched to the Awake mode at once.
                                            aiEntity.SetMode(AIModes.Awake);
                                        }
                                        break;
                                    case EntityTypes.Items:
                                        if (spawnedEntity.TryGetComponent<InventoryItem>(out InventoryItem item))
                                        {
                                            // Take an item whose stack maximum is 12 and a count
                                            // of 30: the passes make stacks of 12, 12 and 6 as qty
                                            // goes 30 → 18 → 6 → 0. Without a count, one full
                                            // stack of 12 is made and qty drops from 1 to -11,
                                            // ending the loop.
                                            if (parsedAmountInput)
                                            {
                                                itemsSpawned = Mathf.Min(qty, item.StackCountMax);
                                            }
                                            else
                                            {
                                                itemsSpawned = item.StackCountMax;
                                            }
                                            itemsSpawned = Mathf.Max(itemsSpawned, 1);
                                            item.SetQuantity(itemsSpawned);
                                            // The stack counts toward the amount by what it
                                            // holds; the pass takes off the last one below.
                                            qty -= itemsSpawned - 1;
                                            // Applies the load type and count gathered above. On
                                            // the weapon path, the count comes from the weapon
                                            // entity instead.
                                            if (loadedItemPrefab)
                                            {
                                                item.SetLoadedType(loadedItemPrefab);
                                                item.SetLoadedQuantity(loadedQuantity);
                                            }

                                            // Item types with a pickup become world pickups and
                                            // are flagged for saving. Others go to the player's
                                            // equipment, and one the equipment cannot take (result
                                            // None) is destroyed.
                                            if (item.ItemType.Pickup)
                                            {
                                                spawnedPickup = item.ConvertToPickup();
                                                isEntitySpoiler = true;
                                                hasAddedItemsToPlayer = true;
                                            }
                                            else
                                            {
                                                ItemTransferResult itemResult = player.Equipment.AddItem(item);
                                                if (itemResult != ItemTransferResult.None)
                                                {
                                                    hasAddedItemsToPlayer = true;
                                                }
                                                else
                                                {
                                                    UnityEngine.Object.Destroy(spawnedEntity.gameObject);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A spawned item without an InventoryItem component is
                                            // destroyed and marked, so the name can be retried
                                            // with "pickup" after the loop.
                                            addedToInventory = true;
                                            UnityEngine.Object.Destroy(spawnedEntity.gameObject);
                                        }
                                        break;
                                    case EntityTypes.Weapons:

                                        // In Weapons group, we sometimes find weapon entities.
                                        if (!spawnedEntity.TryGetComponent<WeaponEntity>(out WeaponEntity foundWeapon))
                                        {
                                            break;
                                        }

                                        // Takes the ammo count from the weapon entity itself and
                                        // then handles the entity as an item.
                                        loadedQuantity = foundWeapon.AmmoCapacityMax;
                                        goto case EntityTypes.Items;

                                    case EntityTypes.Pickups:
                                        if (spawnedEntity.TryGetComponent<ItemPickup>(out spawnedPickup))
                                        {
                                            if (spawnedPickup.TryGetOrCreateItemLink(out InventoryItem pickup))
                                            {
                                                // A pickup counts the quantity of its linked item,
                                                // at least 1, though the pass still lowers qty by
                                                // only one.
                                                itemsSpawned = Mathf.Max(pickup.Quantity, 1);
                                            }
                                            hasAddedItemsToPlayer = true;
                                            isEntitySpoiler = true;
                                        }
                                        break;
                                    case EntityTypes.Props:
                                        isEntitySpoiler = true;
                                        hasAddedItemsToPlayer = true;
                                        break;
                                    case EntityTypes.Effect:
                                        if (spawnedEntity is AreaEffectController effectController)
                                        {
                                            effectController.Play(spawnedEntity.gameObject, player.gameObject);
                                        }
                                        isEntitySpoiler = true;
                                        hasAddedItemsToPlayer = true;
                                        break;
                                    default:
                                        // Unhandled entity types end this config's loop after a
                                        // single pass.
                                        qty = 0;
                                        break;
                                }
                            }
                            // Decreases by 1 per pass, while itemsSpawned stays at least 1; an
                            // item stack has taken off the rest of what it held above.
                            qty -= Mathf.Min(1, itemsSpawned);
                            amountCounter++;
                            // Flagged entities are registered with the save system under their
                            // entity id. The flag is then cleared so the next pass starts
                            // unflagged.
                            if (isEntitySpoiler)
                            {
                                SaveLoadManager.SetSaveObjectSpawnFlag(spawnedEntity.gameObject, spawnedEntity.EntityId);
                                isEntitySpoiler = false;
                            }
                        }
                        // A name without "item" would retry itself without end.
                        if (addedToInventory && args[itemArgId].Contains("item"))
                        {
                            // args is modified in place and the command runs again, so the
                            // caller's array changes; itemArgId is the position of the name.
                            args[itemArgId] = args[itemArgId].Replace("item", "pickup");
                            // The recursive call builds its own reply and pass counter, and that
                            // reply is discarded; only hasAddedItemsToPlayer carries over.
                            Execute(args);
                            hasAddedItemsToPlayer = true;
                        }
                    }

                    // Adjust amount for result string to visually look correct.
                    amountCounter++;
                    result += $"Spawned '{entityName}' at {spawnPos}.";
                    
                    if (amountCounter < amount)
                    {
                        result += "\n";
                    }
                }
            }
            else
            {
                result = $"Could not determine value or item named '{args[0]}'.";
            }

            // Any handout, placed pickup, prop or played effect swaps the position text for a
            // summary. A group reply names the entity type, and a single-entity reply names the
            // lowercased input.
            if (hasAddedItemsToPlayer)
            {
                if (entityPrefabs.Length > 1)
                {
                    result = $"{player.name} spawned {amount} of all entities from group '{entityType}'.";
                }
                else
                {
                    result = $"{player.name} spawned {amount} of '{entityName}'.";
                }
            }

            return result;
        }
    }
}
