/*
 * Two parameter types for detection. AIDetectOperationParams is inspector-edited data, exposed
 * through read-only properties and copied into an AIDetectOperation by SetParameters.
 * AIDetectParams is a mutable value type that carries the inputs of one sensing check. Default and
 * Clear both yield the same empty values, so either gives a fresh starting point.
 */
using System;
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.AI
{
    [Serializable]
    public struct AIDetectOperationParams
    {
        /// <summary>
        /// Private serialized fields are editable in the Unity inspector but read-only from code
        /// through the properties below.
        /// </summary>
        [SerializeField, EnumMask] private AIDetectModifierFlags modifierFlags;
        [SerializeField] private AISenseOperationFlags operationType;
        [SerializeField, EnumMask] private AIDetectSenseFlags senseFlags;
        [SerializeField] private bool clearHintPositions;

        public AIDetectModifierFlags ModifierFlags => modifierFlags;
        public AISenseOperationFlags OperationType => operationType;
        public AIDetectSenseFlags SenseFlags => senseFlags;
        public bool ClearHintPositions => clearHintPositions;
    }

    public struct AIDetectParams
    {
        /// <summary>
        /// Template for Default; its values match those set by Clear.
        /// </summary>
        private static readonly AIDetectParams defParams = new AIDetectParams
        {
            target = null,
            source = null,
            aimTarget = null,
            entity = null,
            entityType = EntityTypes.None,
            inUpdate = false,
            isLeaning = false,
            attacked = false,
            distanceSq = 0.0f,
            height = 0.0f,
            contactTime = 0.0f,
            LOSTime = 0.0f,
            FOVTime = 0.0f,
            visibility = 0.0f,
            motion = 0.0f,
            exposure = 0.0f,
            light = 0.0f,
            sightLevel = AIDetectLevel.None,
            hearLevel = AIDetectLevel.None,
            smellLevel = AIDetectLevel.None,
            hitFlags = AISenseHitFlags.None,
            senseFlags = AIDetectSenseFlags.None,
            sightCone = null,
            viewPosition = Vector3.zero,
            targetPosition = Vector3.zero,
            sightPosition = Vector3.zero,
            heardPosition = Vector3.zero,
            smellPosition = Vector3.zero
        };

        /// <summary>
        /// Returns a copy of the template, since AIDetectParams is a struct, so changes to the
        /// result never alter defParams or later Default reads.
        /// </summary>
        public static AIDetectParams Default => defParams;

        public GameObject target;
        public GameObject source;
        public AimTarget aimTarget;
        public EntityBehaviour entity;
        public EntityTypes entityType;
        public bool inUpdate;
        public bool isLeaning;
        public bool attacked;
        public float distanceSq;
        public float height;
        public float contactTime;
        public float LOSTime;
        public float FOVTime;
        public float visibility;
        public float motion;
        public float exposure;
        public float light;
        public AIDetectLevel sightLevel;
        public AIDetectLevel hearLevel;
        public AIDetectLevel smellLevel;
        public AISenseHitFlags hitFlags;
        public AIDetectSenseFlags senseFlags;
        public AISightConeConfig sightCone;
        public Vector3 viewPosition;
        public Vector3 targetPosition;
        public Vector3 sightPosition;
        public Vector3 heardPosition;
        public Vector3 smellPosition;

        /// <summary>
        /// Any-bit tests on senseFlags; for a one-bit flag they give the same answer as
        /// AIDetectInfo.IsFirstHand and InDirectContact.
        /// </summary>
        public bool FirstHand => (senseFlags & AIDetectSenseFlags.FirstHand) != 0;
        public bool DirectContact => (senseFlags & AIDetectSenseFlags.DirectContact) != 0;

        /// <summary>
        /// Resets this value in place to the same values as Default; called on a copy, it leaves
        /// the original untouched.
        /// </summary>
        public void Clear()
        {
            target = null;
            source = null;
            aimTarget = null;
            entity = null;
            entityType = EntityTypes.None;
            inUpdate = false;
            isLeaning = false;
            attacked = false;
            distanceSq = 0.0f;
            height = 0.0f;
            contactTime = 0.0f;
            LOSTime = 0.0f;
            FOVTime = 0.0f;
            visibility = 0.0f;
            motion = 0.0f;
            exposure = 0.0f;
            light = 0.0f;
            sightLevel = AIDetectLevel.None;
            hearLevel = AIDetectLevel.None;
            smellLevel = AIDetectLevel.None;
            hitFlags = AISenseHitFlags.None;
            senseFlags = AIDetectSenseFlags.None;
            sightCone = null;
            viewPosition = Vector3.zero;
            targetPosition = Vector3.zero;
            sightPosition = Vector3.zero;
            heardPosition = Vector3.zero;
            smellPosition = Vector3.zero;
        }
    }
}
