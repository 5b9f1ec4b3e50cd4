using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// Handles a group of timers, allowing for the update, addition, removal, and retrieval of timer values.
    /// </summary>
    public class TimerGroupHandler
    {
        public struct StateData
        {
            public TimerData[] timers;
        }

        [Serializable]
        public class TimerData
        {
            public int instanceId;
            public float time;

            public TimerData(int instanceId)
            {
                this.instanceId = instanceId;
                this.time = 0;
            }

            public TimerData(string instanceId)
            {
                // string.GetHashCode is not stable across runtimes or processes under .NET, so ids
                // built from strings may not match after a save is loaded in another session.
                this.instanceId = instanceId.GetHashCode();
                this.time = 0;
            }
        }

        // readonly fields
        private readonly List<TimerData> timerList;

        // Instance Properties & Fields
        private Dictionary<int, TimerData> timerDict;

        /// <summary>
        /// Gets the number of timers in the list.
        /// </summary>
        public int TimerCount { get; private set; }

        public TimerGroupHandler()
        {
            timerDict = new Dictionary<int, TimerData>();
            timerList = new List<TimerData>();
        }

        /// <summary>
        /// Saves the timer data.
        /// </summary>
        /// <returns> The saved timer data. </returns>
        public object SaveData()
        {
            StateData savedState = new StateData();
            // The list order is saved as is; the array shares the TimerData objects, so later
            // updates change saved entries until they are serialized.
            int timerCount = TimerCount;

            savedState.timers = new TimerData[timerCount];

            for (int i = 0; i < timerCount; i++)
            {
                savedState.timers[i] = timerList[i];
            }

            return savedState;
        }

        /// <summary>
        /// Loads the timer data.
        /// </summary>
        /// <param name="dataIn"> The timer data to load. </param>
        public void LoadData(object dataIn)
        {
            // Loading replaces every timer; dataIn must be a StateData or the cast throws.
            ClearTimers();

            StateData savedData = (StateData)dataIn;
            int timerCount = savedData.timers.Length;

            if (timerCount > 0)
            {
                for (int i = 0; i < timerCount; i++)
                {
                    TimerData timer = savedData.timers[i];
                    // The TimerData objects are reused, not copied, and a duplicate id overwrites
                    // the dictionary entry but leaves both in the list.
                    AddTimer(timer);
                }
            }
        }

        /// <summary>
        /// This method is called to update the timers.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (TimerCount > 0)
            {
                // Iterates backwards so removing an expired timer does not skip the next one.
                for (int i = timerList.Count - 1; i >= 0; i--)
                {
                    TimerData timer = timerList[i];
                    timer.time -= deltaTime;

                    if (timer.time <= 0)
                    {
                        RemoveTimer(i);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a timer with the given ID and time.
        /// </summary>
        /// <param name="propertyId"> The ID of the timer. </param>
        /// <param name="time"> The time for the timer. </param>
        public void AddTimer(PropertyName propertyId, float time)
        {
            AddTimer(propertyId.GetHashCode(), time);
        }

        /// <summary>
        /// Adds a timer with the given ID and time.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <param name="time"> The time for the timer. </param>
        public void AddTimer(string id, float time)
        {
            AddTimer(id.GetHashCode(), time);
        }

        /// <summary>
        /// Adds a timer with the given ID and time.
        /// </summary>
        /// <param name="index"> The ID of the timer. </param>
        /// <param name="time"> The time for the timer. </param>
        public void AddTimer(int index, float time)
        {
            if (timerDict.TryGetValue(index, out TimerData timerData))
            {
                // Adding to an existing timer extends it instead of resetting it; e.g. 2 remaining
                // plus 3 gives 5.
                timerData.time += time;
                return;
            }

            TimerData newTimer = new TimerData(index);
            newTimer.time = time;

            timerList.Add(newTimer);
            timerDict.Add(index, newTimer);
            TimerCount++;
        }

        /// <summary>
        /// Adds the given timer.
        /// </summary>
        /// <param name="timer"> The timer to add. </param>
        public void AddTimer(TimerData timer)
        {
            // The indexer, unlike Add, does not throw on a duplicate id.
            timerDict[timer.instanceId] = timer;
            timerList.Add(timer);
            TimerCount++;
        }

        /// <summary>
        /// Sets the timer with the given ID to the specified time.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <param name="time"> The time to set the timer to. </param>
        public void SetTimer(PropertyName id, float time)
        {
            SetTimer(id.GetHashCode(), time);
        }

        /// <summary>
        /// Sets the timer with the given ID to the specified time.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <param name="time"> The time to set the timer to. </param>
        public void SetTimer(string id, float time)
        {
            SetTimer(id.GetHashCode(), time);
        }

        /// <summary>
        /// Sets the timer with the given ID to the specified time.
        /// </summary>
        /// <param name="index"> The ID of the timer. </param>
        /// <param name="time"> The time to set the timer to. </param>
        public void SetTimer(int index, float time)
        {
            if (timerDict.TryGetValue(index, out TimerData timerData))
            {
                // Set overwrites the remaining time, unlike AddTimer, which accumulates.
                timerData.time = time;
                return;
            }

            TimerData newTimer = new TimerData(index);
            newTimer.time = time;

            timerList.Add(newTimer);
            timerDict.Add(index, newTimer);
            TimerCount++;
        }

        /// <summary>
        /// Checks if the timer with the given ID has any time remaining.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <returns> Whether the timer has any time remaining. </returns>
        public bool HasTime(PropertyName id)
        {
            return HasTime(id.GetHashCode());
        }

        /// <summary>
        /// Checks if the timer with the given ID has any time remaining.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <returns> Whether the timer has any time remaining. </returns>
        public bool HasTime(string id)
        {
            return HasTime(id.GetHashCode());
        }

        /// <summary>
        /// Checks if the timer with the given index has any time remaining.
        /// </summary>
        /// <param name="index"> The index of the timer. </param>
        /// <returns> Whether the timer has any time remaining. </returns>
        public bool HasTime(int index)
        {
            // Expired timers are removed in Update, so a value of zero or less only shows between
            // a set and the next update.
            return TimerCount > 0 && timerDict.TryGetValue(index, out TimerData timerData) && timerData.time > 0;
        }

        /// <summary>
        /// Gets the time remaining for the timer with the given ID.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <returns> The time remaining for the timer. </returns>
        public float GetTimer(PropertyName id)
        {
            return GetTimer(id.GetHashCode());
        }

        /// <summary>
        /// Gets the time remaining for the timer with the given ID.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <returns> The time remaining for the timer. </returns>
        public float GetTimer(string id)
        {
            return GetTimer(id.GetHashCode());
        }

        /// <summary>
        /// Gets the time remaining for the timer with the given index.
        /// </summary>
        /// <param name="index"> The index of the timer. </param>
        /// <returns> The time remaining for the timer. </returns>
        public float GetTimer(int index)
        {
            float time = 0;

            // A missing timer returns 0, the same as an expired one; use TryGetTimer to tell them
            // apart.
            if (TimerCount > 0 && timerDict.TryGetValue(index, out TimerData value))
            {
                time = value.time;
            }

            return time;
        }

        /// <summary>
        /// Tries to get the time remaining for the timer with the given ID.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <param name="time"> The time remaining for the timer. </param>
        /// <returns> True if the timer is found, false otherwise. </returns>
        public bool TryGetTimer(PropertyName id, out float time)
        {
            return TryGetTimer(id.GetHashCode(), out time);
        }

        /// <summary>
        /// Tries to get the time remaining for the timer with the given ID.
        /// </summary>
        /// <param name="id"> The ID of the timer. </param>
        /// <param name="time"> The time remaining for the timer. </param>
        /// <returns> True if the timer is found, false otherwise. </returns>
        public bool TryGetTimer(string id, out float time)
        {
            return TryGetTimer(id.GetHashCode(), out time);
        }

        /// <summary>
        /// Tries to get the time remaining for the timer with the given index.
        /// </summary>
        /// <param name="index"> The index of the timer. </param>
        /// <param name="time"> The time remaining for the timer. </param>
        /// <returns> True if the timer is found, false otherwise. </returns>
        public bool TryGetTimer(int index, out float time)
        {
            if (TimerCount > 0 && timerDict.TryGetValue(index, out TimerData value))
            {
                time = value.time;
                return true;
            }

            time = 0;
            return false;
        }

        /// <summary>
        /// Removes the timer with the given ID.
        /// </summary>
        /// <param name="id"> The ID of the timer to remove. </param>
        public void RemoveTimer(PropertyName id)
        {
            if (timerDict.TryGetValue(id.GetHashCode(), out TimerData timerData))
            {
                RemoveTimer(timerList.IndexOf(timerData));
            }
        }

        /// <summary>
        /// Removes the timer with the given ID.
        /// </summary>
        /// <param name="id"> The ID of the timer to remove. </param>
        public void RemoveTimer(string id)
        {
            if (timerDict.TryGetValue(id.GetHashCode(), out TimerData timerData))
            {
                RemoveTimer(timerList.IndexOf(timerData));
            }
        }

        /// <summary>
        /// Removes the timer with the given index.
        /// </summary>
        /// <param name="index"> The list index of the timer to remove. </param>
        public void RemoveTimer(int index)
        {
            // ElementAtOrDefault guards against out-of-range list indices, such as -1 from
            // IndexOf.
            if (TimerCount > 0 && timerList.ElementAtOrDefault(index) != null && timerDict.TryGetValue(timerList[index].instanceId, out TimerData timerData))
            {
                timerDict.Remove(timerList[index].instanceId);
                timerList.Remove(timerData);
                TimerCount--;
            }
        }

        /// <summary>
        /// This method is called to clear the timers.
        /// </summary>
        public void ClearTimers()
        {
            timerDict.Clear();
            timerList.Clear();
            TimerCount = 0;
        }
    }
}
