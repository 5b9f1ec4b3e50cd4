using System;
using System.Collections.Generic;
using Elnevel.Seasonal;
using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Knows which seasonal events are running today, from the calendar, and whether the player
    /// wants seasonal content. Seasonal objects register here and are told when that preference
    /// changes.
    /// </summary>
    public class DateTimeManager : MonoBehaviour
    {
        private const int maxActiveEventCount = 8;

        [SerializeField]
        private SeasonalEventCalendar calendar;

        private readonly SeasonalEvent[] activeEvents = new SeasonalEvent[maxActiveEventCount];
        private readonly HashSet<SeasonalObject> seasonalObjects = new HashSet<SeasonalObject>();
        private readonly List<SeasonalObject> notifyList = new List<SeasonalObject>();
        private int activeEventCount;
        private DateTime activeEventsDate = DateTime.MinValue;
        private bool seasonalContent = true;

        /// <summary>
        /// Today's date; the active events are worked out again when it changes.
        /// </summary>
        private DateTime CurrentDate => DateTime.Now.Date;

        public void RegisterSeasonalObject(SeasonalObject seasonalObject)
        {
            seasonalObjects.Add(seasonalObject);
        }

        public void DeregisterSeasonalObject(SeasonalObject seasonalObject)
        {
            seasonalObjects.Remove(seasonalObject);
        }

        /// <summary>
        /// Stores the preference and tells every registered seasonal object, even when the value
        /// has not changed, so each one refreshes to match.
        /// </summary>
        public void SetSeasonalContent(bool enabled)
        {
            seasonalContent = enabled;

            // Objects may deregister (be destroyed) while being told, so a copy is walked.
            notifyList.Clear();
            notifyList.AddRange(seasonalObjects);

            for (int i = 0; i < notifyList.Count; i++)
            {
                if (notifyList[i])
                {
                    notifyList[i].OnChangeSeasonalContent(enabled);
                }
            }

            notifyList.Clear();
        }

        /// <summary>
        /// True when seasonal content is wanted and the event with this id runs today.
        /// </summary>
        public bool IsActiveSeasonalEvent(string eventId)
        {
            if (!seasonalContent || string.IsNullOrEmpty(eventId))
            {
                return false;
            }

            return IsEventRunning(new PropertyName(eventId));
        }

        /// <summary>
        /// True when seasonal content is wanted and any active modifier names an event that runs
        /// today. No modifiers means no seasonal event.
        /// </summary>
        public bool IsActiveSeasonalEvent(SeasonalModifier[] modifiers)
        {
            if (!seasonalContent || modifiers == null)
            {
                return false;
            }

            for (int i = 0; i < modifiers.Length; i++)
            {
                SeasonalModifier modifier = modifiers[i];

                if (modifier != null && modifier.IsActive && !string.IsNullOrEmpty(modifier.SeasonalEventId)
                    && IsEventRunning(modifier.SeasonalEventName))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsEventRunning(PropertyName eventName)
        {
            RefreshActiveEvents();

            for (int i = 0; i < activeEventCount; i++)
            {
                if (activeEvents[i].EventName == eventName)
                {
                    return true;
                }
            }

            return false;
        }

        private void RefreshActiveEvents()
        {
            DateTime today = CurrentDate;

            if (today == activeEventsDate)
            {
                return;
            }

            activeEventsDate = today;
            activeEventCount = calendar ? calendar.GetValidSeasonalEvents(today, maxActiveEventCount, activeEvents) : 0;
        }
    }
}
