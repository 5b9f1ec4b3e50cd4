/*
 * Tracks whether the player's collider is inside this trigger: entering sets isTriggered and
 * leaving clears it, comparing against the player taken from GameManager in Start.
 */
using Elnevel.Players;
using UnityEngine;

namespace Elnevel.Sound
{
  public class AmbientSoundTrigger : MonoBehaviour
  {
    public AmbientTracks track;
    private PlayerEntity player;
    private bool isTriggered;

    private void Start() => player = GameManager.Player;

    private void OnTriggerEnter(Collider collider)
    {
      if (isTriggered || !(collider.gameObject == player.gameObject))
        return;
      isTriggered = true;
    }

    private void OnTriggerExit(Collider collider)
    {
      if (!(collider.gameObject == player.gameObject))
        return;
      isTriggered = false;
    }
  }
}
