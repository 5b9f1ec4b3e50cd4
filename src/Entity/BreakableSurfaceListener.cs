/*
 * Tags its object as Breakable on wake and points to the BreakableSurface it belongs to.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public class BreakableSurfaceListener : MonoBehaviour
    {
        [SerializeField] private BreakableSurface breakableSurface;

        public BreakableSurface BreakableSurface => breakableSurface;

        private void Awake()
        {
            gameObject.tag = "Breakable";
        }
    }
}
