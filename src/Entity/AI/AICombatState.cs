/*
 * Holds the combat-specific data for one state of a combat sequence. It extends the general action
 * state with weapon, sightline, aiming, interrupt and sound settings, all read through getters.
 * Each weapon property entry pairs a weapon type with an attack id, an attack index range, and
 * sequence and state indexes. Its attack id string is converted to a PropertyName once and cached,
 * and its attack index is drawn at random on each call.
 */
using System;
using Elnevel.Animation;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.AI;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel.Entity.AI
{
    // General actions that AI states can perform.
    [CreateAssetMenu(fileName = "AICombatState", menuName = "Entity/AI/Combat/State")]
    public class AICombatState : AIActionState
    {
        [Header("Weapon")]
        [SerializeField] private AICombatStateWeaponProperty[] weaponProperties = Array.Empty<AICombatStateWeaponProperty>();
        [SerializeField] private HandGripTypes targetGrip = HandGripTypes.Right;
        [SerializeField] private Vector3 motionVelocityMod = Vector3.one;

        [Header("Sightline")]
        [SerializeField] private EntityBoneConfig pivotBone;
        [SerializeField] private LayerMask blockLayer;

        [SerializeField] private bool useWeapon;
        [SerializeField] private string weaponId;
        [SerializeField] private int weaponIndex;
        [SerializeField] private int attackIndex;
        [SerializeField] private int attackIndexMin;
        [SerializeField] private int attackIndexMax;
        [SerializeField] private int sequenceIndex;
        [SerializeField] private int stateIndex;
        [SerializeField] private bool applyStateTime = false;
        [SerializeField] private bool goToNextState = false;

        [SerializeField] private EntityBoneLOSParams weaponLOS;

        [Header("Interrupt")]
        [SerializeField] private AICombatStateInterruptEvent[] interruptEvents;

        [Header("Motion")]
        [SerializeField, Range(0.0f, 1.0f)] [FormerlySerializedAs("tracking")] private float aimTracking = 1f;
        [SerializeField, Range(0.0f, 1.0f)] private float moveTracking = 0f;
        [SerializeField] private bool continuallyTrackTarget;
        [SerializeField] private AimTargetConfig aimTarget;
        [SerializeField] private float turnSpeedMod = 1.0f;
        [SerializeField] private Vector3 aimLeadAmount;
        [SerializeField] private AimIKParams aimIK;

        [Header("Sound")]
        [SerializeField] private EntitySoundCueParams soundCue;
        [SerializeField] private bool playGruntCue;
        [SerializeField] private AIGruntType gruntType;

        public bool UseWeapon => useWeapon;
        public EntityBoneConfig PivotBone => pivotBone;
        public LayerMask BlockLayer => blockLayer;
        public HandGripTypes GripType => targetGrip;
        public int WeaponPropertyCount => weaponProperties.Length;
        public string WeaponId => weaponId;
        public int WeaponIndex => weaponIndex;
        public int AttackIndex => attackIndex;
        public int AttackIndexMin => attackIndexMin;
        public int AttackIndexMax => attackIndexMax;
        public int SequenceIndex => sequenceIndex;
        public int StateIndex => stateIndex;
        public bool ApplyStateTime => applyStateTime;
        public bool GoToNextState => goToNextState;
        public EntityBoneLOSParams WeaponLOS => weaponLOS;
        public AICombatStateInterruptEvent[] InterruptEvents => interruptEvents;
        public AimTargetConfig AimTarget => aimTarget;
        public bool ContinuallyTrackTarget => continuallyTrackTarget;
        public float MoveTracking => moveTracking;
        public float AimTracking => aimTracking;
        public float TurnSpeedMod => turnSpeedMod;
        public AimIKParams AimIK => aimIK;
        public Vector3 AimLeadAmount => aimLeadAmount;
        public EntitySoundCueParams SoundCue => soundCue;
        public bool PlayGruntCue => playGruntCue;
        public AIGruntType GruntType => gruntType;

        public AICombatStateWeaponProperty GetWeaponProperty(int index)
        {
            // There is no bounds check, so the index must be from 0 to WeaponPropertyCount - 1 or
            // the array access throws.
            return weaponProperties[index];
        }
    }

    [Serializable]
    public class AICombatStateWeaponProperty
    {
        [SerializeField] private string propertyId = "WeaponProperty";
        [SerializeField] private WeaponConfig weaponType;
        [SerializeField] private int weaponIndex;

        [Header("Conditions")]
        [SerializeField] private EntityBoneLOSParams lineOfSightCondition;

        [Header("Attack")]
        [SerializeField] private string attackId;
        [SerializeField] private int attackIndexMin;
        [SerializeField] private int attackIndexMax;
        [SerializeField] private bool progressSequence;
        /// <summary>
        /// sequenceIndex and stateIndex default to -1, which is outside the array range used by the
        /// sequence getters.
        /// </summary>
        [SerializeField] private int sequenceIndex = -1;
        [SerializeField] private int stateIndex = -1;
        [SerializeField] private bool applyDuration;

        private PropertyName attackPropertyId;

        public string PropertyId => propertyId;
        public WeaponConfig WeaponType => weaponType;
        public int WeaponIndex => weaponIndex;
        public EntityBoneLOSParams LineOfSightCondition => lineOfSightCondition;
        public PropertyName AttackId => GetAttackId();
        public int AttackIndexMin => attackIndexMin;
        public int AttackIndexMax => attackIndexMax;
        public bool ProgressSequence => progressSequence;
        public int SequenceIndex => sequenceIndex;
        public int StateIndex => stateIndex;
        public bool ApplyDuration => applyDuration;

        /// <summary>
        /// Unity does not serialize this auto-property, so the cached attack id is rebuilt on the
        /// first read after each load.
        /// </summary>
        private bool HasAttackId { get; set; }

        private PropertyName GetAttackId()
        {
            if (!HasAttackId)
            {
                // The PropertyName is built once from attackId and reused, so later reads skip the
                // string conversion. Unlike AIActionSequence, nothing here clears the cache.
                attackPropertyId = new PropertyName(attackId);
                HasAttackId = true;
            }
            return attackPropertyId;
        }

        public int GetAttackIndex()
        {
            // Passes attackIndexMax + 1 as the upper bound, so with min 0 and max 2 the bounds
            // given are 0 and 3. AIActionSequence.AnimationIndex instead passes its max unchanged
            // along with a third argument.
            return MathHelper.RandomInt(attackIndexMin, attackIndexMax + 1);
        }
    }
}
