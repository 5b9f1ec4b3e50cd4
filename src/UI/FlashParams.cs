using System;
using UnityEngine;

namespace Elnevel.UI
{
    /// <summary>
    /// A screen flash: the screen tints to startColor and blends to endColor over duration
    /// seconds. Clear is a flash that shows nothing.
    /// </summary>
    [Serializable]
    public class FlashParams
    {
        public Color startColor = Color.white;
        public Color endColor = Color.clear;
        public float duration = 0.5f;

        public static FlashParams Clear => new FlashParams { startColor = Color.clear, endColor = Color.clear, duration = 0f };
    }
}
