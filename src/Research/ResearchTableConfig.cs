/*
 * Holds the research table's timings, vessel fill range and sound choices as a designer-made
 * asset, which the table reads through its config property. The fields are private and serialized,
 * and are exposed only through read-only properties.
 */
using Elnevel.Entity;
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Research
{
    [CreateAssetMenu(fileName = "Research Table Config", menuName = "Research/ResearchTableConfig")]
    public class ResearchTableConfig : EntityConfig
    {
        [Header("Research")]
        [SerializeField] private bool changeBurnerEmissive;
        [Header("Distillation")]
        [SerializeField] private float distillationDuration = 8.0f;
        /// <summary>
        /// Seconds after the start before disposal of the input item begins; with the defaults,
        /// disposal starts at 1 s and the serum delay is 7 s.
        /// </summary>
        [SerializeField] private float distillationDisposalDelay = 1.0f;
        
        [Header("Vessel")]
        [SerializeField] [Range(0.0f, 1.0f)] private float vesselFillMax = 1.0f;
        [SerializeField] [Range(0.0f, 1.0f)] private float vesselFillMin = 0.0f;
        /// <summary>
        /// Seconds the vessel takes to animate upward after a substance is added; the down time
        /// applies when the level falls.
        /// </summary>
        [SerializeField] private float vesselFillUpUpdateTime = 1.0f;
        [SerializeField] private float vesselFillDownUpdateTime = 0.2f;

        [Header("Table Sounds")]
        [SerializeField] private SoundAsset vesselFillUpSound;
        [SerializeField] private SoundAsset distillationStartSound;
        [SerializeField] private SoundAsset syringeReleaseSound;
        /// <summary>
        /// Played only when the burner turns on during an animated refresh.
        /// </summary>
        [SerializeField] private SoundAsset burnerFrobAvailableSound;

        /// <summary>
        /// Only one of these plays per progress event: major takes priority over moderate, and
        /// moderate over minor.
        /// </summary>
        [Header("Objective Sounds")]
        [SerializeField] private SoundAsset minorObjectiveSound;
        [SerializeField] private SoundAsset moderateObjectiveSound;
        [SerializeField] private SoundAsset majorObjectiveSound;

        public bool ChangeBurnerEmissive => changeBurnerEmissive;
        public float DistillationDuration => distillationDuration;
        public float VesselFillMax => vesselFillMax;
        public float VesselFillMin => vesselFillMin;
        public float VesselFillUpUpdateTime => vesselFillUpUpdateTime;
        public float VesselFillDownUpdateTime => vesselFillDownUpdateTime;
        public float DistillationDisposalDelay => distillationDisposalDelay;
        
        public SoundAsset VesselFillUpSound => vesselFillUpSound;
        public SoundAsset DistillationStartSound => distillationStartSound;
        public SoundAsset SyringeReleaseSound => syringeReleaseSound;
        public SoundAsset BurnerAvailableSound => burnerFrobAvailableSound;
        public SoundAsset MinorObjectiveSound => minorObjectiveSound;
        public SoundAsset ModerateObjectiveSound => moderateObjectiveSound;
        public SoundAsset MajorObjectiveSound => majorObjectiveSound;
    }
}
