/*
 * Makes a surface give way when a chosen EntityHealth dies. On that death it stops the surface
 * colliding, enables a nav obstacle, wakes physics bodies touching it and tells each registered AI
 * mover on it to fall. AI movers are added and removed through RegisterEntityMobility and
 * RemoveEntityMobility. The kill handler unsubscribes after its first run.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Elnevel.AI;

namespace Elnevel.Entity
{
    public class BreakableSurface : MonoBehaviour
    {
        [SerializeField] private EntityHealth targetEntityHealth;
        [SerializeField] private NavMeshObstacle navmeshObstacle;
        [SerializeField] private bool unparentNavmeshObstacle;

        private Rigidbody rb;
        private PhysicsListener listener;

        private GameObject instigator;
        private List<AIMobility> aiOnBreakable;

        public GameObject Instigator => instigator;

        private void Awake()
        {
            // Created in Awake so that registrations made before Start already have a list.
            aiOnBreakable = new List<AIMobility>();
        }

        private void Start()
        {
            if (targetEntityHealth) targetEntityHealth.OnKilled += OnKilled;

            listener = GetComponentInChildren<PhysicsListener>();
            rb = GetComponent<Rigidbody>();
        }

        public void Break(DamageEventInfo damageEvent)
        {
            if (rb)
            {
                rb.detectCollisions = false;
            }

            if (navmeshObstacle)
            {
                navmeshObstacle.enabled = true;

                // Unparenting moves the obstacle to the scene root, so it stays put and no longer
                // follows this object; this is skipped when the obstacle sits on this same object.
                if (unparentNavmeshObstacle && navmeshObstacle.gameObject != gameObject)
                {
                    navmeshObstacle.transform.SetParent(null);
                }
            }

            if (listener)
            {
                listener.WakeTouching();
            }

            instigator = damageEvent.instigator;

            CauseMobilityFall();
        }

        public void RegisterEntityMobility(AIMobility aiMobility)
        {
            aiOnBreakable.Add(aiMobility);
        }

        public void RemoveEntityMobility(AIMobility aiMobility)
        {
            aiOnBreakable.Remove(aiMobility);
        }

        private void CauseMobilityFall()
        {
            for (int i = 0; i < aiOnBreakable.Count; i++)
            {
                // Inactive or disabled movers are skipped.
                if (aiOnBreakable[i].isActiveAndEnabled)
                {
                    aiOnBreakable[i].HandleBreakableSurface();
                }
            }
        }

        /// <summary>
        /// False when no target health is assigned.
        /// </summary>
        public bool IsBroken() => targetEntityHealth && targetEntityHealth.IsDead;

        private void OnKilled(DamageEventInfo damageEvent)
        {
            Break(damageEvent);

            // Unsubscribing after the first kill keeps a later kill from breaking the surface
            // again.
            if (targetEntityHealth) targetEntityHealth.OnKilled -= OnKilled;
        }
    }
}
