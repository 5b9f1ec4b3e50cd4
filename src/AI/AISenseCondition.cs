/*
 * Pairs a set of sensory type flags with a detection level. Both are set by the constructor or the
 * Unity inspector and are read-only from code.
 */
using System;
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
    public class AISenseCondition
    {
        [SerializeField] private AISensoryTypeFlags senseFlags;
        [SerializeField] private AIDetectLevel detectLevel;

        public AISenseCondition(AISensoryTypeFlags senseFlags, AIDetectLevel detectLevel)
        {
            this.senseFlags = senseFlags;
            this.detectLevel = detectLevel;
        }

        public AISensoryTypeFlags SenseFlags
        {
            get { return senseFlags; }
        }

        public AIDetectLevel DetectLevel
        {
            get { return detectLevel; }
        }
    }
}
