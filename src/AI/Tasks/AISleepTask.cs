/*
 * Drives an AI entity's sleep behaviour: a task tree picks, on each tick, between waiting out a
 * timed action, waking up (possibly after a random delay) and falling asleep. FallAsleep and
 * WakeUp only start a timed action by setting actionTimer and currentAction; ShouldWait counts
 * that timer down and applies the end state (mode, ambient sound, isSleeping, navigation) when it
 * expires, then calls Complete. The flags trySleep, isSleeping, currentAction and the two timers
 * are shared by every branch, so the order of the tree's checks matters. SaveData and LoadData
 * persist this state, and LoadData restores the sleep pose through SetSleep without playing an
 * entry animation.
 */
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Animation;
using UnityEngine.AI;
using System;

namespace Elnevel.AI.Tasks
{
    [Serializable]
    public class AISleepTask : AITask
    {
        /// <summary>
        /// Snapshot used for saving; the two enums are stored as ints and cast back in LoadData.
        /// </summary>
        private class StateData
        {
            public bool sleeping;
            public bool trySleep;
            public int action;
            public int senseFlags;
            public float actionTimer;
            public float delayTimer;
            public bool killAfterWakingUp;
        }

        /// <summary>
        /// The timed action in progress; None means ShouldWait does nothing and lets the other
        /// branches run.
        /// </summary>
        private enum SleepActions
        {
            None,
            FallAsleep,
            WakeUp,
        }

        /// <summary>
        /// A request to sleep that ShouldSleep requires; WakeUp overwrites it with the config's
        /// return-to-sleep setting.
        /// </summary>
        private bool trySleep;
        /// <summary>
        /// Becomes true only when the fall-asleep timer ends or through SetSleep, and stays true
        /// during the wake-up action until its timer ends.
        /// </summary>
        private bool isSleeping;
        /// <summary>
        /// Makes ShouldWake force the animator bounds update once per sleep; SetSleep(true) clears
        /// it.
        /// </summary>
        private bool updatedSleepingBounds;
        /// <summary>
        /// Seconds left before a delayed wake-up starts; a value above zero also makes ShouldWake
        /// return true.
        /// </summary>
        private float delayTimer;
        /// <summary>
        /// Seconds left in currentAction, reduced by deltaTime in ShouldWait.
        /// </summary>
        private float actionTimer;
        /// <summary>
        /// Copied from config so it can be changed at run time with SetSenseFlags and included in
        /// saves.
        /// </summary>
        private AISensoryTypeFlags allowedSenseTypes;
        private SleepActions currentAction;
        /// <summary>
        /// Reused goal; WakeUp and FallAsleep point it at the entity's current position with speed
        /// Stopped.
        /// </summary>
        private AIMoveGoal moveGoal;

        /// <summary>
        /// The move goal starts at the spawn position and is retargeted before each use.
        /// </summary>
        public AISleepTask(AISleepConfig config, AIEntity ai) : base(config, ai)
        {
            this.moveGoal = new AIMoveGoal(ai.Position);
            this.allowedSenseTypes = config.AllowedSenseTypes;
        }

        // Saving/loading
        public override bool ShouldSave => trySleep || isSleeping || currentAction != SleepActions.None;

        /// <summary>
        /// The auto-property KillAfterWakingUp is saved too, so a pending kill survives a reload.
        /// </summary>
        public override object SaveData()
        {
            StateData data = new StateData();
            data.sleeping = isSleeping;
            data.trySleep = trySleep;
            data.action = (int)currentAction;
            data.senseFlags = (int)allowedSenseTypes;
            data.actionTimer = actionTimer;
            data.delayTimer = delayTimer;
            data.killAfterWakingUp = KillAfterWakingUp;
            return data;
        }

        // This is called after this object is created
        public override void LoadData(object dataIn)
        {
            // Fields are restored first and isSleeping last through SetSleep. On a new task
            // isSleeping is false, so a saved sleeping state goes through SetSleep's fall-asleep
            // branch (mode, motion layer, offset, sounds) without the entry animation.
            StateData data = (StateData)dataIn;
            currentAction = (SleepActions)data.action;
            actionTimer = data.actionTimer;
            trySleep = data.trySleep;
            delayTimer = data.delayTimer;
            allowedSenseTypes = (AISensoryTypeFlags)data.senseFlags;
            KillAfterWakingUp = data.killAfterWakingUp;
            SetSleep(data.sleeping, false);
        }
        // Save/loading end

        public bool KillAfterWakingUp { get; set; }

        /// <summary>
        /// True only for wake-up actions other than Default, such as FallToGround, while the
        /// wake-up timer runs.
        /// </summary>
        public bool InWakeUpAction => currentAction == SleepActions.WakeUp && config.WakeUpAction != AISleepConfig.AIWakeUpAction.Default;

        public bool InAction => currentAction != SleepActions.None;

        /// <summary>
        /// Depends on isSleeping staying true until the wake-up action ends, so death can be held
        /// back for the whole wake-up animation.
        /// </summary>
        public bool ShouldDelayDeath => config.DelayDeathDuringWakeUpAction && isSleeping && config.WakeUpAction != AISleepConfig.AIWakeUpAction.Default;

        public bool IsAwake => !isSleeping;

        public bool IsSleeping => isSleeping;

        public bool TrySleeping => trySleep;

        public bool IsFallingAsleep => currentAction == SleepActions.FallAsleep;

        public float HearRangeMax => config.MaxHearDistance;

        public AISensoryTypeFlags AllowedSensoryFlags => allowedSenseTypes;

        /// <summary>
        /// Base taskConfig cast to the sleep config; every config read in this class goes through
        /// it.
        /// </summary>
        private AISleepConfig config => this.taskConfig as AISleepConfig;

        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            // The selector stops at the first child that succeeds. While a timed action runs, Wait
            // succeeds and neither wake nor sleep is evaluated. Wake is tried before Sleep, so a
            // wake condition wins when both could apply.
            builder.Selector("Main")
                    .Condition("Wait", (t) => ShouldWait())
                    .Sequence("Wake")
                        .Opposite("InDelay", (t) => InDelay())
                        .Condition("ShouldWake", (t) => ShouldWake())
                        .Do("WakeUp", (t) => WakeUp(true))
                    .End()
                    .Sequence("Sleep")
                        .Condition("ShouldSleep", (t) => ShouldSleep())
                        .Do("FallAsleep", (t) => FallAsleep())
                    .End()
                .End();

            return builder.Build();
        }

        /// <summary>
        /// Counts the wake delay down. Example: a delay of 0.5 and deltaTime 0.2 give 0.3 (true),
        /// 0.1 (true), then -0.1, which starts the wake-up itself with WakeUp(false) and returns
        /// false.
        /// </summary>
        private bool InDelay()
        {
            if (this.delayTimer > 0)
            {
                this.delayTimer -= this.deltaTime;
                if (this.delayTimer <= 0)
                {
                    this.WakeUp(false);
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True if any bit of senseType is also allowed, not only when all of them are.
        /// </summary>
        public bool AllowSenseType(AISensoryTypeFlags senseType)
        {
            return (allowedSenseTypes & senseType) != 0;
        }

        public void SetSenseFlags(AISensoryTypeFlags senseFlags)
        {
            allowedSenseTypes = senseFlags;
        }

        /// <summary>
        /// The mirror of ShouldWake. It refuses while asleep, without a request, or during a
        /// wake-up, so a wake-up cannot be cut short by falling asleep again.
        /// </summary>
        public bool ShouldSleep()
        {
            if (isSleeping || !trySleep || currentAction == SleepActions.WakeUp)
            {
                return false;
            }
            // With manual wake only, perception is ignored and the request alone decides.
            if (config.OnlyManualWake)
            {
                return true;
            }

            if (owner.HasComponent(AIComponentFlags.Targeting))
            {
                if (owner.Targeting.HasTarget)
                {
                    return false;
                }
            }
            if (owner.HasComponent(AIComponentFlags.Sense))
            {
                if (owner.Sense.AlertLevel >= config.WakeLevel || owner.Sense.WasAttacked || owner.Sense.HasSensedCombat || owner.Sense.HasFoundScent)
                {
                    return false;
                }
            }
            // Any queued think task keeps the entity awake.
            if (owner.HasComponent(AIComponentFlags.Think))
            {
                if (owner.Think.TaskCount > 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Switches sleep state at once, with no timed action. The model branches run only on a
        /// real change of state, so calling it twice with the same value only resets the mode and
        /// the flags below.
        /// </summary>
        public void SetSleep(bool sleep, bool playAnimEntry)
        {
            owner.SetMode(sleep ? AIModes.Asleep : AIModes.Awake);
            if (owner.HasModel)
            {
                // Sleeping animations
                if (!isSleeping & sleep)
                {
                    if (playAnimEntry)
                    {
                        var prop = owner.Model.GetAnimationParams();
                        prop.animationId = AIAnimationIDs.Sleep_Enter;
                        prop.layerIdFlags = (int)AIAnimationLayerFlags.Upperbody;
                        prop.orderFlags = AnimationOrderFlags.Interrupt;
                        prop.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
                        owner.Model.PlayAnimation(prop);
                        prop.Clear();
                    }

                    // The motion layer moves to the sleep pose; the flag passed is the inverse of
                    // playAnimEntry.
                    owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Sleep, !playAnimEntry);
                    owner.Model.PlayAnimationProperty(config.SleepAnimations);

                    if (owner.HasComponent(AIComponentFlags.Mobility))
                    {
                        owner.Mobility.SetBaseOffset(config.BaseOffset);
                        // Sentries also get a stopped goal facing their current forward direction,
                        // so they keep that heading while asleep.
                        if (owner.HasComponent(AIComponentFlags.Think) && owner.Think.IsASentry)
                        {
                            AIMoveGoal goal = new AIMoveGoal();
                            goal.speed = AIMoveSpeedType.Stopped;
                            goal.speedMod = 1.0f;
                            goal.accelerationMod = 1.0f;
                            goal.face = new AIFaceGoal(AIFaceType.SetDirection, owner.ForwardDirection);
                            owner.Mobility.SetMoveGoal(goal);
                        }
                    }
                    if (owner.HasComponent(AIComponentFlags.Sound))
                    {
                        owner.Sounds.PlaySoundCue(AISoundCues.Vocal_Action_Sleep, EntitySoundChannels.Vocal);
                        owner.Sounds.PlaySoundCue(AISoundCues.Ambient_Sleep, EntitySoundChannels.Ambient);
                    }
                }
                else if (isSleeping && !sleep)
                {
                    owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Default, !playAnimEntry);
                    owner.Model.PlayAnimationProperty(config.WakeAnimations);
                    if (owner.HasComponent(AIComponentFlags.Mobility))
                    {
                        owner.Mobility.ResetBaseOffset();
                    }
                }
            }


            // isSleeping is set only after the checks above, because they compare the old value
            // with the new one.
            isSleeping = sleep;
            if (sleep)
            {
                // The nav agent stays disabled until the wake-up action finishes in ShouldWait;
                // clearing the flag makes ShouldWake update the bounds again.
                owner.Mobility.SetNavAgentEnabled(false);
                updatedSleepingBounds = false;
            }
        }

        /// <summary>
        /// Returns true while a timed action runs, which blocks the rest of the selector. When the
        /// timer runs out, it applies the action's end state and returns false, so the same tick
        /// goes on to the wake and sleep branches.
        /// </summary>
        private bool ShouldWait()
        {
            if (actionTimer > 0)
            {
                // While the action plays, renderer bounds are recomputed so the changing pose is
                // not culled wrongly.
                if (config.RecalculateRendererBounds && owner.Model)
                {
                    owner.Model.ShouldUpdateBounds = true;
                }

                actionTimer -= this.deltaTime;
                if (actionTimer <= 0)
                {
                    switch (currentAction)
                    {
                        case SleepActions.FallAsleep:
                            owner.SetMode(AIModes.Asleep, true);
                            if (owner.HasComponent(AIComponentFlags.Sound))
                            {
                                owner.Sounds.SetSoundCue(AISoundCues.Ambient_Sleep, EntitySoundChannels.Ambient);
                                owner.Sounds.PlayChannel(EntitySoundChannels.Ambient);
                            }

                            // Sleep counts as reached only here, FallAsleepTime seconds after
                            // FallAsleep started.
                            isSleeping = true;
                            break;
                        case SleepActions.WakeUp:
                            owner.SetMode(AIModes.Awake, true);
                            if (owner.HasComponent(AIComponentFlags.Sound))
                            {
                                owner.Sounds.SetSoundCue(AISoundCues.Ambient_Idle, EntitySoundChannels.Ambient);
                                owner.Sounds.PlayChannel(EntitySoundChannels.Ambient);
                            }

                            isSleeping = false;

                            // Per-frame bound updates stop and the bounds return to normal once
                            // the entity is upright.
                            if (config.RecalculateRendererBounds && owner.Model)
                            {
                                owner.Model.ShouldUpdateBounds = false;
                                owner.Model.ShouldRestoreBounds = true;
                            }
                            if (owner.HasComponent(AIComponentFlags.Mobility))
                            {
                                // Navigation comes back on, and the entity is leashed to the spot
                                // where it woke.
                                owner.Mobility.SetNavAgentEnabled(true);
                                this.moveGoal.target = owner.Position;
                                this.moveGoal.face.faceType = AIFaceType.MoveDirection;
                                owner.Mobility.SetLeashGoal(this.moveGoal);    
                            }
                            
                            // The flag is cleared before Kill, so the kill happens only once.
                            if (KillAfterWakingUp && owner.HasComponent(AIComponentFlags.Health))
                            {
                                KillAfterWakingUp = false;
                                owner.Health.Kill();
                            }

                            break;
                    }

                    // The action is marked complete and cleared, so the next call falls through to
                    // the other branches.
                    Complete();
                    currentAction = SleepActions.None;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Besides deciding whether to wake, it also updates the sleeping renderer bounds once per
        /// sleep.
        /// </summary>
        public bool ShouldWake()
        {
            // Update the bounds once for culling purposes
            if (config.RecalculateRendererBounds && !updatedSleepingBounds && owner.Model && owner.Model.Animator)
            {
                // The animator is switched to AlwaysAnimate for a forced Update(1.0f), so the
                // sleep pose is evaluated even when the model is culled; the old culling mode is
                // then put back.
                var cullMode = owner.Model.Animator.cullingMode;
                owner.Model.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                owner.Model.Animator.Update(1.0f);
                owner.Model.Animator.cullingMode = cullMode;

                updatedSleepingBounds = true;
                owner.Model.ShouldUpdateBounds = true;
            }

            // A pending delay or a running wake-up keeps the Wake sequence succeeding until that
            // process ends.
            if (delayTimer > 0 || currentAction == SleepActions.WakeUp)
            {
                return true;
            }

            // Manual-wake sleepers wake only through a direct WakeUp call from other code.
            if (config.OnlyManualWake)
            {
                return false;
            }

            if (owner.HasComponent(AIComponentFlags.Targeting))
            {
                if (owner.Targeting.HasTarget)
                {
                    return true;
                }
            }

            if (owner.HasComponent(AIComponentFlags.Sense))
            {
                if (owner.Sense.AlertLevel >= config.WakeLevel)
                {
                    return true;
                }
                if (owner.Sense.WasAttacked || owner.Sense.HasSensedCombat || owner.Sense.HasFoundScent)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Being attacked wakes the entity at once; otherwise the delay is random between the
        /// config's min and max.
        /// </summary>
        private float GetWakeUpDelayTime()
        {
            if (owner.HasComponent(AIComponentFlags.Sense) && owner.Sense.WasAttacked)
            {
                return 0.0f;
            }

            return MathHelper.RandomFloat(config.WakeUpDelayMin, config.WakeUpDelayMax);
        }

        /// <summary>
        /// Returns Success in every case. With doDelay it may only arm delayTimer and return,
        /// leaving InDelay to call WakeUp(false) once the delay ends.
        /// </summary>
        public TaskTreeStatus WakeUp(bool doDelay)
        {
            if (!isSleeping)
            {
                return TaskTreeStatus.Success;
            }

            if (doDelay)
            {
                this.delayTimer = this.GetWakeUpDelayTime();
                if (this.delayTimer > 0)
                {
                    return TaskTreeStatus.Success;
                }
            }

            AIAlertLevel alertLevel = AIAlertLevel.None;
            if (owner.HasComponent(AIComponentFlags.Sense))
            {
                alertLevel = owner.Sense.AlertLevel;
            }

            if (owner.HasModel)
            {
                var prop = owner.Model.GetAnimationParams();
                prop.animationId = AIAnimationIDs.Sleep_Exit;
                prop.layerIdFlags = (int)AIAnimationLayerFlags.Upperbody;
                prop.orderFlags = AnimationOrderFlags.Interrupt;
                prop.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
                owner.Model.PlayAnimation(prop);
                prop.Clear();

                // An entity that was already alert wakes into the alert motion; otherwise it uses
                // the default motion.
                PropertyName motionId = alertLevel > AIAlertLevel.None ? AIAnimationIDs.Motion_Alert : AIAnimationIDs.Motion_Default;
                owner.Model.SetMotionLayerPosition(motionId, 1.0f);
                owner.Model.PlayAnimationProperty(config.WakeAnimations);
            }

            // isSleeping stays true here; ShouldWait clears it after WakeUpTime seconds.
            actionTimer = config.WakeUpTime;
            currentAction = SleepActions.WakeUp;
            // Clears the sleep request unless the config returns the entity to sleep when idle,
            // which lets ShouldSleep put it back to sleep later.
            trySleep = ShouldReturnToSleep();
            if (owner.HasComponent(AIComponentFlags.Mobility))
            {
                this.moveGoal.target = owner.Position;
                this.moveGoal.speed = AIMoveSpeedType.Stopped;
                this.moveGoal.face.faceType = AIFaceType.MoveDirection;
                owner.Mobility.SetMoveGoal(this.moveGoal);
                owner.Mobility.ResetBaseOffset();
            }

            if (owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.PlaySoundCue(AISoundCues.Vocal_Action_Wakeup, EntitySoundChannels.Vocal);
                owner.Sounds.StopChannel(EntitySoundChannels.Ambient);
            }

            // Casts straight down up to 500 units on the block layer, then looks for a navmesh
            // point within 5 units. If either step fails, end equals start and no move happens.
            // The move lasts WakeUpTime, so the landing matches the end of the action.
            if (config.WakeUpAction == AISleepConfig.AIWakeUpAction.FallToGround)
            {
                Vector3 start = owner.transform.position;
                Vector3 end = start;
                if (UnityEngine.Physics.Raycast(start, Vector3.down, out RaycastHit hit, 500.0f, owner.Mobility.BlockLayer))
                {
                    if (NavMesh.SamplePosition(hit.point, out NavMeshHit sample, 5.0f, owner.Mobility.AreaMask))
                    {
                        end = sample.position;
                    }
                }

                owner.Mobility.LerpPositionOverTime(start, end, config.WakeUpTime);
            }

            // Resets completion so ShouldWait's Complete call marks the end of this new action.
            this.hasCompleted = false;
            return TaskTreeStatus.Success;
        }

        public void TrySleep(bool sleep)
        {
            trySleep = sleep;
        }

        /// <summary>
        /// Only starts the action: isSleeping, the Asleep mode and the ambient loop are set by
        /// ShouldWait after FallAsleepTime.
        /// </summary>
        public TaskTreeStatus FallAsleep()
        {
            if (isSleeping)
            {
                return TaskTreeStatus.Success;
            }
            if (owner.HasModel)
            {
                var prop = owner.Model.GetAnimationParams();
                prop.animationId = AIAnimationIDs.Sleep_Enter;
                prop.layerIdFlags = (int)AIAnimationLayerFlags.Upperbody;
                prop.orderFlags = AnimationOrderFlags.Interrupt;
                prop.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
                owner.Model.PlayAnimation(prop);
                prop.Clear();

                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Sleep, 1.0f);
            }

            actionTimer = config.FallAsleepTime;
            // Clears any pending wake delay, so InDelay cannot start a wake-up during the
            // fall-asleep action.
            delayTimer = 0.0f;
            currentAction = SleepActions.FallAsleep;
            if (owner.HasComponent(AIComponentFlags.Mobility))
            {
                this.moveGoal.target = owner.Position;
                this.moveGoal.speed = AIMoveSpeedType.Stopped;
                this.moveGoal.face.faceType = AIFaceType.MoveDirection;
                owner.Mobility.SetMoveGoal(this.moveGoal);
                // The base offset is applied at the start so it lines up with the sleep pose;
                // WakeUp and SetSleep(false) reset it.
                owner.Mobility.SetBaseOffset(config.BaseOffset);
            }

            if (owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.PlaySoundCue(AISoundCues.Vocal_Action_Sleep, EntitySoundChannels.Vocal);
            }

            this.hasCompleted = false;
            return TaskTreeStatus.Success;
        }

        private bool ShouldReturnToSleep()
        {
            return config.ReturnToSleepOnIdle;
        }

        /// <summary>
        /// Stops the model animation and clears the action and its timer only when an action is
        /// running; isSleeping, trySleep and delayTimer are not changed.
        /// </summary>
        private void CancelAction()
        {
            if (currentAction != SleepActions.None)
            {
                if (owner.Model) owner.Model.StopAnimation();

                currentAction = SleepActions.None;
                actionTimer = 0;
            }
        }
    }
}
