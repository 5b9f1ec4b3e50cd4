/*
 * Asset describing one stimulus action used by EntityStimActor: its tags, the layers and random
 * radius range for the area sweep, and a per-target hit cap.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "StimAct", menuName = "Entity/Stim/Action")]
    public class EntityStimAction : ScriptableObject
    {
        [SerializeField] private EntityStimTag[] tags;

        [SerializeField] private LayerMask targetLayers;
        /// <summary>
        /// A RadiusMin of 0 or less disables the area sweep; otherwise the radius is drawn between
        /// the two values.
        /// </summary>
        [SerializeField] private float radiusMin, radiusMax;
        /// <summary>
        /// A value of -1 removes the cap.
        /// </summary>
        [SerializeField] private int hitCountMax = 1;

        public int TagCount
        {
            get { return tags.Length; }
        }

        public EntityStimTag[] Tags
        {
            get { return tags; }
        }

        public float RadiusMin
        {
            get { return radiusMin; }
        }

        public float RadiusMax
        {
            get { return radiusMax; }
        }

        public int HitCountMax
        {
            get { return hitCountMax; }
        }

        public LayerMask TargetLayers
        {
            get { return targetLayers; }
        }
    }
}
