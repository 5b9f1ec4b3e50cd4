/*
 * Criteria for selecting AI entities: mode and sort flags, faction and entity types, a position,
 * and min/max bounds for detection level, distance and alert level. The constructor sets the flags
 * and bounds and leaves instigator, faction and entity types null; Clear resets everything to an
 * open range.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI
{
    public struct AIFilter
    {
        public AIEntity instigator;
        public Vector3 position;
        public AIFilterFlags sortFlags;
        public AIModeFlags modeFlags;
        public AIFaction faction;
        public AIEntityConfig[] entityTypes;

        public AIDetectLevel levelMin;
        public AIDetectLevel levelMax;

        public float distanceMin;
        public float distanceMax;

        public AIAlertLevel alertLevelMin;
        public AIAlertLevel alertLevelMax;

        /// <summary>
        /// Squared bounds for comparing against squared distances without a square root:
        /// distanceMax 10 gives 100. Squaring drops the sign, so the -1 set by Clear yields 1.
        /// </summary>
        public float DistanceMinSq => distanceMin * distanceMin;
        public float DistanceMaxSq => distanceMax * distanceMax;

        public AIFilter(AIFilterFlags sortFlags, AIModeFlags modeFlags, AIDetectLevel levelMin, AIDetectLevel levelMax, float distanceMin, float distanceMax, AIAlertLevel senseTargetLevelMin, AIAlertLevel senseTargetLevelMax)
        {
            this.instigator = null;
            this.position.x = 0.0f;
            this.position.y = 0.0f;
            this.position.z = 0.0f;
            this.faction = null;
            this.entityTypes = null;

            this.sortFlags = sortFlags;
            this.modeFlags = modeFlags;
            this.levelMin = levelMin;
            this.levelMax = levelMax;
            this.distanceMin = distanceMin;
            this.distanceMax = distanceMax;
            // The senseTargetLevel arguments become the alert level bounds.
            this.alertLevelMin = senseTargetLevelMin;
            this.alertLevelMax = senseTargetLevelMax;
        }

        public void Clear()
        {
            instigator = null;
            faction = null;
            entityTypes = null;
            position.x = 0.0f;
            position.y = 0.0f;
            position.z = 0.0f;
            sortFlags = AIFilterFlags.None;
            modeFlags = AIModeFlags.None;
            levelMin = AIDetectLevel.None;
            levelMax = AIDetectLevel.High;
            distanceMin = -1.0f;
            distanceMax = -1.0f;
            alertLevelMin = AIAlertLevel.None;
            alertLevelMax = AIAlertLevel.High;
        }
    }
}
