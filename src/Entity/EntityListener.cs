/*
 * Holds an inspector-assigned entity reference and exposes it read-only.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityListener : MonoBehaviour
    {
        [SerializeField] private EntityBehaviour entity;

        public EntityBehaviour Entity => entity;
    }
}
