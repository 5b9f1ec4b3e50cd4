/*
 * Records whether this object has been triggered and persists that flag through the save system as
 * a TriggerData struct. Awake caches the player and the starting position, and the position feeds
 * the save ID, so Awake must run before LoadID is read.
 */
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.Sound
{
    public class MusicBlocker : MonoBehaviour, ISaveComponent
    {
        [SerializeField] bool applyMusic;
        public MusicTracks track;
        public bool looping = true;
        public bool playOnce;
        public bool blockMusic;
        [SerializeField] bool playOnlyInTrigger;
        public float trackTime;
        public int priority;
        bool isTriggered;
        Vector3 startPosition;

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        /// <summary>
        /// The ID joins the object name with the position captured in Awake, so objects sharing a
        /// name stay distinct only if they start at different positions.
        /// </summary>
        public string LoadID { get { return gameObject.name + startPosition.ToString(); } }
        /// <summary>
        /// Only triggered instances are written to the save.
        /// </summary>
        public bool ShouldSave { get { return isTriggered; } }
        public SaveVersion SaveVersion { get { return saveVersion; } }
        public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }
        [System.Serializable]
        public struct TriggerData
        {
            public bool triggered;
        }

        const string loadId = "hide";

        MusicTracks lastTrack;

        Players.PlayerEntity player;

        public object SaveData()
        {
            TriggerData triggerData = new TriggerData()
            {
                triggered = isTriggered,
            };
            return triggerData;
        }
        public void LoadData(object dataIn)
        {
            // The cast needs the boxed TriggerData that SaveData returns; any other type throws an
            // InvalidCastException.
            TriggerData triggerData = (TriggerData)dataIn;

            isTriggered = triggerData.triggered;
        }

        private void Awake()
        {
            player = GameManager.Player;

            startPosition = transform.position;
        }

        private void OnTriggerEnter(Collider other)
        {
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.gameObject != player.gameObject) return;
        }
    }
}
