/*
 * Holds the serialized settings for one kind of thunder: its type, two colors, a minimum and
 * maximum interval time, optional planar distance and height ranges, and an optional spawn angle
 * range. The struct also defines value equality over those fields.
 */
using System;
using UnityEngine;

namespace Elnevel.World.Weather
{
    [Serializable]
    public struct ThunderPreset
    {
        public ThunderType type;

        public Color thunderColor;
        public Color thunderLightColor;

        [Header("Duration")]
        public float intervalTimeMin;
        public float intervalTimeMax;

        [Header("Position/Rotation")]
        public bool controlDistance;
        public Vector2 planarDistanceInterval;
        public Vector2 heightInterval;

        [Tooltip("The angle within which the bolt will spawn, the zero angle direction is (0,0,1) in world space (so the default Vector3.forward)")]
        public bool limitAngle;
        public float angleMin;
        public float angleMax;

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }
        /// <summary>
        /// Compares every serialized field one by one with ==. Two presets count as equal only when
        /// the type, both colors, both interval bounds, the distance flag and ranges, and the angle
        /// flag and bounds all match.
        /// </summary>
        public bool Equals(ThunderPreset p)
        {
            return type == p.type
                && thunderColor == p.thunderColor
                && thunderLightColor == p.thunderLightColor
                && intervalTimeMin == p.intervalTimeMin
                && intervalTimeMax == p.intervalTimeMax
                && limitAngle == p.limitAngle
                && angleMin == p.angleMin
                && angleMax == p.angleMax
                && controlDistance == p.controlDistance
                && heightInterval == p.heightInterval
                && planarDistanceInterval == p.planarDistanceInterval;
        }
        /// <summary>
        /// Routes to the typed Equals(ThunderPreset) overload, so the struct is not boxed into an
        /// object.
        /// </summary>
        public static bool operator ==(ThunderPreset r1, ThunderPreset r2)
        {
            return r1.Equals(r2);
        }

        public static bool operator !=(ThunderPreset r1, ThunderPreset r2)
        {
            return !r1.Equals(r2);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
