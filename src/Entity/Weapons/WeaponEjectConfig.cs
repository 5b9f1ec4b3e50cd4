/*
 * Describes one eject step of a weapon as read-only asset settings: which chambers it applies to,
 * what gets ejected, the target, a count range, optional chamber cycling, effects and casing
 * lifetime. The class only stores the values and exposes them through properties; other code must
 * apply them.
 */
using UnityEngine;
using Elnevel.Entity.Items;

namespace Elnevel.Entity.Weapons
{
    [CreateAssetMenu(fileName = "WeaponEject", menuName = "Entity/Weapon/Eject")]
    public class WeaponEjectConfig : ScriptableObject
    {
        /// <summary>
        /// Both flag fields use EnumMask, so the inspector can select several chamber types or
        /// eject kinds at once.
        /// </summary>
        [SerializeField, EnumMask] private WeaponChamberFlags chamberTypes = WeaponChamberFlags.Firing;
        [SerializeField, EnumMask] private WeaponEjectFlags ejectFlags = WeaponEjectFlags.Casings;
        [SerializeField] private WeaponEjectTargetFlags targetType = default;
        /// <summary>
        /// Minimum and maximum eject counts default to one, which gives a fixed single ejection
        /// unless they are changed.
        /// </summary>
        [SerializeField] private int minEjectCount = 1;
        [SerializeField] private int maxEjectCount = 1;
        [Header("Cycle")]
        [SerializeField] private bool cycleChambers = false;
        [SerializeField] private int sourceChamberIndex = 0;
        [SerializeField] private int sourceChamberCount = 0;
        [SerializeField] private int targetChamberIndex = 0;
        [SerializeField] private int targetChamberSpace = 0;
        [SerializeField] private float crouchMuteTime = 0.0f;
        [Header("FX")]
        [SerializeField] private EntityModelFX[] fx = null;
        [Header("Casing")]
        [SerializeField] private float casingLifetime = 5.0f;

        public int EjectCountMin => minEjectCount;
        public int EjectCountMax => maxEjectCount;
        public bool CycleChambers => cycleChambers;
        public int SourceChamberIndex => sourceChamberIndex;
        public int SourceChamberCount => sourceChamberCount;
        public int TargetChamberIndex => targetChamberIndex;
        public int TargetChamberSpace => targetChamberSpace;
        public float CasingLifetime => casingLifetime;
        public WeaponChamberFlags ChamberTypes => chamberTypes;
        public WeaponEjectFlags EjectFlags => ejectFlags;
        public WeaponEjectTargetFlags TargetType => targetType;
        public EntityModelFX[] FX => fx;
    }
}
