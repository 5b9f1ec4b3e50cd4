/*
 * Pairs a player id with that player's saved object data.
 */
using Elnevel.Saving;

namespace Elnevel.Players
{
    public class PlayerStateData
    {
        public int playerId;
        public SaveObjectData objectData;
    }
}
