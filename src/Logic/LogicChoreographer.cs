/*
 * Runs a scripted conversation among a set of entities. Play gathers the configured targets and
 * linked entities, checks that each can take part, and gives each AI's converse task the
 * participant list before playing dialogue nodes one at a time. PlayNode makes the node's speaker
 * talk toward its speaker target while the other AIs listen, and fires the matching OnSequence
 * start events. OnUpdate moves the run forward each frame: it holds off while any target is alert,
 * scanning or still walking, cancels if a target becomes invalid, and waits for the speech and any
 * end delays before playing the next node or completing. Progress, timers, the remaining node
 * queue and the participants' save ids go through the save system, and a restored mid-run state
 * replays its current node.
 */
using System.Collections.Generic;
using Elnevel.AI;
using Elnevel.AI.Dialogue;
using Elnevel.AI.Tasks;
using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Logic
{
    /// <summary>
    /// ShouldSleep returns false only while running or waiting to start, so every path that begins
    /// or resumes work calls Wake to get OnUpdate ticking again.
    /// </summary>
    public class LogicChoreographer : GameLoopComponent, ISaveComponent
    {
        [SerializeField] private DialogueConfig dialogue;
        [SerializeField] private DialogueNodeOrder dialogueOrder;
        /// <summary>
        /// Compared against a target's current conversation priority in IsValidParticipant and
        /// given to the speaker via SetDialoguePriority. For example, with priority 3, a target
        /// already conversing at priority 1 is rejected because 3 &gt; 1. Cancel only cancels
        /// conversations whose priority equals this value.
        /// </summary>
        [SerializeField] private int priority;
        /// <summary>
        /// Node index used by the parameterless Play, which is also what a deferred start calls
        /// when it finally runs.
        /// </summary>
        [SerializeField] private int sequenceStart;
        /// <summary>
        /// Entries here come first in activeTargets, followed by the link entities. A node's
        /// speakerIndex and speakerTargetIndex index into that combined list, and null entries are
        /// skipped, so later indices shift down.
        /// </summary>
        [SerializeField] private EntityBehaviour[] targets;
        [SerializeField] private AIEntityLink[] links;
        /// <summary>
        /// When set, each node hands this transform to every AI converse task as its look target.
        /// </summary>
        [SerializeField] private AimTarget lookTarget;
        /// <summary>
        /// When true, Play tells each AI's search task to ignore searching for the duration.
        /// </summary>
        [SerializeField] private bool ignoreSearch;
        /// <summary>
        /// When true, Play clears each active AI's pending converse actions before the wait and
        /// validity checks run.
        /// </summary>
        [SerializeField] private bool cancelConversationsOnPlay;

        [Header("Events")]
        [SerializeField] private bool playCompleteEventsOnCancelled;
        [SerializeField] private UnityEvent OnStart;
        /// <summary>
        /// Entries are keyed by node index. OnStart and OnActivate fire in PlayNode, and OnComplete
        /// fires in OnUpdate once the speaker finishes, adding exitTimeDelay to the pause. Several
        /// entries with the same index all fire, and their delays add up.
        /// </summary>
        [SerializeField] private LogicChoreographyEvent[] OnSequence;
        [SerializeField] private UnityEvent OnCancelled;
        [SerializeField] private UnityEvent OnComplete;

        /// <summary>
        /// True plays nodes in index order up to GetNodeMaxCount. False fills nodeIndexList and
        /// lets the dialogue pick each node via dialogueOrder, and a run then ends after one node.
        /// </summary>
        [SerializeField] private bool playSequentially = true;
        /// <summary>
        /// -1 means the dialogue's last node. Any other value is the last node index played,
        /// inclusive.
        /// </summary>
        [SerializeField] private int sequenceEnd = -1;

        /// <summary>
        /// Seconds to hold after the targets stop being busy before a deferred start or a paused
        /// run continues.
        /// </summary>
        private const float waitResumeTime = 2.5f;
        private bool hasPlayed;
        /// <summary>
        /// Set whenever ShouldWait reported a busy target, either before starting or mid-run. It
        /// keeps the component awake so OnUpdate can retry.
        /// </summary>
        private bool waitForPlay;
        /// <summary>
        /// Set by PlayNode when a speaker is assigned, and cleared in OnUpdate once that speaker
        /// stops talking.
        /// </summary>
        private bool waitToFinishSpeaking;
        private bool overridingHeadOffset;
        /// <summary>
        /// Shared countdown in seconds for node end delays, sequence exit delays and the resume
        /// wait.
        /// </summary>
        private float delayTimer;
        private float runTimer;
        /// <summary>
        /// Index of the current dialogue node. In PlayClipAsNode mode it is also the clip index
        /// sent to the speaker.
        /// </summary>
        private int nodeIndex;
        private int speakerIndex;
        /// <summary>
        /// Queue of node indices still to play in non-sequential mode. It is allocated together
        /// with activeTargets, and HasCachedNodeTargets marks that both exist.
        /// </summary>
        private List<int> nodeIndexList;
        private List<EntityBehaviour> activeTargets;
        /// <summary>
        /// The entity that speaks the current node. OnUpdate polls its converse task or vocal
        /// channel to tell when the line is done.
        /// </summary>
        private EntityBehaviour currentTarget;
        /// <summary>
        /// The last node played. In PlayClipAsNode mode the same instance is cleared and reused for
        /// every clip.
        /// </summary>
        private DialogueNode currentNode;
        private LogicStates state;
        /// <summary>
        /// The entity the speaker's head IK aims at on HeadOnly nodes. While it is set, completion
        /// blends IK and bone offsets out over 0.5 seconds instead of instantly.
        /// </summary>
        private EntityBehaviour speakerLookTarget;

        private static Saving.SaveVersion saveVersion = new Saving.SaveVersion(0, 0, 0);
        /// <summary>
        /// Snapshot of a run. Participants are stored as save ids and resolved back to entities on
        /// load, and targetIds keeps the same order as activeTargets.
        /// </summary>
        public struct StateData
        {
            public bool played;
            public bool waiting;
            public bool waitForPlay;
            public bool cancelled;
            public float delay;
            public float timer;
            public int sequence;
            public int speaker;
            public int state;
            public int[] nodes;
            public SaveObjectId targetId;
            public SaveObjectId[] targetIds;
        }
        private const string loadID = "logic_choreographer";

        public bool IsRunning => state == LogicStates.Running;
        public bool IsPaused => state == LogicStates.Paused;
        public LogicStates CurrentState => state;
        public bool HasPlayed => hasPlayed;
        /// <summary>
        /// Becomes true the first time FindTargets or LoadData allocates activeTargets and
        /// nodeIndexList. Code that touches those lists checks it first.
        /// </summary>
        private bool HasCachedNodeTargets { get; set; }
        /// <summary>
        /// Reports 0 until the lists exist, so SaveData can size its node array before any Play has
        /// run.
        /// </summary>
        private int NodeCount => HasCachedNodeTargets ? nodeIndexList.Count : 0;

        public Saving.SaveVersion SaveVersion => saveVersion;
        public string LoadID => loadID;
        /// <summary>
        /// Nothing is written until the choreography has played or its state differs from the
        /// enum's zero value.
        /// </summary>
        public bool ShouldSave => hasPlayed || state != default(LogicStates);
        public Saving.SaveComponentFlags SaveFlags => Saving.SaveComponentFlags.None;

        /// <summary>
        /// Copies the scalar state directly and converts object references to save ids. Participant
        /// ids are only recorded while running or paused, since only those states need them on
        /// load.
        /// </summary>
        public object SaveData()
        {
            var data = new StateData()
            {
                played = hasPlayed,
                waiting = waitToFinishSpeaking,
                waitForPlay = waitForPlay,
                delay = delayTimer,
                timer = runTimer,
                sequence = nodeIndex,
                speaker = speakerIndex,
                state = (int)state,
                nodes = new int[NodeCount]
            };

            if (HasCachedNodeTargets && (state == LogicStates.Running || state == LogicStates.Paused))
            {
                // A current target without a save id leaves targetId at its default.
                SaveObjectId id;
                if (currentTarget && SaveLoadManager.TryGetGameObjectSaveId(currentTarget.gameObject, out id))
                {
                    data.targetId = id;
                }
                int count = activeTargets.Count;
                data.targetIds = new SaveObjectId[count];
                for (int i = 0; i < count; i++)
                {
                    // Entries that have no save id still get a default slot, so every position
                    // lines up with activeTargets.
                    if (SaveLoadManager.TryGetGameObjectSaveId(activeTargets[i].gameObject, out id))
                    {
                        data.targetIds[i] = id;
                    }
                    else
                    {
                        data.targetIds[i] = default(SaveObjectId);
                    }
                }
            }
            else
            {
                // Completed, interrupted or never-started runs store an empty id array.
                data.targetIds = new SaveObjectId[0];
            }

            // The node queue is only copied in non-sequential mode. In sequential mode the array
            // stays at its zero-filled NodeCount length.
            if (!playSequentially && NodeCount > 0)
            {
                for (int i = 0; i < nodeIndexList.Count; i++)
                {
                    data.nodes[i] = nodeIndexList[i];
                }
            }
            return data;
        }

        /// <summary>
        /// Restores the saved fields, rebuilds the node queue, and for a running or paused state
        /// re-resolves every participant and replays the current node. If any participant can't be
        /// resolved, the run is cancelled.
        /// </summary>
        public void LoadData(object dataIn)
        {
            if (dataIn is StateData)
            {
                var data = (StateData)dataIn;
                hasPlayed = data.played;
                waitForPlay = data.waitForPlay;
                waitToFinishSpeaking = data.waiting;
                delayTimer = data.delay;
                runTimer = data.timer;
                nodeIndex = data.sequence;
                speakerIndex = data.speaker;
                state = (LogicStates)data.state;

                // A load can arrive before Play ever ran, so the lists may need allocating here.
                if (!HasCachedNodeTargets)
                {
                    activeTargets = new List<EntityBehaviour>();
                    nodeIndexList = new List<int>();
                    HasCachedNodeTargets = true;
                }
                else
                {
                    nodeIndexList.Clear();
                }

                if (!playSequentially)
                {
                    if (data.nodes != null)
                    {
                        for (int i = 0; i < data.nodes.Length; i++)
                        {
                            nodeIndexList.Add(data.nodes[i]);
                        }
                    }
                    else
                    {
                        // With no saved queue, it refills from nodeIndex up to but excluding
                        // GetNodeMaxCount(). For example, nodeIndex 2 and a maximum of 5 give 2, 3
                        // and 4.
                        for (int i = nodeIndex; i < GetNodeMaxCount(); i++)
                        {
                            nodeIndexList.Add(i);
                        }
                    }
                }

                if (state == LogicStates.Running || state == LogicStates.Paused)
                {
                    GameObject targetObject;
                    EntityBehaviour target;
                    // If the saved current target can't be found, currentTarget is null, and the
                    // speaking wait then falls through to the next node.
                    if (SaveLoadManager.TryFindGameObject(data.targetId, out targetObject) && targetObject.TryGetComponent<EntityBehaviour>(out target))
                    {
                        currentTarget = target;
                    }
                    else
                    {
                        currentTarget = null;
                    }

                    bool allFound = true;
                    activeTargets = new List<EntityBehaviour>();
                    if (data.targetIds != null)
                    {
                        int count = data.targetIds.Length;
                        for (int i = 0; i < count; i++)
                        {
                            // Each saved participant must resolve to a game object with an
                            // EntityBehaviour that still passes IsValidParticipant. The first
                            // failure stops the scan.
                            if (SaveLoadManager.TryFindGameObject(data.targetIds[i], out targetObject) && targetObject.TryGetComponent<EntityBehaviour>(out target) && IsValidParticipant(target))
                            {
                                activeTargets.Add(target);
                            }
                            else
                            {
                                allFound = false;
                                break;
                            }
                        }

                        if (allFound)
                        {
                            // Converse tasks are rebuilt on load, so each AI gets the restored
                            // participant list again.
                            for (int i = 0; i < activeTargets.Count; i++)
                            {
                                AIEntity ai = activeTargets[i] as AIEntity;
                                AIConverseTask converseTask;
                                if (ai && ai.HasComponent(AIComponentFlags.Think) && ai.Think.TryGetConverseTask(out converseTask))
                                {
                                    converseTask.SetParticipants(activeTargets);
                                }
                            }

                            // Sequential mode restarts the saved node from its beginning.
                            // Non-sequential mode pulls the next entry from the restored queue
                            // instead.
                            if (playSequentially)
                            {
                                DialogueNode node;
                                if (dialogue.TryGetNode(nodeIndex, out node))
                                {
                                    PlayNode(node);
                                }
                            }
                            else if (nodeIndexList.Count > 0)
                            {
                                PlayNextNode();
                            }
                            Wake();
                        }
                        else
                        {
                            Cancel();
                        }
                    }
                    else
                    {
                        Cancel();
                    }
                }
                Wake();
            }
        }

        protected override void OnInitialize()
        {
            // Registration here is matched by the removal in OnPreDestroy, which only runs once
            // initialized.
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }

        public void Play()
        {
            // Stores sequenceStart in the field before delegating, so the overload starts from it.
            nodeIndex = sequenceStart;
            Play(nodeIndex);
        }

        /// <summary>
        /// Does nothing when no targets or links are configured. When a target is busy, it defers
        /// by setting waitForPlay, and the retry in OnUpdate calls the parameterless Play, so a
        /// deferred start begins at sequenceStart rather than the index passed here. If any
        /// participant is invalid, it returns without changing state.
        /// </summary>
        public void Play(int nodeIndex)
        {
            // Only becomes true when at least one non-null, active target is found. Otherwise the
            // call leaves the state unchanged.
            bool hasParticipant = false;
            if (FindTargets())
            {
                if (cancelConversationsOnPlay && activeTargets.Count > 0)
                {
                    foreach (EntityBehaviour target in activeTargets)
                    {
                        if (target && target.gameObject.activeSelf)
                        {
                            AIEntity ai = target as AIEntity;
                            AIConverseTask converseTask;
                            if (ai && ai.HasComponent(AIComponentFlags.Think) && ai.Think.TryGetConverseTask(out converseTask))
                            {
                                converseTask.ClearActionsBeforeNewConversation();
                            }
                        }
                    }
                }

                if (ShouldWait())
                {
                    waitForPlay = true;
                    Wake();
                    return;
                }

                if (!AllowPlay())
                {
                    return;
                }

                // Every active AI gets the full participant list, including itself, so listeners
                // and the speaker share one group.
                if (activeTargets.Count > 0)
                {
                    foreach (EntityBehaviour target in activeTargets)
                    {
                        if (target && target.gameObject.activeSelf)
                        {
                            AIEntity ai = target as AIEntity;
                            if (ai && ai.HasComponent(AIComponentFlags.Think))
                            {
                                AIConverseTask converseTask;
                                if (ai.Think.TryGetConverseTask(out converseTask))
                                {
                                    converseTask.SetParticipants(activeTargets);
                                }
                                AISearchTask searchTask;
                                if (ignoreSearch && ai.Think.TryGetSearchTask(out searchTask))
                                {
                                    searchTask.SetSearchIgnore(ignoreSearch);
                                }
                            }
                            // Non-AI entities also count as participants, even though they get no
                            // converse setup.
                            hasParticipant = true;
                        }
                    }
                }
            }

            if (hasParticipant)
            {
                // The parameter shadows the field, so it is assigned explicitly here.
                this.nodeIndex = nodeIndex;
                state = LogicStates.Running;
                OnStart?.Invoke();
                if (playSequentially)
                {
                    // In clip mode one synthetic node carrying the dialogue's sound asset is
                    // reused, and PlayNode picks the clip by nodeIndex.
                    if (dialogue.PlayClipAsNode)
                    {
                        if (currentNode != null)
                        {
                            currentNode.Clear();
                        }
                        else
                        {
                            currentNode = new DialogueNode() { asset = dialogue.SoundAsset };
                        }
                        PlayNode(currentNode);
                    }
                    else
                    {
                        DialogueNode node;
                        if (dialogue.TryGetNode(nodeIndex, out node))
                        {
                            PlayNode(node);
                        }
                    }
                }
                else
                {
                    // The queue is only filled when empty, inclusive of the maximum. For example,
                    // nodeIndex 1 and a maximum of 3 queue 1, 2 and 3. Entries left from earlier
                    // calls are played first.
                    if (nodeIndexList.Count <= 0)
                    {
                        int maxCount = GetNodeMaxCount();
                        if (nodeIndex <= maxCount)
                        {
                            for (int i = nodeIndex; i <= GetNodeMaxCount(); i++)
                            {
                                nodeIndexList.Add(i);
                            }
                        }
                    }
                    if (nodeIndexList.Count > 0)
                    {
                        PlayNextNode();
                    }
                }
                Wake();
            }
        }

        /// <summary>
        /// Ignored while running. Paused, completed or interrupted choreographies restart from
        /// sequenceStart.
        /// </summary>
        public void PlayNoInterrupt()
        {
            if (IsRunning)
            {
                return;
            }
            Play();
        }

        /// <summary>
        /// Rebuilds activeTargets from targets and then links, skipping null entries. It returns
        /// true whenever either array has slots, even if every slot is empty, and it never touches
        /// nodeIndexList.
        /// </summary>
        private bool FindTargets()
        {
            if (HasCachedNodeTargets)
            {
                activeTargets.Clear();
            }
            else
            {
                activeTargets = new List<EntityBehaviour>();
                nodeIndexList = new List<int>();
                HasCachedNodeTargets = true;
            }

            if (targets.Length != 0 || links.Length != 0)
            {
                EntityBehaviour target;
                for (int i = 0; i < targets.Length; i++)
                {
                    target = targets[i];
                    if (target)
                    {
                        activeTargets.Add(target);
                    }
                }
                for (int i = 0; i < links.Length; i++)
                {
                    target = links[i].EntityBehaviour;
                    if (target)
                    {
                        activeTargets.Add(target);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if any AI target is alert above its threshold, is in a search's initial
        /// scan or exit, or is still walking. Walking counts when it has a goal, a positive speed
        /// and a path remaining beyond the stopping distance plus 0.5. For example, with a stopping
        /// distance of 1, a remaining 1.6 waits but 1.4 does not.
        /// </summary>
        private bool ShouldWait()
        {
            if (activeTargets.Count > 0)
            {
                foreach (EntityBehaviour target in activeTargets)
                {
                    if (target is AIEntity ai)
                    {
                        if (ai.HasComponent(AIComponentFlags.Sense) && ai.Sense.AlertLevel > GetMinimumAlertLevelThreshold(ai))
                        {
                            return true;
                        }
                        AISearchTask searchTask;
                        if (ai.HasComponent(AIComponentFlags.Think) && ai.Think.TryGetSearchTask(out searchTask))
                        {
                            if (searchTask.InInitialScan || searchTask.IsExitingSearch)
                            {
                                return true;
                            }
                        }
                        if (ai.HasComponent(AIComponentFlags.Mobility) && ai.Mobility.HasGoal && ai.Mobility.MoveSpeed > 0 && ai.Mobility.RemainingPathDistance > ai.Mobility.StoppingDistance + 0.5f)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An AI already in a conversation tolerates a Low alert level before the choreography
        /// waits. Any other AI waits as soon as its alert level is above None.
        /// </summary>
        private AIAlertLevel GetMinimumAlertLevelThreshold(AIEntity ai)
        {
            AIConverseTask converseTask;
            if (ai.HasComponent(AIComponentFlags.Think) && ai.Think.TryGetConverseTask(out converseTask))
            {
                if (!converseTask.InConversation)
                {
                    return AIAlertLevel.None;
                }
                return AIAlertLevel.Low;
            }
            return AIAlertLevel.None;
        }

        /// <summary>
        /// An empty target list passes. Otherwise every target must be a valid participant.
        /// </summary>
        private bool AllowPlay()
        {
            if (activeTargets.Count > 0)
            {
                foreach (EntityBehaviour target in activeTargets)
                {
                    if (!IsValidParticipant(target))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Null targets are rejected, and non-AI entities always pass. An AI is rejected if it is
        /// dead, has a target, or is searching outside the initial scan or exit phases, which
        /// ShouldWait handles by waiting instead. It is also rejected if it is in a conversation
        /// whose priority is lower than this one's.
        /// </summary>
        private bool IsValidParticipant(EntityBehaviour target)
        {
            if (target == null)
            {
                return false;
            }
            if (target is AIEntity ai)
            {
                if (ai.HasComponent(AIComponentFlags.Health) && !ai.Health.IsAlive)
                {
                    return false;
                }
                if (ai.HasComponent(AIComponentFlags.Targeting) && ai.Targeting.HasTarget)
                {
                    return false;
                }
                if (ai.HasComponent(AIComponentFlags.Think))
                {
                    AISearchTask searchTask;
                    if (ai.Think.TryGetSearchTask(out searchTask) && searchTask.IsSearching && !searchTask.InInitialScan && !searchTask.IsExitingSearch)
                    {
                        return false;
                    }
                    AIConverseTask converseTask;
                    if (ai.Think.TryGetConverseTask(out converseTask) && converseTask.InConversation && priority > converseTask.DialoguePriority)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The checks run in order: busy targets pause the run before validity is checked, so a
        /// target that is only scanning or walking delays rather than cancels. Once the busy state
        /// clears, one frame arms the resume delay.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (IsRunning)
            {
                runTimer += deltaTime;
                if (ShouldWait())
                {
                    waitForPlay = true;
                    return;
                }
                if (waitForPlay)
                {
                    delayTimer = waitResumeTime;
                    waitForPlay = false;
                    return;
                }
                if (!AllowPlay())
                {
                    Cancel();
                    return;
                }
                if (delayTimer > 0f)
                {
                    delayTimer -= deltaTime;
                    return;
                }

                // If the current speaker isn't an AIEntity, or has neither a converse task nor a
                // sound component, nothing here returns, and the code below advances to the next
                // node.
                if (waitToFinishSpeaking)
                {
                    if (currentTarget is AIEntity speaker)
                    {
                        bool finished = false;
                        AIConverseTask converseTask;
                        if (speaker.HasComponent(AIComponentFlags.Think) && speaker.Think.TryGetConverseTask(out converseTask))
                        {
                            // While the line is spoken, the head IK target is refreshed every
                            // frame so it follows a moving look target. A player is aimed at its
                            // TargetPoint rather than its position.
                            if (converseTask.InAction(AIConverseActions.Speak))
                            {
                                AIConverseConfig config = converseTask.Config as AIConverseConfig;
                                if (speakerLookTarget)
                                {
                                    TargetInfo targetInfo = new TargetInfo(speakerLookTarget.Position);
                                    if (speakerLookTarget is PlayerEntity player)
                                    {
                                        targetInfo.targetPosition = player.TargetPoint;
                                    }
                                    if (config)
                                    {
                                        speaker.Model.UpdateIKTarget(config.LookIKParams, targetInfo);
                                    }
                                }
                                return;
                            }
                            // A speaker whose converse actions were cleared by Pause counts as
                            // finished on the first update after Resume.
                            finished = true;
                        }
                        else if (speaker.HasComponent(AIComponentFlags.Sound))
                        {
                            if (speaker.Sounds.IsChannelPlaying(EntitySoundChannels.Vocal))
                            {
                                return;
                            }
                            finished = true;
                        }

                        // This frame only arms the delay, and the next node plays once it runs
                        // out. For example, a 0.5 second clip end delay plus an event
                        // exitTimeDelay of 1 gives 1.5 seconds.
                        if (finished)
                        {
                            waitToFinishSpeaking = false;
                            if (dialogue.PlayClipAsNode && dialogue.ClipEndDelay > 0f)
                            {
                                delayTimer = dialogue.ClipEndDelay;
                            }
                            else if (currentNode != null && currentNode.endDelay > 0f)
                            {
                                delayTimer = currentNode.endDelay;
                            }
                            else
                            {
                                delayTimer = 0f;
                            }

                            // Complete events fire for every OnSequence entry matching the node
                            // that just finished.
                            int eventCount = OnSequence.Length;
                            for (int i = 0; i < eventCount; i++)
                            {
                                LogicChoreographyEvent sequenceEvent = OnSequence[i];
                                if (sequenceEvent.sequenceIndex == nodeIndex)
                                {
                                    sequenceEvent.OnComplete?.Invoke(gameObject);
                                    delayTimer += sequenceEvent.exitTimeDelay;
                                }
                            }
                            return;
                        }
                    }
                }

                // In sequential mode the next index plays until the maximum. For example, a start
                // of 0 with a maximum of 2 plays 0, 1 and 2, then completes. Non-sequential runs
                // skip this and complete after one node.
                if (playSequentially && nodeIndex < GetNodeMaxCount())
                {
                    nodeIndex++;
                    PlayNextNode();
                    return;
                }

                // On completion, detection is cleared only for AIs that aren't searching, converse
                // actions are reset, and IK and bone overrides blend out.
                state = LogicStates.Completed;
                if (activeTargets.Count > 0)
                {
                    foreach (EntityBehaviour target in activeTargets)
                    {
                        if (target is AIEntity ai)
                        {
                            if (ai.HasComponent(AIComponentFlags.Sense) && !ai.Think.IsSearching)
                            {
                                ai.Sense.ClearDetection();
                            }
                            AIConverseTask converseTask;
                            if (ai.HasComponent(AIComponentFlags.Think) && ai.Think.TryGetConverseTask(out converseTask))
                            {
                                converseTask.ClearActions();
                            }
                            if (ai.Model)
                            {
                                if (speakerLookTarget)
                                {
                                    ai.Model.ClearIK(0.5f);
                                }
                                if (ai.Model.OverrideBoneChildOffset)
                                {
                                    ai.Model.EndOverrideBoneChildOffset(speakerLookTarget ? 0.5f : 0f);
                                }
                            }
                        }
                    }
                }
                hasPlayed = true;
                OnComplete?.Invoke();
                waitToFinishSpeaking = false;
                return;
            }

            // Handles a start deferred by Play. Each busy frame re-arms the 2.5 second wait, and
            // the parameterless Play runs once that wait has counted down without interruption.
            if (waitForPlay)
            {
                if (ShouldWait())
                {
                    delayTimer = waitResumeTime;
                    return;
                }
                if (delayTimer > 0f)
                {
                    delayTimer -= deltaTime;
                    if (delayTimer <= 0f)
                    {
                        Play();
                        waitForPlay = false;
                    }
                }
            }
        }

        /// <summary>
        /// Stays awake only while a run is active or a deferred start is pending. Paused, completed
        /// and interrupted states let it sleep.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (IsRunning)
            {
                return false;
            }
            if (waitForPlay)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the node to play next. Clip mode reuses the synthetic node and, when not
        /// sequential, pops the next index from the queue front. Sequential mode looks up
        /// nodeIndex. Otherwise the dialogue chooses from the queue by dialogueOrder. Nothing
        /// happens without a dialogue.
        /// </summary>
        private void PlayNextNode()
        {
            if (dialogue)
            {
                bool found = false;
                DialogueNode node;
                if (dialogue.PlayClipAsNode)
                {
                    if (currentNode != null)
                    {
                        currentNode.Clear();
                    }
                    else
                    {
                        currentNode = new DialogueNode() { asset = dialogue.SoundAsset };
                    }
                    node = currentNode;
                    node.asset = dialogue.SoundAsset;
                    if (!playSequentially && nodeIndexList.Count > 0)
                    {
                        nodeIndex = nodeIndexList[0];
                        nodeIndexList.RemoveAt(0);
                    }
                    found = true;
                }
                else if (playSequentially)
                {
                    found = dialogue.TryGetNode(nodeIndex, out node);
                }
                else
                {
                    found = dialogue.TryGetNextNode(dialogueOrder, ref nodeIndexList, out node);
                    DialogueNode indexedNode;
                    // TryGetNextNode returns the node, not its index, so nodeIndex is recovered by
                    // matching references. Sequence events and clip indices depend on it.
                    for (int i = 0; found && i < dialogue.NodeCount; i++)
                    {
                        if (dialogue.TryGetNode(i, out indexedNode) && indexedNode == node)
                        {
                            nodeIndex = i;
                            break;
                        }
                    }
                }

                if (found)
                {
                    PlayNode(node);
                }
            }
        }

        /// <summary>
        /// Speaker indices are clamped into the participant list. For example, with 2 participants
        /// a speakerIndex of 5 becomes 1. The speaker gets the speech, priority, clip and
        /// animations, and every other AI with a converse task listens to the speaker.
        /// </summary>
        private void PlayNode(DialogueNode node)
        {
            currentNode = node;
            int targetCount = activeTargets.Count;
            int speaker = Mathf.Clamp(node.speakerIndex, 0, targetCount - 1);
            int speakerTarget = Mathf.Clamp(node.speakerTargetIndex, 0, targetCount - 1);
            if (targetCount > 0)
            {
                foreach (EntityBehaviour target in activeTargets)
                {
                    if (target is AIEntity ai)
                    {
                        AIConverseTask converseTask;
                        if (ai.HasComponent(AIComponentFlags.Think) && ai.Think.TryGetConverseTask(out converseTask))
                        {
                            converseTask.SetLookFlags(node.lookFlags);
                            if (lookTarget)
                            {
                                converseTask.SetLookTarget(lookTarget.transform);
                            }

                            // Comparison is by reference, so if one entity appears twice in the
                            // list, both entries act as the speaker.
                            if (target == activeTargets[speaker])
                            {
                                // A node without its own asset falls back to the dialogue's sound
                                // asset.
                                SoundAsset speechAsset = node.asset ? node.asset : dialogue.SoundAsset;
                                converseTask.SetSpeechAsset(speechAsset);
                                converseTask.SetDialoguePriority(priority);
                                if (dialogue.PlayClipAsNode)
                                {
                                    converseTask.SetTargetClipIndex(nodeIndex);
                                }
                                else if (node.clipIndex >= 0)
                                {
                                    converseTask.SetTargetClipIndex(node.clipIndex);
                                }
                                speakerTarget = Mathf.Clamp(speakerTarget, 0, targetCount);
                                converseTask.SetAction(AIConverseActions.Speak, activeTargets[speakerTarget]);

                                // Each animation property is resolved by hash, and properties
                                // without a matching clip are skipped. The parameter object is
                                // cleared after each play so settings don't carry into the next
                                // one.
                                if (ai.Model && node.animationProperties != null)
                                {
                                    int propertyCount = node.animationProperties.Length;
                                    if (propertyCount > 0)
                                    {
                                        AnimationPlayParameters playParams = ai.Model.GetAnimationParams();
                                        for (int i = 0; i < propertyCount; i++)
                                        {
                                            AIAnimationPlayProperty property = node.animationProperties[i];
                                            int animationHash = property.GetAnimationHash();
                                            AnimationClip clip;
                                            if (ai.Model.TryGetAnimationClip(animationHash, out clip))
                                            {
                                                playParams.SetParameters(property);
                                                ai.Model.PlayAnimation(clip, playParams);
                                                playParams.Clear();
                                            }
                                        }
                                    }

                                    // Lip sync is played additively with interrupt ordering so it
                                    // layers on top of the body animations above.
                                    if (node.lipSynced && node.lipSyncAnimation)
                                    {
                                        AnimationPlayParameters lipSyncParams = ai.Model.GetAnimationParams();
                                        lipSyncParams.layerIdFlags = 32;
                                        lipSyncParams.layerBlendMode = AnimationBlendLayerMode.Additive;
                                        lipSyncParams.orderFlags = AnimationOrderFlags.Interrupt;
                                        ai.Model.PlayAnimation(node.lipSyncAnimation, lipSyncParams);
                                        lipSyncParams.Clear();
                                    }
                                }

                                AIConverseConfig config = converseTask.Config as AIConverseConfig;
                                if (ai.Model)
                                {
                                    // HeadOnly nodes aim the speaker's head IK at the speaker
                                    // target. Other nodes release the aim over 0.25 seconds.
                                    if (config && node.lookFlags.HasFlag(DialogueLookFlags.HeadOnly))
                                    {
                                        speakerLookTarget = activeTargets[speakerTarget];
                                        TargetInfo targetInfo = new TargetInfo(speakerLookTarget.Position);
                                        if (speakerLookTarget is PlayerEntity player)
                                        {
                                            targetInfo.targetPosition = player.TargetPoint;
                                        }
                                        ai.Model.SetIKTarget(config.LookIKParams, targetInfo);
                                        if (config.ClearChildTransform)
                                        {
                                            ai.Model.StartOverrideBoneChildOffset(config.LookIKParams.BoneTarget);
                                        }
                                    }
                                    else if (config)
                                    {
                                        ai.Model.ClearIKAimTarget(config.LookIKParams.BoneTarget, 0.25f);
                                    }
                                }
                                currentTarget = target;
                                waitToFinishSpeaking = true;
                            }
                            else
                            {
                                converseTask.SetAction(AIConverseActions.Listen, activeTargets[speaker]);
                            }
                        }
                        else if (ai.HasComponent(AIComponentFlags.Sound))
                        {
                            ai.Sounds.PlaySound(node.asset, EntitySoundChannels.Vocal);
                            currentTarget = target;
                            waitToFinishSpeaking = true;
                        }
                    }
                }
            }

            // Start and activate events fire after the participants are set up, for every entry
            // matching nodeIndex.
            for (int i = 0; i < OnSequence.Length; i++)
            {
                if (OnSequence[i].sequenceIndex == nodeIndex)
                {
                    OnSequence[i].OnStart?.Invoke(gameObject);
                    OnSequence[i].OnActivate?.Invoke(gameObject);
                }
            }
        }

        /// <summary>
        /// Returns an inclusive last index. For example, a NodeCount of 4 with sequenceEnd -1 gives
        /// 3.
        /// </summary>
        private int GetNodeMaxCount()
        {
            if (sequenceEnd == -1)
            {
                return dialogue.NodeCount - 1;
            }
            return sequenceEnd;
        }

        /// <summary>
        /// Only a running choreography pauses. Clearing converse actions stops the current line,
        /// and OnUpdate skips paused runs.
        /// </summary>
        public void Pause()
        {
            if (IsRunning)
            {
                state = LogicStates.Paused;
                if (activeTargets.Count > 0)
                {
                    foreach (EntityBehaviour target in activeTargets)
                    {
                        AIConverseTask converseTask;
                        if (target is AIEntity ai && ai.HasComponent(AIComponentFlags.Think) && ai.Think.TryGetConverseTask(out converseTask))
                        {
                            converseTask.ClearActions();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Timers and the node index stay where they were, and the cleared node isn't replayed.
        /// </summary>
        public void Resume()
        {
            if (IsPaused)
            {
                state = LogicStates.Running;
                Wake();
            }
        }

        /// <summary>
        /// Only a running choreography can be cancelled. Conversations are cancelled on AIs that
        /// have no converse task, aren't conversing, or are conversing at this priority, so a
        /// conversation at another priority is left alone. A cancelled run still counts as played.
        /// </summary>
        public void Cancel()
        {
            if (state != LogicStates.Running)
            {
                return;
            }
            if (HasCachedNodeTargets && activeTargets.Count > 0)
            {
                foreach (EntityBehaviour target in activeTargets)
                {
                    if (target is AIEntity ai && ai.HasComponent(AIComponentFlags.Think))
                    {
                        AIConverseTask converseTask;
                        if (!ai.Think.TryGetConverseTask(out converseTask) || !converseTask.InConversation || priority == converseTask.DialoguePriority)
                        {
                            ai.Think.TaskTree.CancelConversations();
                        }
                    }
                }
            }
            state = LogicStates.Interrupted;
            hasPlayed = true;
            OnCancelled?.Invoke();
            if (playCompleteEventsOnCancelled)
            {
                OnComplete?.Invoke();
            }
        }

        protected override void OnPreDestroy()
        {
            if (HasInitialized)
            {
                SaveLoadManager.RemoveSaveObject(gameObject);
            }
        }
    }
}
