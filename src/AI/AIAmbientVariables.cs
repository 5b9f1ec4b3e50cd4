/*
 * Inspector-set list of ambient barks plus a delay range; AmbientBarkTime is recomputed from
 * barkTimerMin and barkTimerMax on each read, and the index lookups return null or false for
 * indices outside the array.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
    public class AIAmbientVariables
    {
        public float barkTimerMin = 7.0f;
        public float barkTimerMax = 15.0f;
        public AIAmbientBarkConfig[] barks;

        public float AmbientBarkTime => MathHelper.RandomFloat(barkTimerMin, barkTimerMax);
        /// <summary>
        /// A null array counts as zero barks.
        /// </summary>
        public int AmbientBarkCount => barks == null ? 0 : barks.Length;

        public AIAmbientBarkConfig GetAmbientBark(int index)
        {
            if (index >= 0 && index < barks.Length)
            {
                return barks[index];
            }
            return null;
        }

        public bool TryGetAmbientBark(int index, out AIAmbientBarkConfig bark)
        {
            if (index >= 0 && index < barks.Length)
            {
                bark = barks[index];
                return true;
            }
            bark = null;
            return false;
        }
    }
}
