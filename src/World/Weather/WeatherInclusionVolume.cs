/*
 * Marks a region where weather applies, either as a Room on this object or, when there is no Room,
 * as its own collider. Awake looks up the Room. SetupWeatherInclusionColliders must run after
 * Awake, and it only takes the collider when no Room was found.
 */
using Elnevel.World.Rooms;
using UnityEngine;

namespace Elnevel.World.Weather
{
    public class WeatherInclusionVolume : MonoBehaviour
    {
        // CELL VOLUME
        private Collider cellVolume;
        public Collider InclusionVolume => cellVolume;
        public bool IsCell => cellVolume != null;

        // ROOM
        private Room room;
        public bool IsRoom => room != null;

        public bool Valid => room != null | cellVolume != null;

        public Room InclusionRoom => room;

        public void Awake()
        {
            room = GetComponent<Room>();
        }

        public void SetupWeatherInclusionColliders()
        {
            if (room == null)
            {
                cellVolume = GetComponent<Collider>();
            }
        }
    }
}
