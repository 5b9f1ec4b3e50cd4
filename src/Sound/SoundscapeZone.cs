/*
 * Trigger volume that switches the ambience when the listener object enters it and hands the
 * ambience back to the room's soundscape when that object leaves. Start records the instance id of
 * the player's room listener, or of the main camera when no player exists, and the trigger
 * callbacks react only to that object once it passes the LayerHelper.Room check.
 */
using Elnevel.World.Rooms;
using UnityEngine;

namespace Elnevel.Sound
{
    public class SoundscapeZone : MonoBehaviour
    {
        [SerializeField]
        private Soundscape soundscape;
        [SerializeField]
        private bool instant;
        private int listenerID;
        private bool active;

        private void Start()
        {
            if (GameManager.HasPlayer)
            {
                listenerID = GameManager.Player.Model.RoomListener.gameObject.GetInstanceID();
            }
            else
            {
                listenerID = GameManager.MainCamera.gameObject.GetInstanceID();
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // active keeps repeated enter events from reapplying the soundscape until an exit has
            // been handled.
            if (active)
            {
                return;
            }
            if (!LayerHelper.Contains(LayerHelper.Room, other.gameObject))
            {
                return;
            }

            if (other.gameObject.GetInstanceID() == listenerID)
            {
                if (soundscape)
                {
                    GameManager.WorldManager.AmbienceManager.SetSoundscape(soundscape, instant);
                }
                // Marked active even with no soundscape assigned, so the later exit still restores
                // the room's ambience.
                active = true;
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (!active)
            {
                return;
            }
            if (!LayerHelper.Contains(LayerHelper.Room, other.gameObject))
            {
                return;
            }

            if (other.gameObject.GetInstanceID() == listenerID)
            {
                // On exit the soundscape of the player's current room is applied, or the ambience
                // is stopped if that room has none; with no player or no active room nothing
                // changes, but the zone still resets.
                Room room = null;
                if (GameManager.HasPlayer)
                {
                    GameManager.Player.TryGetActiveRoom(out room);
                }
                if (room != null)
                {
                    var roomSoundscape = room.Config.Soundscape;
                    if (roomSoundscape)
                    {
                        GameManager.WorldManager.AmbienceManager.SetSoundscape(roomSoundscape, instant);
                    }
                    else
                    {
                        GameManager.WorldManager.AmbienceManager.StopSoundscape(instant);
                    }
                }
                active = false;
            }
        }
    }
}
