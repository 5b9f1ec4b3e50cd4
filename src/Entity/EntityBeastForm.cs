/*
 * Drives an entity's beast form as a timed state machine through the None, Enter, Active,
 * ExitWarning and Exit stages. PlayTransition starts a transition and waits out its delay.
 * OnEnterTransition then begins it, OnUpdate counts down its duration, and OnExitTransition either
 * settles the Active stage or chains into the next transition. Entering swaps in the mode's
 * weapon, sound overrides and stage modifiers, and the end of the exit puts back the earlier
 * weapon and clears the overrides. formTimer decides when Active hands over to the warning and the
 * exit. Kills feed a clamped Frenzy counter that triggers taunts, Active plays random ambient
 * barks, and stage and timers are saved and rebuilt through ISaveComponent.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.Saving;
using Elnevel.AI;

namespace Elnevel.Entity
{
    public class EntityBeastForm : EntityComponent, ISaveComponent
    {
        /// <summary>
        /// Supplies the three transitions and the mode list; the transition fields are compared by
        /// reference in OnEnterTransition and OnExitTransition to tell which stage is starting or
        /// ending.
        /// </summary>
        [SerializeField]
        private EntityBeastFormConfig config; // Beast form configuration. [Shared]

        private static PropertyName componentId = "component_beastform";
        /// <summary>
        /// Name of the entity property registered in AddProperties; setting it starts or extends a
        /// form, and reading it yields 1 or 0.
        /// </summary>
        private static PropertyName beastFormPropertyId = "beastForm";

        private static SaveVersion saveVersion = new(0, 0, 0);
        private const string loadId = "beastform";

        /// <summary>
        /// Seconds of form time that must still remain for an ambient bark to play; see the Active
        /// branch of OnUpdate.
        /// </summary>
        private const float soundBarkEndFormBuffer = 5f; // How long before the exit transition is told to wrap up ambient barks.

        /// <summary>
        /// Snapshot written by SaveData and read back by LoadData; stage holds the
        /// EntityBeastFormStageFlags value as an int, and modeId is matched against the config's
        /// modes on load.
        /// </summary>
        protected struct StateData
        {
            public float delayTimer; // Remaining time before the current transition starts.
            public float transitionTimer; // Remaining time the current transition lasts.
            public float formTimer; // Remaining time in the form sequence.
            public int stage; // Current beast form stage.
            public int frenzyAmount; // The entity's amount of accumulated Frenzy.
            public float tauntTimer; // Cooldown remaining before another taunt sound can play.

            public string modeId; // The beast form mode category.
            /// <summary>
            /// Whether the form weapon was equipped when saved; LoadData only uses it when the mode
            /// allows equipment, and otherwise draws the weapon anyway.
            /// </summary>
            public bool weaponIsEquipped;
        }

        /// <summary>
        /// Distinct ModeId values from the config, filled in OnEntityInitialize and read by
        /// HasBeastFormModeId.
        /// </summary>
        private HashSet<string> beastModes; // List of the Entity's beast mode categories.

        /// <summary>
        /// While positive, OnUpdate counts only this down and no transition or form timer advances;
        /// reaching zero runs OnEnterTransition for currentTransition.
        /// </summary>
        private float delayTimer; // Duration until the new BeastForm transition state.

        /// <summary>
        /// Set from the duration passed to SetBeastModeForm; a value of -1 or less is never counted
        /// down, because the Active branch of OnUpdate only decrements it while it is positive.
        /// </summary>
        private float formTimer; // BeastForm timer. When this timer reaches 0 the Enitity exists BeastForm.
        private float transitionTimer; // BeastForm entry/exit transition timer.

        /// <summary>
        /// Counted down only in the Active stage; PlayAmbientBark adds BarkTime to it, so any
        /// overshoot from the frame that ran out carries into the next interval.
        /// </summary>
        private float ambientBarkTimer; // Timer until another ambient bark is played.
        private float tauntCooldownTimer; // Cooldown timer until another taunt sound can be played.

        /// <summary>
        /// Clamped to 0..FrenzyAmountMax by SetFrenzyAmount, and reset to zero after each taunt, in
        /// CancelBeastForm and when the exit transition ends.
        /// </summary>
        private int frenzyAmount; // Accumulated frenzy from kills during the form sequence. Determines when a taunt is created.

        /// <summary>
        /// A pending delay counts as being in the form, so a queued enter from None already reports
        /// true and makes SetBeastModeForm treat later calls as extensions.
        /// </summary>
        public bool InBeastForm => (currentStage != EntityBeastFormStageFlags.None) || delayTimer > 0;

        /// <summary>
        /// Enter and Exit are the stages in which SetBeastModeForm refuses to extend the form;
        /// ExitWarning is not counted here.
        /// </summary>
        public bool InTransition => (currentStage == EntityBeastFormStageFlags.Enter) || (currentStage == EntityBeastFormStageFlags.Exit);

        /// <summary>
        /// Holds one stage value at a time; combined flag sets are only built locally in LoadData
        /// for ApplyStage.
        /// </summary>
        private EntityBeastFormStageFlags currentStage; // Which stage of the form transition that the Entity is in. [Transition]
        /// <summary>
        /// The transition whose delay or duration OnUpdate is counting; compared by reference
        /// against the config's three transitions.
        /// </summary>
        protected EntityBeastFormTransition currentTransition; // Which transition is being applied.

        /// <summary>
        /// Still read after the form ends, for example by SetBeastForm(true), which replays the
        /// enter transition with whichever mode was used last.
        /// </summary>
        private EntityBeastFormMode formMode; // The beast form mode being used for the current form.

        /// <summary>
        /// Set by SetBeastModeForm and passed along with the enter and exit cues and the taunt
        /// sound.
        /// </summary>
        private GameObject lastInstigator; // The instigator for the transition sound cue played.
        /// <summary>
        /// Shared scratch parameters, reset to SoundParams.Default before each taunt and each bark.
        /// </summary>
        private SoundParams soundParams;

        /// <summary>
        /// Whatever weapon was current when the form weapon was equipped; re-equipped when the exit
        /// transition ends, unless the entity is underwater.
        /// </summary>
        private WeaponEntity lastWeapon; // The previously holstered weapon before the form.
        /// <summary>
        /// Only recorded when the current weapon differs from the form weapon; a Holstered value
        /// hides the restored weapon again.
        /// </summary>
        private WeaponDrawStates lastDrawState; // The previously holstered weapon's draw state.
        /// <summary>
        /// Set by ApplyBeastModeForm; SaveData reads its IsEquipped state.
        /// </summary>
        private WeaponEntity beastFormWeapon; // Weapon derived from the Entity's beast form.

        /// <summary>
        /// Reusable list of the barks that are eligible in one PlayAmbientBark call, emptied after
        /// a bark is picked.
        /// </summary>
        private List<EntityBeastFormMode.SoundAmbientBark> soundBarkList;
        /// <summary>
        /// Maps each bark that has a cooldown to the GameManager.CurrentTime at which it last
        /// played.
        /// </summary>
        private Dictionary<EntityBeastFormMode.SoundAmbientBark, float> soundBarkCooldownDict;

        /// <summary>
        /// Built in OnEntityInitialize and passed to AIManager.FindAIGroupByTarget when NotifyAI
        /// looks for witnesses.
        /// </summary>
        private AIFilter aiBetrayalFilter;
        /// <summary>
        /// Reused buffer of the AI found by NotifyAI, cleared before each search.
        /// </summary>
        private List<AIEntity> aiBetrayalListeners;

        /// <summary>
        /// Outside the form both of these rules return true; inside it they defer to the current
        /// mode.
        /// </summary>
        public bool AllowEquipment => !InBeastForm || formMode.AllowEquipment; // Does the Entity allow equipping items?

        public bool AllowCorpseCarry => !InBeastForm || formMode.AllowCorpseCarry; // Does the Entity allow carrying corpses?

        public string LoadID => loadId;

        /// <summary>
        /// Same condition as InBeastForm, so a component that only has a queued enter is saved too.
        /// </summary>
        public bool ShouldSave => (currentStage != EntityBeastFormStageFlags.None) || (delayTimer > 0f);

        public SaveVersion SaveVersion => saveVersion;

        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        /// <summary>
        /// Copies the live fields into a StateData; with no mode the id is empty, and with no form
        /// weapon weaponIsEquipped is false.
        /// </summary>
        public virtual object SaveData()
        {
            return new StateData() { delayTimer = delayTimer, transitionTimer = transitionTimer, formTimer = formTimer, tauntTimer = tauntCooldownTimer, stage = (int)currentStage, frenzyAmount = frenzyAmount, modeId = formMode ? formMode.ModeId : string.Empty, weaponIsEquipped = beastFormWeapon ? beastFormWeapon.IsEquipped : false };
        }

        /// <summary>
        /// Rebuilds a saved form. Stage and delay are restored first; the rest is restored only
        /// when the stage is not Exit and the saved modeId still names a configured mode, and
        /// otherwise the stage falls back to None.
        /// </summary>
        public virtual void LoadData(object dataIn)
        {
            // Direct cast, so dataIn must be the boxed StateData produced by SaveData.
            var state = (StateData)dataIn;

            delayTimer = state.delayTimer;
            currentStage = (EntityBeastFormStageFlags)state.stage;

            if ((currentStage != EntityBeastFormStageFlags.Exit) && (config.TryGetMode(state.modeId, out EntityBeastFormMode mode)))
            {
                // Picks the transition that matches the restored stage; for None and Active this
                // only yields a transition while a delay is still pending, meaning a queued enter
                // or exit.
                TryGetTransition(currentStage, out currentTransition);

                transitionTimer = state.transitionTimer;
                formTimer = state.formTimer;
                tauntCooldownTimer = state.tauntTimer;
                frenzyAmount = state.frenzyAmount;

                formMode = mode;

                // When the mode forbids equipment, the saved flag is ignored and the form weapon
                // is drawn.
                bool hasWeaponEquipped = formMode.AllowEquipment ? state.weaponIsEquipped : true;

                // Adds the stages that must already have passed, so ApplyStage reapplies their
                // modifiers too. For example, a saved ExitWarning becomes Enter, Active and
                // ExitWarning together, a saved Enter stays Enter alone, and None stays None.
                EntityBeastFormStageFlags stageFlags = currentStage switch
                {
                    EntityBeastFormStageFlags.Active => EntityBeastFormStageFlags.Enter,
                    EntityBeastFormStageFlags.ExitWarning => EntityBeastFormStageFlags.Enter | EntityBeastFormStageFlags.Active,
                    _ => EntityBeastFormStageFlags.None
                };

                // With a None stage nothing is applied here; if a delay was saved, OnUpdate later
                // runs the queued enter transition.
                if (currentStage != EntityBeastFormStageFlags.None)
                {
                    stageFlags |= currentStage;

                    // The weapon is equipped instantly and modifiers are skipped here, because
                    // ApplyStage applies them for the whole flag set built above.
                    ApplyBeastModeForm(mode, true, hasWeaponEquipped, false);
                    ApplyStage(stageFlags);
                }

                if (currentStage == EntityBeastFormStageFlags.Exit)
                {
                    CancelBeastForm(mode);
                }

                // Wakes the component so that OnUpdate counts down the restored timers.
                Wake();
            }
            else
            {
                // A saved Exit stage, or a mode id that no longer matches a configured mode, lands
                // here, and no mode, weapon or modifier is restored.
                currentStage = EntityBeastFormStageFlags.None;
            }
        }

        /// <summary>
        /// Called by SetBeastModeForm before formMode is replaced and before any transition starts;
        /// its only step is alerting AI witnesses through NotifyAI.
        /// </summary>
        private void OnPreEnableBeastForm(EntityBeastFormMode mode)
        {
            NotifyAI(mode);
        }

        protected override void OnPreDestroy()
        {
            // Unregisters the game object from SaveLoadManager when the entity is destroyed.
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        /// <summary>
        /// Kills count only while InBeastForm; the mode decides how much Frenzy the killed entity
        /// is worth, and a zero amount skips the taunt check entirely.
        /// </summary>
        public void OnEntityKilled(EntityBehaviour entity)
        {
            if (InBeastForm)
            {
                // This local shadows the frenzyAmount field; the field only changes through
                // AddFrenzyAmount.
                int frenzyAmount = formMode.GetFrenzyAmount(entity, EntityBeastFormFrenzyFlags.KillEntity);

                if (frenzyAmount != 0)
                {
                    AddFrenzyAmount(frenzyAmount);
                }
            }
        }

        public override PropertyName GetComponentId() => componentId;

        /// <summary>
        /// After a load, refreshes the player's carry viewmodel and weapon skins if a form was
        /// restored; it acts on GameManager.Player rather than on this entity.
        /// </summary>
        public override void OnLoadComplete()
        {
            if (InBeastForm)
            {
                PlayerEntity playerEntity = GameManager.Player;

                if (playerEntity)
                {
                    if (playerEntity.Interact)
                    {
                        playerEntity.Interact.UpdateCarryViewmodel();
                    }

                    if (playerEntity.Equipment)
                    {
                        playerEntity.Equipment.UpdateWeaponSkins();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the collections used later, collects the distinct mode ids, sets up the AI
        /// witness filter and registers with the save system.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            soundBarkList = new List<EntityBeastFormMode.SoundAmbientBark>();
            soundBarkCooldownDict = new Dictionary<EntityBeastFormMode.SoundAmbientBark, float>();

            soundParams = SoundParams.Default;

            beastModes = new HashSet<string>();

            if (config && (config.ModeCount > 0))
            {
                for (int i = 0; i < config.ModeCount; i++)
                {
                    var mode = config.GetMode(i);
                    var modeId = mode.ModeId;

                    // A ModeId shared by several modes is stored once.
                    if (!beastModes.Contains(modeId))
                    {
                        beastModes.Add(modeId);
                    }
                }
            }

            // Starting from default leaves every other filter field at zero; NotifyAI only
            // considers AI at Moderate detection or above, sorted with the Enemy flag.
            aiBetrayalFilter = default;
            aiBetrayalFilter.levelMin = AIDetectLevel.Moderate;
            aiBetrayalFilter.sortFlags = AIFilterFlags.Enemy;

            aiBetrayalListeners = new List<AIEntity>(5);

            // Registers this component so that SaveData, LoadData and ShouldSave are used for the
            // entity.
            SaveLoadManager.AddSaveComponent(entityBehaviour, this);
        }

        protected override void AddProperties()
        {
            // Setting the property calls SetBeastModeForm with floatValue as the duration and
            // stringValue as the mode id; reading it returns 1 or 0.
            AddProperty(new EntityProperty(beastFormPropertyId, SetBeastFormPropertyValue, GetBeastFormPropertyResult));
        }

        /// <summary>
        /// Timers are handled in priority order: a pending delay first, then a running transition,
        /// then the form timer of the Active or ExitWarning stage. Only one of these advances per
        /// frame, while the taunt cooldown always does.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (tauntCooldownTimer > 0f)
            {
                tauntCooldownTimer -= deltaTime;
            }

            if (delayTimer > 0f)
            {
                delayTimer -= deltaTime;

                if (delayTimer <= 0f)
                {
                    // Delay over: the transition actually starts and sets its own duration.
                    OnEnterTransition(currentTransition);
                }
            }
            else if (transitionTimer > 0f)
            {
                transitionTimer -= deltaTime;

                if (transitionTimer <= 0f)
                {
                    // Transition finished: OnExitTransition either settles Active or chains into
                    // the next transition.
                    OnExitTransition(currentTransition);
                }
            }
            else if (currentStage == EntityBeastFormStageFlags.Active)
            {
                if (ambientBarkTimer > 0f)
                {
                    ambientBarkTimer -= deltaTime;

                    if (ambientBarkTimer <= 0f)
                    {
                        // Barks stop once less than soundBarkEndFormBuffer seconds of form remain;
                        // the bark timer is then left at or below zero, so no later bark plays in
                        // this form.
                        if (formTimer >= soundBarkEndFormBuffer)
                        {
                            PlayAmbientBark();
                        }
                    }
                }

                if (formTimer > 0f)
                {
                    formTimer -= deltaTime;

                    // While time remains, the warning starts once formTimer falls within the
                    // warning's duration. For example, a 3 second warning starts when about 3
                    // seconds of form are left; a warning with zero duration is skipped.
                    if (formTimer > 0f)
                    {
                        float transitionDuration = config.FormExitWarningTransition.Duration;

                        if ((transitionDuration > 0f) && (formTimer <= transitionDuration))
                        {
                            PlayTransition(config.FormExitWarningTransition, true); // Play warning transition on Active state.
                        }
                    }
                    else
                    {
                        // Form time is used up, so the exit transition starts with its configured
                        // delay; this path runs when no warning took the stage out of Active
                        // first.
                        PlayTransition(config.FormExitTransition, false);
                    }
                }
            }
            else if (currentStage == EntityBeastFormStageFlags.ExitWarning)
            {
                // Only reached when the ExitWarning stage has no delay or transition time left.
                if (formTimer > 0f)
                {
                    formTimer -= deltaTime; // Allow the exit warning to also count towards the Beast Form timer.
                }
            }
        }

        /// <summary>
        /// Stays awake while a delay, a taunt cooldown or any part of the form is running.
        /// transitionTimer and formTimer are not checked directly, because they only count down
        /// while the stage is not None, which InBeastForm already covers.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if ((delayTimer > 0f) || (tauntCooldownTimer > 0f))
            {
                return false;
            }

            if (InBeastForm)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enables through the enter transition using whichever mode formMode still holds, or
        /// disables through the exit transition; both use the configured delay, and asking for the
        /// current state does nothing.
        /// </summary>
        public void SetBeastForm(bool enabled)
        {
            if (enabled)
            {
                if (currentStage == EntityBeastFormStageFlags.None)
                {
                    PlayTransition(config.FormEnterTransition, false);
                }
            }
            else if (currentStage != EntityBeastFormStageFlags.None)
            {
                PlayTransition(config.FormExitTransition, false);
            }                
        }

        public bool HasBeastFormModeId(string modeId)
        {
            // beastModes is only created in OnEntityInitialize, so initialization is triggered
            // before the lookup.
            TryInitialize();

            return beastModes.Contains(modeId);
        }

        /// <summary>
        /// Returns the mode only while InBeastForm, which includes a pending enter delay.
        /// </summary>
        public bool TryGetBeastFormMode(out EntityBeastFormMode mode)
        {
            bool returnResult = false;

            if (InBeastForm)
            {
                mode = formMode;
                returnResult = mode != null;
            }
            else
            {
                mode = null;
            }

            return returnResult;
        }

        /// <summary>
        /// Succeeds only inside the form, for a mode with a weapon type, once ApplyBeastModeForm
        /// has created the weapon.
        /// </summary>
        public bool TryGetBeastFormWeapon(out WeaponEntity weapon)
        {
            if (InBeastForm && formMode.WeaponType && (beastFormWeapon != null))
            {
                weapon = beastFormWeapon;
                return true;
            }

            weapon = null;
            return false;
        }

        /// <summary>
        /// Returns the current mode's camera water config while in the form, if the mode has one.
        /// </summary>
        public bool TryGetBeastFormWater(out WaterConfig water)
        {
            water = null;

            if (InBeastForm && formMode.Camera.Water)
            {
                water = formMode.Camera.Water;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts a form of the given mode or extends the current one. Unknown ids are ignored. A
        /// start stores the mode and instigator, alerts AI and plays the enter transition,
        /// optionally without its delay.
        /// </summary>
        public void SetBeastModeForm(string modeId, float duration, bool skipDelay, GameObject instigator)
        {
            if (InBeastForm)
            {
                // While already in the form, only a positive duration for the same mode extends
                // it, and never during Enter or Exit. It takes back an exit warning or a queued
                // exit, so the form is Active again. All other calls are ignored.
                if (duration > 0f)
                {
                    if (modeId == formMode.ModeId)
                    {
                        if (!InTransition)
                        {
                            // For example, 4 seconds left plus a duration of 10 leaves 14 seconds
                            // of form.
                            formTimer += duration;

                            if (currentStage != EntityBeastFormStageFlags.None)
                            {
                                currentStage = EntityBeastFormStageFlags.Active;
                                // Clearing both timers drops a running warning transition or a
                                // queued exit, so OnUpdate goes straight back to counting
                                // formTimer.
                                delayTimer = transitionTimer = 0f;
                            }
                        }
                    }
                }

                return;
            }

            if (config.TryGetMode(modeId, out EntityBeastFormMode mode))
            {
                formTimer = duration;

                // A positive duration gives a timed form. A value of -1 or less gives a form whose
                // timer OnUpdate never counts down, so it lasts until it is cancelled or disabled.
                // Values between -1 and 0 start nothing.
                if ((formTimer > 0f) || (formTimer <= -1f))
                {
                    OnPreEnableBeastForm(mode); // Allow other components to react before a transition can start.

                    formMode = mode;
                    lastInstigator = instigator;

                    PlayTransition(config.FormEnterTransition, skipDelay);
                }
                else if (InBeastForm)
                {
                    // Cancel
                    CancelBeastForm(formMode);
                }
            }
        }

        /// <summary>
        /// Maps a stage to the transition in progress for it; None and Active only map to the enter
        /// or exit transition while a delay is pending, since no transition runs in those stages
        /// otherwise.
        /// </summary>
        private bool TryGetTransition(EntityBeastFormStageFlags flags, out EntityBeastFormTransition transition)
        {
            transition = flags switch
            {
                EntityBeastFormStageFlags.None => (delayTimer > 0f) ? config.FormEnterTransition : null,
                EntityBeastFormStageFlags.Enter => config.FormEnterTransition,
                EntityBeastFormStageFlags.Active => (delayTimer > 0f) ? config.FormExitTransition : null,
                EntityBeastFormStageFlags.ExitWarning => config.FormExitWarningTransition,
                EntityBeastFormStageFlags.Exit => config.FormExitTransition,
                _ => null
            };

            return transition != null;
        }

        private void PlayTransition(EntityBeastFormTransition transition, bool skipDelay)
        {
            currentTransition = transition;
            // skipDelay is used when one transition chains into the next, such as warning into
            // exit, so that no gap opens between them.
            delayTimer = skipDelay ? 0f : transition.Delay;

            if (delayTimer > 0f)
            {
                // OnUpdate counts a positive delay down and then calls OnEnterTransition.
                Wake();
            }
            else
            {
                OnEnterTransition(transition);
            }
        }

        /// <summary>
        /// Starts a transition once its delay is over: sets its duration, moves the stage, applies
        /// or removes the form, and plays the vocal cue and the transition's own sound. The warning
        /// only changes the stage and has no vocal cue.
        /// </summary>
        protected virtual void OnEnterTransition(EntityBeastFormTransition transition)
        {
            transitionTimer = transition.Duration;

            EntitySoundCue soundCue = EntitySoundCue.None;

            // Entering BeastForm.
            if (transition == config.FormEnterTransition)
            {
                // Beast Form entering
                currentStage = EntityBeastFormStageFlags.Enter;
                soundCue = EntitySoundCues.Vocal_Beastform_Enter;

                // Not instant: draws the weapon and applies modifiers for the Enter stage, since
                // currentStage was just set.
                ApplyBeastModeForm(formMode, false, true, true);
            }
            // Entering ExitWarning. 
            else if (transition == config.FormExitWarningTransition)
            {
                currentStage = EntityBeastFormStageFlags.ExitWarning;
            }
            // Exits BeastForm.
            else if (transition == config.FormExitTransition)
            {
                // Beast Form exiting
                currentStage = EntityBeastFormStageFlags.Exit;
                soundCue = EntitySoundCues.Vocal_Beastform_Exit;

                // Modifiers and the form weapon are removed as soon as the exit starts; the
                // earlier weapon only returns when the exit finishes.
                CancelBeastForm(formMode);
            }

            // Play transition sound cue.
            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
            {
                if (transition == config.FormExitTransition)
                {
                    // Stopping Ambient ends the idle loop that was started on that channel.
                    sound.StopChannel(EntitySoundChannels.Ambient);
                }

                // The warning leaves soundCue at None, so only its SoundAsset can play.
                if (soundCue.HasCueId)
                {
                    sound.PlaySoundCue(soundCue, transition.SoundChannel, lastInstigator);
                }

                if (transition.SoundAsset)
                {
                    sound.PlaySound(transition.SoundAsset, transition.SoundChannel, lastInstigator);
                }
            }
            
            // Only a positive duration needs OnUpdate to keep counting.
            if (transitionTimer > 0f)
            {
                Wake();
            }
        }

        // Handle transition completed logic.
        private void OnExitTransition(EntityBeastFormTransition transition)
        {
            // Enter finished: the idle loop starts on Ambient, the stage becomes Active, and
            // modifiers whose stage flags include Active are applied.
            if (transition == config.FormEnterTransition)
            {
                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
                {
                    if (sound.HasSoundCue(EntitySoundCues.Vocal_Beastform_Idle_Loop))
                    {
                        sound.PlaySoundCue(EntitySoundCues.Vocal_Beastform_Idle_Loop, EntitySoundChannels.Ambient);
                    }
                }

                currentStage = EntityBeastFormStageFlags.Active;

                ApplyModeModifiers(formMode, currentStage);

                // If the entity is already underwater, the fog is reset to the mode's water
                // settings straight away.
                if (formMode.Camera.Water && entityBehaviour.TryGetComponent(EntityComponentFlags.Mobility, out PlayerMobility mobility) && mobility.IsUnderwater)
                {
                    mobility.ResetUnderwaterFog(formMode.Camera.Water);
                }
            }
            else if (transition == config.FormExitWarningTransition)
            {
                // Warning finished: its sound channel is stopped and the exit starts with no
                // delay.
                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
                {
                    sound.StopChannel(transition.SoundChannel);
                }

                PlayTransition(config.FormExitTransition, true);
            }
            else if (transition == config.FormExitTransition)
            {
                // Exit finished: the form state is cleared, then the earlier weapon, underwater
                // state, carry, journal and sound overrides are dealt with in turn.
                currentStage = EntityBeastFormStageFlags.None;
                frenzyAmount = 0;
                tauntCooldownTimer = 0f;

                // Checked before equipping, because the earlier weapon is only restored on land;
                // underwater, the underwater weapon reset below takes over.
                bool isUnderwater = entityBehaviour.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility) && mobility.IsUnderwater;

                // When the form ends, attempt to draw back the weapon previously held before.
                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Equipment, out PlayerEquipment equipment))
                {
                    // Unequip beast form weapon.
                    if (formMode.WeaponType && equipment.TryGetWeapon(formMode.WeaponType, out WeaponEntity weaponOut))
                    {
                        equipment.UnequipWeapon(weaponOut);
                    }

                    if (lastWeapon && !isUnderwater)
                    {
                        equipment.EquipWeapon(lastWeapon);
                        // The saved draw state is set before DrawWeapon, and a Holstered state
                        // hides the weapon again afterwards.
                        equipment.SetWeaponDrawn(lastDrawState);
                        equipment.DrawWeapon();
                        equipment.ClearForceHolster();

                        // Remain holstered.
                        if (lastDrawState == WeaponDrawStates.Holstered)
                        {
                            lastWeapon.SetHidden(true);
                        }
                    }
                }

                // Underwater weapon reset.
                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Mobility, out PlayerMobility playerMobility) && playerMobility.IsUnderwater)
                {
                    playerMobility.ResetUnderwaterWeapon(true);
                    playerMobility.ResetUnderwaterFog(null);
                }

                // Signal end of form to carry and then close the journal once the parameters are removed.
                if (entityBehaviour is PlayerEntity player)
                {
                    if (player.Interact && player.Interact.IsCarrying)
                    {
                        player.Interact.TryDropCarry(false);
                    }

                    if (player.Equipment && player.Equipment.IsJournalOpen)
                    {
                        player.Equipment.CloseJournal();
                    }
                }

                // Clean up sound library overrides.
                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
                {
                    // Overrides are cleared under the same conditions ApplyBeastModeForm used to
                    // set them, so a mode without a library or speaker id leaves existing
                    // overrides alone.
                    if (formMode.Sound.SoundLibrary)
                    {
                        sound.ClearLibraryOverride();
                    }

                    if (!string.IsNullOrEmpty(formMode.Sound.SpeakerId))
                    {
                        sound.ClearOverrideSpeakerId();
                    }

                }

                OnCompleteExitTransition();
            }
        }

        /// <summary>
        /// Empty hook that subclasses can override; it runs after every other exit step.
        /// </summary>
        protected virtual void OnCompleteExitTransition()
        {
        }

        /// <summary>
        /// Equips the mode's weapon and remembers the previous one, applies modifiers if asked, and
        /// sets the sound overrides and the first bark delay. instant is passed to EquipWeapon,
        /// drawWeapon controls whether the weapon is actually equipped, and applyModifiers uses
        /// currentStage.
        /// </summary>
        private void ApplyBeastModeForm(EntityBeastFormMode mode, bool instant, bool drawWeapon, bool applyModifiers)
        {
            formMode = mode;

            // Close the inventory, store existing weapon state and equip the beast form weapon.
            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Equipment, out PlayerEquipment playerEquipment))
            {
                if (playerEquipment.IsInventoryOpen())
                {
                    playerEquipment.CloseInventory();                   
                }

                // The form weapon is fetched or created here; a mode without a WeaponType skips
                // the whole weapon block.
                if (mode.WeaponType && playerEquipment.TryGetOrCreateWeapon(mode.WeaponType, out WeaponEntity weapon, true))
                {
                    playerEquipment.ForceLowerTimer = 0f;
                    playerEquipment.ClearForceHolster();

                    // lastWeapon receives whatever weapon is current, but the draw state is only
                    // recorded when that weapon is not the form weapon itself.
                    if (playerEquipment.TryGetCurrentWeapon(out lastWeapon) && (lastWeapon != weapon))
                    {
                        lastDrawState = playerEquipment.GetWeaponDrawState();
                    }

                    if (playerEquipment.HasOffhandItem)
                    {
                        playerEquipment.HolsterOffhand(); // Holster shield.
                    }

                    // Animate weapon equipping.
                    if (drawWeapon)
                    {
                        // The next draw plays as an inspect, and the linked item is marked
                        // equipped.
                        weapon.SetNextDrawIsInspect(true);
                        playerEquipment.EquipWeapon(weapon, WeaponDrawStates.Drawn, instant);
                        weapon.LinkedItem.SetEquipped(true);
                    }

                    beastFormWeapon = weapon;
                }
            }

            if (applyModifiers)
            {
                ApplyModeModifiers(mode, currentStage);
            }

            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
            {
                if (mode.Sound.SoundLibrary)
                {
                    sound.SetLibraryOverride(mode.Sound.SoundLibrary);
                }

                if (!string.IsNullOrEmpty(mode.Sound.SpeakerId))
                {
                    sound.SetOverrideSpeakerId(mode.Sound.SpeakerId);
                }

                // Play barks.
                if (mode.Sound.BarkCount > 0)
                {
                    // The first bark chance comes BarkTime seconds after the form is applied;
                    // PlayAmbientBark schedules the later chances.
                    ambientBarkTimer = mode.Sound.BarkTime;
                }
            }
        }

        /// <summary>
        /// Used on load with a combined flag set: if Enter, Active or ExitWarning is present, the
        /// idle loop starts and the modifiers for every flag in the set are applied.
        /// </summary>
        protected virtual void ApplyStage(EntityBeastFormStageFlags stageFlags)
        {
            // Beast form (loop) sound
            if (HasStageFlags(stageFlags, EntityBeastFormStageFlags.Enter) || HasStageFlags(stageFlags, EntityBeastFormStageFlags.Active) || HasStageFlags(stageFlags, EntityBeastFormStageFlags.ExitWarning))
            {
                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
                {
                    sound.TryPlaySoundCue(EntitySoundCues.Vocal_Beastform_Idle_Loop, EntitySoundChannels.Ambient);
                }

                ApplyModeModifiers(formMode, stageFlags);
            }
        }

        protected bool HasStageFlags(EntityBeastFormStageFlags activeFlags, EntityBeastFormStageFlags targetFlags)
        {
            // True only when every bit of targetFlags is set. For example, Enter|Active contains
            // Active but not Active|ExitWarning, and a None target is always false.
            return (targetFlags != EntityBeastFormStageFlags.None) && ((activeFlags & targetFlags) == targetFlags);
        }

        /// <summary>
        /// Applies the modifiers of each mode property whose stage flags overlap stageFlags,
        /// passing this game object for both object arguments; properties without modifiers are
        /// skipped.
        /// </summary>
        private void ApplyModeModifiers(EntityBeastFormMode mode, EntityBeastFormStageFlags stageFlags)
        {
            int propertyCount = mode.PropertyCount;

            if (propertyCount > 0)
            {
                for (int i = 0; i < propertyCount; i++)
                {
                    var modeProperty = mode.GetProperty(i);

                    if (modeProperty.HasAnyStageFlags(stageFlags) && (modeProperty.ModifierCount > 0))
                    {
                        entityBehaviour.ApplyComponentModifiers(modeProperty.Modifiers, gameObject, gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the form if any part of it is running, including a pending enter: instant removes
        /// the form at once through the overload below, and otherwise the exit transition plays
        /// with its delay.
        /// </summary>
        public void CancelBeastForm(bool instant)
        {
            if (InBeastForm)
            {
                if (instant)
                {
                    CancelBeastForm(formMode);
                }
                else
                {
                    PlayTransition(config.FormExitTransition, false);
                }
            }
        }

        // Removes modifiers and holsters the beast form weapon.
        public void CancelBeastForm(EntityBeastFormMode mode)
        {
            // A null mode skips all teardown, but the timers and Frenzy below are still reset.
            // Every property's modifiers are passed with the extra true argument regardless of
            // stage, so the modifiers of all stages are undone together.
            if (mode)
            {                
                if ((entityBehaviour is PlayerEntity player) && player.Interact && player.Interact.IsCarrying)
                {
                    player.Interact.TryDropCarry(false);
                }

                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Equipment, out PlayerEquipment playerEquipment))
                {
                    if (playerEquipment.TryGetWeapon(mode.WeaponType, out WeaponEntity weapon))
                    {
                        // Selecting the weapon drawn and instantly makes it current, so that
                        // HolsterWeapon acts on it; if it is already current, its running action
                        // is interrupted instead.
                        if (playerEquipment.CurrentWeapon != weapon)
                        {
                            playerEquipment.SelectWeapon(weapon, WeaponDrawStates.Drawn, true);
                        }
                        else
                        {
                            weapon.Interrupt();
                        }

                        // Holster weapon if not underwater.
                        if ((entityBehaviour.TryGetComponent(EntityComponentFlags.Mobility, out PlayerMobility mobility) == false) || (mobility.IsUnderwater == false))
                        {
                            // Underwater, the weapon is left for the underwater weapon reset that
                            // runs when the exit finishes.
                            weapon.SetNextHolsterIsExit(true);
                            playerEquipment.HolsterWeapon(weapon);
                        }
                    }
                }

                int propertyCount = mode.PropertyCount;

                if (propertyCount > 0)
                {
                    for (int i = 0; i < propertyCount; i++)
                    {
                        var modeProperty = mode.GetProperty(i);

                        if (modeProperty.ModifierCount > 0)
                        {
                            entityBehaviour.ApplyComponentModifiers(modeProperty.Modifiers, gameObject, gameObject, true);
                        }
                    }
                }
            }

            // These resets run even for a null mode, and they also run when the exit transition
            // starts, so formTimer stays zero throughout the Exit stage.
            formTimer = 0f;
            frenzyAmount = 0;
            ambientBarkTimer = 0f;
            tauntCooldownTimer = 0f;
        }

        // A Beast Form has the chance to force other AI to become more hostile if they witness the transformation.
        private void NotifyAI(EntityBeastFormMode mode)
        {
            // Only modes with an AI faction matter. Each found AI that is allied with that
            // faction, has both targeting and sense, and has detected this actor marks it as a
            // betrayer: permanently at High detection, and temporarily at any lower level.
            if (mode.AIFaction)
            {
                if (entityBehaviour is ActorEntity actorEntity)
                {
                    aiBetrayalListeners.Clear();
                    // aiBetrayalFilter limits the search to AI at Moderate detection or above.
                    AIManager.FindAIGroupByTarget(aiBetrayalListeners, actorEntity, aiBetrayalFilter);

                    if (aiBetrayalListeners.Count > 0)
                    {
                        AIEntity listenerAI;
                        AIDetectInfo detectInfo;
                        AIRelationInfo relationInfo;

                        for (int i = 0; i < aiBetrayalListeners.Count; i++)
                        {
                            listenerAI = aiBetrayalListeners[i];

                            if (GameManager.AIManager.TryGetRelationship(listenerAI.Faction, mode.AIFaction, out relationInfo) &&
                                (relationInfo.RelationType == AIRelationType.Allied) &&
                                listenerAI.HasComponent(AIComponentFlags.Targeting) &&
                                listenerAI.HasComponent(AIComponentFlags.Sense))
                            {
                                if (listenerAI.Sense.TryGetDetection(actorEntity.gameObject, out detectInfo))
                                {
                                    if (detectInfo.processLevel == AIDetectLevel.High)
                                    {
                                        listenerAI.Targeting.AddBetrayer(actorEntity);
                                    }
                                    else
                                    {
                                        listenerAI.Targeting.AddTemporaryBetrayer(actorEntity);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Goes through SetFrenzyAmount with events on, so adding can trigger a taunt; negative
        /// amounts lower Frenzy, but not below zero.
        /// </summary>
        public void AddFrenzyAmount(int amount)
        {
            SetFrenzyAmount(frenzyAmount + amount, true);
        }

        /// <summary>
        /// Without a mode nothing changes. The amount is clamped to 0..FrenzyAmountMax, and with
        /// events on a taunt fires once TauntAmount is reached and the cooldown is over. For
        /// example, with a max of 10 and a taunt amount of 5, a Frenzy of 3 plus 4 gives 7, which
        /// plays the delayed taunt, starts the cooldown and resets Frenzy to 0.
        /// </summary>
        public void SetFrenzyAmount(int amount, bool processEvents)
        {
            if (formMode)
            {
                var frenzyVariables = formMode.Frenzy;

                frenzyAmount = amount;

                int frenzyAmountMax = frenzyVariables.FrenzyAmountMax;

                if (frenzyAmount > frenzyAmountMax)
                {
                    frenzyAmount = frenzyAmountMax;
                }
                else if (frenzyAmount < 0)
                {
                    frenzyAmount = 0;
                }

                // Create a taunt once the Entity has reached the taunt amount of Frenzy.
                // Reset the accumulated Frenzy.
                if (processEvents && (frenzyAmount >= frenzyVariables.TauntAmount) && (tauntCooldownTimer <= 0f))
                {
                    if (entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
                    {
                        soundParams = SoundParams.Default;
                        soundParams.delay = frenzyVariables.TauntDelay;
                        soundParams.instigator = lastInstigator;

                        sound.PlaySoundCue(EntitySoundCues.Vocal_Beastform_Taunt, EntitySoundChannels.Vocal, soundParams);
                        tauntCooldownTimer = frenzyVariables.TauntCooldown;
                    }

                    // Frenzy resets even when the entity has no sound component, in which case no
                    // cooldown starts.
                    frenzyAmount = 0;
                }
            }
        }

        /// <summary>
        /// Only in the Active stage: gathers the mode's barks whose channel is free and whose
        /// cooldown has passed, plays one at random with reduced priority and records its play
        /// time. The next chance is then scheduled by adding BarkTime, even when no bark was
        /// eligible.
        /// </summary>
        public void PlayAmbientBark()
        {
            if ((currentStage == EntityBeastFormStageFlags.Active) && TryGetBeastFormMode(out EntityBeastFormMode mode) && entityBehaviour.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
            {
                int barkCount = mode.Sound.BarkCount;

                if (barkCount > 0)
                {
                    float time = GameManager.CurrentTime;

                    for (int i = 0; i < barkCount; i++)
                    {
                        EntityBeastFormMode.SoundAmbientBark bark = mode.Sound.Barks[i];

                        // Check if channel is blocked.
                        if (sound.IsChannelPlaying(bark.SoundChannel))
                        {
                            continue;
                        }

                        // Validate the bark's cooldown.
                        if (bark.Cooldown > 0f)
                        {
                            // Example: a bark with a 30 second cooldown that last played at time
                            // 100 is skipped at 120, since 20 is less than 30, and is eligible
                            // again at 130.
                            if (soundBarkCooldownDict.TryGetValue(bark, out float cooldown) && (time - cooldown) < bark.Cooldown)
                            {
                                continue;
                            }
                        }

                        soundBarkList.Add(bark);
                    }

                    // Play chosen bark.
                    if (soundBarkList.Count > 0)
                    {
                        int index = MathHelper.RandomInt(0, soundBarkList.Count);
                        var chosenBark = soundBarkList[index];

                        soundParams = SoundParams.Default;
                        soundParams.instigator = entityBehaviour.gameObject;
                        soundParams.priority = 1; // Reduced priority for barks, since SoundQueues are also checking distance to the player.

                        sound.PlaySound(chosenBark.SoundAsset, chosenBark.SoundChannel, soundParams);
                        soundBarkList.Clear();

                        // Store bark cooldown time for this entity.
                        if (chosenBark.Cooldown > 0f)
                        {
                            soundBarkCooldownDict[chosenBark] = time;
                        }
                    }

                    // Time between the next sound bark chance.
                    ambientBarkTimer += mode.Sound.BarkTime;
                }
            }
        }

        /// <summary>
        /// Posts the config's text to the action log and opens the window, only when that text is
        /// set and the log allows Pickups messages.
        /// </summary>
        public void LogInvalidInteraction()
        {
            if (config.InvalidInteractLogText)
            {
                ActionLogWindow window = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);

                if (window.AllowMessage(ActionLogOptions.Pickups))
                {
                    window.AddLogMessage(config.InvalidInteractLogText, 5.5f);
                    window.OpenWindow();
                }
            }
        }

        /// <summary>
        /// Returns 1 while InBeastForm, so a pending enter already reads as 1.
        /// </summary>
        public EntityPropertyResult GetBeastFormPropertyResult()
        {
            var result = EntityPropertyResult.Default;
            result.intValue = InBeastForm ? 1 : 0;
            return result;
        }

        /// <summary>
        /// Setter for the beastForm property; the configured delay always applies because skipDelay
        /// is false.
        /// </summary>
        private void SetBeastFormPropertyValue(EntityPropertyParams propertyParams)
        {
            float duration = propertyParams.floatValue;
            string modeId = propertyParams.stringValue;
            GameObject instigator = propertyParams.instigator;

            SetBeastModeForm(modeId, duration, false, instigator);
        }
    }
}
