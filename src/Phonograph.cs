/*
 * Save point entity: a short press and release of Interact saves at once, while holding Interact
 * past 0.3 seconds opens the save menu instead. Start registers the press, hold and release
 * handlers; hold turns the handle and wakes the entity, OnUpdate times the hold and either starts
 * the OpenSaveMenu coroutine or reports a failure, and release performs the quick save when the
 * hold was shorter. Both paths check CanSaveGame, which can require wax cylinders, and a finished
 * save runs PlaySaveFX, whose flash may be deferred a few updates through a frame counter.
 */
using Elnevel.Entity;
using UnityEngine;
using System.Collections;
using Elnevel.Entity.Items;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Sound;
using Elnevel.UI;
using UnityEngine.Events;

namespace Elnevel
{
    namespace World
    {
        public class Phonograph : EntityBehaviour
        {
            [Header("Phonograph")]
            [SerializeField] private InventoryItemConfig waxCylinder;
            [SerializeField] private TransformRotate handleRotator;

            public bool scaleTime = false;
            public Animator animator;
            public SoundSource useSource;
            public SoundSource loopSoundSource; //for loop sounds

            [SerializeField] private SoundSource handleSoundSource;

            [Header("Events")]
            [SerializeField]
            UnityEvent OnActivate;

            public Color flashColor = Color.white;
            public float flashTime = 1.0f;
            /// <summary>
            /// Number of updates counted down before the save flash; with 1, the first update after
            /// saving decrements the counter to zero and the second fires the flash.
            /// </summary>
            public int overlayDelayFrames = 1;
            public float timeScaleDelayTime = 0.5f;
            public float timeScaleDelayAmount = 0.2f;

            public float interactHoldTime = 0.5f;
            bool isHolding;
            /// <summary>
            /// Set while OpenSaveMenu waits its frame, so OnUpdate starts no second coroutine and
            /// ShouldSleep keeps the entity awake.
            /// </summary>
            bool isWaiting;
            /// <summary>
            /// Set after a failed long hold so the hold timer stops counting until the button is
            /// released.
            /// </summary>
            bool waitForRelease;
            bool waitingForFrames; //for situations where we need to delay the gameplay event by a certain amount of frames
            int frameCount;

            private const string saveAnimID = "Save";

            PlayerEntity player;
            FlashController flashController;
            UIManager uiManager;
            MenuManager menuManager;
            SaveGameMenu saveGameMenu;
            float inputTimer;

            DifficultySettings DifficultySettings => GameManager.DifficultySettings;
            Saving.SaveLoadManager SaveLoadManager => GameManager.SaveLoadManager;
            static PropertyName entityTypeId = "entity_phonograph";
            /// <summary>
            /// Null when the entity's config is not a PhonographConfig, because of the as cast.
            /// </summary>
            PhonographConfig config => base.config as PhonographConfig;

            static WaitForEndOfFrame frameEnd = new WaitForEndOfFrame();

            protected override void OnInitialize()
            {
                base.OnInitialize();

                // References are cached once here, so GameManager's player and UI managers must
                // already exist when this entity initializes.
                player = GameManager.Player;
                flashController = GameManager.UIManager.flashController;
                uiManager = GameManager.UIManager;
                menuManager = uiManager.menuManager;
                saveGameMenu = menuManager.saveGameMenu;
            }

            void CreateInputEvents()
            {
                // All three handlers listen to the same Interact action, told apart by how the
                // input is activated.
                AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
                AddInputEvent(InputActions.Interact, InputActivateTypes.Hold, OnInputInteractHold);
                AddInputEvent(InputActions.Interact, InputActivateTypes.Release, OnInputInteractRelease);
            }

            public void OnInputInteractPress(GameObject instigator)
            {

            }

            public void OnInputInteractHold(GameObject instigator)
            {
                Wake();

                isHolding = true;
                inputTimer = 0.0f;
                // Both Wake and enabled are set because OnUpdate disables the component whenever
                // nothing is held or pending.
                enabled = true;

                // The handle only turns when the player carries no pickups, the same condition
                // that gates the quick save on release.
                if (player.Inventory.PickupList.Count == 0)
                {
                    SetHandleRotate(true);
                }
            }

            public void OnInputInteractRelease(GameObject instigator)
            {
                // Releases before 0.3 seconds of counted hold are quick saves; OpenSaveMenu sets
                // the timer to exactly 0.3 so the release after opening the menu does not also
                // save.
                if(inputTimer < 0.3f)
                {
                    if(player.Inventory.PickupList.Count == 0)
                    {
                        if (CanSaveGame())
                        {
                            // Slot -1 makes SaveGame call the manager's default save instead of a
                            // numbered slot.
                            SaveGame(-1);

                            if (config.SaveSuccessfulSound && useSource)
                            {
                                useSource.Play(config.SaveSuccessfulSound);
                            }
                        }
                        else
                        {
                            OnSaveFail();
                        }
                    }
                }

                Wake();

                inputTimer = 0.0f;
                isHolding = false;
                waitForRelease = false;

                SetHandleRotate(false);
            }

            public override PropertyName GetEntityTypeId()
            {
                return entityTypeId;
            }

            public void Start()
            {
                CreateInputEvents();
            }

            protected override bool ShouldSleep()
            {
                if(isHolding || isWaiting || waitingForFrames || waitForRelease || frameCount > 0)
                {
                    return false;
                }

                return base.ShouldSleep();
            }

            protected override void OnUpdate(float deltaTime)
            {
                //if the player isn't interacting with this, disable and save performance by not using update
                if (!isHolding && !waitingForFrames)
                {
                    // With no hold and no pending flash there is nothing to time, so the component
                    // turns itself off until it is enabled again, as the hold handler and
                    // PlaySaveFX do.
                    enabled = false;
                    return;
                }

                //if the player is holding the button and hasn't released it with the button being pressed
                if (isHolding && !waitForRelease)
                {
                    inputTimer += deltaTime;

                    //if the player has held E for more than the required amount without any menus opened, then go ahead and show the save game menu
                    if (inputTimer >= 0.3f)
                    {
                        // While the save menu is already open the long hold does nothing, and
                        // isHolding stays set.
                        if (!saveGameMenu.IsOpen)
                        {
                            if (!isWaiting)
                            {
                                //the player has to have enough space in their inventory to use this, because it costs wax
                                if (CanSaveGame())
                                {
                                    StartCoroutine(OpenSaveMenu());
                                }
                                else
                                {
                                    OnSaveFail();
                                    waitForRelease = true;
                                }

                                //waiting for the animation to finish to open the ui menu in-play
                                isHolding = false;

                                SetHandleRotate(false);
                            }
                        }
                    }
                }
                
                if (waitingForFrames)
                {
                    if (frameCount > 0)
                    {
                        frameCount--;
                    }
                    else
                    {
                        // The deferred flash and optional time-scale change are the same effects
                        // PlaySaveFX applies at once when there are zero delay frames.
                        flashController.FlashFromColor(flashColor, flashTime);
                        if (scaleTime)
                        {
                            GameManager.LerpTimeScale(timeScaleDelayAmount, timeScaleDelayTime);
                        }

                        waitingForFrames = false;
                    }
                }
            }

            void SetHandleRotate(bool rotate)
            {
                if (handleRotator)
                {
                    handleRotator.SetRotating(rotate);

                    if(handleSoundSource)
                    {
                        if(rotate)
                        {
                            handleSoundSource.Play();
                        }
                        else
                        {
                            handleSoundSource.Stop();
                        }
                    }
                }
            }

            bool CanSaveGame()
            {
                PlayerEntity player = GameManager.Player;
                if (player)
                {
                    // Saving is refused while luggage is being placed or the luggage case is
                    // animating or open.
                    if(player.Equipment.IsPlacingLuggage || player.Equipment.LuggageCase.InAnimation || player.Equipment.LuggageCase.IsOpen)
                    {
                        return false;
                    }

                    // For example, with SaveItemCost 2 and one wax cylinder in the inventory the
                    // save is refused; a cost of zero or less skips the check, and without a
                    // player the method returns true.
                    int saveCost = DifficultySettings.SaveItemCost;
                    if (saveCost > 0 && player.Inventory.GetItemQuantity(waxCylinder) < saveCost)
                    {
                        return false;
                    }
                }
                
                return true;
            }

            void OnSaveFail()
            {
                var player = GameManager.Player;
                if (player)
                {
                    OnSaveFail(player);
                }
            }

            void OnSaveFail(PlayerEntity player)
            {
                // A failed save gives the player a vocal cue and logs that wax cylinders are
                // required.
                player.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Think);
                player.Inventory.LogItemRequirementAction(waxCylinder, 5.5f);
            }

            public void SaveGame(int saveSlot)
            {
                var player = GameManager.Player;
                if (player)
                {
                    // Player movement is cancelled and frozen for 0.5 before the save is written.
                    player.Mobility.CancelMovement = true;
                    player.Mobility.FreezeTime = 0.5f;
                }

                int saveCost = DifficultySettings.SaveItemCost;

                //saving costs wax cylinders depending on the difficulty
                if (saveCost > 0)
                {
                    player.Inventory.RemoveItemQuantity(waxCylinder, saveCost);
                }

                if (saveSlot != -1)
                {
                    SaveLoadManager.SaveGame(saveSlot);
                }
                else
                {
                    SaveLoadManager.SaveGame();
                }

                PlaySaveFX();

                // Clearing waitForRelease lets the next hold be timed again.
                waitForRelease = false;
            }

            IEnumerator OpenSaveMenu()
            {
                // The coroutine ends without opening anything when the menu is already open or the
                // player's control refuses to pause.
                if (saveGameMenu.IsOpen || !player.Control.CanPause())
                {
                    yield break;
                }

                //capture screenshot at end of frame, then open menu
                SaveLoadManager.PrepareScreenshot();
                isWaiting = true;

                yield return null;  

                saveGameMenu.Phonograph = this;
                saveGameMenu.AnimateOpen();
                isWaiting = false;

                // isHolding is cleared again after the wait, since a hold event during the waited
                // frame sets it back to true.
                isHolding = false;
                inputTimer = 0.3f;
            }

            //play feedback that the game was saved
            void PlaySaveFX()
            {
                //awake this to wait for frames
                if (overlayDelayFrames > 0)
                {
                    // enabled is set directly because OnUpdate, which counts the frames down, only
                    // runs while the component is enabled.
                    waitingForFrames = true;
                    frameCount = overlayDelayFrames;
                    enabled = true;
                }
                else
                { 
                    flashController.FlashFromColor(flashColor, flashTime);
                    if (scaleTime)
                    {
                        GameManager.LerpTimeScale(timeScaleDelayAmount, timeScaleDelayTime);
                    }
                }

                // OnActivate fires right away even when the flash itself is deferred.
                OnActivate?.Invoke();
            }
        }
    }
}
