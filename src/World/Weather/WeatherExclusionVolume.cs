/*
 * Holds the collider that marks a weather exclusion region. In Awake it uses this object's own
 * collider when none is assigned.
 */
using UnityEngine;

namespace Elnevel.World.Weather
{
    public class WeatherExclusionVolume : MonoBehaviour
    {
        [SerializeField] private Collider volume;
        public Collider ExclusionVolume => volume;
        public bool Valid => volume != null;

        private void Awake()
        {
            if (volume == null)
            {
                volume = GetComponent<Collider>();
            }
        }
    }
}
