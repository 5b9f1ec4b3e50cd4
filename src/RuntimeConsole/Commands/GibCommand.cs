/*
 * Gibs the entity under the player's crosshair. A linecast runs from the camera to a world point
 * up to 1000 units ahead, tested against the AI and physics layers, and the hit collider is
 * resolved to an entity. If the entity has a health component, it is killed with damage flagged
 * for gibbing and with the player as instigator. Otherwise its game object is destroyed.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using Unity.Mathematics;
    using UnityEngine;
    using UnityEngine.Experimental.Rendering;

    using Elnevel.Entity;
    using Elnevel.Players;

    public static class GibCommand
    {
        public static readonly string name = "GIB";
        public static readonly string description = "Gib target entity in crosshair.";
        public static readonly string usage = "GIB [entity]";

        /// <summary>
        /// Only the AI layer and the three physics-size layers are tested, so the linecast passes
        /// through colliders on every other layer.
        /// </summary>
        private static LayerMask killLayer = LayerHelper.CreateMask(
            LayerTypes.AI,
            LayerTypes.PhysicsSmall,
            LayerTypes.PhysicsMedium,
            LayerTypes.PhysicsLarge
            );

        private const float killRange = 1000f;

        public static ConsoleCommand GetCommand()
        {
            return new ConsoleCommand(name, description, usage, Execute);
        }
        /// <summary>
        /// Gib target entity in crosshair.
        /// </summary>
        /// <param name="args"></param>
        public static string Execute(params string[] args)
        {
            PlayerEntity player = GameManager.Player;
            
            if (!player)
            {
                return "No active player found.";
            }

            Vector3 start = player.Camera.CameraPosition;
            Vector3 end = player.Interact.GetWorldPoint(killRange);

            // The hit is written into the first slot of a shared reusable raycast buffer and is
            // read back straight away.
            if (UnityEngine.Physics.Linecast(start, end, out ReusableArrayHolder.RaycastHits[0], killLayer))
            {
                if (ReusableArrayHolder.RaycastHits[0].collider.TryFindEntity(out var entity))
                {
                    // The message is built before the kill or destroy call, using the entity's
                    // name and position at that moment.
                    string result = string.Format("Gibbed entity '{0}' at '{1}'.", entity.name, entity.Position);

                    if (entity.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var health))
                    {
                        // The player is recorded as instigator, and both the condition flags and
                        // the critical flags carry Gib.
                        DamageEventInfo info = new DamageEventInfo()
                        {
                            target = entity.gameObject,
                            instigator = player.gameObject,
                        };

                        info.conditionFlags |= DamageConditionFlags.Gib;
                        info.criticalFlags |= DamageCriticalFlags.Gib;

                        health.Kill(info);
                    }
                    else
                    {
                        // Entities without a health component are removed outright instead of
                        // being killed.
                        GameObject.Destroy(entity.gameObject);
                    }
                    return result;
                }

            }

            return "No valid entity found.";
        }

    }
}
