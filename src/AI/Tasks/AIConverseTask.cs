/*
 * Runs one AI's part in a dialogue: outside code fills in participants, speech asset, priority,
 * look flags and clip index, then switches the AI between speaking, listening, waiting and none
 * through SetAction. Each tick the task tree first checks ShouldConverse, which ends the
 * conversation if any participant is dead, reporting a search or has a target. It then runs
 * ApplyGoal, which keeps the AI stopped and facing someone. Last it runs ExecuteAction, which
 * moves a speaker to Wait once its vocal channel falls silent. SetAction also toggles the sound
 * system's conversation state and registers or unregisters the owner with the AI manager, so
 * SetSpeechAsset and SetTargetClipIndex must come before SetAction(Speak) to take effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Elnevel.AI.Dialogue;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Sound;

namespace Elnevel.AI.Tasks
{
    [Serializable]
    public class AIConverseTask : AITask
    {
        public AIConverseTask(AIConverseConfig config, AIEntity ai) : base(config, ai) { }

        /// <summary> Is in a conversation in any form.</summary>
        public bool InConversation => targetAction != AIConverseActions.None;

        public int DialoguePriority => dialoguePriority;

        /// <summary>
        /// Reads the base task's config as AIConverseConfig; the cast yields null if it is another
        /// config type.
        /// </summary>
        AIConverseConfig config => taskConfig as AIConverseConfig;

        /// <summary>
        /// ApplyGoal tests this flag rather than lookTarget itself, so SetLookTarget and
        /// ClearLookTarget always change both together.
        /// </summary>
        bool hasLookTarget = false;

        /// <summary>
        /// None means no conversation; InConversation, ShouldConverse and the manager registration
        /// in SetAction all key off this value.
        /// </summary>
        AIConverseActions targetAction = AIConverseActions.None;

        /// <summary>
        /// Entity passed with the last SetAction; a listener faces it, and ApplyGoal skips position
        /// facing when it is the owner itself, except in head-only mode.
        /// </summary>
        EntityBehaviour target;

        /// <summary>
        /// ShouldConverse reads Count on every tick, so this has to be set before the tree first
        /// runs.
        /// </summary>
        List<EntityBehaviour> participants;

        Transform lookTarget;

        AIMoveGoal goal;

        /// <summary>
        /// Set on Listen to the sense component's hear delay and reduced by deltaTime in ApplyGoal;
        /// for example, a delay of 0.5 with ticks of 0.1 holds back the move goal for five ticks.
        /// </summary>
        float delayTimer;

        /// <summary>
        /// -1 means let the sound system pick the clip; any other index is used for one Speak and
        /// then reset to -1.
        /// </summary>
        int targetClipIndex = -1;

        /// <summary>
        /// Both clear methods reset this to 0.
        /// </summary>
        int dialoguePriority = 0;

        DialogueLookFlags lookFlags = DialogueLookFlags.None;

        SoundAsset speechAsset;

        public override ITaskTreeNode BuildTree()
        {
            var builder = new TaskTreeBuilder();
            // The condition gates the whole sequence, and both Do steps always return Success, so
            // ApplyGoal and ExecuteAction run on every tick the conversation is still valid.
            return builder.Sequence("Converse")
                            .Condition("ShouldConverse", t => ShouldConverse())
                            .Do("FaceTarget", t => ApplyGoal())
                            .Do("ExecuteAction", t => ExecuteAction(targetAction))
                            .End()
                          .Build();
        }

        public void SetParticipants(List<EntityBehaviour> participants)
        {
            this.participants = participants;
        }

        public void SetSpeechAsset(SoundAsset asset)
        {
            speechAsset = asset;
        }

        public void SetDialoguePriority(int priority)
        {
            dialoguePriority = priority;
        }

        public void SetLookFlags(DialogueLookFlags flags)
        {
            lookFlags = flags;
        }

        public void SetLookTarget(Transform target)
        {
            this.lookTarget = target;
            hasLookTarget = true;
        }

        public void ClearLookTarget()
        {
            this.lookTarget = null;
            hasLookTarget = false;
        }

        public void SetTargetClipIndex(int index)
        {
            targetClipIndex = index;
        }

        /// <summary>
        /// Keeps the current target, so only the action changes.
        /// </summary>
        public void SetAction(AIConverseActions action)
        {
            if (action == AIConverseActions.Speak)
            {
                AIEntity speaker = owner;
                if (participants.Count > 1)
                {
                    for (int i = 0; speaker == null && i < participants.Count; i++)
                    {
                        if (participants[i] != owner)
                        {
                            speaker = owner;
                        }
                    }
                }
            }
            SetAction(action, target);
        }

        public void SetAction(AIConverseActions action, EntityBehaviour target)
        {
            // The old action is kept before overwriting so an interrupted Speak can be detected
            // below.
            AIConverseActions currentAction = targetAction;
            this.target = target;
            targetAction = action;

            // speaking is interrupted, probably a good idea to stop the speaking sound, 
            // we cant really know if this task was the one who actually was speaking 
            // the sound but its likely that we were
            if (action != currentAction && currentAction == AIConverseActions.Speak)
            {
                // Stops the vocal channel only when it is still playing this task's own speech
                // asset, leaving other vocal sounds alone.
                if (speechAsset && owner.Sounds.TryGetChannelSource(EntitySoundChannels.Vocal, out SoundSource source)
                && source.IsPlaying && source.Asset == speechAsset) // but only stop if its the right sound
                {
                    owner.Sounds.StopChannel(EntitySoundChannels.Vocal);
                }
                if (owner.HasAIModel)
                {
                    owner.Model.SetAnimationSpeakMotion(false);
                }
            }

            if (action != AIConverseActions.None)
            {
                // Any action other than None wakes a sleeping owner first.
                if (!owner.IsAwake)
                {
                    owner.ApplyMode(AIModes.Awake, false);
                }

                switch (action)
                {
                    case AIConverseActions.Speak:
                        if (owner.HasAIModel)
                        {
                            owner.Model.SetAnimationSpeakMotion(true);
                        }
                        if (speechAsset)
                        { 
                            // Plays clip index targetClipIndex, with 0 as the third argument, then
                            // clears the index so the next Speak picks its clip normally unless a
                            // new index is set.
                            if (targetClipIndex != -1)
                            {
                                // play exact phrase
                                owner.Sounds.PlaySound(speechAsset, EntitySoundChannels.Vocal, 0, targetClipIndex);
                                targetClipIndex = -1;
                            }
                            else
                            {
                                owner.Sounds.PlaySound(speechAsset, EntitySoundChannels.Vocal);
                            }
                        }
                        // Facing is applied at once rather than waiting for the next tree tick.
                        ApplyGoal();
                        break;
                    case AIConverseActions.Listen:
                        // Without a sense component a listener reacts with no delay.
                        if (owner.HasComponent(AIComponentFlags.Sense))
                        {
                            delayTimer = owner.Sense.HearDelay; // time it takes to understand the sound 
                        }
                        else
                        {
                            delayTimer = 0;
                        }
                        break;
                }
            }

            // Uses the new action, so every call re-registers or unregisters the owner according
            // to where the AI ends up.
            if (targetAction != AIConverseActions.None)
            {
                owner.Sounds.SetInConversation(true);
                GameManager.AIManager.AddConversingAI(owner);
            }
            else
            {
                owner.Sounds.SetInConversation(false);
                GameManager.AIManager.RemoveConversingAI(owner);
            }
        }

        public bool InAction(AIConverseActions action)
        {
            return targetAction == action;
        }

        TaskTreeStatus ExecuteAction(AIConverseActions action)
        {
            // A speaker stays in Speak while anything plays on the vocal channel; once it stops,
            // the AI goes to Wait with the same target, and that SetAction turns the speak
            // animation off.
            if (action == AIConverseActions.Speak)
            {
                if (owner.Sounds.IsChannelPlaying(EntitySoundChannels.Vocal))
                {
                    return TaskTreeStatus.Success;
                }
                else
                {
                    SetAction(AIConverseActions.Wait, target);
                }
            }
            return TaskTreeStatus.Success;
        }

        public TaskTreeStatus ClearActions()
        {
            // Goes through SetAction so the speech sound, speak motion and manager registration
            // are undone, then also clears IK with the config's parameters.
            SetAction(AIConverseActions.None);
            dialoguePriority = 0;

            if (owner.Model)
            {
                owner.Model.SetAnimationSpeakMotion(false);
                var clearParams = config.ClearIKParams;
                owner.Model.ClearIK(clearParams);
            }

            return TaskTreeStatus.Success;
        }

        // Unlike ClearActions, we dont reset things like head rotation, the same people will continue talking
        // and we dont want to interrupt that
        public TaskTreeStatus ClearActionsBeforeNewConversation()
        {
            // Leaves the model's speak motion and IK as they are, so facing carries over into the
            // next conversation.
            SetAction(AIConverseActions.None);
            dialoguePriority = 0;

            return TaskTreeStatus.Success;
        }

        bool HasGoalSet(AIFaceGoal goal)
        {
            return owner.Mobility.FaceGoal == goal;
        }

        bool IsFacingGoal(AIFaceGoal goal)
        {
            return true;
        }

        bool ShouldConverse()
        {
            // Starts true only if an action is set; the loop stops as soon as one participant
            // fails a check, so with three participants where the second has a target, the third
            // is never looked at.
            bool converse = targetAction != AIConverseActions.None;

            if (participants.Count > 0)
            {
                for (int i = 0; converse && i < participants.Count; i++)
                {
                    var p = participants[i] as AIEntity;

                    // Participants that are not AI entities are skipped rather than ending the
                    // conversation.
                    if (p is null)
                    {
                        // should never happen
                        continue;
                    }

                    if (p.HasComponent(AIComponentFlags.Health) && p.Health.IsDead)
                    {
                        converse = false;
                    }

                    // Cant be conversing if somebodys already saying what they saw (in way of)
                    if (p.HasComponent(AIComponentFlags.Think) && p.Think.TryGetSearchTask(out AISearchTask search) &&
                        search.IsSearching && !search.InInitialScan && !search.IsExitingSearch)
                    {
                        converse = false;
                    }

                    if (p.HasComponent(AIComponentFlags.Targeting) && p.Targeting.HasTarget)
                    {
                        converse = false;
                    }
                }
            }

            // reset our actions if we cant converse
            if (targetAction != AIConverseActions.None && !converse)
            {
                // Clearing here means the owner leaves the manager's list on the same tick the
                // conversation becomes invalid.
                ClearActions();
            }

            return converse;
        }

        TaskTreeStatus ApplyGoal()
        {
            // While the listen delay runs, the move goal is left as it was, so the listener reacts
            // only after the hear delay has passed.
            if (delayTimer > 0)
            {
                delayTimer -= deltaTime;
                return TaskTreeStatus.Success;
            }

            // Wait and None never replace the move goal.
            if (owner.HasComponent(AIComponentFlags.Mobility) && 
                (targetAction == AIConverseActions.Speak || targetAction == AIConverseActions.Listen))
            {
                // The goal holds the AI at its current position and by default keeps its present
                // face goal.
                goal = new AIMoveGoal(owner.Position)
                {
                    speed = AIMoveSpeedType.Stopped,
                    face = owner.Mobility.FaceGoal
                };

                // We provide a specific head goal
                if (
                    (targetAction == AIConverseActions.Speak && lookFlags.HasFlag(DialogueLookFlags.Speaker)) ||
                    (targetAction == AIConverseActions.Listen && lookFlags.HasFlag(DialogueLookFlags.Listeners))
                )
                {
                    // HeadOnly takes precedence over a look target and always aims the head at the
                    // target's position.
                    if (lookFlags.HasFlag(DialogueLookFlags.HeadOnly))
                    {
                        goal.face = new AIFaceGoal(AIFaceType.HeadOnly, target.Position);
                    }
                    else if (hasLookTarget)
                    {
                        goal.face = new AIFaceGoal(AIFaceType.SetPosition, lookTarget.position);
                    }
                    else if (target != owner)
                    {
                        goal.face = new AIFaceGoal(AIFaceType.SetPosition, target.Position);
                    }
                }
                else
                {
                    // This is for if you are listening, and want to keep looking at whoever is speaking
                    goal.face = owner.Mobility.MoveGoal.face;
                }
                // Replaced on every tick while speaking or listening, so a move goal set by other
                // code is overwritten while the conversation lasts.
                owner.Mobility.SetMoveGoal(goal);
            }
            return TaskTreeStatus.Success;
        }
    }
}
