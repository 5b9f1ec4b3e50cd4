/*
 * Moves the player to a destination through a timed fade sequence once they stand in the trigger
 * and meet its conditions. OnTriggerEnter records the player and wakes the component, and OnUpdate
 * then checks ShouldTeleport while idle. A single teleportTimer steps the state through Entering
 * (fade to black), Teleporting (move, camera and velocity reset) and Exiting (fade back), after
 * which EndTeleport restores control and forgets the player. At the jump, a paired trigger is put
 * on cooldown so its ShouldTeleport returns false for a while. Timings, conditions and the sound
 * come from a PlayerTeleportTriggerConfig asset.
 */
using Elnevel.Entity;
using Elnevel.Extensions;
using Elnevel.Sound;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Players
{
    public class PlayerTeleportTrigger : EntityBehaviour
    {
        [Header("Target")]
        [SerializeField] private Transform destination;
        
        [SerializeField] private PlayerTeleportTrigger pairedTeleport;
        
        [Header("Conditions")]
        [Range(0,1)]
        [SerializeField] private float facingTolerance = 0.8f;
        
        private PlayerMobility playerMobility;
        private PlayerEntity player;
        
        private float teleportTimer;
        private float cooldownTimer;
        private PlayerTeleportState state;
        
        private UIManager UIManager => GameManager.UIManager;
        
        private PlayerTeleportTriggerConfig config => base.config as PlayerTeleportTriggerConfig;
        
        protected override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            // The cooldown counts down independently of the sequence and may end slightly
            // negative, which every check treats as expired.
            if (cooldownTimer > 0)
            {
                cooldownTimer -= deltaTime;
            }
            
            if (player)
            {
                // A phase ends on the frame its timer drops below zero. Each handler sets the next
                // timer except EndTeleport, after which player is null and the update idles.
                if(teleportTimer > 0)
                {
                    teleportTimer -= deltaTime;

                    if (teleportTimer < 0)
                    {
                        switch (state)
                        {
                            case PlayerTeleportState.Entering:
                                OnTeleport();
                                break;
                            case PlayerTeleportState.Teleporting:
                                ExitTeleport();
                                break;
                            case PlayerTeleportState.Exiting:
                                EndTeleport();
                                break;
                        }
                    }
                }
                else
                {
                    // ShouldTeleport is consulted only between sequences, while no phase timer is
                    // running.
                    if (ShouldTeleport())
                    {
                        EnterTeleport();
                    }
                }
            }
        }

        /// <summary>
        /// Called by a paired trigger during its jump; blocks this trigger for config.Cooldown
        /// seconds, 2 by default.
        /// </summary>
        public void SetCooldown()
        {
            cooldownTimer = config.Cooldown;
        }

        #region Teleport States
        
        /// <summary>
        /// Phase one fades to black over FadeInTime (0.25 s by default), after which OnTeleport
        /// runs.
        /// </summary>
        private void EnterTeleport()
        {
            state = PlayerTeleportState.Entering;
            teleportTimer = config.FadeInTime;
            UIManager.FadeFX.FadeToBlack(config.FadeInTime);
            
            if (config.TeleportSoundAsset)
            {
                player.Sounds.PlaySound(config.TeleportSoundAsset, EntitySoundChannels.SFX);
            }
        }
        
        /// <summary>
        /// Phase two moves the player while the screen is black. The control changes come first,
        /// and the look rotation and motion velocity are reset after the move so no old view or
        /// momentum carries over.
        /// </summary>
        private void OnTeleport()
        {
            state = PlayerTeleportState.Teleporting;
            teleportTimer = config.TeleportTime;
            
            if (config.RestrictFreeMovement)
            {
                playerMobility.SetFreeMovement(false);
            }
            
            if(config.TeleportControlMode != PlayerControlModes.None)
            {
                player.Control.SetControlMode(config.TeleportControlMode);
            }
            
            playerMobility.Teleport(destination.position, destination.rotation);
            player.Camera.ResetLookRotation();
            playerMobility.ClearMotionVelocity();
            
            UIManager.FadeFX.FadeToBlack(0);
            
            if (pairedTeleport)
            {
                pairedTeleport.SetCooldown();
            }

        }
        
        /// <summary>
        /// Phase three fades back to clear; the phase itself lasts FadeOutTime.
        /// </summary>
        private void ExitTeleport()
        {
            state = PlayerTeleportState.Exiting;
            teleportTimer = config.FadeOutTime;
            UIManager.FadeFX.FadeToClear(config.FadeInTime);
        }
        
        /// <summary>
        /// Undoes OnTeleport's movement and control changes, returning control to first person, and
        /// drops the player so ShouldSleep can let the trigger sleep once any cooldown has run out.
        /// </summary>
        private void EndTeleport()
        {
            if (config.RestrictFreeMovement)
            {
                playerMobility.SetFreeMovement(true);
            }
            
            if(config.TeleportControlMode != PlayerControlModes.None)
            {
                player.Control.SetControlMode(PlayerControlModes.FirstPerson);
            }
            
            playerMobility = null;
            player = null;
        }
        #endregion
        
        /// <summary>
        /// Stays awake while a player is tracked, a phase is running or a cooldown is counting
        /// down, since each of these needs OnUpdate.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (playerMobility || teleportTimer > 0)
                return false;
            
            if (cooldownTimer > 0)
                return false;
            
            return true;
        }

        /// <summary>
        /// In order, a teleport requires a destination, first-person control, no cooldown, and,
        /// when the config asks for them, the right beast form mode and facing.
        /// </summary>
        private bool ShouldTeleport()
        {
            if(destination == null)
                return false;
            
            if(player.Control.ControlMode != PlayerControlModes.FirstPerson)
                return false;
            
            if (cooldownTimer > 0)
                return false;
            
            // Fails if the beast form component is missing, the player is not in beast form, no
            // mode is reported, or the mode id differs from BeastFormId.
            if(config.RequireBeastForm && (!player.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm) || !beastForm.InBeastForm || !beastForm.TryGetBeastFormMode(out EntityBeastFormMode beastMode) || beastMode.ModeId != config.BeastFormId))
                return false;

            // Both the player's forward and their motion direction must point against the
            // trigger's forward. With the default 0.8, each dot product must exceed 0.8, so each
            // angle must be under about 37 degrees.
            if (config.RequireFacing && (Vector3.Dot(playerMobility.transform.forward, -transform.forward) <= facingTolerance || Vector3.Dot(playerMobility.MotionDirection, -transform.forward) <= facingTolerance))
                return false;
            
            return true;
        }
        
        /// <summary>
        /// Only a player entity with mobility is tracked, and only when a destination is set;
        /// waking lets OnUpdate run the checks.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            if (destination && other.gameObject.TryFindEntity(out PlayerEntity entered) && entered.Mobility)
            {
                playerMobility = entered.Mobility;
                player = entered;
                Wake();
            }
        }

        void OnTriggerExit(Collider other)
        {
            if (destination && other.gameObject.TryFindEntity(out PlayerEntity exited) && exited.Mobility)
            {
                // While a phase is running the reference is kept, because the jump itself carries
                // the player out of the trigger and the later phases still need it.
                if (teleportTimer <= 0)
                {
                    player = null;
                    playerMobility = null;
                }
            }
        }
    }
    
    /// <summary>
    /// Settings asset shared by teleport triggers and exposed through read-only properties.
    /// </summary>
    [CreateAssetMenu(fileName = "PlayerTeleportConfig", menuName = "Player/PlayerTeleportConfig")]
    public class PlayerTeleportTriggerConfig : EntityConfig
    {
        [Header("Conditions")]
        [SerializeField] private bool requireBeastForm;
        [SerializeField] private string beastFormId;
        [SerializeField] private bool requireFacing;
        
        [Header("Transition")]
        [SerializeField] private float fadeInTime = 0.25f;
        [SerializeField] private float teleportTime = 0.5f;
        [SerializeField] private float fadeOutTime = 0.25f;

        [SerializeField] private SoundAsset teleportSoundAsset;
        /// <summary>
        /// A value of None leaves the control mode unchanged during the teleport.
        /// </summary>
        [SerializeField] private PlayerControlModes teleportControlMode;
        
        [SerializeField] private float cooldown = 2;
        [SerializeField] private bool restrictFreeMovement = true;

        public bool RequireBeastForm => requireBeastForm;
        public string BeastFormId => beastFormId;
        public bool RequireFacing => requireFacing;
        public float FadeInTime => fadeInTime;
        public float TeleportTime => teleportTime;
        public float FadeOutTime => fadeOutTime;
        public SoundAsset TeleportSoundAsset => teleportSoundAsset;
        public float Cooldown => cooldown;
        public bool RestrictFreeMovement => restrictFreeMovement;
        public PlayerControlModes TeleportControlMode => teleportControlMode;
    }
}
