/*
 * Holds a set of SeasonalEvent assets and collects those whose date range contains a given date.
 * Results go into a caller-supplied buffer, and the method returns how many were written.
 */
using System;
using UnityEngine;

namespace Elnevel.Seasonal
{
    [CreateAssetMenu(menuName = "Game/Seasonal/Seasonal Calendar", fileName = "Seasonal Calendar")]
    public class SeasonalEventCalendar : ScriptableObject
    {
        [SerializeField] private SeasonalEvent[] seasonalEvents;

        /// <summary>
        /// Matches are written in array order from events[0]. Once maxEventCount matches are
        /// stored, it stops early. The events array must have room for that many entries.
        /// </summary>
        public int GetValidSeasonalEvents(DateTime date, int maxEventCount, SeasonalEvent[] events)
        {
            int index = 0;
            int length = seasonalEvents.Length;

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    SeasonalEvent seasonalEvent = seasonalEvents[i];

                    if (seasonalEvent.IsValidDate(date))
                    {
                        events[index] = seasonalEvent;
                        index++;

                        if (index >= maxEventCount)
                            return index;
                    }
                }
            }

            return index;
        }
    }
}
