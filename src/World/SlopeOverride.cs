/*
 * Holds a per-object slope limit, defaulting to 90, and a no-slide setting, both exposed
 * read-only.
 */
using UnityEngine;

namespace Elnevel.World
{
    public class SlopeOverride : MonoBehaviour
    {
        [SerializeField] private float slopeLimit = 90f;
        [SerializeField] private bool noSlide = false;

        public bool NoSlide
        {
            get { return noSlide; }
        }

        public float SlopeLimit
        {
            get { return slopeLimit; }
        }
    }
}
