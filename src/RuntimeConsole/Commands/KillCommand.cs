/*
 * Kills the entity under the player's crosshair. Like the gib command, it linecasts from the
 * camera up to 1000 units against the AI and physics layers into a shared hit buffer, then
 * resolves the collider to an entity. Entities with health are killed only if alive, with no
 * instigator and no gib flags. Entities without health are destroyed.
 */
namespace Elnevel.RuntimeConsole.Commands
{
    using UnityEngine;
    using Elnevel.Entity;
    using Elnevel.Players;
    
    public static class KillCommand
    {
        public static readonly string name = "KILL";
        public static readonly string description = "Kill target entity in crosshair.";
        public static readonly string usage = "KILL [entity]";

        /// <summary>
        /// Only colliders on these four layers can be hit.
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
        /// Kill target entity in crosshair.
        /// </summary>
        /// <param name="args"></param>
        public static string Execute(params string[] args)
        {
            PlayerEntity player = GameManager.Player;

            if(!player)
            {
                return "No active player found.";
            }

            Vector3 start = player.Camera.CameraPosition;
            Vector3 end = player.Interact.GetWorldPoint(killRange);

            // The first slot of the shared raycast buffer receives the hit and is read straight
            // away.
            if (UnityEngine.Physics.Linecast(start, end, out ReusableArrayHolder.RaycastHits[0], killLayer))
            {
                if(ReusableArrayHolder.RaycastHits[0].collider.TryFindEntity(out var entity))
                {
                    string result = string.Format("Killed entity '{0}' at '{1}'.", entity.name, entity.Position);

                    // An entity that is already dead is left untouched, but the "Killed" message
                    // is still returned.
                    if (entity.Health)
                    {
                        if (entity.Health.IsAlive)
                        {
                            // Only the target is filled in, so the kill carries no instigator and
                            // no damage flags.
                            DamageEventInfo info = new DamageEventInfo()
                            {
                                target = entity.gameObject,
                            };
                            entity.Health.Kill(info);
                        }
                    }
                    else
                    {
                        GameObject.Destroy(entity.gameObject);
                    }

                    return result;
                }
            }

            return "No valid entity found.";
        }
        
    }



}
