/*
 * Fans out play, colour and stop calls to a serialized list of VFXSystem objects. It can play all
 * of them or one by index, with this GameObject as the default instigator.
 */
using UnityEngine;

namespace Elnevel.VFX
{
    public class VFXGroup : MonoBehaviour
    {
        [SerializeField] VFXSystem[]                fx;

        /// <summary>
        /// Cached from fx.Length by the first Play. Until then it is 0, so SetColorModifier and
        /// Stop, which don't initialize, do nothing before the first Play.
        /// </summary>
        public int FXCount { get; private set; }
        private bool HasInitialized { get; set; }

        private void Initialize()
        {
            // Read once, so later changes to the fx array's length are not picked up.
            FXCount = fx.Length;
            HasInitialized = true;
        }

        private void TryInitialize()
        {
            if(!HasInitialized)
            {
                Initialize();
            }
        }

        // ========================================================================================
        //  CONTROLS
        // ========================================================================================
        public void Play()
        {
            Play(gameObject);
        }

        public void Play(GameObject instigator)
        {
            TryInitialize();

            if(FXCount > 0)
            {
                for(int i = 0; i < FXCount; i++)
                {
                    fx[i].Play(instigator);
                }
            }
        }

        public void Play(int fxIndex)
        {
            Play(fxIndex, gameObject);
        }

        public void Play(int fxIndex, GameObject instigator)
        {
            TryInitialize();

            // Indices outside 0..FXCount-1 are ignored rather than throwing.
            if(fxIndex >= 0 && fxIndex < FXCount)
            {
                fx[fxIndex].Play(instigator);
            }
        }

        public void SetColorModifier(Color color)
        {
            if(FXCount > 0)
            {
                for(int i = 0; i < FXCount; i++)
                {
                    fx[i].SetColorModifier(color);
                }
            }
        }

        public void Stop()
        {
            Stop(VFXComponentStopFlags.Stop);
        }

        public void Stop(VFXComponentStopFlags flags)
        {
            if(FXCount > 0)
            {
                for(int i = 0; i < FXCount; i++)
                {
                    fx[i].Stop(flags);
                }
            }
        }
    }
}
