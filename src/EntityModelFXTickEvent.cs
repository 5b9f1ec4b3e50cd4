/*
 * Decides whether a set of model effects should fire for a given tick count, elapsed time and
 * percentage, then plays them on an entity's model. Each trigger flag enabled in triggerFlags
 * checks its own inclusive min–max range, and a single match is enough. TryPlayEvent runs that
 * check before PlayEvent, which does nothing when the entity is missing or has no model.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    namespace Entity
    {
        [Serializable]
        public class EntityModelFXTickEvent
        {
            [SerializeField]
            private int tickCountMin;
            [SerializeField]
            private int tickCountMax;
            [SerializeField]
            [Range(0f, 1f)]
            private float percentageThresholdMin;
            [SerializeField]
            [Range(0f, 1f)]
            private float percentageThresholdMax = 1f;
            [SerializeField]
            private float timeMin;
            [SerializeField]
            private float timeMax;
            [SerializeField, EnumMask]
            private EntityModelFXTickFlags triggerFlags = EntityModelFXTickFlags.Tick;
            [Header("FX")]
            [SerializeField]
            private EntityModelFX[] fx;

            /// <summary>
            /// Ranges are tested in the order Tick, Time, Percentage. Example: with flags
            /// Tick|Time, ticks 2 to 4 and the time range left at 0 to 0, tickCount 5 with time 0
            /// fails Tick but passes Time and returns true.
            /// </summary>
            public bool ShouldPlay(int tickCount, float time, float percentage)
            {
                if (HasTriggerFlag(EntityModelFXTickFlags.Tick))
                {
                    if (tickCount >= tickCountMin && tickCount <= tickCountMax)
                        return true;
                }

                if (HasTriggerFlag(EntityModelFXTickFlags.Time))
                {
                    if (time >= timeMin && time <= timeMax)
                        return true;
                }

                if (HasTriggerFlag(EntityModelFXTickFlags.Percentage))
                {
                    if (percentage >= percentageThresholdMin && percentage <= percentageThresholdMax)
                        return true;
                }

                return false;
            }

            /// <summary>
            /// True when any bit of flags is also set in triggerFlags, so a combined mask passes if
            /// one of its flags is enabled.
            /// </summary>
            public bool HasTriggerFlag(EntityModelFXTickFlags flags) => (triggerFlags & flags) != 0;

            public bool TryPlayEvent(EntityBehaviour entity, int tickCount, float time, float percentage)
            {
                if (ShouldPlay(tickCount, time, percentage))
                {
                    PlayEvent(entity);
                    return true;
                }

                return false;
            }

            public void PlayEvent(EntityBehaviour entity)
            {
                if (entity && entity.HasModel)
                    entity.Model.PlayFXArray(fx);
            }
        }
    }
}
