/*
 * Serializable set of slow, normal and fast speeds that can be looked up by a numeric index.
 */
namespace Elnevel.AI {

using System;
using UnityEngine;

[Serializable]
public struct AISpeedRange {

    public AISpeedRange(float slow, float normal, float fast) {
        this.slow = slow;
        this.normal = normal;
        this.fast = fast;
    }

    /// <summary>
    /// Index 0 and any unknown index give 0, while 1, 2 and 3 map to slow, normal and fast. With
    /// (1, 2, 4), index 3 returns 4 and index 5 returns 0.
    /// </summary>
    public float this[int index] {
        get {
            switch (index) {
                case 0: return 0;
                case 1: return slow;
                case 2: return normal;
                case 3: return fast;
                default: return 0;
            }
        }
    }

    public float slow;
    public float normal;
    public float fast;
}

}
