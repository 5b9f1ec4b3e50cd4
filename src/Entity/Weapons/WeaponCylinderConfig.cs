/*
 * Holds one cylinder turn as read-only asset settings: whether it is instant, a target index that
 * can be read as relative, the direction, the speed and whether a sound plays. Nothing here acts
 * on the values; each one is exposed through its matching property.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "Weapon Cylinder", menuName = "Entity/Weapon/Cylinder Config")]
    public class WeaponCylinderConfig : ScriptableObject
    {
        [SerializeField] private bool instantTurn = false;
        [SerializeField] private int turnIndex = -1;
        [SerializeField] private bool relativeTurnIndex = false;
        [SerializeField] private int turnDirection = 1;
        [SerializeField] private float turnSpeed = 1.0f;
        [SerializeField] private bool playSound = false;

        public bool InstantTurn => instantTurn;
        public int TurnIndex => turnIndex;
        public bool RelativeTurnIndex => relativeTurnIndex;
        public int TurnDirection => turnDirection;
        public float TurnSpeed => turnSpeed;
        public bool PlaySound => playSound;
    }
}
