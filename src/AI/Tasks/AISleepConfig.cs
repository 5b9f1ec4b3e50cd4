/*
 * Asset holding sleep-task tuning: falling asleep, what may wake the entity and at what alert
 * level, the wake delay range and wake action, and the animations played while sleeping and
 * waking. Properties expose the stored values unchanged, so picking a delay between WakeUpDelayMin
 * and WakeUpDelayMax is left to callers. In the editor, OnValidate passes validation on to every
 * configured animation entry.
 */
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.Serialization;
namespace Elnevel.AI.Tasks {
    [CreateAssetMenu(fileName = "AISleep", menuName = "Entity/AI/Tasks/Sleep")]
    public class AISleepConfig : AITaskConfig {
        /// <summary>
        /// FallToGround is the only alternative; wakeUpAction uses Default unless the asset sets
        /// it.
        /// </summary>
        public enum AIWakeUpAction {
            Default,
            FallToGround
        }

        [SerializeField] private float fallAsleepTime = 1.0f;
        [SerializeField] private bool  returnToSleepOnIdle;
        /// <summary>
        /// Both animation arrays start empty rather than null, which OnValidate depends on because
        /// it reads Length with no null check.
        /// </summary>
        [SerializeField] private AIAnimationPlayProperty[] sleepAnimations = new AIAnimationPlayProperty[0];
        [SerializeField] private bool          recalculateRendererBounds;
        
        [Header("Wake")]
        [SerializeField] private bool          onlyManualWake;
        [SerializeField] private AIAlertLevel  wakeLevel = AIAlertLevel.Moderate;
        [SerializeField] private float         wakeUpTime = 1.0f;
        [SerializeField] private float         maxHearDistance = -1;
        [SerializeField] private AIWakeUpAction wakeUpAction = AIWakeUpAction.Default;
        [SerializeField] private bool delayDeathDuringWakeUpAction;
        [SerializeField] private float         wakeUpDelayMin;
        [SerializeField] private float         wakeUpDelayMax;
        [SerializeField] private AIAnimationPlayProperty[] wakeAnimations = new AIAnimationPlayProperty[0];
        
        [SerializeField] private float      baseOffset;
        [SerializeField, EnumMask] private AISensoryTypeFlags allowedSenseTypes;
        
        public bool ReturnToSleepOnIdle => returnToSleepOnIdle;
        public bool RecalculateRendererBounds => recalculateRendererBounds;
        public bool DelayDeathDuringWakeUpAction => delayDeathDuringWakeUpAction;
        public float MaxHearDistance => maxHearDistance;
        public bool OnlyManualWake => onlyManualWake;
        public AISensoryTypeFlags AllowedSenseTypes => allowedSenseTypes;
        public AIAlertLevel WakeLevel => wakeLevel;
        public AIWakeUpAction WakeUpAction => wakeUpAction;
        public float WakeUpDelayMin => wakeUpDelayMin;
        public float WakeUpDelayMax => wakeUpDelayMax;
        public float WakeUpTime => wakeUpTime;
        public float FallAsleepTime => fallAsleepTime;
        public float BaseOffset => baseOffset;
        public AIAnimationPlayProperty[] WakeAnimations => wakeAnimations;
        public AIAnimationPlayProperty[] SleepAnimations => sleepAnimations;

        /// <summary>
        /// Unity calls this in the editor when the asset loads or a field changes. Elements are
        /// reached by index, so any change an element's OnValidate makes stays in the array even if
        /// the element type is a value type.
        /// </summary>
        private void OnValidate() {
            for (int i = 0; i < wakeAnimations.Length; i++) {
                wakeAnimations[i].OnValidate();
            }
            for (int i = 0; i < sleepAnimations.Length; i++) {
                sleepAnimations[i].OnValidate();
            }
        }
    }
}
