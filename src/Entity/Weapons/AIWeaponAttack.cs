/*
 * Weapon attack asset whose sequences are a fixed array set in the editor and looked up by index.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "WeaponAttack", menuName = "Entity/Weapon/Weapon Attack (AI)")]
    public class AIWeaponAttack : WeaponAttack
    {
        [Header("Sequences")]
        [SerializeField]
        private WeaponSequence[] sequences;

        public override bool TryGetSequence(int index, out WeaponSequence sequence)
        {
            // An index outside 0 to Length-1 returns false with a null sequence instead of
            // throwing.
            if (index >= 0 && index <= sequences.Length - 1)
            {
                sequence = sequences[index];
                return true;
            }

            sequence = null;
            return false;
        }
    }
}
