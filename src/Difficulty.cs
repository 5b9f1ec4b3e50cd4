/*
 * Difficulty settings: level bits and levels, modifier kinds, prop key and target categories,
 * quantity and value options with matching bits, a serializable named field value, and spawn bits
 * for each difficulty.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// For Easy to Expert, each bit is 1 &lt;&lt; DifficultyLevels value; for example, Hard is 2
    /// there and 4 here, and Custom has no bit.
    /// </summary>
    [Flags]
    public enum DifficultyFlags
    {
        Easy            = 1 << 0,
        Normal          = 1 << 1,
        Hard            = 1 << 2,
        Expert          = 1 << 3
    }

    public enum DifficultyLevels
    {
        Easy,
        Normal,
        Hard,
        Expert,
        Custom
    }

    public enum DifficultyModifierTypes
    {
        Active,
        Transform,
        Quantity,
        SpawnQuantity,
        SpawnType,
        FieldValue
    }

    public enum DifficultyPropKeyTypes
    {
        Resources,
        Presence,
        Challenge
    }

    public enum DifficultyResourceTargets
    {
        None            = 0,
        Ammunition      = 1 << 0,
        Health          = 1 << 1,
        Currency        = 1 << 2,
        Treasure        = 1 << 3,
        SaveItems       = 1 << 4
    }

    public enum DifficultyPresenceTargets
    {
        None,
        AI
    }

    public enum DifficultyChallengeTargets
    {
        None,
        AIPatrolPath,
        KeyItems
    }

    /// <summary>
    /// Each flag is 1 &lt;&lt; (option - 1); for example, High is 3 as an option and 4 as a flag,
    /// and None has no bit.
    /// </summary>
    public enum DifficultyQuantityPropFlags
    {
        Low             = 1 << 0,
        Medium          = 1 << 1,
        High            = 1 << 2,
        Max             = 1 << 3
    }

    public enum DifficultyQuantityPropOptions
    {
        None,
        Low,
        Medium,
        High,
        Max
    }

    public enum DifficultyValuePropFlags
    {
        Low             = 1 << 0,
        Medium          = 1 << 1,
        High            = 1 << 2
    }

    public enum DifficultyValuePropOptions
    {
        None,
        Low,
        Medium,
        High
    }

    /// <summary>
    /// Bits start at 1 &lt;&lt; 1, so Challenge is 2.
    /// </summary>
    public enum DifficultyValuePropTypes
    {
        Challenge       = 1 << 1,
        Quantity        = 1 << 2
    }

    public enum DifficultyFieldTypes
    {
        Bool,
        Int,
        Float,
        String,
        Vector3,
        Vector4
    }

    /// <summary>
    /// fieldType says which value field is meant; the other value fields are still stored and
    /// serialized.
    /// </summary>
    [Serializable]
    public struct DifficultyFieldTypeValue
    {
        public string fieldName;
        public DifficultyFieldTypes fieldType;
        public int intValue;
        public float floatValue;
        public string stringValue;
        public Vector3 vector3Value;
        public Vector4 vector4Value;
    }

    /// <summary>
    /// Bits sit in the same positions as DifficultyFlags, so OnMedium shares the value 2 with
    /// Normal.
    /// </summary>
    [Flags]
    public enum SpawnFlags
    {
        None            = 0,
        OnEasy          = 1 << 0,
        OnMedium        = 1 << 1,
        OnHard          = 1 << 2,
        OnExpert        = 1 << 3
    }
}
