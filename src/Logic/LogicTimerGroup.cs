/*
 * Groups LogicTimer components so they can be played, stopped and timed together. The inspector
 * array seeds a runtime list on first use, and AddTimer, RemoveTimer and ClearGroup change only
 * that list. GroupCount mirrors the list's size and bounds every loop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Logic
{
    public class LogicTimerGroup : MonoBehaviour
    {
        [SerializeField] private LogicTimer[] startTimers;
        
        private List<LogicTimer> timerList;
        private int GroupCount { get; set; }
        private bool HasInitialized { get; set; }

        /// <summary>
        /// Copies startTimers into a List, so later additions and removals leave the serialized
        /// array untouched.
        /// </summary>
        private void Initialize()
        {
            GroupCount = startTimers.Length;
            timerList = new List<LogicTimer>();

            if (GroupCount > 0)
            {
                for (int i = 0; i < GroupCount; i++)
                {
                    timerList.Add(startTimers[i]);
                }
            }
            
            HasInitialized = true;
        }

        private void TryInitialize()
        {
            if (!HasInitialized)
            {
                Initialize();
            }
        }

        public void AddTimer(LogicTimer timer)
        {
            TryInitialize();
            // Duplicates are allowed: a timer added twice is played twice and counted twice in
            // GetGroupTime.
            timerList.Add(timer);
            GroupCount++;
        }

        /// <summary>
        /// List.Remove drops only the first matching entry. There is no TryInitialize here, so a
        /// call made before any other method finds GroupCount at zero and does nothing.
        /// </summary>
        public void RemoveTimer(LogicTimer timer)
        {
            // GroupCount is decremented only when the timer was in the list, which keeps it
            // equal to the real list size.
            if (GroupCount > 0)
            {
                if (timerList.Remove(timer))
                {
                    GroupCount--;
                }
            }
        }

        public void Play()
        {
            TryInitialize();
            if (GroupCount > 0)
            {
                for (int i = 0; i < GroupCount; i++)
                {
                    // Uses the parameterless Play, so each timer resolves its own target.
                    timerList[i].Play();
                }
            }
        }

        public void Stop()
        {
            TryInitialize();
            if (GroupCount > 0)
            {
                for (int i = 0; i < GroupCount; i++)
                {
                    timerList[i].Stop();
                }
            }
        }

        /// <summary>
        /// Sums the timers' current RunTimer values. Each timer resets on activation, so the result
        /// is time toward their next activations, not total elapsed time: timers at 1.5 and 2 give
        /// 3.5.
        /// </summary>
        public float GetGroupTime()
        {
            TryInitialize();
            float groupTime = 0.0f;

            if (GroupCount > 0)
            {
                for (int i = 0; i < GroupCount; i++)
                {
                    groupTime += timerList[i].RunTimer;
                }
            }
            
            return groupTime;
        }

        /// <summary>
        /// HasInitialized stays true, so startTimers are not re-added later. Before initialization
        /// the call does nothing, and the array still seeds the list on first use.
        /// </summary>
        public void ClearGroup()
        {
            if (GroupCount > 0)
            {
                timerList.Clear();
                GroupCount = 0;
            }
        }
    }
}
