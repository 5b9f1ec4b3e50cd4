/*
 * Inspector-edited asset holding detect-life settings behind read-only properties.
 * EntityDetectLife passes the whole asset to the post-process manager when enabling, and reads
 * ExitTransitionTime, ActivateOnStillness and StillnessThreshold itself.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "DetectLifeConfig", menuName = "Entity/Components/DetectLife")]
    public class EntityDetectLifeConfig : EntityComponentConfig
    {
        // Fields
        [SerializeField][EnumMask] private DetectLifeTypeFlag detectLifeFlags = 0;

        [SerializeField] private float effectRadius = 20f;

        [SerializeField] private float entryTransitionTime = 0.5f;

        [SerializeField] private float exitTransitionTime = 2f;

        [Header("Post FX")]
        [SerializeField] private Color tint = Color.white;

        /// <summary>
        /// The Range attribute limits only inspector edits to 0..1.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float desaturation = 1f;
        
        [Header("Equipment")]
        [SerializeField] private bool allowInInventory = false;

        [SerializeField] private bool allowInJournal = false;

        [Header("Mobility")]
        [SerializeField] private bool activateOnStillness = true;
        
        /// <summary>
        /// Compared against the mobility component's StillnessTime; below it, the effect is held
        /// off while activateOnStillness is set.
        /// </summary>
        [SerializeField] private float stillnessThreshold = 1f;

        // Properties
        public DetectLifeTypeFlag DetectLifeFlags => detectLifeFlags;

        public float EffectRadius => effectRadius;

        public float EntryTransitionTime => entryTransitionTime;

        public float ExitTransitionTime => exitTransitionTime;

        public Color Tint => tint;

        public float Desaturation => desaturation;

        public bool AllowInInventory => allowInInventory;
        
        public bool AllowInJournal => allowInJournal;

        public bool ActivateOnStillness => activateOnStillness;

        public float StillnessThreshold => stillnessThreshold;
    }
}
