using UnityEngine;

namespace Elnevel.Seasonal
{
    [CreateAssetMenu(menuName = "Game/Seasonal/Seasonal Event", fileName = "Seasonal Event")]
    public class SeasonalEvent : ScriptableObject
    {
        [SerializeField] private string eventId;

        [SerializeField] private SeasonalDate startDate;

        [SerializeField] private SeasonalDate endDate;

        public string EventId
        {
            get
            {
                return eventId;
            }
        }

        /// <summary>
        /// The PropertyName is built lazily on first access. If eventId is changed afterwards, the
        /// cached value is not refreshed.
        /// </summary>
        private PropertyName eventName;
        public PropertyName EventName
        {
            get
            {
                if (!HasCachedEventName)
                {
                    eventName = new PropertyName(eventId);
                    HasCachedEventName = true;
                }

                return eventName;
            }
        }

        private bool HasCachedEventName { get; set; }

        /// <summary>
        /// Both the start day and the end day count as inside the event.
        /// </summary>
        public bool IsValidDate(System.DateTime date)
        {
            // Special case: Event spans to next year and therefore needs wrap around
            if (endDate.Month < startDate.Month)
            {
                // When the end month equals the start month, this branch is never taken. A
                // within-month range with an end day before the start day, such as 20–5 in one
                // month, takes the else branch and never matches.
                if (date.Month < endDate.Month || (date.Month == endDate.Month && date.Day <= endDate.Day))
                    return true;
                if (date.Month > startDate.Month || (date.Month == startDate.Month && date.Day >= startDate.Day))
                    return true;
            }
            else
            {
                // Check month first (integer comparison is faster)
                if (date.Month < startDate.Month || date.Month > endDate.Month)
                {
                    return false;
                }

                // Evaluate first and last month of event
                if (date.Month == startDate.Month && date.Month == endDate.Month)
                {
                    return date.Day >= startDate.Day && date.Day <= endDate.Day;
                }
                // If it's the first month, check day
                if (date.Month == startDate.Month)
                {
                    return date.Day >= startDate.Day;
                }
                if (date.Month == endDate.Month)
                {
                    return date.Day <= endDate.Day;
                }

                // Months between the first and last month lie fully within the event
                return true;
            }

            return false;
        }
    }
}
