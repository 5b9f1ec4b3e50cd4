/*
 * Sits on a group member and forwards its touch contacts to the alarm that claimed it through
 * SetOwner.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    public class AICritterSenseAlarmListener : MonoBehaviour
    {
        [SerializeField] private AICritterSenseAlarm senseAlarm;

        public void SetOwner(AICritterSenseAlarm senseAlarm)
        {
            this.senseAlarm = senseAlarm;
        }

        public bool TryGetOwner(out AICritterSenseAlarm owner)
        {
            // Unity's bool check also treats a destroyed alarm as absent.
            if (senseAlarm)
            {
                owner = senseAlarm;
                return true;
            }

            owner = null;
            return false;
        }
        
        /// <summary>
        /// Contacts that arrive before an owner is set are dropped.
        /// </summary>
        public void OnSenseContact(EntityBehaviour entity)
        {
            if (senseAlarm)
            {
                senseAlarm.OnSenseContact(entity);
            }
        }
    }
}
