/*
 * Keeps the player's collected readables (documents, books, maps, research notes) and research
 * entries, saves and restores them, and drives the journal viewmodel's open, close and page-turn
 * animations while mirroring its state into a JournalUI window. SetOwner attaches the journal to
 * the owner's world-UI camera and hooks health events. Open and Close start animation sequences
 * whose completion callbacks switch the mode and show or hide the window. While the journal is
 * open and no sequence runs, OnUpdate reads input and picks a target section. OnTurnPageApplyEvent
 * then commits that target and pushes it to the window. Which sections can be shown is a bitmask
 * rebuilt from the readable flags, the key count and the research count.
 */
using Elnevel.Cameras;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Research;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.Languages;
using Elnevel.UI;
using Elnevel.UI.Journal;
using UnityEngine;
using System;
using System.Collections.Generic;
using Elnevel.Animation;

namespace Elnevel.Entity.Items {

    /// <summary>
    /// Acts as both a game-loop component, which may sleep when idle, and a save component under
    /// the load id "journal".
    /// </summary>
    public class PlayerJournal : GameLoopComponent, ISaveComponent {

        /// <summary>
        /// Reported through SaveVersion for every save this component writes.
        /// </summary>
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Serialized save payload: the stored readables in collection order, plus the content id
        /// of the last map viewed.
        /// </summary>
        [System.Serializable]
        private struct StateData {
            public ReadableData[] readables;
            public string lastViewedMapContentId;
        }

        [SerializeField]
        private JournalConfig config;
        public JournalConfig Config { get { return config; } }

        [SerializeField]
        private EntityViewmodel viewmodel;
        public EntityViewmodel Viewmodel { get { return viewmodel; } }


        [SerializeField]
        private Transform controller;
        public float distance = 3;

        [SerializeField]
        private Animator animator;

        [Header("Timing")]
        public float openAnimDelay = 0.3f;
        public float openTime = 0.5f;
        public float closeTime = 0.5f;
        public float focusDelay = 0.1f;
        public float focusTime = 0.2f;
        public float closeDelay = 0.5f;

        [Header("Offset")]
        public Vector3 openOffset = Vector3.zero;
        public Vector3 closeOffset = Vector3.zero;

        public float closeAnimDelay;
        public float openDelay;

        [Header("FX")]
        [SerializeField]
        private SoundSource soundSource;

        [SerializeField]
        private JournalUI window;

        [SerializeField]
        private JournalUI[] windows;

        /// <summary>
        /// Invoked, if set, by OnTurnPageApplyEvent after the pending section is committed and
        /// before the window is refreshed.
        /// </summary>
        private Action OnTurnPageApply;
        /// <summary>
        /// Completion callback handed to the open, close and death sequences. It holds
        /// OnOpenMotionComplete or OnCloseMotionComplete, depending on which motion was started
        /// last.
        /// </summary>
        private Action OnCompleteMotion;

        /// <summary>
        /// These ids are keys into animationSequences, which is built from the config. If an id is
        /// not configured, the matching Play call is skipped.
        /// </summary>
        private const string openSequenceId = "journal_open";
        private const string pageTurnLeftSequenceId = "journal_pageturn_left";
        private const string pageTurnRightSequenceId = "journal_pageturn_right";
        private const string closeSequenceId = "journal_close";
        private const string deathSequenceId = "journal_close_fast";

        /// <summary>
        /// Set at the start of Open, Close and OnOwnerKilled, before the animation runs. It tracks
        /// whether the journal should be open, not whether it is visibly open yet.
        /// </summary>
        private bool isOpen;
        public bool IsOpen { get { return isOpen; } }

        /// <summary>
        /// Set to true once the open motion completes and to false once the close motion completes.
        /// It keeps ShouldSleep from letting the component sleep in between.
        /// </summary>
        private bool isMoving;

        /// <summary>
        /// Set by StartPageturn.
        /// </summary>
        private bool isTurningPage;
        public bool IsTurningPage { get { return isTurningPage; } }

        float animationTimer;
        float animDelay;
        float animDelayTime;
        int targetAnimId;

        /// <summary>
        /// Number of idle open frames in which OnUpdate skips input polling. OnCloseReadableWindow
        /// raises it so the press that closed a readable is not read again as a journal command.
        /// </summary>
        private int inputDelayFrameCount;

        private PlayerEntity owner;
        private PlayerEquipment ownerEquipment;
        private PlayerInventory ownerInventory;

        /// <summary>
        /// Element i is the hotkey for window tab i, so Weapon1 selects tab 0 and Weapon6 selects
        /// tab 5.
        /// </summary>
        private readonly InputActions[] TabInputOrder = new InputActions[]
        {
            InputActions.Weapon1,
            InputActions.Weapon2,
            InputActions.Weapon3,
            InputActions.Weapon4,
            InputActions.Weapon5,
            InputActions.Weapon6
        };

        private Camera targetCamera;

        /// <summary>
        /// Reports false until initialization, because the animation controller is only created in
        /// OnInitialize.
        /// </summary>
        public bool InAnimation { get { return HasInitialized ? animationController.IsRunning : false; } }

        /// <summary>
        /// Selects how OnUpdate reads input. Open is set again whenever the open motion completes
        /// or an examine or readable view closes.
        /// </summary>
        private JournalModes activeMode = JournalModes.Open;
        public JournalModes ActiveMode { get { return activeMode; } }


        /// <summary>
        /// The top-level section currently shown. Sections that have a parent are held in
        /// currentSubSection instead.
        /// </summary>
        private JournalSection currentSection;

        private JournalSection currentSubSection;

        /// <summary>
        /// Pending destinations of a page turn. OnTurnPageApplyEvent commits them and then clears
        /// them.
        /// </summary>
        private JournalSection targetSection;

        private JournalSection targetSubSection;

        /// <summary>
        /// Bitmask of the sections the player may see. UpdateSectionConditionFlags rebuilds it from
        /// scratch, and AllowSection tests it for any overlap.
        /// </summary>
        private JournalSectionFlags allowSectionFlags = JournalSectionFlags.None;

        /// <summary>
        /// Sections in config order, so index i is config entry i. TurnPageSection(int) indexes
        /// this list by tab index.
        /// </summary>
        private List<JournalSection> sectionList = null;

        private Dictionary<string, JournalSection> sectionData = null;

        /// <summary>
        /// Keyed by each config's own SectionFlags. When two configs share flags, the later one
        /// wins.
        /// </summary>
        private Dictionary<JournalSectionFlags, JournalSection> sectionFlagDict = null;

        private bool HasSections { get; set; }

        /// <summary>
        /// Gains one bit for each readable type ever stored through TryAddReadableData.
        /// </summary>
        private ReadableFlags readableFlags;

        /// <summary>
        /// Content ids in the order they were added. This order is used for saving and for
        /// TryGetReadableContentId.
        /// </summary>
        private List<string> readableIdList = null;
        private Dictionary<string, ReadableData> readableDict = null;

        /// <summary>
        /// Map set ids that already have a list element in the window, so each set is listed only
        /// once.
        /// </summary>
        private HashSet<string> mapSetHash = null;

        private List<string> researchIdList = null;
        private Dictionary<string, ResearchData> researchDict = null;
        /// <summary>
        /// Set by AddResearchData. While it is true, OnInitialize keeps the existing research
        /// containers.
        /// </summary>
        private bool HasLoadedResearchData { get; set; }

        private AnimationController animationController = null;

        /// <summary>
        /// Keyed by SequenceId. A duplicate id in the config makes Dictionary.Add throw during
        /// initialization.
        /// </summary>
        private Dictionary<string, AnimationSequence> animationSequences = null;

        /// <summary>
        /// Counts stored readables whose ReadableConfig can be found and whose type is neither Map
        /// nor Research. An entry whose config cannot be resolved counts here and in MapCount for
        /// neither. Both counts need readableDict, which is created in OnInitialize.
        /// </summary>
        public int DocumentCount
        {
            get
            {
                int count = 0;

                foreach (ReadableData readableData in readableDict.Values)
                {
                    if (EntityManager.TryFindEntityType(readableData.entityId, out ReadableConfig readableConfig)
                        && readableConfig.ReadableType != ReadableTypes.Map
                        && readableConfig.ReadableType != ReadableTypes.Research)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        public int MapCount
        {
            get
            {
                int count = 0;

                foreach (ReadableData readableData in readableDict.Values)
                {
                    if (EntityManager.TryFindEntityType(readableData.entityId, out ReadableConfig readableConfig)
                        && readableConfig.ReadableType == ReadableTypes.Map)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        private LanguageManager LanguageManager { get { return GameManager.LanguageManager; } }

        private ResearchManager ResearchManager { get { return GameManager.ResearchManager; } }


        public SoundAsset StoreSound { get { return config.StoreSound; } }

        public TextEntryAsset StoreDocumentPrompt { get { return config.StoreDocumentPrompt; } }

        private ItemExamineWindow examineWindow = null;

        public PlayerEntity Owner { get { return owner; } }

        private MapConfig lastViewedMap = null;
        public MapConfig LastViewedMap { get { return lastViewedMap; } set { lastViewedMap = value; } }

        private string lastViewedMapContentId = null;
        public string LastViewedMapContentId { get { return lastViewedMapContentId; } set {lastViewedMapContentId = value; } }

        public JournalUI JournalUI { get { return window; } }


        #region Save System
        private const string loadId = "journal";
        public string LoadID { get { return loadId; } }
        /// <summary>
        /// Only saves once at least one readable is stored. A last viewed map id on its own is not
        /// written.
        /// </summary>
        public bool ShouldSave { get { return readableDict.Count > 0; } }

        public SaveVersion SaveVersion { get { return saveVersion; } }

        public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }

        /// <summary>
        /// Copies the entries in insertion order by walking readableIdList, so the saved array
        /// lines up with the index order. When nothing is stored, an empty array is written.
        /// </summary>
        public object SaveData()
        {
            int documentsCount = readableIdList.Count;
            var stateData = new StateData { readables = new ReadableData[documentsCount] };
            if (documentsCount > 0)
            {
                for (int i = 0; i < documentsCount; i++)
                {
                    stateData.readables[i] = readableDict[readableIdList[i]];
                }
            }
            stateData.lastViewedMapContentId = this.lastViewedMapContentId;
            return stateData;
        }

        /// <summary>
        /// The cast throws InvalidCastException if dataIn is not a StateData. The dictionary and id
        /// list are cleared. Each entry is then re-added through TryAddReadableData, which rebuilds
        /// the type flags and map-set tracking and adds window list elements. A content id that
        /// appears twice in the save is kept only once.
        /// </summary>
        public void LoadData(object dataIn)
        {
            var stateData = (StateData)dataIn;
            var count = stateData.readables.Length;

            readableDict.Clear();
            readableIdList.Clear();

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var readableData = stateData.readables[i];
                    // Loaded entries take their type from the current ReadableConfig when it can
                    // be found, and otherwise keep the type that was saved.
                    readableData.type = EntityManager.TryFindEntityType(readableData.entityId, out ReadableConfig loadedConfig) ? loadedConfig.ReadableType : readableData.type;

                    // For maps, mapSetId is refreshed from the current MapConfig when it has a
                    // MapSet. Otherwise the saved mapSetId, if any, is kept.
                    if (readableData.type == ReadableTypes.Map)
                    {
                        if (EntityManager.TryFindEntityType(readableData.entityId, out MapConfig mapConfig))
                        {
                            if (mapConfig.MapSet)
                            {
                                readableData.mapSetId = mapConfig.MapSet.EntityId;
                            }
                        }
                    }
                    TryAddReadableData(readableData);
                }
            }

            // lastViewedMap changes only when the restored id resolves to a stored MapConfig.
            // Otherwise it keeps its current value.
            this.lastViewedMapContentId = stateData.lastViewedMapContentId;

            if (TryGetReadable(this.lastViewedMapContentId, out ReadableConfig readableConfig))
            {
                if(readableConfig is MapConfig mapConfig)
                {
                    lastViewedMap = mapConfig;
                }
            }
        }

        #endregion


        #region MAIN

        /// <summary>
        /// Starts with the window closed. It then builds the animation controller around the
        /// viewmodel, indexes the configured sequences, creates the empty readable containers, and
        /// builds the sections last, which initializes the window itself.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (window)
            {
                window.SetWindowOpen(false);
            }


            animationController = new AnimationController(this.viewmodel);
            animationController.SetTransform(controller);
            animationController.SetSoundSource(soundSource);

            animationSequences = new Dictionary<string, AnimationSequence>();
            int sequenceLength = this.config.Animation.Sequences.Length;
            if(sequenceLength > 0)
            {
                for (int i = 0; i < sequenceLength; i++)
                {
                    var sequence = config.Animation.Sequences[i];
                    animationSequences.Add(sequence.SequenceId, sequence);
                }
            }
                

            // An initial capacity of 4 only presizes the containers. They grow as readables are
            // added.
            readableIdList = new List<string>(4);
            readableDict = new Dictionary<string, ReadableData>(4);

            mapSetHash = new HashSet<string>();

            // The containers are created only while no research has been added, so research that
            // is already stored is not replaced.
            if (!HasLoadedResearchData)
            {
                researchIdList = new List<string>(4);
                researchDict = new Dictionary<string, ResearchData>(4);
            }

            CreateSections(this.config.Sections);
        }

        #endregion


        #region UPDATE

        /// <summary>
        /// Input is read only while the journal is open and no sequence is playing. The animation
        /// controller still advances every frame it runs, including after the journal has closed.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (IsOpen && !animationController.IsRunning)
            {
                bool journalInput = false;

                // Each consumed delay frame skips all input, including close and tab keys.
                if (inputDelayFrameCount > 0)
                {
                    inputDelayFrameCount--;
                }
                else
                {

                    // Inventory or Escape counts as the journal's close or back input in every
                    // mode.
                    if (InputManager.WasPressed(InputActions.Inventory)
                        || InputManager.WasPressed(InputActions.Escape))
                    {
                        journalInput = true;
                    }

                    switch (activeMode)
                    {
                        case JournalModes.Open:

                            // Closing is handed to the owner's equipment. The early return also
                            // skips the animation update for this frame.
                            if (journalInput)
                            {
                                owner.Equipment.CloseJournal();
                                return;
                            }
                            else
                            {
                                // Tabs are scanned in order, and the first allowed tab whose
                                // hotkey was pressed wins. For example, if tab 2 is allowed and
                                // Weapon3 is pressed, TurnPageSection is called with tab 2's flags
                                // and the scan stops.
                                if (window)
                                {
                                    int elementNum = 0;
                                    bool foundInputAction = false;

                                    int tabCount = window.TabCount;
                                    JournalSectionFlags sectionFlags = JournalSectionFlags.None;
                                    if (tabCount > 0)
                                    {
                                        while ((!foundInputAction)
                                        && elementNum < tabCount)
                                        {
                                            if (window.TryGetTab(elementNum, out var tab))
                                            {
                                                sectionFlags = tab.SectionFlags;
                                                if (AllowSection(sectionFlags) && InputManager.WasPressed(TabInputOrder[elementNum]))
                                                {
                                                    TurnPageSection(sectionFlags);
                                                    foundInputAction = true;
                                                }
                                            }
                                            elementNum++;
                                        }
                                    }
                                }

                                // Lean left and lean right shift the window's category by -1 and
                                // +1. They are checked even when a tab hotkey was handled in the
                                // same frame.
                                if (InputManager.WasPressed(InputActions.LeanLeft))
                                {
                                    OnInputCategoryShift(-1);
                                }
                                else if (InputManager.WasPressed(InputActions.LeanRight))
                                {
                                    OnInputCategoryShift(+1);
                                }
                            }

                            break;

                        // Close input here only ends the frame early. Leaving this mode goes
                        // through OnCloseReadableWindow.
                        case JournalModes.ExamineReadable:

                            if (journalInput)
                            {
                                return;
                            }

                            break;

                        // Close input closes the examine window, which switches the mode back to
                        // Open.
                        case JournalModes.ExamineItem:

                            if (journalInput)
                            {
                                CloseExamineWindow();
                                return;
                            }
                            break;

                        default:

                            break;
                    }
                }
            }

            if (animationController.IsRunning)
            {
                animationController.Update(deltaTime);
            }
        }

        /// <summary>
        /// Stays awake while the journal is open, a sequence runs, a delay is pending or the open
        /// motion has completed. It sleeps only once every one of these is clear.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (isOpen) { return false; }
            if (animationController.IsRunning) { return false; }

            if (animDelay > 0) { return false; }
            if (isMoving) { return false; }

            return true;
        }

        #endregion


        #region SET

        /// <summary>
        /// Must run before Open, Close or the page-turn calls, because they pass owner.gameObject
        /// to the animation controller. The journal is parented to the owner's world-UI camera and
        /// placed at closeOffset in camera space. The section flags are rebuilt only after
        /// ownerInventory is assigned, because the rebuild reads the key count from it.
        /// </summary>
        public void SetOwner(PlayerEntity player)
        {
            TryInitialize();
            this.owner = player;


            Camera worldUICamera = player.Camera.GetCamera(CameraTypes.WorldUI);
            this.targetCamera = worldUICamera;
            this.transform.SetParent(worldUICamera.transform);
            this.transform.SetPositionAndRotation(worldUICamera.transform.TransformPoint(this.closeOffset), worldUICamera.transform.rotation);

            this.ownerEquipment = player.Equipment;
            this.ownerInventory = player.Equipment.Inventory;

            if (window)
            {
                window.SetJournal(this);
                window.SetWorldCamera(worldUICamera);
            }

            animationController.SetTransformParent(worldUICamera.transform);

            UpdateSectionConditionFlags();

            owner.Health.OnChanged += OnHealthChanged;
            owner.Health.OnKilled += OnOwnerKilled;
        }

        /// <summary>
        /// Shows or hides the viewmodel and window at once, with no animation and no completion
        /// callbacks.
        /// </summary>
        public void SetOpen(bool open)
        {
            this.isOpen = open;

            if (viewmodel)
            {
                viewmodel.gameObject.SetActive(open);
            }

            if (window)
            {
                window.SetWindowOpen(open);
            }
        }

        #endregion

        #region JOURNAL OPEN

        /// <summary>
        /// The window is hidden here and is shown later by OnOpenWindowApplyEvent. If no open
        /// sequence is configured, the mode is left as it was and OnOpenMotionComplete does not
        /// run. isOpen is still set and the component woken.
        /// </summary>
        public void Open()
        {
            TryInitialize();
            if (window)
            {
                window.SetWindowOpen(false);
            }

            if (viewmodel)
            {
                viewmodel.gameObject.SetActive(true);
            }

            // Change viewmodel based on player's beastform
            if (owner)
            {
                if (owner.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm entityBeastForm))
                {
                    if (entityBeastForm.InBeastForm && entityBeastForm.TryGetBeastFormMode(out EntityBeastFormMode mode))
                    {
                        viewmodel.SetSkinGroup(mode.SkinGroup, mode.SkinIndex);
                    }
                    else
                    {
                        viewmodel.ResetSkinGroup();
                    }
                }
            }

            OnCompleteMotion = OnOpenMotionComplete;
            if (TryGetAnimationSequence(openSequenceId, out AnimationSequence openSequence))
            {
                animationController.Play(openSequence, owner.gameObject, null, OnCompleteMotion);
                SetJournalMode(JournalModes.Animation);
            }

            this.isOpen = true;
            Wake();
        }

        /// <summary>
        /// isOpen turns false straight away, so OnUpdate stops reading input while the close
        /// sequence plays. The cleanup happens in OnCloseMotionComplete.
        /// </summary>
        public void Close()
        {
            TryInitialize();

            OnCompleteMotion = OnCloseMotionComplete;
            if (TryGetAnimationSequence(closeSequenceId, out AnimationSequence closeSequence))
            {
                animationController.Play(closeSequence, owner.gameObject, null, OnCompleteMotion);
            }

            this.isOpen = false;
            Wake();
        }
        #endregion

        #region JOURNAL MODES

        public void SetJournalMode(JournalModes mode)
        {
            activeMode = mode;
        }
        #endregion


        public void SetInteractive(bool value)
        {
            if (window)
            {
                window.SetInteractive(value);
            }
        }

        public void SetWindowOpen(bool open)
        {
            if (window)
            {
                window.SetWindowOpen(open);
            }
        }


        #region CONTROLS
        private bool TryGetAnimationSequence(string sequenceId, out AnimationSequence sequence)
        {
            return animationSequences.TryGetValue(sequenceId, out sequence);
        }

        /// <summary>
        /// A direction of zero or more plays the right-turn sequence, and a negative one plays the
        /// left. No completion callback is passed.
        /// </summary>
        public void PlayTurnPageAnimationSequence(int direction)
        {
            string sequenceId = direction >= 0 ? pageTurnRightSequenceId : pageTurnLeftSequenceId;
            if (TryGetAnimationSequence(sequenceId, out AnimationSequence openSequence))
            {
                animationController.Play(openSequence, owner.gameObject, null, null);
            }
        }

        #endregion


        #region SECTION
        /// <summary>
        /// Works in two passes. The first creates a JournalSection for each config, registers it by
        /// id and by flags, and takes its tab index from the window. The second links every
        /// declared subsection to the section created for the entry with the same SectionId. A
        /// duplicate SectionId throws ArgumentException at sectionData.Add.
        /// </summary>
        public void CreateSections(JournalSectionConfig[] sections)
        {
            if (window)
            {
                window.TryInitialize();
            }

            sectionData = new Dictionary<string, JournalSection>();
            sectionFlagDict = new Dictionary<JournalSectionFlags, JournalSection>();

            sectionList = new List<JournalSection>(sections.Length);

            int sectionCount = sections.Length;

            if (sectionCount > 0)
            {
                for (int i = 0; i < sectionCount; i++)
                {
                    JournalSectionConfig section = sections[i];
                    JournalSection journalSection = new JournalSection(section, i, section.SectionFlags);
                    sectionData.Add(section.SectionId, journalSection);

                    // Overwrites instead of adding, so a later config with the same flags replaces
                    // the earlier one in the lookup.
                    if (sectionFlagDict.TryGetValue(section.SectionFlags, out _))
                    {
                        sectionFlagDict[section.SectionFlags] = journalSection;
                    }
                    else
                    {
                        sectionFlagDict.Add(section.SectionFlags, journalSection);
                    }
                    sectionList.Add(journalSection);

                    // A section whose TabIndex has no matching window tab keeps the
                    // JournalSection's own default tab index.
                    if (window.TryGetTab(section.TabIndex, out var tab))
                    {
                        journalSection.SetTabIndex(tab.TabIndex);
                    }
                }

                for (int i = 0; i < sectionCount; i++)
                {
                    JournalSection parentSection = sectionList[i];
                    JournalSectionConfig config = sections[i];

                    int subSectionCount = config.SubSectionCount;
                    for (int j = 0; j < subSectionCount; j++)
                    {
                        var subSection = config.SubSections[j];

                        // Subsection ids with no top-level config entry of their own are skipped.
                        // The parent gets the subsection's flags added, and the child gets its
                        // parent id and the flags declared in the nested config. sectionFlagDict
                        // is not updated, so it still holds the first-pass flags.
                        if (sectionData.TryGetValue(subSection.SectionId, out var section))
                        {
                            parentSection.AddSubSectionFlags(subSection.SectionFlags);
                            section.SetParentSectionId(config.SectionId);
                            section.SetSectionFlags(subSection.SectionFlags);

                            if (window.TryGetTab(subSection.TabIndex, out var tab))
                            {
                                section.SetTabIndex(tab.TabIndex);
                            }
                        }
                    }
                }
            }

            if (window)
            {
                window.SetSectionList(sectionList);
            }

            HasSections = true;
        }

        /// <summary>
        /// Walks sectionList from the current section's tab index in the given direction. It skips
        /// the current section, sections that are not allowed and sections that have a parent, and
        /// stops at the first match, which becomes targetSection. For example, with the current
        /// section at index 1 and direction +1, if index 2 is a subsection and index 3 is allowed,
        /// index 3 is chosen. If there is no current section or no match, nothing happens.
        /// </summary>
        public void TurnPageSection(int direction)
        {
            if(currentSection != null)
            {
                int tabIndex = currentSection.TabIndex + direction;
                JournalSection newSection = currentSection;

                bool foundTarget = false;
                while(!foundTarget && tabIndex >= 0 && tabIndex < sectionList.Count)
                {
                    newSection = sectionList[tabIndex];
                    if(newSection != currentSection
                        && AllowSection(newSection.SectionFlags)
                        && !newSection.HasParentSection)
                    {
                        foundTarget = true;

                        targetSection = newSection;
                        PlayTurnPageAnimationSequence(direction);
                    }

                    tabIndex += direction;
                }

                if (foundTarget)
                {
                    PlayTurnPageAnimationSequence(direction);
                }
            }
        }

        /// <summary>
        /// Ignored while the journal is closed or before the sections exist.
        /// </summary>
        public void TurnPageSection(JournalSectionFlags sectionFlags)
        {
            if (isOpen && HasSections && sectionFlagDict.TryGetValue(sectionFlags, out var section))
            {
                TurnPageSection(section);
            }
        }

        public void TurnPageSection(string sectionId)
        {
            if (isOpen && HasSections && sectionData.TryGetValue(sectionId, out var section))
            {
                TurnPageSection(section);
            }
        }

        /// <summary>
        /// Compares tab indices to choose the turn direction, with ties and first selections
        /// counting as forward. For example, moving from tab 2 to tab 0 gives -1, which plays the
        /// left turn. A section that is already current leaves direction at 0, so no animation
        /// plays and no target is set.
        /// </summary>
        private void TurnPageSection(JournalSection section)
        {
            int direction = 0;

            if (section.HasParentSection)
            {
                if (currentSubSection != section)
                {
                    if (currentSubSection != null)
                    {
                        direction = (section.TabIndex >= currentSubSection.TabIndex) ? 1 : -1;
                    }
                    else
                    {
                        direction = 1;
                    }

                    targetSubSection = section;
                }
            }
            else if (currentSection != section)
            {
                if (currentSection != null)
                {
                    direction = (section.TabIndex >= currentSection.TabIndex) ? 1 : -1;
                }
                else
                {
                    direction = 1;
                }

                targetSection = section;
            }


            if (direction != 0)
            {
                PlayTurnPageAnimationSequence(direction);
            }
        }

        /// <summary>
        /// True when any bit overlaps, so a combined mask passes if any of its parts is allowed.
        /// None always gives false.
        /// </summary>
        public bool AllowSection(JournalSectionFlags sectionFlags)
        {
            return (allowSectionFlags & sectionFlags) != 0;
        }

        /// <summary>
        /// Switches the section immediately, without a page turn. The window does not change until
        /// ApplySection runs.
        /// </summary>
        public void SetSection(string id)
        {
            if (HasSections && sectionData.TryGetValue(id, out var section))
            {
                if (section.HasParentSection)
                {
                    if (currentSubSection != section)
                    {
                        SetSubSection(section);
                    }
                }
                else if (currentSection != section)
                {
                    SetSection(section);
                }
            }
        }

        public void SetSection(JournalSectionFlags sectionFlags)
        {
            if (HasSections && AllowSection(sectionFlags) && sectionFlagDict.TryGetValue(sectionFlags, out var section) && currentSection != section)
            {
                SetSection(section);
            }
        }

        /// <summary>
        /// Chooses a subsection for the new section. The child id remembered on the section is
        /// tried first, then the first allowed subsection in config order. If neither exists, the
        /// current subsection is cleared.
        /// </summary>
        private void SetSection(JournalSection section)
        {
            currentSection = section;
            if (section != null)
            {
                if ((section.HasChildSection && sectionData.TryGetValue(section.ChildSectionId, out JournalSection childSection))
                    || TryGetFirstValidSubSection(section, out childSection))
                {
                    if (currentSubSection != childSection)
                    {
                        SetSubSection(childSection);
                    }
                }
                else
                {
                    currentSubSection = null;
                }
            }
        }

        /// <summary>
        /// Pushes the mode, the section, the subsection and the allowed flags to the window.
        /// Section changes stay invisible until this runs.
        /// </summary>
        private void ApplySection()
        {
            if (window)
            {
                window.SetSection(activeMode, currentSection, allowSectionFlags);
                window.SetSubSection(activeMode, currentSection, currentSubSection, allowSectionFlags);
            }
        }

        /// <summary>
        /// Returns the first configured subsection that was registered and is allowed. If there is
        /// none, the result is null and false.
        /// </summary>
        private bool TryGetFirstValidSubSection(JournalSection section, out JournalSection subSection)
        {
            JournalSectionConfig config = section.Config;
            int subSectionCount = config.SubSectionCount;

            if (subSectionCount > 0)
            {
                for (int i = 0; i < subSectionCount; i++)
                {
                    JournalSectionConfig subSectionConfig = config.SubSections[i];

                    if (sectionData.TryGetValue(subSectionConfig.SectionId, out subSection)
                        && AllowSection(subSection.SectionFlags))
                    {
                        return true;
                    }
                }
            }
            subSection = null;
            return false;
        }

        /// <summary>
        /// The choice is stored on the current section as its child id, so returning to that
        /// section restores the same subsection.
        /// </summary>
        private void SetSubSection(JournalSection section)
        {
            currentSubSection = section;

            if (currentSection != null)
            {
                currentSection.SetChildSectionId(section.SectionId);
            }
        }

        #endregion

        /// <summary>
        /// These manual flag edits last only until UpdateSectionConditionFlags rebuilds the mask,
        /// which happens when readables, items or research are added and when the window opens.
        /// </summary>
        public void AddSectionFlags(JournalSectionFlags flags)
        {
            allowSectionFlags |= flags;
        }

        public void SetSectionFlags(JournalSectionFlags flags)
        {
            allowSectionFlags = flags;
        }

        public void RemoveSectionFlags(JournalSectionFlags flags)
        {
            allowSectionFlags &= ~flags;
        }

        /// <summary>
        /// Status and Diagnosis are always allowed. Files needs any document, book or map, or at
        /// least one key, and each of its subsections needs its own kind. For example, a single map
        /// and no keys gives Status, Diagnosis, Files and Maps. The four research sections depend
        /// on the research dictionary, not on the Research readable flag.
        /// </summary>
        private void UpdateSectionConditionFlags()
        {
            allowSectionFlags = JournalSectionFlags.None;

            allowSectionFlags |= JournalSectionFlags.Status;
            allowSectionFlags |= JournalSectionFlags.Diagnosis;

            // The return value is ignored, and the out value is used as the key count.
            ownerInventory.TryGetKeyCount(out int keyCount);

            if (HasReadableFlags(ReadableFlags.Document)
                || HasReadableFlags(ReadableFlags.Book)
                || HasReadableFlags(ReadableFlags.Map)
                || keyCount > 0)
            {
                allowSectionFlags |= JournalSectionFlags.Files;

                if (HasReadableFlags(ReadableFlags.Document)
                || HasReadableFlags(ReadableFlags.Book))
                {
                    allowSectionFlags |= JournalSectionFlags.Documents;
                }

                if (HasReadableFlags(ReadableFlags.Map))
                {
                    allowSectionFlags |= JournalSectionFlags.Maps;
                }

                if (keyCount > 0)
                {
                    allowSectionFlags |= JournalSectionFlags.Keys;
                }
            }

            if (researchDict.Count > 0)
            {
                allowSectionFlags |= JournalSectionFlags.Research;
                allowSectionFlags |= JournalSectionFlags.Anatomy;
                allowSectionFlags |= JournalSectionFlags.Pathology;
                allowSectionFlags |= JournalSectionFlags.Analysis;
            }
        }

        public bool HasReadableFlags(ReadableFlags flags)
        {
            return (readableFlags & flags) != 0;
        }

        #region DOCUMENTS

        /// <summary>
        /// Looks up by content id only. Map-set grouping does not affect it.
        /// </summary>
        public bool HasReadable(string contentId)
        {
            TryInitialize();

            return readableDict.ContainsKey(contentId);
        }

        /// <summary>
        /// The new entry's index is the number of readables stored before it. Maps in a map set
        /// carry the set's entity id so the window groups them. On success, a pickup message is
        /// logged when the config provides text and the log allows pickups, and the section flags
        /// are rebuilt. A content id that is already stored changes nothing.
        /// </summary>
        public void AddReadable(ReadableEntity readable)
        {
            TryInitialize();

            ReadableConfig readableConfig = readable.Config;
            ReadableTypes readableType = readable.ReadableType;
            string contentId = readable.ContentID;

            ReadableData readableData = new ReadableData
            {
                entityId = readable.EntityId,
                contentId = contentId,
                index = readableIdList.Count,
                type = readableType
            };

            if (readableType == ReadableTypes.Map)
            {
                if (readableConfig is MapConfig mapConfig)
                {
                    if (mapConfig.MapSet)
                    {
                        readableData.mapSetId = mapConfig.MapSet.EntityId;
                    }
                }
            }

            if (TryAddReadableData(readableData))
            {
                if (config.StoreDocumentLogText)
                {
                    ActionLogWindow logWindow = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);
                    if (logWindow.AllowMessage(ActionLogOptions.Pickups))
                    {
                        logWindow.AddLogMessage(config.StoreDocumentLogText, 5.5f, readable.GetLocalizationId());
                        logWindow.OpenWindow();
                    }
                }
                UpdateSectionConditionFlags();
            }
        }

        /// <summary>
        /// Entries are keyed by content id, and a duplicate returns false without any change. On
        /// success the type's flag bit is set and the entry is stored. The window gets a list
        /// element unless the map set is already listed. For example, if maps A and B share set S,
        /// A adds an element under S, while B is stored and returns true with no new element.
        /// </summary>
        private bool TryAddReadableData(ReadableData readableData)
        {
            bool success = false;
            // The window lists an entry under its map set id when it has one, and otherwise under
            // its content id.
            string fileId = readableData.contentId;

            string id = readableData.contentId;
            var readableType = readableData.type;
            bool hasMapSetId = !string.IsNullOrEmpty(readableData.mapSetId);

            if (hasMapSetId)
            {
                fileId = readableData.mapSetId;
            }

            if (readableDict.ContainsKey(id))
            {
                return success;
            }

            ReadableFlags flags = readableType switch
            {
                ReadableTypes.Document => ReadableFlags.Document,
                ReadableTypes.Book => ReadableFlags.Book,
                ReadableTypes.Map => ReadableFlags.Map,
                ReadableTypes.Research => ReadableFlags.Research,
                _ => ReadableFlags.None,
            };

            readableFlags |= flags;
            readableDict[id] = readableData;
            readableIdList.Add(id);

            success = true;

            if (hasMapSetId)
            {
                if (mapSetHash.Contains(readableData.mapSetId))
                {
                    return success;
                }
                else
                {
                    mapSetHash.Add(readableData.mapSetId);
                }
            }

            if (window)
            {
                // Documents and books share the Documents section. A type with no section gets no
                // list element.
                JournalSectionFlags sectionFlags = readableType switch
                {
                    ReadableTypes.Document => JournalSectionFlags.Documents,
                    ReadableTypes.Book => JournalSectionFlags.Documents,
                    ReadableTypes.Map => JournalSectionFlags.Maps,
                    ReadableTypes.Research => JournalSectionFlags.Research,
                    _ => JournalSectionFlags.None,
                };

                if (sectionFlags != JournalSectionFlags.None
                    && sectionFlagDict.TryGetValue(sectionFlags, out var section))
                {
                    window.AddReadableListElement(section, fileId, readableData);
                }
            }

            return success;
        }

        /// <summary>
        /// Ignored while the journal is closed. Nothing happens if the content id is not stored or
        /// its config cannot be found. Otherwise the readable is handed to the owner's interact
        /// component, a map view is reset to its default page, and the mode becomes
        /// ExamineReadable.
        /// </summary>
        public void OpenReadable(string contentId)
        {
            if (!isOpen)
                return;

            TryInitialize();

            if (readableDict.TryGetValue(contentId, out var readableData)
                && EntityManager.TryFindEntityType(readableData.entityId, out ReadableConfig readableConfig))
            {
                owner.Interact.SetReadable(readableConfig, readableData.contentId);

                ReadableWindow window = owner.Interact.ReadableWindow;
                if (window)
                {
                    if (window.CurrentlyActiveUI)
                    {
                        if (window.CurrentlyActiveUI is ReadableMapUI readableMapUI)
                        {
                            readableMapUI.ResetShownPage(false);
                        }
                    }
                }

                SetJournalMode(JournalModes.ExamineReadable);
            }
        }

        /// <summary>
        /// A null or empty id returns false without a lookup. A stored entry whose config no longer
        /// resolves also returns false.
        /// </summary>
        public bool TryGetReadable(string contentId, out ReadableConfig readableConfig)
        {
            TryInitialize();

            if (!string.IsNullOrEmpty(contentId)
                && readableDict.TryGetValue(contentId, out var readableData))
            {
                return EntityManager.TryFindEntityType(readableData.entityId, out readableConfig);
            }
            readableConfig = null;
            return false;
        }

        /// <summary>
        /// The index follows insertion order. An index out of range gives an empty string and
        /// false.
        /// </summary>
        public bool TryGetReadableContentId(int index, out string contentId)
        {
            TryInitialize();

            if (readableIdList.Count > 0 && index >= 0 && index < readableIdList.Count)
            {
                contentId = readableIdList[index];
                return true;
            }
            contentId = string.Empty;
            return false;
        }

        /// <summary>
        /// Has an effect only while the journal is open. The one-frame delay is added to any delay
        /// already pending.
        /// </summary>
        public void OnCloseReadableWindow()
        {
            if (IsOpen)
            {
                SetJournalMode(JournalModes.Open);

                inputDelayFrameCount += 1; // Disable input polling for a single frame
            }
        }
        #endregion

        #region ITEMS
        /// <summary>
        /// Keys items are listed in the Keys section. Items of every other group look up the
        /// section registered under JournalSectionFlags.None instead. The flags are rebuilt in
        /// either case so a first key can unlock Files and Keys.
        /// </summary>
        public void AddItem(InventoryItem item)
        {
            TryInitialize();

            ItemGroups itemGroup = item.ItemGroup;

            JournalSectionFlags sectionFlags = JournalSectionFlags.None;

            if (itemGroup == ItemGroups.Keys)
            {
                sectionFlags = JournalSectionFlags.Keys;
            }

            if (window && sectionFlagDict.TryGetValue(sectionFlags, out var targetSection))
            {
                window.AddItemListElement(targetSection, item);
            }

            UpdateSectionConditionFlags();
        }

        /// <summary>
        /// Needs an owner. The examine window is opened through the inventory controller, and its
        /// close event is routed back here. Control switches to inventory examine, and the mode
        /// switches to ExamineItem.
        /// </summary>
        public void ExamineItem(InventoryItem item)
        {
            if (owner)
            {
                InventoryController controller = ownerInventory.Controller;

                this.examineWindow = controller.OpenWindow(InventoryController.WindowTypes.Examine, item) as ItemExamineWindow;

                if (examineWindow)
                {
                    examineWindow.OnCloseWindow += OnCloseExamineWindow;
                }

                owner.Control.SetControlMode(PlayerControlModes.InventoryExamine);
                SetJournalMode(JournalModes.ExamineItem);
            }
        }

        /// <summary>
        /// Runs the same handler that the window's close event uses, so the mode and control are
        /// restored even when the window closes by this path.
        /// </summary>
        public void CloseExamineWindow()
        {
            ownerInventory.Controller.CloseWindow(InventoryController.WindowTypes.Examine);
            OnCloseExamineWindow();
        }

        /// <summary>
        /// Returns to Open mode and journal control only if the journal is still open.
        /// Unsubscribing keeps repeated examines from stacking handlers, and removing a handler
        /// that is not attached is a no-op.
        /// </summary>
        public void OnCloseExamineWindow()
        {
            if (IsOpen)
            {
                SetJournalMode(JournalModes.Open);
                owner.Control.SetControlMode(PlayerControlModes.Journal);
            }

            if (examineWindow)
            {
                examineWindow.OnCloseWindow -= OnCloseExamineWindow;
            }
        }
        #endregion

        #region RESEARCH

        /// <summary>
        /// An existing id has its data replaced but keeps its list position and gets no new list
        /// element. Only a new id gets a list element. Any research entry enables the four research
        /// sections.
        /// </summary>
        public void AddResearchData(ResearchData researchData)
        {
            TryInitialize();

            string id = researchData.researchId;

            bool added = false;

            if (researchDict.ContainsKey(id))
            {
                researchDict[id] = researchData;
            }
            else
            {
                researchIdList.Add(id);
                researchDict.Add(id, researchData);

                added = true;
            }

            JournalSectionFlags sectionFlags = JournalSectionFlags.Research;

            if (window && sectionFlagDict.TryGetValue(sectionFlags, out var researchSection))
            {
                if (added)
                {
                    window.AddResearchListElement(researchSection, researchData);
                }
            }

            HasLoadedResearchData = true;
            UpdateSectionConditionFlags();
        }

        /// <summary>
        /// Returns false before initialization instead of touching a dictionary that does not yet
        /// exist.
        /// </summary>
        public bool TryGetResearchData(string researchId, out ResearchData researchData)
        {
            if (HasInitialized)
            {
                return researchDict.TryGetValue(researchId, out researchData);
            }
            else
            {
                researchData = null;
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Unlike PlayTurnPageAnimationSequence, a direction of 0 here plays the left-turn
        /// sequence. Only positive values turn right.
        /// </summary>
        public void StartPageturn(int direction)
        {
            string sequenceId = direction > 0 ? pageTurnRightSequenceId : pageTurnLeftSequenceId;

            if (TryGetAnimationSequence(sequenceId, out AnimationSequence animationSequence))
            {
                animationController.Play(animationSequence, owner.gameObject, null, null);
            }

            isTurningPage = true;
        }

        #region INPUT
        /// <summary>
        /// Category shifts reach the window only in Open mode.
        /// </summary>
        private void OnInputCategoryShift(int direction)
        {
            if (activeMode == JournalModes.Open)
            {
                if (window)
                {
                    window.OnInputCategoryChange(direction);
                }
            }
        }
        #endregion


        #region UI/ANIMATOR EVENTS

        /// <summary>
        /// The flags are rebuilt before the default section is picked, because SetSection(flags)
        /// checks AllowSection, and Status is always allowed after the rebuild. Status is chosen
        /// only the first time, when no section has been set. The section is applied before the
        /// window is shown.
        /// </summary>
        public void OnOpenWindowApplyEvent()
        {
            UpdateSectionConditionFlags();
            
            if(currentSection == null)
            {
                SetSection(JournalSectionFlags.Status);
            }

            ApplySection();

            if (window)
            {
                window.SetWindowOpen(true);
            }
        }

        /// <summary>
        /// Clears the callback and sets the mode to Open, which enables input in OnUpdate. isMoving
        /// keeps the component awake.
        /// </summary>
        private void OnOpenMotionComplete()
        {
            isMoving = true;
            OnCompleteMotion = null;
            SetJournalMode(JournalModes.Open);

            if (window)
            {
                window.OnOpenMotionComplete(activeMode);
            }

            Wake();
        }

        /// <summary>
        /// Runs after both a normal close and a death close. It hides the window and viewmodel,
        /// then tells the owner's equipment that the journal has closed.
        /// </summary>
        private void OnCloseMotionComplete()
        {
            isMoving = false;

            if (window)
            {
                window.CloseWindow();
            }

            if (viewmodel)
            {
                viewmodel.gameObject.SetActive(false);
            }

            if (ownerEquipment)
            {
                ownerEquipment.OnJournalClosed();
            }

            Wake();
        }

        /// <summary>
        /// A pending top-level section wins. Its SetSection call also picks a subsection, so a
        /// pending subsection is committed only when no section target exists. With no target at
        /// all, the call only re-applies the current state.
        /// </summary>
        public void OnTurnPageApplyEvent()
        {
            if (targetSection != null)
            {
                SetSection(targetSection);
                targetSection = null;
            }
            else if (targetSubSection != null)
            {
                SetSubSection(targetSubSection);
                targetSubSection = null;
            }

            OnTurnPageApply?.Invoke();
            ApplySection();
        }

        public void OnTurnPageMotionCompleteEvent()
        {

        }

        /// <summary>
        /// The amount is ignored. The window re-applies the current mode so it can refresh its
        /// display.
        /// </summary>
        private void OnHealthChanged(int amount)
        {
            if (window)
            {
                window.ApplyJournalMode(activeMode);
            }
        }

        /// <summary>
        /// Only acts while the journal is open. It plays the fast close sequence with the same
        /// completion as a normal close, and clears isOpen straight away so input stops.
        /// </summary>
        public void OnOwnerKilled(DamageEventInfo damageInfo)
        {
            if (isOpen)
            {
                OnCompleteMotion = OnCloseMotionComplete;

                if (TryGetAnimationSequence(deathSequenceId, out AnimationSequence deathSequence))
                {
                    animationController.Play(deathSequence, owner.gameObject, null, OnCompleteMotion);
                }

                this.isOpen = false;
                Wake();
            }
        }
        #endregion


        /// <summary>
        /// Unhooks the owner's health events subscribed in SetOwner.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (owner)
            {
                owner.Health.OnChanged -= OnHealthChanged;
                owner.Health.OnKilled -= OnOwnerKilled;
            }
        }
    }
}
