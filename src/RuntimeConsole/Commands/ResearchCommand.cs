/*
 * Completes research for an entry or item named by the argument. It first looks the lower-cased
 * argument up as a research entry and marks its progress complete. Failing that, it resolves an
 * entity config, turns a pickup into its item type and, for items, discovers the entry with all
 * log flags. Other entity types change nothing, and any case that is not resolved returns an empty
 * reply.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel.Entity;
    using Elnevel.Entity.Items;
    using Elnevel.Entity.Weapons;
    using Elnevel.Research;

    public static class ResearchCommand
    {
        public static readonly string name = "RESEARCH";
        public static readonly string description = "Research an entity or item for the player.";
        public static readonly string usage = "RESEARCH [item]";

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }

        public static string Execute(params string[] args)
        {
            if (args.Length > 0)
            {
                ResearchManager researchManager = GameManager.ResearchManager;
                // Lower-cased so the entry lookup, the entity lookup and the reply all use one
                // form.
                string itemArg = args[0].ToLower();
                string result = string.Empty;

                // Without a research manager, nothing is looked up and an empty string is
                // returned.
                if (researchManager)
                {
                    // Unlock this research entry right away
                    if (researchManager.TryGetResearchEntry(itemArg, out var researchEntry))
                    {
                        // A direct research entry match is completed at once and takes precedence
                        // over any entity with the same id.
                        researchManager.SetResearchProgressComplete(researchEntry);
                        result = "Entry '" + itemArg + "' has been researched.";
                    }
                    else if (EntityManager.TryFindEntityType(itemArg, out var entity))
                    {
                        EntityTypes type = entity.EntityType;

                        // Convert a pickup to its item first.
                        if (type == EntityTypes.Pickups)
                        {
                            // A pickup with no item type returns the empty reply, since there is
                            // no item to research.
                            if (entity is PickupConfig pickupItem && pickupItem.ItemType)
                            {
                                entity = pickupItem.ItemType;
                                type = EntityTypes.Items;
                            }
                            else
                            {
                                return result;
                            }
                        }

                        switch (type)
                        {
                            case EntityTypes.Items:

                                if (entity is InventoryItemConfig item)
                                {
                                    // TryDiscoverEntry with ResearchLogFlags.All is tried first.
                                    // HasResearchedItem is checked only when it returns false,
                                    // giving the already-researched reply, and when both are false
                                    // the reply stays empty.
                                    if (researchManager.TryDiscoverEntry(item, ResearchLogFlags.All, out var progressEvent))
                                    {
                                        result = "Item '" + itemArg + "' has been researched.";
                                    }
                                    else if(researchManager.HasResearchedItem(item))
                                    {
                                        result = "Item '" + itemArg + "' has already been researched.";
                                    }
                                }
                                break;

                            default:
                                if (researchManager.TryGetResearchEntry(entity, out researchEntry))
                                {
                                    string entryId = researchEntry.ResearchEntryID;
                                }
                                break;
                        }
                    }
                }

                return result;

            }

            // No arguments returns the help text for RESEARCH.
            return HelpCommand.Execute(name);
        }
    }
}
