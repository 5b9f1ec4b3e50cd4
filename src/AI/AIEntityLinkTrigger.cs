/*
 * Deactivates the game object of any entity whose collider enters this trigger when disableEntity
 * is set; otherwise entering entities are left untouched.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    public class AIEntityLinkTrigger : MonoBehaviour
    {
        [SerializeField] private bool disableEntity;
        
        
        public void OnTriggerEnter(Collider other)
        {
            if (other.TryFindEntity(out EntityBehaviour entity))
            {
                if (disableEntity)
                    entity.gameObject.SetActive(false);
            }
        }
    }
}
