/*
 * Keeps a lazily created list of game loop components so their update priority can be refreshed,
 * or the list cleared, all at once. The list exists only after the first AddComponent, and the
 * other methods do nothing before that.
 */
using System.Collections.Generic;

namespace Elnevel
{
    public class GameLoopManager
    {
        private List<GameLoopComponent> componentList;
        private bool HasInitialized { get; set; }

        private void Initialize()
        {
            componentList = new List<GameLoopComponent>();
            HasInitialized = true;
        }

        public void AddComponent(GameLoopComponent component)
        {
            if (HasInitialized == false)
            {
                Initialize();
            }

            // Duplicates are not filtered, so a component added twice is refreshed twice and
            // Remove takes out one entry.
            componentList.Add(component);
        }

        public void UpdateComponentPriority()
        {
            if (HasInitialized == true)
            {
                var count = componentList.Count;

                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        componentList[i].RefreshPriority();
                    }
                }
            }
        }

        public void RemoveComponent(GameLoopComponent component)
        {
            if (HasInitialized)
            {
                componentList.Remove(component);
            }
        }

        public void ClearComponents()
        {
            if (HasInitialized == true)
            {
                componentList.Clear();
            }
        }
    }
}
