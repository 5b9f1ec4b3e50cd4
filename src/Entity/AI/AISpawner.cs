/*
 * Spawns an entity and, when it turns out to be an AI entity, configures it from the spawner's
 * inspector settings in a fixed order. It sets the wake-up event, mode and hostility first, then
 * configures each optional component only when the entity reports having it. After that it gives
 * the entity a stationary goal at the waypoint, hands it to a task relay, and assigns a task and
 * an optional reaction. Spawn-complete events fire last, after all of this setup.
 */
using UnityEngine;
using System;
using UnityEngine.Events;
using Elnevel.Animation;
using Elnevel.Entity.Weapons;
using Elnevel.AI.Tasks;
using Elnevel.AI;

namespace Elnevel.Entity.AI
{
    public class AISpawner : EntitySpawn
    {
        [SerializeField] AIModes         startMode               = AIModes.Awake;
        [SerializeField] bool            nonHostile              = false;
        [Header("Sense")]
        [SerializeField] AISenseProficiency senseProficiencyOverride = AISenseProficiency.None;
        [Header("Health")]
        [SerializeField] bool            invulnerable            = false;
        [SerializeField, Range(0.0f, 1.0f)] float lifePercentage = 1.0f;
        [Header("Inventory")]
        [SerializeField] AIInventory.SlotEntry[] slots;
        [Header("Think")]
        [SerializeField] bool            turretMode              = false;
        [Header("Tasks")]
        [SerializeField] AITaskRelay     taskRelay               = null;
        [SerializeField] AITaskCreator   taskCreator             = null;

        [SerializeField] AIWaypoint      waypoint                = null;
        [SerializeField] string          reactionId;

        [Header("Events")]
        [SerializeField] UnityEvent      OnWakeup;

        #region EntitySpawn

        public override EntityBehaviour Spawn(GameObject instigator)
        {
            // If creation fails, the out value is returned unchanged. A spawned entity that is not
            // an AIEntity is returned without any configuration or completion events.
            if (TryCreateSpawnInstance(gameObject, out EntityBehaviour childEnt))
            {
                if (childEnt is AIEntity entity)
                {
                    if (OnWakeup != null)
                        entity.AddWakeUpEvent(OnWakeup);

                    entity.ApplyMode(startMode, true);

                    entity.SetNonHostile(nonHostile);

                    // None acts as the "no override" value, so the entity keeps its own
                    // proficiency unless another level is chosen.
                    if (entity.HasComponent(AIComponentFlags.Sense) && senseProficiencyOverride != AISenseProficiency.None)
                        entity.Sense.SetProficiencyOverride(senseProficiencyOverride);

                    if (entity.HasComponent(AIComponentFlags.Health))
                    {
                        entity.Health.SetInvulnerable(invulnerable);
                        // The value is a fraction of maximum life limited to 0–1 by the inspector.
                        // The default of 1 requests full life.
                        entity.Health.SetLifePercentageOfMax(lifePercentage);
                    }

                    if (entity.HasComponent(AIComponentFlags.Inventory))
                        entity.Inventory.AddItemSlots(slots);

                    if (entity.HasComponent(AIComponentFlags.Think))
                        entity.Think.SetTurretMode(turretMode);

                    // Unity's object truthiness check skips both unassigned and destroyed
                    // waypoints.
                    if (waypoint && entity.HasComponent(AIComponentFlags.Mobility))
                    {
                        // The goal uses the Stopped speed and a facing direction taken from the
                        // waypoint, so the entity is told to stand at the waypoint facing its
                        // forward direction.
                        AIMoveGoal goal = new AIMoveGoal(waypoint.Position)
                        {
                            speed   = AIMoveSpeedType.Stopped,
                            speedMod = 1.0f,
                            face    = new AIFaceGoal(AIFaceType.SetDirection, waypoint.Forward)
                        };

                        entity.Mobility.SetMoveGoal(goal);
                        // The same goal is used as the leash goal, which anchors the entity to the
                        // waypoint.
                        entity.Mobility.SetLeashGoal(goal);
                    }

                    if (taskRelay)
                    {
                        // The entity is added before Play so that the relay already includes it
                        // when it starts.
                        taskRelay.AddTarget(entity);
                        taskRelay.Play();
                    }

                    // Task assignment comes after the waypoint and relay setup and needs the Think
                    // component.
                    if (entity.HasComponent(AIComponentFlags.Think))
                    {
                        if (taskCreator)
                            entity.Think.AssignTask(taskCreator.CreateTask(entity, gameObject));

                        // An empty id skips the lookup. Otherwise the reaction plays only if Think
                        // finds one under that id.
                        if (reactionId != string.Empty && entity.Think.TryGetReaction(reactionId, out AIReaction r))
                            entity.Think.PlayReaction(r);
                    }

                    // Completion events run only after every configuration step above has
                    // finished.
                    PlaySpawnCompleteEvents(childEnt);
                }
            }

            return childEnt;
        }
        #endregion
    }
}
