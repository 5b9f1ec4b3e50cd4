/*
 * A world slot that takes one research substance pickup, animates it into place, holds it until it
 * is released or distilled, and keeps that state through the save system. When a carried or placed
 * valid substance touches the slot, TryGameObjectTouch takes it from the player and
 * TryInsertPickup locks it down and starts a transform animation. The last segment of that
 * animation calls OnPickupReachTarget, which makes the substance releasable and notifies the
 * owning ResearchTable. After that, an input press hands the substance back to the player, or
 * Distill uses up one of its quantity and fades it, and EndDistillation then deactivates it. The
 * saved state is the flags isDistilling, isDisposing and canPickUp plus the pickup and instigator
 * references.
 */
using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Research
{
    [SelectionBase]
    public class ResearchSubstanceReceptacle : EntityBehaviour, ISaveComponent
    {
        [Header("Receptacle")]
        [SerializeField] private Transform targetTransform = default;
        /// <summary>
        /// Placement hint shown while the slot is empty and selected by a player who is not
        /// carrying anything.
        /// </summary>
        [SerializeField] private PlaceHighlight highlightObject = default;

        /// <summary>
        /// Plays the held item's ExamineLoopSound once the substance is in place, and stops on
        /// release or when the fade starts.
        /// </summary>
        [SerializeField] private SoundSource substanceLoopSoundSource = default;
        [Header("Sound")]
        [SerializeField] private bool playSubstanceLoop = true;

        [Header("Animation")]
        [SerializeField] private TransformAnimationBuilder animationBuilder = default;

        [Header("Substance Fade")]
        [SerializeField] private float fadeDelay = 0f;
        [SerializeField] private float fadeDuration = 1f;

        /// <summary>
        /// The player or object that delivered the current pickup. It is handed to the animation
        /// and saved by id so a reload can finish distillation with it.
        /// </summary>
        private GameObject instigator = default;
        private ItemPickup substancePickup = default;
        private TransformAnimationSequence animationSequence = default;

        /// <summary>
        /// Set through SetOwner and told about changes through OnTableChanged and, after a load,
        /// OnTableLoad.
        /// </summary>
        private ResearchTable owner = default;
        /// <summary>
        /// Set by Distill and cleared by EndDistillation; while it is true, touches and releases
        /// are refused.
        /// </summary>
        private bool isDistilling = false;
        /// <summary>
        /// True between StartDispose and OnDispose, so that ending distillation, or loading a save
        /// made mid-fade, removes the substance.
        /// </summary>
        private bool isDisposing = false;
        /// <summary>
        /// Becomes true only when the insert animation finishes; release needs it, so a substance
        /// still in flight cannot be grabbed back.
        /// </summary>
        private bool canPickUp = false;
        /// <summary>
        /// Toggled from outside with SetUsable; when false, touches are ignored.
        /// </summary>
        private bool isUsable = true;

        /// <summary>
        /// Seconds after a release during which TryGameObjectTouch refuses new input, so the item
        /// just handed back is not re-inserted at once.
        /// </summary>
        private const float releaseTimeout = 2f;
        private float releaseTimer = 0f;

        private const string loadID = "researchsubstancereceptacle";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        /// <summary>
        /// Objects are stored as save ids and resolved again in LoadData with
        /// SaveLoadManager.TryFindGameObject.
        /// </summary>
        public struct StateData
        {
            public SaveObjectId substancePickupId;
            public SaveObjectId instigatorId;
            public bool isDistilling;
            public bool canPickUp;
            public bool isDisposing;
        }

        /// <summary>
        /// HasCachedAnimation guards against reading animationSequence before CacheAnimation has
        /// built it.
        /// </summary>
        public bool InAnimation => HasCachedAnimation && animationSequence.IsRunning;
        /// <summary>
        /// Release needs the substance to have reached its target and no distillation to be in
        /// progress.
        /// </summary>
        private bool CanRelease => !isDistilling && canPickUp;
        private bool HasCachedAnimation { get; set; } = false;
        private bool HasSetup { get; set; } = false;
        private ResearchManager ResearchManager => GameManager.ResearchManager;
        public InventoryItemConfig Substance => substancePickup != null ? substancePickup.ItemType : null;
        public string LoadID => loadID;
        /// <summary>
        /// An empty slot is not written to the save.
        /// </summary>
        public bool ShouldSave => substancePickup != null;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        /// <summary>
        /// Ids are filled only when the object exists and has a save id; otherwise the struct field
        /// keeps its default.
        /// </summary>
        public object SaveData()
        {
            var data = new StateData()
            {
                canPickUp = canPickUp,
                isDistilling = isDistilling,
                isDisposing = isDisposing,
            };

            if (substancePickup && SaveLoadManager.TryGetGameObjectSaveId(substancePickup.gameObject, out var substanceId))
            {
                data.substancePickupId = substanceId;
            }

            if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out var instigatorId))
            {
                data.instigatorId = instigatorId;
            }

            return data;
        }

        /// <summary>
        /// After restoring the flags and references, LoadData replays the pending transitions in a
        /// fixed order. OnDispose runs first and clears isDisposing, so the EndDistillation that
        /// follows does not dispose a second time.
        /// </summary>
        public void LoadData(object dataIn)
        {
            var data = (StateData)dataIn;
            
            canPickUp = data.canPickUp;
            isDistilling = data.isDistilling;
            isDisposing = data.isDisposing;
            if (SaveLoadManager.TryFindGameObject(data.instigatorId, out var instigatorObject))
            {
                this.instigator = instigatorObject;
            }

            if (SaveLoadManager.TryFindGameObject(data.substancePickupId, out var pickupObject) && pickupObject.TryGetComponent<ItemPickup>(out var pickup))
            {
                substancePickup = pickup;
            }

            // A save taken mid-fade removes the substance now instead of resuming the fade.
            if (isDisposing)
            {
                OnDispose(instigator);
            }

            if (isDistilling)
            {
                EndDistillation(instigator);
            }

            // The pickup is locked again as in TryInsertPickup; physics settings are not reapplied
            // here.
            if (substancePickup)
            {
                if (substancePickup.Model && substancePickup.Model.Interaction)
                {
                    substancePickup.Model.Interaction.SetSelectable(false);
                }

                if (substancePickup.Health)
                {
                    substancePickup.Health.SetInvulnerable(true);
                }
            }

            // OnDispose clears canPickUp, so a disposed substance does not reach this step and its
            // loop sound does not restart.
            if (canPickUp)
            {
                if (base.model && base.model.Interaction)
                {
                    base.model.Interaction.SetSelectable(true);
                }

                PlaySubstanceLoop(true);
            }

            if (owner)
            {
                owner.OnTableLoad();
            }
        }

        /// <summary>
        /// The touch handler is how substances enter the slot; OnPreDestroy removes it again.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            if (targetTransform == default)
            {
                targetTransform = transform;
            }

            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.OnTryGameObjectTouch += TryGameObjectTouch;
            }
        }

        /// <summary>
        /// The highlight is hidden at start while HasSetup is false; input events and save
        /// registration follow.
        /// </summary>
        void Start()
        {
            if (!HasSetup && highlightObject)
            {
                highlightObject.Hide();
            }

            CreateInputEvents();

            // Register save component
            SaveLoadManager.AddSaveComponent(this, this);
        }

        /// <summary>
        /// Stores the table that is told whenever the slot's contents change.
        /// </summary>
        public void SetOwner(ResearchTable owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Advances the insert animation and counts down the release cooldown. With a 2 second
        /// cooldown at a delta time of 0.016, the cooldown ends after about 125 updates.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (InAnimation)
            {
                animationSequence.Update(deltaTime);
            }

            if (releaseTimer > 0f)
            {
                releaseTimer -= deltaTime;
            }
        }

        /// <summary>
        /// Stays awake while an animation is running or the cooldown is counting down, so that
        /// OnUpdate keeps getting delta time; otherwise sleeping is allowed.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (InAnimation) return false;
            if (releaseTimer > 0f) return false;
            return true;
        }

        /// <summary>
        /// Starting the loop needs a held pickup with an ExamineLoopSound. Stopping only needs the
        /// loop to be enabled and a sound source to exist.
        /// </summary>
        private void PlaySubstanceLoop(bool play)
        {
            if (play)
            {
                if (playSubstanceLoop && substanceLoopSoundSource && substancePickup && substancePickup.ItemType && substancePickup.ItemType.ExamineLoopSound)
                {
                    substanceLoopSoundSource.Play(substancePickup.ItemType.ExamineLoopSound);
                }
            }
            else
            {
                if (playSubstanceLoop && substanceLoopSoundSource)
                {
                    substanceLoopSoundSource.Stop();
                }
            }
        }

        /// <summary>
        /// Built once on first use. The last segment's completion callback is the only hook that
        /// moves the slot into the releasable state.
        /// </summary>
        private void CacheAnimation()
        {
            // Create new animation sequence
            if (animationBuilder.SegmentCount > 0)
            {
                // Without builder segments, a one-segment sequence is made, and TryInsertPickup
                // fills that segment in on each insert.
                animationSequence = new TransformAnimationSequence(
                    targetTransform, animationBuilder
                );
            }
            else
            {
                // Create empty one with final animation
                animationSequence = new TransformAnimationSequence(targetTransform, 1);
            }

            // Hook completion callback
            int lastSegment = animationSequence.SegmentCount - 1;
            // The edited segment has to be stored back with SetSegment for the new callback to
            // take effect.
            var completeSegment = animationSequence.GetSegment(lastSegment);
            completeSegment.OnCompleteDynamic = OnPickupReachTarget;
            animationSequence.SetSegment(lastSegment, completeSegment);

            HasCachedAnimation = true;
        }

        /// <summary>
        /// Takes ownership of the pickup. Its physics is frozen so it cannot fall or collide while
        /// animating, it cannot be damaged or selected, and the slot itself becomes unselectable
        /// until OnPickupReachTarget. Every path returns true.
        /// </summary>
        private bool TryInsertPickup(ItemPickup pickup, GameObject instigator)
        {
            this.substancePickup = pickup;
            this.instigator = instigator;

            // Disable physics
            if (pickup.TryGetComponent<PhysicsBehaviour>(out var physics))
            {
                // Kinematic with gravity and collisions off, so only the animation moves the item;
                // OnPickupRelease restores all three.
                physics.SetCollidable(false);
                physics.SetGravity(false);
                physics.SetKinematic(true);
            }

            // Remove ability to interact with
            if (pickup.Health)
            {
                pickup.Health.SetInvulnerable(true);
            }

            if (pickup.Model && pickup.Model.Interaction)
            {
                pickup.Model.Interaction.SetSelectable(false);
            }

            if (!HasCachedAnimation)
            {
                CacheAnimation();
            }

            // Init animation sequence
            animationSequence.SetTransform(pickup.Transform);
            // The sequence is reused, so the transform and instigator are updated on every insert.
            animationSequence.SetInstigator(instigator);
            // The default segment is rebuilt each time, because its start pose comes from wherever
            // this pickup currently is.
            if (animationBuilder.SegmentCount <= 0)
            {
                // No animation set, used default
                var movementSegment = animationSequence.GetSegment(0);
                // Speed 1 with a curve that stays at 1 from time 0 to time 1 gives a constant rate
                // across the move.
                movementSegment.propertyFlags = TransformPropertyFlags.All;
                movementSegment.speed = 1f;
                movementSegment.speedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);

                // Movement properties
                movementSegment.startPosition = pickup.Position;
                // Position and rotation are paired with targetTransform, with zero values for
                // both, and the scale is driven back to one.
                movementSegment.targetPositionTransform = targetTransform;
                movementSegment.targetPosition = Vector3.zero;
                movementSegment.startRotation = pickup.Rotation;
                movementSegment.targetRotationTransform = targetTransform;
                movementSegment.targetRotation = Quaternion.Euler(Vector3.zero);
                movementSegment.startScale = pickup.Transform.localScale;
                movementSegment.targetScale = Vector3.one;

                // Set segment back to sequence
                animationSequence.SetSegment(0, movementSegment);
            }

            // Wake up object
            animationSequence.Play();
            // Woken so that OnUpdate runs the animation; ShouldSleep then keeps it awake until the
            // sequence stops.
            Wake();

            // Hide highlight
            if (highlightObject)
            {
                highlightObject.Hide();
            }

            if (base.model && base.model.Interaction)
            {
                // The slot is unselectable during the move and becomes selectable again in
                // OnPickupReachTarget.
                base.model.Interaction.SetSelectable(false);
            }

            return true;
        }

        /// <summary>
        /// Starts distillation of a held substance: it uses up one unit and begins the fade-out.
        /// Call EndDistillation afterwards to finish removing the substance. A second call while
        /// distilling does nothing except keep the flag set.
        /// </summary>
        public void Distill(GameObject instigator)
        {
            if (substancePickup != null && !isDistilling)
            {
                OnDistillBegin(instigator);
                StartDispose(instigator);
            }

            // Set even when the slot is empty, so a later EndDistillation still runs OnDistillEnd
            // and restores selectability.
            isDistilling = true;
        }

        /// <summary>
        /// Makes the slot selectable again, and if a fade was started, deactivates the substance
        /// and clears the slot. Does nothing unless Distill was called first.
        /// </summary>
        public void EndDistillation(GameObject instigator)
        {
            if (isDistilling)
            {
                OnDistillEnd(instigator);

                if (isDisposing)
                {
                    OnDispose(instigator);
                }

                isDistilling = false;
            }
        }

        /// <summary>
        /// The flag is set even when the pickup has no renderer group, so OnDispose still runs
        /// later; in that case no fade is added and the loop sound keeps playing.
        /// </summary>
        private void StartDispose(GameObject instigator)
        {
            isDisposing = true;

            // Get fade script
            if (substancePickup && substancePickup.Model && substancePickup.Model.RendererGroup)
            {
                // A fade component is added to the pickup's model on each disposal.
                var fader = substancePickup.Model.gameObject.AddComponent<FadeOverTime>();
                fader.SetRenderModeToFade = true;
                fader.FadeOut(fadeDelay, fadeDuration, substancePickup.Model.RendererGroup);

                // Turn off loop sound
                PlaySubstanceLoop(false);
            }
        }

        /// <summary>
        /// Lets other code refuse new insertions without touching the other state.
        /// </summary>
        public void SetUsable(bool usable)
        {
            isUsable = usable;
        }

        /// <summary>
        /// Accepts a touch only when the slot is empty, idle, past its release cooldown and usable,
        /// and the pickup is a valid research substance. Every path returns false; the insertion
        /// itself is the effect.
        /// </summary>
        private bool TryGameObjectTouch(GameObject gameObject)
        {
            if (substancePickup != null || InAnimation || isDistilling || releaseTimer > 0f || !isUsable)
            {
                return false;
            }

            // TryFindEntity resolves the touching object to its ItemPickup entity before the
            // substance check.
            if (gameObject.TryFindEntity<ItemPickup>(out var pickup))
            {
                if (ResearchManager.IsValidResearchSubstance(pickup.ItemType))
                {
                    // If picked up then drop item
                    if (pickup.TryGetComponent<PhysicsBehaviour>(out var physics))
                    {
                        // A substance lying loose with physics is refused; it has to be carried or
                        // in the middle of being placed.
                        if (physics.IsCarried || physics.IsPlacing)
                        {
                            // The player who delivered the item is recorded, so that their carry
                            // or placement can be cancelled and the animation gets an instigator.
                            if (physics.IsCarried)
                            {
                                instigator = physics.Carrier;
                            }
                            else
                            {
                                instigator = physics.Instigator;
                            }

                            // The carry or placement is cleared before insertion, so the player no
                            // longer holds the item the slot now moves.
                            if (instigator.TryFindPlayer(out var player))
                            {
                                if (physics.IsCarried)
                                {
                                    player.Interact.ClearCarry();
                                }
                                else
                                {
                                    player.Interact.CancelPlacement();
                                }
                            }
                        }
                        else
                        {
                            // A pickup without PhysicsBehaviour skips these checks and is inserted
                            // with whatever instigator was stored before.
                            return false;
                        }
                    }

                    substancePickup = pickup;
                    TryInsertPickup(pickup, instigator);
                }
            }

            return false;
        }

        /// <summary>
        /// The animation's final callback. Only from this point can the substance be released or
        /// distilled, and the table is told so it can re-read the slot contents.
        /// </summary>
        private void OnPickupReachTarget(GameObject instigator)
        {
            // Game object has reached target
            canPickUp = true;

            // Make pickup touchable
            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.SetSelectable(true);
            }

            // Notify table
            if (owner)
            {
                owner.OnTableChanged();
            }

            // Play sound loop
            PlaySubstanceLoop(true);
        }

        /// <summary>
        /// Gives the substance back to the instigator. The unlock and clearing steps after the
        /// transfer run whether or not the transfer completed, so the slot is always empty
        /// afterwards.
        /// </summary>
        private void OnPickupRelease(GameObject instigator)
        {
            if (substancePickup)
            {
                // DelayTimer is cleared so that the pickup is not held back by its own delay.
                substancePickup.DelayTimer = 0f;
                // Only a complete transfer starts the cooldown, puts the item in the player's
                // carry and turns physics back on.
                if (substancePickup.Pickup(instigator.gameObject, false) == ItemTransferResult.Complete)
                {
                    // Give a little time buffer before picking up object again
                    // This is to ensure the player doesn't instant pick up the object.
                    releaseTimer = releaseTimeout;

                    // Let go of current substance
                    if (substancePickup.TryGetComponent<PhysicsBehaviour>(out var physics))
                    {
                        if (instigator.TryFindPlayer(out var player))
                        {
                            player.Interact.SetCarry(physics);
                        }

                        physics.SetCollidable(true);
                        physics.SetGravity(true);
                        physics.SetKinematic(false);
                        Wake();
                    }
                }

                // Restore interaction
                if (substancePickup.Health)
                {
                    // Undoes the locks from TryInsertPickup, so the item can be damaged and
                    // selected again.
                    substancePickup.Health.SetInvulnerable(false);
                }

                if (substancePickup.Model && substancePickup.Model.Interaction)
                {
                    substancePickup.Model.SetHighlight(false);
                    substancePickup.Model.Interaction.SetSelectable(true);
                }

                // Stop playing sound
                PlaySubstanceLoop(false);

                // The reference is cleared before the table is notified, so OnTableChanged sees an
                // empty slot.
                substancePickup = null;
                canPickUp = false;

                // Notify table
                if (owner)
                {
                    owner.OnTableChanged();
                }
            }
        }

        /// <summary>
        /// Uses up one unit of the linked inventory item and blocks selection of the slot until
        /// OnDistillEnd.
        /// </summary>
        private void OnDistillBegin(GameObject instigator)
        {
            // Remove item
            if (substancePickup)
            {
                // When no item link can be found or made, the quantity is left as it is but
                // distillation still proceeds.
                if (substancePickup.TryGetOrCreateItemLink(out var item))
                {
                    item.ModifyQuantity(-1);
                }
                
                if (base.model && base.model.Interaction)
                {
                    base.model.Interaction.SetSelectable(false);
                }
            }
        }

        /// <summary>
        /// Restores the selectability removed in OnDistillBegin.
        /// </summary>
        private void OnDistillEnd(GameObject instigator)
        {
            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.SetSelectable(true);
            }
        }

        /// <summary>
        /// Deactivates the item and its pickup when the link exists. The slot is emptied and
        /// isDisposing is cleared in either case.
        /// </summary>
        private void OnDispose(GameObject instigator)
        {
            // Dispose of item
            if (substancePickup)
            {
                if (substancePickup.TryGetOrCreateItemLink(out var item))
                {
                    item.ClearPickupLink();
                    item.gameObject.SetActive(false);
                    substancePickup.gameObject.SetActive(false);
                }

                // Without this, LoadData could make an empty slot selectable and start the loop
                // sound.
                canPickUp = false;
                substancePickup = null;
            }

            isDisposing = false;
        }

        /// <summary>
        /// Interact and PrimaryFire presses are both routed to the same release handler.
        /// </summary>
        private void CreateInputEvents()
        {
            AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputPress);
            AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPress);
        }

        /// <summary>
        /// An empty slot shows the placement hint only while no animation is running and the
        /// selecting player's hands are empty. An occupied slot highlights the substance only when
        /// it can be released.
        /// </summary>
        public override void OnInputSelect(GameObject instigator)
        {
            base.OnInputSelect(instigator);
            if (substancePickup == default)
            {
                if (highlightObject)
                {
                    if (!InAnimation && instigator.TryFindPlayer(out var player) && !player.Interact.IsCarrying)
                    {
                        highlightObject.Show();
                        highlightObject.SetValidState(true);
                    }
                    else
                    {
                        highlightObject.Hide();
                    }
                }
            }
            else
            {
                // Mark releasable
                if (CanRelease && substancePickup.Model)
                {
                    // The highlight set here is turned off again in OnInputDeselect and
                    // OnPickupRelease.
                    substancePickup.Model.SetHighlight(true);
                }
            }
        }

        /// <summary>
        /// Clears both highlights whatever state the slot is in.
        /// </summary>
        public override void OnInputDeselect(GameObject instigator)
        {
            base.OnInputDeselect(instigator);
            if (highlightObject)
            {
                highlightObject.Hide();
            }

            if (substancePickup && substancePickup.Model)
            {
                substancePickup.Model.SetHighlight(false);
            }
        }

        /// <summary>
        /// A press does nothing until the substance has reached its target and while distillation
        /// is in progress.
        /// </summary>
        private void OnInputPress(GameObject instigator)
        {
            if (substancePickup != null && CanRelease)
            {
                OnPickupRelease(instigator);
            }
        }

        /// <summary>
        /// Pairs with OnInitialize and Start: the touch handler is unsubscribed and the save entry
        /// removed, so a destroyed slot receives no touches and writes nothing to saves.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (base.model && base.model.Interaction)
            {
                base.model.Interaction.OnTryGameObjectTouch -= TryGameObjectTouch;
            }

            // Remove save reference
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
