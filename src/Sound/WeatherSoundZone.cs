using UnityEngine;
using Elnevel.World.Rooms;

namespace Elnevel.Sound
{
    /// <summary>
    /// Object that controls weather sounds based on player location.
    /// </summary>
    public class WeatherSoundZone : MonoBehaviour
    {
        [SerializeField] WeatherSoundProfile weatherSoundProfile;
        [SerializeField] bool forceNoWeatherSounds;

        /// <summary>
        /// Instance ID of the object whose room-layer collider counts as the listener. It is
        /// resolved once at Start, so a player spawned later is not picked up.
        /// </summary>
        int listenerID;

        bool active;

        // On scene start assign the player or main cam to compare for trigger
        private void Start()
        {
            if(GameManager.HasPlayer)
                listenerID = GameManager.Player.Model.RoomListener.gameObject.GetInstanceID();
            else listenerID = GameManager.MainCamera.gameObject.GetInstanceID();
        }

        /// <summary>
        /// The active flag keeps repeated enters from resetting the profile until an exit has
        /// happened.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            // Check if active already
            if (active) return;

            // Check layer
            if (!LayerHelper.Contains(LayerHelper.Room, other.gameObject)) return;

            // Check if it is the right game object
            if (other.gameObject.GetInstanceID() == listenerID)
            {
                // Upon enter we want to use this profile
                if (forceNoWeatherSounds)
                    GameManager.WorldManager.AmbienceManager.ForceNoWeatherSoundProfile();
                else if(weatherSoundProfile)
                    GameManager.WorldManager.AmbienceManager.SetWeatherSoundProfile(weatherSoundProfile);
                // Set even when neither option applied, so the matching exit still runs.
                active = true;
            }
        }

        /// <summary>
        /// On exit, the profile comes from the player's active room, not from this zone.
        /// </summary>
        void OnTriggerExit(Collider other)
        {
            // Check if active
            if (!active) return;

            // Check layer
            if (!LayerHelper.Contains(LayerHelper.Room, other.gameObject)) return;

            // Omit for other game objects
            if (other.gameObject.GetInstanceID() == listenerID)
            {
                // Room we are exiting
                Room thisRoom = null;
                // Without a player the room stays null, so a null profile is sent and the ambience
                // falls back to the default profile or stops.
                if (GameManager.HasPlayer)
                    GameManager.Player.TryGetActiveRoom(out thisRoom);
                // Weather Sound Profile we transition to
                WeatherSoundProfile weatherProfile = null;
                // No Weather Sound Profile for new Room?
                bool noWeatherSounds = false;
                if (thisRoom != null)
                {
                    noWeatherSounds = thisRoom.Config.ForceNoWeatherSound;
                    weatherProfile = thisRoom.Config.WeatherSoundProfile;
                }

                // Omit if force no weather sound set
                if (noWeatherSounds)
                    GameManager.WorldManager.AmbienceManager.ForceNoWeatherSoundProfile();
                // Otherwise try to set to profile from the room we entered into
                else
                    GameManager.WorldManager.AmbienceManager.SetWeatherSoundProfile(weatherProfile);
                // Cleared so that the next enter can apply this zone again.
                active = false;
            }
        }
    }
}
