/*
 * Marks a spawn or level-connection point and places the player there. Each marker adds itself to
 * a static set in Awake and removes itself in OnDestroy, so other code can search ActiveMarkers,
 * for example with IsValidMarker. SetPlayer moves the player to the marker's transform, applies an
 * optional control mode and crouch, and resets the camera look. It then refreshes the sound-room
 * and light-probe state, fires the marker's event and asks the game loop to update component
 * priorities.
 */
using System;
using System.Collections.Generic;
using Elnevel.Players;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Entity
{
    public class EntityMarker : MonoBehaviour
    {
        [SerializeField] [EnumMask] private MarkerFlags markerFlags;
        [SerializeField] private PlayerControlModes controlMode = PlayerControlModes.None;
        [SerializeField] private string connectedLevel;
        [SerializeField] private int connectionIndex;
        [SerializeField] private bool startCrouched;

        [Header("Events")]
        [SerializeField] private UnityEvent OnSetMarker;

        private static StringComparison comparer = StringComparison.CurrentCultureIgnoreCase;

        /// <summary>
        /// Static, so it holds markers from every loaded scene, but only those whose Awake has run.
        /// </summary>
        private static HashSet<EntityMarker> activeMarkers = new HashSet<EntityMarker>();
        public static HashSet<EntityMarker> ActiveMarkers => activeMarkers;

        private Transform tr;

        /// <summary>
        /// HasFlag is true only when all bits of the given flag are set.
        /// </summary>
        public bool IsEditor => markerFlags.HasFlag(MarkerFlags.Editor);
        public bool IsStart => markerFlags.HasFlag(MarkerFlags.Start);
        public bool IsRuntime => markerFlags.HasFlag(MarkerFlags.Runtime);
        public bool StartCrouched => startCrouched;
        public string ConnectedLevel => connectedLevel;
        public int ConnectionIndex => connectionIndex;
        private Levels.LevelManager LevelManager => GameManager.LevelManager;

        private void Awake()
        {
            tr = GetComponent<Transform>();

            activeMarkers.Add(this);
        }

        public bool IsValidMarker(string levelName, int connectionIndex)
        {
            if (this.connectionIndex != connectionIndex)
            {
                return false;
            }
            
            // The level name is compared ignoring case with the invariant culture, so "Cave"
            // matches "cave". The index is checked first.
            if (!connectedLevel.Equals(levelName, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            return true;
        }

        public bool HasMarkerFlags(MarkerFlags flags)
        {
            // True when any of the given bits is set, unlike the Is properties. Passing no flags
            // returns false.
            return (markerFlags & flags) != 0;
        }

        public void AddMarkerFlags(MarkerFlags flags)
        {
            // Only adds bits; nothing in this class clears them.
            markerFlags |= flags;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            tr.SetPositionAndRotation(position, rotation);
        }

        public void SetPlayer(PlayerEntity player)
        {
            // The teleport comes first, so the camera reset and the room, sound and lighting
            // refreshes below run with the player already at the marker.
            player.Mobility.Teleport(tr.position, tr.rotation);
            
            // None leaves the player's current control mode unchanged.
            if (controlMode != PlayerControlModes.None)
            {
                player.Control.SetControlMode(controlMode);
            }

            if (startCrouched)
            {
                player.movement.SetCrouchMode(true, 0.0f, false);
            }

            player.Camera.ResetLookRotation();
            player.Model.RoomListener.ForceUpdate();
            player.Model.UpdateSoundRoom();
            player.Model.ProbeLighting.ForceUpdate();
            OnSetMarker?.Invoke();
            GameManager.GameLoopManager.UpdateComponentPriority();
        }

        private void OnDestroy()
        {
            activeMarkers.Remove(this);
        }
    }
}
