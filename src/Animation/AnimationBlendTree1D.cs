/*
 * Blends the clips of a one-dimensional blend graph by a single blend position. SetBlendGraph
 * rebuilds the mixer with one input per clip, plus one spare last input when the graph defines
 * transitions, and starts with the first clip at full weight. The position setters and
 * PlayTransition overloads mostly just store a target position; instant requests apply the weights
 * at once. While a blend runs, PrepareFrame calls Update each unpaused frame, moving every input
 * weight toward the targets from SetTargetBlendWeight at blendSpeed per second until all reach
 * them. Playback time queries act only on the clip nearest the current position.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
    public class AnimationBlendTree1D : AnimationBlendTree
    {
        private AnimationBlendTree1DGraph blendGraph;
        
        private bool HasBlendGraph { get; set; }
        /// <summary>
        /// True while weights are still moving toward their targets, and PrepareFrame only updates
        /// while it is set. Update, ApplyBlendPosition and StopTransition clear it and put back the
        /// graph's blend speed.
        /// </summary>
        private bool InTransition { get; set; }
        
        /// <summary>
        /// The target position. It changes at once when a blend is requested, while the mixer
        /// weights catch up over later frames.
        /// </summary>
        private float blendPosition;
        /// <summary>
        /// Last position looked up from an animation id, passed straight on to
        /// TryUpdateBlendPosition.
        /// </summary>
        private float nextPosition;
        
        protected override void OnInitialize(PlayableGraph playableGraph, Playable playableOwner)
        {
            // Gives the owner playable exactly one input for this tree.
            PlayableOwner.SetInputCount(1);
        }

        public void SetBlendGraph(AnimationBlendTree1DGraph blendGraph)
        {
            this.blendGraph = blendGraph;

            int inputCount = blendGraph.BlendClipCount;
            // A graph with no clips is still stored, but the mixer, weights and HasBlendGraph are
            // left as they were.
            if (inputCount > 0)
            {
                DestroyInput(0, animationMixer, true);

                int playableCount = inputCount;
                // One extra last input is kept for the clip PlayTransition connects. Example: 3
                // clips plus any transitions gives 4 inputs, and the transition clip uses index 3.
                if (blendGraph.TransitionCount > 0)
                {
                    playableCount += 1;
                }
                
                animationMixer = CreateMixer(0, 0, playableCount, 1f);
                // Weights are sized to the clip count only, so the transition input has no entry
                // and Update never changes its weight.
                CreateWeights(inputCount);
                
                float weight = 0f;
                for (int i = 0; i < inputCount; i++)
                {
                    if (blendGraph.TryGetBlendClip(i, out AnimationBlendTree1DClip blendClip))
                    {
                        // Only clip 0 starts at full weight, so the tree shows that clip until a
                        // position is applied.
                        weight = i == 0 ? 1f : 0f;
                        
                        AnimationClipPlayable animationPlayable = AnimationClipPlayable.Create(PlayableGraph, blendClip.Clip);
                        float clipSpeed = blendClip.Speed;
                        animationPlayable.SetSpeed(clipSpeed * speedMultiplier);
                        animationMixer.ConnectInput(i, animationPlayable, 0, weight);
                    }
                    
                    weights[i] = new AnimationBlendWeight(weight);
                }

                blendSpeed = blendGraph.BlendSpeed;
                // The position starts at 0 whatever clip 0's position is, so a later request for
                // position 0 counts as no change and leaves these starting weights as they are.
                blendPosition = 0f;
                HasBlendGraph = true;
            }
        }

        /// <summary>
        /// Picks the clip nearest to the position, with clip positions taken to ascend by index. A
        /// position below the first point gives 0 and one above the last gives the last index.
        /// Inside a segment the nearer end wins, and the exact midpoint goes to the higher index.
        /// Example: points 0 and 1 with position 0.5 give InverseLerp 0.5, which is not below 0.5,
        /// so index 1. Returns false when no graph is set.
        /// </summary>
        private bool TryGetClosestPlayableClipIndex(float position, out int clipIndex)
        {
            clipIndex = -1;
            if (blendGraph == null)
            {
                return false;
            }
            int inputCount = blendGraph.BlendClipCount;

            if (position < blendGraph.GetBlendClipPosition(0))
            {
                clipIndex = 0;
            }
            else if (position > blendGraph.GetBlendClipPosition(inputCount - 1))
            {
                clipIndex = inputCount - 1;
            }
            else
            {
                for (int i = 0; i < inputCount - 1; i++)
                {
                    float clipPoint = blendGraph.GetBlendClipPosition(i);
                    float nextClipPoint = blendGraph.GetBlendClipPosition(i + 1);

                    if (position >= clipPoint && position <= nextClipPoint)
                    {
                        float mid = Mathf.InverseLerp(clipPoint, nextClipPoint, position);

                        if (mid < 0.5f)
                        {
                            clipIndex = i;
                            break;
                        }
                        
                        clipIndex = i + 1;
                        
                        break;
                    }
                }
            }

            return clipIndex != -1;
        }

        /// <summary>
        /// Uses the base result when no graph is set or the nearest clip's input is not valid.
        /// </summary>
        public override bool TryGetClipPlaybackData(out AnimationClipPlayable clipPlayable)
        {
            if (TryGetClosestPlayableClipIndex(blendPosition, out int clipIndex))
            {
                Playable playable = animationMixer.GetInput(clipIndex);
                if (playable.IsValid())
                {
                    clipPlayable = (AnimationClipPlayable) playable;
                    return true;
                }
            }
            
            return base.TryGetClipPlaybackData(out clipPlayable);
        }

        /// <summary>
        /// Returns 0 when no clip can be chosen. Otherwise it returns the local time of the nearest
        /// clip only, not of the other clips being blended.
        /// </summary>
        public override float GetPlaybackTime()
        {
            float time = 0f;
            if (TryGetClosestPlayableClipIndex(blendPosition, out int clipIndex))
            {
                Playable playable = animationMixer.GetInput(clipIndex);
                if (playable.IsValid())
                {
                    time = (float) playable.GetTime();
                }
            }

            return time;
        }

        /// <summary>
        /// Only the nearest clip is moved to the new time; the other inputs keep their own times.
        /// </summary>
        public override void SetPlaybackTime(double time)
        {
            if (TryGetClosestPlayableClipIndex(blendPosition, out int clipIndex))
            {
                Playable playable = animationMixer.GetInput(clipIndex);
                if (playable.IsValid())
                {
                    playable.SetTime(time);
                }
            }
        }

        /// <summary>
        /// The nearest clip's new speed is its graph speed times the given speed times the
        /// multiplier. Example: clip speed 0.5, speed 2 and multiplier 1 give 1. A clip not found
        /// in the graph uses 1 as its own speed.
        /// </summary>
        public override void SetPlaybackTime(double time, double speed)
        {
            float clipSpeed = 1f;
            
            if (TryGetClosestPlayableClipIndex(blendPosition, out int clipIndex))
            {
                Playable playable = animationMixer.GetInput(clipIndex);
                if (playable.IsValid())
                {
                    playable.SetTime(time);

                    if (HasBlendGraph && blendGraph.TryGetBlendClip(clipIndex, out AnimationBlendTree1DClip blendClip))
                    {
                        clipSpeed = blendClip.Speed;
                    }
                    else
                    {
                        clipSpeed = 1f;
                    }
                    
                    playable.SetSpeed(clipSpeed * speed * speedMultiplier);
                }
            }
        }

        /// <summary>
        /// Example: a graph clip speed of 2 times the base 1 gives 2. Without a graph, or for an
        /// index past the clips, such as the transition input that SetSpeedMultiplier also visits,
        /// the result is 1.
        /// </summary>
        protected override float GetClipSpeed(int index)
        {
            float speed = 1f;

            if (HasBlendGraph && blendGraph.TryGetBlendClip(index, out AnimationBlendTree1DClip blendClip))
            {
                speed *= blendClip.Speed;
            }
            
            speed *= base.GetClipSpeed(index);

            return speed;
        }

        public override void SetBlendPosition(PropertyName animationId)
        {
            SetBlendPosition(animationId, false);
        }

        public override void SetBlendPosition(PropertyName animationId, bool instant)
        {
            // An unknown id or a missing graph targets position 0 instead of leaving the position
            // unchanged.
            if (HasBlendGraph && blendGraph.TryGetBlendClip(animationId, out AnimationBlendTree1DClip blendClip))
            {
                nextPosition = blendClip.Position;
            }
            else
            {
                nextPosition = 0f;
            }
            
            TryUpdateBlendPosition(nextPosition, instant);
        }

        public override void SetBlendPositionElementValue(int index, float position, bool instant)
        {
            // A 1D tree has only element 0; any other index is ignored.
            if (index == 0)
            {
                TryUpdateBlendPosition(position, instant);
            }
        }

        public override void SetBlendPosition(float position, float speed)
        {
            TryUpdateBlendPosition(position, speed);
        }

        public override void SetBlendPosition(float position, bool instant)
        {
            TryUpdateBlendPosition(position, instant);
        }

        public override bool TryGetBlendPositionValue(int elementIndex, out float value)
        {
            // Gives the target position, not the position the current weights show mid-blend.
            if (elementIndex == 0)
            {
                value = blendPosition;
                return true;
            }

            value = 0f;
            return false;
        }

        public override bool TrySetBlendPositionElementValue(int elementIndex, float value, float blendSpeed)
        {
            if (elementIndex == 0)
            {
                return TrySetBlendPosition(value, blendSpeed);
            }
            
            return false;
        }
        
        public override bool TrySetBlendPositionElementValue(int elementIndex, float value, bool instant)
        {
            if (elementIndex == 0)
            {
                return TrySetBlendPosition(value, instant);
            }
            
            return false;
        }

        public override bool TrySetBlendPosition(PropertyName animationId)
        {
            return TrySetBlendPosition(animationId, false);
        }

        public override bool TrySetBlendPosition(PropertyName animationId, bool instant)
        {
            // Returns false when the looked-up position already matches the target, so repeating a
            // request for the same id does nothing.
            if (HasBlendGraph && blendGraph.TryGetBlendClip(animationId, out AnimationBlendTree1DClip blendClip))
            {
                nextPosition = blendClip.Position;
            }
            else
            {
                nextPosition = 0f;
            }
            
            return TryUpdateBlendPosition(nextPosition, instant);
        }

        public override bool TrySetBlendPosition(float value)
        {
            return TryUpdateBlendPosition(value, false);
        }

        public override bool TrySetBlendPosition(float value, bool instant)
        {
            return TryUpdateBlendPosition(value, instant);
        }

        /// <summary>
        /// This overload never applies instantly. It also replaces blendSpeed for this blend, and
        /// the graph's speed comes back when the blend completes or is stopped. A position that
        /// Mathf.Approximately equals the current target changes neither position nor speed.
        /// </summary>
        private bool TryUpdateBlendPosition(float position, float speed)
        {
            if (Mathf.Approximately(position, blendPosition) == false)
            {
                blendPosition = position;
                blendSpeed = speed;
                InTransition = true;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Instant requests set the weights and end the blend at once through ApplyBlendPosition.
        /// Otherwise only the target changes, and PrepareFrame moves the weights on later frames.
        /// Positions approximately equal to the current target return false and change nothing.
        /// </summary>
        private bool TryUpdateBlendPosition(float position, bool instant)
        {
            if (Mathf.Approximately(position, blendPosition) == false)
            {
                if (instant)
                {
                    ApplyBlendPosition(position);
                }
                else
                {
                    blendPosition = position;
                    InTransition = true;
                }
                
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Sets each clip weight straight to its target, removes any transition clip from the last
        /// input and restores the graph's blend speed. Without a graph only the stored position
        /// changes.
        /// </summary>
        private void ApplyBlendPosition(float position)
        {
            blendPosition = position;
            
            if (HasBlendGraph)
            {
                int inputCount = blendGraph.BlendClipCount;
                
                SetTargetBlendWeight(inputCount, position);

                for (int i = 0; i < inputCount; i++)
                {
                    float value = weights[i].targetWeight;
                    animationMixer.SetInputWeight(i, value);
                    weights[i].currentWeight = value;
                }

                // After DestroyPlayable the stored handle no longer passes IsValid, so later
                // checks see no transition clip.
                if (transitionPlayable.IsValid())
                {
                    animationMixer.DisconnectInput(animationMixer.GetInputCount() - 1);
                    PlayableGraph.DestroyPlayable(transitionPlayable);
                }
                
                blendSpeed = blendGraph.BlendSpeed;
                InTransition = false;
            }
        }
        
        /// <summary>
        /// Runs only while HasBlendGraph is set, because blendGraph and weights are used without
        /// checks. Each frame it recomputes the targets from the current position, then moves each
        /// weight toward its target by at most blendSpeed times deltaTime. Example: blendSpeed 10
        /// and deltaTime 0.02 move a weight by 0.2, so a full swap from 0 to 1 takes 5 frames.
        /// </summary>
        private void Update(float deltaTime)
        {
            int inputCount = blendGraph.BlendClipCount;
            
            SetTargetBlendWeight(inputCount, blendPosition);
            
            bool blendCompleted = true;

            for (int i = 0; i < inputCount; i++)
            {
                AnimationBlendWeight weight = weights[i];
                weight.currentWeight = Mathf.MoveTowards(weight.currentWeight, weight.targetWeight, blendSpeed * deltaTime);
                animationMixer.SetInputWeight(i, weight.currentWeight);
                weights[i] = weight;

                if (blendCompleted)
                {
                    if (weight.IsWithinTarget() == false)
                    {
                        blendCompleted = false;
                    }
                }
            }

            // The blend ends, and the transition clip is removed, only once every weight reports
            // IsWithinTarget.
            if (blendCompleted)
            {
                if (transitionPlayable.IsValid())
                {
                    animationMixer.DisconnectInput(animationMixer.GetInputCount() - 1);
                    PlayableGraph.DestroyPlayable(transitionPlayable);
                }

                blendSpeed = blendGraph.BlendSpeed;
                InTransition = false;
            }
        }
        
        /// <summary>
        /// Clears all targets first. A position at or beyond either end gives that end's clip full
        /// weight; a position in between splits weight linearly between the two clips around it.
        /// Example: points 0 and 2 with position 0.5 give InverseLerp 0.25, so clip i targets 0.75
        /// and clip i+1 targets 0.25. With ascending positions the targets sum to 1.
        /// </summary>
        private void SetTargetBlendWeight(int inputCount, float blendWeight)
        {
            for (int i = 0; i < inputCount; i++)
            {
                weights[i].targetWeight = 0f;
            }

            if (blendWeight <= blendGraph.GetBlendClipPosition(0))
            {
                weights[0].targetWeight = 1f;
                return;
            }

            if (blendWeight >= blendGraph.GetBlendClipPosition(inputCount - 1))
            {
                weights[inputCount - 1].targetWeight = 1f;
                return;
            }

            for (int i = 0; i < inputCount - 1; i++)
            {                
                float clipPoint = blendGraph.GetBlendClipPosition(i);
                float nextClipPoint = blendGraph.GetBlendClipPosition(i + 1);

                if (blendWeight >= clipPoint && blendWeight <= nextClipPoint)
                {
                    float mid = Mathf.InverseLerp(clipPoint, nextClipPoint, blendWeight);
                    weights[i].targetWeight = 1f - mid;
                    weights[i + 1].targetWeight = mid;
                    return;
                }
            }
        }

        public override void PlayTransition(PropertyName animationId)
        {
            // Uses the current blendSpeed, which can still hold a speed from an earlier request
            // while a blend runs.
            PlayTransition(animationId, blendSpeed);
        }
        
        public override void PlayTransition(PropertyName animationId, float speed)
        {
            if (HasBlendGraph && blendGraph.TryGetBlendClip(animationId, out AnimationBlendTree1DClip blendClip))
            {
                PlayTransition(blendClip.Position, speed);
            }
        }

        /// <summary>
        /// Finds the first graph transition whose range accepts the move from the current target to
        /// endPosition. If there is one, its clip plays at full weight in the last mixer input and
        /// replaces any earlier transition clip. The target and speed are set even when no
        /// transition matches, so the weights start moving on the next frame. Without a graph
        /// nothing changes.
        /// </summary>
        public override void PlayTransition(float endPosition, float speed)
        {
            if (Mathf.Approximately(blendPosition, endPosition))
            {
                return;
            }
            
            if (HasBlendGraph)
            {
                if (blendGraph.TryGetTransition(blendPosition, endPosition, out AnimationBlendTree1DTransition blendTransition))
                {
                    // A transition was found, so the graph has transitions and the mixer has the
                    // extra last input reserved for this clip.
                    int inputCount = animationMixer.GetInputCount();

                    if (transitionPlayable.IsValid())
                    {
                        PlayableGraph.DestroyPlayable(transitionPlayable);
                        animationMixer.DisconnectInput(inputCount - 1);
                    }
                    
                    transitionPlayable = AnimationClipPlayable.Create(PlayableGraph, blendTransition.Clip);
                    animationMixer.ConnectInput(inputCount - 1, transitionPlayable, 0, 1f);
                }
                
                blendPosition = endPosition;
                blendSpeed = speed;
                InTransition = true;
            }
        }

        public override bool TryPlayTransition(PropertyName animationId)
        {
            if (HasBlendGraph && blendGraph.TryGetBlendClip(animationId, out AnimationBlendTree1DClip blendClip))
            {
                return TryPlayTransition(blendClip.Position, blendSpeed);
            }

            return false;
        }

        public override bool TryPlayTransition(float position, float speed)
        {
            // Returns false with no change when the target is already at the position. Otherwise
            // it returns true after calling PlayTransition, even when no graph is set and that
            // call changes nothing.
            if (Mathf.Approximately(blendPosition, position))
            {
                return false;
            }
            
            PlayTransition(position, speed);

            return true;
        }
        
        /// <summary>
        /// Ends a running blend with the weights where they are, mid-blend if so, while
        /// blendPosition keeps its target. It also removes any transition clip and restores the
        /// graph's blend speed. Does nothing when no blend is running.
        /// </summary>
        public void StopTransition()
        {
            if (InTransition)
            {
                if (transitionPlayable.IsValid())
                {
                    int inputCount = animationMixer.GetInputCount();
                    PlayableGraph.DestroyPlayable(transitionPlayable);
                    animationMixer.DisconnectInput(inputCount - 1);
                }
                
                if (HasBlendGraph)
                {
                    blendSpeed = blendGraph.BlendSpeed;
                }

                InTransition = false;
            }
        }

        public override void PrepareFrame(Playable playable, FrameData info)
        {
            // While the game is paused the weights are frozen and the blend neither advances nor
            // finishes.
            if (GameManager.IsPaused)
            {
                return;
            }
            
            if (HasBlendGraph && InTransition)
            {
                // Delta time is scaled by the frame's effective speed, so at half speed the
                // weights move at half the rate.
                Update(info.deltaTime * info.effectiveSpeed);
            }
        }
    }
}
