using Elnevel.Entity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
    namespace World
    {
        /// <summary>
        /// Selection and highlighting switch this box collider on and off, so the attribute makes
        /// sure one is always present for OnInitialize to fetch.
        /// </summary>
        [RequireComponent(typeof(BoxCollider))]
        public class InteractiveBehaviour : GameLoopComponent, Saving.ISaveComponent
        {
            /*
             * OnTryGameObjectTouch is called by interactive colliders with other objects
             * Because interactive behaviours can hold a target entity, it is likely that a script like
             * a ForceInteractRange will need the entity object instead of the actual interactive behaviour.
             * Because of this, all interactive behaviours will check if they hold a target entity and if so
             * send that out for the OnTryGameObjectTouch.
            */
            public TryProcessGameObject OnTryGameObjectTouch;

            //the entity component that this interactive behaviour is hooked up to
            [SerializeField] private EntityBehaviour targetEntity;

            //renderers to affect when this interactive is selected
            [SerializeField] private Rendering.RendererGroup targetRenderGroup;
            [SerializeField] private bool highlightRenderGroupOnly;

            //index of the renderer group entry to highlight, -1 highlights the whole group
            [SerializeField] private int highlightRenderGroupIndex = -1;

            //allow input for only the mouse scroll wheel to interact with this thing.
            //most business logic uses this info to channel input for only mouse wheel interaction.
            [SerializeField] private bool useMouseWheel;

            //should this be a saved object, used for files such as the level.sav
            [SerializeField] private bool shouldSave;

            //interact priority for this behaviour, lower values are selected over higher values
            //thus, priority 0 > priority 3 for behaviours that are interacting with eachother
            [Tooltip("Determines the interact priority for this behaviour. Lower values are selected over higher values, thus a priority of 0 > 3.")]
            [SerializeField] private int priority;

            //can this be selected when the game first loads. Can be disabled when the player is in a different state (carrying heavy items, etc)
            [SerializeField] private bool canSelect = true;

            //can the player manually select and highlight this with the cursor
            [SerializeField] private bool allowCursorSelect = true;

            /*
             * Delay used for input actions, or generic mouse clicks that go through this
             * This can be used to block the user from mouse-clicking and interacting with certain
             * situations, for example we don't want the player to rapidly mouse click whilst getting up from beds.
            */
            [SerializeField] private float delay;

            /*
             * Delay used for input actions, or generic mouse clicks that go through this. 
             * This is the delay for this object to be clickable again after the delay has elapsed.
             * Has to be larger than 'delay' to be at all effective.
            */
            [SerializeField] private float cooldown;

            //after an interact action was used on this object, be sure to add this select delay
            //this prevents the player from going straight to interacting with other objects.
            [SerializeField] private float playerSelectDelay;

            //the flags for interaction types, which determines what actions are applicable for these types
            //this should match the priorities within the PlayerInteract selected interactive to avoid conflicts.
            [EnumFlag] [SerializeField] private InteractionType interactType;

            //layer mask for objects that can interact with this
            [SerializeField] private LayerMask touchLayer;

            //colliders that will be ignored from triggering interactions
            //this currently just stops the local player's collider from interacting with this when selected.
            [SerializeField] private Collider[] ignoreColliders;

            //if targetEntity is set, we can choose to override the collider size with what is set in the entity's model
            //since most models are made to exactly fit a collider + highlight thickness border offset.
            [SerializeField] private bool conformEntityBounds;

            //all actions this interactive can perform
            [Header("Events")]
            [SerializeField] private InteractionAction[] InputActions;
            /// <summary>
            /// Runtime state; only isSelectable goes into saves, the timers and flags start over on
            /// every load.
            /// </summary>
            private bool isSelected;
            private bool isSelectable = true;
            private bool isBeingUsed;
            private bool isDelayed;
            private bool shouldConformToBounds;
            private bool hasCachedCollider;
            private float useTimer;
            private float delayTimer;
            private float cooldownTimer;
            private float selectionDelayTimer;

            //events used outside the normal action flow, using a delay
            private InteractionEvent delayEvent;

            [SerializeField] private UnityEvent<GameObject> OnGameObjectTouch;
            private InteractionType lastInteractType;
            private GameObject lastInstigator;

            private BoxCollider boxCol;

            private List<InteractionAction> dynamicActionList;

            const string loadId = "interactive";

            /// <summary>
            /// A positive select delay hides this from selection even while isSelectable is true.
            /// </summary>
            public bool IsSelectable => isSelectable && selectionDelayTimer <= 0.0f;
            public bool AllowCursorSelect => allowCursorSelect;
            public bool IsBeingUsed => isBeingUsed;
            public bool UseMouseWheel => useMouseWheel;
            public int ActionCount => InputActions == null ? 0 : InputActions.Length;
            public int DynamicActionCount { get; private set; }
            public int Priority
            {
                set { priority = value; }
                get { return priority; }
            }
            /// <summary>
            /// Setting this also enables the component, so OnUpdate runs and counts the delay down
            /// to zero.
            /// </summary>
            public float SelectDelayTimer
            {
                set
                {
                    selectionDelayTimer = value;
                    enabled = true;
                }
                get { return selectionDelayTimer; }
            }
            public BoxCollider Hitbox
            {
                get { return boxCol; }
                set { boxCol = value; }
            }
            public Collider[] IgnoreColliders => ignoreColliders;
            public EntityBehaviour TargetEntity 
            {
                get { return targetEntity; }
                set { targetEntity = value; }
            }
            /// <summary>
            /// Set by the first SetSelectable call; if LoadData has already restored a saved value,
            /// Start leaves it in place.
            /// </summary>
            private bool HasSetup { get; set; }
            private bool HasCachedDynamicActions { get; set; }
            private SettingsManager SettingsManager => GameManager.SettingsManager;

            public string LoadID => loadId;
            /// <summary>
            /// Saved only when the selectable state differs from the inspector default or the
            /// object is selected, so untouched props add nothing to the save file.
            /// </summary>
            public bool ShouldSave => shouldSave && (isSelectable != canSelect || isSelected);

            static Saving.SaveVersion saveVersion = new Saving.SaveVersion(0, 0, 0);
            public Saving.SaveVersion SaveVersion => saveVersion;
            public Saving.SaveComponentFlags SaveFlags => Saving.SaveComponentFlags.None;
            private struct StateData
            {
                public bool selectable;
            }
            /// <summary>
            /// Stores only the selectable flag; selection, timers and dynamic actions are rebuilt
            /// at runtime.
            /// </summary>
            public object SaveData()
            {
                StateData sd = new StateData();
                sd.selectable = isSelectable;
                return sd;
            }
            public void LoadData(object dataIn)
            {
                // Assumes the data came from SaveData above; any other type makes this unboxing
                // cast throw.
                var sd = (StateData)dataIn;
                SetSelectable(sd.selectable);
            }

            /// <summary>
            /// The collider is cached before registering with the save system, because LoadData
            /// calls SetSelectable, which needs boxCol.
            /// </summary>
            protected override void OnInitialize()
            {
                boxCol = GetComponent<BoxCollider>();
                hasCachedCollider = true;

                // With a target entity, the save component is registered under that entity as well
                // as this game object.
                if (targetEntity)
                {
                    Saving.SaveLoadManager.AddSaveComponent(this.gameObject, targetEntity, this);
                    return;
                }
                
                Saving.SaveLoadManager.AddSaveComponent(this.gameObject, this);
            }

            void Start()
            {
                //Now that we're sure that the level data is initialized, we can use the select value from the level data
                if (!HasSetup)
                {
                    // Falls back to the inspector default only when no load has already set the
                    // state.
                    SetSelectable(canSelect);
                }
            }

            protected override void OnUpdate(float deltaTime)
            {
                //Handle input selection timer
                if (selectionDelayTimer > 0.0f)
                    selectionDelayTimer -= deltaTime;

                //Handle cooldown timer
                if (cooldownTimer > 0.0f)
                    cooldownTimer -= deltaTime;

                //Handle delay timer
                if (isDelayed)
                {
                    // Timers count down until they reach zero or below, so a timer can finish
                    // slightly negative, for example 0.05 - 0.1 = -0.05; the checks use > 0 and <=
                    // 0 for that reason.
                    if (delayTimer > 0.0f)
                    {
                        delayTimer -= deltaTime;

                        //invoke the event when delay is finished
                        if (delayTimer <= 0.0f)
                        {
                            // Fires once, on the frame the delay runs out, and passes the last
                            // instigator that was stored.
                            delayEvent?.Invoke(lastInstigator);
                            isDelayed = false;
                        }
                    }
                }
            }

            /// <summary>
            /// Keeps the component awake while the select delay, cooldown or pending delay is
            /// running, so OnUpdate can count them down.
            /// </summary>
            protected override bool ShouldSleep()
            {
                if (selectionDelayTimer > 0.0f)
                {
                    return false;
                }

                if (cooldownTimer > 0.0f)
                {
                    return false;
                }

                if (isDelayed)
                {
                    return false;
                }

                //we should only be awake when our delay timers are active
                return true;
            }

            public void SetTargetRendererGroup(Rendering.RendererGroup target)
            {
                targetRenderGroup = target;
            }

            /// <summary>
            /// TryInitialize runs first, so this is safe before OnInitialize, for example when a
            /// save load reaches it early; the collider follows the flag, so an unselectable prop
            /// stops taking raycasts and triggers.
            /// </summary>
            public void SetSelectable(bool selectable)
            {
                TryInitialize();

                this.isSelectable = selectable;
                boxCol.enabled = isSelectable;
                HasSetup = true;
            }

            public bool CanSelect(GameObject instigator)
            {
                // The same check appears in Select; keep the two the same, or a prop could be
                // highlighted that CanSelect turns down.
                if (!isSelectable || selectionDelayTimer > 0.0f)
                {
                    return false;
                }

                //if the player is trying to select the object that holds the targetEntity, let that entitybehaviour decide if it can be selected
                //otherwise, getting the model from any other object will grant players locational knowledge of the object and is considered an exploit
                if (targetEntity && !targetEntity.CanInputSelect(instigator))
                {
                    return false;
                }

                return true;
            }

            public void Select(GameObject instigator)
            {
                if (!isSelectable || selectionDelayTimer > 0.0f)
                {
                    return;
                }

                isSelected = true;

                if (targetEntity)
                {
                    targetEntity.OnInputSelect(instigator);
                }

                if (targetRenderGroup)
                {
                    // An index of -1 highlights the whole group; any other value highlights only
                    // that entry.
                    if(highlightRenderGroupIndex != -1)
                    {
                        targetRenderGroup.SetHighlight(highlightRenderGroupIndex, true);
                    }
                    else
                    {
                        targetRenderGroup.SetHighlight(true);
                    }
                }
            }

            public void Deselect(GameObject instigator)
            {
                isSelected = false;
                useTimer = 0.0f;

                if (targetEntity)
                {
                    targetEntity.OnInputDeselect(instigator);
                }

                if (targetRenderGroup)
                {
                    // Turns off the whole group even if only one index was highlighted.
                    targetRenderGroup.SetHighlight(false);
                }
            }

            public void SetSelection(GameObject instigator, bool selection)
            {
                if(selection)
                {
                    Select(instigator);
                }
                else
                {
                    Deselect(instigator);
                }
            }

            //set a selection cooldown from procedural mechanics, like hover boards
            public void SetSelectionDelay(float delayTime, bool conformToBounds)
            {
                // Unlike the SelectDelayTimer setter, this wakes the component through Wake and
                // does not touch enabled.
                selectionDelayTimer = delayTime;

                shouldConformToBounds = conformToBounds;
                Wake();
            }

            public void SetHighlight(GameObject instigator, bool active)
            {
                SetHighlight(instigator, active, SettingsManager.HighlightColor, SettingsManager.HighlightBrightness);
            }

            public void SetHighlight(GameObject instigator, bool active, Color color, float brightness)
            {
                if (targetEntity)
                {
                    if(targetEntity.Model)
                    {
                        // With highlightRenderGroupOnly set, the entity model is never
                        // highlighted, only the render group.
                        if(!highlightRenderGroupOnly)
                        {
                            targetEntity.Model.SetHighlight(active, color, brightness);
                        }
                    }
                }

                if(targetRenderGroup)
                {
                    if(highlightRenderGroupIndex != -1)
                    {
                        targetRenderGroup.SetHighlight(highlightRenderGroupIndex, active, color, brightness);
                    }
                    else
                    {
                        targetRenderGroup.SetHighlight(active, color, brightness);
                    }
                }
            }

            //used for dynamic interactives, these details will not be saved and will reset after level is changed.
            public void AddInputEvent(Input.InputParams input, InteractionEvent OnAction)
            {
                // The list is created on first use; ClearDynamicActionList skips it until then.
                if(!HasCachedDynamicActions)
                {
                    dynamicActionList = new List<InteractionAction>();
                    HasCachedDynamicActions = true;
                }

                InteractionAction action = new InteractionAction(input, OnAction);
                dynamicActionList.Add(action);
                // The count is tracked apart from the list and drives the loop below, so it has to
                // match dynamicActionList.Count.
                DynamicActionCount++;
            }

            public void ClearDynamicActionList()
            {
                dynamicActionList?.Clear();
                DynamicActionCount = 0;
            }

            //channel the input(s) to be used if it matches the current input action
            public void OnPlayerInteractInput(Players.PlayerInteract instigator)
            {
                if (!isSelectable)
                {
                    return;
                }

                // A running cooldown blocks all actions, static and dynamic alike.
                if(cooldownTimer > 0.0f)
                {
                    return;
                }

                bool hasActivated = false;
                InteractionAction action;

                //are there any 'pre-built' interactions for this object?
                int interactCount = InputActions.Length;
                // Every action whose input is active fires in the same call; one press can run
                // several actions.
                if (interactCount > 0)
                {
                    for (int i = 0; i < interactCount; ++i)
                    {
                        action = InputActions[i];
                        if (Input.InputManager.IsActive(action.input))
                        {
                            action.OnAction?.Invoke(instigator.Transform);
                            hasActivated = true;
                        }
                    }
                }

                //if there are dynamic input events, check those too
                if (DynamicActionCount > 0)
                {
                    for (int i = 0; i < DynamicActionCount; ++i)
                    {
                        action = dynamicActionList[i];
                        if (Input.InputManager.IsActive(action.input))
                        {
                            action.OnAction?.Invoke(instigator.Transform);
                            hasActivated = true;
                        }
                    }
                }

                if(hasActivated)
                {
                    // With a cooldown of 0 or less, no cooldown is set and actions can fire again
                    // on the next input.
                    if(cooldown > 0.0f)
                    {
                        cooldownTimer = cooldown;
                        Wake();
                    }

                    //if an action made this unselectable, delay the player's next selection
                    if (!isSelectable)
                    {
                        // Delays the player's next selection only when an action just made this
                        // prop unselectable.
                        instigator.SetDelay(playerSelectDelay);
                    }
                }
            }

            public void ClearInteract()
            {
                isBeingUsed = false;
                useTimer = 0.0f;
            }

            //this function checks if we the gameobject we're touching has an entity,
            //since we like to use meshes without colliders in the world
            //but we test for colliders instead of entities
            void ProcessGameObjectTouch(GameObject gameObject, Collider collider)
            {
                // Only objects on the touch layers touch this, and never the ignored colliders.
                if (!LayerHelper.Contains(touchLayer, gameObject) || System.Array.IndexOf(ignoreColliders, collider) >= 0)
                {
                    return;
                }

                // Touches on another interactive are passed on as its target entity, so listeners
                // receive the entity and not the collider object.
                if (gameObject.TryGetComponent<InteractiveBehaviour>(out var io))
                {
                    if(io.TargetEntity)
                    {
                        gameObject = io.TargetEntity.gameObject;
                    }
                }

                OnTryGameObjectTouch?.Invoke(gameObject);
            }

            //this is for when we collide with another object
            private void OnCollisionEnter(Collision collision)
            {
                ProcessGameObjectTouch(collision.gameObject, collision.collider);
            }

            //for when we are touching other colliders *cough* *cough* the player
            //these physical interactions can be enabled or disabled as this might cause unnecessary player interruption
            private void OnTriggerEnter(Collider other)
            {
                ProcessGameObjectTouch(other.gameObject, other);
            }

            protected override void OnPreDestroy()
            {
                // Takes this object out of the save system before it is destroyed.
                Saving.SaveLoadManager.RemoveSaveObject(gameObject);
            }
        }
    }
}
