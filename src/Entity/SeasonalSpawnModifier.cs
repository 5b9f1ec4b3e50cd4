/*
 * OnBeforeInstantiate returns true only while the date and time manager reports an active seasonal
 * event for the configured modifiers, and false otherwise.
 */
using Elnevel.Seasonal;
using UnityEngine;

namespace Elnevel.Entity
{
    public class SeasonalSpawnModifier : EntitySpawnModifier
    {
        [SerializeField] private SeasonalModifier[] modifiers;

        private DateTimeManager DateTimeManager => GameManager.DateTimeManager;

        public override bool OnBeforeInstantiate(EntitySpawn spawn)
        {
            if (DateTimeManager.IsActiveSeasonalEvent(modifiers))
            {
                return true;
            }

            return false;
        }
    }
}
