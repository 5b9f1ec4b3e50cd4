/*
 * Pivot choices, transform property bits with All equal to 7, a serializable pairing of an id and
 * a GameObject, and a bool-returning delegate for processing one GameObject.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    public enum TransformPivotTypes
    {
        Pivot,
        BoundsCenter
    }

    public enum TransformPropertyFlags
    {
        None            = 0,
        Position        = 1 << 0,
        Rotation        = 1 << 1,
        Scale           = 1 << 2,
        All             = Position | Rotation | Scale
    }

    [Serializable]
    public struct GeneratedObjectID
    {
        public string id;
        public GameObject gameObject;
    }

    public delegate bool TryProcessGameObject(GameObject gameObject);
}
