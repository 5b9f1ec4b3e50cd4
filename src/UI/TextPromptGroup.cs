/*
 * Plays, stops or clears a set of prompts together. On first use the list is built from the
 * prompts assigned in the inspector, and AddPrompt appends to it. GroupCount mirrors the list
 * length and bounds every loop.
 */
using Elnevel.Input;
using UnityEngine;

namespace Elnevel.UI
{
    public class TextPromptGroup : MonoBehaviour
    {
        [SerializeField] private TextPrompt[] startTextPrompts;
        
        private System.Collections.Generic.List<TextPrompt> textPromptList;
        private int GroupCount { get; set; }
        private bool HasInitialized { get; set; }

        /// <summary>
        /// Runs once. Because HasInitialized stays true, ClearGroup is not followed by the start
        /// prompts being added again.
        /// </summary>
        private void Initialize()
        {
            GroupCount = startTextPrompts.Length;
            textPromptList = new System.Collections.Generic.List<TextPrompt>();
            
            if (GroupCount > 0)
            {
                for (int i = 0; i < GroupCount; i++)
                {
                    textPromptList.Add(startTextPrompts[i]);
                }
            }
            
            HasInitialized = true;
        }

        private void TryInitialize()
        {
            if (!HasInitialized)
                Initialize();
        }

        /// <summary>
        /// Initializing first puts the inspector prompts ahead of any added one.
        /// </summary>
        public void AddPrompt(TextPrompt prompt)
        {
            TryInitialize();
            textPromptList.Add(prompt);
            GroupCount++;
        }

        public void Play()
        {
            TryInitialize();
            if (GroupCount > 0)
            {
                for (int i = 0; i < GroupCount; i++)
                {
                    textPromptList[i].Play();
                }
            }
        }

        public void Stop()
        {
            TryInitialize();
            if (GroupCount > 0)
            {
                for (int i = 0; i < GroupCount; i++)
                {
                    textPromptList[i].Stop();
                }
            }
        }

        public void Clear()
        {
            TryInitialize();
            if (GroupCount > 0)
            {
                for (int i = 0; i < GroupCount; i++)
                {
                    textPromptList[i].Clear();
                }
            }
        }

        /// <summary>
        /// Skips initialization. Before first use GroupCount is 0, so nothing happens here and the
        /// start prompts are still loaded later.
        /// </summary>
        public void ClearGroup()
        {
            if (GroupCount > 0)
            {
                textPromptList.Clear();
                GroupCount = 0;
            }
        }
    }
}
