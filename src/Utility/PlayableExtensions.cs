/*
 * Extension helpers for playable graphs. Two of them set the weight this playable has on each of
 * its outputs, and one destroys a playable, optionally together with everything feeding it. The
 * weight helpers walk each valid output, find the input slots connected to this playable by
 * comparing handles, and skip invalid outputs and empty input slots.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Utility
{
    public static class PlayableExtensions
    {
        /// <summary>
        /// Sets this playable's slot to weight and every other valid input of the same output to 1
        /// - weight. With weight 0.3 and two inputs that gives 0.3 and 0.7; with three inputs, the
        /// other two each get 0.7.
        /// </summary>
        public static void BlendOutputWeight(this Playable playable, float weight)
        {
            PlayableHandle parentHandle = playable.GetHandle();

            int outputCount = playable.GetOutputCount();
            for (int i = 0; i < outputCount; i++)
            {
                var output = playable.GetOutput(i);
                if (!output.IsValid())
                    continue;

                // Iterate over the parent output inputs and set weights
                int inputCount = output.GetInputCount();
                for (int j = 0; j < inputCount; j++)
                {
                    var input = output.GetInput(j);
                    if (!input.IsValid())
                        continue;

                    if (input.GetHandle() == parentHandle)
                    {
                        output.SetInputWeight(j, weight);
                    }
                    else
                    {
                        output.SetInputWeight(j, (1f - weight));
                    }
                }
            }
        }

        /// <summary>
        /// Works like BlendOutputWeight but leaves the other inputs' weights as they are.
        /// </summary>
        public static void SetOuputWeight(this Playable playable, float weight)
        {
            PlayableHandle parentHandle = playable.GetHandle();

            int outputCount = playable.GetOutputCount();
            for (int i = 0; i < outputCount; i++)
            {
                var output = playable.GetOutput(i);
                if (!output.IsValid())
                    continue;

                // Iterate over the parent output inputs and set weights
                int inputCount = output.GetInputCount();
                for (int j = 0; j < inputCount; j++)
                {
                    var input = output.GetInput(j);
                    if (!input.IsValid())
                        continue;
                    if (input.GetHandle() == parentHandle)
                    {
                        output.SetInputWeight(j, weight);
                    }
                }
            }
        }

        /// <summary>
        /// Works depth first: each valid input is disconnected and destroyed, recursing through
        /// this extension, before the graph's own method destroys the playable itself. An invalid
        /// playable returns at once.
        /// </summary>
        public static void DestroyPlayable(this PlayableGraph playableGraph, Playable playable, bool includeChildren)
        {
            if (!playable.IsValid()) { return; }

            if (includeChildren)
            {
                var inputCount = playable.GetInputCount();
                for (int i = 0; i < inputCount; i++)
                {
                    var c = playable.GetInput(i);
                    if (!c.IsValid()) { continue; }

                    playable.DisconnectInput(i);
                    // Passing includeChildren along keeps the recursion going through the whole
                    // subtree.
                    playableGraph.DestroyPlayable(c, includeChildren);
                }
            }
            playableGraph.DestroyPlayable(playable);
        }
    }
}
