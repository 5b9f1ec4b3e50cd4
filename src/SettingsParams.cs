/*
 * Holds one value of each settings kind in a mutable struct, with a shared default of false, zero,
 * black, and default-constructed display and resolution.
 */
using UnityEngine;

namespace Elnevel
{
    public struct SettingsParams
    {
        private readonly static SettingsParams defaultParams = new SettingsParams
        {
            boolValue = false,
            intValue = 0,
            floatValue = 0,
            colorValue = Color.black,
            displayValue = new DisplayInfo(),
            resolutionValue = new Resolution()
        };

        /// <summary>
        /// Returns a copy of the struct, so editing the result never changes defaultParams.
        /// </summary>
        public static SettingsParams Default => defaultParams;

        public bool boolValue;
        public int intValue;
        public float floatValue;
        public Color colorValue;
        public DisplayInfo displayValue;
        public Resolution resolutionValue;
    }
}
