/*
 * Pairs a set of fog occluder groups with whether they should be shown.
 */
using UnityEngine;

namespace Elnevel.World.Weather
{
    [System.Serializable]
    public class FogOccluderPreset
    {
        public FogOccluderGroup[] groups;

        public bool showGroup = true;
    }
}
