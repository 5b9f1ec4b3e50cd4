/*
 * Holds one weapon's settings as a Unity asset and answers lookups about them. Serialized fields
 * are exposed through read-only properties. Each weapon action maps to an animation sequence,
 * which also supplies per-action grip overrides. Attacks are found by index straight from the
 * array, or by id through a dictionary that is built on first use and dropped whenever the asset
 * is revalidated. Ammo queries are passed on to the assigned ammo type group, and fall back to
 * false, null or zero when no group is assigned.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Rendering;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "Weapon", menuName = "Entity/Weapon/Weapon")]
    public class WeaponConfig : EntityConfig
    {
        [Header("Weapon")]
        [SerializeField] private WeaponViewmodel viewmodel = null;
        [SerializeField] private HandGripTypes handGripType = HandGripTypes.Both;
        [SerializeField] private InventoryItemConfig itemType = null;
        [SerializeField] private EntitySpawn spawner = null;
        [SerializeField] private string gripOverrideId = null;
        [SerializeField] private bool ignoreEquip = false;
        [SerializeField] private bool requireBeastform = false;
        [SerializeField] private bool redirectToBeastFormWeapon = false;
        [SerializeField] private float moveSpeedMod = 1.0f;
        [SerializeField] private LightProjector crosshairProjector = null;
        [SerializeField] private LayerMask crosshairLayers = default;
        [SerializeField] private ItemGrouping weaponGroup = null;
        [SerializeField] private WeaponInspectFlags inspectCondition = WeaponInspectFlags.FirstTime;

        [Header("Attachments")]
        [SerializeField] private WeaponAttachmentConfig[] attachments = null;

        [Header("Ammo")]
        [SerializeField] private bool ammoIsWeaponQuantity = false;
        [SerializeField] private WeaponAmmoTypeGroupConfig ammoTypes = null;
        [SerializeField] private int ammoCapacityMax = 0;
        [SerializeField] private WeaponBasicSequence ammoCheckOpen = null;
        [SerializeField] private WeaponBasicSequence ammoCheckClose = null;
        [SerializeField] private WeaponReloadSequence ammoTypeChange = null;
        [SerializeField] private WeaponReloadSequence reload = null;
        [SerializeField] private WeaponBasicSequence pump = null;

        [Header("Draw and Holster")]
        [SerializeField] private bool alwaysDrawn = false;
        [SerializeField] private bool showWhileHolstered = false;
        [SerializeField] private bool canManuallyLower = false;
        [SerializeField] private WeaponExitFlags exitCondition = default;
        [SerializeField] private bool allowUnderwater = false;
        [SerializeField] private bool allowUseUnderwater = false;
        [SerializeField] private WeaponBasicSequence draw = null;
        [SerializeField] private WeaponBasicSequence holster = null;
        [SerializeField] private WeaponBasicSequence inspect = null;
        [SerializeField] private WeaponBasicSequence raise = null;
        [SerializeField] private WeaponBasicSequence lower = null;
        [SerializeField] private WeaponBasicSequence jump = null;
        [SerializeField] private WeaponBasicSequence exit = null;

        [Header("Attacks")]
        [SerializeField] private WeaponAttack[] attacks = new WeaponAttack[0];

        [Header("Splatter")]
        [SerializeField] private bool useSplatterMap = false;
        [SerializeField] private float splatterStrengthPerHit = 0.25f;
        [SerializeField] private float maxSplatterStrength = 1.5f;
        [SerializeField] private float splatterDecaySpeed = 0.05f;

        public bool IgnoreEquip => ignoreEquip;
        public bool RequireBeastform => requireBeastform;
        public bool RedirectToBeastFormWeapon => redirectToBeastFormWeapon;
        /// <summary>
        /// Uses Unity's object-to-bool conversion, so this is true only while an inspect sequence
        /// is assigned and not destroyed.
        /// </summary>
        public bool CanInspect => inspect;
        public bool AlwaysDrawn => alwaysDrawn;
        public bool ShowWhileHolstered => showWhileHolstered;
        public bool CanManuallyLower => canManuallyLower;
        public bool AllowUnderwater => allowUnderwater;
        public bool AllowUseUnderwater => allowUseUnderwater;
        public LayerMask CrosshairLayers => crosshairLayers;
        public HandGripTypes GripType => handGripType;
        public string GripOverrideId => gripOverrideId;
        public WeaponInspectFlags InspectCondition => inspectCondition;
        public WeaponExitFlags ExitCondition => exitCondition;
        public int AttachmentTypeCount => attachments.Length;
        public bool AmmoIsWeaponQuantity => ammoIsWeaponQuantity;
        public int AmmoCapacityMax => ammoCapacityMax;
        /// <summary>
        /// Falls back to 0 when no reload sequence is assigned, so callers can compare ammo counts
        /// without a null check.
        /// </summary>
        public int AmmoReloadMin => (reload ? reload.AmmoCountMin : 0);
        /// <summary>
        /// Falls back to 0 when no ammo type group is assigned.
        /// </summary>
        public int AmmoTypeCount => (ammoTypes ? ammoTypes.Count : 0);
        public int AttackCount => attacks.Length;
        public float MoveSpeedMod => moveSpeedMod;
        public LightProjector CrosshairProjector => crosshairProjector;
        public WeaponAttachmentConfig[] Attachments => attachments;
        public WeaponAmmoTypeGroupConfig AmmoTypes => ammoTypes;
        public InventoryItemConfig ItemType => itemType;
        public EntitySpawn Spawner => spawner;
        public WeaponViewmodel Viewmodel => viewmodel;
        public ItemGrouping WeaponGroup => weaponGroup;
        public bool UseSplatterMap => useSplatterMap;
        public float MaxSplatterStrength => maxSplatterStrength;
        public float SplatterStrengthPerHit => splatterStrengthPerHit;
        public float SplatterDecaySpeed => splatterDecaySpeed;

        /// <summary>
        /// Records whether attackDict has been built, so id lookups know when to build it lazily.
        /// </summary>
        private bool HasCreatedAttackCache { get; set; }

        protected override void OnValidate()
        {
            // Inspector edits can change the attacks array or their ids, so any built cache is
            // dropped. The next TryGetAttack by id then rebuilds it from the current data.
            if (HasCreatedAttackCache) ClearAttackCache();
            base.OnValidate();
        }

        public WeaponEntity CreateEntity(Vector3 position, Quaternion rotation, Transform parent)
            => CreateEntity<WeaponEntity>(position, rotation, parent);

        public WeaponViewmodel CreateViewmodel(Transform parent)
            => CreateViewmodel<WeaponViewmodel>(parent);

        public T CreateViewmodel<T>(Transform parent) where T : WeaponViewmodel
        {
            // Returns null when no viewmodel prefab is assigned, so callers must check the result.
            if (!viewmodel) return null;

            // TransformPoint of the zero vector is the parent's world origin, so the instance
            // starts exactly on the parent with the parent's rotation. The `as T` cast yields null
            // if the prefab is not a T.
            Vector3 position = parent.TransformPoint(Vector3.zero);
            Quaternion rotation = parent.rotation;

            return Instantiate(viewmodel, position, rotation, parent) as T;
        }

        /// <summary>
        /// Idle and None always use the weapon's own grip. Any other action uses its sequence's
        /// grip unless the sequence is missing or its grip is None. For example, a Reload sequence
        /// with its own grip returns that grip, while Draw with no draw sequence returns
        /// handGripType.
        /// </summary>
        public HandGripTypes GetGripType(WeaponActions action)
        {
            if (action == WeaponActions.None || action == WeaponActions.Idle)
                return handGripType;

            WeaponSequence sequence = GetSequence(action);
            if (sequence && sequence.GripType != HandGripTypes.None)
                return sequence.GripType;

            return handGripType;
        }

        public HandGripFlags GetGripFlags()
        {
            return handGripType.ConvertToFlags();
        }

        /// <summary>
        /// Compares by reference against each listed attachment, so an empty list always gives
        /// false. A null argument matches only a null or destroyed slot, through Unity's equality.
        /// </summary>
        public bool IsValidAttachmentType(WeaponAttachmentConfig attachmentConfig)
        {
            if (attachments.Length > 0)
            {
                foreach (WeaponAttachmentConfig validAttachmentConfig in attachments)
                {
                    if (attachmentConfig == validAttachmentConfig)
                        return true;
                }
            }

            return false;
        }

        public bool HasSequence(WeaponActions action) => GetSequence(action) != null;
        public WeaponSequence GetSequence(WeaponActions action)
        {
            // Attack resolves to the first sequence of the first attack, or to null when there are
            // no attacks. Idle, None and any action not listed here also give null, which makes
            // HasSequence false for them.
            return action switch
            {
                WeaponActions.Attack            => (AttackCount > 0 ? GetAttack(0).GetSequence(0) : null),
                WeaponActions.Draw              => draw,
                WeaponActions.Holster           => holster,
                WeaponActions.Inspect           => inspect,
                WeaponActions.Raise             => raise,
                WeaponActions.Lower             => lower,
                WeaponActions.AmmoCheckOpen     => ammoCheckOpen,
                WeaponActions.AmmoCheckClose    => ammoCheckClose,
                WeaponActions.AmmoTypeChange    => ammoTypeChange,
                WeaponActions.Reload            => reload,
                WeaponActions.Jump              => jump,
                WeaponActions.Exit              => exit,
                _                               => null
            };
        }

        /// <summary>
        /// Stays null until the first lookup by id, and again after ClearAttackCache.
        /// </summary>
        private Dictionary<PropertyName, WeaponAttack> attackDict = null;
        private void CreateAttackCache()
        {
            attackDict = new Dictionary<PropertyName, WeaponAttack>();

            int attackCount = attacks.Length;
            for (int attackIndex = 0; attackIndex < attackCount; attackIndex++)
            {
                WeaponAttack attack = attacks[attackIndex];
                // Attacks left with the default id are skipped, so they can only be reached by
                // index. When two attacks share an id, the later one in the array overwrites the
                // earlier.
                if (attack.AttackId == default) continue;
                attackDict[attack.AttackId] = attack;
            }

            HasCreatedAttackCache = true;
        }
        private void ClearAttackCache()
        {
            attackDict = null;
            HasCreatedAttackCache = false;
        }

        public bool TryGetAttack(int index, out WeaponAttack attack)
        {
            // Bounds check on the array; a negative or too-large index returns false with a null
            // attack.
            if (index < 0 || index >= attacks.Length)
            {
                attack = null;
                return false;
            }

            attack = attacks[index];
            return true;
        }

        public bool TryGetAttack(PropertyName attackId, out WeaponAttack attack)
        {
            // Builds the dictionary on demand, so the first id lookup after loading or validation
            // pays for one pass over the attacks array.
            if (!HasCreatedAttackCache) CreateAttackCache();
            return attackDict.TryGetValue(attackId, out attack);
        }

        public WeaponAttack GetAttack(int index)
        {
            // Turns the try pattern into a null result for an out-of-range index.
            if (TryGetAttack(index, out WeaponAttack attack)) return attack;
            return null;
        }

        public int GetAttackIndex(WeaponAttack attack)
        {
            int attackCount = attacks.Length;
            // Linear search by reference through the attacks array.
            for (int attackIndex = 0; attackIndex < attackCount; attackIndex++)
            {
                if (attacks[attackIndex] == attack)
                    return attackIndex;
            }

            // An attack not in the list yields 0, the same value the first entry gives.
            return 0;
        }

        /// <summary>
        /// Both overloads return false when no ammo type group is assigned, without calling into
        /// the group.
        /// </summary>
        public bool IsValidAmmoType(InventoryItem item)
            => ammoTypes && ammoTypes.HasAmmoType(item);
        public bool IsValidAmmoType(InventoryItemConfig itemType)
            => ammoTypes && ammoTypes.HasAmmoType(itemType);

        /// <summary>
        /// The default ammo type is the entry at index 0 of the group. This is false when the group
        /// is missing or its lookup rejects index 0.
        /// </summary>
        public bool TryGetDefaultAmmoType(out WeaponAmmoTypeConfig ammoType)
            => TryGetAmmoType(0, out ammoType);

        public bool TryGetAmmoType(int ammoTypeIndex, out WeaponAmmoTypeConfig ammoType)
        {
            if (ammoTypes && ammoTypes.TryGetAmmoType(ammoTypeIndex, out WeaponAmmoTypeConfig foundAmmoType))
            {
                ammoType = foundAmmoType;
                return true;
            }

            ammoType = null;
            return false;
        }

        /// <summary>
        /// Looks the item up by its ItemType, so any two items of the same config resolve to the
        /// same ammo type.
        /// </summary>
        public bool TryGetAmmoType(InventoryItem item, out WeaponAmmoTypeConfig ammoType)
            => TryGetAmmoType(item.ItemType, out ammoType);
        public bool TryGetAmmoType(InventoryItemConfig itemType, out WeaponAmmoTypeConfig ammoType)
        {
            if (ammoTypes && ammoTypes.TryGetAmmoType(itemType, out WeaponAmmoTypeConfig foundAmmoType))
            {
                ammoType = foundAmmoType;
                return true;
            }

            ammoType = null;
            return false;
        }

        /// <summary>
        /// Without a group this returns 0, the same index as the default ammo type. With a group,
        /// the result comes entirely from the group.
        /// </summary>
        public int GetAmmoTypeIndex(WeaponAmmoTypeConfig ammoType)
        {
            if (ammoTypes)
            {
                return ammoTypes.GetAmmoTypeIndex(ammoType);
            }

            return 0;
        }
    }
}
