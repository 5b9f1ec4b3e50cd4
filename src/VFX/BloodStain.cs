using UnityEngine;

namespace Elnevel.VFX
{
    /// <summary>
    /// A pool of blood left under a corpse, spawned from the corpse config. AI notice it through
    /// an AIReactionTarget on the same object.
    /// </summary>
    public class BloodStain : MonoBehaviour
    {
    }
}
