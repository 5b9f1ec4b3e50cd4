/*
 * Base for effect parts that an FXSystem starts and stops; it only tracks whether Play or Stop was
 * called last.
 */
using UnityEngine;

namespace Elnevel.FX
{
    public abstract class FXObject : MonoBehaviour
    {
        protected bool isPlaying;

        public bool IsPlaying { get => isPlaying;}

        /// <summary>
        /// Overrides that skip the base call leave IsPlaying unchanged.
        /// </summary>
        public virtual void Play()
        {
            isPlaying = true;
        }

        public virtual void Stop()
        {
            isPlaying = false;
        }
    }
}
