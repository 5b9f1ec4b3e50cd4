/*
 * Runs a research table entity whose substance receptacles and item receptacle report their
 * contents to it. TryDistillSerum starts a timed distillation, asking the research manager for a
 * serum, but only when every substance receptacle is filled and a valid researchable item is in
 * place. While distilling, OnUpdate counts down two timers: it starts disposing the input item
 * after the disposal delay and ends the run when the duration elapses. A shader-driven vessel
 * level follows how many receptacles are filled and drains during distillation, and the burner
 * light and emission show when the table is ready. Only an in-progress distillation is saved, and
 * on load it is ended at once.
 */
using System.Collections.Generic;
using FullSerializer;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.World.Lighting;
using Elnevel.Sound;
using Elnevel.Players;
using Elnevel.Saving;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Elnevel.Research
{
    public class ResearchTable : EntityBehaviour, ISaveComponent
    {
        [Header("Components")]
        [SerializeField] private ResearchItemReceptacle itemReceptacle;
        [SerializeField] private ResearchLens researchLens;
        [SerializeField] private ResearchSubstanceReceptacle[] substanceReceptacles;

        [Header("Burner")]
        [SerializeField] private FrobEntity burnerFrob;
        private LightSource burnerFrobLightSource;
        private SoundSource burnerFrobSoundSource;

        [Header("Vessel")]
        [SerializeField] private Renderer vesselLiquidRenderer;

        [Header("Sound")]
        [SerializeField] private SoundSource objectivesSoundSource;
        [SerializeField] private SoundSource vesselSoundSource;
        
        [Header("Events")]
        [SerializeField] private UnityEvent OnDistillationStart;
        [SerializeField] private UnityEvent OnDistillationEnd;

        /// <summary>
        /// Records why a TryDistillSerum attempt did or did not start; every non-success outcome
        /// only triggers a vocal cue.
        /// </summary>
        private enum DistillationOutcome
        {
            Success,
            FailureNoSubstances,
            FailureInvalidResearchableItem,
            FailureTableIsNotReady
        }
        
        private ResearchManager ResearchManager => GameManager.ResearchManager;
        private ResearchTableConfig TableConfig => base.config as ResearchTableConfig;

        private List<InventoryItemConfig> inputSubstances;
        private GameObject instigator;
        private bool isUsable = true;
        private bool isDistilling;

        private InventoryItemConfig outputSerum;
        private float distillationTimer;
        private float disposalTimer;
        
        private static readonly int fillAmountPropId = Shader.PropertyToID("_FillAmount");
        private MaterialPropertyBlock vesselLiquidPropBlock;
        /// <summary>
        /// Starting at -1 means the first SetFillTarget call always sees a change, so the initial
        /// instant refresh writes the shader value.
        /// </summary>
        private float vesselLiquidTarget = -1.0f;
        private float vesselLiquidCurrent = -1.0f;
        private float vesselLiquidTimer;
        private bool isChangingVesselFill;
        
        private static PropertyName entityTypeId = "entity_research_table";
        private const string loadID = "researchtable";
        public string LoadID => loadID;
        
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        /// <summary>
        /// Only a table in the middle of a distillation has state to save.
        /// </summary>
        public bool ShouldSave => isDistilling;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
        
        public struct StateData 
        {
            public bool isDistilling;
            public SaveObjectId instigatorId;
        }

        public object SaveData()
        {
            StateData state = new StateData();
            state.isDistilling = isDistilling;
            
            // If the instigator is gone or has no save id, instigatorId keeps its default value.
            if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out SaveObjectId instigatorId))
            {
                state.instigatorId = instigatorId;
            }
            
            return state;
        }

        public void LoadData(object dataIn)
        {
            StateData state = (StateData)dataIn;
            if (SaveLoadManager.TryFindGameObject(state.instigatorId, out GameObject instigatorIn))
            {
                instigator = instigatorIn;
            }
            
            isDistilling = state.isDistilling;
            // A saved distillation is not resumed: it is ended instantly, which resets the
            // receptacles and snaps the vessel level without events or sounds.
            if (isDistilling)
            {
                EndDistillation(instigator, true);
            }
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            inputSubstances = new List<InventoryItemConfig>();
            vesselLiquidPropBlock = new MaterialPropertyBlock();
            
            if (researchLens)
            {
                researchLens.SetOwner(this);
                if (itemReceptacle)
                {
                    researchLens.SetTarget(itemReceptacle);
                }
            }

            if (itemReceptacle)
            {
                itemReceptacle.SetOwner(this);
            }

            if (substanceReceptacles != null)
            {
                foreach (ResearchSubstanceReceptacle receptacle in substanceReceptacles)
                {
                    receptacle.SetOwner(this);
                }
            }
            
            if (burnerFrob)
            {
                burnerFrobLightSource = burnerFrob.GetComponentInChildren<LightSource>();
                if (burnerFrob.Model)
                {
                    burnerFrobSoundSource = burnerFrob.Model.SoundSource;
                }
            }
            // The instant refresh sets the burner and vessel level to match the starting
            // receptacles, with no animation or sound.
            RefreshTableComponents(true);
        }

        private void Start()
        {
            SaveLoadManager.AddSaveComponent(this, this);
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (isDistilling)
            {
                UpdateDistillation(deltaTime);
            }

            if (isChangingVesselFill)
            {
                UpdateVesselFill(deltaTime);
            }
        }

        protected override bool ShouldSleep()
        {
            // An unusable table reports it can sleep even while distilling or filling; otherwise
            // it stays awake only while one of those updates is running.
            if (!isUsable)
            {
                return true;
            }
            if (isDistilling)
            {
                return false;
            }

            if (isChangingVesselFill)
            {
                return false;
            }

            return true;
        }

        public void SetUsable(bool usable)
        {
            isUsable = usable;
            if (itemReceptacle)
            {
                itemReceptacle.SetUsable(usable);
            }
            if (researchLens)
            {
                researchLens.SetUsable(usable);
            }
            foreach (ResearchSubstanceReceptacle receptacle in substanceReceptacles)
            {
                receptacle.SetUsable(usable);
            }
        }

        private void RefreshTableComponents(bool instant)
        {
            int filledReceptacleCount = 0;
            foreach (ResearchSubstanceReceptacle receptacle in substanceReceptacles)
            {
                if (receptacle.Substance)
                {
                    filledReceptacleCount++;
                }
            }

            // The burner lights only when every substance receptacle holds a substance and the
            // item receptacle is idle.
            bool burnerActive = filledReceptacleCount == substanceReceptacles.Length && itemReceptacle.IsIdle;
            SetBurnerActive(burnerActive, !instant);

            float vesselFillAmount = GetFillTarget(filledReceptacleCount);
            // Comparing against the current level decides between the rise time with its sound and
            // the shorter fall time; the fill-up sound is not restarted while the vessel source is
            // still playing.
            bool filledUp = vesselFillAmount > vesselLiquidCurrent;
            float fillUpdate = 0.0f;
            if (!instant)
            {
                if (filledUp)
                {
                    fillUpdate = TableConfig.VesselFillUpUpdateTime;
                    
                    if (vesselSoundSource && !vesselSoundSource.IsPlaying)
                    {
                        if (TableConfig.VesselFillUpSound)
                        {
                            vesselSoundSource.Play(TableConfig.VesselFillUpSound);
                        }
                    }
                }
                else
                {
                    fillUpdate = TableConfig.VesselFillDownUpdateTime;
                }
            }
            SetFillTarget(vesselFillAmount, fillUpdate);
        }

        private void SetBurnerActive(bool active, bool playSound)
        {
            if (TableConfig.ChangeBurnerEmissive && burnerFrob.Model)
            {
                float target = active ? 1.0f : 0.0f;
                // Emission is switched fully on or fully off, not blended.
                burnerFrob.Model.SetEmissionBrightness(target);
            }

            if (burnerFrobLightSource)
            {
                burnerFrobLightSource.SetLit(active);
            }

            // The availability sound plays only when the burner turns on during an animated
            // refresh, never on instant refreshes or when it turns off.
            if (active && playSound)
            {
                if (burnerFrobSoundSource)
                {
                    burnerFrobSoundSource.Play(TableConfig.BurnerAvailableSound);
                }
            }
        }

        public void TryDistillSerum(GameObject instigator)
        {
            var outcome = DistillationOutcome.Success;
            // Requires a usable table that is not already distilling and an idle item receptacle.
            if (isUsable && !isDistilling && itemReceptacle.IsIdle)
            {
                inputSubstances.Clear();
                for (int i = 0; i < substanceReceptacles.Length; i++)
                {
                    InventoryItemConfig substance = substanceReceptacles[i].Substance;
                    if (substance != null)
                    {
                        inputSubstances.Add(substance);
                    }
                }

                // A single empty receptacle gives FailureNoSubstances, even when the item would be
                // valid.
                if (inputSubstances.Count == substanceReceptacles.Length)
                {
                    if (itemReceptacle.TryGetResearchableItem(out InventoryItemConfig inputResearchableItem) &&
                        ResearchManager.IsValidSerumResearchableItem(inputResearchableItem))
                    {
                        DistillSerum(instigator, inputResearchableItem, inputSubstances.ToArray());
                    }
                    else
                    {
                        outcome = DistillationOutcome.FailureInvalidResearchableItem;
                    }
                }
                else
                {
                    outcome = DistillationOutcome.FailureNoSubstances;
                }
            }
            else
            {
                outcome = DistillationOutcome.FailureTableIsNotReady;
            }

            if (outcome != DistillationOutcome.Success)
            {
                // Failures give no feedback other than a thinking vocal cue, and only when the
                // instigator resolves to a player.
                if (instigator.TryFindPlayer(out PlayerEntity player))
                {
                    player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
                }
            }
        }

        private void UpdateDistillation(float deltaTime)
        {
            distillationTimer -= deltaTime;
            disposalTimer -= deltaTime;

            // Both timers start together in DistillSerum; with the config defaults of 8 and 1
            // seconds, disposal starts after 1 second and the run ends after 8.
            if (disposalTimer <= 0.0f)
            {
                itemReceptacle.StartItemDispose(instigator);
            }

            if (distillationTimer <= 0.0f)
            {
                EndDistillation(instigator, false);
            }
        }

        private void DistillSerum(GameObject instigator, InventoryItemConfig inputResearchableItem, InventoryItemConfig[] inputSubstances)
        {
            this.instigator = instigator;
            isDistilling = true;

            for (int i = 0; i < substanceReceptacles.Length; i++)
            {
                substanceReceptacles[i].Distill(instigator);
            }

            // Falls back to the manager's failed serum with a stack of one when no recipe matches
            // the item and substances.
            outputSerum = ResearchManager.FailedSerum;
            int outputStackCount = 1;
            if (ResearchManager.TryDistillSerum(inputResearchableItem, inputSubstances, out ResearchSerumConfig distilledSerum))
            {
                outputSerum = distilledSerum.SerumOutputItem;
                outputStackCount = distilledSerum.SerumStackBaseCount;
            }

            // The receptacle gets the time left after the disposal delay; with the defaults, 8 - 1
            // = 7 seconds.
            float serumSpawnDelay = TableConfig.DistillationDuration - TableConfig.DistillationDisposalDelay;
            itemReceptacle.StartDistillation(outputSerum, outputStackCount, serumSpawnDelay, TableConfig.DistillationDisposalDelay);
            
            // The vessel drains to its minimum over the whole distillation duration.
            SetFillTarget(TableConfig.VesselFillMin, TableConfig.DistillationDuration);
            
            distillationTimer = TableConfig.DistillationDuration;
            disposalTimer = TableConfig.DistillationDisposalDelay;

            if (vesselSoundSource && TableConfig.DistillationStartSound)
            {
                vesselSoundSource.Stop(true);
                vesselSoundSource.Play(TableConfig.DistillationStartSound);
            }

            // Woken so OnUpdate runs the timers; ShouldSleep returns false while distilling.
            Wake();
            OnDistillationStart.Invoke();
        }

        private void EndDistillation(GameObject instigator, bool instant)
        {
            // Receptacles are ended before RefreshTableComponents, so the burner and vessel are
            // recomputed from their state after distillation.
            for (int i = 0; i < substanceReceptacles.Length; i++)
            {
                substanceReceptacles[i].EndDistillation(instigator);
            }
            itemReceptacle.EndDistillation();

            if (vesselSoundSource)
            {
                vesselSoundSource.Stop();
            }
            
            // The instant path, used on load, skips the end event and the syringe sound.
            if (!instant)
            {
                OnDistillationEnd.Invoke();
                if (itemReceptacle.SoundSource && TableConfig.SyringeReleaseSound)
                {
                    itemReceptacle.SoundSource.Play(TableConfig.SyringeReleaseSound);
                }
            }
            
            // The refresh runs while isDistilling is still true, and unless instant it animates
            // the vessel back up from its drained level.
            RefreshTableComponents(instant);

            isDistilling = false;
            instigator = null;
        }

        private void UpdateVesselFill(float deltaTime)
        {
            vesselLiquidTimer -= deltaTime;

            float targetAmount = 0.0f;
            // Once the timer passes zero, the level snaps to the target and the animation stops.
            if (vesselLiquidTimer < 0.0f)
            {
                isChangingVesselFill = false;
                targetAmount = vesselLiquidTarget;
            }
            else
            {
                // Each step covers the fraction deltaTime / remaining time of the gap, which keeps
                // the fill linear. For example, current 0.2, target 1.0, 0.5 s left and a 0.1 s
                // step give 0.2 + 0.8 × 0.2 = 0.36.
                float liquidFillDelta = vesselLiquidTarget - vesselLiquidCurrent;
                float speed = deltaTime / vesselLiquidTimer;
                targetAmount = vesselLiquidCurrent + liquidFillDelta * speed;
            }
            
            SetFillTarget(targetAmount);
        }

        private float GetFillTarget(int substanceCount)
        {
            if (substanceCount == 0)
            {
                return TableConfig.VesselFillMin;
            }
            // The level scales linearly with the number of filled receptacles: with min 0 and max
            // 1, 2 of 3 filled gives 0.667. Zero filled returns the minimum directly, which also
            // avoids dividing by a zero receptacle count.
            return Mathf.Lerp(TableConfig.VesselFillMin, TableConfig.VesselFillMax, substanceCount / (float)(substanceReceptacles.Length));
        }

        private void SetFillTarget(float targetAmount, float duration)
        {
            // Does nothing when the target is unchanged and the level has already reached it.
            if (targetAmount != vesselLiquidTarget  || vesselLiquidCurrent != vesselLiquidTarget)
            {
                if (duration > 0.0f)
                {
                    isChangingVesselFill = true;
                    // The duration is added to the remaining timer, so a new change started while
                    // one is running extends it; after a finished change the timer is slightly
                    // negative.
                    vesselLiquidTimer += duration;
                    vesselLiquidTarget = targetAmount;
                    Wake();
                }
                else
                {
                    // A zero duration writes the level immediately.
                    SetFillTarget(targetAmount);
                    vesselLiquidTarget = targetAmount;
                }
            }
        }

        private void SetFillTarget(float targetAmount)
        {
            // Reading the existing block first keeps other per-renderer overrides, and a property
            // block changes only this renderer, not the shared material.
            vesselLiquidRenderer.GetPropertyBlock(vesselLiquidPropBlock);
            vesselLiquidPropBlock.SetFloat(fillAmountPropId, targetAmount);
            vesselLiquidRenderer.SetPropertyBlock(vesselLiquidPropBlock);
            vesselLiquidCurrent = targetAmount;
        }

        /// <summary>
        /// Animated refresh for changes during play; OnTableLoad does the same instantly.
        /// </summary>
        public void OnTableChanged()
        {
            RefreshTableComponents(false);
        }

        public void OnTableLoad()
        {
            RefreshTableComponents(true);
        }

        public void OnProgressEvent(ResearchProgressEvent progressEvent)
        {
            SoundAsset objectSound = null;
            // Only one sound plays per event, chosen by priority: completed entry first, then
            // discovered substance, then discovered identifier.
            if (progressEvent.HasProgressFlags(ResearchProgressFlags.CompletedEntry))
            {
                objectSound = TableConfig.MajorObjectiveSound;
            }
            else if (progressEvent.HasProgressFlags(ResearchProgressFlags.DiscoveredSubstance))
            {
                objectSound = TableConfig.ModerateObjectiveSound;
            }
            else if (progressEvent.HasProgressFlags(ResearchProgressFlags.DiscoveredResearchIdentifier))
            {
                objectSound = TableConfig.MinorObjectiveSound;
            }

            if (objectSound != null && objectivesSoundSource)
            {
                // A playing objective sound is cut off so the newest one is heard.
                if (objectivesSoundSource.IsPlaying)
                {
                    objectivesSoundSource.Stop();
                }
                objectivesSoundSource.Play(objectSound);
            }
        }
    }
}
