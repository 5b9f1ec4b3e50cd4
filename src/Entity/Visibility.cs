/*
 * Declares visibility factor bits, a counted factor kind and a serializable struct holding the
 * three factor values plus a combined value. A kind n matches flag 1 << (n - 1), so Motion 3 pairs
 * with bit 4.
 */
namespace Elnevel.Entity
{
    public enum VisibilityFactorFlags
    {
        None = 0,
        Lighting = 1 << 0,
        Exposure = 1 << 1,
        Motion = 1 << 2,
    }

    public enum VisibilityFactorTypes
    {
        None = 0,
        Lighting = 1,
        Exposure = 2,
        Motion = 3,
    }

    [System.Serializable]
    public struct VisibilityInfo
    {
        public float lighting;
        public float exposure;
        public float motion;
        public float value;
    }
}
