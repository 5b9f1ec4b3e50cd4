/*
 * Keeps a list of groups and follows the renderer's OnBecameVisible and OnBecameInvisible
 * callbacks. Each group's visibility count goes up by one when the renderer becomes visible and
 * down by one when it becomes invisible. Adding or removing a group while the renderer is visible
 * adjusts that one group. Setup is lazy, so any entry point can run first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Helper script that allows a renderer to report to one or more render groups, and report when its state is culled or visible
    /// </summary>
    public class RendererGroupReporter : MonoBehaviour
    {
        private List<RendererGroup> groups;
        private Renderer targetRenderer;
        private bool isVisible;

        private bool HasInitialized { get; set; }

        private void Initialize()
        {
            groups = new List<RendererGroup>();
            targetRenderer = GetComponent<Renderer>();
            HasInitialized = true;
        }

        public void AddGroup(RendererGroup group)
        {
            if (!HasInitialized) { Initialize(); }
            // Duplicates are ignored so that no group is counted twice for the same renderer.
            if (groups.Contains(group)) { return; }
            groups.Add(group);

            // OR keeps an already-true flag and picks up current visibility when a group is added
            // before any visibility callback.
            isVisible |= targetRenderer.isVisible;
            if (isVisible) { group.IncreaseVisibility(); }
        }

        public void RemoveGroup(RendererGroup group)
        {
            if (!HasInitialized) { Initialize(); }
            // Visibility is only decremented on the group being removed.
            bool removed = groups.Remove(group);

            if (isVisible && removed)
            {
                group.DecreaseVisibility();
            }
        }

        private void OnBecameVisible()
        {
            if (!HasInitialized) { Initialize(); }
            isVisible = true;
            int groupCount = groups.Count;
            for (int i = 0; i < groupCount; i++) { groups[i].IncreaseVisibility(); }
        }

        private void OnBecameInvisible()
        {
            if (!HasInitialized) { Initialize(); }
            isVisible = false;
            int groupCount = groups.Count;
            for (int i = 0; i < groupCount; i++) { groups[i].DecreaseVisibility(); }
        }

        private void OnDestroy()
        {
            if (!HasInitialized) { Initialize(); }
            // targetRenderer fails this check when no Renderer was found or it has already been
            // destroyed.
            if (groups != null && targetRenderer)
            {
                int groupCount = groups.Count;
                for (int i = 0; i < groupCount; i++) { groups[i].RemoveRenderer(targetRenderer, false); }
            }
        }
    }
}
