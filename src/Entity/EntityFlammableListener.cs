/*
 * Forwards collision enter and exit events from the GameObject it sits on to an assigned
 * EntityFlammable, so colliders on another object feed that flammable's contact tracking; with no
 * flammable assigned, the events are dropped.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityFlammableListener : MonoBehaviour
    {
        [SerializeField]
        private EntityFlammable flammable = null;

        public EntityFlammable Flammable => flammable;

        public void OnCollisionEnter(Collision collision)
        {
            if (flammable)
            {
                flammable.OnCollisionEnter(collision);
            }
        }

        public void OnCollisionExit(Collision collision)
        {
            if (flammable)
            {
                flammable.OnCollisionExit(collision);
            }
        }
    }
}
