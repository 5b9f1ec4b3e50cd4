/*
 * Tracks the player's health on top of the shared entity health base, reacting to change, damage
 * and kill events by updating the wounded state, screen flashes, sounds and the attacking AI's
 * morale. OnEntityInitialize caches the game and HUD managers and subscribes three handlers, which
 * OnPreDestroy removes. OnUpdate counts down timers and drives a staged death: OnPlayerKilled sets
 * isDying, UpdateDeath runs a one-time setup and then a timed fade, and finally marks the player
 * dead and resets the game. ShouldSleep mirrors OnUpdate's timers, so the component sleeps only
 * when nothing is counting down.
 */
using FullSerializer;
using UnityEngine;

using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Saving;
using Elnevel.UI;

namespace Elnevel.Players
{
    public class PlayerHealth : EntityHealth
    {
        /// <summary>
        /// Chooses how death is presented: OnPlayerKilled picks Falling when the killing damage
        /// carries the Gravity condition flag, and Default otherwise.
        /// </summary>
        public enum DeathSubState
        {
            Default,
            Falling
        }

        private const float damageDelayTime				= 0.25f;
        private const float damageForce							= 2.5f;
        private const float damageForceCoefficient		= 1.5f;
        private const float damageForceMax					= 70f;
        /// <summary>
        /// Seconds between lifesteal visual effects; inside this window the base lifesteal
        /// behaviour still runs and only the effect is skipped.
        /// </summary>
        private const float lifestealFXCooldown			= 1.0f;

        /// <summary>
        /// isDying covers the timed death sequence, and isDead is set only when UpdateDeath
        /// finishes it, so IsAlive is false through both phases.
        /// </summary>
        private bool isDying;
        /// <summary>
        /// Gates the one-time setup at the start of UpdateDeath.
        /// </summary>
        private bool hasDeathStarted;
        private bool isDeathFading;
        private bool inWoundedState;
        private bool onPainkiller;
        private bool fadeStarted;
        private bool resetStarted;
        private float limpTimer;
        private float damageDelayTimer;
        private float regenerateTimer;
        private float deathTimer;
        private float timeOfDeath;
        private float fadeTimer;
        private float fadeDelayTimer;
        private float lifestealFXTimer;
        private float lifeAmountMaxMod = 1f;
        private DamageTypeFlags dotDamageType;
        private DeathSubState deathSubState;
        private FlashParams damageFlashParams;

        private GameStateManager gameStateManager;
        private SaveLoadManager saveLoadManager;
        private FadeImage fadeController;
        private FlashController flashController;
        private UIManager uiManager;
        private InGameHUD inGameHUD;
        private ScreenElement woundOverlay;
        private StatusBar healthBar;
        private FlashParams[] damageFlashTypes;
        private PlayerEntity self;

        public bool IsAlive => !isDying && !isDead;
        public bool InWoundedState => inWoundedState;
        /// <summary>
        /// Read by SetWoundingState: while it is set, entering the wounded state does not cause
        /// limping. Setting it does not re-evaluate limping on its own.
        /// </summary>
        public bool OnPainkiller { get => onPainkiller; set => onPainkiller = value; }
        public EntityHealthCondition Condition => conditionInfo.condition;
        private DifficultyPreset DifficultyPreset => GameManager.DifficultySettings.Preset;
        /// <summary>
        /// Requires od to be a PlayerHealthConfig; otherwise the cast yields null and every config
        /// read below throws.
        /// </summary>
        private PlayerHealthConfig config => od as PlayerHealthConfig;

        protected override void OnEntityInitialize()
        {
            base.OnEntityInitialize();

            self = entityBehaviour as PlayerEntity;

            gameStateManager = GameManager.StateManager;
            saveLoadManager = GameManager.SaveLoadManager;
            uiManager = GameManager.UIManager;
            inGameHUD = uiManager.inGameHUD;
            fadeController = uiManager.FadeFX;
            flashController = uiManager.flashController;
            healthBar = inGameHUD.health;
            woundOverlay = inGameHUD.bleeding;

            // These subscriptions must match the removals in OnPreDestroy.
            OnChanged += OnPlayerAmountChanged;
            OnTakeDamage += OnPlayerDamage;
            OnKilled += OnPlayerKilled;

            // Computes the condition up front, so a player who starts in the Danger range is
            // wounded from the first frame.
            GetConditionInfo();
            SetWoundingState(Condition == EntityHealthCondition.Danger);
            // Starts asleep; OnLifestealSuccess and OnPlayerKilled call Wake when timed work
            // begins, and ShouldSleep decides when it may sleep again.
            SetSleeping(true);
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (invincibilityTimer > 0f)
            {
                invincibilityTimer -= deltaTime;
            }

            if (invincibilityFrames > 0)
            {
                invincibilityFrames--;
            }

            if (damageSFXTimer > 0f)
            {
                damageSFXTimer -= deltaTime;
            }

            // The lifesteal, oxygen and limp timers advance only while health is above zero.
            if (lifeAmount > 0)
            {
                if (lifestealFXTimer > 0.0f)
                {
                    lifestealFXTimer -= deltaTime;
                }

                if (IsOxygenDecaying)
                {
                    UpdateOxygen(deltaTime);
                }

                if (limpTimer > 0.0f)
                {
                    limpTimer -= deltaTime;
                    // When the timer runs out it is clamped to zero and limping stops;
                    // ClearWoundedState does the same early.
                    if (limpTimer <= 0.0f)
                    {
                        limpTimer = 0.0f;
                        self.Mobility.SetLimping(false);
                    }
                }
            }

            // Counts frames, not seconds; OnDeathComplete fires on the frame the count reaches
            // zero.
            if (deathDelayFrames > 0)
            {
                deathDelayFrames--;
                if (deathDelayFrames <= 0)
                {
                    OnDeathComplete();
                }
            }

            if (isDying)
            {
                UpdateDeath(deltaTime);
            }
        }

        /// <summary>
        /// Returns false while any timer that OnUpdate advances is still running. The health-gated
        /// checks mirror OnUpdate's, while the damage sound timer, the death delay and the dying
        /// state are checked at any health.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (lifeAmount > 0)
            {
                if (invincibilityTimer > 0.0f || invincibilityFrames > 0)
                {
                    return false;
                }

                if (limpTimer > 0.0f)
                {
                    return false;
                }

                if (lifestealFXTimer > 0.0f)
                {
                    return false;
                }

                if (IsOxygenDecaying)
                {
                    return false;
                }
            }

            if (damageSFXTimer > 0.0f)
            {
                return false;
            }

            if (deathDelayFrames > 0)
            {
                return false;
            }

            if (isDying)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes into the shared conditionInfo, so Condition reflects only the latest call;
        /// handlers refresh it before reading Condition.
        /// </summary>
        public override EntityHealthConditionInfo GetConditionInfo()
        {
            conditionInfo.condition = config.GetHealthCondition(LifePercentage);
            conditionInfo.color = config.GetHealthConditionColor(conditionInfo.condition);

            return conditionInfo;
        }

        /// <summary>
        /// The difficulty modifier applies only to damage from other objects; self-inflicted damage
        /// is scaled by 1.
        /// </summary>
        protected override float GetIncomingDamageModifier(GameObject instigator)
        {
            if (instigator != self.gameObject)
            {
                return DifficultyPreset.PlayerDamageInputMod;
            }

            return 1.0f;
        }

        public override void PlayDamageSound(DamageEventInfo damageEvent)
        {
            if (self.HasComponent(EntityComponentFlags.Sound))
            {
                self.Sounds.TryPlayDamageSound(damageEvent);
            }
        }

        private void OnPlayerAmountChanged(int value)
        {
            GetConditionInfo();
            SetWoundingState(Condition == EntityHealthCondition.Danger);
        }

        private void OnPlayerDamage(DamageEventInfo damageEvent)
        {
            var dmgType = damageEvent.damageType;
            var instigator = damageEvent.instigator;
            AIEntity instigatorEntity = null;

            // Damage carrying the Gravity flag shows no flash. The switch matches exact values, so
            // a combined type such as Fire|Poison falls through to the physical flash.
            if ((damageEvent.conditionFlags & DamageConditionFlags.Gravity) != DamageConditionFlags.Gravity)
            {
                var flashSettings = config.screenFlash;
                var flash = dmgType switch
                {
                    DamageTypeFlags.Fire => flashSettings.fire,
                    DamageTypeFlags.Poison => flashSettings.poison,
                    DamageTypeFlags.Oxygen => flashSettings.drown,
                    _ => flashSettings.physical,
                };
                flashController.FlashColors(flash);
            }

            // instigatorEntity stays null when there is no instigator or the entity found is not
            // an AIEntity.
            if (instigator && instigator.TryFindEntity(out var entity))
            {
                instigatorEntity = entity as AIEntity;
            }

            if (lifeAmount > 0)
            {
                // Captured before the refresh, so TargetLowHealth morale is granted only on the
                // hit that crosses into Danger.
                bool wasWounded = inWoundedState;
                GetConditionInfo();
                SetWoundingState(Condition == EntityHealthCondition.Danger);
                PlayDamageSound(damageEvent);

                // Morale and taunts apply only when the attacker is currently targeting the
                // player.
                if (instigatorEntity && instigatorEntity.Targeting.GetTarget() == self.gameObject)
                {
                    instigatorEntity.Combat.ModifyMoraleAmount(AIMoraleFlags.DealDamage);
                    if (!wasWounded && inWoundedState)
                    {
                        instigatorEntity.Combat.ModifyMoraleAmount(AIMoraleFlags.TargetLowHealth);
                    }

                    instigatorEntity.Combat.TauntDamage(self);
                }

                if(self.Equipment.CurrentWeapon)
                {
                    self.Equipment.CurrentWeapon.OnOwnerTakeDamage(damageEvent);
                }
            }
        }

        protected override void OnLifestealSuccess(int value, EntityBehaviour target)
        {
            base.OnLifestealSuccess(value, target);

            // Effect and Wake happen at most once per cooldown window.
            if (lifestealFXTimer <= 0.0f)
            {
                if (config.Lifesteal.LifestealEffect)
                {
                    self.Effects.AddEffect(config.Lifesteal.LifestealEffect, self.gameObject);
                }
                lifestealFXTimer = lifestealFXCooldown;
                // Wakes the component so OnUpdate counts lifestealFXTimer down.
                Wake();
            }
        }

        /// <summary>
        /// Called on every amount change and every hit, so the overlay colour is recomputed on each
        /// call while wounded.
        /// </summary>
        public void SetWoundingState(bool wounded)
        {
            if (wounded)
            {
                inWoundedState = true;

                if (config.woundedState.causeLimp)
                {
                    self.Mobility.SetLimping(!onPainkiller);
                }

                if (config.woundedState.showOverlay)
                {
                    // The overlay scales across the danger band. For example, with AmountMax 100
                    // and dangerRange.y 0.25 the band tops out at 25; at lifeAmount 10 the
                    // timeline is 1 - 10/25 = 0.6, so the colour is 60% of the way to the end
                    // colour. Mathf.Lerp clamps, so the value reaches the end colour at 0 health.
                    float overlayAmountMax = config.AmountMax * config.condition.dangerRange.y;
                    float overlayColorTimeline = Mathf.Lerp(0f, 1f, 1f - lifeAmount / overlayAmountMax);
                    var overlayColor = Color.Lerp(config.woundedState.overlayStartColor, config.woundedState.overlayEndColor, overlayColorTimeline);

                    woundOverlay.SetColor(overlayColor);

                    inGameHUD.ShowOverlays(HUDOverlayFlags.Bleeding);
                }
            }
            else
            {
                // Leaving the wounded state stops limping whether or not the painkiller is active.
                if (config.woundedState.causeLimp)
                {
                    self.Mobility.SetLimping(false);
                }
                if (config.woundedState.showOverlay)
                {
                    inGameHUD.HideOverlays(HUDOverlayFlags.Bleeding);
                }
                inWoundedState = false;
            }
        }

        /// <summary>
        /// Cancels only the timed limp; inWoundedState and the overlay are left untouched.
        /// </summary>
        public void ClearWoundedState()
        {
            if (limpTimer > 0.0f)
            {
                limpTimer = 0.0f;
                self.Mobility.SetLimping(false);
            }
        }

        private void OnPlayerKilled(DamageEventInfo damageEvent)
        {
            isDying = true;
            deathSubState = ((damageEvent.conditionFlags & DamageConditionFlags.Gravity) != 0) ? DeathSubState.Falling : DeathSubState.Default;

            var instigator = damageEvent.instigator;
            if (instigator && instigator.TryFindEntity(out var entity))
            {
                if (entity is AIEntity instigatorEntity)
                {
                    instigatorEntity.Combat.TauntKill(self);
                }
            }

            // Wakes the component so OnUpdate reaches UpdateDeath.
            Wake();
        }

        private void UpdateDeath(float deltaTime)
        {
            // Runs on the first death frame only: switches the game state, disables collision,
            // clears both hands and puts control into the dead mode.
            if (!hasDeathStarted)
            {
                gameStateManager.SetState(GameStates.Death);
                deathTimer = 0.0f;

                self.movement.SetCollisionMode(false);
                self.Equipment.ClearSelectedWeapon();
                self.Equipment.ClearOffhand();
                self.Control.SetControlMode(PlayerControlModes.Dead);

                switch (deathSubState)
                {
                    case DeathSubState.Default:
                        self.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Death, EntitySoundChannels.Vocal);

                        if (config.death.fallAnimation)
                        {
                            // For example, a height of 2 with a fall percentage of 0.5 lowers the
                            // camera by 1 unit while it pitches down 90 degrees plus the
                            // configured offset.
                            float fallHeight = self.movement.Height * config.death.fallHeightPercentage;

                            self.Camera.SetPositionOffset(new(0f, -fallHeight, 0f), config.death.fallPositionSpeed);
                            self.Camera.SetRotationOffset(new Vector3(-90f, 0f, 0f) + config.death.fallRotationOffset, config.death.fallRotationSpeed);
                        }
                        break;

                    case DeathSubState.Falling:
                        self.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Death_Falling, EntitySoundChannels.Vocal);
                        // The drop is a fixed 12.5 units at a speed proportional to gravity, e.g.
                        // gravity y of -9.81 gives 1.962, with an immediate half-second fade to
                        // black.
                        self.Camera.SetPositionOffset(new(0f, -12.5f, 0f), Mathf.Abs(self.Mobility.GetGravityForce().y * 0.2f));
                        GameManager.UIManager.FadeFX.FadeToBlack(0.5f);
                        break;
                }

                hasDeathStarted = true;
            }

            if (deathTimer < config.death.duration)
            {
                deathTimer += deltaTime;
                // Only the Default death fades here; the Falling death already started its fade
                // during setup.
                if (deathSubState == DeathSubState.Default && config.death.fade && !isDeathFading)
                {
                    // A fade delay of zero or less starts the fade on the first timed frame;
                    // otherwise it starts once deathTimer passes the delay.
                    if (config.death.fadeDelay > 0.0f)
                    {
                        if (deathTimer > config.death.fadeDelay)
                        {
                            isDeathFading = true;
                        }
                    }
                    else
                    {
                        isDeathFading = true;
                    }

                    // Requested only on the frame isDeathFading flips and only if no fade is
                    // running; later frames skip this block because isDeathFading stays true.
                    if (isDeathFading && !fadeController.IsFading)
                    {
                        fadeController.FadeToBlack(config.death.fadeDuration);
                    }
                }
            }
            else
            {
                // Clearing isDying stops OnUpdate from calling UpdateDeath again before the game
                // reset.
                isDying = false;
                isDead = true;

                gameStateManager.OnGameReset();
            }
        }

        protected override void OnPreDestroy()
        {
            base.OnPreDestroy();

            // Detaches the handlers attached in OnEntityInitialize, so events raised after
            // destruction do not reach this component.
            OnChanged -= OnPlayerAmountChanged;
            OnTakeDamage -= OnPlayerDamage;
            OnKilled -= OnPlayerKilled;
        }
    }
}
