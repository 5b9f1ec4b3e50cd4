/*
 * Scene component that holds an ordered array of waypoints and picks goals along it. Callers pass
 * an AIWaypointPathInfo with the current index, allowed range, direction and order, plus a goal
 * struct by reference. Each method clamps the index into range, steps according to the order, and
 * fills the goal with the chosen waypoint's offset position, facing and wait time. Straight stops
 * at an end, Seesaw reverses and Loop wraps; the first and next goal methods also draw random
 * indexes. The path registers with GameManager.AIManager in Awake and unregisters in OnDestroy.
 */
using UnityEngine;

namespace Elnevel.AI
{
    public class AIWaypointPath : MonoBehaviour
    {
        /// <summary>
        /// Entries can be null; the untyped TryGetGoal then marks the goal completed.
        /// </summary>
        public AIWaypoint[] waypoints;

        private string pathId;

        public AIWaypoint this[int index]
        {
            get { return waypoints[index]; }
        }

        public int Length
        {
            get { return waypoints.Length; }
        }

        public string PathID
        {
            get { return pathId; }
        }

        private void Awake()
        {
            // Combines the object name with its position at Awake, so same-named paths at
            // different positions get different ids.
            pathId = name + transform.position.ToString();
            GameManager.AIManager.AddWaypointPath(this);
        }

        /// <summary>
        /// Bounds-checked lookup: an out-of-range index gives null and false instead of throwing.
        /// </summary>
        public bool TryGetWaypoint(int index, out AIWaypoint waypoint)
        {
            if (index >= 0 && index < waypoints.Length)
            {
                waypoint = waypoints[index];
                return true;
            }
            else
            {
                waypoint = null;
                return false;
            }
        }

        /// <summary>
        /// Takes the waypoint at the clamped current index without checking its type and without
        /// advancing.
        /// </summary>
        public bool TryGetGoal(AIWaypointPathInfo pathInfo, Vector3 positionOffset, ref AIWaypointGoal goal)
        {
            if (waypoints.Length > 0)
            {
                int minIndex = Mathf.Max(0, pathInfo.min);
                // A max of -1 means the last waypoint, any other max is capped at the last index,
                // and min is floored at 0. With 5 waypoints, min -2 and max -1 give the range 0 to
                // 4, and an index of 7 is clamped to 4.
                int maxIndex = pathInfo.max != -1 ? Mathf.Min(pathInfo.max, waypoints.Length - 1) : waypoints.Length - 1;
                int index = pathInfo.index;

                if (index < minIndex || index > maxIndex)
                {
                    index = Mathf.Clamp(index, minIndex, maxIndex);
                }

                goal.pointIndex = index;
                goal.direction = pathInfo.direction;

                AIWaypoint waypoint = waypoints[index];

                // Uses Unity's object test, so a missing or destroyed waypoint fails here.
                if (waypoint)
                {
                    goal.position = waypoint.GetPosition(positionOffset);
                    goal.forward = waypoint.Forward;
                    goal.setFacing = waypoint.SetFacing;
                    goal.waitTime = waypoint.WaitTime;
                    return true;
                }
            }

            // Reached with no waypoints or a missing waypoint. On success, completed keeps
            // whatever value it had.
            goal.completed = true;
            return false;
        }

        /// <summary>
        /// Accepts the waypoint at the clamped index if it has the requested type; otherwise it
        /// walks onward until a match is found or the walk ends. RandomPick and RandomOrder fall
        /// into the default branch and walk like Straight.
        /// </summary>
        public bool TryGetGoal(AIWaypointPathInfo pathInfo, AIWaypointTypes waypointType, Vector3 positionOffset, ref AIWaypointGoal goal)
        {
            bool goalFound = false;
            int sourceIndex = pathInfo.index;
            int direction = pathInfo.direction;

            if (waypoints.Length > 0)
            {
                int minIndex = Mathf.Max(0, pathInfo.min);
                int maxIndex = pathInfo.max != -1 ? Mathf.Min(pathInfo.max, waypoints.Length - 1) : waypoints.Length - 1;
                int index = pathInfo.index;

                if (index < minIndex || index > maxIndex)
                {
                    index = Mathf.Clamp(index, minIndex, maxIndex);
                }

                sourceIndex = index;

                if (TryGetWaypoint(index, out AIWaypoint waypoint) && waypoint.IsWaypointType(waypointType))
                {
                    goalFound = true;
                }
                else if (waypoints.Length > 1)
                {
                    // The walk stops at the first match, at a Straight end, or when it returns to
                    // the starting index, which ends a Seesaw or Loop walk once it has covered the
                    // range.
                    bool pathComplete = false;

                    while (!goalFound && !pathComplete)
                    {
                        switch (pathInfo.order)
                        {
                            case AIWaypointOrder.Straight:
                            default:
                                {
                                    // For example, index 4 of a 0 to 4 range moving +1 ends the
                                    // walk here.
                                    if ((index == maxIndex && direction > 0) || (index == minIndex && direction < 0))
                                    {
                                        pathComplete = true;
                                    }
                                    else
                                    {
                                        index += direction;
                                    }
                                }
                                break;
                            case AIWaypointOrder.Seesaw:
                                {
                                    // Reverses at either end before stepping: index 4 of 0 to 4
                                    // moving +1 becomes 3 moving -1.
                                    if ((index == maxIndex && direction > 0) || (index == minIndex && direction < 0))
                                    {
                                        direction = -direction;
                                    }

                                    index += direction;
                                }
                                break;
                            case AIWaypointOrder.Loop:
                                {
                                    // Stepping forward from maxIndex goes to minIndex, and
                                    // stepping backward from minIndex goes to maxIndex.
                                    if (index == maxIndex && direction > 0)
                                    {
                                        index = minIndex;
                                    }
                                    else if (index == minIndex && direction < 0)
                                    {
                                        index = maxIndex;
                                    }
                                    else
                                    {
                                        index += direction;
                                    }
                                }
                                break;
                        }

                        if (index == sourceIndex)
                        {
                            pathComplete = true;
                        }

                        if (!pathComplete && TryGetWaypoint(index, out waypoint) && waypoint.IsWaypointType(waypointType))
                        {
                            goalFound = true;
                        }
                    }
                }

                // pointIndex is written even without a match and then holds where the walk
                // stopped. direction is always pathInfo's value, not any Seesaw reversal made
                // above.
                goal.pointIndex = index;
                goal.direction = pathInfo.direction;

                if (goalFound)
                {
                    goal.position = waypoint.GetPosition(positionOffset);
                    goal.forward = waypoint.Forward;
                    goal.setFacing = waypoint.SetFacing;
                    goal.waitTime = waypoint.WaitTime;
                }
            }

            // completed is true exactly when no match was found, including when the path has no
            // waypoints.
            goal.completed = !goalFound;
            return goalFound;
        }

        /// <summary>
        /// Chooses the starting waypoint without a type check. Straight, Seesaw and Loop only clamp
        /// the index; the random orders read a negative index as a request for a random start.
        /// </summary>
        public bool TryFindFirstGoal(AIWaypointPathInfo pathInfo, Vector3 positionOffset, ref AIWaypointGoal goal)
        {
            bool waypointFound = false;
            int direction = pathInfo.direction;
            AIWaypointOrder order = pathInfo.order;
            int pointCount = waypoints.Length;

            int minIndex = Mathf.Max(0, pathInfo.min);
            int maxIndex = pathInfo.max != -1 ? Mathf.Min(pathInfo.max, pointCount - 1) : pointCount - 1;

            int index = pathInfo.index;

            if (pointCount > 0)
            {
                switch (order)
                {
                    case AIWaypointOrder.Straight:
                    case AIWaypointOrder.Seesaw:
                    case AIWaypointOrder.Loop:
                    {
                            index = Mathf.Clamp(pathInfo.index, minIndex, maxIndex);
                            waypointFound = true;
                        }
                        break;
                    case AIWaypointOrder.RandomPick:
                        {
                            if (index >= 0)
                            {
                                index = Mathf.Clamp(index, minIndex, maxIndex);
                            }
                            else
                            {
                                // Passes maxIndex + 1 as the upper bound to MathHelper.RandomInt.
                                index = MathHelper.RandomInt(minIndex, maxIndex + 1);
                            }
                            waypointFound = true;
                        }
                        break;
                    case AIWaypointOrder.RandomOrder:
                        {
                            // Takes over pathInfo's list reference, so adds and removes here also
                            // change the caller's list.
                            goal.remainingIndexes = pathInfo.remainingIndexes;

                            // An empty list is refilled with every index in range, such as 1, 2, 3
                            // for min 1 and max 3.
                            if (goal.remainingIndexes.Count == 0)
                            {
                                for (int i = minIndex; i < maxIndex + 1; i++)
                                {
                                    goal.remainingIndexes.Add(i);
                                }
                            }

                            if (index >= 0)
                            {
                                index = Mathf.Clamp(index, minIndex, maxIndex);
                            }
                            else
                            {
                                index = goal.remainingIndexes[MathHelper.RandomInt(0, goal.remainingIndexes.Count)];
                            }

                            // Removes the chosen index so it is not drawn again. If a clamped
                            // index is not in the list, Remove leaves the list unchanged.
                            goal.remainingIndexes.Remove(index);
                            waypointFound = true;
                        }
                        break;
                }

                // An order not listed above leaves waypointFound false and falls through to the
                // reset below.
                if (waypointFound && TryGetWaypoint(index, out AIWaypoint waypoint))
                {
                    goal.pointIndex = index;
                    goal.direction = direction;
                    goal.position = waypoint.GetPosition(positionOffset);
                    goal.forward = waypoint.Forward;
                    goal.setFacing = waypoint.SetFacing;
                    goal.waitTime = waypoint.WaitTime;
                    return waypointFound;
                }
            }

            // Failure resets goal to its default value, in which remainingIndexes is null,
            // direction is 0 and completed is false.
            goal = new AIWaypointGoal();
            return waypointFound;
        }

        /// <summary>
        /// Steps away from the clamped current index according to the order and returns the first
        /// waypoint of the requested type. Unlike TryGetGoal, it does not test the current waypoint
        /// before stepping.
        /// </summary>
        public bool TryFindNextGoal(AIWaypointPathInfo pathInfo, AIWaypointTypes waypointType, Vector3 positionOffset, ref AIWaypointGoal goal)
        {
            bool waypointFound = false;
            bool pathComplete = false;

            int direction = pathInfo.direction;
            int sourceIndex = pathInfo.index;
            // The previously visited index, which the random orders avoid repeating.
            int lastIndex = pathInfo.lastIndex;
            AIWaypointOrder order = pathInfo.order;

            AIWaypoint waypoint = null;

            int minIndex = Mathf.Max(0, pathInfo.min);
            int maxIndex = pathInfo.max != -1 ? Mathf.Min(pathInfo.max, waypoints.Length - 1) : waypoints.Length - 1;
            int index = pathInfo.index;

            if (index < minIndex || index > maxIndex)
            {
                index = Mathf.Clamp(index, minIndex, maxIndex);
            }

            // A non-matching pick that lands back on this index ends the search.
            sourceIndex = index;

            // With one waypoint or none, no search runs: index becomes 0, the goal is marked
            // completed, and false is returned even if the only waypoint matches.
            if (waypoints.Length > 1)
            {
                while (!waypointFound && !pathComplete)
                {
                    switch (order)
                    {
                        case AIWaypointOrder.Straight:
                            {
                                if ((index == maxIndex && direction > 0) || (index == minIndex && direction < 0))
                                {
                                    pathComplete = true;
                                }
                                else
                                {
                                    index += direction;
                                }
                            }
                            break;
                        case AIWaypointOrder.Seesaw:
                            {
                                if ((index == maxIndex && direction > 0) || (index == minIndex && direction < 0))
                                {
                                    direction = -direction;
                                }

                                index += direction;
                            }
                            break;
                        case AIWaypointOrder.Loop:
                            {
                                if (index == maxIndex && direction > 0)
                                {
                                    index = minIndex;
                                }
                                else if (index == minIndex && direction < 0)
                                {
                                    index = maxIndex;
                                }
                                else
                                {
                                    index += direction;
                                }
                            }
                            break;
                        case AIWaypointOrder.RandomPick:
                            {
                                // Random.Range with ints excludes its upper bound, hence maxIndex
                                // + 1 so the last waypoint can be picked.
                                index = UnityEngine.Random.Range(minIndex, maxIndex + 1);

                                // A repeat of lastIndex moves to the next index, wrapping to
                                // minIndex: with range 0 to 3 and lastIndex 3, a roll of 3 becomes
                                // 0.
                                if (waypoints.Length > 1 && index == lastIndex)
                                {
                                    index = index < maxIndex ? index + 1 : minIndex;
                                }
                            }
                            break;
                        case AIWaypointOrder.RandomOrder:
                            {
                                goal.remainingIndexes = pathInfo.remainingIndexes;

                                if (goal.remainingIndexes.Count == 0)
                                {
                                    // On an empty list, lastIndex goes first and then every other
                                    // index in range; for range 0 to 3 and lastIndex 2, the list
                                    // becomes 2, 0, 1, 3.
                                    goal.remainingIndexes.Add(lastIndex);

                                    for (int i = minIndex; i < maxIndex + 1; i++)
                                    {
                                        if (i != lastIndex)
                                        {
                                            goal.remainingIndexes.Add(i);
                                        }
                                    }
                                }

                                if (goal.remainingIndexes.Count > 1)
                                {
                                    // Draws from position 1 onward, so the entry at position 0 is
                                    // held back until it is the only one left. In the example
                                    // above, 0, 1 and 3 come out in random order before 2.
                                    index = goal.remainingIndexes[MathHelper.RandomInt(1, goal.remainingIndexes.Count)];
                                    goal.remainingIndexes.Remove(index);
                                }
                                else
                                {
                                    index = goal.remainingIndexes[0];
                                    goal.remainingIndexes.Clear();
                                }
                            }
                            break;
                    }

                    // When Straight is already at its end, the unchanged index is still tested
                    // here, so the current waypoint can be returned if it matches.
                    if (TryGetWaypoint(index, out waypoint) && waypoint.IsWaypointType(waypointType))
                    {
                        waypointFound = true;
                    }
                    else if (index == sourceIndex)
                    {
                        pathComplete = true;
                    }
                }
            }
            else
            {
                index = 0;
                pathComplete = true;
            }

            // completed can be true together with a found waypoint, as in the Straight end case
            // above.
            goal.completed = pathComplete;

            if (waypointFound)
            {
                goal.pointIndex = index;
                // Unlike TryGetGoal, the reported direction includes any Seesaw reversal.
                goal.direction = direction;
                goal.position = waypoint.GetPosition(positionOffset);
                goal.forward = waypoint.Forward;
                goal.setFacing = waypoint.SetFacing;
                goal.waitTime = waypoint.WaitTime;
            }

            return waypointFound;
        }

        private void OnDestroy()
        {
            GameManager.AIManager.RemoveWaypointPath(this);
        }
    }
}
