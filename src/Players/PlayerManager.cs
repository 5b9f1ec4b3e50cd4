/*
 * Tracks player entities in static state shared by every PlayerManager, creating the list on the
 * first AddPlayer and keeping one entry marked active.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Players
{
    public class PlayerManager : MonoBehaviour
    {
        public PlayerEntity playerPrefab;

        private static PlayerEntity activePlayer;
        private static List<PlayerEntity> activePlayers;
        /// <summary>
        /// Reports 0 before initialization, so IsObjPlayer never indexes the unset list.
        /// </summary>
        public static int PlayerCount => HasInitializedPlayers ? activePlayers.Count : 0;

        public static bool HasInitializedPlayers { get; private set; }

        private void Initialize()
        {
            activePlayers = new List<PlayerEntity>();
            HasInitializedPlayers = true;
        }

        public bool IsObjPlayer(GameObject obj)
        {
            var playerCount = PlayerCount;
            // With zero players no case matches and the method returns false.
            switch (playerCount)
            {
                case 1:
                    return activePlayers[0].gameObject == obj;
                case > 1:
                {
                    for (int i = 0; i < playerCount; i++)
                        if (activePlayers[i].gameObject == obj)
                            return true;
                    break;
                }
            }

            return false;
        }

        public void AddPlayer(PlayerEntity player)
        {
            if (!HasInitializedPlayers) Initialize();
            activePlayers.Add(player);
            // The most recently added player becomes active.
            activePlayer = player;
        }

        public void RemovePlayer(PlayerEntity player)
        {
            if (!HasInitializedPlayers) return;
            activePlayers.Remove(player);

            // The first remaining player becomes active even when the removed one was not active;
            // an empty list leaves none.
            if (PlayerCount > 0) activePlayer = activePlayers[0];
            else activePlayer = null;
        }
    }
}
