/*
 * Tracks one hitbox part of an AI and the water volumes it is touching. Enter and exit calls keep
 * a list without duplicates: InWater is true while the list is non-empty, and ActiveWater is the
 * last entry still in it. Position reads the hitbox transform cached in Awake, so the hitbox must
 * be assigned before Awake runs.
 */
using Elnevel.Entity;
using Elnevel.Physics;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.AI
{
    public class AISubModel : MonoBehaviour
    {
        public AISubModels modelType = AISubModels.Feet;

        public AIEntity owner;

        public Collider hitbox;

        private Water activeWater;

        #region property
        public bool InWater
        {
            get { return waterTouchList.Count > 0; }
        }

        public Water ActiveWater
        {
            get { return activeWater; }
        }

        public Vector3 Position
        {
            get { return colTr.position; }
        }
        #endregion

        private List<Water> waterTouchList;

        private Transform colTr;

        private void Awake()
        {
            colTr = hitbox.GetComponent<Transform>();
            waterTouchList = new List<Water>();
        }

        public void OnEnterWater(Water water)
        {
            if (!waterTouchList.Contains(water))
            {
                waterTouchList.Add(water);
                activeWater = water;
            }
        }

        /// <summary>
        /// Exits for water not in the list are ignored. After a removal the last remaining entry
        /// becomes active: enter A then B, exit B, and A is active again.
        /// </summary>
        public void OnExitWater(Water water)
        {
            if (waterTouchList.Contains(water))
            {
                waterTouchList.Remove(water);

                if (waterTouchList.Count > 0)
                {
                    activeWater = waterTouchList[waterTouchList.Count - 1];
                }
                else
                {
                    activeWater = null;
                }
            }
        }
    }
}
