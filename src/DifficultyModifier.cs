/*
 * Holds one serialized difficulty rule and applies it to a scene object. ShouldApply decides
 * whether the rule is in force: either always, through alwaysApply, or by HasKeyFlags. HasKeyFlags
 * casts the stored integer target to the enum chosen by keyType and asks the game's
 * DifficultySettings whether the matching flags are set. ApplyModifier then changes the object
 * according to modifierType: it hides the object and removes it from saving, sets item pickup
 * quantities, or moves it relative to a reference transform. Only the value block that matches
 * modifierType is read; the other blocks are ignored.
 */
using Elnevel.Entity.Items;
using UnityEngine;

namespace Elnevel
{
    [System.Serializable]
    public class DifficultyModifier
    {
        [SerializeField] private string keyName;

        [SerializeField] private DifficultyPropKeyTypes keyType;

        /// <summary>
        /// Stored as a plain integer and cast in HasKeyFlags to the resource, presence or challenge
        /// target enum picked by keyType, so the same number means a different target if keyType
        /// changes.
        /// </summary>
        [SerializeField] private int targetType;

        [SerializeField] private bool alwaysApply;

        /// <summary>
        /// Read only for the Challenge key type; Resources and Presence read quantityTargetFlags
        /// instead.
        /// </summary>
        [SerializeField][EnumFlag] private DifficultyValuePropFlags targetFlags = default;

        [SerializeField] [EnumFlag] private DifficultyQuantityPropFlags quantityTargetFlags = default;

        [SerializeField] private DifficultyModifierTypes modifierType;

        /// <summary>
        /// Read by the Active modifier only when useTargetFlags is false, and a false value there
        /// hides the target.
        /// </summary>
        [SerializeField] private bool isActive = true;

        [SerializeField] private bool useTargetFlags;

        [SerializeField] private DifficultyFieldTypeValue[] fieldValues;

        [SerializeField] private DifficultyQuantityValue quantityValue;

        [SerializeField] private DifficultySpawnQuantityValue spawnQuantityValue;

        [SerializeField] private DifficultySpawnTypeValue spawnTypeValue;

        [SerializeField] private DifficultyTransformValue transformValue;

        public DifficultyModifierTypes ModifierType { get { return modifierType; } }

        public DifficultyQuantityValue QuantityValue { get { return quantityValue; } }

        public DifficultySpawnQuantityValue SpawnQuantityValue { get { return spawnQuantityValue; } }

        public DifficultySpawnTypeValue SpawnTypeValue { get { return spawnTypeValue; } }

        public bool UseTargetFlags { get { return useTargetFlags; } }

        public bool IsActive { get { return isActive; } }

        public string ModifierName { get { return keyName; } }

        public int FieldCount { get { return fieldValues.Length; } }

        /// <summary>
        /// Looked up through GameManager on every access, so it needs a live GameManager instance.
        /// </summary>
        public DifficultySettings DifficultySettings { get { return GameManager.DifficultySettings; } }

        public bool ShouldApply()
        {
            // alwaysApply skips the settings lookup entirely, so the rule holds at every
            // difficulty.
            if (alwaysApply)
            {
                return true;
            }
            else
            {
                return HasKeyFlags();
            }
        }

        public void ApplyModifier(GameObject target)
        {
            if (!target)
            {
                return;
            }
            switch (modifierType)
            {
                case DifficultyModifierTypes.Active:
                    {
                        // With useTargetFlags set, visibility follows the current difficulty
                        // flags; otherwise the fixed isActive field decides.
                        var isTargetActive = useTargetFlags == true ? HasKeyFlags() : isActive;
                        // Only a false result has an effect: the object is deactivated and removed
                        // from the save manager. A true result leaves the object as it is, so this
                        // case never turns an object on.
                        if (isTargetActive == false)
                        {
                            target.SetActive(isTargetActive);
                            Saving.SaveLoadManager.RemoveSaveObject(target);
                        }
                    }
                    break;

                case DifficultyModifierTypes.Quantity:
                    {
                        // Targets without an ItemPickup component are left unchanged.
                        if (target.TryGetComponent<ItemPickup>(out var pickupComp))
                        {
                            // When an item link exists or can be created, the quantities go to it;
                            // otherwise they are stored as the pickup's start quantities.
                            if (pickupComp.TryGetOrCreateItemLink(out var itemLink))
                            {
                                itemLink.SetQuantity(quantityValue.Quantity);
                                itemLink.SetLoadedQuantity(quantityValue.LoadedQuantity);
                            }
                            else
                            {
                                pickupComp.SetStartQuantity(quantityValue.Quantity, quantityValue.LoadedQuantity);
                            }
                        }
                    }
                    break;

                case DifficultyModifierTypes.SpawnQuantity:
                    {
                        if (target.TryGetComponent<ItemPickup>(out var pickupComp))
                        {
                            if (pickupComp.TryGetOrCreateItemLink(out var itemLink))
                            {
                                // Unlike the Quantity case, both counts go through one
                                // two-argument SetQuantity call.
                                itemLink.SetQuantity(spawnQuantityValue.StackQuantity, spawnQuantityValue.LoadedQuantity);
                            }
                            else
                            {
                                pickupComp.SetStartQuantity(spawnQuantityValue.StackQuantity, spawnQuantityValue.LoadedQuantity);
                            }
                        }
                    }
                    break;

                case DifficultyModifierTypes.Transform:
                    {
                        Transform parentReference;
                        // Without a reference transform the offsets are relative to the target
                        // itself, so a position offset of (0,1,0) moves it one local unit along
                        // its own up axis.
                        if(transformValue.Transform)
                        {
                            parentReference = transformValue.Transform;
                        }
                        else
                        {
                            parentReference = target.transform;
                        }

                        var position = parentReference.TransformPoint(transformValue.PositionOffset);
                        // The Euler offset is multiplied after the reference rotation, so it is
                        // applied in the reference's local frame.
                        var rotation = parentReference.rotation * Quaternion.Euler(transformValue.RotationOffset);
                        target.transform.SetPositionAndRotation(position, rotation);
                    }
                    break;

                default:
                    break;
            }
        }

        public bool HasKeyFlags()
        {
            var isEnabled = false;

            // Any key type other than the three handled leaves the result false, so ShouldApply
            // then fails unless alwaysApply is set.
            switch (keyType)
            {
                case DifficultyPropKeyTypes.Resources:
                    isEnabled = DifficultySettings.HasQuantityFlag((DifficultyResourceTargets)targetType, quantityTargetFlags);
                    break;

                case DifficultyPropKeyTypes.Presence:
                    isEnabled = DifficultySettings.HasQuantityFlag((DifficultyPresenceTargets)targetType, quantityTargetFlags);
                    break;

                case DifficultyPropKeyTypes.Challenge:
                    isEnabled = DifficultySettings.HasValueFlag((DifficultyChallengeTargets)targetType, targetFlags);
                    break;

                default:
                    break;
            }
            return isEnabled;
        }

        public bool TryGetFieldValue(int index, out DifficultyFieldTypeValue fieldValue)
        {
            // Out-of-range indexes, negatives included, return false with a default value instead
            // of throwing.
            if (index >= 0 && index < fieldValues.Length)
            {
                fieldValue = fieldValues[index];
                return true;
            }
            else
            {
                fieldValue = default;
                return false;
            }
        }
    }
}
