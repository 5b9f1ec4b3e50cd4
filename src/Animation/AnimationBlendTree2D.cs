/*
 * Drives a two-dimensional blend tree in which each clip sits at a 2D position and the current
 * blend position decides how much of each clip the mixer plays. SetBlendGraph builds one clip
 * playable per graph entry on a fresh mixer, with the first clip at full weight. Every position
 * setter ends in TryUpdateBlendPosition, which either applies new weights at once or marks a
 * transition that PrepareFrame advances each frame through Update. SetTargetBlendWeight computes
 * the targets: barycentric weights over the three nearest clips when there are at least three,
 * inverse distance otherwise. Playback-time queries act on the clip nearest the blend position.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;
using System.Collections.Generic;

namespace Elnevel.Animation
{
    public class AnimationBlendTree2D : AnimationBlendTree
    {
        private const float minBarycentricEpsilon = 1e-06f;

        /// <summary>
        /// Set by SetBlendGraph. Every reader either checks HasBlendGraph or is reached only after
        /// such a check, as Update is through PrepareFrame.
        /// </summary>
        private AnimationBlendTree2DGraph blendGraph;
        /// <summary>
        /// Scratch value the setters use to build a candidate position before handing it to
        /// TryUpdateBlendPosition.
        /// </summary>
        private Vector2 nextPosition;
        /// <summary>
        /// The position the weights are moving toward or already sit at. During a transition it
        /// already holds the target while the mixer weights still lag behind.
        /// </summary>
        private Vector2 blendPosition;

        /// <summary>
        /// Positions of the three nearest clips. It is allocated only when the graph has three or
        /// more clips, which is also the only case that reads it.
        /// </summary>
        private Vector3[] barycentricPoints;
        /// <summary>
        /// Reused scratch struct. Because it is a value type, each Add to distanceList stores a
        /// copy, so reusing it does not alias list entries.
        /// </summary>
        private DistancePoint distancePoint;
        /// <summary>
        /// Clip indexes with squared distances, rebuilt and sorted nearest first by
        /// FindNearestPoints.
        /// </summary>
        private List<DistancePoint> distanceList;


        private bool HasBlendGraph { get; set; }
        /// <summary>
        /// True while mixer weights still have to move toward their targets; PrepareFrame only
        /// calls Update while this is set.
        /// </summary>
        private bool InTransition { get; set; }


        /// <summary>
        /// Pairs a clip index with its squared distance to the blend position.
        /// </summary>
        public struct DistancePoint
        {
            public int index;
            public float distance;
        }


        /// <summary>
        /// Reserves one input on the owning playable, which SetBlendGraph rebuilds at index 0.
        /// </summary>
        protected override void OnInitialize(PlayableGraph playableGraph, Playable playableOwner)
        {
            PlayableOwner.SetInputCount(1);
        }

        /// <summary>
        /// Does nothing when the graph has no clips, so HasBlendGraph stays false and the setters
        /// only record positions. Otherwise mixer input i is connected to clip i at the entry speed
        /// times speedMultiplier. Clip 0 starts at weight 1 and the rest at 0, and the weights are
        /// seeded equal to their targets so no transition is pending. The blend position is reset
        /// to the origin and the blend speed is copied from the graph.
        /// </summary>
        public void SetBlendGraph(AnimationBlendTree2DGraph blendGraph)
        {
            this.blendGraph = blendGraph;
            int clipCount = blendGraph.BlendClipCount;

            if (clipCount > 0)
            {
                // Tears down input 0 and the current mixer through the base class before a new
                // mixer sized for clipCount is assigned.
                DestroyInput(0, animationMixer, true);
                animationMixer = CreateMixer(0, 0, clipCount, 1f);

                CreateWeights(clipCount);

                float startWeight = 0f;

                for (int i = 0; i < clipCount; i++)
                {
                    if (blendGraph.TryGetBlendClip(i, out var entry))
                    {
                        // Only clip 0 starts audible, giving the mixer a full total weight before
                        // any position is set.
                        startWeight = i == 0f ? 1f : 0f;

                        var clipPlayable = AnimationClipPlayable.Create(PlayableGraph, entry.Clip);
                        clipPlayable.SetSpeed(entry.Speed * speedMultiplier);
                        animationMixer.ConnectInput(i, clipPlayable, 0, startWeight);
                    }

                    weights[i] = new AnimationBlendWeight(startWeight);
                }

                // Triangulation needs three points, so the barycentric buffers exist only for
                // three or more clips. SetTargetBlendWeight uses the same threshold on the mixer
                // input count.
                if (clipCount >= 3)
                {
                    barycentricPoints = new Vector3[3];
                    distanceList = new List<DistancePoint>();
                }

                blendSpeed = blendGraph.BlendSpeed;
                blendPosition.x = 0f;
                blendPosition.y = 0f;
                HasBlendGraph = true;
            }
        }

        /// <summary>
        /// Reports the local time of the clip nearest the blend position, or 0 when there is no
        /// graph or that input is invalid.
        /// </summary>
        public override float GetPlaybackTime()
        {
            float playbackTime = 0f;

            if (TryGetClosestPlayableClipIndex(blendPosition, out int index))
            {
                var activeClip = animationMixer.GetInput(index);

                if (activeClip.IsValid())
                {
                    playbackTime = (float)activeClip.GetTime();
                }
            }

            return playbackTime;
        }

        /// <summary>
        /// Seeks only the nearest clip; every other clip keeps its own time.
        /// </summary>
        public override void SetPlaybackTime(double time)
        {
            var inputCount = animationMixer.GetInputCount();

            if (TryGetClosestPlayableClipIndex(blendPosition, out int index))
            {
                var playable = animationMixer.GetInput(index);

                if (playable.IsValid())
                {
                    playable.SetTime(time);
                }
            }
        }

        /// <summary>
        /// Seeks the nearest clip and sets its speed to entry speed × speed × speedMultiplier, for
        /// example 1.5 × 2 × 1 = 3. The entry speed falls back to 1 when no graph entry exists.
        /// Other clips keep their speeds.
        /// </summary>
        public override void SetPlaybackTime(double time, double speed)
        {
            var playableSpeed = 1f;
            var inputCount = animationMixer.GetInputCount();

            if (TryGetClosestPlayableClipIndex(blendPosition, out int index))
            {
                var playable = animationMixer.GetInput(index);

                if (playable.IsValid())
                {
                    playable.SetTime(time);

                    if (HasBlendGraph && blendGraph.TryGetBlendClip(index, out var entry))
                    {
                        playableSpeed = entry.Speed;
                    }
                    else
                    {
                        playableSpeed = 1f;
                    }

                    playable.SetSpeed(playableSpeed * speed * speedMultiplier);
                }
            }
        }

        /// <summary>
        /// Multiplies the graph entry's speed by the base class factor; with no entry only the base
        /// factor applies.
        /// </summary>
        protected override float GetClipSpeed(int index)
        {
            float speed = 1f;

            if (HasBlendGraph && blendGraph.TryGetBlendClip(index, out var clip))
            {
                speed *= clip.Speed;
            }

            speed *= base.GetClipSpeed(index);

            return speed;
        }


        /// <summary>
        /// Finds and outputs the closest matching playable.
        /// </summary>
        /// <param name="position">The point to find the closest playable to.</param>
        /// <param name="clipIndex">The found playables index.</param>
        /// <returns>True if a match is found; else false.</returns>
        private bool TryGetClosestPlayableClipIndex(Vector2 position, out int clipIndex)
        {
            // Squared distances order clips the same as true distances without a square root. The
            // strict < keeps the lowest index on ties, and clipIndex stays -1 when there is no
            // graph or no clip.
            clipIndex = -1;
            var inputCount = animationMixer.GetInputCount();
            float distance = 0f;
            float minDistanceSqr = float.MaxValue;

            for (int i = 0; i < inputCount; i++)
            {
                if (HasBlendGraph && blendGraph.TryGetBlendClip(i, out var clip))
                {
                    distance = Vector2.SqrMagnitude(position - clip.Position);

                    if (distance < minDistanceSqr)
                    {
                        clipIndex = i;
                        minDistanceSqr = distance;
                    }
                }
            }

            return clipIndex != -1;
        }

        /// <summary>
        /// Hands back the nearest clip's playable when it is valid; otherwise defers to the base
        /// class.
        /// </summary>
        public override bool TryGetClipPlaybackData(out AnimationClipPlayable clipPlayable)
        {
            if (TryGetClosestPlayableClipIndex(blendPosition, out int index))
            {
                var clip = animationMixer.GetInput(index);

                if (clip.IsValid())
                {
                    clipPlayable = (AnimationClipPlayable)clip;
                    return true;
                }
            }

            return base.TryGetClipPlaybackData(out clipPlayable);
        }


        public override void SetBlendPosition(PropertyName animationId)
        {
            SetBlendPosition(animationId, false);
        }

        /// <summary>
        /// A missing graph or an id not in the graph targets the origin (0, 0) instead of failing.
        /// </summary>
        public override void SetBlendPosition(PropertyName animationId, bool instant)
        {
            if (HasBlendGraph && blendGraph.TryGetBlendClip(animationId, out var clip))
            {
                nextPosition = clip.Position;
            }
            else
            {
                nextPosition = new Vector2();
            }

            TryUpdateBlendPosition(nextPosition, instant);
        }

        /// <summary>
        /// Sets only x and keeps the current y.
        /// </summary>
        public override void SetBlendPosition(float value, bool instant)
        {
            SetBlendPositionElementValue(0, value, instant);
        }

        /// <summary>
        /// Index 0 sets x and 1 sets y. Any other index leaves the position unchanged, which
        /// TryUpdateBlendPosition then treats as no change.
        /// </summary>
        public override void SetBlendPositionElementValue(int elementIndex, float value, bool instant)
        {
            nextPosition = blendPosition;

            if (elementIndex == 0)
            {
                nextPosition.x = value;
            }
            else if (elementIndex == 1)
            {
                nextPosition.y = value;
            }

            SetBlendPosition(nextPosition, instant);
        }

        public override void SetBlendPosition(Vector2 position, bool instant)
        {
            TryUpdateBlendPosition(position, instant);
        }

        /// <summary>
        /// Index 0 reads x and 1 reads y; 2 and above return false with 0.
        /// </summary>
        public override bool TryGetBlendPositionValue(int elementIndex, out float value)
        {
            if (elementIndex < 2)
            {
                value = blendPosition[elementIndex];
                return true;
            }

            value = 0f;
            return false;
        }

        /// <summary>
        /// Same as SetBlendPositionElementValue, but reports whether the position actually changed.
        /// </summary>
        public override bool TrySetBlendPositionElementValue(int elementIndex, float value, bool instant)
        {
            nextPosition = blendPosition;

            switch (elementIndex)
            {
                case 0:
                    nextPosition.x = value;
                    break;
                case 1:
                    nextPosition.y = value;
                    break;
            }

            return TrySetBlendPosition(nextPosition, instant);
        }

        public override bool TrySetBlendPosition(PropertyName animationId)
        {
            return TrySetBlendPosition(animationId, false);
        }

        public override bool TrySetBlendPosition(PropertyName animationId, bool instant)
        {
            if (HasBlendGraph && blendGraph.TryGetBlendClip(animationId, out var clip))
            {
                nextPosition = clip.Position;
            }
            else
            {
                nextPosition = new Vector2();
            }

            return TryUpdateBlendPosition(nextPosition, instant);
        }

        /// <summary>
        /// Only x changes; y keeps the current blend position.
        /// </summary>
        public override bool TrySetBlendPosition(float value)
        {
            nextPosition = blendPosition;
            nextPosition.x = value;
            return TryUpdateBlendPosition(nextPosition, false);
        }

        public override bool TrySetBlendPosition(float value, bool instant)
        {
            nextPosition = blendPosition;
            nextPosition.x = value;
            return TryUpdateBlendPosition(nextPosition, instant);
        }

        public override bool TrySetBlendPosition(Vector2 value)
        {
            return TryUpdateBlendPosition(value, false);
        }

        public override bool TrySetBlendPosition(Vector2 value, bool instant)
        {
            return TryUpdateBlendPosition(value, instant);
        }

        /// <summary>
        /// Returns false and does nothing when the squared change is below Mathf.Epsilon, the
        /// smallest positive float, so in practice only identical positions are skipped. Instant
        /// moves go through ApplyBlendPosition. Otherwise only blendPosition and InTransition
        /// change, and PrepareFrame moves the weights over the following frames.
        /// </summary>
        private bool TryUpdateBlendPosition(Vector2 position, bool instant)
        {
            if ((blendPosition - position).sqrMagnitude >= Mathf.Epsilon)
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
        /// Snaps every mixer weight to its target in one step and ends any transition. With no
        /// graph, only the stored position changes.
        /// </summary>
        private void ApplyBlendPosition(Vector2 position)
        {
            blendPosition = position;

            if (HasBlendGraph)
            {
                var inputCount = animationMixer.GetInputCount();
                SetTargetBlendWeight(inputCount, position);

                for (int i = 0; i < inputCount; i++)
                {
                    var targetWeight = weights[i].targetWeight;
                    animationMixer.SetInputWeight(i, targetWeight);
                    // Keeping currentWeight equal to what the mixer received means a later
                    // transition starts from the real weights.
                    weights[i].currentWeight = targetWeight;
                }

                blendSpeed = blendGraph.BlendSpeed;
                InTransition = false;
            }
        }

        /// <summary>
        /// Runs once per frame during a transition. It recomputes targets from blendPosition, then
        /// moves each weight toward its target by at most blendSpeed × deltaTime. With blendSpeed
        /// 10 and a 0.016 s frame the step is 0.16, so a weight goes from 0 to 1 in about seven
        /// frames. Once every weight is within Mathf.Approximately of its target, the transition
        /// ends.
        /// </summary>
        private void Update(float deltaTime)
        {
            var inputCount = animationMixer.GetInputCount();
            SetTargetBlendWeight(inputCount, blendPosition);

            var isWeightMatched = true;

            for (int i = 0; i < inputCount; i++)
            {
                // AnimationBlendWeight is a struct, so this is a copy and must be written back
                // below or the change is lost.
                var weight = weights[i];
                weight.currentWeight = Mathf.MoveTowards(weight.currentWeight, weight.targetWeight, blendSpeed * deltaTime);

                animationMixer.SetInputWeight(i, weight.currentWeight);
                weights[i] = weight;

                if (isWeightMatched && !weight.IsWithinTarget())
                {
                    isWeightMatched = false;
                }
            }

            if (isWeightMatched)
            {
                blendSpeed = blendGraph.BlendSpeed;
                InTransition = false;
            }
        }

        /// <summary>
        /// Clears every target, then fills them by one of two schemes. With three or more inputs,
        /// only the three clips nearest the position receive weight and all others stay at 0.
        /// </summary>
        private void SetTargetBlendWeight(int inputCount, Vector2 position)
        {
            float totalWeight = 0f;
            bool hasTriangulation = inputCount >= 3;

            for (int i = 0; i < inputCount; i++)
            {
                weights[i].targetWeight = 0f;
            }

            if (hasTriangulation)
            {
                var pointCount = FindNearestPoints(position, inputCount, 3);

                for (int i = 0; i < pointCount; i++)
                {
                    barycentricPoints[i] = blendGraph.GetBlendClipPosition(distanceList[i].index);
                }

                Vector2 a = barycentricPoints[0];
                Vector2 b = barycentricPoints[1];
                Vector2 c = barycentricPoints[2];

                ComputeBarycentric(in position, in a, in b, in c, out var uvw);
                // Points outside the triangle give negative coordinates, which are clamped to 0
                // before the rest are rescaled to sum to 1. With a=(0,0), b=(1,0), c=(0,1) and
                // position (1,1), the raw (-1, 1, 1) becomes (0, 0.5, 0.5).
                uvw = Vector3.Max(Vector3.zero, uvw);
                var uvwTotalInverse = uvw.x + uvw.y + uvw.z;

                if (uvwTotalInverse > 0f)
                {
                    uvw /= uvwTotalInverse;
                }

                for (int i = 0; i < pointCount; i++)
                {
                    // uvw[i] belongs to the i-th nearest clip, so the index from distanceList maps
                    // it back to its mixer input.
                    weights[distanceList[i].index].targetWeight = uvw[i];
                }
                
                return;
            }

            // With fewer than three clips, weights are inverse distances. At distances 1 and 3 the
            // raw weights are 1 and 0.333, which normalize to 0.75 and 0.25. A clip within
            // Mathf.Epsilon of the position gets float.MaxValue, so after normalization it takes
            // practically all the weight.
            for (int i = 0; i < inputCount; i++)
            {
                if (blendGraph.TryGetBlendClip(i, out var clip))
                {
                    var distance = Vector2.Distance(position, clip.Position);

                    var weight = distance > Mathf.Epsilon
                        ? 1f / distance : float.MaxValue;

                    weights[i].targetWeight = weight;
                    totalWeight += weight;
                }
            }

            for (int i = 0; i < inputCount; i++)
            {
                // A zero total, such as when the graph has no entries, leaves every weight at 0.
                var weight = totalWeight > Mathf.Epsilon
                    ? weights[i].targetWeight / totalWeight : 0f;

                if (weight < Mathf.Epsilon)
                {
                    weight = 0f;
                }

                weights[i].targetWeight = weight;
            }
        }

        /// <summary>
        /// Rebuilds distanceList with every clip's squared distance to point and sorts it nearest
        /// first. It then returns pointCount capped at clipCount, and the caller reads only that
        /// many leading entries.
        /// </summary>
        private int FindNearestPoints(Vector2 point, int clipCount, int pointCount)
        {
            distanceList.Clear();

            for (int i = 0; i < clipCount; i++)
            {
                distancePoint.index = i;
                distancePoint.distance = Vector2.SqrMagnitude(blendGraph.GetBlendClipPosition(i) - point);
                distanceList.Add(distancePoint);
            }

            distanceList.Sort((DistancePoint a, DistancePoint b) =>
            {
                return a.distance.CompareTo(b.distance);
            });

            pointCount = Mathf.Min(pointCount, clipCount);
            return pointCount;
        }

        /// <summary>
        /// Solves p = a + v·(b − a) + w·(c − a) by Cramer's rule, where den is twice the signed
        /// triangle area. For a=(0,0), b=(1,0), c=(0,1) and p=(0.25,0.25), den is 1, v=0.25, w=0.25
        /// and u=0.5. A den near zero means the three points are collinear or coincide, so the
        /// method falls back to distance weights and returns false.
        /// </summary>
        private bool ComputeBarycentric(in Vector2 p, in Vector2 a, in Vector2 b, in Vector2 c, out Vector3 uvw)
        {
            var v0 = b - a;
            var v1 = c - a;
            var v2 = p - a;

            float den = v0.x * v1.y - v1.x * v0.y;

            if (Mathf.Approximately(den, 0f))
            {
                // Passes squared distances from p to a, b and c, in the same order as u, v and w.
                GetDistanceWeights(v2.sqrMagnitude, (p - b).sqrMagnitude, (p - c).sqrMagnitude, out uvw);
                return false;
            }

            den = 1f / den;
            uvw.y = (v2.x * v1.y - v1.x * v2.y) * den;
            uvw.z = (v0.x * v2.y - v2.x * v0.y) * den;
            uvw.x = 1f - uvw.y - uvw.z;

            return true;
        }

        /// <summary>
        /// Gives inverse squared-distance weights that sum to 1. Inputs 1, 4 and 4 give 1, 0.25 and
        /// 0.25 over 1.5, so about 0.667, 0.167 and 0.167. When any input is approximately 0, p
        /// sits on that point, and the zero points share the weight equally while the others get 0.
        /// For example, p on both a and b gives mask 3 and 0.5 each. The mask check comes first
        /// because 1/0 would be infinite.
        /// </summary>
        private static void GetDistanceWeights(float a, float b, float c, out Vector3 uvw)
        {
            uint zeroMask = 0;

            if (Mathf.Approximately(a, 0f))
            {
                zeroMask |= 1;
            }

            if (Mathf.Approximately(b, 0f))
            {
                zeroMask |= 2;
            }

            if (Mathf.Approximately(c, 0f))
            {
                zeroMask |= 4;
            }

            if (zeroMask != 0)
            {
                var weightInverse = 1f / Unity.Mathematics.math.countbits(zeroMask);
                uvw.x = (zeroMask & 1) != 0 ? weightInverse : 0f;
                uvw.y = (zeroMask & 2) != 0 ? weightInverse : 0f;
                uvw.z = (zeroMask & 4) != 0 ? weightInverse : 0f;
            }
            else
            {
                var invA = 1f / a;
                var invB = 1f / b;
                var invC = 1f / c;
                var invDen = 1f / (invA + invB + invC);
                uvw = new Vector3(invA * invDen, invB * invDen, invC * invDen);
            }
        }


        /// <summary>
        /// Skips blending while GameManager.IsPaused is set, so weights hold still during a pause.
        /// Scaling deltaTime by the playable's effective speed makes the blend follow its playback
        /// speed.
        /// </summary>
        public override void PrepareFrame(Playable playable, FrameData info)
        {
            if (GameManager.IsPaused)
            {
                return;
            }

            if (HasBlendGraph && InTransition)
            {
                Update(info.deltaTime * info.effectiveSpeed);
            }
        }
    }
}
