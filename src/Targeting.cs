/*
 * Aim point choices on a body, and serializable target info made of a saved object id, an aim
 * target id, a position and an offset.
 */
using System;
using UnityEngine;
using Saving = Elnevel.Saving;

namespace Elnevel
{
    public enum AimTargetType
    {
        Head,
        Torso,
        Feet
    }

    [Serializable]
    public struct TargetInfoData
    {
        public Saving.SaveObjectId targetId;
        public string aimTargetId;
        public Vector3 targetPosition;
        public Vector3 targetOffset;
    }
}
