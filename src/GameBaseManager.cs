/*
 * Base for manager components with a one-time initialization flag and empty hooks that subclasses
 * override for setup, caller-driven per-frame updates and scene setup.
 */
using UnityEngine;

namespace Elnevel
{
    public class GameBaseManager : MonoBehaviour
    {
        public bool HasInitialized { get; private set; }

        public virtual void Initialize()
        {
            HasInitialized = true;
            OnInitialize();
        }

        protected void TryInitialize()
        {
            if(HasInitialized == false)
            {
                Initialize();
            }
        }

        protected virtual void OnInitialize()
        {
        }

        public virtual void OnUpdate(float deltaTime)
        {
        }

        public virtual void OnSceneSetup()
        {
        }
    }
}
