/*
 * Clears the infinite-fuel flag on the player's equipped lantern.
 */
using UnityEngine;

namespace Elnevel.Items {
    public class LanternBurnout : MonoBehaviour {
        public void Burnout() {
            GameManager.Player.Equipment.Lantern.infiniteFuel = false;
        }
    }
}
