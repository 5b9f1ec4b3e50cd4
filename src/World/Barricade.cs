using UnityEngine;
using UnityEngine.AI;

namespace Elnevel.World
{
    /// <summary>
    /// Represents a barricade, that can be lodged/stabbed into it.
    /// </summary>
    public class Barricade : MonoBehaviour
    {
        /// <summary>
        /// The health stat required to destroy the barricade.
        /// </summary>
        public Entity.EntityHealth[] destructibles;
        /// <summary>
        /// The navmesh obstacle required for carving out AI navigation.
        /// </summary>
        public NavMeshObstacle navObstacle;

        /// <summary>
        /// Computed on every access by scanning all destructibles.
        /// </summary>
        public bool IsDestroyed => CheckDestroyed();

        void Start()
        {
            if (navObstacle)
            {
                // Carving cuts the obstacle out of the navmesh so AI paths go around the barricade
                // instead of only steering away from it.
                navObstacle.carving = true;
            }
        }

        bool CheckDestroyed()
        {
            if (destructibles.Length > 0)
            {
                for (int i = 0; i < destructibles.Length; ++i)
                {
                    // Inactive destructibles count as destroyed, so disabling the object counts
                    // the same as killing it.
                    if (destructibles[i].gameObject.activeSelf && destructibles[i].IsAlive)
                        return false;
                }
            }

            // An empty destructibles array counts as destroyed right away.
            return true;
        }

        /// <summary>
        /// Has to be called from outside; once destroyed it turns carving off and disables the
        /// obstacle, so AI can path through again, and it never switches them back on.
        /// </summary>
        public void OnUpdate()
        {
            if (navObstacle)
            {
                bool destroyed = CheckDestroyed();

                if (destroyed)
                {
                    navObstacle.carving = false;
                    navObstacle.enabled = false;
                }
            }
        }
    }
}
