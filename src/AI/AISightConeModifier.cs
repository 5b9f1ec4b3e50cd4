/*
 * Serializable set of sight cone flags plus angle, range and acuity values.
 */
using System;

namespace Elnevel.AI
{
    [Serializable]
    public struct AISightConeModifier
    {
        [EnumMask] public AISightConeTypes coneFlags;
        public float angleXZ;
        public float angleY;
        public float rangeXZ;
        public float rangeY;
        public float acquity;

        /// <summary>
        /// Multiplies the five floats pairwise and keeps the left operand's coneFlags; for example,
        /// angleXZ 90 times 0.5 gives 45.
        /// </summary>
        public static AISightConeModifier operator *(AISightConeModifier a, AISightConeModifier b)
        {
            a.angleXZ *= b.angleXZ;
            a.angleY *= b.angleY;
            a.rangeXZ *= b.rangeXZ;
            a.rangeY *= b.rangeY;
            a.acquity *= b.acquity;
            return a;
        }
    }
}
